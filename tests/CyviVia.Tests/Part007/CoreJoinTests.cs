using System.Collections;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using Xunit;

namespace CyviVia.Tests.Part007
{
    // The core reaches PatchBiz by name (PatchHelper, ECustomGroup): these go the way it does.
    [Collection("PatchBiz")]
    public class CoreJoinTests
    {
        [Fact]
        public void CoreReachesThePatchBizBehavioursGroupsAndGlobalBizByName()
        {
            Content.StartPatchBiz();
            ArrayList eps = PatchHelper.EndpointSecurity_GetBehaviors();
            Assert.NotEmpty(eps);
            Assert.IsType<EndpointSecurity>(eps[0]);
            Assert.IsType<Lta8021xBehavior>(PatchHelper.Lta8021xBehavior_GetInstance());
            Assert.IsType<CustomVulnerabilityGroup>(ECustomGroup.New(GroupMemberType.Patch));
            Assert.IsType<CustomVulnerabilityGroupReadOnly>(ECustomGroup.New(GroupMemberType.Patch | GroupMemberType.GroupIsReadOnly));
            // The licence stand-in refuses every feature, so behaviours of AV kinds stay closed to a user without rights.
            Assert.False(PatchHelper.OldBehavior_UserHasEditRight(BehaviorTypeEnum.eAVScanBehavior, 5, false, true));
        }
    }
}

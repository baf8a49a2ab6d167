/*
 * Saves a HIPS behaviour, then points an endpoint security behaviour's default policy at it by
 * Guid. The HIPS behaviour is reloaded by type and Guid and must hold the default file rule set.
 * IsInUse must then name the endpoint security behaviour as one of its users.
 */
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class EndpointBehaviorTests
    {
        [Fact]
        public void AHipsBehaviourIsStoredWithItsFileRulesAndKnowsThePoliciesUsingIt()
        {
            Content.StartPatchBiz();
            HipsState hips = HipsState.GetNewBehavior();
            Assert.True(hips.Save(true));
            EndpointSecurity eps = EndpointSecurity.GetNewBehavior();
            eps.DefaultPolicy.UseHIPS = true;
            eps.DefaultPolicy.HIPSGuid = hips.Guid;
            Assert.True(eps.Save(true));

            HipsState stored = (HipsState)AgentBehavior.FindWithGuid((int)BehaviorTypeEnum.HIPS, hips.Guid);
            Assert.Equal(HipsState.GetDefaultFileWallRules().Rules.Count, stored.Filewall.Rules.Count);
            Assert.Contains("Protect remote control", stored.Filewall.Rules.Cast<FileWallRule>().Select(r => r.Description));
            var users = new List<string>();
            // users is filled by reference with the names of the behaviours that refer to this
            // one, and the call returns true when there are any.
            Assert.True(stored.IsInUse(ref users));
            Assert.Contains(eps.Name, users);
        }
    }
}

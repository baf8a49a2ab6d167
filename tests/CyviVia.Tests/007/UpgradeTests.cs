using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using CyviVia.ManagementSuite.PatchBiz.Upgrade;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class UpgradeTests
    {
        [Fact]
        public void AnOldLocationAwarePolicyBecomesABehaviourWithARuleTriggeredByItsSubnet()
        {
            Content.StartPatchBiz();
            EndpointSecurity old = EndpointSecurity.GetNewBehavior();
            old.Name = Content.UniqueId("eps");
            old.UseLocationAwareness = true;
            var office = new Location { Name = "Office" };
            office.LocationConditions.Add(new Subnet { Address = "10.20.0.0", Mask = "255.255.255.0" });
            old.LocationPolicies.Add(new LocationPolicy { AssociatedLocation = office, AssociatedPolicy = SecurityPolicy.GetDefaultSecurityPolicy() });
            Assert.True(old.Save(true));

            UpgradeEPS.UpgradeEPSLocationAwarenessToAdaptiveSettings(old);

            AdaptiveSettingsRule rule = AdaptiveSettingsRule.GetALL().Single(r => r.Name.Contains(old.Guid));
            Assert.StartsWith("10.20.0.", rule.SelectedTrigger.StartIP);
            Assert.StartsWith("10.20.0.", rule.SelectedTrigger.EndIP);
            EndpointSecurity forOffice = (EndpointSecurity)AgentBehavior.FindWithGuid(old.BehaviorType, Assert.Single(rule.Settings).BehaviorUID);
            Assert.EndsWith(old.Name + " (Location: Office)", forOffice.Name);
            Assert.False(((EndpointSecurity)AgentBehavior.FindWithGuid(old.BehaviorType, old.Guid)).UseLocationAwareness);
        }
    }
}

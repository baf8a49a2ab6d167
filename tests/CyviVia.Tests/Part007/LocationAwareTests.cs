/*
 * Saves an adaptive settings rule whose IP range trigger activates a saved HIPS behaviour. The
 * rule is reloaded by name and checked for its lock flag, trigger range and single behaviour
 * setting. The test then shows that the trigger can't be deleted while that rule still uses it.
 */
using System.Collections.Generic;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class LocationAwareTests
    {
        [Fact]
        public void ARuleKeepsItsTriggerAndBehavioursAndItsTriggerCannotBeDeletedWhileUsed()
        {
            Content.StartPatchBiz();
            HipsState hips = HipsState.GetNewBehavior();
            Assert.True(hips.Save(true));
            var trigger = new AdaptiveSettingsTrigger { Name = Content.UniqueId("office"), Type = AdaptiveSetting_TriggerTypes.IPAddressRange, StartIP = "10.1.0.1", EndIP = "10.1.0.254", VerifyCore = true };
            var rule = new AdaptiveSettingsRule { Name = Content.UniqueId("in the office"), SelectedTrigger = trigger, LockDeviceOnActivation = true };
            // Built after hips.Save, so the id passed here is the one the behaviour has once
            // stored, alongside its type and Guid.
            rule.Settings.Add(new ASRuleSettings(hips.BehaviorType, hips.Guid, hips.ID, "hips"));
            Assert.True(rule.SaveToDB());

            AdaptiveSettingsRule stored = AdaptiveSettingsRule.Load(rule.Name);
            Assert.True(stored.LockDeviceOnActivation);
            Assert.Equal("10.1.0.254", stored.SelectedTrigger.EndIP);
            Assert.Equal(hips.Guid, Assert.Single(stored.Settings).BehaviorUID);
            // IsChanged, comparing the reloaded rule with the original, must find no difference,
            // so what was saved comes back as it was set.
            Assert.False(rule.IsChanged(stored));

            List<AdaptiveSettingsRule> users;
            // Delete refuses by returning false and fills users with the rules that still use the
            // trigger; here that is only this test's rule.
            Assert.False(AdaptiveSettingsTrigger.Delete(stored.SelectedTrigger, out users));
            Assert.Equal(rule.Name, Assert.Single(users).Name);
        }
    }
}

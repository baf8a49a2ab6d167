/*
 * Checks two sets of behaviour defaults. A new agent behaviour must already carry patch and pilot
 * schedule settings. A reboot behaviour set to never reboot must keep that choice after it is
 * saved and reloaded by Guid, and it must come back with a generated name and its settings as text
 * values.
 */
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class ScheduleAndRebootTests
    {
        [Fact]
        public void ANewScanBehaviourGetsThePatchSchedulesAndARebootBehaviourKeepsItsChoice()
        {
            Content.StartPatchBiz();
            // The core asks PatchBiz (by name) for the distribution and patch schedule defaults.
            AgentBehavior scan = AgentBehavior.GetNewBehavior((int)BehaviorTypeEnum.Agent);
            Assert.NotNull(scan.GetValue("PatchSchedule_Timed_Enabled"));
            Assert.NotNull(scan.GetValue("PilotSchedule_Timed_Enabled"));

            RebootBehavior reboot = (RebootBehavior)AgentBehavior.GetNewBehavior(RebootBehavior.BEHAVIOR_TYPE);
            reboot.RebootAction = RebootActionType.NeverReboot;
            Assert.True(reboot.Save(true));
            RebootBehavior stored = (RebootBehavior)AgentBehavior.FindWithGuid(RebootBehavior.BEHAVIOR_TYPE, reboot.Guid);
            Assert.Equal(RebootActionType.NeverReboot, stored.RebootAction);
            // The test never sets a name, so the name is generated on creation as this prefix
            // followed by a number.
            Assert.Matches(@"^Reboot settings \d+$", stored.Name);
            // The enum choice is also exposed as a text value, and NeverReboot must read as
            // "never".
            Assert.Equal("never", stored.GetValue("RebootAction"));
            // A default the test never sets, checked to come back as stored text.
            Assert.Equal("604800", stored.GetValue("AllowUserDeferRebootTimeout"));
        }
    }
}

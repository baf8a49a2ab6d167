/*
 * Checks two task paths. The first creates an antivirus definition push task, which must return a
 * positive id and appear among the scheduled push tasks. The second round-trips repair settings
 * through their encoded text, which must restore the group flag, id, reboot action and command
 * line.
 */
using System.Linq;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;
using CyviVia.ManagementSuite.PatchBiz.Tasks;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class PatchTaskTests
    {
        [Fact]
        public void AnAVDefinitionTaskIsScheduledAndARepairTasksSettingsReadBackAsWritten()
        {
            Content.StartPatchBiz();
            string name = Content.UniqueId("push definitions");
            Assert.True(TaskHelper.CreateAVDefPusherTask(name) > 0);
            // The task is looked up by a fixed name, not the unique name passed in, so the created
            // task is expected to be listed under that fixed name.
            Assert.Contains(TaskHelper.GetAVDefPusherTasks().Cast<AVConstants.AVScheduledTask>(), t => t.Name == "Push antivirus definitions");

            var repair = new RepairSettings { IsGroup = true, Id = "42", RebootAction = RepairSettings.RebootActions.RebootNever, PeerDownload = false };
            string encoded = TaskSettings.EncodeTaskSettings(repair);
            Assert.EndsWith("</VulscanSettings>", encoded, System.StringComparison.Ordinal);
            var read = (RepairSettings)TaskSettings.InterpretTaskSettings(encoded);
            Assert.True(read.IsGroup);
            Assert.Equal("42", read.Id);
            Assert.Equal(RepairSettings.RebootActions.RebootNever, read.RebootAction);
            Assert.Equal(repair.GetCommandLine(), read.GetCommandLine());
        }
    }
}

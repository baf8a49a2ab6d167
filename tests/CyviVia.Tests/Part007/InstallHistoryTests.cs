/*
 * Records install results for a fresh computer and a unique patch name. An "Installed" result must
 * appear exactly once in the patch history, with its message and user. Later results must turn the
 * computer's reboot-needed flag on and then off again.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class InstallHistoryTests
    {
        [Fact]
        public void InstallResultsAreKeptInTheHistoryAndRebootStateFollowsTheAgent()
        {
            Content.StartPatchBiz();
            int computer = Content.NewComputer();
            string patch = Content.UniqueId("fix") + ".msu";

            Patch.SetPatchInstallStatus(computer, patch, "Installed", 0, 0, "admin", (int)CyviVia.ManagementSuite.Data.VulnerabilityType.Patch);
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM PatchHistory WHERE Computer_Idn = ? AND Patch = ? AND Message = 'Installed' AND CurrentUser = 'admin'", computer, patch));

            // The status values passed in the second argument differ between this call and the
            // next, and reading the flag after each call shows which value sets it and which
            // clears it.
            Patch.SetPatchInstallStatus(computer, patch, "Reboot needed", 30, 0, 10);
            Assert.True(CyviviaRebootNeeded.LoadByComputerIdn(computer).RebootNeeded);
            Patch.SetPatchInstallStatus(computer, patch, "Rebooted", 31, 0, 10);
            Assert.False(CyviviaRebootNeeded.LoadByComputerIdn(computer).RebootNeeded);
        }
    }
}

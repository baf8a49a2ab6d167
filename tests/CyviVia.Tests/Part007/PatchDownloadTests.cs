/*
 * Downloads the patches of two definitions from a local vendor folder into a fresh patch folder.
 * Both definitions carry the hashes of good.msu, so the one whose source is bad.msu fails the
 * check. That failed patch is not placed in the folder and not marked as in the patch directory,
 * and the failed-download alert then reports at least one failure. The good download is marked in
 * its Patch row, and its definition's downloaded state is set to All.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class PatchDownloadTests
    {
        [Fact]
        public void PatchIsDownloadedIntoThePatchFolderOnlyWhenItsHashMatches()
        {
            Content.StartPatchBiz();
            string vendor = Content.NewFolder("vendor");
            File.WriteAllText(Path.Combine(vendor, "good.msu"), "the patch");
            File.WriteAllText(Path.Combine(vendor, "bad.msu"), "not what the definition names");
            string good = Content.UniqueId("CVV"), bad = Content.UniqueId("CVV");
            Vulnerability vGood = Content.ImportDefinition(good, good + ".msu", Path.Combine(vendor, "good.msu"), Content.Hashes(Path.Combine(vendor, "good.msu")));
            Vulnerability vBad = Content.ImportDefinition(bad, bad + ".msu", Path.Combine(vendor, "bad.msu"), Content.Hashes(Path.Combine(vendor, "good.msu")));
            string patchFolder = Content.NewFolder("patches");
            // Points the patch directory setting at this test's own folder, so the file listing
            // below sees only what these downloads wrote.
            PatchSources.Sources.PatchDir = patchFolder;

            // The patches come from the definition itself, so the download works from the source
            // path and hashes stored at import.
            Assert.True(new PatchSourceIO().DownloadPatches(vGood.GetAssociatedPatches(), true));
            Assert.Equal("the patch", File.ReadAllText(Path.Combine(patchFolder, good + ".msu")));
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT InPatchDir FROM Patch WHERE Vulnerability_Idn = ?", vGood.ID));
            Assert.Equal((int)DownloadedStateEnum.All, DBCache.db.ExecuteScalarP("SELECT Downloaded FROM Vulnerability WHERE Vulnerability_Idn = ?", vGood.ID));

            Assert.False(new PatchSourceIO().DownloadPatches(vBad.GetAssociatedPatches(), true));
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT coalesce(InPatchDir, 0) FROM Patch WHERE Vulnerability_Idn = ?", vBad.ID));
            // Refused before it took its place: nothing under its name, no temporary file left.
            Assert.Equal(new[] { good + ".msu" }, Directory.GetFiles(patchFolder).Select(Path.GetFileName));
            // The download service's alert lists the failures.
            Content.CoreIsInventoried();
            FailedPatchAlert.GetInstance().RaiseAlert();
            // The pattern accepts any count from one up rather than exactly one, since failures
            // recorded by other tests on the same database may also be counted.
            Assert.Contains(Content.RaisedAlerts(), a => a.Contains("DefinitionDownloadFailed") && Regex.IsMatch(a, "Patches that failed to download: [1-9]"));
        }
    }
}

/*
 * These tests run UpdatesList.GetUpdates against a local folder that acts as the update site.
 * There, an update list named after the core version gives each file's target and SHA-256. The
 * first run checks that an agent file is replaced and no .tmp file is left behind. The second run
 * serializes a list of two virus base files and then alters one of them. It checks that neither
 * file in the bases folder is replaced, so a single hash mismatch blocks the whole set.
 */
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class UpdateContentTests
    {
        [Fact]
        public void TheCoresAgentFilesAreRefreshedFromTheUpdateListOfItsVersion()
        {
            Content.StartPatchBiz();
            string site = Content.NewFolder("updates"), ldlogon = Content.NewFolder("ldlogon");
            File.WriteAllText(Path.Combine(site, "vulscan.exe"), "scanner, new build");
            string target = Path.Combine(ldlogon, "vulscan.exe");
            File.WriteAllText(target, "scanner, old build");
            var list = new UpdatesList();
            // The first '|'-separated field of Content.Hashes is taken as the file's SHA-256,
            // computed from the new build on the site.
            list.Files.Add(new FileUpdate { Name = "vulscan.exe", TargetName = target, SHA256 = Content.Hashes(Path.Combine(site, "vulscan.exe")).Split('|')[0] });
            // The list file is named with the core's version followed by "_updates.xml", matching
            // the test's claim that the core reads the list of its own version.
            Assert.True(list.Serialize(Path.Combine(site, GlobalBiz.GetCoreVersionFromRegistry() + "_updates.xml")));

            UpdatesList.GetUpdates(site, false, "", "agent files", null);
            Assert.Equal("scanner, new build", File.ReadAllText(target));
            // A missing .tmp next to the target shows the copy finished without leaving a
            // temporary file behind.
            Assert.False(File.Exists(target + ".tmp"));

            // Virus bases from a list whose second file was tampered with: none replaces the bases there.
            var bases = new AVDefWinBases();
            // The bases folder is created and seeded with "good" files, so the later asserts can
            // tell whether anything was overwritten.
            Directory.CreateDirectory(bases.BasesFolder);
            foreach (string name in new[] { "main.avc", "daily.avc" })
            {
                File.WriteAllText(Path.Combine(bases.BasesFolder, name), "good " + name);
                File.WriteAllText(Path.Combine(site, name), "new " + name);
            }
            list = new UpdatesList();
            // Both listed hashes are computed here, before either site file changes, so they
            // describe the untampered content.
            list.Files.Add(new FileUpdate { Name = "main.avc", TargetName = @"\\core\ldlogon\Antivirus8\Win\Bases8\main.avc", SHA256 = Content.Hashes(Path.Combine(site, "main.avc")).Split('|')[0] });
            list.Files.Add(new FileUpdate { Name = "daily.avc", TargetName = @"\\core\ldlogon\Antivirus8\Win\Bases8\daily.avc", SHA256 = Content.Hashes(Path.Combine(site, "daily.avc")).Split('|')[0] });
            Assert.True(list.Serialize(Path.Combine(site, GlobalBiz.GetCoreVersionFromRegistry() + "_updates.xml")));
            // Rewriting daily.avc after the list is serialized makes its hash differ from the
            // listed one, while main.avc still matches.
            File.WriteAllText(Path.Combine(site, "daily.avc"), "tampered");
            PatchSources.Sources.PatchesURL = site;
            UpdatesList.GetUpdates(site + "?bases=win97", false, "", "Windows bases", null);
            // Both base files are still there, and the next two asserts show that even main.avc,
            // whose hash matched, kept its old content.
            Assert.Equal(new[] { "daily.avc", "main.avc" }, Directory.GetFiles(bases.BasesFolder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("good main.avc", File.ReadAllText(Path.Combine(bases.BasesFolder, "main.avc")));
            Assert.Equal("good daily.avc", File.ReadAllText(Path.Combine(bases.BasesFolder, "daily.avc")));
        }
    }
}

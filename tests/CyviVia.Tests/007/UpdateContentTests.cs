using System.IO;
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
            list.Files.Add(new FileUpdate { Name = "vulscan.exe", TargetName = target, SHA256 = Content.Hashes(Path.Combine(site, "vulscan.exe")).Split('|')[0] });
            Assert.True(list.Serialize(Path.Combine(site, GlobalBiz.GetCoreVersionFromRegistry() + "_updates.xml")));

            UpdatesList.GetUpdates(site, false, "", "agent files", null);
            Assert.Equal("scanner, new build", File.ReadAllText(target));
            Assert.False(File.Exists(target + ".tmp"));
        }
    }
}

/*
 * Checks that updating definitions imports from each source the preferred site lists, as long as
 * its licence allows it. Two definition folders are made. The second folder's index and definition
 * are copied into the first as a licensed source, and a sources file is written there. The sources
 * object lists a missing site first and the real site second, and is made global before the update
 * runs.
 */
using System.IO;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class PatchSourcesTests
    {
        /// <summary>
        /// Builds a sources object from XML that holds one enabled site per URL, kept in the given
        /// order, each described by its own URL.
        /// </summary>
        static PatchSources SourcesWithSites(params string[] siteUrls)
        {
            string sites = "";
            foreach (string url in siteUrls)
                sites += "<Source><URL>" + url + "</URL><Description>" + url + "</Description><Enabled>true</Enabled></Source>";
            PatchSources sources = PatchSources.DeserializeFromString("<PatchSources><AutoStatus>Enabled</AutoStatus><Sites>" + sites + "</Sites></PatchSources>");
            sources.PatchDir = PatchSources.Sources.PatchDir;   // the patch share setup names
            return sources;
        }

        [Fact]
        public void UpdateImportsTheDefinitionsOfEachSourceOfThePreferredSiteThatIsLicensed()
        {
            Content.StartPatchBiz();
            string free = Content.UniqueId("CVV"), licensed = Content.UniqueId("CVV");
            string site = Content.DefinitionsFolder(free, "fix-" + free + ".exe");
            string other = Content.DefinitionsFolder(licensed, "fix-" + licensed + ".exe");
            File.Copy(Path.Combine(other, "index.xml"), Path.Combine(site, "licensed.xml"));
            File.Copy(Path.Combine(other, "V_" + licensed + ".xml"), Path.Combine(site, "V_" + licensed + ".xml"));
            Content.WriteSourcesFile(site, "index.xml", "", "licensed.xml", "PatchManager");

            // The first site's folder does not exist, so merging has to settle on the second site
            // as the preferred one, as the next asserts check.
            PatchSources sources = SourcesWithSites(Path.Combine(Path.GetTempPath(), "no-such-site"), site);
            // UpdateVulnerabilities is given no sources object, so the global Sources must hold
            // this one before it runs.
            PatchSources.Sources = sources;
            Assert.True(sources.MergeNewPatchSourcesContent(sources.GetPreferredSourceSite(), false));
            Assert.Equal(site, sources.GetPreferredSourceSite().URL);
            Assert.Equal(2, sources.GetPatchSourcesAsList().Count);
            Assert.Equal(new[] { "source 0", "source 2" }, new PatchSourcesSettings(sources).GetEnabledSources());

            Assert.True(new PatchSourceIO().UpdateVulnerabilities(PatchSourceIO.WhatToUpdate.UpdateAll, null));

            Assert.NotNull(Vulnerability.Find(free, "INTL"));
            // The licence service stand-in authorises nothing, so the licensed source is skipped.
            Assert.Null(Vulnerability.Find(licensed, "INTL"));
        }
    }
}

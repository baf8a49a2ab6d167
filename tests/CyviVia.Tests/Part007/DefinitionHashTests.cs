/*
 * Round-trips approved definition hashes. An imported definition must come with a computed hash,
 * which is then marked approved, exported to an XML file and imported back. A fresh lookup of the
 * definition must then carry that hash as its approved hash.
 */
using System.Collections.Generic;
using System.IO;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class DefinitionHashTests
    {
        [Fact]
        public void ApprovedDefinitionHashesGoToAFileAndBackOntoTheDefinitions()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Vulnerability v = Content.ImportDefinition(vulId, vulId + ".msu");
            Assert.False(string.IsNullOrEmpty(v.Hash));
            v.ApprovedHash = v.Hash;
            string file = Path.Combine(Content.NewFolder("hashes"), "approved.xml");

            Assert.True(DefinitionHash.ExportHashes(file, new List<Vulnerability> { v }));
            // One is expected because exactly one definition was exported.
            Assert.Equal(1, DefinitionHash.ImportHashes(file));
            Assert.Equal(v.Hash, Vulnerability.Find(vulId, "INTL").ApprovedHash);
        }
    }
}

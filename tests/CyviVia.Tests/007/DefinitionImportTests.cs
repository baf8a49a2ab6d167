using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    // Against the PostgreSQL database that test.sh sets up.
    public class DefinitionImportTests
    {
        [Fact]
        public void DefinitionFromAnIndexIsImportedWithItsPatches()
        {
            string vulId = Content.UniqueId("CVV");
            string folder = Content.DefinitionsFolder(vulId, "fix-" + vulId + ".exe");

            Assert.True(PatchSourceIO.ImportDefinitions(Path.Combine(folder, "index.xml"), "test", Vulnerability.Statuses.Enabled));

            Vulnerability v = Vulnerability.Find(vulId, "INTL");
            Assert.NotNull(v);
            Assert.Equal(Vulnerability.Statuses.Enabled, v.Status);
            ArrayList patches = v.GetAssociatedPatches();
            Assert.Single(patches);
            Assert.Equal("fix-" + vulId + ".exe", ((Patch)patches[0]).UniqueFilename);
        }
    }
}

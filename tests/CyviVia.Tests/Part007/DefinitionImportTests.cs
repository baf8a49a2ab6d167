/*
 * Drives definition import from an index file and covers both the accepted path and the two ways
 * content is refused. A signed index with untouched definitions is imported with its patch
 * attached. An index stripped of its signature, or a definition file changed after signing, must
 * leave no definition behind and must raise the alert for that failure.
 */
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
    [Collection("PatchBiz")]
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
    
        [Fact]
        public void UnsignedIndexAndAlteredDefinitionAreRefusedAndRaiseAlerts()
        {
            // Runs before both imports below, since each refusal is expected to raise an alert
            // that RaisedAlerts reads back.
            Content.CoreIsInventoried();
            string unsigned = Content.UniqueId("CVV"), altered = Content.UniqueId("CVV");

            string folder = Content.DefinitionsFolder(unsigned, "a.exe");
            string index = Path.Combine(folder, "index.xml");
            // Removes the whole Signature element, matching across lines because of Singleline, so
            // the index is unsigned while its definition files stay as written.
            File.WriteAllText(index, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(index), "<Signature.*</Signature>", "", System.Text.RegularExpressions.RegexOptions.Singleline));
            Assert.False(PatchSourceIO.ImportDefinitions(index, "test", Vulnerability.Statuses.Enabled));
            Assert.Null(Vulnerability.Find(unsigned, "INTL"));
            Assert.Contains(Content.RaisedAlerts(), a => a.Contains(SignaturesDidntMatchAlert.AlertName) && a.Contains(index));

            folder = Content.DefinitionsFolder(altered, "b.exe");
            // The appended comment changes the file's bytes but not its XML content, so only a
            // hash check can tell the file was altered.
            File.AppendAllText(Path.Combine(folder, "V_" + altered + ".xml"), "<!-- altered -->");
            // The return value isn't asserted here; the missing definition and the hash alert are
            // what show the refusal.
            PatchSourceIO.ImportDefinitions(Path.Combine(folder, "index.xml"), "test", Vulnerability.Statuses.Enabled);
            Assert.Null(Vulnerability.Find(altered, "INTL"));
            Assert.Contains(Content.RaisedAlerts(), a => a.Contains(HashesDidntMatchAlert.AlertName));
        }
    }
}

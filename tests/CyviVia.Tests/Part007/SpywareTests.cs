/*
 * Checks importing spyware definitions from a content server laid out as a local folder. In that
 * folder an index lists content files with their core and update versions and an optional Base64
 * MD5. Each threat in the fetched content becomes a spyware definition and adds its signatures to
 * a local signatures file. The test then runs three cases in order: content already kept locally
 * is not fetched again, content whose hash does not match is refused, and with two core versions
 * listed the newer one is imported. The local spyware folder is deleted first and between cases so
 * each import starts from an empty folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class SpywareTests
    {
        [Fact]
        public void ThreatsOfTheDownloadedEngineContentBecomeSpywareDefinitions()
        {
            Content.StartPatchBiz();
            string spyware = Path.Combine(DB.LDLogonPath, "spyware");
            if (Directory.Exists(spyware))
                Directory.Delete(spyware, true);
            // The content server: the engine's index (ceapi.dat) naming one content file with its MD5.
            string server = Content.NewFolder("spyware");
            // The first threat carries two signatures and the second carries one, three in all,
            // which the signatures.xml count below checks.
            string threats = "<Threats>" +
                "<Threat ID=\"Adware.StandIn\"><TAC>8</TAC><Category>Adware</Category><Description>Shows ads</Description>" +
                "<Signatures><registry>HKLM\\Software\\StandIn</registry><filename>standin.exe</filename></Signatures></Threat>" +
                "<Threat ID=\"Keylogger.StandIn\"><TAC>2</TAC><Category>Keylogger</Category><Description>Logs keys</Description>" +
                "<Signatures><process>klog.exe</process></Signatures></Threat></Threats>";
            File.WriteAllText(Path.Combine(server, "core.1.0.aawdef"), threats);
            string md5;
            // The hash is the Base64 form of the raw MD5 bytes, which is the form the index's Hash
            // attribute is expected to carry.
            using (MD5 hash = MD5.Create())
                md5 = Convert.ToBase64String(hash.ComputeHash(File.ReadAllBytes(Path.Combine(server, "core.1.0.aawdef"))));
            File.WriteAllText(Path.Combine(server, "ceapi.dat"), "<CEAPI><Definitions><File CoreVersion=\"1\" UpdateVersion=\"0\" URI=\"core.1.0.aawdef\" Hash=\"" + md5 + "\" /></Definitions></CEAPI>");
            File.WriteAllText(Path.Combine(server, "pubKey.dat"), "key");
            File.WriteAllText(Path.Combine(server, "CEAPI_COMP.xml"), "<Compatibility />");

            var import = new ImportSpyware(Vulnerability.Statuses.Enabled, server + "/", "Spyware");
            Assert.True(import.Go(), import.Message);

            Vulnerability adware = Vulnerability.Find("Adware.StandIn", "INTL");
            Assert.Equal(VulnerabilityType.Spyware, adware.Type);
            Assert.Equal("Adware", adware.Category);
            // The asserts pin the mapping: TAC 8 gives severity 1 and TAC 2 gives severity 4, so a
            // higher TAC means a lower severity code.
            Assert.Equal(1, adware.SeverityCode);
            Assert.Equal(4, Vulnerability.Find("Keylogger.StandIn", "INTL").SeverityCode);
            // The import's table of contents lists each imported threat ID.
            Assert.Contains("Keylogger.StandIn", import.toc.Entries.Cast<string>());
            Assert.Equal(3, SignatureXML.Deserialize(Path.Combine(spyware, "signatures.xml")).SignaturesCount);

            // Unchanged content is checked where it is kept and not fetched again.
            File.Move(Path.Combine(server, "core.1.0.aawdef"), Path.Combine(server, "core.1.0.aawdef.moved"));
            Assert.True(new ImportSpyware(Vulnerability.Statuses.Enabled, server + "/", "Spyware").Go());
            Assert.Equal(threats, File.ReadAllText(Path.Combine(spyware, "core.1.0.aawdef")));

            // A content file whose MD5 isn't the one ceapi.dat names is refused.
            Directory.Delete(spyware, true);
            // Only the content changes while ceapi.dat still names the old MD5, so the check fails
            // and the error message names the file.
            File.WriteAllText(Path.Combine(server, "core.1.0.aawdef"), threats.Replace("Adware.StandIn", "Adware.Altered"));
            import = new ImportSpyware(Vulnerability.Statuses.Enabled, server + "/", "Spyware");
            Assert.False(import.Go());
            Assert.Contains("core.1.0.aawdef", import.Message);
            // A refused file is not kept locally, and none of its threats become definitions.
            Assert.False(File.Exists(Path.Combine(spyware, "core.1.0.aawdef")));
            Assert.Null(Vulnerability.Find("Adware.Altered", "INTL"));

            // A newer core version listed after the older one is the content fetched (no hashes to check here).
            if (Directory.Exists(spyware))
                Directory.Delete(spyware, true);
            File.WriteAllText(Path.Combine(server, "core.2.0.aawdef"), threats.Replace("Keylogger.StandIn", "Keylogger.Newer"));
            // Version 2 is listed after version 1, and only the version 2 file holds
            // Keylogger.Newer, so finding that definition shows the higher core version was
            // fetched.
            File.WriteAllText(Path.Combine(server, "ceapi.dat"), "<CEAPI><Definitions><File CoreVersion=\"1\" UpdateVersion=\"0\" URI=\"core.1.0.aawdef\" />" +
                "<File CoreVersion=\"2\" UpdateVersion=\"0\" URI=\"core.2.0.aawdef\" /></Definitions></CEAPI>");
            import = new ImportSpyware(Vulnerability.Statuses.Enabled, server + "/", "Spyware");
            Assert.True(import.Go(), import.Message);
            Assert.NotNull(Vulnerability.Find("Keylogger.Newer", "INTL"));
        }
    }
}

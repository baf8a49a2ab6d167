using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CyviVia.Tests.Part007
{
    // Definition content as a publisher serves it: one definition file per vulnerability and a
    // signed index (a table of contents) that names each with its revision and SHA-256. The
    // signer is a certificate made for the test run and trusted by this user while it runs.
    static class Content
    {
        static readonly Lazy<X509Certificate2> signer = new Lazy<X509Certificate2>(MakeTrustedSigner);

        /// <summary>Starts PatchBiz as the core's host does (licences, settings); once per run.</summary>
        public static void StartPatchBiz()
        {
            CyviVia.ManagementSuite.PatchBiz.GlobalBiz.Initialize(false);
            // One import thread: each thread keeps its own database connection after it ends (see the report).
            CyviVia.ManagementSuite.Data.PatchSettings.SetIntValue("Download Update Threads", 1);
        }

        /// <summary>The core server as an inventoried device (its alerts are raised against it); made once.</summary>
        public static void CoreIsInventoried()
        {
            var db = CyviVia.ManagementSuite.Database.DBCache.db;
            string core = db.CoreName.Split('.')[0];
            if (db.ExecuteScalarP("SELECT count(*) FROM Computer WHERE DeviceName = ?", core) == 0)
                db.ExecuteInsertP("Computer", new[] { "DeviceId", "DeviceName", "DisplayName" }, "{" + Guid.NewGuid().ToString().ToUpper() + "}", core, core);
        }

        /// <summary>A new inventoried device; returns its Computer_Idn.</summary>
        public static int NewComputer(string name = null)
        {
            name = name ?? UniqueId("pc");
            return CyviVia.ManagementSuite.Database.DBCache.db.ExecuteInsertP("Computer", new[] { "DeviceId", "DeviceName", "DisplayName", "Type" },
                "{" + Guid.NewGuid().ToString().ToUpper() + "}", name, name, "Workstation");
        }

        /// <summary>The alerts the alerting stand-in has been handed (alerts.log in the run folder).</summary>
        public static string[] RaisedAlerts()
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("CYVIVIA_RUN") ?? Path.GetTempPath(), "alerts.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>A vulnerability scanner's finding for the computer: the definition's patch, detected or not.</summary>
        public static CyviVia.ManagementSuite.PatchBiz.VulScanResult ScanResult(int computer, string vulId, bool detected = true)
        {
            return new CyviVia.ManagementSuite.PatchBiz.VulScanResult { Computer_Idn = computer, Vul_ID = vulId, Lang = "INTL", Patch = vulId + ".msu",
                Detected = detected, Reason = "file version", Expected = "2.0", Found = "1.0", LastScanDate = DateTime.Now, DateDetected = DateTime.Now };
        }

        public static string UniqueId(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        public static string Definition(string vulId, string patchFile, int revision = 1, string patchUrl = null, string hashes = null, string vendor = "Contoso", string patchExtra = null)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<Vulnerability Vul_ID=\"" + vulId + "\" Lang=\"INTL\" Revision=\"" + revision + "\" Type=\"Vulnerability\" Severity=\"1\" Status=\"Enabled\">\n" +
                "  <Summary>Remote code execution in the sample service</Summary>\n" +
                "  <Vendor>" + vendor + "</Vendor>\n" +
                "  <Patches>\n" +
                "    <Patch UniqueFilename=\"" + patchFile + "\" Download=\"DAuto\"" + (hashes == null ? "" : " Sha256=\"" + hashes.Split('|')[0] + "\" Hash=\"" + hashes.Split('|')[1] + "\"") + ">\n" +
                "      <Name>" + patchFile + "</Name>\n" +
                "      <URL>" + (patchUrl ?? "http://127.0.0.1/patches/" + patchFile) + "</URL>\n" +
                "      <Platforms><ID>win10</ID></Platforms>\n" +
                (patchExtra ?? "") +
                "      <Cmds><Cmd Type=\"Execute\"><Args><Arg N=\"Path\" V=\"%SDMCACHE%%PATCHFILENAME%\" /><Arg N=\"Args\" V=\"/quiet /norestart\" /></Args></Cmd></Cmds>\n" +
                "    </Patch>\n" +
                "  </Patches>\n" +
                "</Vulnerability>\n";
        }

        /// <summary>A new folder holding the definition and a signed index naming it; returns the folder.</summary>
        public static string DefinitionsFolder(string vulId, string patchFile, int revision = 1, string patchUrl = null, string hashes = null, string vendor = "Contoso", string patchExtra = null)
        {
            string folder = NewFolder("defs");
            byte[] definition = Encoding.UTF8.GetBytes(Definition(vulId, patchFile, revision, patchUrl, hashes, vendor, patchExtra));
            File.WriteAllBytes(Path.Combine(folder, "V_" + vulId + ".xml"), definition);
            string definitionSha256;
            using (SHA256 sha = SHA256.Create())
                definitionSha256 = Convert.ToBase64String(sha.ComputeHash(definition));
            File.WriteAllText(Path.Combine(folder, "index.xml"), Sign(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<VulnerabilityTOC Lang=\"INTL\">\n" +
                "  <Entries>\n" +
                "    <Entry Name=\"" + vulId + "\" Revision=\"" + revision + "\" Lang=\"INTL\" SHA256=\"" + definitionSha256 + "\" />\n" +
                "  </Entries>\n" +
                "</VulnerabilityTOC>\n"));
            return folder;
        }

        /// <summary>
        /// The sources file a patch-source site serves (its name carries the core's version): the
        /// sources, each an index path under the site with the licence it needs, if any, and the site.
        /// </summary>
        public static void WriteSourcesFile(string siteFolder, params string[] indexAndLicence)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<PatchSources>\n  <Sources>\n");
            for (int i = 0; i < indexAndLicence.Length; i += 2)
                sb.Append("    <Source><URL>" + indexAndLicence[i] + "</URL><Description>source " + i + "</Description><License>" + indexAndLicence[i + 1] + "</License><Enabled>true</Enabled></Source>\n");
            sb.Append("  </Sources>\n  <Sites><Source><URL>" + siteFolder + "</URL><Description>local site</Description><Enabled>true</Enabled></Source></Sites>\n</PatchSources>\n");
            File.WriteAllText(Path.Combine(siteFolder, CyviVia.ManagementSuite.PatchBiz.PatchSources.GetPatchSourcesFileName()), sb.ToString());
        }

        /// <summary>The file's SHA-256 and MD5 ("sha256|md5"), Base64 as the content gives them.</summary>
        public static string Hashes(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (SHA256 sha = SHA256.Create())
            using (MD5 md5 = MD5.Create())
                return Convert.ToBase64String(sha.ComputeHash(bytes)) + "|" + Convert.ToBase64String(md5.ComputeHash(bytes));
        }

        /// <summary>Imports one definition whose single patch is fetched from the given address.</summary>
        public static CyviVia.ManagementSuite.PatchBiz.Vulnerability ImportDefinition(string vulId, string patchFile, string patchUrl = null, string hashes = null, string vendor = "Contoso", string patchExtra = null)
        {
            string folder = DefinitionsFolder(vulId, patchFile, 1, patchUrl, hashes, vendor, patchExtra);
            CyviVia.ManagementSuite.PatchBiz.PatchSourceIO.ImportDefinitions(Path.Combine(folder, "index.xml"), "test", CyviVia.ManagementSuite.PatchBiz.Vulnerability.Statuses.Enabled);
            return CyviVia.ManagementSuite.PatchBiz.Vulnerability.Find(vulId, "INTL");
        }

        public static string NewFolder(string what)
        {
            string folder = Path.Combine(Path.GetTempPath(), "cyvivia-" + what + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The document with an enveloped XML signature by the test signer (made through the
        /// framework's XML-signature classes, loaded by name since the test project does not
        /// reference their assembly).
        /// </summary>
        public static string Sign(string xml)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            Assembly security = Assembly.Load("System.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            Func<string, object[], object> make = (name, args) => Activator.CreateInstance(security.GetType("System.Security.Cryptography.Xml." + name), args);
            object signed = make("SignedXml", new object[] { doc });
            signed.GetType().GetProperty("SigningKey").SetValue(signed, signer.Value.PrivateKey);
            object reference = make("Reference", new object[] { "" });
            reference.GetType().GetMethod("AddTransform").Invoke(reference, new[] { make("XmlDsigEnvelopedSignatureTransform", new object[0]) });
            signed.GetType().GetMethod("AddReference").Invoke(signed, new[] { reference });
            object keyInfo = make("KeyInfo", new object[0]);
            keyInfo.GetType().GetMethod("AddClause").Invoke(keyInfo, new[] { make("KeyInfoX509Data", new object[] { signer.Value }) });
            signed.GetType().GetProperty("KeyInfo").SetValue(signed, keyInfo);
            signed.GetType().GetMethod("ComputeSignature", Type.EmptyTypes).Invoke(signed, null);
            XmlElement signature = (XmlElement)signed.GetType().GetMethod("GetXml").Invoke(signed, null);
            doc.DocumentElement.AppendChild(doc.ImportNode(signature, true));
            using (MemoryStream ms = new MemoryStream())
            {
                doc.Save(ms);
                return new UTF8Encoding(false).GetString(ms.ToArray());
            }
        }

        static X509Certificate2 MakeTrustedSigner()
        {
            string dir = NewFolder("signer");
            Run("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=CyviVia-test-content", dir);
            Run("pkcs12 -export -out signer.pfx -inkey key.pem -in cert.pem -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
            X509Certificate2 cert = new X509Certificate2(Path.Combine(dir, "signer.pfx"), "test", X509KeyStorageFlags.Exportable);
            X509Certificate2 root = new X509Certificate2(cert.RawData);
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(root);
            store.Close();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(root);
                store.Close();
            };
            return cert;
        }

        static void Run(string arguments, string dir)
        {
            ProcessStartInfo psi = new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("openssl " + arguments + " failed");
            }
        }
    }
}

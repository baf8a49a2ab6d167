/*
 * Integration tests that run against the shared database through DBCache.db and compare what
 * data-layer classes return with rows the tests inserted themselves. Names and keys that a test
 * later looks up carry a random suffix, so rows left by earlier runs or other tests are not
 * matched. Most tests first create a device with TaskTests.NewComputer, then add inventory or link
 * rows with ExecuteInsert and call the class under test. Two tests start an HttpListener on a
 * random localhost port on a background thread and point the client code at it. One does this
 * through a registry value and the other through WebRequest.RegisterPrefix, and each undoes the
 * redirection or stops the listener in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CyviVia.AppSearch;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.ChartData;
using CyviVia.ManagementSuite.Data.ClientDataStore;
using CyviVia.ManagementSuite.Database;
using Microsoft.Win32;
using Xunit;

namespace CyviVia.Tests.Part004
{
    /// <summary>
    /// Checks that a scope's query picks out only the matching device, and how a scope reaches a
    /// user through a team.
    /// </summary>
    public class ScopeTests
    {
        [Fact]
        public void TeamScopeLimitsItsMembersToTheDevicesItResolvesTo()
        {
            // Six hex characters of a Guid make the display name unique, so the scope's query can
            // match this device and no row from another run.
            string name = "SCOPEPC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int computer = TaskTests.NewComputer(name);
            // This device's name only begins with the same text; the single-row result expected
            // below shows that the query compares the whole name.
            TaskTests.NewComputer(name + "-other");
            // ScopeType 2 carries a BNF query, here selecting devices whose "Computer"."Display
            // Name" equals the generated name.
            var scope = new DBScope { Name = "only " + name, ScopeType = 2, BNF = "\"Computer\".\"Display Name\" = \"" + name + "\"" };
            // The save must return the scope's name, and it gives the scope the ID that the
            // ScopeComputer query reads after Resolve.
            Assert.Equal(scope.Name, scope.SaveUsingNameAsGuid());
            Assert.True(scope.Resolve());
            // Resolve fills ScopeComputer with the devices the query matched; exactly the first
            // device is expected, so the "-other" one is left out.
            Assert.Equal(new[] { computer }, DBCache.db.ExecuteDataTableP("SELECT Computer_Idn FROM ScopeComputer WHERE Scope_Idn = ?", scope.ID).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray());

            // The assertion accepts either IsTeam or the full team list, so it holds whichever of
            // the two reports the new team.
            DBConsoleUser team = DBConsoleUser.GetOrCreate("team-" + name, 1);
            Assert.True(DBConsoleUser.IsTeam(team.ID) || DBConsoleUser.LoadAllTeams().Any(t => t.ID == team.ID));
            // The member is a plain ConsoleUser row, joined to the team through ConsoleUserGroup;
            // the scope is granted to the team, not to the member.
            int user = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\member-" + name);
            DBCache.db.ExecuteInsert("ConsoleUserGroup", new[] { "Group_Idn", "User_Idn" }, team.ID, user);
            DBCache.db.ExecuteInsert("ConsoleUserScope", new[] { "ConsoleUser_Idn", "Scope_Idn" }, team.ID, scope.ID);
            // The member inherits the team's scope, so its list holds exactly that one ID.
            Assert.Equal(new[] { scope.ID }, Scope2.GetUserScopeIdns(user).ToArray());
            // The same link seen from the device side: the resolved device lists the scope among
            // its own.
            Assert.Contains(scope.ID, Scope2.GetMachineScopes(computer));

            // ScopeType 1 carries no BNF and is saved without Resolve.
            var all = new DBScope { Name = "all " + name, ScopeType = 1 };
            all.SaveUsingNameAsGuid();
            DBCache.db.ExecuteInsert("ConsoleUserScope", new[] { "ConsoleUser_Idn", "Scope_Idn" }, user, all.ID);
            // Once this ScopeType 1 scope is granted directly to the member, GetUserScopeIdns
            // returns no IDs at all, and the team's scope is gone from the list too.
            Assert.Empty(Scope2.GetUserScopeIdns(user));
        }
    }

    /// <summary>
    /// Reads a device's summary, hardware and software attributes and its agent state back from
    /// inventory rows.
    /// </summary>
    public class InventoryTests
    {
        [Fact]
        public void DeviceSummaryAndAgentStateAreReadFromItsInventory()
        {
            string name = "INVPC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int computer = TaskTests.NewComputer(name);
            // The flags are Available 1, RC_Enabled 0 and HTML5_Enabled 1; the three agent checks
            // below read them back.
            DBCache.db.ExecuteInsert("AgentState", new[] { "Computer_Idn", "Available", "RC_Enabled", "HTML5_Enabled" }, computer, 1, 0, 1);

            // The OS values asserted below come from the inventory that NewComputer creates, not
            // from rows added in this test; OS is a nested dictionary, hence the cast.
            var summary = new ComputerToPropetyDictionary().GetComputerSummaryAttributesAsPropertyDictionary(computer);
            Assert.Equal(name, summary["Display Name"]);
            Assert.Equal("Linux", ((PropertyDictionary)summary["OS"])["Name"]);
            var hardware = new ComputerToPropetyDictionary().GetComputerHardwareAttributesAsPropertyDictionary(computer);
            // The hardware view lists under "Device Name" the same name that the summary lists
            // under "Display Name".
            Assert.Equal(name, hardware["Device Name"]);
            Assert.Equal("6.1", ((PropertyDictionary)hardware["OS"])["Version"]);

            // Refresh runs after the AgentState insert so that the singleton reads the new row.
            AgentStateSingleton.Instance.Refresh();
            Assert.True(AgentStateSingleton.Instance.IsOnline(computer));
            // HTML5_Enabled 1 reads as true here, and RC_Enabled 0 reads as false on the next
            // line.
            Assert.True(AgentStateSingleton.Instance.IsLegacyHTML5RCEnabled(computer));
            Assert.False(AgentStateSingleton.Instance.IsLegacyRCEnabled(computer));
        }

        [Fact]
        public void SoftwareIsReadIntoItsOwnDictionaryAndLeftOutOfTheHardwareOne()
        {
            int computer = TaskTests.NewComputer("SWPC-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // One row in each of three software tables: suites, fonts and SQL Server instances.
            DBCache.db.ExecuteInsert("AppSoftwareSuites", new[] { "Computer_Idn", "SuiteName", "Version" }, computer, "Office", "16");
            DBCache.db.ExecuteInsert("Font", new[] { "Computer_Idn", "Name" }, computer, "Arial");
            DBCache.db.ExecuteInsert("SQLServer", new[] { "Computer_Idn", "Name" }, computer, "MSSQLSERVER");
            string log = CyviVia.ManagementSuite.Diagnostics.RollingLog.LogPath;
            // The number of lines already in the log is taken first, so only lines written by the
            // reads below are checked; a missing log counts as zero.
            int lines = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

            var software = new ComputerToPropetyDictionary().GetComputerSoftwareAttributesAsPropertyDictionary(computer);
            // GetCollection takes a category and a collection name and yields one dictionary per
            // row; Single fails unless exactly one suite is there.
            PropertyDictionary suite = software.GetCollection("Software", "Suites").Single();
            Assert.Equal("Office 16", suite["Name"] + " " + suite["Version"]);
            Assert.Equal("Arial", software.GetCollection("Software", "Fonts").Single()["Name"]);
            Assert.Equal("MSSQLSERVER", software.GetCollection("Software", "SQL Server").Single()["Name"]);
            // A fresh hardware read must not have a "Software" key.
            Assert.False(new ComputerToPropetyDictionary().GetComputerHardwareAttributesAsPropertyDictionary(computer).ContainsKey("Software"));
            // The reads' failed tables: only Product and FileInfo, catalogues without Computer_Idn that the software read names.
            var failed = File.ReadAllLines(log).Skip(lines).Where(l => l.Contains("SQL failed") && l.Contains("where Computer_Idn = ?") || l.Contains("\"Software\""));
            // Because && binds before ||, the filter takes lines that are both a failed SQL
            // statement and a per-device clause, plus any line that names "Software". Every taken
            // line must name Product or FileInfo, and no taken lines at all also passes, since
            // Assert.All accepts an empty sequence.
            Assert.All(failed, l => Assert.Matches(" from (Product|FileInfo) WITH", l));
        }
    }

    /// <summary>
    /// Saving auth status twice for one device, and storing one recovery key through two lookups of
    /// the same client.
    /// </summary>
    public class ClientSecurityTests
    {
        [Fact]
        public void AuthStatusIsKeptPerDeviceAndClientDataIsStoredEncryptedOnce()
        {
            int computer = TaskTests.NewComputer("AUTHPC-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // The device ID from GetDeviceID is the key that both ClientAuthStatus and CDSClient
            // use.
            string deviceID = ClientAuthStatus.GetDeviceID(computer);
            var status = new ClientAuthStatus { DeviceID = deviceID, AuthRequired = true, CertResult_ID = IISClientCertResult.CertNotProvided, AuthDate = DateTime.Now };
            Assert.True(status.Save());
            // The second save for the same device ID must update the one row rather than add
            // another: the count below is 1, and the loaded status carries this save's CertValid.
            new ClientAuthStatus { DeviceID = deviceID, AuthRequired = true, AuthSucceeded = true, CertResult_ID = IISClientCertResult.CertValid }.Save();
            ClientAuthStatus loaded = ClientAuthStatus.LoadWithComputerIdn(computer);
            Assert.Equal(IISClientCertResult.CertValid, loaded.CertResult_ID);
            // CertResult is the text that goes with CertResult_ID.
            Assert.Equal("Certificate valid", loaded.CertResult);
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM ClientAuthStatus WHERE Computer_Idn = ?", computer));

            // The serial number lets CDSClient.Find reach the same client by "SN-" plus the
            // computer number.
            DBCache.db.ExecuteInsert("CompSystem", new[] { "Computer_Idn", "SerialNum" }, computer, "SN-" + computer);
            CDSClient client = CDSClient.FindOrCreate(deviceID, "laptop");
            byte[] secret = Encoding.UTF8.GetBytes("recovery key 1234-5678");
            Assert.True(client.AddClientData("RecoveryKey", secret));
            // The same key is added again through the client found by serial number; Single below
            // shows that only one row was stored.
            Assert.True(CDSClient.Find("SN-" + computer).AddClientData("RecoveryKey", secret));
            CDSClientData stored = CDSClientData.Find(client.ID, "RecoveryKey").Single();
            // The stored bytes differ from the plaintext, and decryption restores them exactly.
            Assert.NotEqual(secret, stored.EncryptedData);
            Assert.Equal(secret, stored.DecryptRecoveryKeyData());
        }
    }

    public class PatchDataTests
    {
        [Fact]
        public void BrokenAppReportMovesToTheWorkingListWithItsPatchesAndBack()
        {
            int computer = TaskTests.NewComputer("PATCHPC-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string vul = "MS-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A bad-app report, and one patch issue linked to it by PatchIssueReport_Idn; the
            // issue's PatchVulId is what GetAllBadReportsByVulID searches.
            int report = DBCache.db.ExecuteInsert("PatchIssueReport", new[] { "Computer_Idn", "ReportDate", "AppName", "md5" }, computer, DateTime.Now, "viewer.exe", "d41d8cd9");
            DBCache.db.ExecuteInsert("PatchIssueList", new[] { "PatchIssueReport_Idn", "PatchVulId", "PatchFilename", "Impact", "PatchIdn", "CoreTaskID" }, report, vul, "kb1.msu", 1, 7, "12");

            PatchReport bad = PatchReport.GetAllBadReportsByVulID(vul).Single();
            Assert.Equal("viewer.exe", bad.AppName);
            // Writing the report as good takes it off the bad list and adds a link in
            // GoodAppsToGoodPatchesToComputers, which is found through PatchesRelatedToGoodApps by
            // vulnerability ID.
            bad.WriteAsGoodPatch(vul);
            Assert.Empty(PatchReport.GetAllBadReportsByVulID(vul));
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM GoodAppsToGoodPatchesToComputers g JOIN PatchesRelatedToGoodApps p ON p.PatchesRelatedToGoodApps_Idn = g.PatchesRelatedToGoodApps_Idn WHERE p.PatchVulId = ? AND g.Computer_Idn = ?", vul, computer));

            // A new report for the same app, device and md5, written as bad, puts the report back
            // on the list with its original kb1.msu issue.
            new PatchReport("viewer.exe", "", "", "", DateTime.Now) { Computer_Idn = computer, Md5 = "d41d8cd9" }.WriteAsBadPatch(vul);
            PatchReport again = PatchReport.GetAllBadReportsByVulID(vul).Single();
            Assert.Equal(1, again.PatchAssociated);
            Assert.Equal("kb1.msu", PatchIssueList.GetAllByPatchIssueReportId(again.ID).Single().PatchFilename);
        }
    }

    public class DataCacheTests
    {
        [Fact]
        public void GetterResultsAreCachedPerUserUntilReloaded()
        {
            int computer = TaskTests.NewComputer("ROLEPC-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string role = "Role-" + Guid.NewGuid().ToString("N");
            DBCache.db.ExecuteInsert("ServerRoles", new[] { "Computer_Idn", "Name", "Type" }, computer, role, "Role");
            // count reads the ItemValue of the row whose ItemName is this role; Single fails if
            // the role is missing or listed twice.
            Func<DataTable, int> count = t => t.Rows.Cast<DataRow>().Where(r => (string)r["ItemName"] == role).Select(r => Convert.ToInt32(r["ItemValue"])).Single();

            // GetResults takes the getter method itself, so it can either run it or hand back a
            // table it already holds.
            DataTable first = DataTableCache.GetResults(ServersRolesFeatures.GetServerRoles, null, "ItemName ASC");
            Assert.Equal(1, count(first));
            int second = TaskTests.NewComputer("ROLEPC2-" + computer);
            DBCache.db.ExecuteInsert("ServerRoles", new[] { "Computer_Idn", "Name", "Type" }, second, role, "Role");
            // The second device is not counted yet: a call with a different sort order still
            // returns the cached count of 1.
            Assert.Equal(1, count(DataTableCache.GetResults(ServersRolesFeatures.GetServerRoles, null, "ItemName DESC")));
            // The final true forces a reload, which now counts both devices.
            Assert.Equal(2, count(DataTableCache.GetResults(ServersRolesFeatures.GetServerRoles, null, null, 10, true)));

            // The chart's drill-down: a query listing the devices with the role.
            EQuery devices = ServersRolesFeatures.CreateDALQueryForServerRoleorFeatures("Roles", role, 0, "Server roles");
            // The query's SQL is run directly; sorting the IDs makes the comparison independent of
            // row order.
            Assert.Equal(new[] { computer, second }, DBCache.db.ExecuteDataTable(devices.GetSQL()).Rows.Cast<DataRow>()
                .Select(r => Convert.ToInt32(r["Computer_Idn"])).OrderBy(i => i).ToArray());
        }
    }

    public class ClientVersionTests
    {
        [Fact]
        public void DevicesOnAnOlderAgentAreCountedByVersionLeavingAgentlessOnesOut()
        {
            // The random version keeps this test's devices apart from every other row in the
            // version counts.
            string version = "EPM 9." + new Random().Next(100000, 999999);
            // Three devices: two with an agent (Agentless 0) and one agentless (1).
            foreach (int agentless in new[] { 0, 0, 1 })
            {
                int computer = TaskTests.NewComputer("AGENTPC");
                DBCache.db.ExecuteNonQueryP("UPDATE Computer SET Agentless = ? WHERE Computer_Idn = ?", agentless, computer);
                DBCache.db.ExecuteInsert("CyviVia", new[] { "Computer_Idn", "AgentVersion" }, computer, version);
                DBCache.db.ExecuteInsert("Scanner", new[] { "Computer_Idn", "Version" }, computer, "9.0");
            }
            DataRow older = ClientVersions.GetPreviousAgentVersions().Rows.Cast<DataRow>().Single(r => (string)r["version"] == version);
            // Only the two devices with an agent are counted under this version.
            Assert.Equal(2, Convert.ToInt32(older["cnt"]));
            DataRow devices = ClientVersions.GetNumPreviousAgentVersionDevices().Rows[0];
            // The total is checked with >= 2 because it covers every device on an older version,
            // including rows from other tests.
            Assert.True(Convert.ToInt32(devices["cnt"]) >= 2);
        }
    }

    public class VulTagTests
    {
        [Fact]
        public void TagsAreListedByNameWithTheDefinitionsTheyAreLinkedTo()
        {
            string name = "tag-" + Guid.NewGuid().ToString("N") + "-";
            // Tags are inserted in c, a, b order, so the order of the result below comes from
            // sorting by name, not from insertion.
            int unused = DBCache.db.ExecuteInsert("VulTag", new[] { "Name" }, name + "c");
            int twice = DBCache.db.ExecuteInsert("VulTag", new[] { "Name" }, name + "a");
            int once = DBCache.db.ExecuteInsert("VulTag", new[] { "Name" }, name + "b");
            // Tag a is linked to definitions 7 and 8, tag b to 8 only, and tag c to none.
            foreach (int[] link in new[] { new[] { 7, twice }, new[] { 8, twice }, new[] { 8, once } })
                DBCache.db.ExecuteInsert("VulToTag", new[] { "Vulnerability_Idn", "VulTag_Idn" }, link[0], link[1]);
            // The names come back sorted with their link counts, and the unlinked tag is listed
            // with 0.
            Assert.Equal(new[] { name + "a:2", name + "b:1", name + "c:0" },
                VulTag.GetAllTagsWithLinkedCount().Where(t => t.Name.StartsWith(name)).Select(t => t.Name + ":" + t.LinkedCount).ToArray());
        }
    }

    public class AppStoreTests
    {
        [Fact]
        public void SearchForManyAppsIsSentInRoundsOfThreeAndMerged()
        {
            var listener = new HttpListener();
            // The port is random in 20000–39999, so runs are less likely to clash.
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://localhost:" + port + "/appsearch/");
            listener.Start();
            var rounds = new List<string>();
            // The fake server answers requests until listener.Stop makes GetContext throw, and the
            // empty catch then ends the thread.
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        rounds.Add(body);
                        // Splitting the JSON body on quote marks yields its tokens; those starting
                        // with "id" are the requested track IDs, and each is echoed back as one
                        // result.
                        string[] ids = body.Split('"').Where(s => s.StartsWith("id")).ToArray();
                        string json = "{\"NumberResults\":" + ids.Length + ",\"NumPages\":1,\"HasNext\":false,\"Results\":["
                            + string.Join(",", ids.Select(i => "{\"trackId\":\"" + i + "\",\"trackName\":\"App " + i + "\",\"version\":\"1.0\"}")) + "]}";
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            // As a background thread, the server cannot keep the test process alive.
            server.IsBackground = true;
            server.Start();
            // This registry value points the searcher at the listener; writing it needs write
            // access to HKLM, and finally deletes it again.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\CyviVia\ManagementSuite"))
                key.SetValue("AppSearchTestURL", "http://localhost:" + port + "/appsearch/");
            try
            {
                var query = new AppSearchQuery();
                // Seven track IDs sent in rounds of three make 3 + 3 + 1, so three requests are
                // expected.
                query.query.query_params.trackId = Enumerable.Range(1, 7).Select(i => "id" + i).ToArray();
                AppSearchResult result = AppStoreSearcher.GetInstance().Search(query);

                Assert.Equal(3, rounds.Count);
                // The three partial answers are merged into a single result of 7.
                Assert.Equal(7, result.NumberResults);
                // Results[6] is the seventh result, id7; its metadata, with one configuration pair
                // added, must come back unchanged after a round trip through XML.
                var app = new AppMetadata(result.Results[6]) { Configuration = new[] { new AppMetadata.ConfigData { Key = "server", Value = "core" } } };
                AppMetadata back = AppMetadata.FromXmlString(app.ToXmlString());
                Assert.Equal("App id7", back.trackName);
                Assert.Equal("core", back.Configuration.Single().Value);
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\CyviVia\ManagementSuite"))
                    key.DeleteValue("AppSearchTestURL", false);
                listener.Stop();
            }
        }
    }

    public class CoreWebApiTests
    {
        /// <summary>
        /// Turns a request for the fake core host into an http request to the listener, keeping the
        /// path and query.
        /// </summary>
        class ToLocalHost : IWebRequestCreate
        {
            public int Port;
            public WebRequest Create(Uri uri) { return WebRequest.Create("http://localhost:" + Port + uri.PathAndQuery); }
        }

        [Fact]
        public void CollectionFromTheRestApiIsReturnedUnderValue()
        {
            // The core's https://<core>/ldapi/ is answered by a listener on this machine.
            string host = "core-" + Guid.NewGuid().ToString("N");
            int port = new Random().Next(20000, 40000);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/ldapi/");
            listener.Start();
            // Serves a single request with an OData-style body whose list sits under "value".
            new Thread(() =>
            {
                try
                {
                    HttpListenerContext ctx = listener.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes("{\"odata.metadata\":\"m\",\"value\":[{\"Name\":\"web1\"},{\"Name\":\"web2\"}]}");
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            // WebRequest.Create now uses ToLocalHost for URIs under this host, so the https calls
            // of RESTfulApi reach the listener.
            WebRequest.RegisterPrefix("https://" + host + "/", new ToLocalHost { Port = port });
            try
            {
                // Get returns the parsed JSON, and the machine list is read from its "value"
                // array.
                Newtonsoft.Json.Linq.JObject machines = new RESTfulApi(host).Get("machines");
                Assert.Equal(new[] { "web1", "web2" }, machines["value"].Select(m => (string)m["Name"]).ToArray());
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    public class ImageTests
    {
        [Fact]
        public void ThumbnailIsMadeSmallerButNeverLarger()
        {
            using (var picture = new Bitmap(200, 100))
            {
                // Both thumbnail methods take the image as a compressed Base64 string.
                string source = DataCompression.ImageToCompressedBase64String(picture);
                // Fitting 200×100 into 50×40 keeps the 2:1 ratio: the width limits the scale to
                // 50/200 = 0.25, giving 50×25.
                using (Image thumb = DataCompression.ImageFromCompressedBase64String(ImageTools.GenerateThumbnailImageToSource(source, 50, 40)))
                    Assert.Equal(new Size(50, 25), thumb.Size);
                // The 400×400 box is larger than the image, so the image stays 200×100 and is not
                // enlarged.
                using (Image same = ImageTools.GenerateThumbnailImage(source, 400, 400))
                    Assert.Equal(new Size(200, 100), same.Size);
            }
        }
    }
}

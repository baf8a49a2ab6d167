/*
 * Exercises the alert-manager business layer against the test database: rulesets and their rules
 * through RSMgr, the alert log through AlertLogBiz and RSMgr, machine lookup through AlertRuleset,
 * and the L10n string lookups. Tests seed rows with Db.Insert, using names from Db.Unique. They
 * call RSMgr.Init with the shared dictionary and "alert" or "monitor" before using RSMgr.RS and
 * RSMgr.RSRULES. Where a test checks a file the layer writes under LDLOGON (a signal file or
 * exported ruleset XML), it deletes the file first, so its presence proves the call just made
 * wrote it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using CyviVia.AlertManager.Business;
using CyviVia.ManagementSuite.Data;
using Xunit;

namespace CyviVia.Tests.Part003
{
    // RSMgr keeps its ruleset type in statics: the tests that use it run one after another.
    [CollectionDefinition("RSMgr")]
    public class RSMgrCollection { }

    /// <summary>
    /// Joins the RSMgr collection, so these tests never run in parallel over the static ruleset
    /// state. Each test calls Init before using RS or RSRULES.
    /// </summary>
    [Collection("RSMgr")]
    public class RulesetTests
    {
        /// <summary>
        /// One dictionary per test instance, passed to every business object the test creates.
        /// </summary>
        readonly HybridDictionary dict = Db.Dictionary();

        static string RulesFolder(string kind)
        {
            // Builds SetupPath/LDLOGON/<kind>rules; for "alert" that is LDLOGON/alertrules, where
            // the tests look for the signal and XML files.
            return Path.Combine(Path.Combine(DB.SetupPath, "LDLOGON"), kind + "rules");
        }

        /// <summary>An alert the alert service knows, with a handler and one of its configurations.</summary>
        static void AlertWithHandler(out string alertId, out int handler, out int config)
        {
            // Seeds an alert with possible states "1234" and its English string, then a handler
            // and one configuration of that handler. It returns the three ids that a rule needs.
            alertId = Db.Unique("Alert.Disk");
            Db.Insert("AlertNames", new[] { "AlertId", "PossibleStates", "ENU" }, alertId, "1234", "Disk space");
            Db.Insert("AlertStrings", new[] { "StringId", "StringValue", "Lang" }, alertId, "Disk space", "ENU");
            handler = Db.Insert("AlertHandlers", new[] { "Handler", "DisplayName", "CoreHandler", "UIControlType" }, Db.Unique("xmldoc"), "Write XML", 1, 0);
            config = Db.Insert("AlertHandlerConfigs", new[] { "AlertHandlers_Idn", "DisplayName" }, handler, Db.Unique("to-file"));
        }

        static int[] Ids(ArrayList rulesets)
        {
            // Cast throws if the list holds anything but Ruleset objects.
            return rulesets.Cast<Ruleset>().Select(r => r.RulesetId).ToArray();
        }

        [Fact]
        public void AlertRulesetIsCreatedListedExportedRenamedClonedAndDeleted()
        {
            // Init with "alert" sets up RS for alert rulesets. The name and description are set
            // before AddRuleset, which fills in RulesetId.
            RSMgr.Init(dict, "alert");
            string name = Db.Unique("servers");
            Ruleset rs = RSMgr.RS;
            rs.RulesetName = name;
            rs.RulesetDescription = "web servers";
            Assert.True(rs.AddRuleset());
            int id = rs.RulesetId;
            // The internal name is built from the new row id, so ruleset 57 is internal.57. The
            // exported XML file below uses the same name.
            Assert.Equal("internal." + id, AlertRuleset.GetRuleset(dict, id).RulesetInternalName);
            Assert.Contains(id, Ids(rs.GetRulesets(0)));

            // The ruleset goes out as XML through alertrule2xml.exe, with its rules.
            string alertId; int handler, config;
            AlertWithHandler(out alertId, out handler, out config);
            // The signal file is removed so that its presence after AddRule shows that adding the
            // rule wrote it.
            File.Delete(Path.Combine(RulesFolder("alert"), "alert.sig"));
            Assert.True(new AlertRules(dict) { RulesetsId = id, RuleId = alertId, HandlerConfigsId = config, HandlersId = handler, States = "4" }.AddRule());
            Assert.True(File.Exists(Path.Combine(RulesFolder("alert"), "alert.sig")));
            rs.RulesetName = name + "-renamed";
            Assert.True(rs.UpdateRuleset(id));
            // WaitForFile is given the new name, so the XML read here is the one exported after
            // the rename.
            string xml = Db.WaitForFile(Path.Combine(RulesFolder("alert"), "internal." + id + ".xml"), name + "-renamed");
            Assert.Contains(name + "-renamed", xml);
            Assert.Contains(alertId, xml);

            rs.RulesetName = name + "-copy";
            // CloneRuleset leaves the copy's id in RulesetId, and the copy must carry the same
            // single rule.
            Assert.True(rs.CloneRuleset(id));
            int copy = rs.RulesetId;
            Assert.NotEqual(id, copy);
            Assert.Equal(new[] { alertId }, rs.GetRules(copy).Cast<AlertRules>().Select(r => r.RuleId).ToArray());
            // Every ruleset a user made is offered for deployment; the reserved ruleset 2 is not.
            int[] made = Db.Query("SELECT AlertRulesets_Idn FROM AlertRulesets WHERE RulesetStatic = 0").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
            int[] deploy = Ids(rs.GetRulesets(1));
            // Subset checks that every user-made ruleset (RulesetStatic 0) is in the deploy list;
            // ruleset 2 is checked on its own.
            Assert.Subset(new HashSet<int>(deploy), new HashSet<int>(made));
            Assert.DoesNotContain(2, deploy);

            // Deleting the original removes it from both lists but leaves the clone.
            rs.DeleteRuleSet(id);
            Assert.DoesNotContain(id, Ids(rs.GetRulesets(0)));
            Assert.DoesNotContain(id, Ids(rs.GetRulesets(1)));
            Assert.Contains(copy, Ids(rs.GetRulesets(0)));
        }

        [Fact]
        public void MonitorRulesetStartsWithEveryMonitorAndExportsThroughItsOwnProgram()
        {
            // The monitor is inserted before the ruleset is added, so the new ruleset picks it up.
            string monitorId = Db.Unique("Mon.Cpu");
            Db.Insert("MonitorNames", new[] { "MonitorId", "MonitorType", "ENU" }, monitorId, "01", "Processor");
            RSMgr.Init(dict, "monitor");
            File.Delete(Path.Combine(RulesFolder("monitor"), "monitor.sig"));
            Ruleset rs = RSMgr.RS;
            rs.RulesetName = Db.Unique("monitors");
            Assert.True(rs.AddRuleset());

            // Single throws unless exactly one rule carries this monitor's id. The rule starts
            // disabled, with the monitor's ENU text as its RuleName.
            MonitorRules rule = rs.GetRules(rs.RulesetId).Cast<MonitorRules>().Single(r => r.RuleId == monitorId);
            Assert.Equal("Processor", rule.RuleName);
            Assert.Equal(0, rule.Enabled);
            // The wait ends on a file containing the monitor's id, and only then are its content
            // and the signal file checked.
            string xml = Db.WaitForFile(Path.Combine(RulesFolder("monitor"), "internal." + rs.RulesetId + ".xml"), monitorId);
            Assert.Contains("MonitorRuleset", xml);
            Assert.True(File.Exists(Path.Combine(RulesFolder("monitor"), "monitor.sig")));
        }

        [Fact]
        public void AlertRulesAreAddedListedUpdatedAndDeleted()
        {
            RSMgr.Init(dict, "alert");
            RSMgr.RS.RulesetName = Db.Unique("rules");
            Assert.True(RSMgr.RS.AddRuleset());
            int rsId = RSMgr.RS.RulesetId;
            string alertId; int handler, config;
            AlertWithHandler(out alertId, out handler, out config);

            // States "24" gives AlertStates that begin with 2 and 4. GetPossibleStates splits the
            // alert's "1234" into 1, 2, 3, 4.
            var rule = new AlertRules(dict) { RulesetsId = rsId, RuleId = alertId, HandlerConfigsId = config, HandlersId = handler, States = "24", healthContributor = true };
            Assert.True(rule.AddRule());
            Assert.False(rule.AddRule());   // the same rule again is refused
            Assert.Equal(new[] { 1, 2, 3, 4 }, rule.GetPossibleStates(alertId));

            // RuleName and HandlerName are joined in from AlertStrings and AlertHandlers, and
            // Single requires exactly one rule in this ruleset.
            AlertRules got = RSMgr.RSRULES.GetRulesetRules(rsId, 0).Cast<AlertRules>().Single();
            Assert.Equal("Disk space", got.RuleName);
            Assert.Equal("Write XML", got.HandlerName);
            Assert.Equal(config, got.HandlerConfigsId);
            Assert.Equal(new[] { 2, 4 }, got.AlertStates.Take(2).ToArray());
            Assert.True(got.healthContributor);

            // Another ruleset's rule; its action row stays as it is when this rule is updated.
            RSMgr.RS.RulesetName = Db.Unique("other");
            Assert.True(RSMgr.RS.AddRuleset());
            Assert.True(new AlertRules(dict) { RulesetsId = RSMgr.RS.RulesetId, RuleId = alertId, HandlerConfigsId = config, HandlersId = handler, States = "4" }.AddRule());
            // Lists every AlertActions row as id=rule pairs in id order, so any changed, added or
            // removed row changes the string.
            Func<string> actions = () => string.Join(";", Db.Query("SELECT AlertActions_Idn, AlertRules_Idn FROM AlertActions ORDER BY AlertActions_Idn").Rows.Cast<DataRow>().Select(r => r[0] + "=" + r[1]));
            string actionsBefore = actions();

            got.States = "3";
            got.healthContributor = false;
            Assert.True(got.Update());
            // Updating this ruleset's rule must leave the other ruleset's action row for the same
            // alert untouched.
            Assert.Equal(actionsBefore, actions());
            AlertRules updated = (AlertRules)RSMgr.RSRULES.GetRulesetRule(got.Id);
            Assert.Equal(3, updated.State);
            Assert.False(updated.healthContributor);
            // The second argument filters by state: after the update to 3, the rule is listed
            // under 3 and not under 4.
            Assert.Single(RSMgr.RSRULES.GetRulesetRules(rsId, 3));
            Assert.Empty(RSMgr.RSRULES.GetRulesetRules(rsId, 4));

            updated.DeleteRule(updated.Id);
            Assert.Empty(RSMgr.RSRULES.GetRulesetRules(rsId, 0));

            // An alert's name is the strings row of its StringId.
            string fanId = Db.Unique("Alert.Fan");
            // This row has no ENU column, so the name can only come from AlertStrings.
            Db.Insert("AlertNames", new[] { "AlertId", "PossibleStates" }, fanId, "24");
            Db.Insert("AlertStrings", new[] { "StringId", "StringValue", "Lang" }, fanId, "Fan stopped", "ENU");
            Assert.True(new AlertRules(dict) { RulesetsId = rsId, RuleId = fanId, HandlerConfigsId = config, HandlersId = handler, States = "4" }.AddRule());
            Assert.Equal("Fan stopped", RSMgr.RSRULES.GetRulesetRules(rsId, 0).Cast<AlertRules>().Single().RuleName);
            Assert.Single(RSMgr.RSRULES.GetRulesetRules(rsId, 4));
        }

        [Fact]
        public void MonitorRuleKeepsItsServicesAndOSLogs()
        {
            string monitorId = Db.Unique("Mon.Svc");
            Db.Insert("MonitorNames", new[] { "MonitorId", "MonitorType", "ENU" }, monitorId, "0157", "Services");
            // An OS row whose type matches "%linux%" owns the sshd service, so GetAllServices has
            // a service to return.
            int os = Db.Insert("Operating_System", new[] { "Computer_Idn", "OSType" }, 0, "Debian Linux");
            Db.Insert("Services", new[] { "Name", "Operating_System_Idn" }, "sshd", os);
            RSMgr.Init(dict, "monitor");
            RSMgr.RS.RulesetName = Db.Unique("services");
            Assert.True(RSMgr.RS.AddRuleset());

            MonitorRules rule = RSMgr.RS.GetRules(RSMgr.RS.RulesetId).Cast<MonitorRules>().Single(r => r.RuleId == monitorId);
            Assert.True(rule.HasServices && rule.HasOSLogs);
            Assert.Contains("sshd", rule.GetAllServices("%linux%").Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            rule.Enabled = 1;
            rule.PollingInterval = 60;
            rule.Services = new ArrayList { "sshd", "cron" };
            rule.OSLogs = new ArrayList { new MonitorRules.LogSeverities { logName = "System", severity = "3" } };
            Assert.True(rule.Update());

            MonitorRules got = (MonitorRules)RSMgr.RSRULES.GetRulesetRule(rule.Id);
            Assert.Equal(60, got.PollingInterval);
            // The services are sorted before the comparison because the test does not fix the
            // order they come back in.
            Assert.Equal(new[] { "cron", "sshd" }, got.Services.Cast<object>().Select(s => s.ToString()).OrderBy(s => s).ToArray());
            Assert.Equal("System", ((MonitorRules.LogSeverities)got.OSLogs.Cast<object>().Single()).logName);

            // A rule added for the same monitor keeps its own services.
            var added = new MonitorRules(dict) { RulesetsId = RSMgr.RS.RulesetId, RuleId = monitorId, MonitorType = "0157", OSType = "Linux", Enabled = 1, PollingInterval = 30, Services = new ArrayList { "cron" }, OSLogs = new ArrayList() };
            // The second rule for the same monitor stores only cron, not the first rule's sshd and
            // cron.
            Assert.True(added.AddRule());
            Assert.Equal(new[] { "cron" }, ((MonitorRules)RSMgr.RSRULES.GetRulesetRule(added.Id)).Services.Cast<object>().Select(s => s.ToString()).ToArray());
        }

        [Fact]
        public void AlertLogIsReadFilteredDeletedAndCleared()
        {
            string alertId = Db.Unique("Alert.Fan");
            string host = Db.Unique("host");
            // A computer row for a fresh host, so the host filters below see only this test's four
            // alert rows.
            int cidn = Db.Computer("{" + Guid.NewGuid() + "}", host, "192.0.2.20");
            Db.Insert("AlertNames", new[] { "AlertId", "PossibleStates", "ENU", "InstanceDescENU" }, alertId, "24", "Fan stopped", "Fan");
            Db.Insert("AlertStrings", new[] { "StringId", "StringValue", "Lang" }, alertId, "Fan stopped", "ENU");
            Db.Insert("AlertStrings", new[] { "StringId", "StringValue", "Lang" }, alertId, "Luefter steht", "DEU");   // listed once, in English
            Db.HealthString(4, "Critical");
            Db.HealthString(2, "OK");
            string[] cols = { "AlertId", "GMTTime", "State", "EffectiveState", "Instance", "HostName", "Computer_Idn", "Purge" };
            // Three fan rows a day apart, plus a disk row a day before them. Their times fix the
            // order expected below.
            int fan1Alert = Db.Insert("AlertLog", cols, alertId, new DateTime(2024, 3, 5, 10, 0, 0), 4, 4, "Fan 1", host, cidn, 0);
            int fan2Alert = Db.Insert("AlertLog", cols, alertId, new DateTime(2024, 3, 6, 10, 0, 0), 4, 4, "Fan 2", host, cidn, 0);
            int fan1LaterAlert = Db.Insert("AlertLog", cols, alertId, new DateTime(2024, 3, 7, 10, 0, 0), 4, 4, "Fan 1", host, cidn, 0);
            string diskId = Db.Unique("Alert.Disk");
            Db.Insert("AlertNames", new[] { "AlertId", "PossibleStates", "ENU", "InstanceDescENU" }, diskId, "24", "Disk full", "Disk");
            Db.Insert("AlertStrings", new[] { "StringId", "StringValue", "Lang" }, diskId, "Disk full", "ENU");
            int diskAlert = Db.Insert("AlertLog", cols, diskId, new DateTime(2024, 3, 4, 10, 0, 0), 4, 4, "C:", host, cidn, 0);
            Db.Insert("AlertParameters", new[] { "AlertLog_Idn", "ParamName", "ParamValue" }, fan1Alert, "RPM", "0");

            var biz = new AlertLogBiz(dict) { ServerID = cidn };
            DataTable log = biz.GetAlertData();
            // GetAlertData lists the device's rows newest first.
            Assert.Equal(new[] { fan1LaterAlert, fan2Alert, fan1Alert, diskAlert }, log.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["AlertLog_Idn"])).ToArray());
            biz.FilterColumn = "Instance";
            // The lower-case "fan 1" still matches "Fan 1". The start and end days leave out the
            // later Fan 1 row, so only the first Fan 1 row remains.
            biz.FilterValue = "fan 1";
            biz.StartDate = new DateTime(2024, 3, 5);
            biz.EndDate = new DateTime(2024, 3, 6);
            Assert.Equal(fan1Alert, Convert.ToInt32(biz.GetAlertData().Rows.Cast<DataRow>().Single()["AlertLog_Idn"]));
            // The one parameter inserted for that row, RPM 0.
            Assert.Equal("0", biz.GetAlertParameters(fan1Alert).Rows[0]["ParamValue"]);

            RSMgr.Init(dict, "alert");
            int total = 0;
            // total is set to the count of all rows matching the host filter, which is four here,
            // whatever the page size.
            DataTable page = RSMgr.RS.getAlertLogInfo("HostName", host, "GMTTime", "DESC", 10, 10, ref total);
            Assert.Equal(4, total);
            Assert.Equal("Fan stopped", page.Rows[0]["ENU"]);
            // Sorted by alert name, with and without a filter (this host's rows, in the order given).
            Func<string, string, string[]> byName = (filterValue, order) => RSMgr.RS.getAlertLogInfo("HostName", filterValue, "alertName", order, 100000, 100000, ref total)
                .Rows.Cast<DataRow>().Where(r => r["HostName"].ToString() == host).Select(r => r["ENU"].ToString()).ToArray();
            // The Where inside byName keeps only this host's rows, so the unfiltered call in
            // descending order is compared on the same four rows.
            Assert.Equal(new[] { "Disk full", "Fan stopped", "Fan stopped", "Fan stopped" }, byName(host, "ASC"));
            Assert.Equal(new[] { "Fan stopped", "Fan stopped", "Fan stopped", "Disk full" }, byName("", "DESC"));
            // The order is read in either case: a page sorted "desc" holds the rows "DESC" gives.
            Func<string, int> firstOnPage = order => Convert.ToInt32(RSMgr.RS.getAlertLogInfo("HostName", host, "GMTTime", order, 1, 2, ref total).Rows[0]["AlertLog_Idn"]);
            // A one-row page sorted "desc" must start with the same row as one sorted "DESC".
            Assert.Equal(firstOnPage("DESC"), firstOnPage("desc"));
            // getAlertParams takes the id as ulong and finds only the RPM parameter.
            Assert.Single(RSMgr.RS.getAlertParams((ulong)fan1Alert, ref total).Rows);

            // Both signal files are removed first, so each one's presence afterwards proves the
            // matching call wrote it.
            File.Delete(Path.Combine(RulesFolder("alert"), "alert.del"));
            File.Delete(Path.Combine(RulesFolder("alert"), "alert.clr"));
            // Several log ids are passed as one comma-separated string.
            RSMgr.RS.DeleteAlertLogEntry(fan1Alert + "," + fan2Alert, "delete");
            Assert.True(File.Exists(Path.Combine(RulesFolder("alert"), "alert.del")));
            RSMgr.RS.DeleteAlertLogEntry(fan1LaterAlert.ToString(), "clear");
            // A new AlertLogBiz drops the instance and date filters set earlier, so the cleared
            // row can be found. Clearing set its EffectiveState to 2.
            biz = new AlertLogBiz(dict) { ServerID = cidn };
            Assert.Equal(2, Convert.ToInt32(biz.GetAlertData().Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["AlertLog_Idn"]) == fan1LaterAlert)["EffectiveState"]));
            Assert.True(File.Exists(Path.Combine(RulesFolder("alert"), "alert.clr")));
        }

        [Fact]
        public void MachineIsLookedUpByNameAddressAndAgent()
        {
            int agent = Db.Computer("{" + Guid.NewGuid() + "}", "web01", "192.0.2.10");
            // One machine is agentless by its DeviceId and another by its CompSystem flag. Both
            // must report agentless, while the machine with a normal id and no flag must not.
            int agentless = Db.Computer("AGENTLESS", "ipmi01", "192.0.2.11");
            int flagged = Db.Computer("{" + Guid.NewGuid() + "}", "bmc01", "192.0.2.12");
            Db.Insert("CompSystem", new[] { "Computer_Idn", "AgentlessInstall" }, flagged, "Yes");

            var rs = new AlertRuleset(dict);
            Ruleset info = rs.GetComputerInfoById(agent);
            Assert.Equal("web01", info.ComputerName);
            Assert.Equal("192.0.2.10", info.IPAddress);
            Assert.False(rs.GetAgentLessStatus(agent));
            Assert.True(rs.GetAgentLessStatus(agentless));
            Assert.True(rs.GetAgentLessStatus(flagged));
        }

        [Fact]
        public void StringsFallBackAndTheLanguageDefaultsToEnglish()
        {
            Assert.Equal("Critical", L10n.GetString("AlertState.Critical"));
            // A missing key gives the fixed "String not found" text, while GetStringNoMessage
            // returns the key itself.
            Assert.Equal("String not found", L10n.GetString("AlertState.Unknown"));
            Assert.Equal("AlertState.Unknown", L10n.GetStringNoMessage("AlertState.Unknown"));
            // The registry names no language here (setup writes none): English, and no file-name prefix.
            // (No test writes the registry: Mono's registry is not safe to write while other threads read it.)
            Assert.Equal("en-US", L10n.GetCurrentCulture().Name);
            Assert.Equal("help.xml", L10n.GetLocalizedFileName("help.xml"));
        }
    }
}

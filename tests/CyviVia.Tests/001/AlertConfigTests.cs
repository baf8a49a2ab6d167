using System;
using System.Collections.Specialized;
using CyviVia.AlertManager.Business;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part001
{
    [Collection("console")]
    public class AlertConfigTests
    {
        readonly ConsoleFixture _console;

        public AlertConfigTests(ConsoleFixture console)
        {
            _console = console;
        }

        [Fact]
        public void AlertConfigurationShowsARulesetCreatedThroughRSMgrOnceTheDeviceHasIt()
        {
            string name = "Web rules " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var dict = new HybridDictionary();
            dict["ConnectionString"] = _console.ConnectionString;
            try
            {
                // The console's thread works on the console's database.
                CyviViaDatabase.Open(_console.ConnectionString);
                RSMgr.Init(dict, "alert");
                RSMgr.RS.RulesetName = name;
                RSMgr.RS.RulesetDescription = "for the page";
                RSMgr.RS.AddRuleset();
            }
            finally
            {
                CyviViaDatabase.OpenFromRegistry();
            }
            using (var db = CyviViaDatabase.NewOpen(_console.ConnectionString))
            {
                string internalName = db.ExecuteScalarPObj("SELECT RulesetInternalName FROM AlertRulesets WHERE RulesetName = ?", null, name).ToString();
                // The device reports the ruleset deployed to it.
                db.ExecuteInsert("AlertRulesetInstalled", new[] { "Computer_Idn", "RulesetName", "DisplayName" }, _console.Device, internalName, name);
            }
            string html = _console.NewBrowser().Get("serverAlertConf.aspx?cidn=" + _console.Device + "&m=web1");
            Assert.Contains(name, html);
        }
    }
}

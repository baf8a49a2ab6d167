using System;
using System.Collections.Generic;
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
        public void AlertConfigurationShowsRulesetsCreatedThroughRSMgrOnceTheDeviceHasThemAndAnotherIsChosen()
        {
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
            string[] names = { "Web rules " + suffix, "Other rules " + suffix };
            var dict = new HybridDictionary();
            dict["ConnectionString"] = _console.ConnectionString;
            try
            {
                // The console's thread works on the console's database.
                CyviViaDatabase.Open(_console.ConnectionString);
                RSMgr.Init(dict, "alert");
                foreach (string name in names)
                {
                    RSMgr.RS.RulesetName = name;
                    RSMgr.RS.RulesetDescription = "for the page";
                    RSMgr.RS.AddRuleset();
                }
            }
            finally
            {
                CyviViaDatabase.OpenFromRegistry();
            }
            using (var db = CyviViaDatabase.NewOpen(_console.ConnectionString))
                foreach (string name in names)
                {
                    string internalName = db.ExecuteScalarPObj("SELECT RulesetInternalName FROM AlertRulesets WHERE RulesetName = ?", null, name).ToString();
                    // The device reports the ruleset deployed to it.
                    db.ExecuteInsert("AlertRulesetInstalled", new[] { "Computer_Idn", "RulesetName", "DisplayName" }, _console.Device, internalName, name);
                }
            var browser = _console.NewBrowser();
            string page = "serverAlertConf.aspx?cidn=" + _console.Device + "&m=web1";
            string html = browser.Get(page);
            Assert.Contains(names[0], html);

            // The ruleset select posts the page back with the other one chosen.
            html = browser.PostBack(page, html, new Dictionary<string, string> { { "alertConfigSelect", names[1] } });
            Assert.Contains("<option selected=\"selected\" value=\"" + names[1] + "\">", html);
        }

        [Fact]
        public void AssetContactWithQuotesReadsBackWhole()
        {
            var browser = _console.NewBrowser();
            string page = "serverAsset.aspx?UI=contact&cidn=" + _console.Device + "&m=web1";
            browser.PostBack(page, browser.Get(page), new Dictionary<string, string> { { "m_uname", "Jo \"JJ\" Smith" } });
            Assert.Contains(new KeyValuePair<string, string>("m_uname", "Jo \"JJ\" Smith"), Browser.Form(browser.Get(page)).Fields);
        }
    }
}

/*
 * These tests check upgrade routines that move older stored data into current forms. A
 * location-aware endpoint-security behavior is split into an adaptive-settings rule with its own
 * behavior. ComputerVulnerability rows are moved into CVDetected. Stored patch sources are
 * rewritten for this version. Each test builds the old-form data, runs one upgrade call, and reads
 * the result back. The last test restores the setting it overwrote in a finally block.
 */
using System;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using CyviVia.ManagementSuite.PatchBiz.Upgrade;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class UpgradeTests
    {
        [Fact]
        public void AnOldLocationAwarePolicyBecomesABehaviourWithARuleTriggeredByItsSubnet()
        {
            Content.StartPatchBiz();
            EndpointSecurity old = EndpointSecurity.GetNewBehavior();
            old.Name = Content.UniqueId("eps");
            old.UseLocationAwareness = true;
            var office = new Location { Name = "Office" };
            office.LocationConditions.Add(new Subnet { Address = "10.20.0.0", Mask = "255.255.255.0" });
            old.LocationPolicies.Add(new LocationPolicy { AssociatedLocation = office, AssociatedPolicy = SecurityPolicy.GetDefaultSecurityPolicy() });
            Assert.True(old.Save(true));

            UpgradeEPS.UpgradeEPSLocationAwarenessToAdaptiveSettings(old);

            // The rule is found by its name containing the old behavior's Guid; Single fails if
            // the upgrade made no rule or more than one.
            AdaptiveSettingsRule rule = AdaptiveSettingsRule.GetALL().Single(r => r.Name.Contains(old.Guid));
            Assert.StartsWith("10.20.0.", rule.SelectedTrigger.StartIP);
            Assert.StartsWith("10.20.0.", rule.SelectedTrigger.EndIP);
            // The rule's only setting refers by BehaviorUID to a new EndpointSecurity behavior,
            // which is named after the old one plus its location.
            EndpointSecurity forOffice = (EndpointSecurity)AgentBehavior.FindWithGuid(old.BehaviorType, Assert.Single(rule.Settings).BehaviorUID);
            Assert.EndsWith(old.Name + " (Location: Office)", forOffice.Name);
            // Reloading the old behavior shows the upgrade saved it with location awareness turned
            // off.
            Assert.False(((EndpointSecurity)AgentBehavior.FindWithGuid(old.BehaviorType, old.Guid)).UseLocationAwareness);
        }

        [Fact]
        public void OldPerComputerScanRowsMoveToTheScanResults()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Vulnerability v = Content.ImportDefinition(vulId, vulId + ".msu");
            int computer = Content.NewComputer();
            // The row goes into the old per-computer table, keyed by the vulnerability's string
            // ID, with Detected set to 1.
            DBCache.db.ExecuteInsertP("ComputerVulnerability", new[] { "Computer_Idn", "Vul_ID", "Lang", "Patch", "Detected", "Reason", "LastScanDate", "DateDetected" },
                computer, vulId, "INTL", vulId + ".msu", 1, "file version", DateTime.Now, DateTime.Now);

            CVResults.UpgradeComputerVulnerabilitiesToCVResults();

            // The moved row is keyed by Vulnerability_Idn, the imported definition's numeric ID,
            // not by the Vul_ID string.
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CVDetected WHERE Computer_Idn = ? AND Vulnerability_Idn = ?", computer, v.ID));
            // A zero count shows the old rows for this computer were removed, not just copied.
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM ComputerVulnerability WHERE Computer_Idn = ?", computer));
        }

        [Fact]
        public void StoredPatchSourcesOfAnOlderVersionGetThisVersionsContentAndTheNewAntivirusRoutes()
        {
            Content.StartPatchBiz();
            // "&amp;" is written because the URL is placed inside XML text; once parsed, it reads
            // as "&".
            const string virus4 = "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&amp;FILENAME=Virus4";
            // {0} fills both URL and Description and {1} the child sources, so nesting the format
            // builds the chain Win, WinSec, WinAV, then the Virus4 source.
            string node = "<Source><URL>{0}</URL><Description>{0}</Description><Enabled>true</Enabled><ChildSources>{1}</ChildSources></Source>";
            // The current setting is kept so the finally block can put it back whatever the
            // asserts do.
            string stored = PatchSettings.GetStringValue("PatchSources.xml");
            PatchSettings.SetStringValue("PatchSources.xml", "<PatchSources>\n  <Sources>\n" +
                "    <Source><URL>http://127.0.0.1/content/index.aspx?name=cyvivia95</URL><Description>old</Description><Enabled>true</Enabled></Source>\n" +
                "    " + string.Format(node, "Win", string.Format(node, "WinSec", string.Format(node, "WinAV", string.Format(node, virus4, "")))) + "\n" +
                "  </Sources>\n</PatchSources>\n");
            try
            {
                GlobalBiz.UpgradePatchSourcesAndVaminerTasks_to_CurrentVersion();
                PatchSources upgraded = PatchSources.DeserializeFromString(PatchSettings.GetStringValue("PatchSources.xml"));
                var all = upgraded.GetPatchSourcesAsList();
                // The old "cyvivia95" content source is expected to be renamed to "CyviVia" plus
                // this version's string.
                Assert.Contains(all, s => s.URL == "http://127.0.0.1/content/index.aspx?name=CyviVia" + GlobalBiz.CurrentVersionString1);
                // The Virus4 route is expected to become Virus4_Win97 and to be enabled.
                Assert.True(all.Single(s => s.URL.EndsWith("FILENAME=Virus4_Win97")).Enabled);
            }
            finally
            {
                PatchSettings.SetStringValue("PatchSources.xml", stored);
                // Sources is static, so it is cleared too, keeping this test's state from carrying
                // into other tests of the collection.
                PatchSources.Sources = null;
            }
        }
    }
}

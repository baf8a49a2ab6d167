/*
 * Checks the daily patch trend and the charts built on scan results. After one computer's scan
 * detects one imported definition, the trend save must record it as detected and scanned, and the
 * severity chart must end at today. The installed-versus-missing chart must count a new detection
 * once, even for a device in two scopes. The affected-devices drill-down must find that computer
 * from either the definition's numeric id or its id string alone.
 */
using System;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.Charts;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class TrendTests
    {
        [Fact]
        public void TheDailyTrendRecordsWhatScansFoundAndFeedsTheSeverityChart()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Vulnerability v = Content.ImportDefinition(vulId, vulId + ".msu");
            int computer = Content.NewComputer();
            CVResults.ProcessScanResults(computer, DateTime.Now, new[] { Content.ScanResult(computer, vulId) });

            PatchTrend.SaveTrendInfoForVulnerabilities(0);

            // Ordering by LogDate descending makes Rows[0] the trend row just saved for this
            // definition.
            DataRow trend = DBCache.db.ExecuteDataTableP("SELECT Detected, Scanned FROM PatchTrend WHERE Vulnerability_Idn = ? ORDER BY LogDate DESC", v.ID).Rows[0];
            Assert.Equal(1, Convert.ToInt32(trend["Detected"]));
            Assert.Equal(1, Convert.ToInt32(trend["Scanned"]));
            // The chart as shown: its newest point is today's, one not-scanned count per severity.
            DataTable chart = PatchTrendCompCountsChartData.GetInfoAsTable_OnlyShowSpecificDaysBack(0, VulnerabilityType.Vulnerability, 30);
            Assert.Equal("Today", chart.Rows.Cast<DataRow>().Last()["XAxis"]);
            Assert.True(chart.Columns.Contains("Not scanned (critical)"));
            // The installed / missing chart counts a detection among the missing, once for a device in two scopes.
            DBCache.db.ExecuteInsertP("ScopeComputer", new[] { "Scope_Idn", "Computer_Idn" }, 5, computer);
            DBCache.db.ExecuteInsertP("ScopeComputer", new[] { "Scope_Idn", "Computer_Idn" }, 6, computer);
            // The first row is skipped and the rest are summed as the missing count. Taking it
            // before and after the insert isolates the one new detection from other data in the
            // shared database.
            Func<int> missing = () => PatchInstallChartData.GetPatchInstallChartTable(VulnerabilityType.Vulnerability, null, 0).Rows.Cast<DataRow>().Skip(1).Sum(r => (int)r["ItemValue"]);
            int before = missing();
            DBCache.db.ExecuteInsertP("ComputerVulnerability", new[] { "Computer_Idn", "Vul_ID", "Detected" }, computer, vulId, 1);
            // The device belongs to scopes 5 and 6, so a rise of one rather than two shows the
            // count is per device, not per scope membership.
            Assert.Equal(before + 1, missing());
            // Its drill-down to the devices the definition was detected on: a saved query, run.
            var drillDown = new NameValueList();
            drillDown.AddSetting("vulnerabilityIdn", v.ID);
            DataRow device = Assert.Single(ChartDALQueries.GetDataTableForAffectedComputers(drillDown).Rows.Cast<DataRow>());
            Assert.Equal(computer, Convert.ToInt32(device["computer_idn"]));
            Assert.Equal("file version", device["Reason"]);
            // Running the drill-down saves a query named after the definition, and exactly one
            // such query must exist.
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM Query WHERE Name = ?", "Most detected definitions: " + vulId));
        }

        [Fact]
        public void TheAffectedDevicesDrillDownFindsTheDefinitionByItsIdAlone()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Content.ImportDefinition(vulId, vulId + ".msu");
            int computer = Content.NewComputer();
            CVResults.ProcessScanResults(computer, DateTime.Now, new[] { Content.ScanResult(computer, vulId) });

            var drillDown = new NameValueList();
            // Only vulid is set and there is no vulnerabilityIdn, so the drill-down has to resolve
            // the definition from its id string.
            drillDown.AddSetting("vulid", vulId);
            DataRow device = Assert.Single(ChartDALQueries.GetDataTableForAffectedComputers(drillDown).Rows.Cast<DataRow>());
            Assert.Equal(computer, Convert.ToInt32(device["computer_idn"]));
        }
    }
}

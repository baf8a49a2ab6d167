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

            DataRow trend = DBCache.db.ExecuteDataTableP("SELECT Detected, Scanned FROM PatchTrend WHERE Vulnerability_Idn = ? ORDER BY LogDate DESC", v.ID).Rows[0];
            Assert.Equal(1, Convert.ToInt32(trend["Detected"]));
            Assert.Equal(1, Convert.ToInt32(trend["Scanned"]));
            // The chart as shown: its newest point is today's, one not-scanned count per severity.
            DataTable chart = PatchTrendCompCountsChartData.GetInfoAsTable_OnlyShowSpecificDaysBack(0, VulnerabilityType.Vulnerability, 30);
            Assert.Equal("Today", chart.Rows.Cast<DataRow>().Last()["XAxis"]);
            Assert.True(chart.Columns.Contains("Not scanned (critical)"));
        }
    }
}

/*
 * Checks the dashboard's per-severity share of devices for vulnerabilities. After one computer's
 * scan reports one imported definition, the table is computed fresh and then read back from the
 * cache, and both must list the same percentages. Saving either table back under its cache key
 * must also succeed.
 */
using System;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class DashboardTests
    {
        [Fact]
        public void TheShareOfDevicesPerSeverityIsWorkedOutThenReadFromTheCache()
        {
            Content.StartPatchBiz();
            int computer = Content.NewComputer();
            string vulId = Content.UniqueId("CVV");
            Content.ImportDefinition(vulId, vulId + ".msu");
            CVResults.ProcessScanResults(computer, DateTime.Now, new[] { Content.ScanResult(computer, vulId) });

            // Passing true computes the table from the scan data, and passing false, below, reads
            // the copy the cache holds.
            DataTable fresh = Dashboard.DashboardSeverityLevels(DBCache.db, PatchReportType.Vulnerability, true);
            Assert.Equal(new[] { "Critical", "High", "Medium" }, fresh.Rows.Cast<DataRow>().Select(r => r["Severity"].ToString()));
            // The single detection must give the first row, Critical, a share above zero.
            Assert.NotEqual("0%", fresh.Rows[0]["Percentage"]);
            DataTable cached = Dashboard.DashboardSeverityLevels(DBCache.db, PatchReportType.Vulnerability, false);
            Assert.Equal(fresh.Rows.Cast<DataRow>().Select(r => r["Percentage"]), cached.Rows.Cast<DataRow>().Select(r => r["Percentage"]));
            // A table read from the cache, or one saved already, can be saved again.
            Assert.True(PatchCache.Save("DashboardSeverityLevelsVulnerability", cached));
            Assert.True(PatchCache.Save("DashboardSeverityLevelsVulnerability", fresh));
        }
    }
}

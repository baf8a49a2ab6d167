/*
 * Feeds two scan results for one definition on a fresh computer. The first, marked as detected,
 * must add a CVDetected row and show up in the computer's loaded results. The second, a minute
 * later and not detected, must remove that row.
 */
using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class ScanResultTests
    {
        [Fact]
        public void ScanResultsRecordWhatIsDetectedOnTheComputer()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Vulnerability v = Content.ImportDefinition(vulId, vulId + ".msu");
            int computer = Content.NewComputer();

            // The boolean given to ScanResult marks whether the definition was found, and true
            // here is what creates the detected row.
            Assert.True(CVResults.ProcessScanResults(computer, DateTime.Now, new[] { Content.ScanResult(computer, vulId, true) }));
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CVDetected WHERE Computer_Idn = ? AND Vulnerability_Idn = ?", computer, v.ID));
            // Find loads the computer's stored results, so this checks the result was kept under
            // the definition's id and not only counted.
            Assert.True(CVResults.Find(computer).ContainsResultsForVulID(vulId));

            // A later scan that no longer finds it takes it off the computer's detected list.
            CVResults.ProcessScanResults(computer, DateTime.Now.AddMinutes(1), new[] { Content.ScanResult(computer, vulId, false) });
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CVDetected WHERE Computer_Idn = ? AND Vulnerability_Idn = ?", computer, v.ID));
        }
    }
}

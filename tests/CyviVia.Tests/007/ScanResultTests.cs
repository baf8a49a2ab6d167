using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class ScanResultTests
    {
        static VulScanResult Result(int computer, string vulId, bool detected)
        {
            return new VulScanResult { Computer_Idn = computer, Vul_ID = vulId, Lang = "INTL", Patch = vulId + ".msu", Detected = detected,
                Reason = "file version", Expected = "2.0", Found = "1.0", LastScanDate = DateTime.Now, DateDetected = DateTime.Now };
        }

        [Fact]
        public void ScanResultsRecordWhatIsDetectedOnTheComputer()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Vulnerability v = Content.ImportDefinition(vulId, vulId + ".msu");
            int computer = Content.NewComputer();

            Assert.True(CVResults.ProcessScanResults(computer, DateTime.Now, new[] { Result(computer, vulId, true) }));
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CVDetected WHERE Computer_Idn = ? AND Vulnerability_Idn = ?", computer, v.ID));
            Assert.True(CVResults.Find(computer).ContainsResultsForVulID(vulId));

            // A later scan that no longer finds it takes it off the computer's detected list.
            CVResults.ProcessScanResults(computer, DateTime.Now.AddMinutes(1), new[] { Result(computer, vulId, false) });
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CVDetected WHERE Computer_Idn = ? AND Vulnerability_Idn = ?", computer, v.ID));
        }
    }
}

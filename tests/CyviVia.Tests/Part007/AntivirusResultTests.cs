/*
 * Covers how agents' antivirus findings are stored and totalled: antivirus install-status events,
 * quarantined files, backup files per computer, the top-backup-virus chart, and OutbreakChecker's
 * count of computers per virus. The checker is started inside the test and stopped in finally, so
 * a failed assertion does not leave it running. The first test uses a unique virus name, so only
 * its two computers count toward that virus.
 */
using System;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class AntivirusResultTests
    {
        [Fact]
        public void AgentsReportQuarantinedFilesAndAVirusOnEnoughComputersIsAnOutbreak()
        {
            Content.StartPatchBiz();
            string virus = Content.UniqueId("Trojan.Test");
            int first = Content.NewComputer(), second = Content.NewComputer();
            foreach (int computer in new[] { first, second })
            {
                // An antivirus event (type 80) with its action code: 10, quarantined.
                Patch.SetPatchInstallStatus(computer, virus, "Quarantined", 10, 0, 80);
                // Each computer gets one quarantined infected file with a new GUID, saved as a
                // one-item array.
                Assert.True(QuarantinedFile.Save(computer, new[] { new QuarantinedFile(computer, "setup.exe", QuarantinedFile.QFileStatus.Infected, virus, "C:\\Downloads", Guid.NewGuid().ToString(), DateTime.Now) }));
            }

            QuarantinedFile kept = (QuarantinedFile)Assert.Single(QuarantinedFile.GetQuarantinedFiles(first));
            Assert.Equal(virus, kept.Virus);
            // What the antivirus backed up before cleaning it is kept per computer and counted by virus.
            Assert.True(BackupFile.Save(first, new[] { new BackupFile(first, "setup.exe", QuarantinedFile.QFileStatus.Infected, virus, "C:\\Downloads", Guid.NewGuid().ToString(), DateTime.Now) }));
            Assert.Equal("C:\\Downloads", ((BackupFile)Assert.Single(BackupFile.GetBackupFiles(first))).OriginalLocation);
            Assert.Contains(CyviVia.ManagementSuite.PatchBiz.Charts.ChartData.GetTopBackupViruses().Rows.Cast<DataRow>(), r => r["ItemName"].ToString() == virus);
            OutbreakChecker checker = OutbreakChecker.Start();
            try
            {
                // With a first argument of 2, the virus seen on two computers is listed with a
                // VirusCount of 2. With 3 it must be absent.
                DataRow outbreak = checker.GetOutbreakInfo(2, 10).Rows.Cast<DataRow>().Single(r => r["Patch"].ToString() == virus);
                Assert.Equal(2, Convert.ToInt32(outbreak["VirusCount"]));
                Assert.DoesNotContain(checker.GetOutbreakInfo(3, 10).Rows.Cast<DataRow>(), r => r["Patch"].ToString() == virus);
            }
            finally
            {
                OutbreakChecker.Quit();
            }
        }

        [Fact]
        public void AQuarantinedFileKeepsTheDateItWasQuarantined()
        {
            Content.StartPatchBiz();
            int computer = Content.NewComputer();
            // A fixed value instead of DateTime.Now, so the date read back can be compared for
            // equality.
            DateTime when = new DateTime(2026, 3, 1, 10, 30, 0);
            Assert.True(QuarantinedFile.Save(computer, new[] { new QuarantinedFile(computer, "setup.exe", QuarantinedFile.QFileStatus.Infected, "Trojan.Test", "C:\\Downloads", Guid.NewGuid().ToString(), when) }));
            Assert.Equal(when, ((QuarantinedFile)Assert.Single(QuarantinedFile.GetQuarantinedFiles(computer))).QuarantineDate);
        }
    }
}

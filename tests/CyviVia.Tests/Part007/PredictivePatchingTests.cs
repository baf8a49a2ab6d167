/*
 * Builds the data the risk engine needs to tie an application to a new patch. Two patches are put
 * in one family, a computer's file inventory holds an application executable, and an action
 * history entry says that installing the older patch changed that file. Asking which machines are
 * at risk from the newer definition on that computer must then return the one application, the
 * newer patch and a medium risk factor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.PredictivePatching;
using Xunit;
using Action = CyviVia.ManagementSuite.PatchBiz.XML.Action;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class PredictivePatchingTests
    {
        [Fact]
        public void AnApplicationAnEarlierPatchOfTheFamilyChangedIsAtRiskFromTheNewOne()
        {
            Content.StartPatchBiz();
            string oldId = Content.UniqueId("CVV"), newId = Content.UniqueId("CVV");
            Content.ImportDefinition(oldId, oldId + ".msu");
            Vulnerability newer = Content.ImportDefinition(newId, newId + ".msu");
            // Both patches are of one family, as the content's product data says.
            DBCache.db.ExecuteNonQueryP("UPDATE Patch SET FamilyId = 7001 WHERE UniqueFilename IN (?, ?)", oldId + ".msu", newId + ".msu");
            // The computer's inventory holds the application.
            int computer = Content.NewComputer();
            // The same value goes into the inventory row and the reported md5, which ties the
            // report to this file; md5_new gets a different value, so the file reads as changed.
            string md5 = Guid.NewGuid().ToString("N");
            int file = DBCache.db.ExecuteInsertP("FileInfo", new[] { "FileName", "Title", "MD5Hash" }, "editor.exe", "Contoso Editor", md5);
            DBCache.db.ExecuteInsertP("FileInfoInstance", new[] { "FileInfo_Idn", "Computer_Idn", "Path" }, file, computer, "C:\\Program Files\\Contoso");

            // The agent's application monitor reports that installing the old patch changed the application.
            string patchId = Convert.ToBase64String(Encoding.UTF8.GetBytes(oldId + "|" + oldId + ".msu"));
            // Receives a count from the call that the test doesn't use.
            int avEvents;
            // PatchId carries the old definition id and its patch file name joined by "|" and
            // base64 encoded, so it can sit inside a status string that itself uses "|" between
            // fields.
            Patch.UpdateActionHistory(computer, out avEvents, new[] { new Action { type = 97, name = "installed", user = "SYSTEM",
                status = "PatchId=" + patchId + "|ImageName=C:\\Program Files\\Contoso\\editor.exe|md5=" + md5 + "|md5_new=" + Guid.NewGuid().ToString("N") } });

            // Result blocks until the task completes; CancellationToken.None means it is never
            // cancelled.
            List<MachineAtRisk> machines = RiskEngine.GetMachinesAtRisk(new List<Vulnerability> { newer }, new List<int> { computer }, CancellationToken.None).Result;
            ApplicationAtRisk app = Assert.Single(Assert.Single(machines).AppsAtRisk);
            Assert.Equal("Contoso Editor", app.ApplicationName);
            ApplicationPatch patch = Assert.Single(app.Patches);
            Assert.Equal(newId + ".msu", patch.PatchName);
            Assert.Equal(ApplicationAtRisk.RiskProbabilityFactor.Medium, patch.RiskFactor);
        }
    }
}

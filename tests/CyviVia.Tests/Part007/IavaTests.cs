/*
 * Saves two alerts against one definition and reloads them. It then saves again with only one
 * alert and prunes, checking that the alert no longer named is gone from both the definition's
 * list and the IAVA table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class IavaTests
    {
        [Fact]
        public void AlertsNamingADefinitionAreKeptAndThoseNoLongerNamedAreDropped()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Content.ImportDefinition(vulId, vulId + ".msu");
            string kept = Content.UniqueId("2026-A"), dropped = Content.UniqueId("2026-B");
            Func<string, IAVA> alert = iavm => new IAVA { IAVM = iavm, Title = "Fix " + iavm, ReleaseDate = new DateTime(2026, 3, 1), IAVASeverity_ID = 2 };

            IAVA.SaveIAVAForVul_ID(vulId, new List<IAVA> { alert(kept), alert(dropped) });
            // Called before each load, so the values read back come from the saves just made.
            IAVA.RemoveIAVADictionary();
            List<IAVA> stored = IAVA.LoadIAVAForVul_ID(vulId);
            Assert.Equal(new[] { kept, dropped }.OrderBy(s => s), stored.Select(i => i.IAVM).OrderBy(s => s));
            // Each alert was saved with severity id 2, and this severity text is what the test
            // expects to read back for that id.
            Assert.Equal("Category II", stored[0].Severity);

            IAVA.SaveIAVAForVul_ID(vulId, new List<IAVA> { alert(kept) });
            // Runs after the shorter list is saved, so the dropped alert is no longer named by
            // this definition when the pruning runs.
            IAVA.RemoveUnreferencedIAVA();
            IAVA.RemoveIAVADictionary();
            Assert.Equal(kept, Assert.Single(IAVA.LoadIAVAForVul_ID(vulId)).IAVM);
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM IAVA WHERE IAVM = ?", dropped));
        }
    }
}

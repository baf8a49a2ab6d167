/*
 * Checks that changing whether a definition is scanned writes an Audit row. This is tested
 * directly through AuditPatch.ChangeScanStatus, keyed by the item name given, and by disabling an
 * imported patch. That row is keyed by the patch file name, and its Data names the INTL
 * definition.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class AuditTests
    {
        [Fact]
        public void ChangingWhetherADefinitionIsScannedIsAudited()
        {
            string guid = System.Guid.NewGuid().ToString();
            AuditPatch.ChangeScanStatus(guid, Vulnerability.Statuses.Unassigned, Vulnerability.Statuses.Enabled);
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM Audit WHERE ItemName = ?", guid));

            // Turning off a patch's rule names its definition.
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Patch patch = (Patch)Content.ImportDefinition(vulId, vulId + ".msu").GetAssociatedPatches()[0];
            patch.UpdateState(Patch.States.Disabled);
            Assert.Equal("<Definition>INTL_" + vulId + "</Definition>", DBCache.db.ExecuteDataTableP("SELECT Data FROM Audit WHERE ItemName = ?", vulId + ".msu").Rows[0]["Data"]);
        }
    }
}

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
        }
    }
}

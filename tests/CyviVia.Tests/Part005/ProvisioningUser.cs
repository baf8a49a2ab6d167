/*
 * Ties every class in the "Part005" collection to one shared ProvisioningUser fixture, so its
 * constructor runs once before those tests. The constructor finds or inserts the ConsoleUser row
 * for the current user name, records it as CurrentUserIdn and grants two provisioning rights.
 * Grant inserts a ConsoleUserRight row only when none exists, so calling it again, as
 * StructureTests does after revoking a right, adds no duplicate.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.UserManagement.Business;
using Xunit;

namespace CyviVia.Tests.Part005
{
    [CollectionDefinition("Part005")]
    public class Part005Collection : ICollectionFixture<ProvisioningUser> { }

    // The 005 tests run as a console user who holds the provisioning rights: the process's user,
    // added to ConsoleUser when it is not there.
    public class ProvisioningUser
    {
        public ProvisioningUser()
        {
            CyviViaDatabase db = DBCache.db;
            int user = db.ExecuteScalarP("SELECT ConsoleUser_Idn FROM ConsoleUser WHERE UserName = ?", -1, DBCache.CurrentUserName);
            if (user <= 0)
                user = db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, DBCache.CurrentUserName);
            DBCache.SetUserDataItem("CurrentUserIdn", user, 0);
            Grant(LDMSRights.ProvisioningIsVisible);
            Grant(LDMSRights.ProvisioningCreate);
        }

        internal static void Grant(LDMSRights right)
        {
            CyviViaDatabase db = DBCache.db;
            if (db.ExecuteScalarP("SELECT count(*) FROM ConsoleUserRight WHERE ConsoleUser_Idn = ? AND RightId = ?", DBCache.CurrentUserIdn, (int)right) == 0)
                db.ExecuteInsert("ConsoleUserRight", new[] { "ConsoleUser_Idn", "RightId" }, DBCache.CurrentUserIdn, (int)right);
        }
    }
}

using System;
using System.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.UserManagement.Business
{
    /// <summary>The rights a console user may hold (ConsoleUserRight.RightId).</summary>
    public enum LDMSRights
    {
        SuperAdmin = 0,
        AWDefaultRights = 1,
        EditPublicBehaviors = 2,
        EditTeamUserBehaviors = 3,
        EditMyBehaviors = 4,
        PMUCanChangeScanStatus = 5,
        // rights PatchBiz checks
        AdminRights = 6,
        PMUCanChangeScopedScanStatus = 7,
        PatchVulScanSettings = 8,
        PatchAutofixRights = 9,
        SecurityManagePublicBehaviors = 10,
        SecurityEditPublicBehaviorSettings = 11,
        SecurityManagePrivateBehaviors = 12,
        SecurityEditPrivateBehaviorSettings = 13,
        AvEditPublicBehaviorSettings = 14,
        AvEditPrivateBehaviorSettings = 15,
        // rights provisioning checks
        ProvisioningIsVisible = 16,
        ProvisioningCreate = 17
    }

    /// <summary>Resolves the current console user's rights (table ConsoleUserRight).</summary>
    public static class ResolutionFactory
    {
        /// <summary>True when the current console user holds every right given, or is a super administrator.</summary>
        public static bool CheckRights(params LDMSRights[] rights)
        {
            CyviViaDatabase db = DBCache.db;
            int user = DBCache.CurrentUserIdn;
            if (db == null || user <= 0)
                return false;
            int[] held = db.ExecuteDataTableP("SELECT RightId FROM ConsoleUserRight WHERE ConsoleUser_Idn = ?", user)
                .Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
            return held.Contains((int)LDMSRights.SuperAdmin) || rights.All(r => held.Contains((int)r));
        }
    }
}

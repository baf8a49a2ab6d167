/*
 * Gives chart callers device-count tables by passing requests on to DeviceCounts. The
 * NameValueList entry points read a scope id from the parameters, turn scope 2 into 0, and pass
 * the result to the int-based methods. Those methods call DeviceCounts with either the inventory
 * or the vulnerability-scan variant. The instance GetData is the default route, and it leads to
 * the inventory up-to-date table.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
    public class DeviceCountChartData
    {
        #region Public static methods

        /// <summary>
        /// Passes the scope and threshold on unchanged; the result is whatever DeviceCounts
        /// returns.
        /// </summary>
        public static DataTable GetTrendInfoAsTable(int scope_Idn, int recentThreshold)
        {
            return DeviceCounts.GetTrendInfoAsTable(scope_Idn, recentThreshold);
        }

        /// <summary>
        /// Same inputs as GetTrendInfoAsTable, but calls the DeviceCounts variant that keeps only
        /// its days-back entries.
        /// </summary>
        public static DataTable GetTrendInfoAsTable_OnlyShowDaysBack(int scope_Idn, int recentThreshold)
        {
            return DeviceCounts.GetTrendInfoAsTable_OnlyShowDaysBackEntries(scope_Idn, recentThreshold);
        }

        #endregion

        /// <summary>
        /// The parameters passed in are sent on; if none are given an empty list is sent, so the
        /// scope falls back to 0.
        /// </summary>
        public DataTable GetData(NameValueList parameters)
        {
            NameValueList prams = parameters ?? new NameValueList();
            return GetDataTableForInvUpToDate(prams);
        }

        public static DataTable GetDataTableForInvUpToDate(NameValueList parameters)
        {
            // "scopeIdn" is read first, and the result of reading "scope" (default 0) is its
            // default. For example, a list holding only scope=5 yields 5, and an empty list yields
            // 0.
            int scope = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            // Scope 2 is treated the same as 0, so both produce the same table.
            if (scope == 2) //2 is the Org   -1 is obvious the Entire Network thing.
		scope = 0;

            return GetInvUpToDateTable(scope);
        }

        public static DataTable GetInvUpToDateTable(int scope_idn = 0)
        {
            // The scope goes in as the first argument; the second is always 0 from this class.
            return DeviceCounts.GetInvUpToDateTable(scope_idn, 0);
        }

        public static DataTable GetDataTableForVulscanUpToDate(NameValueList parameters)
        {
            // Same scope lookup and 2-to-0 mapping as the inventory entry point; only the table
            // that is finally built differs.
            int scope = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scope == 2) //2 is the Org   -1 is obvious the Entire Network thing.
                scope = 0;

            return GetVulscanUpToDateTable(scope);
        }

        public static DataTable GetVulscanUpToDateTable(int scope_idn = 0)
        {
            return DeviceCounts.GetVulscanUpToDateTable(scope_idn, 0);
        }

        public static DataTable GetDataTableForRecentInventoryScanByOSType(NameValueList parameters)
        {
            // Same scope lookup and 2-to-0 mapping as above.
            int scope = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scope == 2) //2 is the Org   -1 is obvious the Entire Network thing.
                scope = 0;

            return GetOSTypeForRecentInventoryScanTable(scope);
        }

        public static DataTable GetOSTypeForRecentInventoryScanTable(int scope_idn = 0)
        {
            // The scan type is what separates the inventory and vulnerability-scan versions of the
            // OS-type breakdown.
            return DeviceCounts.GetOSTypeForRecentScanTable(DeviceCounts.ScanTypeEnum.INVENTORY, scope_idn);
        }

        public static DataTable GetDataTableForRecentVulscanByOSType(NameValueList parameters)
        {
            // Same scope lookup and 2-to-0 mapping as above.
            int scope = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
            if (scope == 2) //2 is the Org   -1 is obvious the Entire Network thing.
                scope = 0;

            return GetOSTypeForRecentVulscanTable(scope);
        }

        public static DataTable GetOSTypeForRecentVulscanTable(int scope_idn = 0)
        {
            return DeviceCounts.GetOSTypeForRecentScanTable(DeviceCounts.ScanTypeEnum.VULSCAN, scope_idn);
        }

        /// <summary>
        /// No parameter-list entry point leads here, so scope 2 is not mapped to 0; the caller
        /// passes the scope directly.
        /// </summary>
        public static DataTable GetInventoryScanPercentChangeTable(int scope_idn = 0)
        {
            return DeviceCounts.GetScanPercentChangeTable(DeviceCounts.ScanTypeEnum.INVENTORY, scope_idn);
        }

        public static DataTable GetVulscanPercentChangeTable(int scope_idn = 0)
        {
            return DeviceCounts.GetScanPercentChangeTable(DeviceCounts.ScanTypeEnum.VULSCAN, scope_idn);
        }

    }
}

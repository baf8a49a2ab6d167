/*
 * Lists the machines linked to a patch vulnerability ID by joining
 * GoodAppsToGoodPatchesToComputers, PatchesRelatedToGoodApps and Computer. Each result row becomes
 * one object holding device name, type and full name.
 */
using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.Patch
{
    public class GoodPatchRelatedMachine
    {
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public string FullName { get; set; }

        public GoodPatchRelatedMachine(string deviceName, string deviceType, string fullName)
        {
            this.DeviceName = deviceName;
            this.DeviceType = deviceType;
            this.FullName = fullName;
        }

        public static List<GoodPatchRelatedMachine> GetRelatedMachines(string VulId)
        {
            // A null ID becomes an empty string, and single quotes are doubled before the value is
            // placed inside the quoted literal. Distinct applies to the whole selected row.
            var sql = string.Format("select Distinct(t3.Computer_Idn), DeviceName, Type, FullName from GoodAppsToGoodPatchesToComputers t1 " +
                                    "join PatchesRelatedToGoodApps t2 on t1.PatchesRelatedToGoodApps_Idn = t2.PatchesRelatedToGoodApps_Idn " + 
                                    "join Computer t3 on t1.Computer_Idn = t3.Computer_Idn where PatchVulId = '{0}'", (VulId ?? string.Empty).Replace("'", "''"));
            var dt = DBCache.db.ExecuteDataTable(sql);

            // Returns null rather than an empty list when there are no rows, so callers must check
            // for null.
            if (dt == null || dt.Rows.Count == 0) return null;

            var list = new List<GoodPatchRelatedMachine>();
            foreach (DataRow row in dt.Rows)
            {
                // For a DBNull column, ToString gives an empty string, so null database values
                // appear as "".
                list.Add(new GoodPatchRelatedMachine(row["DeviceName"].ToString(), row["Type"].ToString(), row["FullName"].ToString()));
            }


            return list;
        }
    }
}

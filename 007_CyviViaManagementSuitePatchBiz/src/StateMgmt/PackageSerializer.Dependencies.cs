using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public partial class PackageSerializer
    {
        /// <summary>
        /// Adds the guids of the packages that the package needs installed first
        /// (PACKAGE_DEPENDENCIES), each followed by what it needs in turn; each guid once.
        /// </summary>
        private void GetDependencies(int packageIdn, List<string> dependencies)
        {
            DataTable dt = DBCache.db.ExecuteDataTableP("SELECT p.PACKAGE_IDN, p.Guid FROM PACKAGE_DEPENDENCIES pd, PACKAGE p " +
                "WHERE pd.CHILD_PACKAGE_IDN = p.PACKAGE_IDN AND pd.PACKAGE_IDN = ? ORDER BY pd.PACKAGE_DEPENDENCIES_IDN", packageIdn);
            foreach (DataRow row in dt.Rows)
            {
                string guid = RowHelper.GetString(row, "Guid");
                if (string.IsNullOrEmpty(guid) || dependencies.Contains(guid))
                    continue;
                dependencies.Add(guid);
                GetDependencies(RowHelper.GetInt(row, "PACKAGE_IDN", -1), dependencies);
            }
        }
    }
}

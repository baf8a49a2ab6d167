/*
 * Builds a three-slice chart table of patch states: installed, missing critical, and missing
 * other. Each count comes from its own COUNT(DISTINCT) query, and all three queries are put
 * together the same way. That means an optional vulnerability-type term, the ViewFilter's SQL with
 * any tables Vulnerability.GetAdditionalTables returns for it, a CVResults join when the filter
 * mentions platform, and a scope term from BuildScopeFilter. GetPatchInstallChartTable runs the
 * three queries one after another on DBCache.db, reads the single value from each, and adds fixed
 * colours and localized labels.
 */
using System;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Data;
using System.Drawing;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{ 
    public class PatchInstallChartData
    {
        /// <summary>
        /// Parsed once when the type is first used, and stored as ARGB ints so they fit the int
        /// ItemColor column.
        /// </summary>
        private static int Green = ColorTranslator.FromHtml("#6BAC50").ToArgb();
        private static int Yellow = ColorTranslator.FromHtml("#FDCF21").ToArgb();
        private static int Red = ColorTranslator.FromHtml("#CF092C").ToArgb();

        /// <summary>
        /// Returns a fragment that starts with " AND" so it can be appended after the other
        /// conditions. Scope 0 or 2 gives an always-true term, so no scope limit applies. For
        /// example, ("sc", 7) gives " AND sc.Scope_Idn=7".
        /// </summary>
        public static string BuildScopeFilter(string alia, int scope_idn)
        {
            if (scope_idn == 0 || scope_idn == 2) //0 is Entire Network, 2 is Org
            {
                return " AND 1=1";
            }

            return string.Format(" AND {0}.Scope_Idn={1}", alia, scope_idn);
        }

        /// <summary>
        /// Counts detected ComputerVulnerability rows whose vulnerability has Critical severity.
        /// </summary>
        public static DataTable QueryDbMissingCriticalPatches(VulnerabilityType type, ViewFilter currentFilter, int scopeIdn)
        {
            string vulnFilter = "";

            // BestPracticeVulnerability adds no type term, so that value counts every type; any
            // other value limits v.Type to it.
            if (type != VulnerabilityType.BestPracticeVulnerability)
            {
                vulnFilter = string.Format(" AND v.Type = {0}", (int)type);
            }

            string fs = (currentFilter != null) ? currentFilter.GetSQL() : "";
            // Whatever GetAdditionalTables returns for the filter SQL goes into the FROM list
            // right after "Vulnerability v".
            string additionalTables = Vulnerability.GetAdditionalTables(fs);

            // The lower-case check catches "Platform." in any case. The filter then gets
            // CVResults, tied to cv's computer and to Platform's id; a null CVResults platform
            // still matches.
            if (!string.IsNullOrEmpty(fs) && fs.ToLower().Contains("platform."))
            {
                additionalTables += ", CVResults ";
                vulnFilter += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cv.Computer_Idn";
            }

            // The LEFT JOIN keeps computers that are in no scope. When a scope is chosen, the
            // Scope_Idn term drops them again. Without one, a computer in several scopes joins
            // once per scope, so each row is counted once.
            string sql = string.Format(@"SELECT COUNT(DISTINCT cv.ComputerVulnerability_Idn) AS MissingCriticalPatches 
                             FROM 
                                ComputerVulnerability cv LEFT OUTER JOIN ScopeComputer sc ON cv.Computer_Idn=sc.Computer_Idn, 
                                Vulnerability v {0} 
                             WHERE
                                cv.Vul_ID=v.Vul_ID AND 
	                            v.Severity={1} AND 
                                cv.Detected=1 {2} {3} {4}",
                additionalTables,    // 0
                (int)PatchVulSeverity.Critical,   // 1
                vulnFilter,   // 2
                fs ?? "",   // 3
                BuildScopeFilter("sc", scopeIdn)); // 4

            // Need to remove noLock from oracle because it's unsupported by oracle. bug 64610
            if (((Database.Database)DBCache.db).IsOracle)
                sql = sql.Replace("(nolock)", "");

            // COUNT always returns exactly one row, even when nothing matches, so callers may
            // read Rows[0].
            DataTable returnValue = ((Database.Database)DBCache.db).ExecuteDataTable(sql);

            return returnValue;
        }

        /// <summary>
        /// Same query as the critical count except that severity must differ from Critical, so the
        /// two counts split detected rows by severity.
        /// </summary>
        public static DataTable QueryDbMissingOtherPatches(VulnerabilityType type, ViewFilter currentFilter, int scopeIdn)
        {
            string vulnFilter = "";

            if (type != VulnerabilityType.BestPracticeVulnerability)
            {
                vulnFilter = string.Format(" AND v.Type = {0}", (int)type);
            }

            string fs = (currentFilter != null) ? currentFilter.GetSQL() : "";
            string additionalTables = Vulnerability.GetAdditionalTables(fs);

            if (!string.IsNullOrEmpty(fs) && fs.ToLower().Contains("platform."))
            {
                additionalTables += ", CVResults ";
                vulnFilter += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cv.Computer_Idn";
            }

            string sql = string.Format(@"SELECT COUNT(DISTINCT cv.ComputerVulnerability_Idn) AS MissingOtherPatches 
                             FROM 
                                ComputerVulnerability cv LEFT OUTER JOIN ScopeComputer sc ON cv.Computer_Idn=sc.Computer_Idn, 
                                Vulnerability v {0} 
                             WHERE
                                cv.Vul_ID=v.Vul_ID AND 
	                            v.Severity<>{1} AND 
                                cv.Detected=1 {2} {3} {4}",
                additionalTables,    // 0
                (int)PatchVulSeverity.Critical,   // 1
                vulnFilter,   // 2
                fs ?? "",   // 3
                BuildScopeFilter("sc", scopeIdn));  // 4

            // Need to remove noLock from oracle because it's unsupported by oracle. bug 64610
            if (((Database.Database)DBCache.db).IsOracle)
                sql = sql.Replace("(nolock)", "");

            DataTable returnValue = ((Database.Database)DBCache.db).ExecuteDataTable(sql);

            return returnValue;
        }

        /// <summary>
        /// Counts rows that have PatchInstallSucceeded=2, or PatchDetected=PDYes with Detected=0.
        /// Severity is not restricted here.
        /// </summary>
        public static DataTable QueryDbInstalledPatches(VulnerabilityType type, ViewFilter currentFilter, int scopeIdn)
        {
            string vulnFilter = "";

            if (type != VulnerabilityType.BestPracticeVulnerability)
            {
                vulnFilter = string.Format(" AND v.Type = {0}", (int)type);
            }

            string fs = (currentFilter != null) ? currentFilter.GetSQL() : "";
            string additionalTables = Vulnerability.GetAdditionalTables(fs);

            if (!string.IsNullOrEmpty(fs) && fs.ToLower().Contains("platform."))
            {
                additionalTables += ", CVResults ";
                vulnFilter += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cv.Computer_Idn";
            }

            string sql = string.Format(@"SELECT COUNT(DISTINCT cv.ComputerVulnerability_Idn) AS InstalledPatches 
                             FROM 
                                ComputerVulnerability cv LEFT OUTER JOIN ScopeComputer sc ON cv.Computer_Idn=sc.Computer_Idn, 
                                Vulnerability v {0} 
                             WHERE
                                cv.Vul_ID=v.Vul_ID AND 
	                            (cv.PatchInstallSucceeded=2 OR (cv.PatchDetected={1} AND cv.Detected=0)) 
                                {2} {3} {4}",
                additionalTables,    // 0
                (int)Vulnerability.PatchDetectedEnum.PDYes,    // 1
                vulnFilter,   // 2
                fs ?? "",   // 3
                BuildScopeFilter("sc", scopeIdn)); // 4

            // Need to remove noLock from oracle because it's unsupported by oracle. bug 64610
            if (((Database.Database)DBCache.db).IsOracle)
                sql = sql.Replace("(nolock)", "");

            DataTable returnValue = ((Database.Database)DBCache.db).ExecuteDataTable(sql);

            return returnValue;
        }

        /// <summary>
        /// The three queries run in sequence against the database, each reading Rows[0] of its own
        /// COUNT result.
        /// </summary>
        public static DataTable GetPatchInstallChartTable(VulnerabilityType type, ViewFilter currentFilter, int scopeIdn)
        {
            DataTable result1 = QueryDbMissingCriticalPatches(type, currentFilter, scopeIdn);
            DataTable result2 = QueryDbMissingOtherPatches(type, currentFilter, scopeIdn);
            DataTable result3 = QueryDbInstalledPatches(type, currentFilter, scopeIdn);

            // Providers return COUNT(*) as different numeric types, so each is converted to int.
            int missingCriticalPatches = Convert.ToInt32(result1.Rows[0]["MissingCriticalPatches"]);
            int missingOtherPatches = Convert.ToInt32(result2.Rows[0]["MissingOtherPatches"]);
            int installedPatches = Convert.ToInt32(result3.Rows[0]["InstalledPatches"]);

            // The output columns are ItemName, ItemValue and ItemColor; ItemColor holds the ARGB
            // ints from the static fields.
            DataTable returnVal = new DataTable();
            returnVal.Columns.Add("ItemName", typeof(string));
            returnVal.Columns.Add("ItemValue", typeof(int));
            returnVal.Columns.Add("ItemColor", typeof(int));

            // The output rows are fixed at three, in this order: installed (green), missing
            // critical (red), missing other (yellow). This order is not the same as the order of
            // the queries above.
            DataRow row = returnVal.NewRow();
            row["ItemName"] = PatchResources.GetString("Chart.PatchInstallChart.InstalledPatches");
            row["ItemValue"] = installedPatches;
            row["ItemColor"] = Green;
            returnVal.Rows.Add(row);

            row = returnVal.NewRow();
            row["ItemName"] = PatchResources.GetString("Chart.PatchInstallChart.MissingCriticalPatches");
            row["ItemValue"] = missingCriticalPatches;
            row["ItemColor"] = Red;
            returnVal.Rows.Add(row);

            row = returnVal.NewRow();
            row["ItemName"] = PatchResources.GetString("Chart.PatchInstallChart.MissingOtherPatches");
            row["ItemValue"] = missingOtherPatches;
            row["ItemColor"] = Yellow;
            returnVal.Rows.Add(row);
            
            return returnVal;
        }


    }
}

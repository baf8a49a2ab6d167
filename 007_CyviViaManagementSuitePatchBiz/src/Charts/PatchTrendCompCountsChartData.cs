/*
 * Produces per-severity NotScannedCount trends by log date for one vulnerability type. The source
 * is PatchTrendCompCounts, or its scoped table when a scope is given. GetInfoAsTable joins the
 * table to itself once for each severity 0–6, turning the counts into seven columns headed by
 * localized names. GetInfoAsTable_OnlyShowSpecificDaysBack cuts that down to one row per daysBack
 * entry within the threshold, plus the newest row. It then replaces each XAxis date with a "today"
 * or "N days ago" label.
 */
using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using System.Data;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
    public class PatchTrendCompCountsChartData
    {
        // We need to update both Severity summary pages if we add/remove a days from this list.
        public static readonly int[] daysBack = { 90, 60, 30, 14, 7 };

        /// <summary>
        /// A scope_Idn above 0 switches to the scoped table and adds the scope to WHERE and to
        /// every join. A scope of 0 or below reads the unscoped table.
        /// </summary>
        public static DataTable GetInfoAsTable(int scope_Idn, VulnerabilityType type, int recentThreshold)
        {
            string wheresql = "";
            string onSql = "";
            string sqlTable = "PatchTrendCompCounts";
            if (scope_Idn > 0)
            {
                sqlTable = "PatchTrendCompCountsScoped";
                wheresql = " AND sev.Scope_Idn = " + scope_Idn;
                // onSql keeps a {0} placeholder that each join fills with its alias number. For
                // scope 5, join 3 gets " AND sev3.Scope_Idn = 5". When onSql is empty, formatting
                // it returns empty.
                onSql = " AND sev{0}.Scope_Idn = " + scope_Idn;
            }
            // Outer placeholders 0–6 are the column headers, 7 is the type, 8 is the table and 9
            // is the scope term. sev itself is not limited by severity, so each date would come
            // back once per severity row; DISTINCT collapses those identical rows.
            string query = string.Format(@"select distinct sev.LogDate as XAxis,sev0.NotScannedCount as ""{0}"",
sev1.NotScannedCount as ""{1}"",
sev2.NotScannedCount as ""{2}"",
sev3.NotScannedCount as ""{3}"",
sev4.NotScannedCount as ""{4}"",
sev5.NotScannedCount as ""{5}"",
sev6.NotScannedCount as ""{6}""
from {8} sev
left outer join {8} sev0 on sev.LogDate = sev0.LogDate and sev.Type = sev0.Type AND sev0.Severity = 0 " + string.Format(onSql, 0) + @"
left outer join {8} sev1 on sev.LogDate = sev1.LogDate and sev.Type = sev1.Type AND sev1.Severity = 1 " + string.Format(onSql, 1) + @"
left outer join {8} sev2 on sev.LogDate = sev2.LogDate and sev.Type = sev2.Type AND sev2.Severity = 2 " + string.Format(onSql, 2) + @"
left outer join {8} sev3 on sev.LogDate = sev3.LogDate and sev.Type = sev3.Type AND sev3.Severity = 3 " + string.Format(onSql, 3) + @"
left outer join {8} sev4 on sev.LogDate = sev4.LogDate and sev.Type = sev4.Type AND sev4.Severity = 4 " + string.Format(onSql, 4) + @"
left outer join {8} sev5 on sev.LogDate = sev5.LogDate and sev.Type = sev5.Type AND sev5.Severity = 5 " + string.Format(onSql, 5) + @"
left outer join {8} sev6 on sev.LogDate = sev6.LogDate and sev.Type = sev6.Type AND sev6.Severity = 6 " + string.Format(onSql, 6) + @"
where sev.Type = {7} AND sev.LogDate >= ?{9} 
order by sev.LogDate",
                PBResources.ColumnHeader_NotScannedSev0, 
                PBResources.ColumnHeader_NotScannedSev1, 
                PBResources.ColumnHeader_NotScannedSev2, 
                PBResources.ColumnHeader_NotScannedSev3, 
                PBResources.ColumnHeader_NotScannedSev4, 
                PBResources.ColumnHeader_NotScannedSev5, 
                PBResources.ColumnHeader_NotScannedSev6,
                (int)type,
                sqlTable,
                wheresql
                );
            // The single placeholder in the WHERE clause is bound to recentThreshold plus one
            // half; a threshold of 30 binds 30.5.
            DataTable returnValue = ((Database.Database)DBCache.db).ExecuteDataTableP(query, recentThreshold + .5);
            return returnValue;
        }

        public static DataTable GetInfoAsTable_OnlyShowSpecificDaysBack(int scope_Idn, VulnerabilityType type, int recentThreshold)
        {
            DataTable returnValue = GetInfoAsTable(scope_Idn, type, recentThreshold);

            DataTable adjustedValues = new DataTable();
            // Columns are copied by name only, so they get the default column type. That lets
            // XAxis later hold a label string, which the original date-typed column could not.
            for (int i = 0; i < returnValue.Columns.Count; i++) // Clone columns
            {
                adjustedValues.Columns.Add(new DataColumn(returnValue.Columns[i].ColumnName));
            }

            DateTime now = DateTime.Now;
            DataRow lastQualifyingRow = null;
            // Only pull out specific days, however, we should always pick results after now-days.
            foreach (int days in daysBack)
            {
                // Only entries no larger than the threshold count. With 30, the entries 30, 14 and
                // 7 are used, and 90 and 60 are skipped.
                if (days <= recentThreshold)
                {
                    // For each entry, the first row, in ascending date order, at or after now
                    // minus that many days and 12 hours is picked.
                    DateTime desiredDate = now - new TimeSpan(days, 12, 0, 0); // Add 12 hours because this date is stored without any time.
                    foreach (DataRow row in returnValue.Rows)
                    {
                        DateTime rowDateTime = row.GetDateTime("XAxis");
                        if (rowDateTime >= desiredDate)
                        {
                            // When a gap in the data makes two entries pick the same row, it is
                            // imported once. Comparing only with the last pick is enough because
                            // picks never go backward.
                            if (lastQualifyingRow == row)  // row is the same as the previous row, skip it.  This allows days to be reprocessed without change.
                                break;

                            lastQualifyingRow = row;
                            adjustedValues.ImportRow(row);
                            break;
                        }
                    }
                }
            }
            // Always return the last day
            foreach (DataRow row in adjustedValues.Rows)
            {
                FormatXAxisAsDaysAgo(row);
            }
            // The newest row is appended unless it was already the last pick. An empty query
            // result returns a table with columns but no rows.
            if (returnValue.Rows.Count > 0 && returnValue.Rows[returnValue.Rows.Count - 1] != lastQualifyingRow)
            {
                adjustedValues.ImportRow(returnValue.Rows[returnValue.Rows.Count - 1]);
                FormatXAxisAsDaysAgo(adjustedValues.Rows[adjustedValues.Rows.Count - 1]);
            }
            return adjustedValues;
        }

        /// <summary>
        /// Compares calendar dates only, so any time on the day before today gives 1. A difference
        /// of 0 gives the Today header; any other difference is put into ChartLabelNDaysAgo.
        /// </summary>
        private static void FormatXAxisAsDaysAgo(DataRow r)
        {
            DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            DateTime andTime = r.GetDateTime("XAxis");
            DateTime rowVal = new DateTime(andTime.Year, andTime.Month, andTime.Day);
            TimeSpan difference = now - rowVal;
            if (difference.TotalDays == 0)
            {
                r["XAxis"] = PBResources.ColumnHeader_Today;
            }
            else
            {
                r["XAxis"] = String.Format(DataStrings.ChartLabelNDaysAgo, Convert.ToInt32(difference.TotalDays));
            }
        }
    }
}

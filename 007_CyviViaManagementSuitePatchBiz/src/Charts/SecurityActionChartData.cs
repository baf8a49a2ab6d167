/*
 * Builds a top-N table of applications, ranked by how many distinct devices had security actions
 * in the last recentDays days, with an optional scope. GetDataFromDB puts the SQL together from
 * BuildScopeFilter, BuildDateFilter and a fixed list of four excluded action codes. GetData keeps
 * the first topN rows, which arrive in descending order, and folds the rest into one "Others" row.
 */
using System;
using System.Text;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
    public class SecurityActionChartData
    {
        #region SQL Query 
        /// <summary>
        /// Unlike the patch-install version, this fragment has no leading AND, because the query
        /// supplies the ANDs. Scope 0 or 2 gives an always-true term.
        /// </summary>
        public static string BuildScopeFilter(string alia, int scope_idn)
        {
            if (scope_idn == 0 || scope_idn == 2) //0 is Entire Network, 2 is Org
            {
                return "1=1";
            }

            return string.Format("{0}.Scope_Idn={1}", alia, scope_idn);
        }

        /// <summary>
        /// Only the date part is kept, so the cut-off is the start of the day recentDays ago;
        /// recentDays 7 includes all of that day.
        /// </summary>
        public static string BuildDateFilter(string alia, int recentDays)
        {
            DateTime dt = System.DateTime.Now.AddDays(-recentDays);
            return string.Format("{0}.ActionDate >= '{1}'", alia, dt.ToString("yyyy-MM-dd"));
        }

        public static DataTable GetDataFromDB(int scope_idn, int recentDays)
        {
            // The WHERE clause takes the code exclusions ({2}) first, then scope ({0}) and date
            // ({1}). COUNT DISTINCT keeps a computer that appears in several scopes from being
            // counted twice.
            string sql = string.Format(@"
SELECT  
	sa.Application,
	COUNT(DISTINCT sa.Computer_Idn) AS DeviceNumber
FROM 
	SecurityAction sa 
    LEFT OUTER JOIN ScopeComputer sc ON sc.Computer_Idn=sa.Computer_Idn 
WHERE 
	{2}  
    AND {0} 
    AND {1} 
GROUP BY
	sa.Application
ORDER BY 
	DeviceNumber DESC
",  BuildScopeFilter("sc", scope_idn), 
    BuildDateFilter("sa", recentDays), 
    "(ActionCode != 102 AND ActionCode != 103 AND ActionCode != 129 AND ActionCode != 130)");

            DataTable ret = ((Database.Database)DBCache.db).ExecuteDataTable(sql);
            return ret;
        }
        #endregion

        #region Data Construction
        public static DataTable GetData(int topN, int scope_idn, int recentDays)
        {
            DataTable data = GetDataFromDB(scope_idn, recentDays);
            
            int rows;
            // Keeps at most topN rows; a topN of 0 sends every application into Others.
            if (data.Rows.Count > topN)
                rows = topN;
            else
                rows = data.Rows.Count;

            DataTable returnVal = new DataTable();
            returnVal.Columns.Add("ItemName", typeof(string));
            returnVal.Columns.Add("ItemValue", typeof(int));

            for (int i = 0; i < rows; i++)
            {
                DataRow row = returnVal.NewRow();
                // Only the file name is shown, without the path.
                row["ItemName"] = System.IO.Path.GetFileName((string)data.Rows[i][0]);
                row["ItemValue"] = data.Rows[i][1];
                returnVal.Rows.Add(row);
            }

            // Others adds up the device counts of the remaining applications, so a device that
            // appears under several applications is counted once for each.
            if (data.Rows.Count > topN)
            {
                int cnt = 0;

                for (int i = topN; i < data.Rows.Count; i++)
                {
                    cnt += Convert.ToInt32(data.Rows[i][1]);
                }

                DataRow row = returnVal.NewRow();
                row["ItemName"] = PatchResources.GetString("Chart.SecurityActionTopDevices.Others");
                row["ItemValue"] = cnt;
                returnVal.Rows.Add(row);
            }
          
            return returnVal;
        }
        #endregion
    }
}

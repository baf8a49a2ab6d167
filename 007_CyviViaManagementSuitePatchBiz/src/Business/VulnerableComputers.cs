using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.Business
{	
	/// <summary>
    /// This class is the driver which runs the vulnerable computers query.
    /// </summary>
    public class VulnerableComputers
	{
		/// <summary>
		/// The language is read once, when the class is first used, so every translated column list
		/// below follows the language current at that moment, not the language current at the time
		/// of a later query.
		/// </summary>
		static string language = CyviViaDatabase.Get().CurrentLanguage;


         ///<summary>
         /// The following are the list of BNFs which are used to build the select string.
         /// The BNFs are translated into the current language.
         /// </summary>
	    static string[] defaultColumnBnfs = 
	    {
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Display Name""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Type""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""OS"".""Name""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Detected Patch and Compliance Definitions"".""Patch Required""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Detected Patch and Compliance Definitions"".""Reason""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Detected Patch and Compliance Definitions"".""Expected""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Detected Patch and Compliance Definitions"".""Found""", "ENU", language),
        };

        /// <summary>
        /// The list of BNFs applicable to the target cart table
        /// </summary>
        static string[] targetCartColumnBnfs =
        {
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""ID""", "ENU", language),
            CyviViaDatabase.Get().IDal.TranslateBNF(CyviViaDatabase.Get().ConnectionString, @"""Computer"".""Device Name""", "ENU", language),
        };

		/// <summary>
		/// Get the vulnerable computers to be displayed in the target cart.
		/// </summary>
		/// <param name="vulnID">The vulnerability ID, as in the database: e.g. MS05-036.</param>
		/// <returns>A datatable containing vulnerable computers. The datatable contains two columns:
		/// A string collumn named Device Name and a guid column name Computer ID. </returns>
		public static DataTable GetVulnerableComputerTargets(string vulnID)
		{			
			DataTable dataTable = null;
			CyviViaDatabase db = DBCache.db;

			// A null query comes back as a null table, not as an empty one, so callers must check
			// for null.
			string sql = GetSql(vulnID, VulnerableComputers.targetCartColumnBnfs);

            if (sql != null)
            {
                dataTable = db.ExecuteDataTable(sql);
            }

			return dataTable;			
		}

        /// <summary>
        /// Rune the vulnerable computer query and get the results in the form of a datatable.
        /// </summary>
        /// <param name="vulnID">The vulnerability ID, as in the database: e.g. MS05-036.</param>
        /// <returns>a datatable containing the query results.</returns>
        public static DataTable GetVulnerableComputersTable(string vulnID)
        {
            // This returns null when the query could not be built.
            DataTable dataTable = null;
            CyviViaDatabase db = DBCache.db;
            string sql = GetSql(vulnID, VulnerableComputers.defaultColumnBnfs);

            if (sql != null)
            {
                dataTable = db.ExecuteDataTable(sql);
            }
            
            return dataTable;
        }

        /// <summary>
        /// Gets the SQL for the generic vulnerable computer query.
        /// </summary>
        static string GetSql(string vulnID, string[] column_bnfs)
        {
            Object result = null;
            Object ids = column_bnfs;
            Object errmsg = null;
            
            // Quotes delimit the value in the query, so they may not appear inside it.
            string safeVulnID = (vulnID ?? string.Empty).Replace("\"", string.Empty);
			string inLines = string.Format(@"""Computer"".""Security and Patch Definitions"".""Vulnerability ID"" = ""{0}"" AND ""Computer"".""Security and Patch Definitions"".""Detected"" = ""1""", safeVulnID);

            // The query is built for the current console user, so the user ID must be set on the
            // shared data layer before GetSQL runs.
            DBCache.IDAL.UserID = Data.DBConsoleUser.CurrentUser.ID;

            // The column list is passed by ref as an object, so GetSQL may replace it. The static
            // array is only handed over as the starting value.
            string sql = DBCache.IDAL.GetSQL(CyviViaDatabase.Get().ConnectionString, inLines, ref result, ref errmsg, ref ids);

            return sql;
        }


        /// <summary>
        /// Gets a vulnerable filter to be added to the vulnerable computer query.
        /// </summary>
        /// <param name="groupId">A vulnerability group id. It could be a custom group or any of the system vulnerable groups:
        /// Alerts, compliance and indicators.</param>
        /// <returns>The sql snippet to be added to the query.</returns>
        static string GetVulnerabilityFilter(int groupId)
        {
            // Alerts group
            if (groupId == -1)
            {
                // The alias a1 and the alias v both come from the query text built in
                // GetSqlForGroup. These snippets only work after that text has been rewritten so
                // it includes "FROM Vulnerability v".
                return "v.Alert = 1 AND v.Lang = a1.Lang and V.Vul_ID = a1.Vul_ID";
            }

            // Compliance group
            if (groupId == -2)
            {
                return "v.Compliance = 1 AND v.Lang = a1.Lang and V.Vul_ID = a1.Vul_ID";
            }

            // Indicators group
            if (groupId == -3)
            {
                // The indicators group does not join on a1, so it matches any definition that has
                // a CVDetected row.
                return "v.Vulnerability_Idn in (Select v1.Vulnerability_Idn from Vulnerability v1, CVDetected cv1 WHERE v1.Vulnerability_Idn = cv1.Vulnerability_Idn)";
            }

            // The snippet is spliced into the query unchanged. Whatever BuildGroupInClause returns
            // must already be a valid list for an IN clause.
            string inStr = CustomVulnerabilityGroup.BuildGroupInClause(groupId);

            // Check for a custom vulnerability group, add an inner join to limit the query to these vulnerabilities.
            string filter = String.Format ( @"v.vulnerability_idn in (select member_idn from CustomGroupVuln cgv 
				WHERE cgv.CustomGroup_Idn in ({0})) AND v.Lang = a1.Lang AND v.Vul_ID = a1.Vul_ID", inStr);

            return filter;

        }


        /// <summary>
        /// Builds a Vulnerable computer query.
        /// </summary>
        /// <param name="groupId">The vulnerable group id. Custom or system.</param>
        /// <param name="filter">The BNF filter built using custom vulnerable or patch properties to filter the results</param>
        public static string GetSqlForGroup(int groupId, string filter)
        {
            Object result = null;
            Object ids = defaultColumnBnfs;
            Object errmsg = null;

            // The filter text is passed to GetSQL as it stands, with no quote stripping like the
            // stripping done in GetSql.
            string sql = DBCache.IDAL.GetSQL(CyviViaDatabase.Get().ConnectionString, filter, ref result, ref errmsg, ref ids);

            if (sql == null)
            {
                return null;
            }

            // Get the snippet to add to the vulnerable computer query
            string filterStr = GetVulnerabilityFilter(groupId);

            string origSql = sql;


            // Add the sql snippet inside of the join with the resource group table in the query.
            string inStr = @"(A1.Detected = 1)";

            // Make sure we are finding the line to replace, if not it is probably because of a translation somewherre that is traversed
            // only on an upgraded system, so retry with upper case
            sql = sql.Replace(inStr.ToUpper(), inStr);
            // This is textual surgery on SQL that has already been generated. It depends on GetSQL
            // writing exactly "(A1.Detected = 1)". The earlier upper-case pass makes "(A1.DETECTED
            // = 1)" match too.
            sql = sql.Replace(inStr, string.Format("(A1.Detected = 1 AND {0})", filterStr));
            // If nothing matched, the query is still returned, without the group filter. Only a
            // log line records the miss.
            if (origSql.CompareTo(sql) == 0)
            {
                RollingLog.Log(string.Format("Unable to find string <{1}> for replacement in query <{0}>", sql, inStr));
            }

            origSql = sql;
            inStr = @"FROM Computer A0";
            // Add the vulnerability inner join as needed
            sql = sql.Replace(inStr, "FROM Vulnerability v, Computer A0");
            if (origSql.CompareTo(sql) == 0)
            {
                RollingLog.Log(string.Format("Unable to find string <{1}> for replacement in query <{0}>", sql, inStr));
            }


            return sql;

        }
    }
}

/*
 * Builds and runs a filtered, sorted query over the alert log. Callers set the server, language,
 * filter, period and sort properties, then call GetAlertData. GetAlertData reads the IsOracle flag
 * from the settings dictionary, asks GetSQLStatement for the SQL text plus a positional parameter
 * list, and hands both to AlertLogData. Server, language and filter values go through parameters,
 * while column names, sort order and dates are placed into the text after pattern checks. An
 * invalid sort setting makes GetAlertData return null instead of a table.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using CyviVia.AlertManager.Data;

namespace CyviVia.AlertManager.Business
{
	public class AlertLogBiz
	{
        private string m_sName = String.Empty;
        private String m_sLanguage = "ENU";
        private String m_sSortColumn = "GMTTime";
        private String m_sSortDirection = "DESC";
        private String m_sFilterColumn = String.Empty;
        private String m_sFilterValue = String.Empty;
        /// <summary>
        /// StartDate and EndDate are write-only. Left at DateTime.MinValue they mean no period
        /// limit, and both must be set for either one to apply.
        /// </summary>
        private DateTime m_sStartDate;
        private DateTime m_sEndDate;
        /// <summary>
        /// -1 by default; any value of zero or below leaves out the server condition.
        /// </summary>
        private int m_nServerID = -1;
        private Boolean m_bIsOracle;
        private HybridDictionary m_Dictionary;

        public int ServerID
        {
            get { return m_nServerID; }
            set { m_nServerID = value; }
        }

        public String Language
        {
            get { return m_sLanguage; }
            set { m_sLanguage = value; }
        }

        public String SortColumn
        {
            get { return m_sSortColumn; }
            set { m_sSortColumn = value; }
        }

        public String SortDirection
        {
            get { return m_sSortDirection; }
            set { m_sSortDirection = value; }
        }

        public String FilterColumn
        {
            get { return m_sFilterColumn; }
            set { m_sFilterColumn = value; }
        }

        public String FilterValue
        {
            get { return m_sFilterValue; }
            set { m_sFilterValue = value; }
        }

        public DateTime StartDate
        {
            set { m_sStartDate = value; }
        }

        public DateTime EndDate
        {
            set { m_sEndDate = value; }
        }

        public AlertLogBiz(HybridDictionary dictionary)
        {
            if (dictionary != null)
            {
                m_Dictionary = dictionary;
            }
            else
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Get a DataTable with alert rows according to 
        /// period, sort, filter, limits by server and language. 
        /// Use Prepared Statement and Parameters for execute
        /// </summary>
        /// <returns></returns>
        public DataTable GetAlertData()
        {
            DataTable AlertDataTable = null;
            // Read on each call so the date syntax chosen in GetSQLStatement follows the current
            // settings.
            m_bIsOracle = Convert.ToBoolean(m_Dictionary["IsOracle"]);

            AlertLogData alertData = new AlertLogData(m_Dictionary);
            if (alertData != null)
            {
                List<object> parameters;
                String sql = GetSQLStatement(out parameters);
                // An empty or null statement only comes from a rejected sort column or direction,
                // and it is passed on as a null table.
                if (String.IsNullOrEmpty(sql))
                    return (null);
                AlertDataTable = alertData.GetAlertTable(sql, parameters);
            }

            return AlertDataTable;
        }

        public DataTable GetAlertParameters(int nAlertID)
        {
            DataTable ParmDataTable = null;

            // Negative ids skip the query and return null.
            if (nAlertID >= 0)
                ParmDataTable = new AlertLogData(m_Dictionary).GetAlertParameters(nAlertID);

            return ParmDataTable;
        }

		/// <summary>
		/// Builder the SQL statement based on the class properties
		/// </summary>
		/// <returns></returns>
        private String GetSQLStatement(out List<object> parameters )
        {
            StringBuilder SqlStatement = new StringBuilder();
            // Each '?' appended below is matched by position, so every Append of a placeholder and
            // its parameters.Add must stay in the same order.
            parameters = new List<object>();

            // Statement
            SqlStatement.Append("SELECT a.AlertLog_Idn, a.AlertId, a.Instance, a.GMTTime, a.EffectiveState, a.State, a.HostName, a.RemoteAddr, d.StringValue AS Name, c.LocalString");
            SqlStatement.Append(" FROM AlertLog a, HealthString c, AlertStrings d");
            SqlStatement.Append(" WHERE a.AlertID = d.StringId AND a.EffectiveState = c.Severity AND Purge = 0");

            // Server limit
            if (m_nServerID > 0)
            {
                SqlStatement.Append(" AND Computer_Idn = ?");
                parameters.Add(m_nServerID);
            }

            // Language 
            if (m_sLanguage.IndexOf("'") < 0 && m_sLanguage.Length == 3)
            {
                SqlStatement.Append(" AND lang = ?");
                parameters.Add(m_sLanguage);
            }
						
            // Add filter portion
            if (!String.IsNullOrEmpty(m_sFilterValue))
            {
                // Value
                String sFilterValue = m_sFilterValue.Replace("*", "%");
                // Upper-casing comes before the keyword splits so lower-case keywords are caught
                // too. Example: column "Instance" with value "db*update" becomes "DB%UPDATE", then
                // "DB%UPD%TE", then "%DB%UPD%TE%", compared with LIKE.
                sFilterValue = sFilterValue.ToUpper();
                sFilterValue = sFilterValue.Replace("INSERT", "INS%RT");  // Break up SQL keywords in the filter value
                sFilterValue = sFilterValue.Replace("UPDATE", "UPD%TE");
                sFilterValue = sFilterValue.Replace("DELETE", "DEL%TE");

                // A value with an apostrophe, or a column name with characters other than letters,
                // digits, '_' and '.', drops the filter without failing the query.
                if (sFilterValue.IndexOf("'") < 0 && Regex.IsMatch(m_sFilterColumn, "^[a-zA-Z0-9_.]+$"))
                {
                    String sFilterColumn = m_sFilterColumn;
                    // "Name" is the alias of d.StringValue in the select list, so it is mapped
                    // back to the real column for the WHERE clause.
                    if (sFilterColumn == "Name")
                        sFilterColumn = "StringValue";

                    sFilterValue = (m_sFilterColumn.ToLower() == "instance") ? "%" + sFilterValue + "%" : sFilterValue;
                    // Any '%' in the value, including one produced from '*' or by a keyword split,
                    // switches the comparison from = to LIKE.
                    SqlStatement.AppendFormat(" AND {0} {1} ?", sFilterColumn, sFilterValue.IndexOf("%") >= 0 ? "LIKE" : "=");

                    parameters.Add(sFilterValue);
                }
            }

            // Period
            if ((m_sStartDate != DateTime.MinValue) && (m_sEndDate != DateTime.MinValue))
            {
                string sStartTime = m_sStartDate.ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture);
                // One day is added to the end date so the whole last day is included, the bound
                // being midnight of the following day.
                string sEndTime = m_sEndDate.AddDays(1).ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (m_bIsOracle)
                {
                    // Oracle gets to_date around the date text; other databases compare against
                    // the quoted yyyy-MM-dd text directly.
                    SqlStatement.AppendFormat(" AND a.GMTTime >= to_date('{0}', 'yyyy-MM-dd') AND a.GMTTime <= to_date('{1}', 'yyyy-MM-dd')", sStartTime, sEndTime);
                }
                else
                {
                    SqlStatement.AppendFormat(" AND a.GMTTime >= '{0}' AND a.GMTTime <= '{1}'", sStartTime, sEndTime);
                }
            }

            // ORDER BY add validation due to error message when using convert with special code like '?0=?0;SELECT...'
            if (!IsSortColumnList(m_sSortColumn) || !Regex.IsMatch(m_sSortDirection, "^[a-zA-Z0-9\\s\\-_.,]+$"))
            {
                // A rejected sort setting aborts the whole statement, and GetAlertData then
                // returns null.
                return (null);
            }

            string sortDirection;
            // Only the exact, case-sensitive "DESC" sorts descending; any other accepted direction
            // sorts ascending. Example: SortColumn "GMTTime DESC, HostName" with direction "ASC"
            // gives ORDER BY GMTTime DESC, HostName ASC.
            if (m_sSortDirection.Equals("DESC"))
                sortDirection = "DESC";
            else
                sortDirection = "ASC";

            SqlStatement.AppendFormat(" ORDER BY {0} {1}", m_sSortColumn, sortDirection);

            return SqlStatement.ToString();
        }

        /// <summary>
        /// Checks that the sort value is a comma separated list of column names,
        /// each optionally followed by ASC or DESC
        /// </summary>
        private static bool IsSortColumnList(String value)
        {
            // Each comma-separated item must be one name of letters, digits, '_' or '.',
            // optionally followed by ASC or DESC in any case. An empty item, as from a trailing
            // comma, fails the match.
            if (String.IsNullOrEmpty(value))
                return false;

            foreach (String item in value.Split(','))
            {
                if (!Regex.IsMatch(item, @"^\s*[a-zA-Z0-9_.]+(\s+(ASC|DESC))?\s*\z", RegexOptions.IgnoreCase))
                    return false;
            }
            return true;
        }
	}
}

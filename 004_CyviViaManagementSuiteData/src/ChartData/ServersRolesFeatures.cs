/*
 * Supplies chart data about server roles and features from the serverRoles table, and builds a
 * saved query for drilling into one chart segment. The two Get methods return item names with
 * their computer counts, most common first. CreateDALQueryForServerRoleorFeatures finds or creates
 * a query that lists the computers having a given role or feature name, optionally limited to one
 * scope.
 */
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;
using System.Data;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    public class ServersRolesFeatures
    {
        public ServersRolesFeatures()
        {
        }

        public static DataTable GetServerRoles(NameValueList parameters)
        {
            DataTable dtServerRolesCount = null;
            // Counts the non-null Computer_idn rows per role name and returns ItemName and
            // ItemValue columns sorted by count descending.
            dtServerRolesCount = DBCache.db.ExecuteDataTable("select count(Computer_idn) as ItemValue, Name as ItemName from serverRoles Where type = 'Role' group by Name order by ItemValue DESC");

            return dtServerRolesCount;
        }

        public static DataTable GetServerFeatures(NameValueList parameters)
        {
            DataTable dtServerRolesCount = null;
            // Same query as GetServerRoles, filtered on type 'Feature' instead of 'Role'.
            dtServerRolesCount = DBCache.db.ExecuteDataTable("select count(Computer_idn) as ItemValue, Name as ItemName from serverRoles Where type = 'Feature' group by Name order by ItemValue DESC");

            return dtServerRolesCount;
        }

        public static EQuery CreateDALQueryForServerRoleorFeatures(string Title, string itemName, int scopeIdn, string GroupTitle)
        {
            string luceneQuery;
            string scopeName = "";
            string scopeClause = "";
            List<QueryField> columns = new List<QueryField>();

            int vulnerabilityThreshold = DeviceCounts.RecentScanThreshold;

            // A scope that does not load leaves out both the scope name in the title and the scope
            // filter, so the query covers all computers.
            if (scopeIdn > 0)
            {
                DBScope dbs = DBScope.Load(scopeIdn);
                if (dbs != null)
                {
                    scopeName = string.Format(", Scope '{0}'", dbs.Name);
                    scopeClause = string.Format(" AND c.computer_idn in (select computer_idn from scopecomputer where scope_idn = {0})", scopeIdn);
                }
            }

            string title = string.Format(DataStrings.DalQuery_ChartName_SegmentName_Scope, Title, itemName, scopeName);

            // itemName goes through PrepToString before it is embedded. scopeIdn is an int, so the
            // scope clause contains only digits.
            luceneQuery = string.Format("\"Computer\".\"ID\" in (select c.Computer_Idn from serverRoles r, computer c where c.computer_idn = r.computer_idn and r.Name = {0}{1})", DBCache.db.PrepToString(itemName), scopeClause);
            EQuery dbQuery = EQuery.FindOrCreateQueryWithFields(GroupTitle, title, luceneQuery, columns, null);
            return dbQuery;
        }
    }
}

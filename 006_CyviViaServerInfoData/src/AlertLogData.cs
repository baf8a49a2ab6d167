/*
 * Fetches alert data. GetAlertTable runs caller-supplied SQL on a database from a DatabaseProvider
 * built on the dictionary's connection string. GetAlertParameters instead uses
 * DBProvider.GetDatabaseInstance and binds the alert id, as a string, into
 * SqlQueries.GetAlertParameters.
 */
using System.Collections.Specialized;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.DataServices;
using CyviVia.DataServices.Query;
using System.Data;

namespace CyviVia.ServerInfo.Data
{
    public class AlertLogData
    {
        //---VARIABLES---
        private DatabaseProvider _provider = null;
        private string _connStr = string.Empty;

        //---CONSTRUCTOR---
        public AlertLogData(HybridDictionary dictionary)
        {
            // Throws if the dictionary has no ConnectionString entry, so the object cannot be
            // built without one.
            _connStr = dictionary["ConnectionString"].ToString();
            _provider = new DatabaseProvider(_connStr);
        }

        public DataTable GetAlertTable(string sql)
        {
            DataTable table = null;

            using (CyviViaDatabase DB = _provider.Database)
                table = DB.ExecuteDataTable(sql);

            return table;
        }

        public DataTable GetAlertParameters(int nAlertID)
        {
            DataTable table = null;

            using (IDatabase DB = DBProvider.GetDatabaseInstance())
                table = DB.ExecuteDataTable(SqlQueries.GetAlertParameters, new object[] { nAlertID.ToString() });

            return table;
        }
    }
}

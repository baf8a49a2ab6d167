/*
 * Reads alert log rows, using the "ConnectionString" entry of a settings dictionary. GetAlertTable
 * runs caller-supplied SQL through a provider built from that string. GetAlertParameters gets its
 * database instance from DBProvider instead, without using the stored string. Each call opens and
 * disposes its own handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.AlertManager.Data
{
	/// <summary>
	/// Summary description for AlertLogData.
	/// </summary>
	public class AlertLogData
	{
        private DatabaseProvider _provider = null;

        private string _connStr = String.Empty;

        public AlertLogData(HybridDictionary dictionary)
        {
            // A missing key yields null here, so ToString throws.
            _connStr = dictionary["ConnectionString"].ToString();
            _provider = new DatabaseProvider(_connStr);
        }

        public DataTable GetAlertTable(string sql, List<object> parameters)
        {
            DataTable table = null;
            using(CyviViaDatabase db = _provider.Database)
            {
                // Parameter values go in list order; a null list throws.
                table = db.ExecuteDataTableP(sql, parameters.ToArray());
            }
            return table;
        }

        public DataTable GetAlertParameters(int nAlertID)
        {
            DataTable table = null;
            using(DataServices.IDatabase db = DataServices.DBProvider.GetDatabaseInstance())
            {
                // The id is passed as text to fill the single placeholder.
                table = db.ExecuteDataTable("SELECT * FROM AlertParameters WHERE AlertLog_Idn = ?", nAlertID.ToString());
            }
            return table;
        }
	}
}

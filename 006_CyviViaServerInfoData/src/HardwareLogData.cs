/*
 * Reads and deletes rows tied to the SELBackup table. The query and archive-delete methods use a
 * CyviViaDatabase from a DatabaseProvider built on the dictionary's connection string. The
 * per-device delete instead goes through DBProvider.GetDatabaseInstance with a parameterised query
 * from SqlQueries.
 */
using System.Collections.Specialized;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.DataServices;
using CyviVia.DataServices.Query;
using System.Data;

namespace CyviVia.ServerInfo.Data
{
    public class HardwareLogData
    {
        //---VARIABLES---
        private DatabaseProvider _provider = null;
        private string _connStr = string.Empty;

        //---CONSTRUCTOR---
        public HardwareLogData(HybridDictionary dictionary)
        {
            // Throws if the dictionary has no ConnectionString entry.
            _connStr = dictionary["ConnectionString"].ToString();
            _provider = new DatabaseProvider(_connStr);
        }

        public DataTable GetSelTable(string sql)
        {
            DataTable table = null;

            using (CyviViaDatabase DB = _provider.Database)
                table = DB.ExecuteDataTable(sql);

            return table;
        }

        /// <summary>
        /// Passes the whole id array to ExecuteDelete for the SELBackup table; the database object
        /// is disposed after the call.
        /// </summary>
        public void DeleteArchivedEntries(int[] nIDs)
        {
            using (CyviViaDatabase DB = _provider.Database)
                DB.ExecuteDelete("SELBackup", nIDs);
        }

        public void DeleteSELEntriesForDevice(int nDeviceID)
        {
            using (IDatabase DB = DBProvider.GetDatabaseInstance())
                DB.ExecuteNonQuery(SqlQueries.DeleteSELEntriesForDevice, new object[] { nDeviceID });
        }

    }
}

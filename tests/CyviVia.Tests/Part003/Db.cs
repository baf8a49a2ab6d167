using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Threading;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Tests.Part003
{
    /// <summary>The session dictionary the console hands these parts, and rows the tests start from.</summary>
    static class Db
    {
        public static string ConnectionString { get { return CyviViaDatabase.CurrentConnectionString; } }

        public static HybridDictionary Dictionary()
        {
            var d = new HybridDictionary();
            d["ConnectionString"] = ConnectionString;
            d["IsOracle"] = false;
            return d;
        }

        public static string Unique(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        public static int Insert(string table, string[] columns, params object[] values)
        {
            using (IDatabase db = DBProvider.GetDatabaseInstance())
                return db.ExecuteInsert(table, columns, values);
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (IDatabase db = DBProvider.GetDatabaseInstance())
                return db.ExecuteDataTable(sql, args);
        }

        /// <summary>The text shown for a health state, unless there is one already.</summary>
        public static void HealthString(int severity, string text)
        {
            if (Query("SELECT * FROM HealthString WHERE Severity = ?", severity).Rows.Count == 0)
                Insert("HealthString", new[] { "Severity", "LocalString" }, severity, text);
        }

        /// <summary>A device with a name and an address.</summary>
        public static int Computer(string deviceId, string name, string address)
        {
            int id = Insert("Computer", new[] { "DeviceId", "DisplayName" }, deviceId, name);
            Insert("TCP", new[] { "Computer_Idn", "Address", "HostName" }, id, address, name);
            return id;
        }

        /// <summary>The text of a file another process writes, once it holds what is wanted.</summary>
        public static string WaitForFile(string path, string wanted)
        {
            string text = null;
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    if (File.Exists(path) && (text = File.ReadAllText(path)).Contains(wanted))
                        return text;
                }
                catch (IOException) { }
                Thread.Sleep(100);
            }
            return text;
        }
    }
}

/*
 * Runs caller-supplied SQL and generic inserts and updates through a DatabaseProvider built from
 * the constructor's connection string, opening and disposing a database object per call. Inserts
 * and updates on five tables treated as exportable get extra bookkeeping columns written in a
 * follow-up update. On insert these are the console user, save date, source core and a Guid of
 * core name and row id; on update, only the save date.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

using System.Data.OleDb;
using System.Data.SqlClient;

namespace CyviVia.AlertManager.Data
{
    public class ServletData
    {
        private DatabaseProvider _provider;
        private string _currentLanguage = null;

        public ServletData(string connectionString) 
		{
			_provider = new DatabaseProvider(connectionString);
            using(CyviViaDatabase db = _provider.Database)
            {
                // A current language of ITA, in any letter case, is stored as ENU; other values
                // are stored as reported.
                if (db.CurrentLanguage.ToUpper() == "ITA")
                    _currentLanguage = "ENU";
                else
                    _currentLanguage = db.CurrentLanguage;
            }
		}

        public DataTable GetDataTableP(string sql, object[] p)
        {
            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    // The parameter array is passed to ExecuteDataTableP unchanged, so its order
                    // must match the placeholders in sql.
                    return db.ExecuteDataTableP(sql, p);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public DataTable GetDataTable(string sql)
        {
            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    return db.ExecuteDataTable(sql);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public int ExecuteScalar(string sql)
        {
            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    return db.ExecuteScalar(sql); 
                }
            }
            catch (Exception )
            {
                // Any exception yields -1, which callers cannot tell apart from a query that
                // really returns -1.
                return -1;
            }
        }
        

        private bool IsExportable(string tableName)
        {
            string[] exportableTableNames = new string[]{"alertrulesets",
                                                         "alerthandlerconfigs",
                                                         "alertactionfilters",
                                                         "monitorrules", 
                                                         "monitorlogfilerules"};

            // The match ignores case, so AlertRuleSets or ALERTRULESETS count, and a null
            // tableName matches nothing and returns false.
            for (int i = 0; i < exportableTableNames.Length; i++)
                if (string.Compare(tableName, exportableTableNames[i], true) == 0)
                    return true;

            return false;
        }

        public int ExecuteInsert(string tableName, string[] columns, object[] values)
        {
            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    int id = db.ExecuteInsert(tableName, columns, values);
                    // For exportable tables the new id feeds a second update: with core CORE1 and
                    // id 42, the row gets ConsoleUser_Idn 1, the current date, SourceCore CORE1
                    // and Guid CORE1_42. Other tables just return the id.
                    if (IsExportable(tableName))
                    {
                        db.ExecuteUpdate(tableName,
                                         new string[] { "ConsoleUser_Idn", "LastSavedDate", "SourceCore", "Guid" },
                                         new object[] { 1, db.GetDate(), db.CoreName, string.Format("{0}_{1}", db.CoreName, id) },
                                         id);
                    }
                    return id;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void ExecuteUpdate(string tableName, string[] columns, object[] values, string id)
        {
            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    // id is converted with Convert.ToInt32: "12" becomes 12, null becomes 0, and a
                    // non-numeric string throws FormatException before anything is written.
                    db.ExecuteUpdate(tableName, columns, values, Convert.ToInt32(id));
                    // LastSavedDate is refreshed in a separate statement after the caller's own
                    // columns, so it overrides any LastSavedDate the caller passed.
                    if (IsExportable(tableName))
                    {
                        db.ExecuteUpdate(tableName,
                                         new string[] { "LastSavedDate" },
                                         new object[] { db.GetDate() },
                                         Convert.ToInt32(id));
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}

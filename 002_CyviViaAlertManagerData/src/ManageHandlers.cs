/*
 * Reads and writes alert handler configuration rows for callers that pass plain ids or a Hashtable
 * of field values. Each method opens its own database object in a using block and disposes it
 * before returning, so no connection is held between calls. That object comes either from the
 * DatabaseProvider built in the constructor or from DBProvider.GetDatabaseInstance(). Queries come
 * from SQLPackage templates, filled either by string.Format or by positional parameters to the
 * Execute methods. Each insert into AlertHandlerConfigs is followed by a second update that stamps
 * a Guid built from the core name and the new row id.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;



namespace CyviVia.AlertManager.Data
{
    public class ManageHandlers
    {
        private DatabaseProvider _provider;
        /// <summary>
        /// Set once in the constructor: a current language of ITA, in any letter case, is stored as
        /// ENU, and any other value is stored as reported.
        /// </summary>
        private string _currentLanguage = null;

        public ManageHandlers(string connectionString) 
		{
			_provider = new DatabaseProvider(connectionString);
            using(CyviViaDatabase db = _provider.Database)
            {
                if (db.CurrentLanguage.ToUpper() == "ITA")
                    _currentLanguage = "ENU";
                else
                    _currentLanguage = db.CurrentLanguage;
            }
		}

        public DataTable GetConfigurationList(int handlerId)
        {
            try
            {
       
                // The handler id is substituted as text into the template's {0} placeholder, not
                // sent as a query parameter.
                string sql = string.Format(SQLPackage.GetHandlerConfiguration(), handlerId);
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

        public DataTable GetConfigRowById(int configId)
        {
            try
            {

                string sql = string.Format(SQLPackage.GetHandlerConfigRowById(), configId);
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

        public DataTable GetAlertHandlerList()
        { 
            try{
                string sql = String.Empty;
                using(CyviViaDatabase db = _provider.Database)
                {
                    // string.Format with no arguments still parses the template, so any literal
                    // braces in it must be doubled or a FormatException is thrown.
                    sql = string.Format(SQLPackage.GetAlertHandlers());
                    return db.ExecuteDataTable(sql);
                }
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        public DataTable GetHandlerListToRules()
        {
            try
            {
                string sql = String.Empty;
                using (CyviViaDatabase db = _provider.Database)
                {
                    sql = string.Format(SQLPackage.GetHandlerstoRules());
                    return db.ExecuteDataTable(sql);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string GetConfigurationById(int configId)
        {
            try
            {
                string sql = SQLPackage.GetConfigField();
                // Uses DBProvider.GetDatabaseInstance() instead of _provider, and passes configId
                // to the query as a positional parameter.
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {

                    DataRow row = db.ExecuteRow(sql, configId);
                    return row["Configuration"].ToString();           
                }
            }
            catch (Exception )
            {
                // Any exception becomes string.Empty, whether it comes from the query or from
                // reading the Configuration column of the returned row, so callers cannot tell a
                // failure from an empty configuration.
                return string.Empty;
            }
        }

        public DataTable GetHandlerData(int handlerId)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // handlerId goes to the query as a positional parameter, unlike
                    // GetConfigurationList, which formats it into the SQL text.
                    return db.ExecuteDataTable(SQLPackage.GetDetailsByHandler(), handlerId);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool InsertConfiguration(Hashtable hash)
        {
            // Column names and values pair up by index, so both arrays must keep the same order
            // and length of nine.
            string[] columns = {"AlertHandlers_Idn",
                                 "Configuration",
                                 "DisplayName",
                                 "WeekDays",
                                 "StartTime",
                                 "EndTime",
                                 "ConsoleUser_Idn",
                                 "LastSavedDate",
                                 "SourceCore"};

            // Missing Hashtable keys yield null values, and ConsoleUser_Idn is always 1. Slots 7
            // and 8 hold placeholder strings that are overwritten once the database is open.
            object[] values = { hash["HandlerId"],
                                hash["Configuration"], 
                                hash["DisplayName"],
                                hash["WeekDays"],
                                hash["StartTime"],
                                hash["EndTime"],
                                1,
                                "LastSavedDate",
                                "SourceCore"
                              };

            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    values[7] = db.GetDate();
                    values[8] = db.CoreName;

                    // ExecuteInsert returns the new row id, which is used both as the update key
                    // and in the Guid; for core name CORE1 and id 42 the Guid becomes CORE1_42.
                    int id = db.ExecuteInsert("AlertHandlerConfigs", columns, values);
                    db.ExecuteUpdate("AlertHandlerConfigs",
                                     new string[] { "Guid" },
                                     new object[] { string.Format("{0}_{1}", db.CoreName, id) },
                                     id);
                }
                return true;
            }
            catch (Exception )
            {
                // Returns false on any exception, including one from the Guid update after the row
                // has already been inserted; nothing is rethrown.
                return false;
            }
        }

        public void UpdateConfiguration(Hashtable hash, int configId)
        {
            // Seven columns are paired by index with seven values. Only LastSavedDate is
            // refreshed, while ConsoleUser_Idn, SourceCore and Guid keep their inserted values.
            string[] columns = {"AlertHandlers_Idn",
                                "Configuration",
                                "DisplayName",
                                "WeekDays",
                                "StartTime",
                                "EndTime",
                                "LastSavedDate"};
            object[] values = { hash["HandlerId"],
                                hash["Configuration"], 
                                hash["DisplayName"],
                                hash["WeekDays"],
                                hash["StartTime"],
                                hash["EndTime"],
                                "LastSavedDate"};

            try
            {
                using (CyviViaDatabase db = _provider.Database)
                {
                    values[6] = db.GetDate();
                    // configId selects the row to update; unlike InsertConfiguration, failures
                    // propagate to the caller instead of turning into a return value.
                    db.ExecuteUpdate("AlertHandlerConfigs", columns, values, configId);
                    
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }



        public void DeleteConfiguration(int configurationId)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    db.ExecuteNonQuery(SQLPackage.DeleteHandlerConfiguration(), configurationId);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}

/*
 * Manages log monitoring rules, the log files watched under them, and the settings that map each
 * log to each rule, all through SQLPackage query templates. Only the constructor and
 * getLogMonitorRuleIDs use the DatabaseProvider built from the dictionary's ConnectionString.
 * Every other method opens a database through DBProvider.GetDatabaseInstance() and disposes it
 * within the call. The add methods act as upserts: each first looks up an existing row by its
 * natural key and updates it if found, otherwise it inserts one. New rules also get a Guid of the
 * form core name, underscore, row id, written in a second statement after the insert.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;

namespace CyviVia.AlertManager.Data
{
    public class ManageLogMonitor
    {
        #region class variables
        /// <summary>
        /// _dictionary keeps the settings passed to the constructor; _connectionString is copied
        /// out of its ConnectionString entry.
        /// </summary>
        protected HybridDictionary _dictionary;
        protected string _connectionString;
        #endregion
        #region private variables
        private DatabaseProvider _provider;
        /// <summary>
        /// Stored as the database reports it, without the ITA to ENU substitution done in
        /// ManageHandlers and ServletData.
        /// </summary>
        private string _currentLanguage = null;
        #endregion
        #region constructor/destructor methods
        public ManageLogMonitor(HybridDictionary dictionary)
        {
            _dictionary = dictionary;
            // HybridDictionary returns null for a missing key, so a dictionary without
            // ConnectionString makes ToString throw a NullReferenceException and the object is
            // never constructed.
            _connectionString = dictionary["ConnectionString"].ToString();
            _provider = new DatabaseProvider(_connectionString);
            using (CyviViaDatabase db = _provider.Database)
            {
                _currentLanguage = db.CurrentLanguage;
            }
        }
        #endregion
        #region public methods
        public DataTable getLogMonitorRuleIDs()
        {
            try
            {
                // The rule id list is read through the _provider database, and its template takes
                // no parameters.
                string sqlString = SQLPackage.getLogMonitorRuleIDs();
                using (CyviViaDatabase db = _provider.Database)
                {
                    return db.ExecuteDataTable(sqlString);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getLogMonitorRuleByID(int idn)
        {
            try
            {
                // From here on, each method uses DBProvider.GetDatabaseInstance() and sends its
                // arguments as positional parameters in the order its template expects.
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    return db.ExecuteDataTable(SQLPackage.getLogMonitorRuleByID(), idn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getLogMonitorRuleByName(string rulename)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    return db.ExecuteDataTable(SQLPackage.getLogMonitorRuleByName(), rulename);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getMonitoredLogIDs(int ruleID)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    return db.ExecuteDataTable(SQLPackage.getMonitoredLogIDs(), ruleID);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getMonitoredLogByID(int idn)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    return db.ExecuteDataTable(SQLPackage.getMonitoredLogByID(), idn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getMonitoredLogByPath(string pathname, int ruleID)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Arguments follow the template's placeholder order: path first, then rule id.
                    return db.ExecuteDataTable(SQLPackage.getMonitoredLogByPath(), pathname, ruleID);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getMonitoredLogRulesByLogID(int idn)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    return db.ExecuteDataTable(SQLPackage.getMonitoredLogRulesByLogID(), idn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataTable getMonitoredLogRuleInfoByMapID(int RuleId, int logId)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Rule id comes before log id here, the reverse of the argument order in the
                    // insert branch of addMonitoredLogConfig.
                    return db.ExecuteDataTable(SQLPackage.getMonitoredLogRuleInfoByMapID(), RuleId, logId);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void addMonitoredLog(string pathname, string backuppath, int ruleID, int monitorwholefile)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // The existence check uses the same path and rule id pair as
                    // getMonitoredLogByPath, so that pair acts as the natural key of a monitored
                    // log.
                    DataTable table = db.ExecuteDataTable(SQLPackage.getMonitoredLogByPath(),
                                                          pathname,
                                                          ruleID);
                    // If a row exists, the MonitorLogFile_Idn of the first row keys the update,
                    // and the rule id is not rewritten; otherwise a new row is inserted with the
                    // rule id. For example, two calls with the same path and rule but a new backup
                    // path leave one row holding the newer backup path.
                    if (table.Rows.Count > 0)
                    {
                        db.ExecuteNonQuery(SQLPackage.updateMonitoredLog(),
                                           pathname,
                                           backuppath,
                                           monitorwholefile,
                                           Convert.ToInt32(table.Rows[0]["MonitorLogFile_Idn"]));
                    }
                    else
                    {
                        db.ExecuteNonQuery(SQLPackage.addMonitoredLog(),
                                           pathname,
                                           backuppath,
                                           monitorwholefile,
                                           ruleID);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void addMonitoredLogConfig(int logId, int ruleId, int Run_scan, int Send_alert, int Alert_severity,
            string Alert_instance, int Run_script, string Script_path)
        {
            try
            {
                string checkmlr = SQLPackage.getMonitoredLogRuleInfoByMapID();
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // The mapping between a log and a rule is looked up with rule id first and log
                    // id second, matching the template's parameter order.
                    if (db.ExecuteDataTable(checkmlr, ruleId, logId).Rows.Count > 0)
                    {
                        // The update template takes the six settings first and the log and rule
                        // ids last as its keys, whereas the insert below takes the ids first.
                        // Arguments are positional, so each list must match its own template
                        // exactly.
                        db.ExecuteNonQuery(SQLPackage.updateMonitoredLogConfig(),
                                        Run_scan,
                                        Send_alert,
                                        Alert_severity,
                                        Alert_instance,
                                        Run_script,
                                        Script_path,
                                        logId,
                                        ruleId);

                    }
                    else
                    {
                        db.ExecuteNonQuery(SQLPackage.addMonitoredLogConfig(),
                                        logId,
                                        ruleId,
                                        Run_scan,
                                        Send_alert,
                                        Alert_severity,
                                        Alert_instance,
                                        Run_script,
                                        Script_path);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void addLogMonitorRule(string rulename, string expression)
        {
            try
            {
                string checkmlr = SQLPackage.getLogMonitorRuleByName();

                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    DataTable ruleTable = db.ExecuteDataTable(checkmlr, rulename);
                    // Rules are matched by name. If a matching row exists, the
                    // MonitorLogFileRules_Idn of the first row keys an update of name, expression
                    // and save date, leaving ConsoleUser_Idn, SourceCore and Guid as they were.
                    if (ruleTable.Rows.Count > 0)
                    {
                        int rule_id = Convert.ToInt32(ruleTable.Rows[0]["MonitorLogFileRules_Idn"]);

                        db.ExecuteUpdate("MonitorLogFileRules",
                         new string[] { "RuleName", "RegularExpression", "LastSavedDate" },
                         new object[] { rulename, expression, db.GetDate() },
                         rule_id);
                    }
                    else
                    {
                        // A new rule is stored with ConsoleUser_Idn 1 and the current core name as
                        // SourceCore. The returned id then builds the Guid in a separate
                        // statement, so core CORE1 and id 7 give CORE1_7.
                        int id = db.ExecuteInsert("MonitorLogFileRules",
                                                    new string[] { "RuleName", "RegularExpression", "ConsoleUser_Idn", "LastSavedDate", "SourceCore" },
                                                    new object[] { rulename, expression, 1, db.GetDate(), db.CoreName }
                                                    );
                        db.ExecuteUpdate("MonitorLogFileRules",
                                     new string[] { "Guid" },
                                     new object[] { string.Format("{0}_{1}", db.CoreName, id) },
                                     id);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void updateMonitoredLogConfig(int Run_scan, int Send_alert, int Alert_severity,
            string Alert_instance, int Run_script, string Script_path, int logId, int ruleId)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Uses the same positional order as the update branch of addMonitoredLogConfig
                    // but has no existence check, so no new mapping is created when none exists.
                    db.ExecuteNonQuery(SQLPackage.updateMonitoredLogConfig(),
                                    Run_scan,
                                    Send_alert,
                                    Alert_severity,
                                    Alert_instance,
                                    Run_script,
                                    Script_path,
                                    logId,
                                    ruleId);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void removeMonitoredLog(string pathname, int ruleID)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Removes by path and rule id, the same key that addMonitoredLog matches on;
                    // the overload below removes by row id instead.
                    db.ExecuteNonQuery(SQLPackage.removeMonitoredLogByPath(), pathname, ruleID);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void removeMonitoredLog(int IDn)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Removes a monitored log by its row id alone.
                    db.ExecuteNonQuery(SQLPackage.removeMonitoredLog(), IDn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void removeLogMonitorRule(int IDn)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    db.ExecuteNonQuery(SQLPackage.removeLogMonitorRule(), IDn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void removeLogMonitorRuleByName(string name)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    db.ExecuteNonQuery(SQLPackage.removeLogMonitorRuleByName(), name);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void removeMonitoredLogRule(int logIDn, int ruleIDn)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Log id is passed before rule id here, unlike the lookups that take rule id
                    // first.
                    db.ExecuteNonQuery(SQLPackage.removeMonitoredLogRule(), logIDn, ruleIDn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void removeMonitoredLogRuleByRuleID(int ruleIDn)
        {
            try
            {
                using (IDatabase db = DBProvider.GetDatabaseInstance())
                {
                    // Unlike removeMonitoredLogRule, only the rule id is passed, with no log id to
                    // narrow the match.
                    db.ExecuteNonQuery(SQLPackage.removeMonitoredLogRuleByRuleID(), ruleIDn);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }
}

/*
 * Exposes a COM-visible data layer over the management database for tasks, task configurations,
 * task machines, Script records, healing events, PXE holding-queue status and inventory
 * attributes. Most public methods run one query on the shared DBCache.db connection or call a
 * helper such as Task, TaskMachine or TaskConfiguration. They pass exceptions to ProcessException
 * for the last-error fields and report a bool, an id or a sentinel such as -1. Enumerations follow
 * a FindFirst/FindNext protocol over ThreadTable fields. The nested MachineDataClass writes
 * machine records across Computer, NetworkSoftware, Tcp and BoundAdapter, and time-zone-aware
 * tasks get their next start from their targets' client time zones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;


namespace CyviVia.ManagementSuite.Data {
    using CyviVia.ManagementSuite.Database;

    /// <summary>
    /// ClassInterfaceType.None makes COM generate no class interface, so COM clients reach these
    /// methods only through the ITaskApi interface; the Guid is the class id they bind to.
    /// </summary>
    [ComVisible(true), Guid("15953818-9FB7-4d2d-8CE7-B58F7C99AC58")]
    [ClassInterface( ClassInterfaceType.None )]
    public class TaskApi : ITaskApi {
        /// <summary>Machine statuses (MACSTATUS numbers) by the names the provisioning code uses.</summary>
        public static class TaskMachineStatus
        {
            public const int TaskInProgress = (int)MACSTATUS.WORKING;
            public const int TaskStopped = (int)MACSTATUS.CANCELED;
        }

        /// <summary>
        /// FindObjidViaMachineData leaves out the DeviceId match when the device id equals this
        /// value. Such devices are then matched only by names, MAC, host name and IP.
        /// </summary>
        public const string UNASSIGNED_DEVICE_ID = "Unassigned";
        /// <summary>
        /// _sLastException and _lastError are written by ProcessException and read by
        /// GetLastException, GetLastError and LastError. Most methods leave them untouched on
        /// success; only FindFirstReadyTaskEx resets the error to NO_ERROR.
        /// </summary>
        string _sLastException;
        TASKAPI_ERROR _lastError;

        static DateTimeFormatInfo _englishDateFormat = new CultureInfo("en-US").DateTimeFormat;

        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Each ThreadTable field backs one FindFirst/FindNext pair. FindFirst stores a query
        /// result as the Table of the object Get returns. FindNext reads rows with GetNextRow until
        /// IsEnd is true, and Release is called at the end of the rows and on errors.
        /// </summary>
        ThreadTable _taskConfigurationTable = new ThreadTable();
        ThreadTable _taskMobileConfigurationTable = new ThreadTable();
        ThreadTable _taskTable = new ThreadTable();
        ThreadTable _scriptTaskTable = new ThreadTable();

        /// <summary>
        /// Cursor used by both the task-machine and the sleepable-machine enumerations:
        /// FindFirstTaskMachine and FindFirstSleepableMachine open it, and every FindNext variant
        /// of both reads it through FindNextTaskMachine.
        /// </summary>
        ThreadEnumTaskMachines _taskMachineEnum = new ThreadEnumTaskMachines();
        ThreadTable _taskIds = new ThreadTable();
        ThreadTable _MCRepsTable = new ThreadTable();
        ThreadTable _boundAadapterTab = new ThreadTable();
        ThreadTable _queryTable = new ThreadTable();
        ThreadTable _tgUserTable = new ThreadTable();
        ThreadTable _tgMachineTable = new ThreadTable();
        ThreadTable _rollupTasksTable = new ThreadTable();
        
        /// <summary>
        /// FindObjidViaMachineDataEx creates a machine record only when szInventoryServer equals
        /// one of these two values, compared without regard to case.
        /// </summary>
        public const string CBA_DISCOVERED = "CBA Discovered";
        public const string USER_ADDED = "User Added";

        /// <summary>
        /// 0 means no id has been set, and the UserID getter then falls back to the registry on
        /// every read.
        /// </summary>
        int _userID = 0;

        public TaskApi() {
        }

        [MTAThread]
        public bool DoesTaskHaveFailedMachines(int taskId)
        {
            // Counts the task's machine rows in FAILED or UNREACHABLE status; any such row makes
            // the result true. Database errors are not caught here and reach the caller.
            return DBCache.db.ExecuteScalarP("SELECT COUNT(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ? AND ( MAC_STATUS = ? or MAC_STATUS = ?)", taskId, (int)MACSTATUS.FAILED, (int)MACSTATUS.UNREACHABLE) > 0;
        }
        /// <summary>
        /// Resolves the computer id with the broad match of FindObjidViaMachineData, then writes
        /// the record through a new MachineDataClass. When no match is found objId is -1, which
        /// Update treats as a new Computer row. The result is the computer id, or 0 when a table
        /// write fails.
        /// </summary>
        [MTAThread]
        public int UpdateMachineInDb(MACHINE_DATA macData)
        {
            int objId = 0; // in order to insert or update we use -1 to indicate creation
            this.FindObjidViaMachineData(macData, out objId);
            macData.objid = objId;
            MachineDataClass machineData = new MachineDataClass(macData);
            return machineData.Update(DBCache.db);
        }
        /// <summary>
        /// Runs the two-argument overload against the shared DBCache.db connection.
        /// </summary>
        [MTAThread]
        public int InsertOrUpdateMachineInDb(MACHINE_DATA macData)
        {
            return this.InsertOrUpdateMachineInDb(DBCache.db, macData);
        }
        /// <summary>
        /// Unlike UpdateMachineInDb, the match here needs the display name, plus the MAC on a
        /// BoundAdapter or NetworkSoftware row when a MAC is given. A machine known only by device
        /// id, host name or IP is therefore inserted as a new Computer row.
        /// </summary>
        [MTAThread]
        public int InsertOrUpdateMachineInDb(CyviViaDatabase database, MACHINE_DATA macData) {
            int objId = 0; // in order to insert or update we use -1 to indicate creation
            this.FindObjidViaMACAddressAndName(database, macData.szMACAddress, macData.szDisplayName, out objId);
            macData.objid = objId;
            MachineDataClass machineData = new MachineDataClass(macData);
            return machineData.Update(database);
        }

        /// <summary>
        /// Builds one UNION query of Computer_Idn lookups, one SELECT per non-empty identifier, and
        /// takes the scalar result as the computer id. Example: with only DeviceName and MacAddress
        /// set there are three SELECTs (Computer.DeviceName, BoundAdapter.PhysAddress,
        /// NetworkSoftware.NicAddress) and three parameters. Returns false with objId -1 when every
        /// identifier is empty or the query throws; otherwise true only for an id above 0.
        /// </summary>
        [MTAThread]
        public bool FindObjidViaMachineData(MACHINE_DATA macData, out int objId) {
            objId = -1;
            try {
                // The wrapper's properties turn empty strings into null, and AppendComputerMatch
                // skips null values.
                MachineDataClass machData = new MachineDataClass(macData);

                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                System.Collections.ArrayList paramList = new System.Collections.ArrayList();

                if (machData.DeviceId != UNASSIGNED_DEVICE_ID) {
                    AppendComputerMatch(sql, paramList, "Computer", "DeviceId", machData.DeviceId);
                }
                AppendComputerMatch(sql, paramList, "Computer", "DeviceName", machData.DeviceName);
                AppendComputerMatch(sql, paramList, "Computer", "DisplayName", machData.DisplayName);

                AppendComputerMatch(sql, paramList, "BoundAdapter", "PhysAddress", machData.MacAddress);
                AppendComputerMatch(sql, paramList, "NetworkSoftware", "NicAddress", machData.MacAddress);
                AppendComputerMatch(sql, paramList, "Tcp", "HostName", machData.HostName);
                AppendComputerMatch(sql, paramList, "Tcp", "Address", machData.IpAddress);

                // With no usable identifier there is no statement to run, and objId stays -1.
                if (sql.Length == 0) {
                    return false;
                }

                // The UNION has no ORDER BY, so when different identifiers match different
                // computers only the scalar value that comes back is used.
                objId = Convert.ToInt32(((Database)DBCache.db).ExecuteScalarP(sql.ToString(), paramList.ToArray()));

                return objId > 0;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Adds one parameterized SELECT for a table and column, preceded by UNION when the builder
        /// already holds a query. The value goes into paramList at the same position as its
        /// placeholder. Table and column names are formatted into the text, so callers pass fixed
        /// names. Null or empty values add nothing.
        /// </summary>
        private static void AppendComputerMatch(System.Text.StringBuilder sql, System.Collections.ArrayList paramList, string table, string column, string value) {
            if (value == null || value.Length == 0) {
                return;
            }
            if (sql.Length > 0) {
                sql.Append(" UNION ");
            }
            sql.AppendFormat("SELECT Computer_Idn FROM {0} WHERE {1} = ?", table, column);
            paramList.Add(value);
        }

        /// <summary>
        /// Looks for the MAC in BoundAdapter.PhysAddress or NetworkSoftware.NicAddress. The same
        /// value is added twice because the query holds two placeholders. True only for an id above
        /// 0.
        /// </summary>
        [MTAThread]
        public bool FindObjidViaMACAddress(string macAddress, out int objId) {
            objId = -1;
            try {
                string sBNF = "SELECT Computer_Idn FROM BoundAdapter WHERE PhysAddress = ? UNION SELECT Computer_Idn FROM NetworkSoftware WHERE NicAddress = ?";

                System.Collections.ArrayList paramList = new System.Collections.ArrayList();
                paramList.Add(macAddress);
                paramList.Add(macAddress);

                objId = Convert.ToInt32(((Database)DBCache.db).ExecuteScalarStringParameters(sBNF, 0, paramList));
                return objId > 0;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Uses the shared connection for the database overload.
        /// </summary>
        [MTAThread]
        public bool FindObjidViaMACAddressAndName(string macAddress, string deviceName, out int objId) {
            return FindObjidViaMACAddressAndName(DBCache.db, macAddress, deviceName, out objId);
        }
        
        /// <summary>
        /// Matches on DisplayName alone when macAddress is null; otherwise the computer must also
        /// own that MAC in BoundAdapter or NetworkSoftware. deviceName is added first because its
        /// placeholder comes first in both queries, then the MAC twice for the two subqueries.
        /// </summary>
        [MTAThread]
        public bool FindObjidViaMACAddressAndName(CyviViaDatabase database, string macAddress, string deviceName, out int objId)
        {
            objId = -1;
            try
            {
                System.Collections.ArrayList paramList = new System.Collections.ArrayList();
                paramList.Add(deviceName);
                
                string sBNF;
                if (macAddress == null)
                {
                    sBNF = "SELECT Computer_Idn FROM Computer WHERE DisplayName=?";
                }
                else
                {
                    sBNF = "SELECT Computer_Idn FROM Computer WHERE DisplayName=? and Computer_Idn in (SELECT Computer_Idn FROM BoundAdapter WHERE PhysAddress = ? UNION SELECT Computer_Idn FROM NetworkSoftware WHERE NicAddress = ?)";
                    paramList.Add(macAddress);
                    paramList.Add(macAddress);
                }

                objId = Convert.ToInt32(((Database)database).ExecuteScalarP(sBNF, paramList.ToArray()));
                return objId > 0;
            }
            catch (Exception e)
            {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Runs MachineDataClass.Update on the shared connection. Update catches its own exceptions
        /// and returns 0 when a step fails, so objId shows whether the write produced a computer
        /// id.
        /// </summary>
        bool UpdateViaMachineData(MachineDataClass machData, out int objId) {
            objId = -1;
            try {
                objId = machData.Update(DBCache.db);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }
        /// <summary>
        /// Looks the machine up first. With create set and an inventory server of CBA_DISCOVERED or
        /// USER_ADDED, it then writes the record: it updates the found computer, or inserts one
        /// when objId is -1. In that path the result comes from UpdateViaMachineData; otherwise it
        /// is the lookup result.
        /// </summary>
        [MTAThread]
        public bool FindObjidViaMachineDataEx(MACHINE_DATA macData, out int objId, bool create) {
            objId = -1;
            bool bRet = false;
            try {
                bRet = FindObjidViaMachineData(macData, out objId);
                if (create) {
                    if (String.Compare(macData.szInventoryServer, CBA_DISCOVERED, true) == 0 || String.Compare(macData.szInventoryServer, USER_ADDED, true) == 0) {
                        // create in this case
                        macData.objid = objId;
                        return UpdateViaMachineData(new TaskApi.MachineDataClass(macData), out objId);
                    }
                }
                return bRet;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }
        /// <summary>
        /// Converts a joined LD_TASK_MACHINE/Computer row. A null row, which ExecuteRowP gives when
        /// nothing matches, yields false with an empty MACHINE_DATA.
        /// </summary>
        bool GetTaskMachineDataTurboOnlyFromRow(DataRow row, out MACHINE_DATA macData) {
            macData = new MACHINE_DATA();
            if (row == null) {
                return false;
            }
            try {
                macData = TaskMachine.GetTaskMachineData(row);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }
        /// <summary>
        /// Reads one task-machine row joined only to Computer. Unlike GetTaskMachineData it still
        /// finds machines that have no Tcp or NetworkSoftware rows, and it selects no network
        /// columns.
        /// </summary>
        [MTAThread]
        public bool GetTaskMachineDataTurboOnly(int taskid, int objid, out MACHINE_DATA macData) {
            try {
                string sBNF = "select " +
                    "L.LD_TASK_IDN, " +
                    "L.COMPUTER_IDN, " +
                    "L.MAC_STATUS, " +
                    "L.MAC_RETCODE, " +
                    "L.MAC_WOKE_UP, " +
                    "C.DEVICEID, " +
                    "C.DISPLAYNAME, " +
                    "C.DEVICENAME, " +
                    "C.TYPE, " +
                    "C.LOGINNAME, " +
                    "C.INVENTORYSERVER, " +
                    "L.CUSTOM_MESSAGE " +
                    "from LD_TASK_MACHINE L, Computer C where L.COMPUTER_IDN = C.COMPUTER_IDN and L.LD_TASK_IDN = ? and L.COMPUTER_IDN = ?";

                DataRow row;
                row = DBCache.db.ExecuteRowP(sBNF, taskid, objid);

                return GetTaskMachineDataTurboOnlyFromRow(row, out macData);
            }
            catch (Exception e) {
                macData = new MACHINE_DATA();
                ProcessException(e);
                return false;
            }
        }
        /// <summary>
        /// Wraps Schedule.FindSnapinWithExeId. Any exception is logged through ProcessException and
        /// gives false; true only means the call did not throw.
        /// </summary>
        internal bool InnerFindSnapinWithExeId(CyviViaDatabase myDb, int exeId, out SNAPIN_DATA snapinData) {
            snapinData = new SNAPIN_DATA();
            try {
                Schedule.FindSnapinWithExeId(myDb, exeId, out snapinData);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }
        [MTAThread]
        public bool FindSnapinWithExeId(int exeId, out SNAPIN_DATA snapinData) {
            return InnerFindSnapinWithExeId(DBCache.db, exeId, out snapinData);
        }
        /// <summary>
        /// A snapin counts as found only when its exeid is above 0; otherwise snapinData stays
        /// empty and the result is false.
        /// </summary>
        [MTAThread]
        public bool FindSnapin(string snapinName, out SNAPIN_DATA snapinData) {
            bool bRet = false;
            snapinData = new SNAPIN_DATA();
            try {
                // Holds the monitor on this instance around the lookup, so concurrent FindSnapin
                // calls on one object run one at a time. The finally block releases it on every
                // path, including exceptions.
                Monitor.Enter(this); 

                SNAPIN_DATA foundSnapinData = Schedule.FindSnapin(DBCache.db, snapinName);
                if (foundSnapinData.exeid > 0) {
                    snapinData = foundSnapinData;
                    bRet = true;
                }
                return bRet;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
            finally {
                Monitor.Exit(this);
            }
        }

        [MTAThread]
        public bool RegisterTaskSnapin(string szSnapinName, string szExeUNC, string szClsID) {
            return true;
        }

        /// <summary>
        /// Table and column names cannot be bound as parameters, so they are formatted into the SQL
        /// only after both match a pattern of letters, digits, underscore, dot and square brackets.
        /// Null or non-matching names give 0. Example: "dbo.[LD_TASK]" passes and "LD_TASK;x" does
        /// not.
        /// </summary>
        [MTAThread]
        public int GetColumnMax(string szTable, string szColumn) {
            if (szTable == null || szColumn == null ||
                !Regex.IsMatch(szTable, @"^[A-Za-z0-9_.\[\]]+$") || !Regex.IsMatch(szColumn, @"^[A-Za-z0-9_.\[\]]+$")) {
                return 0;
            }
            return DBCache.db.ExecuteScalar(String.Format("select max ({0}) from {1}", szColumn, szTable));
        }

        [MTAThread]
        public bool UnregisterTaskSnapin(string szSnapinName) {
            return true;
        }

        /// <summary>
        /// Returns the id from TaskConfiguration.AddTaskConfiguration, or -1 when that call throws.
        /// </summary>
        [MTAThread]
        public int AddTaskConfiguration(TASK_CFG_DATA cfgData) {
            int retVal = -1;
            try {
                retVal = TaskConfiguration.AddTaskConfiguration(DBCache.db, cfgData);
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return retVal;
        }

        [MTAThread]
        public bool ModifyTaskConfiguration(TASK_CFG_DATA cfgData) {
            try {
                TaskConfiguration.ModifyTaskConfiguration(DBCache.db, cfgData);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Inserts one healing event row and returns ExecuteInsertP's result, or -1 on an
        /// exception. eventTime goes through Database.TimeTToDateTime, and DoesEventExist converts
        /// its time the same way, so the two compare equal.
        /// </summary>
        [MTAThread]
        public int AddEvent(int objId, int pkgId, EVENT_HEAL eventData) {
            try {
                int systemError = Convert.ToInt32(eventData.systemError);
                int retVal = DBCache.db.ExecuteInsertP("eswd_heal_events",
                    new string[] { "OBJECT_IDN",            "ESWD_PACKAGE_ID",  "EVENT_CODE",   "EVENT_TIME",
                    "COMMAND_LINE", "SYSTEM_ERROR"},
                    new object[] { objId,                       pkgId,              Convert.ToInt32(eventData.eventCode), Database.TimeTToDateTime(eventData.eventTime),
                    eventData.szCommandLine,            systemError}
                    );

                return retVal;
            }
            catch (Exception e) {
                ProcessException(e);
                return -1;
            }
        }

        /// <summary>
        /// An event exists only when object, package, code and converted time all match exactly.
        /// Any error is logged and reads as not existing.
        /// </summary>
        [MTAThread]
        public bool DoesEventExist(int objectIdn, int pkgId, int eventCode, int eventTime) {
            bool bRet = false;
            try {
                DataRow fRow = DBCache.db.ExecuteRowP("SELECT * FROM eswd_heal_events WHERE object_idn = ? and eswd_package_id = ? and event_code = ? and event_time = ?",
                    objectIdn,
                    pkgId,
                    eventCode,
                    Database.TimeTToDateTime(eventTime)
                );

                if (fRow != null) {
                    bRet = true;
                }
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return bRet;
        }

        /// <summary>
        /// Deletes events strictly before midnight at the start of the given date. An impossible
        /// date, such as month 2 and day 30, makes the DateTime constructor throw, which is logged
        /// and gives false.
        /// </summary>
        [MTAThread]
        public bool PurgeEvents(int month, int day, int year) {
            try {
                DateTime date = new DateTime(year, month, day);

                string sBNF = "delete from eswd_heal_events where EVENT_TIME < ?";

                // The DateTime itself is bound as the parameter, so the comparison is made
                // against a date value.
                DBCache.db.ExecuteNonQueryP(sBNF, date);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the new package id, or -1 on failure. The exception is not passed to
        /// ProcessException here, so LastError is not changed.
        /// </summary>
        [MTAThread]
        public int AddPackage(string szPkgName, string szPkgSource) {
            try {
                int pkgId = DBCache.db.ExecuteInsertP("ESWD_PACKAGES", new string[] { "NAME", "SOURCE" }, new object[] { szPkgName, szPkgSource });
                return pkgId;
            }
            catch {
                return -1;
            }
        }

        /// <summary>
        /// Returns the id of the package matching both name and source, or 0 when the query throws.
        /// </summary>
        [MTAThread]
        public int FindPackage(string szPkgName, string szPkgSource) {
            try {
                string sBNF = "select ESWD_PACKAGES_IDN from ESWD_PACKAGES where NAME = ? and SOURCE = ?";

                int pkgId = DBCache.db.ExecuteScalarP(sBNF, szPkgName, szPkgSource);
                return pkgId;
            }
            catch (Exception e) {
                ProcessException(e);
                return 0;
            }
        }

        /// <summary>
        /// Reads the core name held by the shared Database object. szCoreServer stays empty when
        /// that throws.
        /// </summary>
        [MTAThread]
        public bool GetCoreServerName(out string szCoreServer) {
            szCoreServer = "";
            try {
                szCoreServer = ((Database)DBCache.db).CoreName;
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool IsTaskReportAvailable(int taskId) {
            return false;
        }

        /// <summary>
        /// Walks all Script ids in the order the query returns them. It returns the entry after
        /// Script_Idn, or the first entry when Script_Idn is -1. Example: rows 4, 7, 9 give entry 4
        /// for -1 and entry 9 for 7, and Script_Idn -1 for 9 or for an id not in the table. The
        /// query has no ORDER BY.
        /// </summary>
        [MTAThread]
        public TCScript GetNextScriptTableEntry(int Script_Idn) {
            TCScript tcs = new TCScript();
            tcs.Script_Idn = -1;

            try {
                string sQuery = string.Format("SELECT Script_Idn FROM Script");
                DataTable dt = ((Database)DBCache.db).ExecuteDataTable(sQuery);
                bool bReturnNext = false;

                // -1 on an empty table leaves bReturnNext false, so the loop does nothing and
                // Script_Idn -1 comes back.
                if ((Script_Idn == -1) && (dt.Rows.Count > 0))
                    bReturnNext = true;

                for (int i = 0; i < dt.Rows.Count; i++) {
                    DataRow dr = dt.Rows[i];

                    if (bReturnNext) {
                        // The entry is read by GetScriptTableEntry, so a failed read there also
                        // yields Script_Idn -1.
                        return GetScriptTableEntry(Convert.ToInt32(dr["Script_Idn"]));
                    }

                    if (Convert.ToInt32(dr["Script_Idn"]) == Script_Idn)
                        bReturnNext = true;
                }

                tcs.Script_Idn = -1;
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());

                tcs.Script_Idn = -1;
            }

            return tcs;
        }

        /// <summary>
        /// Script file names are stored without extension, so the name is stripped before the
        /// lookup. No matching row makes the indexer fail on a null row; the error is traced and -1
        /// returned.
        /// </summary>
        [MTAThread]
        public int GetScriptID(string scriptName) {
            int retVal = -1;
            try {
                string sCommand = "SELECT Script_Idn FROM Script WHERE filename= ?";
                DataRow dataRow = ((Database)DBCache.db).ExecuteRowP(sCommand, Path.GetFileNameWithoutExtension(scriptName));
                retVal = Convert.ToInt32(dataRow["Script_Idn"]);
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Adds .ini when missing and then strips the last extension. So "setup" and "setup.ini"
        /// both look up "setup", while "setup.txt" becomes "setup.txt.ini" and looks up
        /// "setup.txt". Returns null when no row matches, and a null name throws from ToLower.
        /// </summary>
        [MTAThread]
        public System.Data.DataRow GetScriptDataRow(string scriptName) {
            if (!scriptName.ToLower().EndsWith(".ini")) {
                scriptName += ".ini";
            }
            DataRow dataRow;

            string scriptNameStripped = Path.GetFileNameWithoutExtension(scriptName);
            string sqlCommand = "SELECT * FROM Script WHERE FileName= ?";
            dataRow = ((Database)DBCache.db).ExecuteRowP(sqlCommand, scriptNameStripped);

            return dataRow;
        }

        /// <summary>
        /// Fills a TCScript from the Script row. A negative id, a missing row or an unconvertible
        /// column all end in the catch with Script_Idn -1, which is how callers detect failure.
        /// Description keeps its default when the column is NULL.
        /// </summary>
        [MTAThread]
        public TCScript GetScriptTableEntry(int Script_Idn) {
            TCScript tcs = new TCScript();

            try {
                if (Script_Idn < 0)
                    throw new Exception("Script does not exist.");

                string sCommand = "SELECT * FROM Script WHERE Script_Idn= ?";
                DataRow dataRow = ((Database)DBCache.db).ExecuteRowP(sCommand, Script_Idn);

                tcs.Script_Idn = Script_Idn;
                tcs.ConsoleUser_Idn = Convert.ToInt32(dataRow["ConsoleUser_Idn"]);

                if (DBNull.Value != dataRow["Description"])
                    tcs.Description = Convert.ToString(dataRow["Description"]);

                tcs.FileName = Convert.ToString(dataRow["FileName"]);
                tcs.Private = Convert.ToInt32(dataRow["Private"]);
                tcs.ScriptType = Convert.ToInt32(dataRow["ScriptType"]);
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());

                tcs.Script_Idn = -1;
            }

            return tcs;
        }

        /// <summary>
        /// Returns the new Script_Idn, -2 when CheckScriptAccess denies access, or -3 when anything
        /// throws. A script with no row yet gets -1 from CheckScriptAccess, which is not -2, so any
        /// user can add a new script.
        /// </summary>
        [MTAThread]
        public int AddScriptTableEntry(TCScript script, bool bAdministrator) {
            int retVal = -3;

            try {
                if (this.CheckScriptAccess(script.FileName, script.ConsoleUser_Idn, bAdministrator) == -2) {
                    return -2;
                }

                int scriptIdn = ((Database)DBCache.db).ExecuteInsertP("Script",
                    new string[] { "ScriptType", "FileName", "Description", "CONSOLEUSER_IDN", "Private" },
                    new object[] { script.ScriptType, Path.GetFileNameWithoutExtension(script.FileName), script.Description, script.ConsoleUser_Idn, script.Private });

                script.Script_Idn = scriptIdn;
                return script.Script_Idn;
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// A negative Script_Idn is first resolved by file name, and -1 comes back when no row has
        /// that name. Then access is checked and all five columns are rewritten. The result is the
        /// script id, -2 on denied access or -3 on an exception.
        /// </summary>
        [MTAThread]
        public int UpdateScriptTableEntry(TCScript script, bool bAdministrator) {
            int retVal = 0;

            try {
                if (script.Script_Idn < 0) {
                    script.Script_Idn = retVal = this.GetScriptID(script.FileName);
                    if (retVal < 0) {
                        return -1;
                    }
                }

                if (this.CheckScriptAccess(script.FileName, script.ConsoleUser_Idn, bAdministrator) == -2) {
                    return -2;
                }

                ((Database)DBCache.db).ExecuteUpdateP("Script",
                    new string[] { "ScriptType", "FileName", "Description", "CONSOLEUSER_IDN", "Private" },
                    new object[] { script.ScriptType, Path.GetFileNameWithoutExtension(script.FileName), script.Description, script.ConsoleUser_Idn, script.Private },
                    script.Script_Idn,
                    "Script_Idn");

                retVal = script.Script_Idn;
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());
                return -3;
            }

            return retVal;
        }

        /// <summary>
        /// Follows the same id resolution and access rules as UpdateScriptTableEntry, but success
        /// returns 0 instead of the id.
        /// </summary>
        [MTAThread]
        public int DeleteScriptTableEntry(TCScript script, bool bAdministrator) {
            int retVal = 0;

            try {
                if (script.Script_Idn < 0) {
                    script.Script_Idn = retVal = this.GetScriptID(script.FileName);
                    if (retVal < 0) {
                        return -1;
                    }
                }

                if (this.CheckScriptAccess(script.FileName, script.ConsoleUser_Idn, bAdministrator) == -2) {
                    return -2;
                }

                ((Database)DBCache.db).ExecuteDelete("Script", script.Script_Idn);

                retVal = 0;
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());
                return -3;
            }

            return retVal;
        }

        /// <summary>
        /// Returns 0 when access is allowed, -1 when no Script row exists, -2 when denied and -3 on
        /// an error. Administrators pass without a database read, and so do a public script
        /// (Private 0) and the owner's own script. Anyone else passes only when the script belongs
        /// to one of their custom groups.
        /// </summary>
        [MTAThread]
        public int CheckScriptAccess(string scriptName, int consoleUserIdn, bool bAdministrator) {
            if (bAdministrator) {
                return 0;
            }

            try {
                DataRow row = GetScriptDataRow(scriptName);
                if (row == null) {
                    return -1;
                }

                if (System.Convert.ToInt32(row["Private"]) == 0) {
                    return 0;
                }

                if (System.Convert.ToInt32(row["CONSOLEUSER_IDN"]) != consoleUserIdn) {
                    // Counts the custom groups owned by consoleUserIdn that list this script as a
                    // member; any count above 0 grants access.
                    string sql = "SELECT COUNT(S.FILENAME) " +
                                "FROM CUSTOMGROUPSCRIPT CGS, CUSTOMGROUP CG, SCRIPT S " +
                                "WHERE CGS.CUSTOMGROUP_IDN = CG.CUSTOMGROUP_IDN " +
                                "AND CG.CONSOLEUSER_IDN = ? " +
                                "AND CGS.MEMBER_IDN = S.SCRIPT_IDN " +
                                "AND S.FILENAME = ?";

                    int count = ((Database)DBCache.db).ExecuteScalarP(sql, consoleUserIdn, Path.GetFileNameWithoutExtension(scriptName));
                    if (count > 0)
                        return 0;

                    return -2;
                }
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());
                return -3;
            }

            return 0;
        }

        /// <summary>
        /// Resolves the id to its trimmed FILENAME and applies the name-based rules. An unknown id
        /// makes the row access throw, which gives -3, not -1.
        /// </summary>
        [MTAThread]
        public int CheckScriptAccess(int Script_Idn, int consoleUserIdn, bool bAdministrator) {
            try {
                DataRow row = DBCache.db.ExecuteRowP("SELECT FILENAME FROM SCRIPT WHERE SCRIPT_IDN = ?",
                    Script_Idn);

                return this.CheckScriptAccess(System.Convert.ToString(row["FILENAME"]).Trim(), consoleUserIdn, bAdministrator);
            }
            catch (Exception e) {
                Trace.WriteLine(e.ToString());
                return -3;
            }
        }

        /// <summary>
        /// Shared error sink. It writes the full exception to the rolling log, keeps only the
        /// message for GetLastException, and sets the last error to TASKAPI_EXCEPTION, replacing
        /// any earlier value.
        /// </summary>
        protected void ProcessException(Exception exp) {
            RollingLog.Log("Exception: {0}\n", exp.ToString());
            _sLastException = exp.Message;
            _lastError = TASKAPI_ERROR.TASKAPI_EXCEPTION;
        }

        public TASKAPI_ERROR LastError {
            get { return _lastError; }
        }

        /// <summary>
        /// cfgData is assigned after the try, so the out parameter is set whether or not
        /// FindTaskConfiguration throws.
        /// </summary>
        internal bool InnerFindTaskConfiguration(CyviViaDatabase myDb, int cfgId, out TASK_CFG_DATA cfgData) {
            bool bRet = false;
            TASK_CFG_DATA configData = new TASK_CFG_DATA();
            try {
                bRet = TaskConfiguration.FindTaskConfiguration(myDb, cfgId, out configData);
            }
            catch (Exception e) {
                this.ProcessException(e);
                bRet = false;
            }
            cfgData = configData;
            return bRet;
        }

        [MTAThread]
        public bool FindTaskConfiguration(int cfgId, out TASK_CFG_DATA cfgData) {
            return InnerFindTaskConfiguration(DBCache.db, cfgId, out cfgData);
        }

        [MTAThread]
        public int FindTaskConfigurationByName(string name, string scheduleExeName) {
            try {
                return TaskConfiguration.FindTaskConfigurationByName(DBCache.db, name, scheduleExeName);
            }
            catch (Exception e) {
                ProcessException(e);
                return 0; // 0 means not found for this SDK
            }
        }

        /// <summary>
        /// Loads every configuration whose schedule exe has EXE_NAME equal to snapinName into
        /// _taskConfigurationTable, and returns the first through FindNextTaskConfiguration;
        /// callers keep calling FindNextTaskConfiguration until it returns false. WITH(NOLOCK) is a
        /// SQL Server table hint that reads without taking shared locks.
        /// </summary>
        [MTAThread]
        public bool FindFirstTaskConfiguration(string snapinName, out TASK_CFG_DATA cfgData) {
            Trace.WriteLine("Find First Task");
            try {
                _taskConfigurationTable.Get().Table = DBCache.db.ExecuteDataTableP("SELECT c.* FROM LD_TASK_CONFIG c WITH(NOLOCK),LD_SCHEDULE_EXE e WITH(NOLOCK) " +
                    "WHERE c.LD_SCHEDULE_EXE_IDN = e.LD_SCHEDULE_EXE_IDN AND e.EXE_NAME = ?", snapinName);

                return FindNextTaskConfiguration(out cfgData);
            }
            catch (Exception e) {
                _taskConfigurationTable.Release();
                cfgData = new TASK_CFG_DATA();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindNextTaskConfiguration(out TASK_CFG_DATA cfgData) {
            Trace.WriteLine("Find Next Task");
            cfgData = new TASK_CFG_DATA();
            try {
                if (_taskConfigurationTable.Get().IsEnd) {
                    _taskConfigurationTable.Release();
                    return false;
                }


                // On Oracle each configuration is read again by its id from LD_TASK_CONFIG, and
                // that fresh row is used. A row deleted since the first query ends the enumeration
                // with false.
                if (DBCache.db.IsOracle) {
                    DataRow parentRow = _taskConfigurationTable.Get().GetNextRow();
                    string sql = "Select * From LD_TASK_CONFIG Where LD_TASK_CONFIG_IDN = ?";

                    DataRow row = DBCache.db.ExecuteRowP(sql, parentRow["LD_TASK_CONFIG_IDN"]);

                    if (row != null)
                        return TaskConfiguration.FillTaskConfigDataFromRow(row, ref cfgData);
                    else {
                        _taskConfigurationTable.Release();
                        return false;
                    }
                }
                else {
                    // On other databases the row from the joined c.* query is used directly.
                    return TaskConfiguration.FillTaskConfigDataFromRow(_taskConfigurationTable.Get().GetNextRow(), ref cfgData);
                    
                }
            }
            catch (Exception e) {
                // Errors here only go to the log, not to ProcessException, so LastError keeps its
                // earlier value.
                _taskConfigurationTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        [MTAThread]
        public bool DeleteTaskConfiguration(int cfgId) {
            try {
                TaskConfiguration.Delete(DBCache.db, cfgId);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Loads every task of the given schedule exe in which this computer has exactly the given
        /// status and return code. It then returns the first one with its task id;
        /// FindNextTaskForHandHeldMachine hands out the rest from _taskMobileConfigurationTable.
        /// </summary>
        [MTAThread]
        public bool FindFirstTaskForHandHeldMachine(int handHeldExeId, int objectId, int machineStatus, int machineRetCode, out int TaskId, out TASK_CFG_DATA cfgData) {
            cfgData = new TASK_CFG_DATA();
            try {
                string sql =
                    "select M.LD_TASK_IDN, C.LD_TASK_CONFIG_IDN, C.LD_SCHEDULE_EXE_IDN, C.CFG_NAME, C.CFG_PARAMS " +
                    "from LD_TASK_MACHINE M, LD_TASK_CONFIG C, LD_TASK T where T.LD_TASK_IDN = M.LD_TASK_IDN and T.LD_TASK_CONFIG_IDN = C.LD_TASK_CONFIG_IDN " +
                    "and C.LD_SCHEDULE_EXE_IDN = ? and M.COMPUTER_IDN = ? and M.MAC_STATUS = ? and M.MAC_RETCODE = ?";

                _taskMobileConfigurationTable.Get().Table = DBCache.db.ExecuteDataTableP(sql, handHeldExeId, objectId, machineStatus, machineRetCode);

                return FindNextTaskForHandHeldMachine(out TaskId, out cfgData);
            }
            catch (Exception e) {
                _taskMobileConfigurationTable.Release();
                TaskId = 0;
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindNextTaskForHandHeldMachine(out int taskId, out TASK_CFG_DATA cfgData) {
            cfgData = new TASK_CFG_DATA();
            try {
                if (_taskMobileConfigurationTable.Get().IsEnd) {
                    taskId = 0;
                    _taskMobileConfigurationTable.Release();
                    return false;
                }

                // The row carries LD_TASK_IDN next to the configuration columns, so one row fills
                // both taskId and cfgData.
                DataRow row = _taskMobileConfigurationTable.Get().GetNextRow();
                taskId = Convert.ToInt32(row["LD_TASK_IDN"]);
                return TaskConfiguration.FillTaskConfigDataFromRow(row, ref cfgData);
            }
            catch (Exception e) {
                taskId = 0;
                _taskMobileConfigurationTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Any exception from Task.Find gives false with an empty TASK_DATA.
        /// </summary>
        internal bool InnerFindTask(CyviViaDatabase myDb, int taskid, out TASK_DATA taskData) {
            try {
                taskData = Task.Find(myDb, taskid);
                return true;
            }
            catch (Exception e) {
                taskData = new TASK_DATA();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindTask(int taskid, out TASK_DATA taskData) {
            return InnerFindTask(DBCache.db, taskid, out taskData);
        }

        /// <summary>
        /// Returns the configuration's task ids in ascending order. The int id is formatted into
        /// the SQL text. On an exception tasks is null rather than an empty array.
        /// </summary>
        [MTAThread]
        public void FindTaskIdsByTaskConfigId(int taskConfigId, out int[] tasks)
        {
            string cmd = string.Format("select ld_task_idn from ld_task where ld_task_config_idn = {0} order by ld_task_idn", taskConfigId);
            try
            {
                tasks = DBCache.db.ExecuteDataTable(cmd).AsEnumerable().Select(row => row.GetInt("ld_task_idn")).ToArray();
            }
            catch(Exception e)
            {
                RollingLog.Log("FindTaskIdsByTaskConfigId: Got an exception trying to find tasks for config id [{0}], exception was [{1}]",
                                taskConfigId, e.Message);
                tasks = null;
            }
        }

        /// <summary>
        /// A task counts as an SDK task when it has an LD_ASYNC_REPLY row. The columns are read by
        /// position, 0 for INSTANCEID and 1 for ORIGINATOR, following the SELECT list.
        /// </summary>
        [MTAThread]
        public bool IsSDKTask(int taskId, out string instance, out string tdname) {
            instance = "";
            tdname = "";
            try {
                string cmd = "SELECT INSTANCEID, ORIGINATOR FROM LD_ASYNC_REPLY WHERE LD_TASK_IDN = ?";

                DataRow dr = DBCache.db.ExecuteRowP(cmd, taskId);
                if (dr == null)
                    return false;

                instance = Convert.ToString(dr[0]);
                tdname = Convert.ToString(dr[1]);

                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool IsTaskCanceled(int taskId) {
            try {
                return Task.IsTaskCanceled(DBCache.db, taskId);
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Overwrites the caller's console user with UserID and the status with HOLD before the
        /// add, whatever taskData held. Returns the new task id, or -1.
        /// </summary>
        [MTAThread]
        public int AddTask(TASK_DATA taskData) {
            try {
                taskData.consoleuserid = UserID;
                taskData.taskStatus = STATUS.HOLD;
                return Task.Add(DBCache.db, taskData);
            }
            catch (Exception e) {
                ProcessException(e);
                return -1;
            }
        }

        /// <summary>
        /// After logging, a connection that can no longer reach the database replaces the generic
        /// TASKAPI_EXCEPTION with CAN_NOT_ACCESS_DATABASE, so callers can tell the two cases apart.
        /// </summary>
        internal bool InnerModifyTask(CyviViaDatabase myDb, TASK_DATA taskData) {
            try {
                Task.Modify(myDb, taskData);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                if (!DBCache.db.CanAccess)
                    _lastError = TASKAPI_ERROR.CAN_NOT_ACCESS_DATABASE;
                return false;
            }
        }

        [MTAThread]
        public bool ModifyTask(TASK_DATA taskData) {
            return InnerModifyTask(DBCache.db, taskData);
        }

        [MTAThread]
        public bool DeleteTask(int taskid) {
            try {
                Task.Delete(DBCache.db, taskid);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool CancelTask(int taskid) {
            // Cancel Task
            try {
                Task.Cancel(DBCache.db, taskid);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Loads the tasks Task.GetTasksTable returns for the current console user into _taskTable
        /// and returns the first; FindNextTask continues. UserID is read again for the query, and
        /// the getter goes back to the registry whenever no id was set.
        /// </summary>
        [MTAThread]
        public bool FindFirstTask(out TASK_DATA taskData) {
            taskData = new TASK_DATA();
            int userIdn = UserID;
            Trace.WriteLine(String.Format("TaskApi: FindFirstTask - userIdn = {0}", userIdn));

            try {
                _taskTable.Get().Table = Task.GetTasksTable(DBCache.db, UserID);
                return FindNextTask(out taskData);
            }
            catch (Exception e) {
                _taskTable.Release();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindNextTask(out TASK_DATA taskData) {
            taskData = new TASK_DATA();
            try {
                if (_taskTable.Get().IsEnd) {
                    _taskTable.Release();
                    return false;
                }

                taskData = Task.GetTaskDataFromRow(_taskTable.Get().GetNextRow());
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                _taskTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uses the same cursor pattern as FindFirstTask, over the rows of Task.GetScriptTasks and
        /// with its own _scriptTaskTable.
        /// </summary>
        [MTAThread]
        public bool FindFirstScriptTask(out TASK_DATA taskData) {
            taskData = new TASK_DATA();
            try {
                _scriptTaskTable.Get().Table = Task.GetScriptTasks(DBCache.db);

                return FindNextScriptTask(out taskData);
            }
            catch (Exception e) {
                _scriptTaskTable.Release();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindNextScriptTask(out TASK_DATA taskData) {
            taskData = new TASK_DATA();
            try {
                if (_scriptTaskTable.Get().IsEnd) {
                    _scriptTaskTable.Release();
                    return false;
                }

                taskData = Task.GetTaskDataFromRow(_scriptTaskTable.Get().GetNextRow());
                return true;
            }
            catch (Exception e) {
                _scriptTaskTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        [MTAThread]
        public bool AddMachineToTaskWithObjid(int taskid, int objid) {
            bool bRet = true;
            try {
                TaskMachine.AddComputerToTask(DBCache.db, taskid, objid);
            }
            catch (Exception e) {
                ProcessException(e);
                bRet = false;
            }
            return bRet;
        }

        [MTAThread]
        public bool RemoveMachineFromTaskWithObjid(int taskid, int objid) {
            try {
                TaskMachine.DeleteTaskMachine(DBCache.db, taskid, objid);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool AddLdapObject(int taskId, int apmPolicyUserId) {
            try {
                TaskMachine.AddLdapObject(DBCache.db, taskId, apmPolicyUserId);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool RemoveLdapObject(int taskId, int apmPolicyUserId) {
            try {
                TaskMachine.RemoveLdapObject(DBCache.db, taskId, apmPolicyUserId);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// The TurboOnly and Turbo variants here and below pass straight to the plain task-machine
        /// enumeration and use its cursor.
        /// </summary>
        [MTAThread]
        public bool FindFirstTaskMachineTurboOnly(int taskId, out MACHINE_DATA macData) {
            return FindFirstTaskMachine(taskId, out macData);
        }

        [MTAThread]
        public bool FindNextTaskMachineTurboOnly(out MACHINE_DATA macData) {
            return FindNextTaskMachine(out macData);
        }

        /// <summary>
        /// Opens the enumerator for the task and returns its first machine. A null enumerator gives
        /// false without a release; a failed open releases it.
        /// </summary>
        [MTAThread]
        public bool FindFirstTaskMachine(int taskId, out MACHINE_DATA macData) {
            macData = new MACHINE_DATA();
            ThreadEnumTaskMachines.TaskMachineEnum taskMachine = _taskMachineEnum.Get();

            if (taskMachine == null) {
                return false;
            }

            if (taskMachine.OpenTaskMachineEnumeration(taskId)) {
                return FindNextTaskMachine(out macData);
            }
            else {
                _taskMachineEnum.Release();
                return false;
            }
        }

        /// <summary>
        /// Once GetNext has no more machines this releases the enumerator and returns false.
        /// Callers loop until false, as SetTaskAllMachinesStatus does.
        /// </summary>
        [MTAThread]
        public bool FindNextTaskMachine(out MACHINE_DATA macData) {
            macData = new MACHINE_DATA();
            ThreadEnumTaskMachines.TaskMachineEnum taskMachine = _taskMachineEnum.Get();
            if (taskMachine == null) {
                return false;
            }

            if (taskMachine.GetNext(out macData)) {
                return true;
            }
            else {
                _taskMachineEnum.Release();
                return false;
            }
        }
        /// <summary>
        /// Static counterpart of GetTaskMachineDataTurboOnlyFromRow. With no instance to record the
        /// error, it writes exceptions to the log directly.
        /// </summary>
        internal static bool GetTaskMachineDataFromRow(DataRow row, out MACHINE_DATA macData) {
            macData = new MACHINE_DATA();
            if (row == null) {
                return false;
            }
            try {
                macData = TaskMachine.GetTaskMachineData(row);
            }
            catch (Exception e) {
                RollingLog.Log("Exception: {0}\n", e.ToString());
                return false;
            }

            return true;
        }
        [MTAThread]
        public bool FindFirstTaskMachineTurbo(int taskid, out MACHINE_DATA macData) {
            return FindFirstTaskMachine(taskid, out macData);
        }
        /// <summary>
        /// Enumerates task-machine rows flagged TRUE_NEED_SLEEP whose computer has no task-machine
        /// row in WORKING, ACTIVE, ASYNC_EXECUTION or TIMEZONE_WAITING status. The rows are joined
        /// to Computer, Tcp and NetworkSoftware for the network fields. The enum values are
        /// formatted into the SQL as numbers. A computer flagged in several tasks comes back once
        /// per flagged row.
        /// </summary>
        [MTAThread]
        public bool FindFirstSleepableMachine(out MACHINE_DATA macData) {
            try {
                string query = String.Format(
                    "select " +
                    "L.LD_TASK_IDN, " +
                    "L.COMPUTER_IDN, " +
                    "L.MAC_STATUS, " +
                    "L.MAC_RETCODE, " +
                    "L.MAC_WOKE_UP, " +
                    "C.DEVICEID, " +
                    "C.DISPLAYNAME, " +
                    "C.DEVICENAME, " +
                    "C.TYPE, " +
                    "C.LOGINNAME, " +
                    "C.NETWAREADDR, " +
                    "C.INVENTORYSERVER, " +
                    "N.NICADDRESS, " +
                    "T.ADDRESS, " +
                    "T.SUBNETMASK, " +
                    "T.HOSTNAME, " +
                    "L.CUSTOM_MESSAGE " +
                    "from LD_TASK_MACHINE L, Computer C, TCP T, NETWORKSOFTWARE N " +
                    "where L.COMPUTER_IDN = C.COMPUTER_IDN and C.COMPUTER_IDN = T.COMPUTER_IDN AND " +
                    "T.COMPUTER_IDN = N.COMPUTER_IDN AND T.NetworkSoftware_Idn = N.NetworkSoftware_Idn AND " +
                    "L.MAC_WOKE_UP = {0} AND L.COMPUTER_IDN NOT IN " +
                    "(SELECT COMPUTER_IDN FROM LD_TASK_MACHINE WHERE MAC_STATUS IN ({1}, {2}, {3}, {4}))",
                    Convert.ToInt32(WOKEUP.TRUE_NEED_SLEEP), Convert.ToInt32(MACSTATUS.WORKING),
                    Convert.ToInt32(MACSTATUS.ACTIVE), Convert.ToInt32(MACSTATUS.ASYNC_EXECUTION), Convert.ToInt32(MACSTATUS.TIMEZONE_WAITING)
                    );
                // Opens the enumerator with this custom query instead of a task id.
                _taskMachineEnum.Get().OpenTaskMachineEnumeration(query);
                return FindNextTaskMachine(out macData);
            }
            catch (Exception e) {
                macData = new MACHINE_DATA();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindFirstSleepableMachineTurbo(out MACHINE_DATA macData) {
            return FindFirstSleepableMachine(out macData);
        }

        [MTAThread]
        public bool FindNextSleepableMachine(out MACHINE_DATA macData) {
            return FindNextTaskMachine(out macData);
        }

        [MTAThread]
        public bool FindNextSleepableMachineTurbo(out MACHINE_DATA macData) {
            return FindNextTaskMachine(out macData);
        }

        /// <summary>
        /// Counts flagged rows whose own status is neither WORKING nor ACTIVE. This tests each row
        /// against two states, while FindFirstSleepableMachine excludes whole computers by any of
        /// their rows across four states, so the count and the enumeration can differ.
        /// </summary>
        [MTAThread]
        public int SleepableMachineCount() {
            try {
                string cmd = "select count(*) from LD_TASK_MACHINE where MAC_WOKE_UP = ? and MAC_STATUS <> ? and MAC_STATUS <> ?";
                return DBCache.db.ExecuteScalarP(cmd, Convert.ToInt32(WOKEUP.TRUE_NEED_SLEEP), Convert.ToInt32(MACSTATUS.WORKING), Convert.ToInt32(MACSTATUS.ACTIVE));
            }
            catch (Exception e) {
                ProcessException(e);
                return 0;
            }
        }

        [MTAThread]
        public bool FindNextTaskMachineTurbo(out MACHINE_DATA macData) {
            return FindNextTaskMachine(out macData);
        }

        [MTAThread]
        public bool GetMachineAttributeValue(int objid, ATTRVAL enumWhichVal, [MarshalAs(UnmanagedType.BStr)] out string szValue) {
            szValue = "";
            return false;
        }

        public static bool IsTaskMachinesAllSucessfull(CyviViaDatabase database, int taskId) {
            int totalMachines = 0;
            int successMachines = 0;
            int failedMachines = 0;
            TaskMachine.GetTaskMachineStats(database, taskId, out totalMachines, out successMachines, out failedMachines);

            // GetTaskMachineStats fills these with the failed, done and still-to-run counts, so
            // every machine succeeded when none failed, none is left to run and one is done.
            if (totalMachines == 0 && failedMachines == 0 && successMachines > 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an UPDATE for one task-machine row. A -1 in iStatus, iRetCode or iWokeUp leaves
        /// that column as it is. When all three are -1 nothing is written, not even STATUS_TIME.
        /// STATUS_TIME takes the database server's clock, and APM_POLICY_USERS_IDN is written with
        /// ApmUserId on every update.
        /// </summary>
        public static bool SetTaskMachineStatus(CyviViaDatabase database, int taskid, int objid,
            int iStatus, int iRetCode, int iWokeUp, int ApmUserId, DateTime time) {
            try {
                if (iStatus == -1 && iRetCode == -1 && iWokeUp == -1)
                    return true;

                // Example: iStatus 3 with iRetCode and iWokeUp -1 on SQL Server gives "update
                // LD_TASK_MACHINE SET MAC_STATUS=?, STATUS_TIME=getDate(), APM_POLICY_USERS_IDN=?
                // WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?", with the parameters "3", ApmUserId,
                // taskid and objid.
                string sql = "update LD_TASK_MACHINE SET ";
                ArrayList paramList = new ArrayList();

                if (iStatus != -1) {
                    sql += "MAC_STATUS=?, ";
                    // Values are added as strings, in the same order as their placeholders appear
                    // in the text.
                    paramList.Add(iStatus.ToString());
                }

                if (iRetCode != -1) {
                    sql += "MAC_RETCODE=?, ";
                    paramList.Add(iRetCode.ToString());
                }

                if (iWokeUp != -1) {
                    sql += "MAC_WOKE_UP=?, ";
                    paramList.Add(iWokeUp.ToString());
                }

                // sysdate and getDate() are the Oracle and SQL Server functions for the server's
                // current time.
                if (database.IsOracle)
                    sql += "STATUS_TIME=sysdate, ";
                else
                    sql += "STATUS_TIME=getDate(), ";

                sql += "APM_POLICY_USERS_IDN=? ";
                paramList.Add(ApmUserId.ToString());

                sql += " WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?";
                paramList.Add(taskid.ToString());
                paramList.Add(objid.ToString());

                database.ExecuteNonQueryP(sql, (object[])paramList.ToArray(typeof(object)));

                return true;
            }
            catch (Exception e) {
                RollingLog.Log("Exception: {0}\n", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Passes 0 as the APM user, so each status update through this path writes 0 to
        /// APM_POLICY_USERS_IDN.
        /// </summary>
        internal bool InnerSetTaskMachineStatusWithObjid(CyviViaDatabase myDb, int taskid, int objid,
           int iStatus, int iRetCode, int iWokeUp) {
            try {
                return SetTaskMachineStatus(myDb, taskid, objid, iStatus, iRetCode, iWokeUp, 0 /*Not APM*/, DateTime.Now);
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool SetTaskMachineStatusWithObjid(int taskid, int objid,
           int iStatus, int iRetCode, int iWokeUp) {
            return InnerSetTaskMachineStatusWithObjid(DBCache.db, taskid, objid, iStatus, iRetCode, iWokeUp);
        }
        /// <summary>
        /// Errors give 0, the same value as a task without machines.
        /// </summary>
        internal int InnerGetMachinesInTaskCount(CyviViaDatabase myDb, int taskId) {
            try {
                return TaskMachine.GetTargetedMachinesCount(myDb, taskId);
            }
            catch (Exception e) {
                ProcessException(e);
                return 0;
            }
        }
        [MTAThread]
        public int GetMachinesInTaskCount(int taskId) {
            return InnerGetMachinesInTaskCount(DBCache.db, taskId);
        }
        /// <summary>
        /// Counts the task's machines in DONE status; 0 on an error.
        /// </summary>
        internal int InnerGetDoneMachinesInTaskCount(CyviViaDatabase myDb, int taskId) {
            try {
                string cmd = "SELECT Count(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ? AND MAC_STATUS = ?";
                return myDb.ExecuteScalarP(cmd, taskId, Convert.ToInt32(MACSTATUS.DONE));
            }
            catch (Exception e) {
                ProcessException(e);
                return 0;
            }
        }
        [MTAThread]
        public int GetDoneMachinesInTaskCount(int taskId) {
            return InnerGetDoneMachinesInTaskCount(DBCache.db, taskId);
        }
        /// <summary>
        /// Reads one task machine with its Tcp and NetworkSoftware details. The inner joins need a
        /// Tcp row tied to the computer's NetworkSoftware row; without one no row comes back and
        /// the result is false. GetTaskMachineDataTurboOnly reads the same task machine without
        /// these joins.
        /// </summary>
        internal bool InnerGetTaskMachineData(CyviViaDatabase myDb, int taskid, int objid, out MACHINE_DATA macData) {
            try {
                string sBNF = "select " +
                    "L.LD_TASK_IDN, " +
                    "L.COMPUTER_IDN, " +
                    "L.MAC_STATUS, " +
                    "L.MAC_RETCODE, " +
                    "L.MAC_WOKE_UP, " +
                    "C.DEVICEID, " +
                    "C.DISPLAYNAME, " +
                    "C.DEVICENAME, " +
                    "C.TYPE, " +
                    "C.LOGINNAME, " +
                    "C.NETWAREADDR, " +
                    "C.INVENTORYSERVER, " +
                    "N.NICADDRESS, " +
                    "T.NETBIOSRES, " +
                    "T.ADDRESS, " +
                    "T.SUBNETMASK, " +
                    "T.HOSTNAME, " +
                    "L.CUSTOM_MESSAGE " +
                    "from LD_TASK_MACHINE L, Computer C, TCP T, NETWORKSOFTWARE N where L.COMPUTER_IDN = C.COMPUTER_IDN " +
                    "and C.COMPUTER_IDN = T.COMPUTER_IDN AND T.COMPUTER_IDN = N.COMPUTER_IDN AND T.NetworkSoftware_Idn = N.NetworkSoftware_Idn" +
                    " AND L.LD_TASK_IDN = ? and L.COMPUTER_IDN = ?";

                DataRow row;
                row = myDb.ExecuteRowP(sBNF, taskid, objid);

                return GetTaskMachineDataFromRow(row, out macData);
            }
            catch (Exception e) {
                macData = new MACHINE_DATA();
                ProcessException(e);
                return false;
            }
        }
        [MTAThread]
        public bool GetTaskMachineData(int taskid, int objid, out MACHINE_DATA macData) {
            return InnerGetTaskMachineData(DBCache.db, taskid, objid, out macData);
        }
        [MTAThread]
        public bool FastGetAttributeValueStr(int objrootid, ATTRVAL enumWhichVal, out string value) {
            value = "";
            return false;
        }
        [MTAThread]
        public void GetConnectionString(out string connectionString) {
            RollingLog.Log("Error: Task API -> GetConnectionString is no longer supported, returning and empty string");
            connectionString = "";
        }

        [MTAThread]
        public bool LoadDatabaseViaRegistry() {
            return CyviViaDatabase.OpenFromRegistry();
        }

        /// <summary>
        /// Open failures are logged through ProcessException and reported as false.
        /// </summary>
        [MTAThread]
        public bool LoadDatabaseViaConnectionString(string ConnectionString) {
            try {
                CyviViaDatabase.Open(ConnectionString);
                return true;
            }
            catch (Exception ex) {
                ProcessException(ex);
                return false;
            }
        }

        [MTAThread]
        public void CloseDatabase() {
            CyviViaDatabase.Close();
        }

        /// <summary>
        /// Clears the last error first. After a false return, GetLastError then tells a database
        /// outage (CAN_NOT_ACCESS_DATABASE) from another exception, and NO_ERROR means that no
        /// ready task was found.
        /// </summary>
        [MTAThread]
        public bool FindFirstReadyTaskEx(out JOBDATA jobData) {
            jobData = new JOBDATA();
            SetLastError(TASKAPI_ERROR.NO_ERROR);
            try {
                return SchedulerTasks.FindReadyTask(DBCache.db, ref jobData);
            }
            catch (Exception e) {
                ProcessException(e);
                if (!DBCache.db.CanAccess)
                    SetLastError(TASKAPI_ERROR.CAN_NOT_ACCESS_DATABASE);
                else
                    SetLastError(TASKAPI_ERROR.TASKAPI_EXCEPTION);
                return false;
            }
        }

        /// <summary>
        /// SetTaskStatus, SetTaskStatusNoReschedule and this method all end in Task.SetTaskStatus
        /// with a retry delay of 0. They differ only in bReschedule: true, false, or the caller's
        /// value.
        /// </summary>
        [MTAThread]
        public bool SetTaskStatusEx(int taskid, STATUS iStatus, bool bReschedule) {
            return this.SetTaskStatusWithRetryDelay(taskid, iStatus, bReschedule, 0);
        }

        internal bool InnerSetTaskStatusWithRetryDelay(CyviViaDatabase myDb, int taskid, STATUS iStatus, bool bReschedule, int retryDelay) {
            try {
                Task.SetTaskStatus(myDb, taskid, iStatus, bReschedule, retryDelay);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool SetTaskStatusWithRetryDelay(int taskid, STATUS iStatus, bool bReschedule, int retryDelay) {
            return InnerSetTaskStatusWithRetryDelay(DBCache.db, taskid, iStatus, bReschedule, retryDelay);
        }

        [MTAThread]
        public bool SetTaskStatus(int taskid, STATUS iStatus) {
            return SetTaskStatusEx(taskid, iStatus, true);
        }

        [MTAThread]
        public bool SetTaskStatusNoReschedule(int taskid, STATUS iStatus) {
            return SetTaskStatusEx(taskid, iStatus, false);
        }

        /// <summary>
        /// Looks the computer up by device id only when the lowest bit of dwInfoMask is set. It
        /// updates the Tcp address only when the second bit is also set. Returns the computer id,
        /// or -1 when the first bit is clear, the device id is unknown or any step throws;
        /// exceptions are swallowed here.
        /// </summary>
        internal static int InnerFindAndUpdateMachine(CyviViaDatabase database, DISCOVERY_DATA discoveryInfo) {
            if ((discoveryInfo.dwInfoMask & 1u) != 0) {
                int objId = -1;
                try {
                    if (InnerGetComputerObjid(database, discoveryInfo.szDeviceID, out objId)) {
                        // We found the machine; See if we need to update the IP Address

                        if ((discoveryInfo.dwInfoMask & 2u) != 0) {
                            if (objId > 0) {
                                // Tcp.Address holds the padded form, so the IP is padded before
                                // both the loopback test and the update.
                                string padIpAddress = IpAddressString.Pad(discoveryInfo.szIP);
                                // Check to see if I need to update the IP address, WinNodes == loopback addresses
                                if ("127.000.000.001" != padIpAddress) {
                                    database.ExecuteNonQueryP("UPDATE Tcp SET Address = ? WHERE Computer_Idn = ?", padIpAddress, objId);
                                }
                            }
                        }
                    }

                    return objId;
                }
                catch (Exception) { }
            }

            return -1;
        }

        /// <summary>
        /// errRet is 0 unless an exception escapes InnerFindAndUpdateMachine; in that case it is
        /// set by whether the database is still reachable.
        /// </summary>
        [MTAThread]
        public int FindAndUpdateMachine(DISCOVERY_DATA discoveryInfo, out int errRet) {
            try {
                errRet = 0;
                return InnerFindAndUpdateMachine(DBCache.db, discoveryInfo);
            }
            catch (Exception e) {
                ProcessException(e);
                if (DBCache.db.CanAccess)
                    errRet = (int)TASKAPI_ERROR.TASKAPI_EXCEPTION;
                else
                    errRet = (int)TASKAPI_ERROR.CAN_NOT_ACCESS_DATABASE;

                return -1;
            }
        }

        /// <summary>
        /// Static form for callers that hold their own connection. It returns -1 on any exception
        /// and records no error.
        /// </summary>
        public static int FindAndUpdateMachine(CyviViaDatabase db, DISCOVERY_DATA discoveryInfo) {
            try {
                return InnerFindAndUpdateMachine(db, discoveryInfo);
            }
            catch (Exception) {
                return -1;
            }
        }

        [MTAThread]
        public bool GetComputerObjid(string szDeviceID, out int objid) {
            return GetComputerObjid(DBCache.db, szDeviceID, out objid);
        }
        /// <summary>
        /// Logs exceptions from InnerGetComputerObjid through ProcessException. objid stays -1 when
        /// the device id has no Computer row.
        /// </summary>
        public bool GetComputerObjid(CyviViaDatabase myDb, string szDeviceID, out int objid) {
            objid = -1;
            try {
                return InnerGetComputerObjid(myDb, szDeviceID, out objid);
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }
        /// <summary>
        /// Returns false with objid -1 when no Computer row has this device id. Database errors are
        /// rethrown to the caller.
        /// </summary>
        protected static bool InnerGetComputerObjid(CyviViaDatabase myDb, string szDeviceID, out int objid) {
            objid = -1;
            try {
                string strCmd = "SELECT Computer_idn from Computer WHERE DeviceId = ?";
                DataRow computerRow = myDb.ExecuteRowP(strCmd, szDeviceID);
                if (computerRow == null) {
                    return false;
                }

                objid = Convert.ToInt32(computerRow["Computer_Idn"]);
                return true;
            }
            catch (Exception e) {
                throw e;
            }
        }
        [MTAThread]
        public bool SetTaskAllWaitingMachinesStatusOnly(int taskid, MACSTATUS iStatus, bool bAll) {
            if (iStatus == MACSTATUS.NOCHANGE) {
                // Nothing to do
                return true;
            }

            try {
                TaskMachine.SetWaitingMachinesStatus(DBCache.db, taskid, iStatus, bAll);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }

        }

        /// <summary>
        /// Walks every machine of the task through the task-machine cursor and updates each row on
        /// its own. A failed update does not stop the loop, but it makes the result false.
        /// </summary>
        [MTAThread]
        public bool SetTaskAllMachinesStatus(int taskid, MACSTATUS iStatus,
            int iRetCode, int iWokeUp) {
            MACHINE_DATA macData;
            bool bRet = true;

            bool bGetNext = FindFirstTaskMachine(taskid, out macData);
            while (bGetNext) {
                if (!SetTaskMachineStatusWithObjid(taskid,
                    macData.objid, (int)iStatus, iRetCode, iWokeUp))
                    bRet = false;
                bGetNext = FindNextTaskMachine(out macData);
            }
            return bRet;
        }

        [MTAThread]
        public bool IsDatabaseConnected() {
            if (DBCache.db == null) {
                return false;
            }
            // If the close connection request was sent
            // to the pool this connection might be reused
            // We should return false in that case
            return DBCache.db.Connection.State == ConnectionState.Open;
        }

        /// <summary>
        /// Maps a row from a BNF query by position: columns[i] names the BNF column of row[i], so
        /// the list must be in the order given to GetSQL. Names outside the known set are ignored.
        /// Fields not in the list keep the defaults set here, including dwInfoMask with all bits
        /// set. Strings are trimmed, and the IP address and subnet mask are unpadded.
        /// </summary>
        MACHINE_DATA GetMachineDataFromBnfRow(DataRow row, string[] columns) {
            MACHINE_DATA macData = new MACHINE_DATA();
            macData.taskid = 0;
            macData.iStatus = 0;
            macData.iRetCode = 0;
            macData.iWokeUp = 0;
            macData.dwInfoMask = 0xFFFFFFFF;
            macData.szIPX = "";
            macData.szNetBIOSName = "";
            for (int index = 0; index < columns.Length; index++) {
                // The DeviceName column fills szNetBIOSName, which is the field
                // MachineDataClass.DeviceName reads back.
                if (columns[index] == Bnf.Computer.DeviceName)
                    macData.szNetBIOSName = row[index].ToString().Trim();
                else if (columns[index] == Bnf.Computer.ID)
                    macData.objid = Convert.ToInt32(row[index]);
                else if (columns[index] == Bnf.Computer.DeviceID)
                    macData.szDeviceID = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.DisplayName)
                    macData.szDisplayName = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.Type)
                    macData.szType = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.LoginName)
                    macData.szLoginName = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.InventoryServer)
                    macData.szInventoryServer = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.Network.NicAddress)
                    macData.szMACAddress = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.Network.TcpIp.Address)
                    macData.szIP = IpAddressString.Unpad(Convert.ToString(row[index]).Trim());
                else if (columns[index] == Bnf.Computer.Network.TcpIp.SubnetMask)
                    macData.szIPSubnetMask = IpAddressString.Unpad(Convert.ToString(row[index]).Trim());
                else if (columns[index] == Bnf.Computer.Network.TcpIp.HostName)
                    macData.szHostName = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.OperatingSystem.Name)
                    macData.szOSType = Convert.ToString(row[index]).Trim();
                else if (columns[index] == Bnf.Computer.OperatingSystem.Version)
                    macData.szOSVersion = Convert.ToString(row[index]).Trim();
            }
            return macData;
        }

        /// <summary>
        /// Turns a BNF filter on the computer id and the column list into SQL with IDal.GetSQL,
        /// runs it and maps the first row. Returns false when no row comes back or any step throws.
        /// </summary>
        [MTAThread]
        public bool GetMachineData(int objid, out MACHINE_DATA macData) {
            string bnf = String.Format("{0} = {1}", Bnf.Computer.ID, objid);
            String[] bnfColumns = new String[] { Bnf.Computer.ID, Bnf.Computer.DeviceID, Bnf.Computer.DeviceName,
                Bnf.Computer.DisplayName, Bnf.Computer.Type, Bnf.Computer.LoginName, Bnf.Computer.InventoryServer,
                Bnf.Computer.Network.NicAddress, Bnf.Computer.Network.TcpIp.Address, Bnf.Computer.Network.TcpIp.SubnetMask,
                Bnf.Computer.Network.TcpIp.HostName, Bnf.Computer.OperatingSystem.Name, Bnf.Computer.OperatingSystem.Version
            };
            try {
                object bieKeywords = new string[] { "" };
                // GetSQL takes the column list by ref, so it gets a clone and bnfColumns keeps the
                // order used by GetMachineDataFromBnfRow.
                object bnfColumnParams = bnfColumns.Clone();
                object bieVerbs = new string[] { "" };

                string query = DBCache.db.IDal.GetSQL(
                    ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumnParams, 0);

                DataTable dataTable = ((Database)DBCache.db).ExecuteDataTable(query);

                if (dataTable == null) {
                    throw new Exception("GetMachineData ExecuteDataTable Failed");
                }

                if ((dataTable.Rows != null) && (dataTable.Rows.Count > 0)) {
                    RollingLog.Log("GetMachineData found machineData with row count of : {0}\n", dataTable.Rows.Count);
                    macData = GetMachineDataFromBnfRow(dataTable.Rows[0], bnfColumns);
                    return true;
                }
                else {
                    RollingLog.Log("GetMachineData did not find valid machineData row count, returning failure.");
                }
                macData = new MACHINE_DATA();
                return false;
            }
            catch (Exception e) {
                macData = new MACHINE_DATA();
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Reads the physical address of every bound adapter. When there is none, or the first one
        /// is blank, it reads the NetworkSoftware NicAddress values instead. All rows of the table
        /// finally used are returned trimmed, blank ones included. An exception gives an empty
        /// array and false.
        /// </summary>
        [MTAThread]
        public bool GetMachineMacAddresses(int objid, out string[] macAddresses) {
            try {
                string bnf = String.Format("{0} = {1}", Bnf.Computer.ID, objid);

                // get all adapter mac addresses
                object bieKeywords = new string[] { "" };
                object bnfColumns = new string[] { Bnf.Computer.Network.TcpIp.BoundAdapter.PhysicalAddress };
                object bieVerbs = new string[] { "" };

                string query = DBCache.db.IDal.GetSQL(
                    ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumns, 0);

                DataTable dt = ((Database)DBCache.db).ExecuteDataTable(query);

                // if none found, get it from the NetworkSoftware
                string testForEmptyMac = "";
                if (dt.Rows.Count != 0) {
                    testForEmptyMac = Convert.ToString(dt.Rows[0][0]).Trim();
                }
                if (testForEmptyMac.Length == 0) {
                    bnfColumns = new string[] { Bnf.Computer.Network.NicAddress };
                    query = DBCache.db.IDal.GetSQL(
                        ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumns, 0);
                    dt = ((Database)DBCache.db).ExecuteDataTable(query);
                }

                // add all the ones listed to the return value
                macAddresses = new string[dt.Rows.Count];
                for (int row = 0; row < dt.Rows.Count; row++) {
                    macAddresses[row] = Convert.ToString(dt.Rows[row][0]).Trim();
                }
                return true;
            }
            catch (Exception e) {
                macAddresses = new string[0];
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool UpdateAllActiveTaskMachines(int taskid, int iStatus, int iRetCode) {
            return Task.UpdateAllActiveMachines(DBCache.db, taskid, iStatus, iRetCode);
        }

        /// <summary>
        /// bnf is a full BNF column path given by the caller, selected for the computer with this
        /// id. No row makes Rows[0] throw, which gives false through ProcessException. A NULL value
        /// gives false without recording an error.
        /// </summary>
        [MTAThread]
        public bool GetMachineAttributeStrFromBNF(int objid, string bnf, out string attrValue) {
            attrValue = "";
            try {
                string sBnf = String.Format("\"Computer\".\"ID\" = {0}", objid);

                object bieKeywords = new string[] { "" };
                object bnfColumns = new string[] { bnf };
                object bieVerbs = new string[] { "" };

                string sqlString = DBCache.db.IDal.GetSQL(
                    ((Database)DBCache.db).ConnectionString, sBnf, ref bieKeywords, ref bieVerbs, ref bnfColumns, 0);

                DataTable dt = ((Database)DBCache.db).ExecuteDataTable(sqlString);

                if (DBNull.Value == dt.Rows[0][0]) {
                    return false;
                }

                attrValue = Convert.ToString(dt.Rows[0][0]).Trim();

                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the owner's console user id, or -1 when no Script row matches (the indexer fails
        /// on a null row) or the read fails.
        /// </summary>
        [MTAThread]
        public int GetScriptFileOwnerIdn(string scriptFileName) {
            try {
                DataRow row = GetScriptDataRow(scriptFileName);

                return System.Convert.ToInt32(row["ConsoleUser_Idn"]);
            }
            catch (Exception e) {
                ProcessException(e);
                return -1;
            }
        }

        /// <summary>
        /// Returns the Private value as stored, where 0 is what CheckScriptAccess treats as public;
        /// -1 when no row matches or the read fails.
        /// </summary>
        [MTAThread]
        public int GetScriptFileState(string scriptFileName) {
            try {
                DataRow row = GetScriptDataRow(scriptFileName);

                return (System.Convert.ToInt32(row["private"]));
            }
            catch (Exception e) {
                ProcessException(e);
                return -1;
            }
        }

        [MTAThread]
        public bool GetTaskOwner(int taskId, out string owner) {
            bool bRet = false;
            owner = string.Empty;
            try {
                owner = Task.GetTaskOwner(DBCache.db, taskId);
                bRet = true;
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return bRet;
        }

        /// <summary>
        /// Returns -1 when FindTask fails.
        /// </summary>
        [MTAThread]
        public int GetTaskOwnerIdn(int taskId) {
            try {
                TASK_DATA taskData;

                if (!FindTask(taskId, out taskData)) {
                    return -1;
                }

                return taskData.consoleuserid;
            }
            catch (Exception e) {
                ProcessException(e);
                return -1;
            }
        }

        /// <summary>
        /// An id set through the setter (above 0) wins. Otherwise every read opens the current
        /// user's WinConsole key and returns its SessionData value, and 2 when the key is missing
        /// or the value is absent or 0. The registry value is not cached, and a value that cannot
        /// be converted to a number throws out of the getter.
        /// </summary>
        public int UserID {
            get {
                if (_userID > 0)
                    return _userID;

                RegistryKey regKey = null;
                string subkey = @"Software\CyviVia\ManagementSuite\WinConsole";

                try {
                    regKey = Registry.CurrentUser.OpenSubKey(subkey);

                    if (regKey != null) {
                        int userIdn = Convert.ToInt32(regKey.GetValue("SessionData"));

                        if (userIdn != 0) {
                            return userIdn;
                        }
                        return 2;
                    }

                    return 2;
                }
                finally {
                    if (regKey != null) {
                        regKey.Close();
                    }
                }
            }
            set {
                _userID = value;
            }
        }

        [MTAThread]
        public int GetCurrentConsoleUserIdn() {
            return this.UserID;
        }

        /// <summary>
        /// Uses UserID, so an unset id falls back to the registry value.
        /// </summary>
        [MTAThread]
        public bool IsAdministrator() {
            return Task.IsAdministrator(DBCache.db, this.UserID);
        }

        /// <summary>
        /// Returns "" when the component path or the attribute does not exist. The SQL is generated
        /// through the shared connection's IDal but run on the database passed in. No row makes
        /// Rows[0] throw, and nothing here catches it.
        /// </summary>
        internal string GetAttributeString(CyviViaDatabase database, int computerId, string component, string attribute) {
            if (!DoesAttributeExist(component, attribute)) {
                return "";
            }

            string bnf = String.Format("{0} = {1}", Bnf.Computer.ID, computerId);
            String[] bnfColumns = new String[] { BuildBNFForAttribute(component, attribute) };

            object bieKeywords = new string[] { "" };
            object bnfColumnParams = bnfColumns;
            object bieVerbs = new string[] { "" };

            string sqlString = DBCache.db.IDal.GetSQL(
                ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumnParams, 0);

            DataTable dt = ((Database)database).ExecuteDataTable(sqlString);

            string attrValue = Convert.ToString(dt.Rows[0][0]).Trim();

            return attrValue;
        }


        /// <summary>
        /// With bCreateIfNotThere false, an unknown attribute returns false before any query. With
        /// it true the check is skipped and the query runs directly. Errors, including no row, give
        /// false through ProcessException.
        /// </summary>
        [MTAThread]
        public bool GetMachineAttributeValueStrEx(int objid, string component, string attribute,
            bool bCreateIfNotThere, out string attrValue) {

            attrValue = "";
            if (!bCreateIfNotThere) {
                if (!DoesAttributeExist(component, attribute))
                    return false;
            }

            try {
                string bnf = String.Format("{0} = {1}", Bnf.Computer.ID, objid);
                String[] bnfColumns = new String[] { BuildBNFForAttribute(component, attribute) };

                object bieKeywords = new string[] { "" };
                object bnfColumnParams = bnfColumns;
                object bieVerbs = new string[] { "" };

                string query = DBCache.db.IDal.GetSQL(
                    ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumnParams, 0);

                DataTable dt = ((Database)DBCache.db).ExecuteDataTable(query);

                attrValue = Convert.ToString(dt.Rows[0][0]).Trim();

                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Writes the value as a VARCHAR user-defined attribute through
        /// IDal.CreateUserDefinedAttribute. objid is narrowed to int, so an id above int.MaxValue
        /// changes in the cast.
        /// </summary>
        [MTAThread]
        public bool SetMachineAttributeValueStr(long objid, string szComponent, string szAttribute, string szValue) {
            try {
                DBCache.db.IDal.CreateUserDefinedAttribute(((Database)DBCache.db).ConnectionString,
                    (int)objid, szComponent, szAttribute, "VARCHAR", "", "", szValue);

                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Looks through the computer's bound adapters for the one whose stored address equals the
        /// padded ipAddress and returns its unpadded mask. Without such a match it returns the
        /// first non-blank mask seen. False only when no adapter has a mask. Example: adapters (A,
        /// no mask), (B, m1), (C, m2) give m2 for C and m1 for any other address.
        /// </summary>
        [MTAThread]
        public bool GetMachineSubnetMask(int objectId, string ipAddress, out string subnetMask) {
            try {
                string padIpAddress = IpAddressString.Pad(ipAddress);

                string bnf = String.Format("{0} = {1}", Bnf.Computer.ID, objectId);
                object bieKeywords = new string[] { "" };
                object bnfColumns = new string[] {
                        Bnf.Computer.Network.TcpIp.BoundAdapter.IPAddress,
                        Bnf.Computer.Network.TcpIp.BoundAdapter.SubnetMask
                    };
                object bieVerbs = new string[] { "" };

                string sqlString = DBCache.db.IDal.GetSQL(
                    ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumns, 0);

                DataTable dataTable = ((Database)DBCache.db).ExecuteDataTable(sqlString);

                subnetMask = "";
                string lastSubnetMask = "";

                for (int i = 0; i < dataTable.Rows.Count; i++) {
                    string maskForIp = Convert.ToString(dataTable.Rows[i][1]).Trim();
                    if (maskForIp.Length != 0) {
                        string ip = Convert.ToString(dataTable.Rows[i][0]).Trim();

                        if (ip == padIpAddress) {
                            subnetMask = IpAddressString.Unpad(maskForIp);

                            return true;
                        }
                        if (lastSubnetMask.Length == 0) {
                            lastSubnetMask = IpAddressString.Unpad(maskForIp);
                        }
                    }
                }

                subnetMask = lastSubnetMask;

                // if we found something...return true
                return (subnetMask.Length != 0);
            }
            catch (Exception e) {
                ProcessException(e);
                subnetMask = "";
                return false;
            }
        }

        /// <summary>
        /// macData.objid is never set, so it stays 0 and Update takes the insert path. Each call
        /// adds a new Computer row without looking for an existing one, and returns the new id, or
        /// 0 when a write fails.
        /// </summary>
        [MTAThread]
        public int AddMachineEx(string deviceName, string displayName, string deviceId, string mac, string ipAddress,
            string type, string scanType, string inventoryServer) {

            MACHINE_DATA macData = new MACHINE_DATA();

            macData.szNetBIOSName = deviceName;
            macData.szDisplayName = displayName;
            macData.szDeviceID = deviceId;
            macData.szMACAddress = mac;
            macData.szIP = ipAddress;
            macData.szType = type;
            macData.szScanType = scanType;
            macData.szInventoryServer = inventoryServer;

            MachineDataClass machineData = new MachineDataClass(macData);

            int objId = machineData.Update(DBCache.db);

            return objId;
        }

        [MTAThread]
        public void GetLastException(out string exception) {
            exception = _sLastException;
        }

        [MTAThread]
        public TASKAPI_ERROR GetLastError() { return _lastError; }

        [MTAThread]
        private void SetLastError(TASKAPI_ERROR lastError) { _lastError = lastError; }

        /// <summary>
        /// Compares case-insensitively after trimming both sides; a null findString or entry
        /// throws.
        /// </summary>
        protected bool IsStringInArray(string findString, string[] arrayOfStrings) {
            string lowerCaseFindString = findString.ToLower().Trim();

            for (int index = 0; index < arrayOfStrings.Length; index++) {
                string lowerCaseArrayString = arrayOfStrings[index].ToLower().Trim();

                if (lowerCaseFindString == lowerCaseArrayString)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Expects the two-dimensional array the DAL returns and reads only its first row. The
        /// count is the length of the last dimension and elements are taken at (0, index). Example:
        /// a 1 by 3 array gives three strings.
        /// </summary>
        protected string[] DALSafeArrayToStingArray(Array dalSafeArray) {
            int stringCount = dalSafeArray.GetLength(dalSafeArray.Rank - 1);

            string[] retVal = new String[stringCount];

            for (int index = 0; index < stringCount; index++)
                retVal[index] = Convert.ToString(dalSafeArray.GetValue(0, index));

            return retVal;
        }

        /// <summary>
        /// Splits a dash-separated component path and trims each part. Example: "Computer - Network
        /// - TCPIP" gives ["Network", "TCPIP"], since a leading Computer in any case is dropped. An
        /// empty string gives an empty array.
        /// </summary>
        protected string[] GetComponentParts(string component) {
            if (component.Length == 0) {
                return new string[0];
            }

            string[] componentParts = component.Split(new Char[] { '-' });

            if ((componentParts == null) || (componentParts.Length == 0)) {
                return new string[0];
            }

            for (int index = 0; index < componentParts.Length; index++) {
                componentParts[index] = componentParts[index].Trim();
            }

            // Remove the Computer component if its here, it will be added by the BNF build
            if (String.Compare("Computer", componentParts[0].Trim(), true) == 0) {
                string[] newComponentParts = new string[componentParts.Length - 1];
                Array.Copy(componentParts, 1, newComponentParts, 0, newComponentParts.Length);
                return newComponentParts;
            }

            return componentParts;
        }
        /// <summary>
        /// Walks the component path one level at a time: each part must appear in the DAL's
        /// component set for the path so far, and is then appended as a quoted name. Example:
        /// component "Network - TCPIP" with attribute "Address" checks Network under Computer,
        /// TCPIP under Computer."Network", then Address among the attributes of
        /// Computer."Network"."TCPIP". Any DAL error counts as not existing.
        /// </summary>
        protected bool DoesAttributeExist(string component, string attribute) {
            string[] componentParts = this.GetComponentParts(component);
            string currentComponent = "Computer";
            try {
                for (int index = 0; index < componentParts.Length; index++) {
                    string componentPart = componentParts[index].Trim();

                    Array OpenComponentSet = DBCache.db.IDal.OpenComponentSet(((Database)DBCache.db).ConnectionString, currentComponent);
                    if (OpenComponentSet == null ||
                        !IsStringInArray(componentPart, DALSafeArrayToStingArray(OpenComponentSet))) {

                        return false;
                    }

                    currentComponent = currentComponent + ".\"" + componentPart + "\"";
                }

                Array OpenAttributeSet = DBCache.db.IDal.OpenAttributeSet(
                    ((Database)DBCache.db).ConnectionString, currentComponent);

                return IsStringInArray(attribute, DALSafeArrayToStingArray(OpenAttributeSet));

            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Builds the same quoted path as DoesAttributeExist, ending in the attribute, such as
        /// Computer."Network"."TCPIP"."Address". Empty parts are skipped, and nothing here checks
        /// that the path exists.
        /// </summary>
        protected string BuildBNFForAttribute(string component, string attribute) {
            string bnfPath = "Computer";

            string[] componentParts = this.GetComponentParts(component);
            for (int index = 0; index < componentParts.Length; index++) {
                if (componentParts[index].Length != 0) {
                    bnfPath = bnfPath + ".\"" + componentParts[index].Trim() + "\"";
                }
            }
            bnfPath = bnfPath + ".\"" + attribute.Trim() + "\"";

            return bnfPath;
        }

        /// <summary>
        /// Finds the computer by MAC address and reports whether it has any PXEHOLDINGQUEUE row. An
        /// unknown MAC gives false.
        /// </summary>
        [MTAThread]
        public bool IsPxeHoldingQueueServer(string pszMacAddress) {
            int computerIdn;

            if (!FindObjidViaMACAddress(pszMacAddress, out computerIdn))
                return false;
            try {
                if (0 < DBCache.db.ExecuteScalarP("SELECT COUNT(*) FROM PXEHOLDINGQUEUE WHERE Computer_Idn = ?", computerIdn))
                    return true;
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return false;
        }
        /// <summary>
        /// A computer without a CyviVia row makes the indexer throw on a null row, and that is
        /// swallowed, so "" stands both for no row and for an error.
        /// </summary>
        [MTAThread]
        public string GetPxeHoldingQueueStatus(int computerIdn) {
            try {
                DataRow row = ((Database)DBCache.db).ExecuteRowP("select PXEStatus from CyviVia WHERE Computer_Idn = ?", computerIdn);
                return row["PXEStatus"].ToString().Trim();
            }
            catch (Exception) {
            }
            return "";
        }
        /// <summary>
        /// Exceptions give false without ProcessException, so LastError is not changed.
        /// </summary>
        [MTAThread]
        public bool SetPxeHoldingQueueStatus(int computerIdn, string pxeStatus) {
            try {
                int cyviviaIdn = ((Database)DBCache.db).ExecuteScalarP("select CyviVia_Idn from CyviVia where Computer_Idn = ?", computerIdn);
                // This is an upsert on the CyviVia row for the computer. An id of 0 or less means
                // no row exists yet.
                if (cyviviaIdn > 0) {
                    ((Database)DBCache.db).ExecuteUpdate("CyviVia", new string[] { "PXEStatus" }, new object[] { pxeStatus }, cyviviaIdn);
                }
                else {
                    ((Database)DBCache.db).ExecuteInsert("CyviVia", new string[] { "Computer_Idn", "PXEStatus" }, new object[] { computerIdn, pxeStatus });
                }
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Static, so it can run on a caller's own database. Errors are logged and give false.
        /// </summary>
        public static bool ResetPXEHoldingQueueForTask(CyviViaDatabase database, int nTId) {
            try {
                // ensure all those targeted for the task are in the cyvivia
                // table with a PXEStatus entry.
                string sql = "insert into CyviVia " +
                    "(Computer_Idn) " +
                    "select Computer_Idn from LD_TASK_MACHINE where LD_TASK_IDN = ? " +
                    "and Computer_Idn not in (select Computer_Idn from CyviVia)";

                // The insert has to come before the update, because the update only reaches
                // computers that already have a CyviVia row.
                database.ExecuteNonQueryP(sql, nTId);

                // Now update the PXEStatus
                string sql2 = "update CyviVia set PXEStatus = ? where Computer_Idn in " +
                    "(select COMPUTER_IDN From LD_TASK_MACHINE where LD_TASK_IDN = ?)";

                database.ExecuteNonQueryP(sql2, "Out", nTId);

                return true;
            }
            catch (Exception e) {
                RollingLog.Log("Exception processing task : " + e.ToString());
                return false;
            }
        }

        [MTAThread]
        public bool ResetPXEHoldingQueueForTask(int nTId) {
            return ResetPXEHoldingQueueForTask(DBCache.db, nTId);
        }

        /// <summary>
        /// Walks the machine's script tasks in FAILED, FAILED_DONTRETRY or UNREACHABLE status and
        /// returns the first whose configuration parameters pass TaskUtils.CanScriptBeRunFromDos. A
        /// task whose task or configuration cannot be read is skipped. When nothing matches, taskId
        /// ends as -1 from the exhausted cursor.
        /// </summary>
        [MTAThread]
        public bool FindFirstIncompleteDOSTask(int objectId, out int taskId) {
            taskId = 0;
            try {
                // get all the tasks for the machine
                if (!FindFirstIncompleteScriptTask(objectId, out taskId)) {
                    return false;
                }

                // go through all the tasks looking for a match
                do {
                    TASK_CFG_DATA cfg;
                    TASK_DATA task;

                    // The && keeps FindTaskConfiguration from running when FindTask fails. The
                    // parameters are decoded from cfg.sParams as UTF-8.
                    if (FindTask(taskId, out task) && FindTaskConfiguration(task.cfgid, out cfg)) {
                        //Don't include the null terminator when getting the string.
                        bool bWinpe = TaskUtils.CanScriptBeRunFromDos(Encoding.UTF8.GetString(cfg.sParams).TrimEnd('\0'));
                        if (bWinpe) {
                            return true;
                        }
                    }
                }
                while (FindNextIncompleteScriptTask(out taskId));
                return false;
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return false;
        }
        /// <summary>
        /// Uses the same walk as FindFirstIncompleteDOSTask, with the WinPE test from TaskUtils.
        /// </summary>
        [MTAThread]
        public bool FindFirstIncompleteWinpeTask(int objectId, out int taskId) {
            taskId = 0;
            try {
                // get all the tasks for the machine
                if (!FindFirstIncompleteScriptTask(objectId, out taskId)) {
                    return false;
                }

                // go through all the tasks looking for a match
                do {
                    TASK_CFG_DATA cfg;
                    TASK_DATA task;

                    if (FindTask(taskId, out task) && FindTaskConfiguration(task.cfgid, out cfg)) {
                        //Don't include the null terminator when getting the string.
                        bool bWinpe = TaskUtils.CanScriptBeRunFromWinpe(Encoding.UTF8.GetString(cfg.sParams).TrimEnd('\0'));
                        if (bWinpe) {
                            return true;
                        }
                    }
                }
                while (FindNextIncompleteScriptTask(out taskId));
                return false;
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return false;
        }
        /// <summary>
        /// Uses the same walk as FindFirstIncompleteDOSTask, with the Linux PE test from TaskUtils.
        /// </summary>
        [MTAThread]
        public bool FindFirstIncompleteLinuxpeTask(int objectId, out int taskId) {
            taskId = 0;
            try {
                // get all the tasks for the machine
                if (!FindFirstIncompleteScriptTask(objectId, out taskId)) {
                    return false;
                }

                // go through all the tasks looking for a match
                do {
                    TASK_CFG_DATA cfg;
                    TASK_DATA task;

                    if (FindTask(taskId, out task) && FindTaskConfiguration(task.cfgid, out cfg)) {
                        //Don't include the null terminator when getting the string.
                        bool bLinuxpe = TaskUtils.CanScriptBeRunFromLinuxpe(Encoding.UTF8.GetString(cfg.sParams).TrimEnd('\0'));
                        if (bLinuxpe) {
                            return true;
                        }
                    }
                }
                while (FindNextIncompleteScriptTask(out taskId));
                return false;
            }
            catch (Exception e) {
                ProcessException(e);
            }
            return false;
        }
        /// <summary>
        /// Tries the DOS test first and the WinPE test second. Each call runs its own query, so the
        /// DOS pass checks the whole list before the WinPE pass starts.
        /// </summary>
        [MTAThread]
        public bool FindFirstIncompleteDOSorWinpeTask(int objectId, out int taskId) {
            if (FindFirstIncompleteDOSTask(objectId, out taskId)) {
                return true;
            }
            if (FindFirstIncompleteWinpeTask(objectId, out taskId)) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tries DOS, then WinPE, then Linux PE; taskId holds the first match of the first test
        /// that finds one.
        /// </summary>
        [MTAThread]
        public bool FindFirstIncompletePETask(int objectId, out int taskId) {
            if (FindFirstIncompleteDOSTask(objectId, out taskId)) {
                return true;
            }
            if (FindFirstIncompleteWinpeTask(objectId, out taskId)) {
                return true;
            }
            if (FindFirstIncompleteLinuxpeTask(objectId, out taskId)) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Loads into _taskIds the LD_TASK_IDN of each of this computer's task-machine rows in
        /// FAILED, FAILED_DONTRETRY or UNREACHABLE status whose task runs the "Execute INI Script"
        /// schedule exe. An empty result releases the table and gives false with taskId -1;
        /// otherwise FindNextIncompleteScriptTask supplies the first id.
        /// </summary>
        internal bool InnerFindFirstIncompleteScriptTask(CyviViaDatabase myDb, int objid, out int taskId) {
            taskId = 0;
            try {
                string bnf = @"SELECT LD_TASK_IDN from LD_TASK_MACHINE 
					WHERE COMPUTER_IDN = ? AND MAC_STATUS IN ( ?, ?, ? ) AND LD_TASK_IDN IN (
						SELECT T.LD_TASK_IDN FROM LD_TASK T, LD_TASK_CONFIG TC, LD_SCHEDULE_EXE SE
						WHERE SE.EXE_NAME = ?
						AND T.LD_TASK_CONFIG_IDN = TC.LD_TASK_CONFIG_IDN
						AND TC.LD_SCHEDULE_EXE_IDN = SE.LD_SCHEDULE_EXE_IDN)";

                _taskIds.Get().Table = myDb.ExecuteDataTableP(bnf,
                    objid,
                    Convert.ToInt32(MACSTATUS.FAILED),
                    Convert.ToInt32(MACSTATUS.FAILED_DONTRETRY),
                    Convert.ToInt32(MACSTATUS.UNREACHABLE),
                    "Execute INI Script");

                if (_taskIds.Get().IsEnd) {
                    _taskIds.Release();
                    taskId = -1;
                    return false;
                }

                return FindNextIncompleteScriptTask(out taskId);
            }
            catch (Exception e) {
                taskId = -1;
                ProcessException(e);
                return false;
            }
        }
        [MTAThread]
        public bool FindFirstIncompleteScriptTask(int objid, out int taskId) {
            return this.InnerFindFirstIncompleteScriptTask(DBCache.db, objid, out taskId);
        }

        /// <summary>
        /// Returns ids in the order the query returned them; -1 with a release marks the end.
        /// </summary>
        [MTAThread]
        public bool FindNextIncompleteScriptTask(out int taskId) {
            try {
                //There are no more rows
                if (_taskIds.Get().IsEnd) {
                    _taskIds.Release();
                    taskId = -1;
                    return false;
                }

                taskId = Convert.ToInt32(_taskIds.Get().GetNextRow()["LD_TASK_IDN"]);
                return true;
            }
            catch (Exception e) {
                taskId = -1;
                _taskIds.Release();
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Collects the computers with a report in CSEP_Elections_V from the last 48 hours, using
        /// the SQL Server DATEDIFF and GETDATE functions. It joins their ids into a BNF "in" filter
        /// and enumerates them with the listed columns. This column list must stay in the same
        /// order as the one in FindNextMCRepMachine, which maps rows by position.
        /// </summary>
        [MTAThread]
        public bool FindFirstMCRepMachine(out MACHINE_DATA macData) {
            try {
                string electionsQuery = "select DISTINCT Computer_Idn as ID from CSEP_Elections_V where DATEDIFF(hour, LastReportDate, GETDATE()) <= 48";
                int[] ids = DBCache.db.ExecuteDataTable(electionsQuery).AsEnumerable().Select(r => r.GetInt("ID")).ToArray();

                // The ids are joined with commas; for example 3, 8 and 11 give the Computer ID BNF
                // followed by "in (3,8,11)".
                string bnf = string.Format("{0} in ({1})", Bnf.Computer.ID, string.Join(",", ids));

                object bieKeywords = new string[] { "" };
                object bnfColumns = new string[] {
                        Bnf.Computer.ID,
                        Bnf.Computer.DeviceID,
                        Bnf.Computer.DisplayName,
                        Bnf.Computer.Type,
                        Bnf.Computer.LoginName,
                        Bnf.Computer.InventoryServer,
                        Bnf.Computer.Network.NicAddress,
                        Bnf.Computer.Network.TcpIp.Address,
                        Bnf.Computer.Network.TcpIp.SubnetMask,
                        Bnf.Computer.Network.TcpIp.HostName
                    };
                object bieVerbs = new string[] { "" };

                string selQry = DBCache.db.IDal.GetSQL(
                    ((Database)DBCache.db).ConnectionString, bnf, ref bieKeywords, ref bieVerbs, ref bnfColumns, 0);

                _MCRepsTable.Get().Table = ((Database)DBCache.db).ExecuteDataTable(selQry);

                return FindNextMCRepMachine(out macData);
            }
            catch (Exception e) {
                _MCRepsTable.Release();
                macData = new MACHINE_DATA();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindNextMCRepMachine(out MACHINE_DATA macData) {
            try {
                if (_MCRepsTable.Get().IsEnd) {
                    _MCRepsTable.Release();
                    macData = new MACHINE_DATA();
                    return false;
                }

                // DeviceName is not selected, so szNetBIOSName stays empty for these machines.
                macData = GetMachineDataFromBnfRow(_MCRepsTable.Get().GetNextRow(), 
                    new string[] { Bnf.Computer.ID,
                        Bnf.Computer.DeviceID,
                        Bnf.Computer.DisplayName,
                        Bnf.Computer.Type,
                        Bnf.Computer.LoginName,
                        Bnf.Computer.InventoryServer,
                        Bnf.Computer.Network.NicAddress,
                        Bnf.Computer.Network.TcpIp.Address,
                        Bnf.Computer.Network.TcpIp.SubnetMask,
                        Bnf.Computer.Network.TcpIp.HostName}
                    );

                return true;
            }
            catch (Exception e) {
                _MCRepsTable.Release();
                macData = new MACHINE_DATA();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Moves a script out of CUSTOM_SCRIPT. The row's contents are written to the scripts
        /// directory under the stored file name, and StreamWriter replaces any file of that name.
        /// The row is deleted only after the write has finished. A missing row makes Rows[0] throw,
        /// which gives false.
        /// </summary>
        [MTAThread]
        public bool WriteScriptToDisk(int CUSTOM_SCRIPT_IDN) {
            try {
                DataSet ds = new DataSet();
                if (ReadScriptFromDB(CUSTOM_SCRIPT_IDN, out ds)) {
                    // Get File Name
                    string SCRIPT_FILENAME = (string)ds.Tables["CUSTOM_SCRIPT"].Rows[0]["SCRIPT_FILENAME"];
                    string SCRIPT_CONTENTS = (string)ds.Tables["CUSTOM_SCRIPT"].Rows[0]["SCRIPT_CONTENTS"];

                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(GetScriptsDirectoryPath() + SCRIPT_FILENAME)) {
                        sw.Write(SCRIPT_CONTENTS);
                    }

                    DeleteScriptFromDB(CUSTOM_SCRIPT_IDN);
                }

                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// The path is joined by plain concatenation, so DB.LDMainPath must end with a path
        /// separator for the result to be a folder inside it.
        /// </summary>
        private string GetScriptsDirectoryPath() {
            return DB.LDMainPath + "scripts\\";
        }

        /// <summary>
        /// Moves a script the other way from WriteScriptToDisk: it stores the file name without
        /// directory and the contents in CUSTOM_SCRIPT, then deletes the file. Empty contents, from
        /// an empty file or a failed read, give -1 and leave the file in place. A failed delete
        /// still returns the new id.
        /// </summary>
        [MTAThread]
        public int WriteScriptToDB(string FILE_PATH) {
            try {
                string SCRIPT_FILENAME = Path.GetFileName(FILE_PATH);
                string SCRIPT_CONTENTS = ReadScriptFromDisk(FILE_PATH);

                if (SCRIPT_CONTENTS != "") {
                    int idn = ((Database)DBCache.db).ExecuteInsert(
                        "CUSTOM_SCRIPT", new string[] { "SCRIPT_FILENAME", "SCRIPT_CONTENTS" },
                        new object[] { SCRIPT_FILENAME, SCRIPT_CONTENTS });
                    DeleteScriptFromDisk(FILE_PATH);
                    return idn;
                }
                else {
                    return -1;
                }
            }
            catch (Exception e) {
                ProcessException(e);
                return -1;
            }
        }

        /// <summary>
        /// The result ends with a newline even when the file did not, and every line break becomes
        /// Environment.NewLine. A read error gives "", which WriteScriptToDB handles like an empty
        /// file.
        /// </summary>
        protected string ReadScriptFromDisk(string FILE_PATH) {
            try {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(FILE_PATH)) {
                    string SCRIPT_CONTENTS = "", line;
                    while ((line = sr.ReadLine()) != null) {
                        // ReadLine drops the line endings, so one is added back after each line.
                        SCRIPT_CONTENTS += line + Environment.NewLine;
                    }
                    return SCRIPT_CONTENTS;
                }
            }
            catch (Exception e) {
                ProcessException(e);
                return "";
            }
        }

        protected bool DeleteScriptFromDisk(string FILE_PATH) {
            try {
                FileInfo info = new FileInfo(FILE_PATH);
                info.Delete();
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The int id is formatted into the SQL text. WriteScriptToDisk reads the result through
        /// the table name CUSTOM_SCRIPT.
        /// </summary>
        [MTAThread]
        public bool ReadScriptFromDB(int CUSTOM_SCRIPT_IDN, out DataSet ds) {
            try {
                ds = ((Database)DBCache.db).ExecuteDataSet("Select SCRIPT_FILENAME, SCRIPT_CONTENTS From CUSTOM_SCRIPT Where CUSTOM_SCRIPT_IDN = " + CUSTOM_SCRIPT_IDN.ToString());
                return true;
            }
            catch (Exception e) {
                ds = new DataSet();
                ProcessException(e);
                return false;
            }
        }

        protected bool DeleteScriptFromDB(int CUSTOM_SCRIPT_IDN) {
            try {
                ((Database)DBCache.db).ExecuteDelete("CUSTOM_SCRIPT", CUSTOM_SCRIPT_IDN);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Follows task to configuration to schedule exe and returns that exe id; -1 on an
        /// exception.
        /// </summary>
        [MTAThread]
        public int GetExeIDForTask(int id) {
            try {
                return ((Database)DBCache.db).ExecuteScalarP("SELECT SE.LD_SCHEDULE_EXE_IDN from LD_SCHEDULE_EXE se, LD_TASK t, LD_TASK_CONFIG tc WHERE t.LD_TASK_IDN = ? AND t.LD_TASK_CONFIG_IDN = tc.LD_TASK_CONFIG_IDN AND tc.LD_SCHEDULE_EXE_IDN = se.LD_SCHEDULE_EXE_IDN", id);
            }
            catch (Exception e) {
                RollingLog.Log(string.Format("GetExeIDForTask Failed on ID {0}: {1}", id, e.Message));
                return -1;
            }
        }

        /// <summary>
        /// Returns a 2 by n string array for the configurations whose schedule exe has EXE_UNC
        /// DBRollup.exe: row 0 holds the config ids, row 1 the names, and column i belongs to one
        /// configuration. Example: configs (12, "Daily") and (15, "Weekly") give [0,0]="12",
        /// [0,1]="15", [1,0]="Daily", [1,1]="Weekly". An exception gives a 0 by 0 array.
        /// </summary>
        [MTAThread]
        public Array GetRollUpJobs() {
            try {
                int i = 0;
                ArrayList exesIdn = new ArrayList();
                ArrayList exesCFGNames = new ArrayList();
                Array exeIdnDescNames;

                string cmd = "Select ld_task_config.LD_TASK_CONFIG_IDN, ld_task_config.CFG_NAME From ld_task_config " +
                "inner join ld_schedule_exe on ld_task_config.LD_SCHEDULE_EXE_IDN = ld_schedule_exe.LD_SCHEDULE_EXE_IDN " +
                "Where EXE_UNC = ?";

                IDataReader reader = ((Database)DBCache.db).ExecuteReaderP(cmd, "DBRollup.exe");
                while (reader.Read()) {
                    exesIdn.Add(reader.GetValue(0).ToString());
                    exesCFGNames.Add(reader.GetValue(1).ToString());
                }

                //Creating a clean 2d array for the caller
                exeIdnDescNames = Array.CreateInstance(typeof(string), 2, exesCFGNames.Count);
                foreach (object idnName in exesIdn) {
                    exeIdnDescNames.SetValue(idnName.ToString(), 0, i);
                    i++;
                }
                i = 0;
                foreach (object idnName in exesCFGNames) {
                    exeIdnDescNames.SetValue(idnName.ToString(), 1, i);
                    i++;
                }


                reader.Close();

                return exeIdnDescNames;
            }
            catch (Exception e) {
                ProcessException(e);
                Array emptyResults = Array.CreateInstance(typeof(string), 0, 0);
                return emptyResults;
            }
        }

        [MTAThread]
        public bool GetComputerI18NName(out string bnfComputerName) {
            bnfComputerName = "";
            try {
                bnfComputerName = DBCache.db.IDal.GetComputerI18NName(((Database)DBCache.db).ConnectionString);
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Sets the id the UserID getter returns; 0 or a negative value brings back the registry
        /// lookup.
        /// </summary>
        [MTAThread]
        public void SetCurrentConsoleUserIdn(int userId) {
            this.UserID = userId;
        }

        /// <summary>
        /// Loads every bound adapter of the computer into _boundAadapterTab and returns the first
        /// address; FindNextBoundAdapterAddress returns the rest.
        /// </summary>
        [MTAThread]
        public bool FindFirstBoundAdapterAddress(int objectId, out BoundAdapterAddress boundAdapterAddress) {
            try {
                _boundAadapterTab.Get().Table = ((Database)DBCache.db).ExecuteDataTableP(
                    "SELECT PhysAddress, IPAddress, SubnetMask FROM boundadapter WHERE Computer_Idn=?", objectId);

                return FindNextBoundAdapterAddress(out boundAdapterAddress);
            }
            catch (Exception e) {
                boundAdapterAddress = new BoundAdapterAddress();
                ProcessException(e);
                return false;
            }
        }

        [MTAThread]
        public bool FindNextBoundAdapterAddress(out BoundAdapterAddress boundAdapterAddress) {
            boundAdapterAddress = new BoundAdapterAddress();

            ThreadTable.IncrementingDataTable inTable = _boundAadapterTab.Get();
            try {
                if (inTable.IsEnd) {
                    _boundAadapterTab.Release();
                    return false;
                }

                DataRow row = inTable.GetNextRow();

                // Only the IP address is unpadded; the MAC and subnet mask come back trimmed but
                // otherwise as stored.
                boundAdapterAddress.macAddress = Convert.ToString(row["PhysAddress"]).Trim();
                boundAdapterAddress.ipAddress = IpAddressString.Unpad(Convert.ToString(row["IPAddress"]).Trim());
                boundAdapterAddress.subnetMask = Convert.ToString(row["SUBNETMASK"]).Trim();

                return true;
            }
            catch {
                _boundAadapterTab.Release();
                return false;
            }
        }

        [MTAThread]
        public bool ConnectToDatabaseIfNeeded() {
            return ((Database)DBCache.db).CanAccess;
        }

        /// <summary>
        /// Returns the first query that has target tasks. When GetQueryTargets finds none for the
        /// current query, FindNextTargetedQuery is tried, and it recurses the same way. Each query
        /// without targets adds one level of recursion, until one with targets or the end of
        /// _queryTable.
        /// </summary>
        [MTAThread]
        public bool FindFirstTargetedQuery(out QUERY_TGT_APM_DATA queryData) {
            queryData = new QUERY_TGT_APM_DATA();

            bool bOk = FindFirstQuery(out queryData.apmQuery);

            if (!bOk) {
                return false;
            }

            return GetQueryTargets(ref queryData) || FindNextTargetedQuery(out queryData);
        }

        [MTAThread]
        public bool FindNextTargetedQuery(out QUERY_TGT_APM_DATA queryData) {
            queryData = new QUERY_TGT_APM_DATA();

            bool bOk = FindNextQuery(out queryData.apmQuery);

            if (!bOk) {
                return false;
            }

            return GetQueryTargets(ref queryData) || FindNextTargetedQuery(out queryData);
        }

        /// <summary>
        /// Reads QUERY_IDN and QUERY_TYPE from every LD_TASK row in task order without DISTINCT, so
        /// a query used by several tasks comes up once per task.
        /// </summary>
        public bool FindFirstQuery(out QUERY_APM_DATA queryData) {
            try {
                _queryTable.Get().Table = ((Database)DBCache.db).ExecuteDataTable(
                     "SELECT QUERY_IDN, QUERY_TYPE from LD_TASK order by LD_TASK_IDN");
                return FindNextQuery(out queryData);
            }
            catch (Exception e) {
                _queryTable.Release();
                queryData = new QUERY_APM_DATA();
                ProcessException(e);
                return false;
            }
        }

        public bool FindNextQuery(out QUERY_APM_DATA queryData) {
            queryData = new QUERY_APM_DATA();
            try {
                if (_queryTable.Get().IsEnd) {
                    _queryTable.Release();
                    return false;
                }

                DataRow iterRow = _queryTable.Get().GetNextRow();
                if (iterRow == null) {
                    return false;
                }

                queryData.queryid = Convert.ToInt32(iterRow["QUERY_IDN"]);
                queryData.query_type = Convert.ToInt32(iterRow["QUERY_TYPE"]);

                // For query_type 2 the details are loaded from APM_POLICY_QUERY; other types carry
                // only the id and type.
                if (queryData.query_type == 2) {
                    DataRow row = ((Database)DBCache.db).ExecuteRowP("SELECT * FROM APM_POLICY_QUERY WHERE APM_POLICY_QUERY_IDN = ?", queryData.queryid);

                    queryData.ldap_server_id = Convert.ToInt32(row["LDAP_SERVER_DBID"]);
                    queryData.query_name = Convert.ToString(row["QUERY_NAME"]).Trim();
                    queryData.queryRootData = Convert.ToString(row["QUERYROOT"]).Trim();
                    queryData.queryData = row["QUERYCMD"].ToString().Trim();
                }
                return true;
            }
            catch (Exception e) {
                _queryTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Fills policyTgtIds with every task that uses this query id and type. It returns false
        /// when there are none, which moves the targeted-query enumeration on to the next query.
        /// </summary>
        private bool GetQueryTargets(ref QUERY_TGT_APM_DATA queryData) {
            ArrayList alIds = new ArrayList();
            try {
                DataTable rows = ((Database)DBCache.db).ExecuteDataTableP("SELECT LD_TASK_IDN FROM LD_TASK WHERE QUERY_IDN = ? AND QUERY_TYPE = ?",
                    queryData.apmQuery.queryid, queryData.apmQuery.query_type);

                if (rows != null && rows.Rows.Count > 0) {
                    foreach (DataRow row in rows.Rows) {
                        alIds.Add(Convert.ToInt32(row["LD_TASK_IDN"]));
                    }

                    queryData.policyTgtIds = new int[alIds.Count];
                    alIds.CopyTo(queryData.policyTgtIds);

                    return true;
                }
                else {
                    return false;
                }
            }
            catch (Exception e) {
                ProcessException(e);
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Loads the APM policy users that LD_LDAP_TARGETS links to the task into _tgUserTable. The
        /// monitor on this instance is held for the whole call, and FindNextTgUser takes it again;
        /// a .NET monitor allows this for the thread that already holds it.
        /// </summary>
        [MTAThread]
        public bool FindFirstTgUser(int taskId, out USER_APM_DATA apmUserData) {
            Monitor.Enter(this);

            RollingLog.Log("FindFirstTgUser: poltgid={0}", taskId);

            try {
                string inner = " APU.APM_POLICY_USERS_IDN, APU.USER_NAME, APU.OBJECT_TYPE ";
                string q = "SELECT" + inner + "FROM APM_POLICY_USERS APU, LD_LDAP_TARGETS LD WHERE " +
                    "  LD.LD_TASK_IDN = ? AND " +
                    "  APU.APM_POLICY_USERS_IDN = LD.APM_POLICY_USERS_IDN";

                _tgUserTable.Get().Table = ((Database)DBCache.db).ExecuteDataTableP(q, taskId);
                return FindNextTgUser(out apmUserData);
            }
            catch (Exception e) {
                _tgUserTable.Release();
                apmUserData = new USER_APM_DATA();
                ProcessException(e);
                RollingLog.Log("FindFirstTgUser: exiting, {0}", e.ToString());

                return false;
            }
            finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// OBJECT_TYPE is cast straight to LDAP_OBJECT_TYPE, and C# allows a number outside the
        /// enum in that cast.
        /// </summary>
        private bool FillTgUserDataFromRow(DataRow row, ref USER_APM_DATA apmData) {
            if (row == null)
                return false;

            apmData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
            apmData.szUserName = row["USER_NAME"].ToString().Trim();
            apmData.objectType = (LDAP_OBJECT_TYPE)Convert.ToInt32(row["OBJECT_TYPE"]);

            return true;
        }

        [MTAThread]
        public bool FindNextTgUser(out USER_APM_DATA apmUserData) {
            Monitor.Enter(this);
            apmUserData = new USER_APM_DATA();

            try {
                if (_tgUserTable.Get().IsEnd) {
                    _tgUserTable.Release();
                    return false;
                }

                DataRow row = _tgUserTable.Get().GetNextRow();

                return FillTgUserDataFromRow(row, ref apmUserData);
            }
            catch (Exception e) {
                _tgUserTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
            finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Reads the query id and type of one task, and for type 2 also the APM_POLICY_QUERY
        /// details. A missing task or query row throws into the catch and gives false.
        /// </summary>
        [MTAThread]
        public bool GetQuery(int taskIdn, out QUERY_APM_DATA queryData) {
            queryData = new QUERY_APM_DATA();
            try {
                string q = "SELECT QUERY_TYPE, QUERY_IDN FROM LD_TASK WHERE LD_TASK_IDN = ?";

                DataRow ldaptaskrow = ((Database)DBCache.db).ExecuteRowP(q, taskIdn);
                queryData.queryid = Convert.ToInt32(ldaptaskrow["QUERY_IDN"]);
                queryData.query_type = Convert.ToInt32(ldaptaskrow["QUERY_TYPE"]);

                if (queryData.query_type == 2) {
                    DataRow row = ((Database)DBCache.db).ExecuteRowP("SELECT * FROM APM_POLICY_QUERY WHERE APM_POLICY_QUERY_IDN = ?", queryData.queryid);
                    queryData.ldap_server_id = Convert.ToInt32(row["LDAP_SERVER_DBID"]);
                    queryData.query_name = Convert.ToString(row["QUERY_NAME"]).Trim();
                    queryData.queryRootData = Convert.ToString(row["QUERYROOT"]).Trim();
                    queryData.queryData = row["QUERYCMD"].ToString().Trim();
                }
                return true;
            }
            catch (Exception e) {
                ProcessException(e);
                return false;
            }
        }

        /// <summary>
        /// Enumerates the task's target computers in ascending id order through _tgMachineTable.
        /// Errors are logged only, without ProcessException.
        /// </summary>
        [MTAThread]
        public bool FindFirstTgMachine(int taskId, out MACH_APM_DATA apmMachData) {
            apmMachData = new MACH_APM_DATA();
            try {
                string sel =
                    "SELECT C.DEVICEID, C.DISPLAYNAME, C.DEVICENAME, C.COMPUTER_IDN FROM COMPUTER C, LD_TASK_MACHINE M WHERE M.LD_TASK_IDN = ? AND M.COMPUTER_IDN = C.COMPUTER_IDN ORDER BY C.COMPUTER_IDN ASC";

                _tgMachineTable.Get().Table = ((Database)DBCache.db).ExecuteDataTableP(sel, taskId);

                return FindNextTgMachine(out apmMachData);
            }
            catch (Exception e) {
                _tgMachineTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }
        [MTAThread]
        public bool FindNextTgMachine(out MACH_APM_DATA apmMachData) {
            apmMachData = new MACH_APM_DATA();
            try {
                if (_tgMachineTable.Get().IsEnd) {
                    _tgMachineTable.Release();
                    return false;
                }

                DataRow row = _tgMachineTable.Get().GetNextRow();

                apmMachData.obj_root_idn = Convert.ToInt32(row["COMPUTER_IDN"]);
                apmMachData.deviceId = row["DEVICEID"].ToString().Trim();
                apmMachData.displayName = row["DISPLAYNAME"].ToString().Trim();
                apmMachData.deviceName = row["DEVICENAME"].ToString().Trim();
                return true;
            }
            catch (Exception e) {
                _tgMachineTable.Release();
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the first task id whose configuration runs DBRollup.exe, and
        /// FindNextRollupTaskId returns the rest. -1 marks both the end and an error.
        /// </summary>
        [MTAThread]
        public int FindFirstRollupTaskId() {
            try {
                string sql = "SELECT ld_task.LD_TASK_IDN, ld_task.TASK_NAME FROM ld_task, ld_task_config " +
                    "INNER JOIN ld_schedule_exe ON ld_task_config.LD_SCHEDULE_EXE_IDN = ld_schedule_exe.LD_SCHEDULE_EXE_IDN " +
                    "WHERE ld_task.LD_TASK_CONFIG_IDN = ld_task_config.LD_TASK_CONFIG_IDN AND EXE_UNC = ?";

                _rollupTasksTable.Get().Table = ((Database)DBCache.db).ExecuteDataTableP(sql, "DBRollup.exe");

                return FindNextRollupTaskId();
            }
            catch (Exception e) {
                _rollupTasksTable.Release();
                RollingLog.Log(e.ToString());
                return -1;
            }
        }

        [MTAThread]
        public int FindNextRollupTaskId() {
            try {
                if (_rollupTasksTable.Get().IsEnd) {
                    _rollupTasksTable.Release();
                    return -1;
                }

                DataRow row = _rollupTasksTable.Get().GetNextRow();
                return Convert.ToInt32(row["LD_TASK_IDN"]);
            }
            catch (Exception e) {
                _rollupTasksTable.Release();
                RollingLog.Log(e.ToString());
                return -1;
            }
        }

        public string[] AssociatedDistributionPackages(int queryId) {
            return Task.AssociatedDistributionPackages(DBCache.db, queryId);
        }

        /// <summary>
        /// Passes QUERYTYPE.FILE_SUMMARY to Task.AssociatedDistributionTasks, while
        /// LDAPAssociatedDistributionTasks passes QUERYTYPE.LDAP.
        /// </summary>
        public string[] AssociatedDistributionTasks(int queryId) {
            return Task.AssociatedDistributionTasks(DBCache.db, queryId, (int)QUERYTYPE.FILE_SUMMARY);
        }

        /// <summary>
        /// Returns true on every path that does not throw; exceptions from
        /// Task.AssociatedDistributionTasks reach the caller.
        /// </summary>
        [MTAThread]
        public bool LDAPAssociatedDistributionTasks(int ldapQueryId, out string[] tasks) {
            tasks = Task.AssociatedDistributionTasks(DBCache.db, ldapQueryId, (int)QUERYTYPE.LDAP);
            return true;
        }

        [MTAThread]
        public void ResetTasksOnStart() {
            // For crash recovery purposes, set STARTED tasks to be CONNECTED
            ((Database)DBCache.db).ExecuteNonQueryP("UPDATE LD_TASK SET TASK_STATUS = ? WHERE TASK_STATUS = ?",
                (int)STATUS.CONNECTED, (int)STATUS.STARTED);
        }

        /// <summary>
        /// One distinct client time-zone setting among a task's targets: timeZone is the text from
        /// PWM_CLIENT_INFO and bInDaylightSaving its daylight flag. GetNextApplicableTimeZone fills
        /// delta and tzInfo on the entries it keeps.
        /// </summary>
        public class TargetedTimeZone {
            public string timeZone;
            public bool bInDaylightSaving;
            public TimeSpan delta;
            public TimeZoneInfo tzInfo;
        }

        /// <summary>
        /// Returns each distinct pair of time-zone text and daylight flag among the task's target
        /// computers. The array is empty when no target has client info; null when the query
        /// throws.
        /// </summary>
        private TargetedTimeZone[] GetTimeZonesForTargets(int taskId) {
            try {
                string sql = "select distinct TIME_ZONE, DAYLIGHT_SAVING from PWM_CLIENT_INFO pci " +
                             "join LD_TASK_MACHINE tm on tm.COMPUTER_IDN=pci.Computer_Idn and tm.LD_TASK_IDN=?";

                DataTable timeZoneTable = ((Database)DBCache.db).ExecuteDataTableP(sql, taskId);
                if (timeZoneTable != null && timeZoneTable.Rows != null) {
                    return timeZoneTable.AsEnumerable().Select((Func<DataRow, TargetedTimeZone>)(row => {
                        return new TargetedTimeZone() {
                            timeZone = row.GetString("TIME_ZONE"),
                            bInDaylightSaving = row.GetBool("DAYLIGHT_SAVING")
                        };
                    })).ToArray();
                }
            }
            catch (Exception e) {
                RollingLog.Log(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Skips the first three characters and splits the rest at the first colon. Example:
        /// "GMT+05:30" gives hour "+05" and minutes "30". Without a colon both stay "0", which
        /// GetClientTimeZoneInfo reads as a zero offset.
        /// </summary>
        private void GetHourAndMinutes(string time, ref string hour, ref string min) {
            int inx = time.IndexOf(':');
            hour = "0";
            min = "0";
            if (inx > 0) {
                hour = time.Substring(3, inx - 3);
                min = time.Substring(inx + 1);
            }
        }

        /// <summary>
        /// Turns the text into an offset and picks a system time zone with that base offset. With
        /// the daylight flag set it takes the first one in daylight saving at dt; otherwise the
        /// first one not in daylight saving at dt; failing both, the first zone with that offset.
        /// An offset that no system zone has leaves tzis empty, and tzis[0] throws to the caller.
        /// </summary>
        private TimeZoneInfo GetClientTimeZoneInfo(TargetedTimeZone targtedTZ, DateTime dt) {
            string hour = "0";
            string min = "0";
            GetHourAndMinutes(targtedTZ.timeZone, ref hour, ref min);
            // With a negative hour the minutes take the same sign. Example: "GMT-03:30" gives
            // TimeSpan(-3, -30, 0), which is -3:30.
            int minutes = Convert.ToInt32(min);
            TimeSpan ts = new TimeSpan(Convert.ToInt32(hour), hour.Trim().StartsWith("-") ? -minutes : minutes, 0);

            TimeZoneInfo[] tzis = TimeZoneInfo.GetSystemTimeZones().Where(tzInfo => {
                return tzInfo.BaseUtcOffset == ts;
            }).ToArray();

            foreach (TimeZoneInfo tzi in tzis) {
                if (targtedTZ.bInDaylightSaving) {
                    if (tzi.SupportsDaylightSavingTime && tzi.IsDaylightSavingTime(dt)) {
                        return tzi;
                    }
                }
                else {
                    if (!tzi.IsDaylightSavingTime(dt)) {
                        return tzi;
                    }
                }
            }

            return tzis[0];
        }

        /// <summary>
        /// Returns the local time at which the client zone's clock shows initTime's clock time.
        /// delta is local time minus client time. Example with local UTC+1 and initTime 09:00: a
        /// UTC-5 client shows 03:00, delta is 6 hours and the result is 15:00. A UTC+5:30 client
        /// shows 13:30, delta is -4:30, and the negative delta moves the result to 04:30 the next
        /// day.
        /// </summary>
        private DateTime GetNextScheduleTime(DateTime initTime, TimeZoneInfo tz) {
            DateTime timeInClient = TimeZoneInfo.ConvertTime(initTime, TimeZoneInfo.Local, tz);
            TimeSpan delta = initTime - timeInClient;

            if (delta.Hours < 0) {
                timeInClient = initTime + new TimeSpan(24, 0, 0) + delta;
            }
            else {
                timeInClient = initTime + delta;
            }

            return timeInClient;
        }

        /// <summary>
        /// Picks the target zone whose next schedule time is the nearest not before now, within 30
        /// hours, and returns its TimeZoneInfo. Returns null when every zone's time has passed or
        /// lies further out. tName names the entries kept in tzFound.
        /// </summary>
        public TimeZoneInfo GetNextApplicableTimeZone(DateTime now, DateTime initStart, TargetedTimeZone[] timeZones, ref string tName) {
            TimeSpan delta;
            DateTime tmpTime;
            TimeSpan minDelta = new TimeSpan(30, 0, 0);
            TimeZoneInfo retTz = null;
            TimeZoneInfo tzInfo;
            List<TargetedTimeZone> tzFound = new List<TargetedTimeZone>();
            tName = string.Empty;

            foreach (TargetedTimeZone tz in timeZones) {
                tzInfo = GetClientTimeZoneInfo(tz, initStart);
                tmpTime = GetNextScheduleTime(initStart, tzInfo);
                delta = tmpTime - now;
                if (delta.TotalHours < 0) {
                    continue;
                }

                if (minDelta >= delta) {
                    // minDelta becomes this delta plus 3 seconds, so a later zone within 3 seconds
                    // of the current best still qualifies and replaces it in retTz.
                    minDelta = delta + new TimeSpan(0, 0, 3);
                    retTz = tzInfo;
                    TargetedTimeZone tmpV = tzFound.Find(
                        (t) => {
                            return t.timeZone == tz.timeZone && t.bInDaylightSaving == tz.bInDaylightSaving;
                        });

                    // A setting already in tzFound with the same text and daylight flag is not
                    // added twice. A new one first removes kept entries with a larger delta, so
                    // tzFound holds the nearest ones. The caller's TargetedTimeZone objects are
                    // updated in place.
                    if (tmpV == null) {
                        tz.tzInfo = tzInfo;
                        tz.delta = delta;

                        if (tzFound.Count == 0) {
                            tzFound.Add(tz);
                        }
                        else {
                            tzFound.RemoveAll((t) => {
                                return t.delta > delta;
                            });

                            tzFound.Add(tz);
                        }
                    }
                }
            }

            // When daylight saving applies, on the local zone or, if the local zone has none, on a
            // kept entry, tName joins every kept entry's text, followed by "+" for daylight and
            // "-" otherwise. Example: kept entries A with daylight and B without give "A+B-".
            // Otherwise tName is the first kept entry's text.
            if (TimeZoneInfo.Local.SupportsDaylightSavingTime) {
                if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now)) {
                    string combinedTZ = string.Empty;
                    tzFound.ForEach((t) => {
                        combinedTZ += t.bInDaylightSaving ? t.timeZone + "+" : t.timeZone + "-";});                        
                    tName = combinedTZ;
                }
                else if (tzFound.Count > 0) {
                    tName = tzFound[0].timeZone;
                }
            }
            else {
                if (tzFound.Exists((t) => { return t.bInDaylightSaving && t.tzInfo.IsDaylightSavingTime(DateTime.Now); })) {
                    string combinedTZ = string.Empty;
                    tzFound.ForEach((t) => {
                        combinedTZ += t.bInDaylightSaving && t.tzInfo.IsDaylightSavingTime(DateTime.Now) ? t.timeZone + "+" : t.timeZone + "-";});
                    tName = combinedTZ;
                }
                else if (tzFound.Count > 0) {
                    tName = tzFound[0].timeZone;
                }
            }

            return retTz;
        }

        /// <summary>
        /// Computes the next start as the local time at which the nearest upcoming target zone
        /// reaches initialStart's clock time, and gets tzName from GetNextApplicableTimeZone. False
        /// when the zones cannot be read, when none is still ahead of now, or on an exception.
        /// </summary>
        public bool NextStartForTimeZoneAwareTask(int taskId, DateTime now, DateTime initialStart, out DateTime nextStart, out string tzName) {
            nextStart = new DateTime();
            tzName = string.Empty;

            try {
                TargetedTimeZone[] timeZones = GetTimeZonesForTargets(taskId);
                if (timeZones == null) {
                    RollingLog.Log("NextStartForTimeZoneAwareTask: failed get timezones.");
                    return false;
                }

                TimeZoneInfo tzInfo = GetNextApplicableTimeZone(now, initialStart, timeZones, ref tzName);
                if (tzInfo == null) {
                    RollingLog.Log("NextStartForTimeZoneAwareTask: done all time zone");
                    return false;
                }

                nextStart = GetNextScheduleTime(initialStart, tzInfo);
                return true;
            }
            catch (Exception e) {
                RollingLog.Log("NextStartForTimeZoneAwareTask: {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Any non-empty TIMEZONE_AWARE text marks the task as time-zone aware. A missing task row
        /// or a read error gives false.
        /// </summary>
        public bool IsTimeZoneAwareTask(int taskId) {
            try {
                string q = "select TIMEZONE_AWARE from ld_task where ld_task_idn=?";
                DataRow dr = ((Database)DBCache.db).ExecuteRowP(q, taskId);
                return dr.GetString("TIMEZONE_AWARE") != string.Empty;
            }
            catch (Exception e) {
                RollingLog.Log(e.Message);
                return false;
            }
        }

        private string GetTimeZoneForTargetLoading(DateTime now, DateTime initStart, string[] timeZones) {
            string retTzName = string.Empty;

            DateTime tmpTime;
            TimeSpan delta;
            TimeSpan minDelta = new TimeSpan(30, 0, 0);
            TimeZoneInfo retTz;
            foreach (TimeZoneInfo tzInfo in TimeZoneInfo.GetSystemTimeZones()) {
                tmpTime = GetNextScheduleTime(initStart, tzInfo);
                delta = tmpTime - now;
                if (Math.Abs(minDelta.TotalSeconds) > Math.Abs(delta.TotalSeconds)) {
                    minDelta = delta;
                    retTz = tzInfo;
                }
            }

            return retTzName;
        }

        /// <summary>
        /// Task ids below 1 give an empty sequence without a query. The result is a deferred LINQ
        /// query over a table that is already loaded, so the GetInt conversions run when the caller
        /// enumerates, outside this try.
        /// </summary>
        public IEnumerable<Int32> GetMachineIdsForTask(int iTaskId) {
            if (iTaskId < 1) {
                return Enumerable.Empty<Int32>();
            }

            try {
                string sql = "select distinct ltm.COMPUTER_IDN as ID from LD_TASK_MACHINE ltm where ltm.LD_TASK_IDN = ?";

                DataTable rows = DBCache.db.ExecuteDataTableP(sql, iTaskId);

                return
                        from   row in rows.AsEnumerable()
                        select row.GetInt("ID");
            }
            catch (Exception e) {
                RollingLog.Log("TaskApi.GetMachineIdsForTask: Got an exception trying to get machine ids for task [{0}], exception was: [{1}]",
                                            iTaskId, e.Message);
                return Enumerable.Empty<Int32>();
            }
        }

        /// <summary>
        /// Lists the LD_ASYNC_REPLY task ids whose LD_TASK status is one of the numbers in
        /// readyStatuses, which ListToCSV writes into the SQL. The WHERE test on
        /// ld_task.task_status drops reply rows without a matching task, since their NULL status
        /// matches no list entry. On an exception tasks is null.
        /// </summary>
        [MTAThread]
        public void FindAllAsyncReplyReadyTasks(out int[] tasks) {
            List<int> readyStatuses = new List<int>() { 2, 3, 4, 5, 6, 7, 8, 11, 15 };
            string cmd = string.Format("select ld_async_reply.ld_task_idn from ld_async_reply left outer join ld_task on ld_async_reply.ld_task_idn = ld_task.ld_task_idn where ld_task.task_status in ({0})",
                GenericListTools.ListToCSV(readyStatuses));
            try {
                tasks = ((Database)DBCache.db).ExecuteDataTable(cmd).AsEnumerable().Select(row => row.GetInt("ld_task_idn")).ToArray();
            }
            catch (Exception e) {
                RollingLog.Log("FindAllAsyncReplyReadyTasks: Got an exception trying to find all ld_async_reply ready tasks, exception was [{0}]", e.Message);
                tasks = null;
            }
        }

        [MTAThread]
        public void DeleteAsyncReplyReadyTask(int taskId) {
            try {
                ((Database)DBCache.db).ExecuteNonQueryP("delete from ld_async_reply where ld_task_idn = ?", taskId);
            }
            catch (Exception e) {
                RollingLog.Log("DeleteAsyncReplyReadyTask: Got an exception trying to delete task [{0}] from the ld_async_reply table, exception was [{1}]",
                                taskId, e.Message);
            }
        }

        /// <summary>
        /// Adds one entry per package with a non-zero DiscardPeriodHours, named by the last segment
        /// of FULL_PATH: after the last '/', or after the last backslash when there is no '/'.
        /// Example: "pkgs/tools/setup.exe" gives "setup.exe". A separator at position 0 leaves the
        /// name unchanged, and empty names are not added.
        /// </summary>
        private bool GetPackageRetainFiles(List<RetainFileInfo> fileList) {
            bool bRet = true;
            try {
                RetainFileInfo fileInfo = new RetainFileInfo();
                string sql = "select ps.FULL_PATH, p.DiscardPeriodHours from PACKAGE_FILES_HASH ps, PACKAGE p " +
                    "where p.PACKAGE_FILES_HASH_IDN = ps.PACKAGE_FILES_HASH_IDN and p.DiscardPeriodHours <> 0";
                DataTable fileTable = ((Database)DBCache.db).ExecuteDataTable(sql);
                foreach (DataRow row in fileTable.Rows) {
                    fileInfo.DiscardPeriodHours = row.GetInt("DiscardPeriodHours", 0);
                    fileInfo.FileName = row.GetString("FULL_PATH");
                    if (!string.IsNullOrEmpty(fileInfo.FileName)) {
                        int index = fileInfo.FileName.LastIndexOf('/');
                        if (index < 0) {
                            index = fileInfo.FileName.LastIndexOf('\\');
                        }
                        if (index > 0) {
                            fileInfo.FileName = fileInfo.FileName.Substring(index + 1);
                        }
                    }
                    if (!string.IsNullOrEmpty(fileInfo.FileName)) {
                        fileList.Add(fileInfo);
                    }
                }
            }
            catch (Exception e) {
                RollingLog.Log("GetPackageRetainFiles: exception - ex={0}", e.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Selects patches whose DiscardPeriodHours equals 43800. For those with a UniqueFilename,
        /// the file name is the part of URL after its last '/'. Each added entry carries 43800 as
        /// its period.
        /// </summary>
        private bool GetPatchRetainFiles(List<RetainFileInfo> fileList) {
            bool bRet = true;
            RetainFileInfo fileInfo = new RetainFileInfo();
            try {
                DataTable patchTable = ((Database)DBCache.db).ExecuteDataTable("select UniqueFilename, URL from Patch where DiscardPeriodHours=43800");
                foreach (DataRow row in patchTable.Rows) {
                    fileInfo.FileName = row.GetString("UniqueFilename");
                    if (!string.IsNullOrEmpty(fileInfo.FileName)) {
                        fileInfo.FileName = row.GetString("URL");
                        int index = fileInfo.FileName.LastIndexOf('/');
                        if (index > 0) {
                            fileInfo.FileName = fileInfo.FileName.Substring(index + 1);
                        }
                    }
                    if (!string.IsNullOrEmpty(fileInfo.FileName)) {
                        fileInfo.DiscardPeriodHours = 43800;
                        fileList.Add(fileInfo);
                    }
                }
            }
            catch (Exception e) {
                RollingLog.Log("GetPatchRetainFiles: exception - ex={0}", e.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Package entries come first, then patch entries. Each helper logs its own failure and its
        /// result is ignored, so the array holds whatever was gathered.
        /// </summary>
        public RetainFileInfo[] GetRetainInCacheFiles() {
            List<RetainFileInfo> fileList = new List<RetainFileInfo>();
            GetPackageRetainFiles(fileList);
            GetPatchRetainFiles(fileList);
            return fileList.ToArray();
        }

        /// <summary>
        /// Writes one MACHINE_DATA into the inventory tables. Its properties turn empty strings
        /// into null, and throughout Update null means leave that column alone. An objid above 0
        /// selects the existing computer; any other value creates one.
        /// </summary>
        public class MachineDataClass {
            private MACHINE_DATA _md;

            /// <summary>
            /// Null or empty becomes null, the one marker the rest of the class tests for.
            /// </summary>
            static string IsValidData(string s) {
                if (s != null && s.Length > 0) {
                    return s;
                }
                return null;
            }

            private int ComputerIdn {
                get { return _md.objid; }
                set { _md.objid = value; }
            }
            public string DeviceId {
                get { return IsValidData(_md.szDeviceID); }
            }
            public string HostName {
                get { return IsValidData(_md.szHostName); }
            }
            public string DeviceName {
                get { return IsValidData(_md.szNetBIOSName); }
            }
            /// <summary>
            /// Padded, the form in which Tcp.Address is stored and searched.
            /// </summary>
            public string IpAddress {
                get { return IpAddressString.Pad(IsValidData(_md.szIP)); }
            }
            public string DisplayName {
                get { return IsValidData(_md.szDisplayName); }
            }
            public string LoginName {
                get { return IsValidData(_md.szLoginName); }
            }
            public string MacAddress {
                get { return IsValidData(_md.szMACAddress); }
            }
            public string InventoryServer {
                get { return IsValidData(_md.szInventoryServer); }
            }
            public string Type {
                get { return IsValidData(_md.szType); }
            }
            public string ScanType {
                get { return IsValidData(_md.szScanType); }
            }
            public string SubnetMask {
                get { return IsValidData(_md.szIPSubnetMask); }
            }

            /// <summary>
            /// _db, _columns and _values hold state for one Update call only.
            /// </summary>
            Database _db;
            ArrayList _columns = new ArrayList();
            ArrayList _values = new ArrayList();

            public MachineDataClass(MACHINE_DATA machData) {
                _md = machData;
            }

            /// <summary>
            /// Writes Computer first, because every other table needs its id. Then comes
            /// NetworkSoftware, whose id the Tcp and BoundAdapter rows reference, then Tcp, then
            /// BoundAdapter when a MAC is known. Returns the computer id, or 0 when a step fails or
            /// anything throws. The finally block sets the lists and _db to null, so each instance
            /// serves one Update; every caller in this class creates a new one.
            /// </summary>
            public int Update(Database database) {
                try {
                    _columns.Clear();
                    _values.Clear();
                    _db = database;

                    // Only non-null values become columns, so an update never blanks a stored
                    // column and an insert leaves absent columns unset.
                    AddColumn("DeviceId", DeviceId);
                    AddColumn("DeviceName", DeviceName);
                    AddColumn("DisplayName", DisplayName);
                    AddColumn("LoginName", LoginName);
                    AddColumn("InventoryServer", InventoryServer);
                    AddColumn("Type", Type);
                    AddColumn("ScanType", ScanType);

                    UpdateComputerTable();

                    int networkSoftwareIdn;
                    if (!UpdateNetworkSoftwareTable(out networkSoftwareIdn)) {
                        return 0;
                    }

                    if (!UpdateTCPTable(networkSoftwareIdn)) {
                        return 0;
                    }

                    // Deleting and then inserting leaves the computer with exactly one
                    // BoundAdapter row, AdapterNo 0, holding this MAC and mask. Without a MAC the
                    // existing rows stay.
                    if (MacAddress != null) {
                        // Do bound adapter upsert
                        _db.ExecuteNonQueryP("DELETE FROM BoundAdapter WHERE Computer_Idn = ?", ComputerIdn);

                        if (_db.ExecuteInsertP("BoundAdapter", new string[] { "Computer_Idn", "NetworkSoftware_Idn", "PhysAddress", "AdapterNo", "SubnetMask" },
                            new object[] { ComputerIdn, networkSoftwareIdn, MacAddress, 0, SubnetMask }) <= 0) {
                            return 0;
                        }
                    }

                    return ComputerIdn;
                }
                catch (Exception e) {
                    RollingLog.Log(e.ToString());
                    return 0;
                }
                finally {
                    _columns = null;
                    _values = null;
                    _db = null;
                }
            }

            /// <summary>
            /// Keeps _columns and _values index-aligned, as ExecuteUpdateP and ExecuteInsertP
            /// receive them as parallel arrays.
            /// </summary>
            protected void AddColumn(string columnName, object theValue) {
                if (theValue == null) {
                    return;
                }

                _columns.Add(columnName);
                _values.Add(theValue);
            }

            /// <summary>
            /// Updates by the known id, or inserts and stores the new id in the wrapped data; later
            /// steps read it through ComputerIdn.
            /// </summary>
            protected int UpdateComputerTable() {
                if (ComputerIdn > 0) {
                    _db.ExecuteUpdateP("Computer", (string[])_columns.ToArray(typeof(string)), _values.ToArray(), ComputerIdn);
                }
                else {
                    ComputerIdn = _db.ExecuteInsertP("Computer", (string[])_columns.ToArray(typeof(string)), _values.ToArray());
                }

                return ComputerIdn;
            }

            /// <summary>
            /// Uses the computer's NetworkSoftware row, inserting one with the MAC (which may be
            /// null) when none exists. An existing row gets a new NicAddress only when a MAC is
            /// given. The out id feeds Tcp and BoundAdapter; false when the insert yields no id
            /// above 0.
            /// </summary>
            protected bool UpdateNetworkSoftwareTable(out int networkSoftwareIdn) {
                networkSoftwareIdn = _db.ExecuteScalarP("SELECT NetworkSoftware_Idn FROM NetworkSoftware WHERE Computer_Idn = ?", ComputerIdn);
                if (networkSoftwareIdn <= 0) {
                    networkSoftwareIdn = _db.ExecuteInsertP("NetworkSoftware", new string[] { "Computer_Idn", "NicAddress" }, new object[] { ComputerIdn, MacAddress });
                }
                else if (MacAddress != null) {
                    _db.ExecuteUpdateP("NetworkSoftware", new string[] { "NicAddress" }, new object[] { MacAddress }, networkSoftwareIdn);
                }
                else {
                    return true;
                }

                return networkSoftwareIdn > 0;
            }

            /// <summary>
            /// Inserts a Tcp row when the NetworkSoftware id has none, and confirms it by reading
            /// it back. Otherwise it updates only the non-null fields, and only when one of them
            /// differs from the stored value. True when exactly one Tcp row has this
            /// NetworkSoftware id afterwards, or when no field had a value.
            /// </summary>
            protected bool UpdateTCPTable(int networkSoftwareIdn) {
                if (_db.ExecuteScalarP("SELECT count(*) FROM Tcp WHERE NetworkSoftware_Idn = ?", networkSoftwareIdn) <= 0) {
                    _db.ExecuteInsertP("Tcp", new string[] { "Computer_Idn", "NetworkSoftware_Idn", "Address", "HostName", "SubnetMask" }, new object[] { ComputerIdn, networkSoftwareIdn, IpAddress, HostName, SubnetMask });
                    return _db.ExecuteScalarP("SELECT NetworkSoftware_Idn FROM Tcp WHERE NetworkSoftware_Idn = ?", networkSoftwareIdn) > 0;
                }
                else {
                    // The NetworkSoftware id for the WHERE clause is read again by computer id.
                    int nsIdn = _db.ExecuteScalarP("SELECT NetworkSoftware_Idn FROM NetworkSoftware WHERE Computer_Idn = ?", ComputerIdn);
                    Hashtable colValuePairs = new Hashtable();
                    colValuePairs["Address"] = IpAddress;
                    colValuePairs["HostName"] = HostName;
                    colValuePairs["SubnetMask"] = SubnetMask;

                    StringBuilder updateClause = new StringBuilder();
                    StringBuilder whereClause = new StringBuilder();
                    ArrayList updateValues = new ArrayList();
                    ArrayList whereValues = new ArrayList();
                    // Hashtable key order is not fixed, but in each pass one column adds its
                    // placeholder to both clauses and its value to both lists, so parameters and
                    // placeholders stay in step.
                    foreach (string column in colValuePairs.Keys) {
                        if (colValuePairs[column] != null) {
                            updateClause.AppendFormat(" {0} = ?,", column);
                            // The extra "column != ?" tests are joined with OR, so the update
                            // applies when any given value differs from the stored one. A NULL
                            // stored value fails the != test.
                            whereClause.AppendFormat(whereClause.Length == 0 ? " AND ({0} != ?" : " OR {0} != ?", column);
                            updateValues.Add(colValuePairs[column]);
                            whereValues.Add(colValuePairs[column]);
                        }
                    }
                    if (updateClause.Length > 0 && updateClause[updateClause.Length - 1] == ',') {
                        updateClause.Remove(updateClause.Length - 1, 1);
                    }

                    // Update only if there are some values to be updated
                    if (updateClause.Length > 0) {
                        // The closing ")" ends the "AND (" opened with the first comparison; both
                        // clauses grow together, so a non-empty SET clause always has that "(".
                        // Example with Address and SubnetMask set: "UPDATE TCP SET Address = ?,
                        // SubnetMask = ? WHERE NetworkSoftware_Idn = ?  AND (Address != ? OR
                        // SubnetMask != ?)", where key order may swap the two columns.
                        string update = string.Format("UPDATE TCP SET {0} WHERE NetworkSoftware_Idn = ? {1})", updateClause, whereClause);
                        // Parameters follow placeholder order: the SET values, then the
                        // NetworkSoftware id, then the comparison values.
                        ArrayList paramList = new ArrayList(updateValues);
                        paramList.Add(nsIdn);
                        paramList.AddRange(whereValues);
                        _db.ExecuteNonQueryP(update, paramList.ToArray());
                        return _db.ExecuteScalarP("SELECT count(*) FROM Tcp WHERE NetworkSoftware_Idn = ?", networkSoftwareIdn) == 1;
                    }
                    return true;
                }
            }
        }
    }
}

/*
 * Keeps the target list of a task: rows of LD_TASK_MACHINE for computers and of LD_LDAP_TARGETS
 * for LDAP objects, added with a duplicate check, removed, counted and given new statuses. The
 * status arrays group MAC_STATUS values into failed and still-to-run sets, which InList renders
 * into the IN clauses of the count queries; DONE is counted on its own. GetTaskMachineData turns a
 * row read with MachineSelect into the MACHINE_DATA the task API uses, tolerating missing columns
 * and nulls.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// The machines a task targets (LD_TASK_MACHINE: one row per task and computer with its
    /// status, return code and where the target came from) and the LDAP objects it targets
    /// (LD_LDAP_TARGETS).
    /// </summary>
    public static class TaskMachine
    {
        /// <summary>A task machine with its device's data; callers add WHERE and ORDER BY.</summary>
        internal const string MachineSelect =
            "SELECT L.LD_TASK_IDN, L.COMPUTER_IDN, L.MAC_STATUS, L.MAC_RETCODE, L.MAC_WOKE_UP, L.CUSTOM_MESSAGE, L.SOURCE_TYPE, L.SOURCE_IDN, " +
            "C.DEVICEID, C.DISPLAYNAME, C.DEVICENAME, C.TYPE, C.LOGINNAME, C.NETWAREADDR, C.INVENTORYSERVER, " +
            "N.NICADDRESS, T.ADDRESS, T.SUBNETMASK, T.HOSTNAME, O.OSTYPE, O.VERSION " +
            "FROM LD_TASK_MACHINE L JOIN Computer C ON C.COMPUTER_IDN = L.COMPUTER_IDN " +
            "LEFT OUTER JOIN TCP T ON T.COMPUTER_IDN = C.COMPUTER_IDN " +
            "LEFT OUTER JOIN NETWORKSOFTWARE N ON N.COMPUTER_IDN = C.COMPUTER_IDN " +
            "LEFT OUTER JOIN Operating_System O ON O.COMPUTER_IDN = C.COMPUTER_IDN";

        // MAC_STATUS values counted as finished without success, as finished, and as still to run.
        static readonly int[] FailedStatuses = { (int)MACSTATUS.FAILED, (int)MACSTATUS.FAILED_DONTRETRY, (int)MACSTATUS.INVALID, (int)MACSTATUS.UNREACHABLE, (int)MACSTATUS.CANCELED };
        static readonly int[] WaitingStatuses = { (int)MACSTATUS.WAITING, (int)MACSTATUS.WORKING, (int)MACSTATUS.ACTIVE, (int)MACSTATUS.BUSY, (int)MACSTATUS.DELAYED,
            (int)MACSTATUS.FAILED_RETRYING, (int)MACSTATUS.ASYNC_EXECUTION, (int)MACSTATUS.TIMEZONE_WAITING };

        /// <summary>
        /// Comma-joins the values for an IN (...) clause, e.g. {3, 7} gives "3,7".
        /// </summary>
        static string InList(int[] values)
        {
            return string.Join(",", values);
        }

        public static void AddComputerToTask(CyviViaDatabase db, int taskId, int computerId)
        {
            AddComputersToTask(db, taskId, new[] { computerId });
        }

        /// <summary>
        /// Targets added this way carry source type 0 and source id 0.
        /// </summary>
        public static void AddComputersToTask(CyviViaDatabase db, int taskId, int[] computerIds)
        {
            AddComputersToTask(db, taskId, computerIds, 0, 0);
        }

        /// <summary>Targets the computers (those not targeted yet), noting where the target came from.</summary>
        public static void AddComputersToTask(CyviViaDatabase db, int taskId, int[] computerIds, int sourceType, int sourceIdn)
        {
            // A null array adds nothing. Each computer is checked before inserting, so repeats are
            // skipped: for ids {4, 4} on an empty task the first 4 is inserted, and the second
            // finds a count of 1 and is skipped.
            foreach (int computerId in computerIds ?? new int[0])
            {
                if (db.ExecuteScalarP("SELECT count(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?", 0, taskId, computerId) > 0)
                    continue;
                // New targets start as WAITING, with return code and woke-up flag 0.
                db.ExecuteNonQueryP("INSERT INTO LD_TASK_MACHINE (LD_TASK_IDN, COMPUTER_IDN, MAC_STATUS, MAC_RETCODE, MAC_WOKE_UP, SOURCE_TYPE, SOURCE_IDN) VALUES (?, ?, ?, 0, 0, ?, ?)",
                    -1, taskId, computerId, (int)MACSTATUS.WAITING, sourceType, sourceIdn);
            }
        }

        /// <summary>Adds machines that only report status to the task (source type 5).</summary>
        public static void AddComputersToTask2(int taskId, int[] computerIds)
        {
            // Runs on the shared DBCache.db rather than on a database the caller passes.
            AddComputersToTask(DBCache.db, taskId, computerIds, 5, 0);
        }

        public static void DeleteTaskMachine(CyviViaDatabase db, int taskId, int computerId)
        {
            db.ExecuteNonQueryP("DELETE FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?", -1, taskId, computerId);
        }

        public static void DeleteTaskMachines(CyviViaDatabase db, int taskId)
        {
            // Removes every target machine of the task, whatever its status.
            db.ExecuteNonQueryP("DELETE FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ?", -1, taskId);
        }

        /// <summary>Targets an LDAP object (an APM_POLICY_USERS row) directly.</summary>
        public static void AddLdapObject(CyviViaDatabase db, int taskId, int apmPolicyUserId)
        {
            // SourceType.User serves both as the new row's source type and as the one the
            // duplicate check looks at; the source id is 0.
            AddLdapObjects((int)EQuery.SourceType.User, db, taskId, new[] { apmPolicyUserId }, (int)EQuery.SourceType.User, 0);
        }

        /// <summary>
        /// Targets LDAP objects with the given source; an object the task already has from
        /// existingSourceType is not added again.
        /// </summary>
        public static void AddLdapObjects(int sourceType, CyviViaDatabase db, int taskId, int[] apmPolicyUserIds, int existingSourceType, int sourceIdn)
        {
            foreach (int id in apmPolicyUserIds ?? new int[0])
            {
                // The check matches only rows of existingSourceType with no COMPUTER_IDN, so an
                // object the task holds under another source type is inserted again alongside it.
                if (db.ExecuteScalarP("SELECT count(*) FROM LD_LDAP_TARGETS WHERE LD_TASK_IDN = ? AND APM_POLICY_USERS_IDN = ? AND LDAP_SOURCE_TYPE = ? AND COMPUTER_IDN IS NULL",
                    0, taskId, id, existingSourceType) > 0)
                    continue;
                // COMPUTER_IDN is left out of the column list, so this insert sets no computer.
                db.ExecuteNonQueryP("INSERT INTO LD_LDAP_TARGETS (APM_POLICY_USERS_IDN, LD_TASK_IDN, LDAP_SOURCE_TYPE, LDAP_SOURCE_IDN) VALUES (?, ?, ?, ?)",
                    -1, id, taskId, sourceType, sourceIdn);
            }
        }

        public static void RemoveLdapObject(CyviViaDatabase db, int taskId, int apmPolicyUserId)
        {
            // Deletes the object's rows of every source type.
            db.ExecuteNonQueryP("DELETE FROM LD_LDAP_TARGETS WHERE LD_TASK_IDN = ? AND APM_POLICY_USERS_IDN = ?", -1, taskId, apmPolicyUserId);
        }

        public static int GetTargetedMachinesCount(CyviViaDatabase db, int taskId)
        {
            // Counts every target row, whatever its status.
            return db.ExecuteScalarP("SELECT count(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ?", 0, taskId);
        }

        /// <summary>Machines of the task that have not finished yet.</summary>
        public static int GetIncompleteMachineCount(CyviViaDatabase db, int taskId)
        {
            // Only WaitingStatuses values count; failed, canceled and DONE rows are treated as
            // finished here.
            return db.ExecuteScalarP(string.Format("SELECT count(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ? AND MAC_STATUS IN ({0})", InList(WaitingStatuses)), 0, taskId);
        }

        /// <summary>Counts of the task's machines (those the console user may see): failed, done, still to run.</summary>
        public static void GetTaskMachineStats(CyviViaDatabase db, int taskId, out int incomplete, out int completed, out int waiting)
        {
            string scopes = db.IDal.UserScopeIDs;
            // With scope ids such as "3,5", each count keeps only computers in ScopeComputer rows
            // of scopes 3 and 5; an empty or null list adds no scope filter.
            string scope = string.IsNullOrEmpty(scopes) ? "" : string.Format(" AND COMPUTER_IDN IN (SELECT Computer_Idn FROM ScopeComputer WHERE Scope_Idn IN ({0}))", scopes);
            Stats(db, taskId, scope, out incomplete, out completed, out waiting);
        }

        /// <summary>
        /// The same counts without the user's scope, over all of the task's machines.
        /// </summary>
        public static void GetTaskMachineStatsNoScope(CyviViaDatabase db, int taskId, out int incomplete, out int completed, out int waiting)
        {
            Stats(db, taskId, "", out incomplete, out completed, out waiting);
        }

        static void Stats(CyviViaDatabase db, int taskId, string scope, out int incomplete, out int completed, out int waiting)
        {
            // One query text serves all three counts: {0} takes the status list, and the scope
            // clause, if any, is appended. A status that is in neither list and is not DONE is
            // counted in none of them, so the three need not add up to GetTargetedMachinesCount.
            string sql = "SELECT count(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ? AND MAC_STATUS IN ({0})" + scope;
            // incomplete holds the count of rows in FailedStatuses.
            incomplete = db.ExecuteScalarP(string.Format(sql, InList(FailedStatuses)), 0, taskId);
            completed = db.ExecuteScalarP(string.Format(sql, (int)MACSTATUS.DONE), 0, taskId);
            waiting = db.ExecuteScalarP(string.Format(sql, InList(WaitingStatuses)), 0, taskId);
        }

        /// <summary>Sets the status of the task's waiting machines (all: of every machine not done).</summary>
        public static void SetWaitingMachinesStatus(CyviViaDatabase db, int taskId, MACSTATUS status, bool all)
        {
            // With all set, every row not DONE is overwritten, failed and running ones included;
            // otherwise only rows still WAITING change.
            if (all)
                db.ExecuteNonQueryP("UPDATE LD_TASK_MACHINE SET MAC_STATUS = ? WHERE LD_TASK_IDN = ? AND MAC_STATUS <> ?", -1, (int)status, taskId, (int)MACSTATUS.DONE);
            else
                db.ExecuteNonQueryP("UPDATE LD_TASK_MACHINE SET MAC_STATUS = ? WHERE LD_TASK_IDN = ? AND MAC_STATUS = ?", -1, (int)status, taskId, (int)MACSTATUS.WAITING);
        }

        static string Text(DataRow row, string column)
        {
            // A missing column or a DB null gives "", otherwise the value's text trimmed, so rows
            // from queries narrower than MachineSelect still map.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column].ToString().Trim() : "";
        }

        static int Number(DataRow row, string column)
        {
            // A missing column or a DB null gives 0.
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToInt32(row[column]) : 0;
        }

        /// <summary>A task machine row (as MachineSelect reads it) as the task API hands it out.</summary>
        public static MACHINE_DATA GetTaskMachineData(DataRow row)
        {
            var m = new MACHINE_DATA();
            m.taskid = Number(row, "LD_TASK_IDN");
            m.objid = Number(row, "COMPUTER_IDN");
            m.iStatus = Number(row, "MAC_STATUS");
            m.iRetCode = Number(row, "MAC_RETCODE");
            m.iWokeUp = Number(row, "MAC_WOKE_UP");
            m.szDeviceID = Text(row, "DEVICEID");
            m.szDisplayName = Text(row, "DISPLAYNAME");
            m.szNetBIOSName = Text(row, "DEVICENAME");
            m.szType = Text(row, "TYPE");
            m.szLoginName = Text(row, "LOGINNAME");
            m.szIPX = Text(row, "NETWAREADDR");
            m.szInventoryServer = Text(row, "INVENTORYSERVER");
            m.szMACAddress = Text(row, "NICADDRESS");
            m.szIP = IpAddressString.Unpad(Text(row, "ADDRESS"));
            m.szIPSubnetMask = IpAddressString.Unpad(Text(row, "SUBNETMASK"));
            m.szHostName = Text(row, "HOSTNAME");
            m.customMessage = Text(row, "CUSTOM_MESSAGE");
            m.sourceType = Number(row, "SOURCE_TYPE");
            m.sourceId = Number(row, "SOURCE_IDN");
            m.szOSType = Text(row, "OSTYPE");
            m.szOSVersion = Text(row, "VERSION");
            // The same fixed set of flags is reported for every row, even when those fields came
            // back empty.
            m.dwInfoMask = (uint)(MACHINE_DATA_MASK.DEVICE_ID | MACHINE_DATA_MASK.IP | MACHINE_DATA_MASK.HOST_NAME | MACHINE_DATA_MASK.NB_NAME
                | MACHINE_DATA_MASK.MAC_ADDRESS | MACHINE_DATA_MASK.DISPLAY_NAME | MACHINE_DATA_MASK.INVENTORY_SERVER | MACHINE_DATA_MASK.LOGIN_NAME | MACHINE_DATA_MASK.TYPE);
            return m;
        }
    }
}

/*
 * Picks the next job for the scheduler thread and prepares its target machines. FindReadyTask
 * first counts ready normal tasks (WAITING with NEXT_START passed, or DO_NOW) and global tasks in
 * the new state. It then fetches a normal task if one was counted, and falls back to a global
 * task. Fetching a normal task fills the JOBDATA and resets the task's rows in LD_TASK_MACHINE
 * according to its reschedule type. SQL text is chosen by database type, since SQL Server and
 * Oracle name the current time differently (getdate() versus sysdate).
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Database;
using System.Web.Services.Protocols;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Class that encapsulates methods used by the SchedulerThread to 
	/// work out what tasks/jobs need to be run.
	/// </summary>
	public class SchedulerTasks
	{
		/// <summary>
		/// Returns both counts in one row, so SQL Server needs a single query; its parameters are
		/// WAITING, DO_NOW and the global new-task state.
		/// </summary>
		const string CombinedTaskSqlServer = "select" +
			" (select count(LD_TASK_IDN) from LD_TASK where" +
			" (TASK_STATUS = ? AND NEXT_START <= getdate()) OR TASK_STATUS = ?) as ReadyTaskCount," +
			" (select count(GlobalTask_Idn) from GlobalTask where TaskState = ?) as ReadyGlobalTaskCount";

		const string CombinedTaskOracle = "select" +
			" (select count(LD_TASK_IDN) from LD_TASK where" +
			" (TASK_STATUS = ? AND NEXT_START <= sysdate) OR TASK_STATUS = ?) as ReadyTaskCount," +
			" (select count(GlobalTask_Idn) from GlobalTask where TaskState = ?) as ReadyGlobalTaskCount";

		/// <summary>
		/// Oracle runs the two counts as separate scalar queries instead of the combined select.
		/// </summary>
		const string TaskCountOracle = "select count(LD_TASK_IDN) from LD_TASK" +
			" where (TASK_STATUS = ? AND NEXT_START <= sysdate)OR TASK_STATUS = ?";

		const string GlobalTaskCountOracle = "select count(GlobalTask_Idn) from GlobalTask where TaskState = ?";

		/// <summary>
		/// Shared join from task to config to executable; the trailing space lets the
		/// database-specific status filter be appended directly.
		/// </summary>
		const string ScheduledTaskCommonBase =
			"select T.LD_TASK_IDN, T.TASK_WAKE_MACHINES, T.TIMES_TRIED, T.MAX_RETRIES, S.EXE_UNC, T.RESCHEDULE_TYPE" + 
			" from LD_TASK T, LD_TASK_CONFIG C, LD_SCHEDULE_EXE S" +
			" where T.LD_TASK_CONFIG_IDN = C.LD_TASK_CONFIG_IDN and C.LD_SCHEDULE_EXE_IDN = S.LD_SCHEDULE_EXE_IDN ";

		const string ScheduledTaskSqlServer = "and ((T.TASK_STATUS = ? AND T.NEXT_START <= getdate()) OR T.TASK_STATUS = ?)";
		const string ScheduledTaskOracle = "and ((T.TASK_STATUS = ? and T.NEXT_START <= sysdate) or T.TASK_STATUS = ?)";

		const string GlobalTaskSelect = "select GlobalTask_Idn from GlobalTask where TaskState = ?";

		/// <summary>
		/// TaskState value of a new global task, also stored as bGlobalTask on the JOBDATA to mark
		/// the job as global.
		/// </summary>
		const int GlobalSchedulerNewTask = 1;

		/// <summary>
		/// OR-ed into a global task id so it can share the taskid field with normal task ids; for
		/// example, global task 17 becomes 0x40000011 (1073741841).
		/// </summary>
		const int GlobalTaskBit = 0x40000000;

		static string CombinedTaskSql( DatabaseType type )
		{
			if ( DatabaseType.Oracle == type )
			{
				return CombinedTaskOracle;
			}
			else
			{
				return CombinedTaskSqlServer;
			}
		}


		/// <summary>
		/// Sets the two flags from the counts and returns true when either is set. On SQL Server a
		/// missing row returns false and leaves both flags as they were.
		/// </summary>
		static bool CheckForReadyTasks( CyviViaDatabase database, ref bool normalTaskReady, ref bool globalTaskReady )
		{
			if ( database.IsOracle )
			{
				normalTaskReady = 0 != (int) database.ExecuteScalarP( TaskCountOracle, 0,
					Convert.ToInt32(STATUS.WAITING),
					Convert.ToInt32(STATUS.DO_NOW ) );

				globalTaskReady = 0 != database.ExecuteScalarP( GlobalTaskCountOracle, 0, GlobalSchedulerNewTask );
			}
			else
			{
				string sql = CombinedTaskSql(database.DatabaseType);
				DataRow row = database.ExecuteRowP(
					sql,
					Convert.ToInt32(STATUS.WAITING),
					Convert.ToInt32(STATUS.DO_NOW),
					GlobalSchedulerNewTask );

				if (row == null)
				{
					return false;
				}

				normalTaskReady = row.GetInt("ReadyTaskCount", 0) != 0;
				globalTaskReady = row.GetInt("ReadyGlobalTaskCount") != 0;
			}

			return normalTaskReady || globalTaskReady;
		}

        private static string GetNormalTaskQuery(DatabaseType databaseType)
		{
			string sql = ScheduledTaskCommonBase;
            if (DatabaseType.Oracle == databaseType)
			{
				sql += ScheduledTaskOracle;
			}
			else
			{
				sql += ScheduledTaskSqlServer;
			}
            return sql;
        }

        /// <summary>
        /// Takes a row matching the ready filter; the query has no ordering, so the database
        /// decides which ready task comes back. Returns false when nothing matches or when any step
        /// throws, and logs the exception.
        /// </summary>
        static bool GetNormalTask(CyviViaDatabase database, ref JOBDATA jobData)
		{
            string sql = GetNormalTaskQuery(database.DatabaseType);
			DataRow row = database.ExecuteRowP(sql,
				Convert.ToInt32(STATUS.WAITING),
				Convert.ToInt32(STATUS.DO_NOW));

			bool retrying = false;
			int maxRetries = 0;
			int rescheduleType = 0;

            if (row == null)
            {
                return false;
            }

            try
            {
                jobData.bGlobalTask = 0;
                jobData.taskid = row.GetInt("LD_TASK_IDN");
                jobData.timesTried = row.GetInt("TIMES_TRIED", 0);
                jobData.wakeMachines = row.GetInt("TASK_WAKE_MACHINES", 0);
                jobData.exeUnc = row.GetString("EXE_UNC", "");

                maxRetries = row.GetInt("MAX_RETRIES", 0);
                
                // The LDAP figure stored is the sum of the task's Ldap-type query count and
                // Task.LdapTargetCount.
                jobData.bHasQueryTargets = Task.QueryTargetCount( database, jobData.taskid );
                jobData.bHasLdapTargets = Task.QueryTargetCountByType( database, jobData.taskid, (int) QueryTypes.Ldap ) +
                    Task.LdapTargetCount(database, jobData.taskid);

                // The task is retrying only if it has run before and has retries left. With
                // MAX_RETRIES 3, TIMES_TRIED 2 gives true, while 0 (first run) or 4 (retries used
                // up) give false; a MAX_RETRIES of 0 or less never retries.
                if ( maxRetries > 0 )
                {
                    retrying = jobData.timesTried != 0  &&  jobData.timesTried <= maxRetries;
                }


                rescheduleType = row.GetInt("RESCHEDULE_TYPE", 0);

                // The job counts as found only if the machine reset succeeds.
                return SchedulerTasks.ResetMachineStatuses(database, jobData.taskid, rescheduleType, retrying);
            }
            catch (Exception e)
            {
                RollingLog.Log("SchedulerTasks.GetNormalTask: Got an exception getting a normal task, exception was '{0}'", e.Message);
                return false;
            }
        }


        protected static bool ResetMachineStatuses(CyviViaDatabase database, int taskId, int rescheduleType)
        {
            return ResetMachineStatuses(database, taskId, rescheduleType, false);
        }


        /// <summary>
        /// True for a task with status 0 and a non-empty TIMEZONE_AWARE value, unless ETask reports
        /// it as the initial started task.
        /// </summary>
        private static bool IsTimeZoneContinuingTask(CyviViaDatabase database, int taskId)
        {
            string sql = "select count(ld_task_idn) " +
                "from ld_task " +
                "where task_status=0 and TIMEZONE_AWARE is not null and TIMEZONE_AWARE <> '' " +
                "and ld_task_idn=?";

            return database.ExecuteScalarP(sql, taskId) != 0 && !ETask.IsInitialStartedTask(taskId);
        }

        /// <summary>
        /// Derives the retry flag from LD_TASK with the same rule as GetNormalTask, minus the
        /// MAX_RETRIES guard, using the DBCache database; returns false when the task row is
        /// missing.
        /// </summary>
        public static bool ResetMachineStatus(int taskId)
        {
            string sql = "select TIMES_TRIED, MAX_RETRIES, RESCHEDULE_TYPE from LD_TASK where LD_TASK_IDN=?";
            DataRow row = DBCache.db.ExecuteRowP(sql, taskId);

            if (row != null)
            {
                int timesTried = row.GetInt("TIMES_TRIED", 0);
                int maxRetries = row.GetInt("MAX_RETRIES", 0);
                int rescheduleType = row.GetInt("RESCHEDULE_TYPE", 0);

                bool retrying = timesTried != 0 && timesTried <= maxRetries;

                return ResetMachineStatuses(DBCache.db, taskId, rescheduleType, retrying);
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// Before a task runs, resets the status of its target machines according to the reschedule type.
		/// </summary>
		/// <returns>true on success</returns>
		protected static bool ResetMachineStatuses(CyviViaDatabase database, int taskId, int rescheduleType, bool bRetryingFailedMachines)
		{
            string sql = null;
            object[] parameters = null;

            // Returning true here counts as success, so the task still runs with its machine
            // statuses untouched.
            if (IsTimeZoneContinuingTask(database, taskId))
            {
                // Don't reset statuses. There is nothing to do this iteration, because we're just starting.
                return true;
            }

            // A retry resets more widely: any type other than FailedRetrying becomes All, so a
            // Failed task on its second try resets every machine.
            if (bRetryingFailedMachines && (int)TASK_DATA.RescheduleType.FailedRetrying != rescheduleType)
            {
                rescheduleType = (int)TASK_DATA.RescheduleType.All;
            }

            TASK_DATA.RescheduleType rtype = (TASK_DATA.RescheduleType)rescheduleType;

            switch (rtype)
            {
                // Each case sets the matching rows to TARGETED with retcode 0 and an empty
                // message; All also stamps the reschedule time and matches every machine not
                // already TARGETED.
                case TASK_DATA.RescheduleType.All:
                    SetLastRescheduleTimeToNow(database, taskId);

			        sql = "UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ?, CUSTOM_MESSAGE = ? " +
				        "WHERE LD_TASK_IDN = ? AND MAC_STATUS NOT IN (?) ";
                    // Use TARGETED status if we are rescheduling all
                    parameters = new object[] { (int)MACHINE_STATUS.TARGETED, 0, "", taskId, (int)MACHINE_STATUS.TARGETED };
                    break;

                // Failed matches failed, executing, connected-but-not-started,
                // failed-to-authenticate and waiting machines; OffBusyCanceled below uses the same
                // set without FAILED.
                case TASK_DATA.RescheduleType.Failed:
   			        sql = "UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ?, CUSTOM_MESSAGE = ? " +
                        "WHERE LD_TASK_IDN = ? AND MAC_STATUS IN (?, ?, ?, ?, ?)";

                    parameters = new object[] { (int)MACHINE_STATUS.TARGETED, 0, "",
                        taskId,
                        (int)MACHINE_STATUS.FAILED, (int)MACHINE_STATUS.EXECUTING,
                        (int)MACHINE_STATUS.CONNECTED_BUT_TASK_NOT_STARTED,
                        (int)MACHINE_STATUS.FAILED_TO_AUTHENTICATE,
                        (int)MACHINE_STATUS.WAITING};
                    break;

                case TASK_DATA.RescheduleType.OffBusyCanceled:
   			        sql = "UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ?, CUSTOM_MESSAGE = ? " +
                        "WHERE LD_TASK_IDN = ? AND MAC_STATUS IN (?, ?, ?, ?)";

                    parameters = new object[] { (int)MACHINE_STATUS.TARGETED, 0, "",
                        taskId,
                        (int)MACHINE_STATUS.EXECUTING,
                        (int)MACHINE_STATUS.CONNECTED_BUT_TASK_NOT_STARTED,
                        (int)MACHINE_STATUS.FAILED_TO_AUTHENTICATE,
                        (int)MACHINE_STATUS.WAITING};
                    break;

			    case TASK_DATA.RescheduleType.FailedRetrying:
                    // Only reset machines in status FAILED_RETRYING
					sql = "UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ?, CUSTOM_MESSAGE = ? " +
						"WHERE LD_TASK_IDN = ? AND MAC_STATUS = ?";
					parameters = new object[]{(int)MACHINE_STATUS.TARGETED, 0, "", taskId, (int)MACHINE_STATUS.FAILED_RETRYING};
					break;

                // None only re-targets QUEUED and WAITING machines.
                case TASK_DATA.RescheduleType.None:
					sql = "UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ?, CUSTOM_MESSAGE = ? " +
						"WHERE LD_TASK_IDN = ? AND MAC_STATUS IN (?, ?)";
                    // Reset only queued and waiting
					parameters = new object[]{(int)MACHINE_STATUS.TARGETED, 0, "", taskId, (int)MACHINE_STATUS.QUEUED, (int)MACHINE_STATUS.WAITING};
					break;
            }

            database.ExecuteNonQueryP(sql, parameters);
            return true;
		}

        /// <summary>
        /// Stores the current local time, converted to time_t form by Database.DateTimeToTimeT, as
        /// the task's last restart time.
        /// </summary>
        internal static void SetLastRescheduleTimeToNow(CyviViaDatabase database, int taskId)
        {
            string sql = TasksSql.SetLastRestartTimeForTask;
            database.ExecuteNonQueryP(sql, -1, CyviVia.ManagementSuite.Database.Database.DateTimeToTimeT(DateTime.Now), taskId);
        }


		/// <summary>
		/// Stuff specific to fetching global tasks from the global task table
		/// </summary>
		static bool GetGlobalTask(CyviViaDatabase database, ref JOBDATA jobData)
		{
			// A global task needs no machine reset. Only its id and the global marker carry
			// information, and the other JOBDATA fields are set to zero or empty.
			string sql = GlobalTaskSelect;
			DataRow row = database.ExecuteRowP(sql, GlobalSchedulerNewTask);

			if ( row == null )
			{
				return false;
			}

			jobData.bGlobalTask = GlobalSchedulerNewTask;
			jobData.taskid = Convert.ToInt32(row["GLOBALTASK_IDN"]) | GlobalTaskBit;
			jobData.timesTried = 0;
			jobData.wakeMachines = 0;
			jobData.exeUnc = "";
			jobData.bHasQueryTargets = 0;
			jobData.bHasLdapTargets = 0;

			return true;
		}
		/// <summary>
		/// This will query the database for a ready task, normal tasks before global tasks.
		///</summary>
		public static bool FindReadyTask(CyviViaDatabase database, ref JOBDATA jobData)
		{
            bool normalTaskReady = false;
            bool globalTaskReady = false;

			// Counting first skips the heavier join and the machine reset when nothing is due.
			if ( ! CheckForReadyTasks(database, ref normalTaskReady, ref globalTaskReady) )
			{
				return false;
			}

			// Normal tasks win when both kinds are ready. If fetching the normal task fails, the
			// global query still runs and returns false when there is no new global task.
			if ( normalTaskReady  &&  GetNormalTask(database, ref jobData) )
			{
				return true;
			}

			return GetGlobalTask(database, ref jobData);
		}
	}

	public class TaskNotFoundException : ApplicationException
	{
		public TaskNotFoundException()
		{
		}
	}
}

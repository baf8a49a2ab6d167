using System;

using CyviVia.ManagementSuite.Database;
using System.Text;
using System.Collections;
using STATUS=CyviVia.ManagementSuite.Data.STATUS;
using System.Runtime.Remoting;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Threading;

namespace CyviVia.ManagementSuite.Data
{
	public class Task
	{
		/// <summary>
		/// Bit 30 marks a task id as a global scheduler task. The mask strips it to get the
		/// GlobalTask row id, e.g. (1 &lt;&lt; 30) | 5 = 1073741829 gives 5.
		/// </summary>
		private const int GlobalTaskBit = 1 << 30;
		private const int GlobalTaskMask = ~GlobalTaskBit;

		public enum ScriptType : int
		{
			SCRIPTTYPE_ANY = -1,
			SCRIPTTYPE_OTHER = 0,
			SCRIPTTYPE_OSD = 1,
		}

		public static int GlobalTaskId( int taskId )
		{
			return taskId & GlobalTaskMask;
		}

		public static bool IsGlobalTask( int taskId )
		{
			return ( taskId & GlobalTaskBit ) != 0;
		}


		/// <summary>
		/// Never throws. A missing row, an id below 1 after masking, or a query failure all leave
		/// the status at DONE.
		/// </summary>
		private static TASK_DATA LoadGlobalTaskStatusData( int iTaskId )
		{
			// The job containing the global tasks is always DONE.
			// Some of the code makes the assumption that 
			// a global task is always in a job which has status DONE 
			// so don't change this behavior carelessly!

			TASK_DATA td = new TASK_DATA();
			td.taskStatus = STATUS.DONE;

			int globalScheduleTaskId = Task.GlobalTaskId( iTaskId );
			// A bare global bit with no id, or a negative id, has no GlobalTask row to read, so
			// the DONE default is returned.
			if( globalScheduleTaskId < 1 )
				return td;


			try
			{
				DataRow row = DBCache.db.ExecuteRowP( "select TaskStatus from GlobalTask where GlobalTask_Idn = ?", new object[]{ globalScheduleTaskId } );
				if( row != null )
					td.taskStatus = (STATUS)row.GetInt( "TaskStatus" );
			}
			catch( Exception err )
			{
				RollingLog.Log( "Task.LoadGlobalTaskStatusData: Got an exception loading global scheduler task status from the GlobalTask table for global task '{0}', exception was '{!}'", globalScheduleTaskId, err.Message );
				return td;
			}

			return td;
		}


		public static TASK_DATA Find( CyviViaDatabase database, int taskid )
		{
			DataRow row = null;

			// Global task ids never exist in LD_TASK, so they must be checked before the LD_TASK
			// query or they would throw TaskNotFoundException.
			if(Task.IsGlobalTask(taskid))
				return LoadGlobalTaskStatusData(taskid);

			// The SCRIPT join is outer in both dialects, so a task whose config has no script row
			// is still found with a null SCRIPTTYPE.
			if(database.IsOracle)
				row = database.ExecuteRowP("SELECT a.*, exe.exe_clsid, c.SCRIPTTYPE FROM LD_SCHEDULE_EXE exe, LD_TASK a, LD_TASK_CONFIG b, SCRIPT c WHERE exe.LD_SCHEDULE_EXE_IDN = b.LD_SCHEDULE_EXE_IDN AND a.LD_TASK_CONFIG_IDN = b.LD_TASK_CONFIG_IDN AND b.CFG_NAME = c.FILENAME(+) AND a.LD_TASK_IDN = ?", taskid);
			else
				row = database.ExecuteRowP("SELECT a.*, exe.exe_clsid, c.SCRIPTTYPE FROM LD_SCHEDULE_EXE exe WITH(NOLOCK), LD_TASK a WITH(NOLOCK), LD_TASK_CONFIG b WITH(NOLOCK) LEFT OUTER JOIN SCRIPT c WITH(NOLOCK) ON b.CFG_NAME = c.FILENAME WHERE a.LD_TASK_CONFIG_IDN = b.LD_TASK_CONFIG_IDN  AND exe.LD_SCHEDULE_EXE_IDN = b.LD_SCHEDULE_EXE_IDN AND a.LD_TASK_IDN = ?", taskid);

			if(row == null)
				throw new TaskNotFoundException();

			// If you change anything, make sure you change GetTasks() also
			return GetTaskDataFromRow(row);
		}


		/// <summary>
		/// Add a task
		/// </summary>
		/// <param name="database"></param>
		/// <param name="taskData"></param>
		/// <returns>Id of the new task</returns>
		public static int Add(CyviViaDatabase database, TASK_DATA taskData)
		{
			// Only audit if etask isn't on the stack
			bool bAudit = !IsETaskOnStack();
			// Add only fills NewExportable, and only when the insert returned an id above 0.
			ExportableChange change = new ExportableChange();

			// If no start time then the task is on hold for now.
			if (taskData.timeNextStart == 0)
				taskData.taskStatus = STATUS.HOLD;

			// add the machine
			int id = database.ExecuteInsertP("LD_TASK", Columns, Values(taskData));

			if( bAudit && id > 0 )
			{
				change.NewExportable = Exportable.LoadFromDB( typeof( ETask ), DBLoadSaveLevel.DerivedClass, id );
				change.AuditNew( "Scheduled Task", "Create Scheduled Task", Environment.MachineName );
			}

			return id;
		}

		/// <summary>
		/// Frame 0 of the trace is this method, so only frames 1 and 2 are checked. An ETask call
		/// made further up the stack is not detected and will be audited twice.
		/// </summary>
		public static bool IsETaskOnStack()
		{
			// Check the method a few frames up. It will always be in there directly
			System.Diagnostics.StackTrace stack = new System.Diagnostics.StackTrace();
			// Lines are normalised to "\n" first so the frame lines can be split the same way
			// whatever line ending the trace uses.
			string [] lines = stack.ToString().Replace("\r\n","\n").Split('\n');
			for(int i=1; i < Math.Min(lines.Length,3); i++)
				if(lines[i].Contains("ETask."))
					return true;

			return false;
		}

		public static void Modify(CyviViaDatabase database, TASK_DATA taskData)
		{
			// Only audit if etask isn't on the stack
			bool bAudit = !IsETaskOnStack();
			ExportableChange change = new ExportableChange();
			// The old snapshot must be loaded before the update, or the audit entry would compare
			// the new row with itself.
			if( bAudit )
				change.OldExportable = Exportable.LoadFromDB( typeof( ETask ), DBLoadSaveLevel.DerivedClass, taskData.taskid );

			database.ExecuteUpdateP("LD_TASK", Columns, Values(taskData), taskData.taskid);

			if( bAudit )
			{
				change.NewExportable = Exportable.LoadFromDB( typeof( ETask ), DBLoadSaveLevel.DerivedClass, taskData.taskid );
				change.AuditSave( "Scheduled Task", "Edit Scheduled Task", Environment.MachineName );
			}
		}

		/// <summary>
		/// Delete all reference to the task. This method will also delete the task.
		/// </summary>
		/// <param name="database">Database to operate against.</param>
		/// <param name="taskId">Id of the task to be deleted.</param>
		public static void Delete(CyviViaDatabase database, int taskId)
		{
			try
			{
				// Only audit if etask isn't on the stack
				bool bAudit = !IsETaskOnStack();
				ExportableChange change = new ExportableChange();
				// The audit snapshot is taken before the transaction, while the task and its
				// children still exist.
				if( bAudit )
					change.OldExportable = Exportable.LoadFromDB( typeof( ETask ), DBLoadSaveLevel.DerivedClass, taskId );

				// All child rows and the LD_TASK row are removed in one transaction, so a failure
				// part way through rolls back to the full task.
				database.BeginTransaction();

				// For a UDD task, delete all the UDD machines
				TaskComputer.DeleteUddMachines( database, taskId );

				TaskMachine.DeleteTaskMachines(database, taskId);

				APMAPI.DeleteTaskPolicy(database, taskId);

				object[] pidn = new object[] { taskId };

				database.ExecuteNonQueryP("DELETE FROM SCHEDULEDQUERIES WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("DELETE FROM LD_TASK_USER WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("DELETE FROM LD_TASK_SMTP WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("DELETE FROM ApmCommandLines WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("DELETE FROM TaskBnfMacros WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("DELETE FROM LD_ASYNC_REPLY WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("DELETE FROM TaskAllowedMachines WHERE LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("delete from ApmTaskObjects where LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("delete from TaskContent where LD_TASK_IDN = ?", database.Timeout, pidn);
				database.ExecuteNonQueryP("delete from taskfiles where LD_TASK_IDN = ?", database.Timeout, pidn);
				// LD_TASK is deleted last, after every table that refers to it by LD_TASK_IDN.
				database.ExecuteDelete("LD_TASK", taskId);

				database.CommitTransaction();

				// The audit runs only after commit, so a rolled-back delete is never audited.
				if( bAudit )
					change.AuditDelete( "Scheduled Task", "Delete Scheduled Task", Environment.MachineName );
			}
			catch (Exception e)
			{
				database.RollbackTransaction();
				// Rethrowing with "throw e" resets the stack trace to this frame.
				throw e;
			}
		}

		/// <summary>
		/// Cancel pending or running task. It will update all the ld_task_machines record to cancel
		/// </summary>
		/// <param name="database">Database to operate against.</param>
		/// <param name="taskId">Id of the task to be cancel.</param>
		public static void Cancel(CyviViaDatabase database, int taskId)
		{
			try
			{
				// Only audit if etask isn't on the stack
				bool bAudit = !IsETaskOnStack();
				Exportable taskExportable = null;
				// The task name for the audit entry comes from this snapshot, taken before the
				// status change.
				if( bAudit )
					taskExportable = Exportable.LoadFromDB( typeof( ETask ), DBLoadSaveLevel.DerivedClass, taskId );


				database.BeginTransaction();

				database.ExecuteNonQueryP("update LD_Task set Task_Status = ? Where LD_Task_Idn = ?",
					new object[] {(int)STATUS.CANCEL_REQUESTED, taskId });
				// The revision is bumped only for tasks whose SyncEnabled is not -1.
				database.ExecuteNonQueryP("update LD_Task set Revision = Revision + 1 Where LD_Task_Idn = ? AND SyncEnabled <> -1",
					new object[] {taskId });

				database.CommitTransaction();

				if( bAudit )
					// Use during asyncexecution since there is no current user.
					Diagnostics.Audit.Add( ExportableChange.AuditUsername, Environment.MachineName, "Scheduled Task", 
						"Cancel Scheduled Task", taskExportable.Name, null, null, null,
						DBCache.db.CoreName );

			}
			catch (Exception e)
			{
				database.RollbackTransaction();
				throw e;
			}
		}

		/// <summary>
		/// The authentication and user management assemblies are bound late, by reflection, from
		/// the setup path. Any load, lookup or invoke failure returns false, so the caller then
		/// treats the user as a non-administrator.
		/// </summary>
		public static bool IsAdministrator(CyviViaDatabase database, int consoleUserId)
		{
			try
			{
				Assembly authAssembly = AssemblyHelper.LoadFile(Path.Combine(DB.SetupPath, "CyviVia.ManagementSuite.Authentication.dll"));
				Assembly commonAssembly = AssemblyHelper.LoadFile(Path.Combine(DB.SetupPath, "UserManagement.Common.dll"));
				Assembly businessAssembly = AssemblyHelper.LoadFile(Path.Combine(DB.SetupPath, "UserManagement.Business.dll"));

				Type defaultCred = authAssembly.GetType("CyviVia.ManagementSuite.Authentication.DefaultCredential");
				Type factory = authAssembly.GetType("CyviVia.ManagementSuite.Authentication.AuthFactory");
				Type iCred = commonAssembly.GetType("CyviVia.ManagementSuite.UserManagement.Common.ICredential");
				Type iPermission = commonAssembly.GetType("CyviVia.ManagementSuite.UserManagement.Common.IPermission");
				Type perms = businessAssembly.GetType("CyviVia.ManagementSuite.UserManagement.Business.LDMSPermission");
				Type rights = businessAssembly.GetType("CyviVia.ManagementSuite.UserManagement.Business.LDMSRights");

				object creds = Activator.CreateInstance(defaultCred);
				creds.GetType().InvokeMember("Tag", BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty, Type.DefaultBinder, creds, new object[]{consoleUserId});
				object auth = factory.GetMethod("GetAuthPlugin", new Type[]{typeof(string), iCred}).Invoke(null, new object[]{"CyviVia Default Unattended Authentication", creds});

				object p = Activator.CreateInstance(perms);
				// The rights constructor is given 0, and the single permission in the array is
				// what CheckRights is asked about.
				object r = p.GetType().GetConstructor(new Type[]{rights}).Invoke(new object[]{0});
				Array list = Array.CreateInstance(iPermission, 1);
				list.SetValue(r,0);

				bool bCanConsoleUser = (bool)auth.GetType().GetMethod("CheckRights").Invoke(auth, new object[]{list});

				return (bool)bCanConsoleUser;
			}
			catch( Exception ) { }

			return false;
		}

		public static string GetTaskOwner(CyviViaDatabase database, int taskId)
		{
			string name = String.Empty;
			TASK_DATA data = Task.Find(database, taskId);
			// Owner id 0 or below gives an empty name without a ConsoleUser lookup.
			if (data.consoleuserid > 0)
			{
				var row = database.ExecuteRow("ConsoleUser", data.consoleuserid);
				name = Convert.ToString(row["UserName"]);
			}
			return name;
		}

		/// <summary>
		/// Convert the rows of a task table to task data
		/// </summary>
		/// <param name="table">Table of task rows.</param>
		/// <returns>Array of TASK_DATA</returns>
		protected static TASK_DATA[] DataTableToTaskData(DataTable table)
		{
			ArrayList rowsArrayList = new ArrayList();

			foreach(DataRow item in table.Rows)
			{
				rowsArrayList.Add(GetTaskDataFromRow(item));
			}

			return (TASK_DATA[])rowsArrayList.ToArray(typeof(TASK_DATA));
		}

		public static TASK_DATA[] GetTasks(CyviViaDatabase database, int consoleUserId)
		{
			return DataTableToTaskData(GetTasksTable(database, consoleUserId));
		}

		public static TASK_DATA[] GetTasksByExeName(CyviViaDatabase database, int consoleUserId, string exeName, ScriptType iScriptType)
		{
			return DataTableToTaskData(GetTasksTableByExeName(database, consoleUserId, exeName, iScriptType));
		}

		protected static string SelectTaskTableSql(CyviViaDatabase database)
		{
			string sql;
			if (database.IsOracle)
			{
				sql = @"SELECT a.*, exe.exe_clsid, c.SCRIPTTYPE FROM LD_SCHEDULE_EXE exe, LD_TASK a, LD_TASK_CONFIG b, SCRIPT c 
					WHERE exe.LD_SCHEDULE_EXE_IDN = b.LD_SCHEDULE_EXE_IDN 
					AND a.LD_TASK_CONFIG_IDN = b.LD_TASK_CONFIG_IDN 
					AND b.CFG_NAME = c.FILENAME(+)";
			}
			else
			{
				sql = @"SELECT a.*, exe.exe_clsid, c.SCRIPTTYPE FROM LD_SCHEDULE_EXE exe, LD_TASK a, LD_TASK_CONFIG b 
						LEFT OUTER JOIN SCRIPT c ON b.CFG_NAME = c.FILENAME 
						WHERE a.LD_TASK_CONFIG_IDN = b.LD_TASK_CONFIG_IDN 
						AND exe.LD_SCHEDULE_EXE_IDN = b.LD_SCHEDULE_EXE_IDN";
			}
			return sql;
		}

		protected static string GetTasksTableSql(CyviViaDatabase database, int consoleUserId)
		{
			ArrayList parameter = null;
			return GetTasksTableSql(database, consoleUserId, ref parameter);
		}

		/// <summary>
		/// When parameter is null, the user id is formatted into the SQL text. Otherwise a
		/// placeholder is appended and the id is added to parameter, in the order the placeholders
		/// appear.
		/// </summary>
		protected static string GetTasksTableSql(CyviViaDatabase database, int consoleUserId, ref ArrayList parameter)
		{
			String sql = SelectTaskTableSql(database);
			// Non-administrators see only their own tasks and public ones. Administrators get no
			// filter.
			if(!Task.IsAdministrator(database, consoleUserId))
			{
				if (parameter != null)
				{
					sql += " AND (a.CONSOLEUSER_IDN = ? OR a.ISPUBLIC = 1)";
					parameter.Add(consoleUserId);
				}
				else
				{
					sql += String.Format(" AND (a.CONSOLEUSER_IDN = {0} OR a.ISPUBLIC = 1)",consoleUserId);
				}
			}
			return sql;
		}

		public static DataTable GetCancelRequestedTasksTable( CyviViaDatabase database )
		{
			string sql;
			if( database.IsOracle)
			{
				sql = @"SELECT a.* FROM LD_SCHEDULE_EXE exe, LD_TASK a, LD_TASK_CONFIG b, SCRIPT c 
					WHERE exe.LD_SCHEDULE_EXE_IDN = b.LD_SCHEDULE_EXE_IDN AND a.LD_TASK_CONFIG_IDN = b.LD_TASK_CONFIG_IDN 
					AND b.CFG_NAME = c.FILENAME(+) AND a.TASK_STATUS = ?";
			}
			else
			{
				sql = @"SELECT a.* FROM LD_SCHEDULE_EXE exe, LD_TASK a, LD_TASK_CONFIG b 
						LEFT OUTER JOIN SCRIPT c ON b.CFG_NAME = c.FILENAME WHERE a.LD_TASK_CONFIG_IDN = b.LD_TASK_CONFIG_IDN 
						AND exe.LD_SCHEDULE_EXE_IDN = b.LD_SCHEDULE_EXE_IDN AND a.TASK_STATUS = ?";
			}

			return database.ExecuteDataTableP(sql, new object[] { (int)STATUS.CANCEL_REQUESTED });
		}

		public static DataTable GetTasksTable(CyviViaDatabase database, int consoleUserId)
		{
			return database.ExecuteDataTableP(GetTasksTableSql(database, consoleUserId), consoleUserId);
		}

		public static DataTable GetTasksTableByExeName(CyviViaDatabase database, int consoleUserId, string exeName, ScriptType scriptType)
		{
			ArrayList parameter = new ArrayList();
			String sql = GetTasksTableSql(database, consoleUserId, ref parameter);

			// SCRIPTTYPE_ANY adds no script filter, so tasks with no SCRIPT row are included. Any
			// other value drops them, since their SCRIPTTYPE is null.
			if (scriptType != ScriptType.SCRIPTTYPE_ANY)
			{
				String scriptClause = string.Format(" AND c.SCRIPTTYPE = {0}", (int)scriptType);
				sql += scriptClause;
			}

			sql += " AND exe.EXE_NAME = ?";
			// exeName is added after any owner parameter, matching the placeholder order in the
			// SQL.
			parameter.Add(exeName);

			return database.ExecuteDataTableP(sql, (object[])parameter.ToArray(typeof(object)));
		}

		public static TASK_DATA[] GetAllTasks(CyviViaDatabase database)
		{
			return DataTableToTaskData(GetAllTasksTable(database));
		}

		public static DataTable GetAllTasksTable(CyviViaDatabase database)
		{
			return database.ExecuteDataTable(SelectTaskTableSql(database));
		}

		/// <summary>
		/// Returns the list of tasks that will execute a script
		/// at this time
		/// </summary>
		/// <returns></returns>
		public static DataTable GetScriptTasks(CyviViaDatabase database)
		{
			string sql = "";

			if( database.IsOracle )
			{
				sql = @"SELECT DISTINCT T.*, S.ScriptType FROM ld_task T, ld_task_config C, script S, ld_schedule_exe E WHERE T.ld_task_config_idn = C.ld_task_config_idn AND C.ld_schedule_exe_idn = E.ld_schedule_exe_idn AND E.exe_name = ? AND C.CFG_NAME = S.FILENAME(+)";
			}
			else
			{
				sql = @"SELECT DISTINCT T.*, S.ScriptType FROM ld_task T, ld_task_config C left outer join script S on C.cfg_name = S.filename, ld_schedule_exe E WHERE T.ld_task_config_idn = C.ld_task_config_idn AND C.ld_schedule_exe_idn = E.ld_schedule_exe_idn AND E.exe_name = ?";
			}

			return database.ExecuteDataTableP(sql, new object[]{"Execute INI Script"});
		}


		/// <summary>
		/// Gets the job status based on all the target machines
		/// </summary>
		/// <param name="database"></param>
		/// <param name="taskId"></param>
		/// <returns></returns>
		public static STATUS GetTaskStatusBasedOnMachines( CyviViaDatabase database, int taskId )
		{
			return GetTaskStatusBasedOnMachines( database, taskId, true );
		}

		public static STATUS GetTaskStatusBasedOnMachinesNoScope( CyviViaDatabase database, int taskId )
		{
			return GetTaskStatusBasedOnMachines( database, taskId, false );
		}


		/// <summary>
		/// The checks below run in order and the first match wins. For example, 0 incomplete, 0
		/// completed and 3 waiting gives WORKING. 2 incomplete and 1 completed gives DONEPARTIAL. 2
		/// incomplete, 0 completed and 0 waiting gives DONENONE.
		/// </summary>
		private static STATUS GetTaskStatusBasedOnMachines( CyviViaDatabase database, int taskId, bool bUseScope )
		{
			int nCompleted;
			int nIncomplete;
			int nWaiting;

			if( bUseScope )
			{
				// Just select the LD_TASK_STATS records from the current system
				TaskMachine.GetTaskMachineStats( database, taskId, out nIncomplete, out nCompleted, out nWaiting );
			}
			else
			{
				// Uses database links to the other DBs so it can get to all the LD_TASK_STATS records
				TaskMachine.GetTaskMachineStatsNoScope( database, taskId, out nIncomplete, out nCompleted, out nWaiting );
			}


			// Determine the status of the task based on the results
			// If there isn't a status yet, return none yet and let another process update when done
			if((nCompleted + nWaiting + nIncomplete) == 0)
				return STATUS.DONENONE;


			// All machines have successfully completed
			if (nIncomplete == 0 && nWaiting == 0)
				return STATUS.DONEALL;


			// Still waiting, return working, nothing done, or partially done
			if(nIncomplete == 0 && nCompleted == 0 && nWaiting >= 0)
				return STATUS.WORKING;


			// Some machines have completed, some have failed, and some are still pending
			if(nCompleted != 0)
				return STATUS.DONEPARTIAL;


			// Return pending but no more active machines, none completed
			if(nWaiting == 0 && nCompleted == 0)
				return STATUS.DONENONE;


			// Reached only with incomplete machines, none completed and some still waiting. A
			// second count decides between DONEPARTIAL and DONEUNKNOWN.
			if ( TaskMachine.GetIncompleteMachineCount( database, taskId ) > 0 )
			{
				return STATUS.DONEPARTIAL;
			}


			// Return unknown
			return STATUS.DONEUNKNOWN;
		}


		/// <summary>
		/// Determine whether a job has been canceled or not.
		/// </summary>
		/// <param name="database"></param>
		/// <param name="taskId"></param>
		/// <returns></returns>
		public static bool IsTaskCanceled( CyviViaDatabase database, int taskId )
		{
			string sql = string.Format( "select count(LD_TASK_IDN) from LD_TASK where LD_TASK_IDN = ? and TASK_STATUS = ?" );

			int count = database.ExecuteScalarP( sql, new object[] { taskId, (int)STATUS.CANCEL_REQUESTED } );

			return ( count != 0 );
		}


		public static TASK_DATA GetTaskDataFromRow(DataRow row)
		{
			TASK_DATA data = new TASK_DATA();
			data.InitFromDataRow(row);
			return data;
		}

		protected static string[] Columns { get { return TASK_DATA.Columns; } }
		protected static object[] Values(TASK_DATA taskData) { return taskData.Values(); }

		/// <summary>
		/// Finds the named distribution packages that are associated with this query
		/// </summary>
		/// <param name="database"></param>
		/// <param name="queryId">Query id; used to retrieve packages that are associated with the query</param>
		/// <returns>A list of packages</returns>
		public static string[] AssociatedDistributionPackages(CyviViaDatabase database, int queryId)
		{
			ArrayList rowsArrayList = new ArrayList();

			string sql = "select Name from PACKAGE where pre_req_query_idn = ?";
			DataTable table = database.ExecuteDataTableP(sql, new object[]{queryId});
			if( table != null )
			{
				foreach(DataRow row in table.Rows)
					rowsArrayList.Add(row["Name"]);
			}

			return (string[])rowsArrayList.ToArray(typeof(string));
		}





		/// <summary>
		/// Finds the named distribution tasks that use this query or device group
		/// </summary>
		/// <param name="database"></param>
		/// <param name="queryId">Query or device group id</param>
		/// <param name="queryType">Query type (2=query, 3=device group)</param>
		/// <returns></returns>
		public static string[] AssociatedDistributionTasks(CyviViaDatabase database, int queryId, int queryType)
		{
			ArrayList rowsArrayList = new ArrayList();

			string sql = "SELECT TASK_NAME FROM LD_TASK WHERE LD_TASK_IDN IN (SELECT LD_TASK_IDN FROM SCHEDULEDQUERIES WHERE QUERY_TYPE = ? AND QUERY_IDN = ?)";
			object[] parameters = new object[]{queryType, queryId};

			// Query type 3 is a device group. The group and all its descendants are matched, one
			// placeholder per id.
			if(queryType == 3)
			{
				// It's a custom group
				sql = "SELECT TASK_NAME FROM LD_TASK WHERE LD_TASK_IDN IN (SELECT LD_TASK_IDN FROM SCHEDULEDQUERIES WHERE QUERY_TYPE = ? AND QUERY_IDN IN (";

				string [] groupIds = GetDeviceGroupChildIds(database, queryId).Split(',');
				foreach(string id in groupIds)
					sql += "?,";
				sql = sql.TrimEnd(',') + ") )";

				ArrayList parameterList = new ArrayList();
				parameterList.Add(queryType);
				// The group ids are passed as strings, in the same order as the placeholders added
				// above.
				parameterList.AddRange(groupIds);
				parameters = parameterList.ToArray();
			}

			DataTable table = database.ExecuteDataTableP(sql, parameters);
			if( table != null )
			{
				foreach(DataRow row in table.Rows)
					rowsArrayList.Add(row["TASK_NAME"]);
			}

			return (string[])rowsArrayList.ToArray(typeof(string));
		}

		private static string GetDeviceGroupChildIds(CyviViaDatabase database, int queryId)
		{
			string results = GetDeviceGroupIdsRecursive(database, queryId);
			// Removes the trailing ", " left by the recursion. For example, "5, 7, 9, " becomes
			// "5, 7, 9".
			return results.Substring(0, results.Length - 2);
		}

		/// <summary>
		/// Depth-first walk. Each group adds its own id followed by ", ", then the ids of its
		/// children.
		/// </summary>
		private static string GetDeviceGroupIdsRecursive(CyviViaDatabase database, int queryId)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(queryId.ToString() + ", ");

			string sql = "SELECT CUSTOMGROUP_IDN FROM CUSTOMGROUP WHERE PARENTCUSTOMGROUP_IDN = ?";
			DataTable results = database.ExecuteDataTableP(sql, new object[]{queryId});

			foreach (DataRow row in results.Rows)
				sb.Append(GetDeviceGroupIdsRecursive(database, Convert.ToInt32(row["CUSTOMGROUP_IDN"])));

			return sb.ToString();
		}

		protected static bool UpdateAllMachinesByCurrentStatus(CyviViaDatabase database, int taskid, int iStatus, int iRetCode, int currentStatus)
		{
			try
			{
				// Don't update anything if the status is unchanged
				if(iStatus == Convert.ToInt32(MACSTATUS.NOCHANGE))
					return true;
				// Only rows currently in currentStatus are changed, so machines already finished
				// keep their result.
				string sql = "UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ? WHERE LD_TASK_IDN = ? AND MAC_STATUS = ?";
				object[] pidn = new object[]{iStatus.ToString(), iRetCode.ToString(), 
												taskid.ToString(), currentStatus.ToString()};
				database.ExecuteNonQueryP(sql, pidn);
				return true;
			}
			catch(Exception exc)
			{
				RollingLog.Log("Exception: {0}", exc.ToString());
				// Failures are logged and reported as false, never thrown.
				return false;
			}
		}

		public static bool UpdateAllActiveMachines(CyviViaDatabase database, int taskid, int iStatus, int iRetCode)
		{
			return UpdateAllMachinesByCurrentStatus(database, taskid, iStatus, iRetCode, Convert.ToInt32(MACSTATUS.ACTIVE));
		}

		public static bool UpdateAllPendingMachines(CyviViaDatabase database, int taskid, int iStatus, int iRetCode)
		{
			return UpdateAllMachinesByCurrentStatus(database, taskid, iStatus, iRetCode, Convert.ToInt32(MACSTATUS.WAITING));
		}

		public static bool UpdateAllAsyncMachines(CyviViaDatabase database, int taskid, int iStatus, int iRetCode)
		{
			return UpdateAllMachinesByCurrentStatus(database, taskid, iStatus, iRetCode, Convert.ToInt32(MACSTATUS.ASYNC_EXECUTION));
		}

		/// <summary>
		/// Will update the LD_TASK_MACHINE table and other tables to mark an task as canceled.
		/// It will also set the LD_TASK table STATUS column to reflect the original status of the running task.
		/// </summary>
		internal static void HandleCanceledTasks( CyviViaDatabase database, int[] runningTaskIds )
		{
			// Cancels only tasks in CANCEL_REQUESTED. Tasks whose id is in runningTaskIds are
			// skipped and left for the scheduler that runs them.
			DataTable taskTable = GetCancelRequestedTasksTable( database );

			if ( taskTable == null || taskTable.Rows == null || taskTable.Rows.Count == 0 )
				return;

			TASK_DATA[] taskData = Task.DataTableToTaskData( taskTable );

			//start canceling them, although if we can find the job in the job table it has already
			//been canceled.
			foreach ( TASK_DATA td in taskData )
			{
				// bCanceled is true if the job isn't running in this scheduler
				bool bCanceled = true;
				foreach ( int i in runningTaskIds )
				{
					if ( td.taskid == i )
					{
						bCanceled = false;
						break;
					}
				}

				if ( bCanceled )
				{
					TaskApi taskApi = new TaskApi();

					// Check the start time.  If is never started before, mark the job as hold
					if ( td.timeLastStart == 0  )
					{
						taskApi.InnerSetTaskStatusWithRetryDelay( database, td.taskid, STATUS.HOLD, false, 0 );
					}
					else
					{
						// Running jobs are marked as canceled
						Task.UpdateAllActiveMachines( database, td.taskid, Convert.ToInt32( MACSTATUS.CANCELED ), Convert.ToInt32( TASKLOG_ERRORS.cjJobCanceled ) );
						Task.UpdateAllPendingMachines( database, td.taskid, Convert.ToInt32( MACSTATUS.CANCELED ), Convert.ToInt32( TASKLOG_ERRORS.cjJobCanceled ) );
						Task.UpdateAllAsyncMachines( database, td.taskid, Convert.ToInt32(MACSTATUS.CANCELED), Convert.ToInt32(TASKLOG_ERRORS.cjJobCanceled));

						taskApi.InnerSetTaskStatusWithRetryDelay( database, td.taskid, STATUS.HOLD, false, 0 );
					}
				}
			}
		}


		/// <summary>
		/// Returns the amount of time for the next start of task td
		/// </summary>
		/// <param name="td"></param>
		/// <returns></returns>
		protected static TimeSpan TimeSpanForTask( TASK_DATA td )
		{
			// A repeat interval of 0 will have the same effect as an interval of 1,
			// no errors will be thrown.
			int repeat = (td.repeatInterval < 1 ? 1 : td.repeatInterval);

			switch(td.weekFlags)
			{
			case 0x000000ff: // every day
				return new TimeSpan(repeat, 0, 0, 0, 0);

			// A monthly step is measured from timeNextStart by calendar months, so its length
			// varies. For example, Jan 31 plus 1 month is Feb 28 or 29, a step of 28 or 29 days.
			case 0x00000000: // monthly
				DateTime lastRun = Database.Database.TimeTToDateTime(td.timeNextStart);
				DateTime nextRun = lastRun.AddMonths(repeat);
				return nextRun - lastRun;

			// 0x8000 is hourly, so repeat counts hours. 0xff is daily, and 0 is monthly.
			case 0x00008000: // hourly
				return new TimeSpan(0, repeat, 0, 0, 0);

			// Any other weekFlags value steps by whole weeks. The day bits are not used to pick a
			// day here.
			default: // which ever days are specified by the bitmasks, every week, multiple days allowed
				return new TimeSpan(7 * repeat, 0, 0, 0, 0);
			}
		}


		/// <summary>
		/// Update the taskstatus for the specified task.
		/// </summary>
		/// <param name="myDb">Database connection</param>
		/// <param name="taskid">Task id</param>
		/// <param name="iStatus">New task status</param>
		/// <param name="bReschedule">Whether to let the job run in the future</param>
		/// <param name="retryDelay">Number of seconds to wait before retrying</param>
		public static void SetTaskStatus(CyviViaDatabase myDb, int taskid, STATUS iStatus, bool bReschedule, int retryDelay)
		{
			if(iStatus == STATUS.NOCHANGE)  // Don't change anything
				return;

			TASK_DATA td = Find(myDb, taskid);
			// The same status without a reschedule is a no-op, so no audit entry is written and
			// the row is not updated.
			if(td.taskStatus == iStatus && ! bReschedule )
				return;  // don't update anything if nothing is changing

			td.lastStatus = Convert.ToInt32(td.taskStatus);
			td.taskStatus = iStatus;

			// Entering WORKING stamps the start time and, unless ETask is on the stack, writes a
			// start audit entry.
			if(STATUS.WORKING == td.taskStatus)
			{
				td.lastStatus = Convert.ToInt32(STATUS.WORKING);
				td.timeLastStart = Database.Database.DateTimeToTimeT(DateTime.Now);
				// Only audit if etask isn't on the stack
				bool bAudit = !IsETaskOnStack();
				if( bAudit )
				{
					ExportableChange change = new ExportableChange();
					change.ObjectName = td.taskName;
					change.AuditNew( "Scheduled Task", "Start Scheduled Task", Environment.MachineName );
				}
			}


			// Determine whether this task should be considered "done"
			// retryable errors continue to run the job
			// some statuses are final no matter what, like 
			// one time task is DONEALL or CANCELED

			bool bDone = false;
			bool bRetryable = false;

			// Failed here is due to one or more macstatus of failed
			switch(iStatus)
			{
				case STATUS.FAILED:
				case STATUS.SERVICESTOP:
				case STATUS.DONEPARTIAL:
				case STATUS.DONENONE:
				case STATUS.DONEUNKNOWN:
				case STATUS.ASYNC_EXECUTION:
					bRetryable = true;
					bDone = true;
					break;
				case STATUS.DONE:
				case STATUS.DONEALL:
				case STATUS.FAILED_DONTRETRY:
				case STATUS.PULL_AVAILABLE:
					bDone = true;
					break;
				case STATUS.WAITING:
					break;
				case STATUS.WORKING:
					break;
			}

			if (bDone)
			{
				td.timeLastEnd = Database.Database.DateTimeToTimeT(DateTime.Now);
				// timesTried is increased before the retry check below. With maxRetries 2, the
				// first and second failures retry and the third is final.
				td.timesTried++;
			}

			if (bRetryable && (td.timesTried <= td.maxRetries))
			{
				td.lastStatus = Convert.ToInt32(td.taskStatus);
				td.taskStatus = STATUS.WAITING;
				// The retry is due retryDelay seconds after the local clock's current time, not
				// the database clock.
				td.timeNextStart = Database.Database.DateTimeToTimeT( DateTime.Now ) + retryDelay;
				bDone = false;
			}


			if(bDone)
			{
				// A task repeats if it has week or day flags or a non-empty time zone setting. A
				// one-time task keeps its final status.
				if((td.weekFlags != 0) || (td.dayFlags != 0) || ((td.timezoneAware != null) && (td.timezoneAware != string.Empty)))  // repeating
				{
					td.lastStatus = Convert.ToInt32(td.taskStatus);

					if( bReschedule )
					{
						if((td.timezoneAware != null) && (td.timezoneAware != string.Empty))
						{
							DateTime dtNext;
							string timezoneForHumans;

							TaskApi taskApi = new TaskApi();

							if (taskApi.NextStartForTimeZoneAwareTask(taskid, myDb.DatabaseDateNow, Database.Database.TimeTToDateTime(td.timeInitialStart), out dtNext, out timezoneForHumans))
							{
								td.timeNextStart = Database.Database.DateTimeToTimeT(dtNext);
								td.timezoneAware = timezoneForHumans;
							}
							else
							{
								// If no next time-zone start can be found, the task is not
								// rescheduled and keeps its done status.
								bReschedule = false;
							}
						}
						else
						{
							// A zero next start is set to now before the steps below.
							if(td.timeNextStart == 0)
								td.timeNextStart = Database.Database.DateTimeToTimeT(myDb.DatabaseDateNow);

							DateTime dtCurrent = Database.Database.TimeTToDateTime(td.timeLastStart);
							DateTime dtNow = myDb.DatabaseDateNow;
						
							// Steps forward from the last start by whole intervals until past
							// database time. A task missed for several intervals gets the next
							// future slot, with no catch-up runs. For example, a daily task last
							// run 3.5 days ago runs in half a day.
							do 
							{
								dtCurrent += TimeSpanForTask(td);
							} while(dtCurrent <= dtNow);

							td.timeNextStart = Database.Database.DateTimeToTimeT(dtCurrent);
						}


						if (bReschedule)
						{
							// This task will be rescheduled because a task start time remains.
							// Mark it as waiting now.
							td.taskStatus = STATUS.WAITING;
							// The retry count restarts for each rescheduled run.
							td.timesTried = 0;

							// The job is being rescheduled. Note the reschedule time.
							SchedulerTasks.SetLastRescheduleTimeToNow( myDb, td.taskid );
						}
					}
				}
			}

			// Modify writes the whole row and writes an edit audit entry unless ETask is on the
			// stack.
			Task.Modify( myDb, td );
		}

		/// <summary>
		/// Returns how many targets there are for the given task.
		/// If multiple instances of the same query or device group
		/// are targeted, each is counted.
		/// </summary>
		/// <param name="database"></param>
		/// <param name="taskid"></param>
		/// <returns></returns>
		public static int QueryTargetCount(CyviViaDatabase database, int taskid)
		{
			// Count the query targets
			string sql = "select count(*) from ScheduledQueries where LD_TASK_IDN = ?";
			object[] param = new object[]{taskid.ToString()};
			return database.ExecuteScalarP(sql, 0, param);
		}

		public static int QueryTargetCountByType(CyviViaDatabase database, int taskid, int queryType)
		{
			// Count the query targets
			object[] param = new object[]{taskid.ToString(), queryType.ToString()};
			string sql = "select count(*) from ScheduledQueries where LD_TASK_IDN = ? and Query_Type = ?";
			return database.ExecuteScalarP(sql, 0, param);
		}



		/// <summary>
		/// Returns how many LDAP targets there are for the given task.
		/// </summary>
		/// <param name="database"></param>
		/// <param name="taskid"></param>
		/// <returns></returns>
		public static int LdapTargetCount(CyviViaDatabase database, int taskid)
		{
			// Count the LDAP targets
			string sql = "select count(*) from LD_LDAP_TARGETS where LD_TASK_IDN = ?";
			object[] param = new object[]{taskid.ToString()};
			return database.ExecuteScalarP(sql, 0, param);
		}

		protected static void SetSkeletonState( CyviViaDatabase database, string core, int state, int taskId )
		{
			string sql = string.Empty;
			if ( database.IsOracle )
			{
				// Oracle addresses a linked table as table@link, so the link goes after the name.
				// SQL Server uses a four-part prefix before it.
				sql = "update LD_TASK" + GetLinkInfo( database, core ) + " set SKELETON_COMPLETE = ? where LD_TASK_IDN = ?";
			}
			else
			{
				sql = "update " + GetLinkInfo( database, core ) + "LD_TASK set SKELETON_COMPLETE = ? where LD_TASK_IDN = ?";
			}

			string id = taskId.ToString();

			// A delegated task id is stored in DelegatedTask, not LD_TASK. Both the table and the
			// id are replaced.
			if ( TaskDelegation.IsDelegatedTask( taskId ) )
			{
				if ( database.IsOracle )
				{
					sql = "update DelegatedTask" + GetLinkInfo( database, core ) + " set SkeletonComplete = ? where DelegatedTask_Idn = ?";
				}
				else
				{
					sql = "update " + GetLinkInfo( database, core ) + "DelegatedTask set SkeletonComplete = ? where DelegatedTask_Idn = ?";
				}

				id = TaskDelegation.DelegatedTaskId( taskId ).ToString();
			}

			object[] param = new object[]{state.ToString(), id};

			database.ExecuteNonQueryP( sql, param );
		}

		public static void SetSkeletonComplete( CyviViaDatabase database, int taskId )
		{
			SetSkeletonState( database, string.Empty, 1, taskId );
		}

		public static void ClearSkeletonComplete( CyviViaDatabase database, int taskId )
		{
			SetSkeletonState( database, string.Empty, 0, taskId );
		}

		public static void SetSkeletonComplete( CyviViaDatabase database, string core, int taskId )
		{
			SetSkeletonState( database, core, 1, taskId );
		}

		public static void ClearSkeletonComplete( CyviViaDatabase database, string core, int taskId )
		{
			SetSkeletonState( database, core, 0, taskId );
		}


		/// <summary>
		/// Returns an empty string when the core has no METASYSTEMS row or no link name, or when
		/// the remote connection finds no matching table. In those cases callers query local
		/// tables.
		/// </summary>
		public static string GetLinkInfo( CyviViaDatabase database, string core )
		{
			string sql = "SELECT SYSTEM_IDN, CONNECTINFO, LINKNAME FROM METASYSTEMS WHERE CORESERVER = ?";
			DataRow row = database.ExecuteRowP( sql, new object[] { core } );

			if ( row != null )
			{
				string linkName = row[ "LINKNAME" ].ToString();

				if ( linkName.Length > 0 )
				{
					using ( OleDbConnection conn = new OleDbConnection( RC4Encryption.DecryptString( row[ "CONNECTINFO" ].ToString() ) ) )
					{
						conn.Open();
						// Only the first table found through the remote connection is used, for
						// its catalog and schema. On Oracle, the presence of any row is enough.
						DataTable table = conn.GetOleDbSchemaTable( OleDbSchemaGuid.Tables, new object[] { null, null, "COMPUTER", "TABLE" } );
						foreach ( DataRow r in table.Rows )
						{
							if ( database.IsOracle )
							{
								return string.Format( "@{0}", linkName );
							}
							else
							{
								return string.Format( "[{0}].[{1}].[{2}].", linkName, r[ "TABLE_CATALOG" ].ToString(), r[ "TABLE_SCHEMA" ].ToString() );
							}
						}
					}
				}
			}

			return string.Empty;
		}

		public static bool IsSkeletonComplete( CyviViaDatabase database, string core, int taskId )
		{
			string sql = string.Empty;
			if ( database.IsOracle )
			{
				sql = "select SKELETON_COMPLETE from LD_TASK" + GetLinkInfo( database, core ) + " where LD_TASK_IDN = ?";
			}
			else
			{
				sql = "select SKELETON_COMPLETE from " + GetLinkInfo( database, core ) + "LD_TASK where LD_TASK_IDN = ?";
			}

			string id = taskId.ToString();

			if ( TaskDelegation.IsDelegatedTask( taskId ) )
			{
				if ( database.IsOracle )
				{
					sql = "select SkeletonComplete as SKELETON_COMPLETE from DelegatedTask" + GetLinkInfo( database, core ) + " where DelegatedTask_Idn = ?";
				}
				else
				{
					sql = "select SkeletonComplete as SKELETON_COMPLETE from " + GetLinkInfo( database, core ) + "DelegatedTask where DelegatedTask_Idn = ?";
				}

				id = TaskDelegation.DelegatedTaskId( taskId ).ToString();
			}

			object[] param = new object[]{id};

			DataRow row = database.ExecuteRowP( sql, param );

			if ( row == null )
				return false;

			// A null state counts the same as 0 or a missing row: not complete.
			if ( DBNull.Value == row[ "SKELETON_COMPLETE" ] )
				return false;

			int skelState = Convert.ToInt32( row[ "SKELETON_COMPLETE" ] );

			if ( skelState == 0 )
				return false;

			return true;
		}


		public static void UpdateTaskStatusBasedOnMachines( CyviViaDatabase db )
		{
			// Only tasks in WORKING or CANCEL_REQUESTED with at least one machine above that
			// computer id are refreshed.
			string sql = string.Format(
				@"select ld_task_idn from ld_task where task_status in (?, ?) and " +
				@"ld_task_idn in (select distinct ld_task_idn from ld_task_machine where computer_idn > 2097151)" );

			try
			{
				DataTable dt = db.ExecuteDataTableP( sql, 
					(int)STATUS.WORKING,
					(int)STATUS.CANCEL_REQUESTED
					);

				if ( dt != null )
				{
					for ( int i = 0; i < dt.Rows.Count; ++i )
					{
						int iTaskId = Convert.ToInt32( dt.Rows[ i ][ 0 ] );
						STATUS status = GetTaskStatusBasedOnMachines( db, iTaskId );

						Task.SetTaskStatus( db, iTaskId, status, false, 0 );
					}
				}
			}
			catch( Exception e)
			{
				RollingLog.Log("Exception: {0}", e.ToString());
				RollingLog.Log("Stack: {0}", e.StackTrace);
			}
		}


		/// <summary>
		/// Cancels the delegated task across metasystems
		/// </summary>
		/// <param name="db"></param>
		/// <param name="core"></param>
		/// <param name="taskId"></param>
		public static void CancelDelegatedTask( CyviViaDatabase db, string core, int taskId )
		{
			string sql = db.IsOracle ? string.Format( "UPDATE DELEGATEDTASK{0} SET TASKSTATUS = ? WHERE DELEGATEDTASK_IDN = ?", GetLinkInfo( db, core ) ) : string.Format( "UPDATE {0}DELEGATEDTASK SET TASKSTATUS = ? WHERE DELEGATEDTASK_IDN = ?", GetLinkInfo( db, core ) );

			// This update always uses the linked DelegatedTask table, on both database types.
			db.ExecuteNonQueryP( sql, new object[] { (int)STATUS.CANCEL_REQUESTED, taskId } );
		}

		static Dictionary<int, DateTime> tasksThatNeedStatusUpdates = new Dictionary<int, DateTime>();
		static Thread taskStatusUpdaterThread = null;
		public static int UpdateTaskStatusDelaySeconds = 10;
			
		/// <summary>
		/// Updates the task status immediately, waiting for db response
		/// </summary>
		/// <param name="taskId"></param>
		public static void UpdateTaskStatusNow( int taskId )
		{
			// Task types 1 and 2 are pull tasks; the others get their status from the target machines
			Func<int, STATUS> statusForTaskType = ( int iTaskType ) =>
				( 2 != iTaskType && 1 != iTaskType ) ? Task.GetTaskStatusBasedOnMachinesNoScope( DBCache.db, taskId ) : STATUS.PULL_AVAILABLE;

			// Update the task status based on the current status
			STATUS newTaskStatus = STATUS.NOCHANGE;

			DataRow row = DBCache.db.ExecuteRowP( "Select TASK_STATUS, TaskType from LD_TASK where LD_TASK_Idn = ?", new object[] { (int)taskId } );
			// Assumes the task row exists. The row is not checked for null before it is read.
			STATUS currentTaskStatus = (STATUS) row.GetInt("TASK_STATUS");

			// Only transitional statuses are recomputed. Final and held tasks are left alone, so a
			// late refresh cannot reopen a finished job.
			if( currentTaskStatus == STATUS.WORKING ||
				currentTaskStatus == STATUS.CANCEL_REQUESTED ||
				currentTaskStatus == STATUS.PULL_AVAILABLE ||
				currentTaskStatus == STATUS.ASYNC_EXECUTION
				|| currentTaskStatus == STATUS.REBOOTING
				)
			{
				newTaskStatus = statusForTaskType( row.GetInt( "TaskType" ) );

				// The new status is written straight to LD_TASK, with no retry handling,
				// reschedule or audit entry.
				RollingLog.Log( "Updating overall task status from {0} to {1}", currentTaskStatus, newTaskStatus );

				DBCache.db.ExecuteUpdateP( "LD_TASK", "TASK_STATUS", (int)newTaskStatus, taskId );
			}
		}

		/// <summary>
		/// Updates the task after a delay to prevent massive updates across the network
		/// </summary>
		/// <param name="taskId"></param>
		public static void UpdateTaskStatusDelayed( int taskId )
		{
			// A task already queued keeps its original due time, so repeated requests within the
			// delay give one refresh.
			lock( tasksThatNeedStatusUpdates )
			{
				if( tasksThatNeedStatusUpdates.ContainsKey( taskId ) )
					return;

				tasksThatNeedStatusUpdates[ taskId ] = DateTime.Now.AddSeconds( UpdateTaskStatusDelaySeconds );

				// The worker is started lazily, under the same lock, so at most one thread is
				// created. It is a background thread so it does not keep the process alive.
				if( taskStatusUpdaterThread == null )
				{
					taskStatusUpdaterThread = new Thread( TaskStatusUpdaterThread );
					taskStatusUpdaterThread.Name = "TaskStatusUpdaterThread";
					taskStatusUpdaterThread.IsBackground = true;
					taskStatusUpdaterThread.Start();
				}
			}
		}

		/// <summary>
		/// Handles at most one due task per second. The database call runs outside the lock so new
		/// requests are not blocked.
		/// </summary>
		private static void TaskStatusUpdaterThread()
		{
			while( true )
			{
				// Check every 1 sec
				System.Threading.Thread.Sleep( 1000 );

				// Determine what task should be updated
				int taskIdToUpdate = -1;
				lock( tasksThatNeedStatusUpdates )
				{
					foreach( int taskId in tasksThatNeedStatusUpdates.Keys )
					{
						DateTime dtWhenToUpdate = tasksThatNeedStatusUpdates[ taskId ];

						if( dtWhenToUpdate <= DateTime.Now )
						{
							taskIdToUpdate = taskId;
							break;
						}
					}

					// The continue leaves the lock before the next sleep.
					if( taskIdToUpdate == -1 )
						continue;

					// Remove it from the list since we're handling it now
					tasksThatNeedStatusUpdates.Remove( taskIdToUpdate );
				}

				// Update it if one needed updating
				try
				{
					UpdateTaskStatusNow( taskIdToUpdate );
				}
				catch( Exception e )
				{
					RollingLog.Log( "Exception: {0}", e.ToString() );
				}
			}
		}

		public static void CheckTaskProgress( CyviViaDatabase database, string core, int taskId, out bool bComplete, out DateTime lastCheckpointTime )
		{
			string sql = "";
			ArrayList rowsArrayList = null;
			if ( TaskDelegation.IsDelegatedTask( taskId ) )
			{
				// Delegated tasks are looked up by the delegating task id and this core's name in
				// upper case, not by DelegatedTask_Idn.
				if ( database.IsOracle )
					sql = "select SkeletonComplete as SKELETON_COMPLETE, ProcessingCheckpoint as PROCESSING_CHECKPOINT from DelegatedTask" + GetLinkInfo( database, core ) + " where DelegatingTask_IDN = ? and DelegatingCoreName = ?";
				else
					sql = "select SkeletonComplete as SKELETON_COMPLETE, ProcessingCheckpoint as PROCESSING_CHECKPOINT from " + GetLinkInfo( database, core ) + "DelegatedTask where DelegatingTask_IDN = ? and DelegatingCoreName = ?";

				int id = TaskDelegation.DelegatedTaskId( taskId );

				rowsArrayList = new ArrayList( new string[] { id.ToString(), database.CoreName.ToUpper() } );
			}
			else
			{
				sql = "select SKELETON_COMPLETE, PROCESSING_CHECKPOINT from LD_TASK where LD_TASK_IDN = ?";

				rowsArrayList = new ArrayList( new string[] { taskId.ToString() } );
			}

			DataRow row = database.ExecuteRowP( sql, (object[])rowsArrayList.ToArray( typeof( object ) ) );
			
			// A missing row or either column being null gives not complete and DateTime.MinValue.
			if ( row == null || DBNull.Value == row[ "SKELETON_COMPLETE" ] || DBNull.Value == row[ "PROCESSING_CHECKPOINT" ] )
			{
				string logLine = "Failed to find the delegated task, '" + sql + "', parameters";
				foreach ( string s in rowsArrayList )
				{
					logLine = logLine + " " + s;
				}
				RollingLog.Log( logLine );

				bComplete = false;
				lastCheckpointTime = DateTime.MinValue;

				return;
			}
			
			int skelState = Convert.ToInt32( row[ "SKELETON_COMPLETE" ] );

			bComplete = ( skelState != 0 );

			lastCheckpointTime = Convert.ToDateTime( row[ "PROCESSING_CHECKPOINT" ] );
		}

		public static void UpdateTaskProcessingCheckpoint( CyviViaDatabase database, string core, int taskId )
		{
			string sql = "update LD_TASK set PROCESSING_CHECKPOINT = getdate() where LD_TASK_IDN = ?";

			string id = taskId.ToString();

			if ( TaskDelegation.IsDelegatedTask( taskId ) )
			{
				if ( database.IsOracle )
				{
					sql = "update DelegatedTask" + GetLinkInfo( database, core ) + " set ProcessingCheckpoint = getdate() where DelegatedTask_Idn = ?";
				}
				else
				{
					sql = "update " + GetLinkInfo( database, core ) + "DelegatedTask set ProcessingCheckpoint = getdate() where DelegatedTask_Idn = ?";
				}

				id = TaskDelegation.DelegatedTaskId( taskId ).ToString();
			}

			// getdate() exists only on SQL Server, so it is swapped for sysdate on Oracle after
			// the statement is chosen.
			if ( database.IsOracle)
				sql = sql.Replace( "getdate()", "sysdate" );

			object[] param = new object[]{id};

			database.ExecuteNonQueryP( sql, param );

		}
	}
}

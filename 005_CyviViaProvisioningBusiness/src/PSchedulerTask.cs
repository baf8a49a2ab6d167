using System;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Schedules provisioning tasks.
	/// </summary>
	public class PSchedulerTask
	{
		private static PRollingLog _log;
		private static PRollingLog log
		{
			get
			{
				if (_log == null)
				{
					_log = new PRollingLog("SchedulerTask");
				}
				return _log;
			}
		}

		private CyviViaDatabase database;

		public PSchedulerTask(CyviViaDatabase database)
		{
			this.database = database;
		}

		/// <summary>
		/// Create a task for a provisioning template and assign it to a user.
		/// </summary>
		/// <param name="templateID"></param>
		/// <param name="userIDN"></param>
		/// <param name="deliveryMethodIDN"></param>
		/// <returns>Returns the task ID or 0 on error.</returns>
		public int CreateProvisioningTask(int templateID, int userIDN, int deliveryMethodIDN)
		{
			//Check input
			if (templateID < 1)
			{
				return 0;
			}

			// User ids below 3 are refused, so callers get 0 both for bad input and for failure.
			if (userIDN < 3)
			{
				return 0;
			}

			//Create scheduler task
			TASK_DATA taskInfo = new TASK_DATA();
			int retVal = 0;

			//Get template name, which is used as the task and task configuration name
			PTemplate t = new PTemplate(templateID);
			string taskName = t.Name;

			//Create task configuration info
			TASK_CFG_DATA tcd = new TASK_CFG_DATA();

			//See if there is already a task configuration for this task
			int cfgID = TaskConfiguration.FindTaskConfigurationByName(database, taskName, "Server Provisioning");
			if (cfgID <= 0)
			{
				//No task configuration by this name, so create a new one
				SNAPIN_DATA snapinData = Schedule.FindSnapin(database, "Server Provisioning");

				//Create task configuration if it doesn't exist already
				tcd.cfgid = -1;
				tcd.szCfgName = taskName;
				tcd.exeid = snapinData.exeid;
				// The template id is stored as its raw bytes in native byte order;
				// GetTaskUsingTemplate matches on the same encoding, so both must change together.
				tcd.sParams = BitConverter.GetBytes(templateID);

				//Write task configuration to database
				tcd.cfgid = TaskConfiguration.AddTaskConfiguration(database, tcd);
				taskInfo.cfgid = tcd.cfgid;
			}
			else		//Found a existing task configuration, so use that
			{
				taskInfo.cfgid = cfgID;
			}

			//Set task parameters
			taskInfo.scopeuser_idn = taskInfo.consoleuserid = userIDN;
			taskInfo.taskName = taskName;
			taskInfo.taskStatus = (STATUS)9;
			taskInfo.deliverymethodid = deliveryMethodIDN;

			//Set Server Provisioning task parameters
			ETask task = new ETask();

			try
			{
				task.cfgid = taskInfo.cfgid;
				// The timestamp suffix keeps names unique across repeated runs of the same
				// template, but uses local culture formatting.
				task.taskName = taskName + " - " + DateTime.Now.ToString();
				task.weekFlags = 0;
				task.Guid = null;
				task.ID = -1;
				task.consoleuserid = userIDN;
				task.ScopeUser_Idn = userIDN;
				task.ClientPolicy = new ClientPolicy();
				task.ClientPolicy.PolicyInfo.ItemType = PolicyItemType.TaskSchedule;
				task.deliverymethodid = taskInfo.deliverymethodid;
				task.TaskType = ETask.TaskTypeEnum.REPAIRPOLICY;

				task.SaveToDB(false, DBLoadSaveLevel.DB_SAVE_NONE);

				task.taskid = task.ID;
				retVal = task.taskid;
			}
			catch (Exception e)
			{
				log.Log(PRollingLog.logLevel.ERROR, @"ProvisioningTemplate.CreateTask:  Failed to create provisioning task, error was {0}", e.Message);
				retVal = 0;
			}

			return retVal;
		}

		/// <summary>
		/// Schedule the given provisioning task to start now.
		/// </summary>
		/// <param name="taskID"></param>
		/// <returns></returns>
		public bool ScheduleTaskToStartNow(int taskID)
		{
			bool retVal = false;

			try
			{
				TASK_DATA task_info = Task.Find(database, taskID);
				task_info.taskid = taskID;
				task_info.timeNextStart = CyviViaDatabase.DateTimeToTimeT(DateTime.Now);
				// Clears retries, last status and day flags so the task runs once at the new start
				// time.
				task_info.rescheduleType = 2;
				task_info.maxRetries = 0;
				task_info.lastStatus = 0;
				task_info.weekFlags = 0;
				task_info.dayFlags = 0;

				Task.Modify(database, task_info);
				// The status is set after Modify so the new schedule is written first; status 10
				// here versus 0 in ScheduleTaskToStartLater is what tells the two apart.
				Task.SetTaskStatus(database, taskID, (STATUS)10, false, 0);
				
				retVal = true;
			}
			catch (Exception)
			{
			}

			return retVal;
		}

		/// <summary>
		/// Schedule the given provisioning task to start later.
		/// </summary>
		/// <param name="taskID"></param>
		/// <returns></returns>
		public bool ScheduleTaskToStartLater(int taskID, double minutesInFuture)
		{
			bool retVal = false;

			try
			{
				TASK_DATA task_info = Task.Find(database, taskID);
				task_info.taskid = taskID;
				task_info.timeNextStart = CyviViaDatabase.DateTimeToTimeT(DateTime.Now.AddMinutes(minutesInFuture));
                // Both start times take the same offset; minutesInFuture may be fractional, for
                // example 1.5 means 90 seconds.
                task_info.timeInitialStart = CyviViaDatabase.DateTimeToTimeT(DateTime.Now.AddMinutes(minutesInFuture));
				task_info.rescheduleType = 2;
				task_info.maxRetries = 0;
				task_info.lastStatus = 0;
				task_info.weekFlags = 0;
				task_info.dayFlags = 0;

				Task.Modify(database, task_info);
				Task.SetTaskStatus(database, taskID, (STATUS)0, false, 0);
				
				retVal = true;
			}
			catch (Exception)
			{
			}

			return retVal;
		}

		/// <summary>
		/// Each read returns a fresh connection the caller must dispose, as GetTaskUsingTemplate
		/// does with using.
		/// </summary>
		protected static CyviViaDatabase Database
		{
			get {
				return CyviViaDatabase.GetFresh();
			}
		}

		protected static int IntHelper(object item) 
		{
			if (item != null && item != System.DBNull.Value) 
			{
				System.Type itemType = item.GetType();
				if (itemType == typeof(System.Int32) || itemType == typeof(decimal)) 
				{
					return System.Convert.ToInt32(item);
				}
			}
			return 0;
		}
		
		public int GetTaskUsingTemplate(int TemplateID)
		{
			int TaskID = 0;
			
			try
			{
				// CFG_PARAMS is compared as binary against the template id's bytes, as written by
				// CreateProvisioningTask.
				string sqlString = @"select LD_Task_IDN from ld_task, ld_task_config, LD_SCHEDULE_EXE where ld_task_config.LD_SCHEDULE_EXE_IDN = LD_SCHEDULE_EXE.LD_SCHEDULE_EXE_IDN and EXE_NAME = 'Server Provisioning' and ld_task.LD_TASK_CONFIG_IDN = LD_TASK_CONFIG.LD_TASK_CONFIG_IDN and convert(VARBINARY(MAX),LD_TASK_CONFIG.CFG_PARAMS) = ?";
					
				using(CyviViaDatabase db = Database)
				{
					DataTable task_table = db.ExecuteDataTableP(sqlString, new object[] {BitConverter.GetBytes(TemplateID)});
			
					// With several matching tasks the last row read wins; with none, or on any
					// error, 0 is returned.
					for (int rowIndex = 0; rowIndex < task_table.Rows.Count; rowIndex++) 
					{
						TaskID = PSchedulerTask.IntHelper(task_table.Rows[rowIndex]["LD_TASK_IDN"]);
					}
				}
			}
			catch(Exception)
			{
			}
			
			return TaskID;
		}
		
		
	}
}

using System;
using System.Data;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Accessor and Modifier class for task configurations.
    /// A task configuration is an entry in the [LD_TASK_CONFIG] table.
    /// Variables (parameters to tasks or global config) are configuration parameterized
    /// and stored in the TASK_CFG_DATA.sParams field
    /// </summary>

    public class TaskConfiguration
    {
        /// <summary>
        /// Get a task configuration object from the database
        /// </summary>
        /// <param name="database">database object</param>
        /// <param name="cfgId">the task config id</param>
        /// <param name="cfgData">the task configuration object</param>
        /// <returns>false if the config was not found in the database</returns>
        public static bool FindTaskConfiguration(CyviViaDatabase database, int cfgId, out TASK_CFG_DATA cfgData)
        {
            cfgData = new TASK_CFG_DATA();
            // NOLOCK allows dirty reads; the row may reflect uncommitted changes.
            DataRow row = database.ExecuteRowP("SELECT * FROM LD_TASK_CONFIG WITH(NOLOCK) WHERE LD_TASK_CONFIG_IDN = ?", cfgId);
            // Returns false when no row matched; cfgData then stays default-initialized.
            return FillTaskConfigDataFromRow(row, ref cfgData);
        }


		/// <summary>
		/// Finds and returns the first task config with the specified schedule exe and task config names.
		/// </summary>
		/// <param name="database">database object</param>
		/// <returns>The task config id. 0 if not found</returns>
		public static int FindTaskConfigurationByName(CyviViaDatabase database, string name, string scheduleExeName)
		{
			// The config name alone is not unique; it is matched together with the schedule exe
			// name through the join.
			string sql	= "SELECT LD_TASK_CONFIG.LD_TASK_CONFIG_IDN FROM LD_TASK_CONFIG WITH(NOLOCK),LD_SCHEDULE_EXE WITH(NOLOCK) \r\n\t\t\t\t\t\t  \t\t\tWHERE LD_TASK_CONFIG.CFG_NAME = ? AND LD_SCHEDULE_EXE.EXE_NAME = ? \r\n\t\t\t\t\t\t\t\t\tAND LD_TASK_CONFIG.LD_SCHEDULE_EXE_IDN = LD_SCHEDULE_EXE.LD_SCHEDULE_EXE_IDN";
											
			// Returns 0 when nothing matches, which callers use as "not found".
			return database.ExecuteScalarP(sql, name, scheduleExeName);
		}

		/// <summary>
		/// Add a task configuration to the database
		/// </summary>
		/// <param name="database">database object</param>
		/// <param name="cfgData">task configuration data</param>
		/// <returns>id of the new row that was just added to the database</returns>
		public static int AddTaskConfiguration(CyviViaDatabase database, TASK_CFG_DATA cfgData)
		{
			// The column names and values are positional and must stay in the same order.
			int cfgId = database.ExecuteInsertP(
				"LD_TASK_CONFIG", 
				new [] {"LD_SCHEDULE_EXE_IDN", 	"CFG_NAME", 	"CFG_PARAMS"},
				new object[] {cfgData.exeid, 			cfgData.szCfgName,cfgData.sParams });

			return cfgId;
		}

        /// <summary>
        /// Delete the specified task configuration if it is not referred to by any tasks or the task wizard.
        /// </summary>
        public static void Delete(CyviViaDatabase database, int taskCfgId)
        {
            // Delete non-referred to task configuration
            string sql = "DELETE FROM LD_TASK_CONFIG WHERE LD_TASK_CONFIG_IDN = ? " +
                "AND 0 = (SELECT COUNT(*) FROM LD_TASK WHERE LD_TASK_CONFIG_IDN = ?) " +
                "AND 0 = (SELECT COUNT(*) FROM LD_TASK_TEMPLATE WHERE LD_TASK_CONFIG_IDN = ?)";

            // The id is bound three times, once for each placeholder. The row is deleted only if
            // no task or template still refers to it, and otherwise the statement does nothing.
            database.ExecuteNonQueryP(sql, taskCfgId, taskCfgId, taskCfgId);
        }

        public static int GetFromTask(CyviViaDatabase database, int taskId)
        {
            // Throws if the query returns no value that can be converted, for example when the
            // task id does not exist.
            return Convert.ToInt32(database.ExecuteScalarP("SELECT LD_TASK_CONFIG_IDN FROM LD_TASK WITH(NOLOCK) WHERE LD_TASK_IDN = ?", taskId));
        }
        
		/// <summary>
		/// Determine if this task configuration is scheduled
		/// </summary>
		/// <param name="database">database object</param>
		/// <param name="taskCfgId">task configuration id</param>
		/// <returns>
		/// true if the task configuration is scheduled.
		/// false if not scheduled
		/// </returns>  
		public static bool IsConfigurationScheduled(CyviViaDatabase database, int taskCfgId)
		{
			string sql = "select count(*) from LD_TASK WITH(NOLOCK) where LD_TASK_CONFIG_IDN = ?";
			// The id is passed as a string and converted by the database. A count of 0 means no
			// task uses the config.
			if (database.ExecuteScalarP(sql , 0, new object[]{taskCfgId.ToString()}) == 0)
				return false;
			else
				return true;
		}

		/// <summary>
		/// Find the task configurations for a given script exe.
		/// </summary>
		/// <param name="database">database object</param>
		/// <param name="exeId">script exe id</param>
		/// <returns>Array of task configurations</returns>
		public static TASK_CFG_DATA[] FindTaskConfigurations(CyviViaDatabase database, int exeId)
		{
			string sql = "select * from LD_TASK_CONFIG WITH(NOLOCK) where LD_SCHEDULE_EXE_IDN = ?";
			DataTable dataTable = database.ExecuteDataTableP(sql, exeId.ToString());
			// Returns an empty array, never null, when there are no rows.
			if (dataTable == null || dataTable.Rows == null || dataTable.Rows.Count == 0)
				return new TASK_CFG_DATA[0];

			System.Collections.ArrayList configArray = new System.Collections.ArrayList();
			foreach (DataRow row in dataTable.Rows)
			{
				TASK_CFG_DATA configData = new TASK_CFG_DATA();
				// Rows are non-null here, so every row is added.
				if (FillTaskConfigDataFromRow(row, ref configData))
					configArray.Add(configData);
			}
			return (TASK_CFG_DATA[])configArray.ToArray(typeof(TASK_CFG_DATA));
		}

		/// <summary>
		/// Modify an existing configuration.
		/// </summary>
		/// <param name="database">database object</param>
		/// <param name="cfgData">task configuration to modify</param>
		public static void ModifyTaskConfiguration(CyviViaDatabase database, TASK_CFG_DATA cfgData)
		{
			// The row is matched by cfgData.cfgid, so that field must be set.
			database.ExecuteUpdateP(
				"LD_TASK_CONFIG",
				new [] {"LD_SCHEDULE_EXE_IDN", 	"CFG_NAME", 	"CFG_PARAMS"},
				new object[] {cfgData.exeid, 			cfgData.szCfgName, cfgData.sParams },
				cfgData.cfgid);
												
		}

		/// <summary>
		/// Fill in the cfgData from the specified row
		/// </summary>
		/// <returns>false if the row is null</returns>
		public static bool FillTaskConfigDataFromRow(DataRow row, ref TASK_CFG_DATA cfgData)
		{
			if(row == null)
				return false;

			cfgData.cfgid = Convert.ToInt32(row["LD_TASK_CONFIG_IDN"]);
			cfgData.exeid = Convert.ToInt32(row["LD_SCHEDULE_EXE_IDN"]);
			cfgData.szCfgName = Convert.ToString(row["CFG_NAME"]);
			// A NULL params column becomes an empty array so callers never see null.
			if((System.DBNull.Value == row["CFG_PARAMS"]))
				cfgData.sParams = new byte[0];
			else
				cfgData.sParams = (byte[])row["CFG_PARAMS"];
			return true;		
		}
    }
}

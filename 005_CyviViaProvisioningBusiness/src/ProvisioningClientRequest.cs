/*
 * Looks up pull tasks waiting for a computer by building SQL over the task, task-config,
 * task-machine, schedule-exe and package tables. Each query limits tasks to console users who can
 * see the computer: the list from APMAPI.ConsoleUsersWhoCanSeeComputer is spliced into an IN
 * clause, while the exe name or computer id are passed as ? parameters. Rows come back through
 * DBCache.db, and IntHelper turns id columns into ints. The log is created on first use, with its
 * path under the install directory.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Summary description for clientrequest.
    /// </summary>
    public class ProvisioningClientRequest
    {
        private static PRollingLog _log;
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("TemplateFinder");
                    _log.LogPath = InstallInfo.InstallPath + @"\log\Provisioning\TemplateFinder.log";
                }
                return _log;
            }
        }

        public ProvisioningClientRequest()
        {
        }

        public System.Data.DataTable FindPullTasksForExeTypeAndComputer(string strScheduleExe, int computerIdn)
        {
            string tasksSCL_SQL = string.Empty;
            string queryUsers = APMAPI.ConsoleUsersWhoCanSeeComputer( computerIdn.ToString() );
    		// The status list is inserted as literal text into the M.MAC_STATUS IN clause.
    		string queryMachineStatuses = string.Format( "{0},{1},{2},{3}", 4, 0, 10, 1 );

            tasksSCL_SQL = @"SELECT T.*, C.*, M.*
							FROM LD_TASK T WITH(NOLOCK), LD_TASK_CONFIG C WITH(NOLOCK), LD_TASK_MACHINE M WITH(NOLOCK), LD_SCHEDULE_EXE E WITH(NOLOCK)
							WHERE T.LD_TASK_CONFIG_IDN = C.LD_TASK_CONFIG_IDN
							AND C.LD_SCHEDULE_EXE_IDN = E.LD_SCHEDULE_EXE_IDN
							AND M.LD_TASK_IDN = T.LD_TASK_IDN
							AND E.EXE_NAME = ?
							AND M.MAC_STATUS IN ({0})
							AND M.COMPUTER_IDN = ?
							AND {1}
							AND T.ScopeUser_Idn IN ({2})";
							
           string query = string.Format(tasksSCL_SQL, queryMachineStatuses, ProvPullAvailableSqlClause("T"), queryUsers);
          
			//Query the DB for Pull Tasks
            DataTable tasksTable = DBCache.db.ExecuteDataTableP(query, new object[] {strScheduleExe, computerIdn});
            return tasksTable;
        }
        
        /// <summary>
        /// Only Int32 and decimal values are converted; null, DBNull and any other type, such as a
        /// 64-bit integer, give 0.
        /// </summary>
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

        /// <summary>
        /// With prefix T this yields (T.TASK_STATUS = 12 OR (T.TASK_STATUS = 0 AND T.LAST_STATUS =
        /// 12 AND (T.DAY_WEEK_FLAGS &lt;&gt; 0 OR T.DAY_MONTH_FLAGS &lt;&gt; 0))). A task qualifies
        /// either by its current status or by its last status together with a nonzero day flag.
        /// </summary>
        protected string ProvPullAvailableSqlClause(string tablePrefix)
        {
        	return string.Format(@"({0}.TASK_STATUS = {1} OR ({0}.TASK_STATUS = {2} AND {0}.LAST_STATUS = {1} AND ({0}.DAY_WEEK_FLAGS <> 0 OR {0}.DAY_MONTH_FLAGS <> 0)))", tablePrefix, 12, 0);
        }
        
		public int FindPullTasksForProvisioningPackageType(int computerIdn, int packageType, out int packageIdn)
		{
			string tasksSCL_SQL = string.Empty;
			string queryUsers = APMAPI.ConsoleUsersWhoCanSeeComputer( computerIdn.ToString() );
			string queryMachineStatuses = string.Format("{0},{1}", 4, 1);
			
			int retVal = 0;
			packageIdn = 0;
			tasksSCL_SQL = @"select T.LD_TASK_IDN, P.PACKAGE_IDN
                    FROM LD_TASK T, LD_TASK_MACHINE M, PACKAGE P
                    WHERE M.COMPUTER_IDN = ?
                    AND M.LD_TASK_IDN = T.LD_TASK_IDN
                    AND M.MAC_STATUS IN ({0})
                    AND T.PACKAGE_IDN = P.PACKAGE_IDN
                    AND P.Type = {1}
                    AND T.ScopeUser_Idn IN ({2})";
        	string query = string.Format(tasksSCL_SQL, queryMachineStatuses, packageType, queryUsers);
        	DataTable tasksTable = DBCache.db.ExecuteDataTableP(query, new object[] {computerIdn});
			if(tasksTable == null)
			{
				//Something was wrong with the query or db
				log.Log(PRollingLog.logLevel.WARNING, @"Null returned while looking for task.");
				return 0;
			}
			
			// When several tasks match, the last row supplies both the task id and packageIdn; no
			// rows or a null table return 0 with packageIdn 0.
			if((tasksTable.Rows.Count > 0))
			{
				int taskIndex = tasksTable.Rows.Count - 1;
				retVal = IntHelper(tasksTable.Rows[taskIndex]["LD_TASK_IDN"]);
				packageIdn = IntHelper(tasksTable.Rows[taskIndex]["PACKAGE_IDN"]);
			}
			
			return retVal;
		}
    }
}

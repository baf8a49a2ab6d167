/*
 * COM-visible ITaskCompletion implementation that answers task and machine queries, mostly by
 * forwarding to TaskApi methods. Each method opens its own database through
 * CyviViaDatabase.GetFresh inside a using block, so no connection is shared between calls. The
 * script-task search is the one stateful path: FindFirstIncompleteScriptTask must come before
 * FindNextIncompleteScriptTask, and the object held by _taskApis carries the position between
 * them.
 */
using System;
using System.Runtime.InteropServices;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    [
        ComVisible(true), 
        Guid("34E1D30F-7D65-4759-8509-CFDC3C48A4CC"),
        ClassInterface(ClassInterfaceType.None),
    ]
    public class TaskCompletion : ITaskCompletion
    {
        /// <summary>
        /// Holds the search object used by FindFirst and FindNext; it is released whenever a search
        /// finds nothing more.
        /// </summary>
        private ThreadTaskApi _taskApis = new ThreadTaskApi();
    
        public TaskCompletion()
        {
        }

        [MTAThread]
        public int FindAndUpdateMachine(DISCOVERY_DATA discoveryInfo, out int errRet)
        {
            using (CyviViaDatabase db = CyviViaDatabase.GetFresh())
            {
                try
                {
                    // errRet is set to success before the call because an out parameter must be
                    // assigned on every path; the catch overwrites it.
                    errRet = (int) API_ERROR.SUCCESS;
                    return TaskApi.InnerFindAndUpdateMachine(db, discoveryInfo);
                }
                catch(Exception e)
                {
                    ProcessException(e);
                    // The error code separates a failed query on a reachable database from a
                    // database that is not initialized; either way the method returns -1.
                    errRet = db.CanAccess? unchecked ((int) API_ERROR.DB_QUERYFAIL): unchecked ((int)API_ERROR.DB_NOTINIT);
					return -1;
                }
            }
        }

        [MTAThread]
        public bool FindFirstIncompleteScriptTask(int objid, out int taskId)
        {
            using (CyviViaDatabase db = CyviViaDatabase.GetFresh())
            {
                if (_taskApis.Get().InnerFindFirstIncompleteScriptTask(db, objid, out taskId))
                    return true;

                // When no task is found, the held object is released and taskId is reset to 0.
                _taskApis.Release();
                taskId = 0;
                return false;
            }
        }

        [MTAThread]
        public bool FindNextIncompleteScriptTask(out int taskId)
        {
            if (_taskApis.Get().FindNextIncompleteScriptTask(out taskId))
                return true;

            _taskApis.Release();
            taskId = 0;
            return false;
        }

        [MTAThread]
        public bool GetTaskTargetedMachineData(
            int				taskid,
            int				objid,
            out TASK_DATA		taskData,
            out TASK_CFG_DATA	cfgData,
            out SNAPIN_DATA		snapinData,
            out MACHINE_DATA	macData
            )
        {
            using(CyviViaDatabase db = CyviViaDatabase.GetFresh())
            {
                TaskApi taskApi = new TaskApi();
                // Lookups run in a chain: task, then configuration by cfgid, then snapin by exeid,
                // then machine data; each step needs the previous result.
                if (!taskApi.InnerFindTask(db, taskid, out taskData))
                {
                    // Every out value not yet filled gets a default instance before returning
                    // false, as C# requires; for example, a failed configuration lookup still
                    // returns the found taskData.
                    cfgData     = new TASK_CFG_DATA();
                    snapinData  = new SNAPIN_DATA();
                    macData     = new MACHINE_DATA();
                    return false;
                }
                if (!taskApi.InnerFindTaskConfiguration(db, taskData.cfgid, out cfgData))
                {
                    snapinData  = new SNAPIN_DATA();
                    macData     = new MACHINE_DATA();
                    return false;
                }
                if (!taskApi.InnerFindSnapinWithExeId(db, cfgData.exeid, out snapinData))
                {
                    macData     = new MACHINE_DATA();
                    return false;
                }
                return taskApi.InnerGetTaskMachineData(db, taskid, objid, out macData);
            }
        }

        [MTAThread]
        public bool SetTaskMachineStatusWithObjid(
            int taskid,
            int objId,
            int status,
            int retCode,
            int wokeUp
            )
        {
            using(CyviViaDatabase db = CyviViaDatabase.GetFresh())
            {
                TaskApi taskApi = new TaskApi();        
                return taskApi.InnerSetTaskMachineStatusWithObjid(db, taskid, objId, status, retCode, wokeUp);
            }
        }

        [MTAThread]
        public bool SetTaskStatus(int taskid, STATUS iStatus)
        {
            using(CyviViaDatabase db = CyviViaDatabase.GetFresh())
            {
                TaskApi taskApi = new TaskApi();
                return taskApi.InnerSetTaskStatusWithRetryDelay(db, taskid, iStatus, true, 0);
            }           
        }
        
        [MTAThread]
        public int UpdateTaskStatus(int taskid)
        {
            STATUS iStatus = STATUS.INVALID;

            using(CyviViaDatabase db = CyviViaDatabase.GetFresh())
            {
                TaskApi taskApi = new TaskApi();
                // Compares all machines in the task with those done: equal counts give DONEALL
                // (including 0 of 0), 4 of 10 gives DONEPARTIAL, and 0 of 10 gives DONENONE.
                int stuff   = taskApi.InnerGetMachinesInTaskCount(db, taskid);
                int done    = taskApi.InnerGetDoneMachinesInTaskCount(db, taskid);
                if (stuff == done)
                {
                    if (taskApi.InnerSetTaskStatusWithRetryDelay(db, taskid, STATUS.DONEALL, false, 0))
						iStatus = STATUS.DONEALL;    
				}
                else if (done < stuff)
                {
                    if (done > 0)
                    {
                        if (taskApi.InnerSetTaskStatusWithRetryDelay(db, taskid, STATUS.DONEPARTIAL, false, 0))
                            iStatus = STATUS.DONEPARTIAL;
                   }
                    else if (taskApi.InnerSetTaskStatusWithRetryDelay(db, taskid, STATUS.DONENONE, false, 0))
						iStatus = STATUS.DONENONE;
                }
                // INVALID is returned when the status write fails or when done exceeds the total.
                return (int) iStatus;
            }     
        }

        /// <summary>
        /// Logs the full exception text, including its stack trace, to the rolling log.
        /// </summary>
        protected void ProcessException(Exception exp)
        {
            RollingLog.Log("Exception: {0}\n", exp.ToString());
        }
    }
}

/*
 * Exposes to COM, as a dual interface, the calls used to finish work on machines. They resolve a
 * discovered machine and walk incomplete script tasks with a first/next pair. They also read a
 * task's task, configuration, snapin and machine records in one call, and write task and
 * per-machine status.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
    [ComVisible(true)]
    [Guid("EC20AEA2-3BAF-4665-A557-F6BB8A2D7C0A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITaskCompletion
    {
        [MTAThread]
        int FindAndUpdateMachine(DISCOVERY_DATA discoveryInfo, out int errRet);

        [MTAThread]
        bool FindFirstIncompleteScriptTask(int objid,out int taskId);

        /// <summary>
        /// Takes no object id, so it relies on context from an earlier
        /// FindFirstIncompleteScriptTask call.
        /// </summary>
        [MTAThread]
        bool FindNextIncompleteScriptTask(out int taskId);

        [MTAThread]
        bool GetTaskTargetedMachineData(int taskid, int objid, out TASK_DATA taskData, out TASK_CFG_DATA cfgData, out SNAPIN_DATA snapinData, out MACHINE_DATA macData);

        [MTAThread]
        bool SetTaskStatus(int taskid, STATUS iStatus);


        [MTAThread]
        bool SetTaskMachineStatusWithObjid(int taskid, int objId, int status, int retCode, int wokeUp);

        [MTAThread]
        int UpdateTaskStatus(int taskid);
    }
}

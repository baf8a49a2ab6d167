using System;
using System.Runtime.InteropServices;
using System.Data;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Dual COM interface exposing the task engine to native callers. Many lookups are cursor
    /// pairs: a FindFirst call sets the position that the matching FindNext call continues from.
    /// </summary>
    [ComVisible(true)]
    [Guid("EADB3A9C-73F4-4e3e-A76A-6EDB158E8308")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITaskApi
    {
        /// <summary>
        /// COM dual interfaces are ordered by declaration, so inserting or reordering members
        /// shifts the slots that native callers compiled against.
        /// </summary>
        [MTAThread]
        bool DoesTaskHaveFailedMachines(int taskId);

        /// <summary>
        /// This will lookup the actual objid of the machine in the db,
        /// based on the given macData.  If the object rootid is not found, the device id will be searched for next, then ip, then name. The searched column/propert must match exactly what was passed in.
		/// Additionally, if no objectrootid was located using the above criteria, the mac address will be searched for instead if there are one or more values selected within dwInfoMask.
		/// If a machine cannot be located using the existing data come match options above, it will be added to the database. The objid will be filled in on the macData already passed in, and returned.
        /// </summary>
        [MTAThread]
        bool FindObjidViaMachineDataEx(MACHINE_DATA macData, out int objId, bool create);


        /// <summary>
        /// This will lookup the actual objid of the machine in the db,
        /// based on the given macData.  If the object rootid is not found, the device id will be searched for next, then ip, then name. The searched column/propert must match exactly what was passed in.
		/// Additionally, if no objectrootid was located using the above criteria, the mac address will be searched for instead if there are one or more values selected within dwInfoMask.
        /// If a machine cannot be located using the existing data come match options above, it will be added to the database. The objid will be filled in on the macData already passed in, and returned.
        /// </summary>
        [MTAThread]
        bool FindObjidViaMachineData(MACHINE_DATA macData, out int objId);

        /// <summary>
        /// Find the object rootid via the specified mac address
        /// </summary>
        [MTAThread]
        bool FindObjidViaMACAddress(string macAddress, out int objId);

        /// <summary>
        /// Overload-free names are needed here because COM interop exposes overloads under
        /// decorated names.
        /// </summary>
        [MTAThread]
        bool FindObjidViaMACAddressAndName(string macAddress, string deviceName, out int objId);

		[MTAThread]
		bool SetTaskMachineStatusWithObjid(int taskid, int objId, int status, int retCode, int wokeUp);

        [MTAThread]
        int GetMachinesInTaskCount(int taskId);

        [MTAThread]
        bool GetTaskMachineDataTurboOnly(int taskid, int objid, out MACHINE_DATA macData);

        //snapin calls
        [MTAThread]
        bool FindSnapin(string snapinName, out SNAPIN_DATA snapinData);

        [MTAThread]
        bool FindSnapinWithExeId(int exeId, out SNAPIN_DATA snapinData);

        [MTAThread]
        bool RegisterTaskSnapin(string szSnapinName, string szExeUNC, string szClsID);

        [MTAThread]
        bool UnregisterTaskSnapin(string szSnapinName);


        //task configuration calls
        [MTAThread]
        bool FindTaskConfiguration(int cfgId, out TASK_CFG_DATA cfgData);

        [MTAThread]
        bool FindFirstTaskConfiguration(string snapinName, out TASK_CFG_DATA cfgData);

		/// <summary>
		/// Starts a cursor that FindNextTaskForHandHeldMachine continues; call this first.
		/// </summary>
		[MTAThread]
		bool FindFirstTaskForHandHeldMachine(int handHeldExeId, int objectId, int machineStatus, int machineRetCode, out int TaskId, out TASK_CFG_DATA cfgData);

		[MTAThread]
		bool FindNextTaskForHandHeldMachine(out int taskId, out TASK_CFG_DATA cfgData);

		[MTAThread]
        int FindTaskConfigurationByName(string name, string scheduleExeName);


        [MTAThread]
        bool FindNextTaskConfiguration(out TASK_CFG_DATA cfgData);

        [MTAThread]
        int AddTaskConfiguration(TASK_CFG_DATA cfgData);

        [MTAThread]
        bool ModifyTaskConfiguration(TASK_CFG_DATA cfgData);

        [MTAThread]
        bool DeleteTaskConfiguration(int cfgId);


        //task calls
        [MTAThread]
        bool FindTask(int taskid, out TASK_DATA taskData);

		/// <summary>
		/// Returns its result through an out array that COM marshals as a SAFEARRAY.
		/// </summary>
		[MTAThread]
		void FindTaskIdsByTaskConfigId(int taskConfigId, out int [] tasks);

		[MTAThread]
        bool FindFirstTask(out TASK_DATA taskData);

        [MTAThread]
        bool FindNextTask(out TASK_DATA taskData);

        [MTAThread]
        int AddTask(TASK_DATA taskData);

        [MTAThread]
        bool ModifyTask(TASK_DATA taskData);

        [MTAThread]
        bool DeleteTask(int taskid);

		[MTAThread]
		bool CancelTask(int taskid);

		[MTAThread]
		int AddEvent(int objId, int pkgId, EVENT_HEAL eventData);

		[MTAThread]
		bool DoesEventExist(int objectIdn, int pkgId, int eventCode, int eventTime);

		/// <summary>
		/// The date is passed as separate month, day and year integers rather than a DateTime.
		/// </summary>
		[MTAThread]
		bool PurgeEvents(int month, int day, int year);


        //package calls
        [MTAThread]
        int AddPackage(string szPkgName, string szPkgSource);

		[MTAThread]
		int FindPackage(string szPkgName, string szPkgSource);


        //core server calls
        [MTAThread]
        bool GetCoreServerName(out string szCoreServer);

		[MTAThread]
		bool IsTaskReportAvailable(int taskId);

		[MTAThread]
		bool AddMachineToTaskWithObjid(int taskid, int objid);

		[MTAThread]
		bool RemoveMachineFromTaskWithObjid(int taskid, int objid);

		[MTAThread]
		bool FindFirstTaskMachine(int taskid, out MACHINE_DATA macData);

        [MTAThread]
        bool FindFirstTaskMachineTurbo(int taskid, out MACHINE_DATA macData);

		[MTAThread]
		bool FindFirstTaskMachineTurboOnly(int taskId, out MACHINE_DATA macData);

        [MTAThread]
        bool FindFirstSleepableMachine(out MACHINE_DATA macData);

        [MTAThread]
        bool FindFirstSleepableMachineTurbo(out MACHINE_DATA macData);

        [MTAThread]
        bool FindNextSleepableMachine(out MACHINE_DATA macData);

        [MTAThread]
        bool FindNextSleepableMachineTurbo(out MACHINE_DATA macData);

		[MTAThread]
		bool FindNextTaskMachine(out MACHINE_DATA macData);

        [MTAThread]
        bool FindNextTaskMachineTurbo(out MACHINE_DATA macData);

		[MTAThread]
		bool FindNextTaskMachineTurboOnly(out MACHINE_DATA macData);

		/// <summary>
		/// The out string is marshaled as a BSTR, which the native caller frees.
		/// </summary>
		[MTAThread]
		bool GetMachineAttributeValue(int objid, ATTRVAL enumWhichVal, [MarshalAs(UnmanagedType.BStr)]out string szValue);
		[MTAThread]
		bool FastGetAttributeValueStr(int objrootid, ATTRVAL enumWhichVal, out string value);

		[MTAThread]
		void GetConnectionString(out string connectionString);

		[MTAThread]
		bool LoadDatabaseViaRegistry();

        [MTAThread]
        bool LoadDatabaseViaConnectionString(string connectionString);

		[MTAThread]
		void CloseDatabase();

		/// <summary>
		/// Fills a JOBDATA whose b-prefixed fields are ints used as flags for native callers.
		/// </summary>
		[MTAThread]
		bool FindFirstReadyTaskEx(out JOBDATA jobData);

		/// <summary>
		/// Differs from SetTaskStatus only in letting the caller choose whether to reschedule.
		/// </summary>
		[MTAThread]
		bool SetTaskStatusEx(int taskid, STATUS iStatus, bool bReschedule);

		[MTAThread]
		bool SetTaskStatus(int taskid, STATUS iStatus);

		[MTAThread]
		int GetDoneMachinesInTaskCount(int taskId);

		[MTAThread]
		bool SetTaskStatusNoReschedule(int taskid, STATUS iStatus);

        [MTAThread]
        int FindAndUpdateMachine(DISCOVERY_DATA discoveryInfo, out int errRet);

        [MTAThread]
        bool FindFirstIncompleteDOSTask(int objectId, out int taskId);
        
        [MTAThread]
        bool FindFirstIncompleteWinpeTask(int objectId, out int taskId);

        [MTAThread]
        bool FindFirstIncompleteLinuxpeTask(int objectId, out int taskId);

        [MTAThread]
        bool FindFirstIncompleteDOSorWinpeTask(int objectId, out int taskId);

        [MTAThread]
        bool FindFirstIncompletePETask(int objectId, out int taskId);

        [MTAThread]
        bool FindFirstIncompleteScriptTask(int objid, out int taskId);

        [MTAThread]
        bool FindNextIncompleteScriptTask(out int taskId);

        [MTAThread]
        bool GetTaskMachineData(int taskid, int objid, out MACHINE_DATA macData);

        [MTAThread]
        bool GetComputerObjid(string szDeviceID, out int objid);

        /// <summary>
        /// bAll widens the update beyond the waiting machines; the exact set is decided by the
        /// implementation.
        /// </summary>
        [MTAThread]
		bool SetTaskAllWaitingMachinesStatusOnly(int taskid, MACSTATUS iStatus, bool bAll);

        [MTAThread]
        bool SetTaskAllMachinesStatus(int taskid, MACSTATUS iStatus, int iRetCode, int iWokeUp);

        [MTAThread]
        bool IsDatabaseConnected();

		[MTAThread]
		int AddMachineEx(string deviceName, string displayName, string deviceId, string mac, string ipAddress, string type, string scanType, string inventoryServer);

		[MTAThread]
		bool GetMachineData(int objid, out MACHINE_DATA macData);

		[MTAThread]
		bool GetMachineMacAddresses(int objid, out string[] macAddresses);

		[MTAThread]
		bool UpdateAllActiveTaskMachines(int taskid, int iStatus, int iRetCode);

		[MTAThread]
		bool GetMachineAttributeValueStrEx(int objid, string component, string attribute, bool bCreateIfNotThere, out string attrValue);

        [MTAThread]
        bool SetMachineAttributeValueStr(long objid, string szComponent, string szAttribute, string szValue);

		[MTAThread]
		bool GetMachineSubnetMask(int objectId, string ipAddress, out string subnetMask);

        [MTAThread]
        bool FindFirstMCRepMachine(out MACHINE_DATA macData);

        [MTAThread]
        bool FindNextMCRepMachine(out MACHINE_DATA macData);

        /// <summary>
        /// GetLastException and GetLastError report the last failure, since most calls return only
        /// a bool.
        /// </summary>
        [MTAThread]
        void GetLastException(out string exception);

		[MTAThread]
		TASKAPI_ERROR GetLastError();

		[MTAThread]
		bool SetPxeHoldingQueueStatus(int computerIdn, string pxeStatus);

		[MTAThread]
		bool ResetPXEHoldingQueueForTask(int nTId);

		[MTAThread]
		bool WriteScriptToDisk(int CUSTOM_SCRIPT_IDN);

		[MTAThread]
		int WriteScriptToDB(string FILE_PATH);

		/// <summary>
		/// Returns a DataSet, which COM callers receive as an opaque managed object.
		/// </summary>
		[MTAThread]
		bool ReadScriptFromDB(int CUSTOM_SCRIPT_IDN,out DataSet ds);

	
		[MTAThread]
		int GetExeIDForTask(int id);

		[MTAThread]
		bool SetTaskStatusWithRetryDelay(int taskid, STATUS iStatus, bool bReschedule, int retryDelay);

		[MTAThread]
		bool GetComputerI18NName(out string root);

		[MTAThread]
		bool GetMachineAttributeStrFromBNF(int objid, string bnf, out string attrValue);

		[MTAThread]
		bool GetTaskOwner(int taskId, out string owner);

		[MTAThread]
		int GetCurrentConsoleUserIdn();

		[MTAThread]
		int GetTaskOwnerIdn(int taskId);

		[MTAThread]
		int GetScriptFileOwnerIdn(string scriptFileName);

		[MTAThread]
		bool IsAdministrator();

		[MTAThread]
		int GetScriptFileState(string scriptFileName);

		[MTAThread]
		TCScript GetNextScriptTableEntry(int Script_Idn);

		[MTAThread]
		TCScript GetScriptTableEntry(int Script_Idn);

		/// <summary>
		/// The overloads differ only in the script key, name or id; through COM the second one gets
		/// a decorated name.
		/// </summary>
		[MTAThread]
		int CheckScriptAccess(string scriptName, int CONSOLEUSER_IDN, bool bAdministrator);

		[MTAThread]
		int CheckScriptAccess(int Script_Idn, int CONSOLEUSER_IDN, bool bAdministrator);

		[MTAThread]
		int GetScriptID(string scriptName);

		[MTAThread]
		int AddScriptTableEntry(TCScript script, bool bAdministrator);

		[MTAThread]
		int UpdateScriptTableEntry(TCScript script, bool bAdministrator);

		[MTAThread]
		int DeleteScriptTableEntry(TCScript script, bool bAdministrator);

		[MTAThread]
		void SetCurrentConsoleUserIdn(int userId);

		[MTAThread]
		bool IsTaskCanceled(int taskId);

		/// <summary>
		/// Starts a cursor over one machine's adapter addresses; FindNextBoundAdapterAddress
		/// continues it.
		/// </summary>
		[MTAThread]
		bool FindFirstBoundAdapterAddress(int objectId, out BoundAdapterAddress boundAdapterAddress);

		[MTAThread]
		bool FindNextBoundAdapterAddress(out BoundAdapterAddress boundAdapterAddress);

		[MTAThread]
		bool ConnectToDatabaseIfNeeded();

		[MTAThread]
		int SleepableMachineCount();
	

		[MTAThread]
		bool AddLdapObject(int taskId, int apmPolicyUserId);

		[MTAThread]
		bool RemoveLdapObject(int taskId, int apmPolicyUserId);

		[MTAThread]
		bool FindFirstTargetedQuery(out QUERY_TGT_APM_DATA queryData);

		[MTAThread]
		bool FindNextTargetedQuery(out QUERY_TGT_APM_DATA queryData);

		[MTAThread]
		bool FindFirstTgUser(int taskId, out USER_APM_DATA apmUserData);

		[MTAThread]
		bool FindNextTgUser(out USER_APM_DATA apmUserData);

		[MTAThread]
		bool GetQuery(int taskIdn, out QUERY_APM_DATA queryData);

		[MTAThread]
		bool FindFirstTgMachine(int poltgid, out MACH_APM_DATA apmMachData);

		[MTAThread]
		bool FindNextTgMachine(out MACH_APM_DATA apmMachData);

		[MTAThread]
		void ResetTasksOnStart();

		[MTAThread]
		bool IsSDKTask(int taskId, out string instance, out string tdname);

		[MTAThread]
		int FindFirstRollupTaskId();

		[MTAThread]
		int FindNextRollupTaskId();

		[MTAThread]
		void FindAllAsyncReplyReadyTasks(out int[] tasks);

		[MTAThread]
		void DeleteAsyncReplyReadyTask(int taskId);
		
    }
}

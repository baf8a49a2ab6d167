/*
 * Defines the structs and enums that the task COM interfaces here exchange, plus policy, LDAP and
 * progress types. The string fields are marked to cross to COM as BSTRs. The enums give fixed
 * numbers: MACSTATUS for each machine in a task, RMT_EXEC as offsets from 1400, and MASK and
 * MACHINE_DATA_MASK as combinable bits. ProgressEventTypes folds many alias names onto twelve
 * message kinds.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
	#region structs and enums & delegates
	/// <summary>
	/// Job record returned by FindFirstReadyTaskEx. In a default instance every int is 0 and exeUnc
	/// is null.
	/// </summary>
	[ComVisible(true)]
	[Guid("51639866-BE84-4b21-B1B7-0A246F33B22B")]
	public struct JOBDATA
	{
		public int				taskid;
		public int				timesTried;
		public int				wakeMachines;
		[MarshalAs(UnmanagedType.BStr)]
		public string			exeUnc;
		public int				bHasQueryTargets;
		public int				bHasLdapTargets;
        public int              bGlobalTask;
	}
	
	/// <summary>
	/// Unknown is pinned to 0, so an unset value reads as Unknown. The rest count up implicitly,
	/// Monthly = 1 through Once = 5, so inserting a member shifts every later value.
	/// </summary>
	public enum PolicyPeriodicInterval
	{
		Unknown = 0,
		Monthly,
		Weekly,
		Daily,
		Hourly,
		Once
	}

	public enum PolicyOperationMode
	{
		Unknown = 0,
		Required,
		Recommended,
		Optional
	}

	/// <summary>
	/// Implicit numbering from Unknown = 0 gives Patch = 1 up to TaskSchedule = 8. Appending keeps
	/// the existing values; inserting does not.
	/// </summary>
	public enum PolicyItemType
	{
		Unknown = 0,
		Patch,
		SWD,
		Reboot,
		ChangeSettings,
		AV,
		Installer,
		Provisioning,
		TaskSchedule
	}

    /// <summary>
    /// The twelve primary members take implicit values, NormalMessage = 0 through Shutdown = 11.
    /// Every name after Shutdown is an alias that reuses one of them.
    /// </summary>
    public enum ProgressEventTypes
    {
        // Notification messages, with associated message string
        NormalMessage,
        ErrorMessage,
        GroupMessage,
        DoneSuccess,
        DoneFailed,
        PercentCompleteMessage,
        // Flags to control progress (not for GUI display)
        ShowPercentCompleteDialog,	// params PercentCount, NULL
        DisableCancel,				// params NULL, NULL
        EnableCancel,				// params NULL, NULL
        Custom,				        // For customer-defined messages
        TASK_START_END,             // a task began or ended
        Shutdown,                   // the work is stopped
        // Other names callers use for the messages above
        NORMAL = NormalMessage, Message = NormalMessage, Info = NormalMessage, Log = NormalMessage, LogMessage = NormalMessage,
        LogOnly = NormalMessage, Verbose = NormalMessage, Warning = NormalMessage, STATUS = NormalMessage, Status = NormalMessage,
        StatusBarText = NormalMessage, ProgressSecondaryText = NormalMessage, CurrentAction = NormalMessage, Step = NormalMessage,
        Text_Progress = NormalMessage, TASK = NormalMessage, PET_INFORM = NormalMessage,
        PET_INFORMATION = NormalMessage, PE_INFORATIONAL_MESSAGE = NormalMessage, PE_UPDATE_STATUS = NormalMessage,
        milestones = NormalMessage, deruping = NormalMessage, FileRemovePrepComplete = NormalMessage,
        FileRemoveComplete = NormalMessage, FailedButContinuing = NormalMessage, NumberOfWorkItems = NormalMessage,
        ERROR = ErrorMessage, Error = ErrorMessage, PET_ERROR = ErrorMessage, PE_ERROR = ErrorMessage, LogError = ErrorMessage,
        CORE_PROGRESS_EVENT_TYPES_ERROR = ErrorMessage,
        GROUP = GroupMessage,
        DONE = DoneSuccess, Complete = DoneSuccess, Finished = DoneSuccess, Success = DoneSuccess, LogSuccess = DoneSuccess,
        PERCENT = PercentCompleteMessage, PERCENT_COMPLETE = PercentCompleteMessage, Percent_Complete = PercentCompleteMessage,
        PercentCompleteInPhase = PercentCompleteMessage, PET_PROGRESS = PercentCompleteMessage, PE_UPDATE_PROGRESS = PercentCompleteMessage,
        /// <summary>
        /// A member added after this without an initializer would get StatusBarProgress + 1 = 6 and
        /// collide with ShowPercentCompleteDialog.
        /// </summary>
        UPDATEPROGRESS = PercentCompleteMessage, StatusBarProgress = PercentCompleteMessage
    };

    public struct RetainFileInfo
    {
        public string FileName;
        public int DiscardPeriodHours;
    }
	#endregion

	#region Database Helper enums
	/// <summary>
	/// Each member is one distinct bit, so values combine with OR; DEVICE_ID | IP | MAC_ADDRESS =
	/// 0x23. There is no [Flags] attribute, so ToString on that combination prints 35, not the
	/// names.
	/// </summary>
	[ComVisible(true)]
	public enum MASK
	{
		DEVICE_ID		= 0x00000001,
		IP				= 0x00000002,
		HOST_NAME		= 0x00000004,
		IPX				= 0x00000008,
		NB_NAME			= 0x00000010,
		MAC_ADDRESS		= 0x00000020,
		DISPLAY_NAME	= 0x00000040,
		INVENTORY_SERVER= 0x00000080,
		LOGIN_NAME		= 0x00000100,
		TYPE			= 0x00000200
	}

	/// <summary>
	/// The single member is a constant, read through a cast: (int)MAX.MAC_STR_LEN gives 100.
	/// </summary>
	[ComVisible(true)]
	public enum MAX
	{
		MAC_STR_LEN		= 100
	}
	#endregion

	#region Task Engine API enums
	/// <summary>
	/// Every code after CODE_BASE is an offset from it, so INTERNAL_ERROR = 1401, STARTED = 1406
	/// and SRVR_ERROR = 1412. Changing CODE_BASE moves them all.
	/// </summary>
	[ComVisible(true)]
	public enum RMT_EXEC
	{
		CODE_BASE				= 1400,
		INTERNAL_ERROR			= (CODE_BASE + 1),
		CONNECT_FAILED			= (CODE_BASE + 2),
		SEND_FAILED				= (CODE_BASE + 3),
		CONNECTION_LOST			= (CODE_BASE + 4),
		FAILED_TO_START			= (CODE_BASE + 5),
		STARTED					= (CODE_BASE + 6),
		CANCELED				= (CODE_BASE + 7),
		HOST_UNREACH			= (CODE_BASE + 8),
		HOST_BUSY               = (CODE_BASE + 9),               // Target machine is busy doing some work, so it couldn't complete this step now
		APP_NOT_RESPONDING      = (CODE_BASE + 10),               // an application (e.g. APM framework) did not respond to our call, even after waiting for a while
        EXEC_SRVR_BUSY          = (CODE_BASE + 11),              // The Server on the endpoint (ldiscn32/ldappmgr32) is busy handling another execution request.
		SRVR_ERROR				= (CODE_BASE + 12)              // general catch-all error
	};

	#endregion

	#region Struct declarations
	/// <summary>
	/// Every value is explicit, so reordering lines keeps the numbers. NOCHANGE = -1 sits below the
	/// 0–13 range, and default(MACSTATUS) is WAITING, not NOCHANGE.
	/// </summary>
	[ComVisible(true)]
	public enum MACSTATUS
	{
		NOCHANGE			= -1,
		WAITING				= 0,
		WORKING				= 1,
		DONE				= 2,
		FAILED				= 3,
		ACTIVE				= 4,
		FAILED_DONTRETRY	= 5,
		INVALID				= 6,
		UNREACHABLE			= 7,
		CANCELED			= 8,						// Machine was told to cancel
        BUSY                = 9,                        // See enum value for HOST_BUSY above
        DELAYED             = 10,                       // Machine execution is delayed; will be retried later.
        FAILED_RETRYING     = 11,                       // Machine has failed, but will be retried.
        ASYNC_EXECUTION     = 12,								// Execution is happening on an unmanaged device
		TIMEZONE_WAITING	= 13,						// Waiting on Timezone

	};

	/// <summary>
	/// Holds the same bits as MASK plus NONE = 0. MACHINE_DATA.dwInfoMask is uint, so a mask needs
	/// a cast: (uint)(IP | HOST_NAME) = 6.
	/// </summary>
	[ComVisible(true)]
	public enum MACHINE_DATA_MASK
	{
		NONE			= 0x00000000,
		DEVICE_ID		= 0x00000001,
		IP				= 0x00000002,
		HOST_NAME		= 0x00000004,
		IPX				= 0x00000008,
		NB_NAME			= 0x00000010,
		MAC_ADDRESS		= 0x00000020,
		DISPLAY_NAME	= 0x00000040,
		INVENTORY_SERVER= 0x00000080,
		LOGIN_NAME		= 0x00000100,
		TYPE			= 0x00000200
	}

    /// <summary>
    /// USER = 0 through EMAIL = 3 are implicit, so a zeroed MACHINE_DATA reports apmPolicyUserType
    /// as USER.
    /// </summary>
    [ComVisible(true)]
    public enum LDAP_OBJECT_TYPE
    {
        USER,
        MACHINE,
        GROUP,
        EMAIL
    }

	/// <summary>
	/// Machine record that the ITaskApi lookups and task-machine iterators return through out
	/// parameters. By default every int is 0 and every string null.
	/// </summary>
	[ComVisible(true)]
	[Guid("616598A2-DF7A-48dd-AE00-1295C36B26FC")]
	public struct MACHINE_DATA
	{
		public int			taskid;
		public int			objid;
		/// <summary>
		/// iStatus is a plain int, so comparing it with MACSTATUS needs a cast; iStatus ==
		/// (int)MACSTATUS.DONE tests for 2.
		/// </summary>
		public int			iStatus;
		public int			iRetCode;
		public int			iWokeUp;
		public uint			dwInfoMask;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szDisplayName;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szDeviceID;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szIP;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szIPSubnetMask;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szIPX;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szHostName;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szNetBIOSName;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szMACAddress;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szInventoryServer;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szLoginName;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szType;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szScanType;
		[MarshalAs(UnmanagedType.BStr)]
		public string		apmPolicyUserObjectName;
		public int			apmPolicyUserId;
		public LDAP_OBJECT_TYPE apmPolicyUserType;
		[MarshalAs(UnmanagedType.BStr)]
		public string		customMessage;
		public int			sourceType;
		public int			sourceId;
		public int			ldapSourceType;
		public int			ldapSourceId;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szOSType;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szOSVersion;
	}

    /// <summary>
    /// Record returned by FindFirstTgMachine and FindNextTgMachine.
    /// </summary>
    [ComVisible(true)]
    public struct MACH_APM_DATA
    {
        public int            obj_root_idn;
        [MarshalAs(UnmanagedType.BStr)]
        public string         displayName;
        [MarshalAs(UnmanagedType.BStr)]
        public string         deviceName;
        [MarshalAs(UnmanagedType.BStr)]
        public string         deviceId;
    }

    /// <summary>
    /// Has the same first four fields as MACH_APM_DATA plus two status ints. Being a separate type,
    /// one cannot be cast to the other.
    /// </summary>
    [ComVisible(true)]
    public struct MACH_APM_DATA_WITH_STATUS
    {
        public int            obj_root_idn;
        [MarshalAs(UnmanagedType.BStr)]
        public string         displayName;
        [MarshalAs(UnmanagedType.BStr)]
        public string         deviceName;
        [MarshalAs(UnmanagedType.BStr)]
        public string         deviceId;
        [MarshalAs(UnmanagedType.I4)]
        public int            statusDate;
        public int            policyStatus;
    }

    /// <summary>
    /// polcfgid is the only field name that POLICY_TARGET_DATA and POLICY_STATUS share with this
    /// record.
    /// </summary>
    [ComVisible(true)]
    public struct POLICY_CFG_DATA
    {
        public int            polcfgid;
        [MarshalAs(UnmanagedType.BStr)]
        public string         polguid;
        [MarshalAs(UnmanagedType.BStr)]
        public string         polCfgName;
        [MarshalAs(UnmanagedType.BStr)]
        public string         polCfgInfo;
        [MarshalAs(UnmanagedType.BStr)]
        public string         polType;
        [MarshalAs(UnmanagedType.BStr)]
        public string         polCat;
        [MarshalAs(UnmanagedType.BStr)]
        public string         cmdLine;
    }

    [ComVisible(true)]
    public struct POLICY_TARGET_DATA
    {
        public int            poltgid;
        public int            polcfgid;
        [MarshalAs(UnmanagedType.BStr)]
        public string         szPolName;
        [MarshalAs(UnmanagedType.I4)]
        public int            poldatecreated;
        public int            poltype;
        public int            polfreq;
        public int            polinterval;
        public int            target_type;
        public int            ldap_query_dbid;
        public int            mach_query_dbid;
        public int            device_group_dbid;
        public int            consoleuser_dbid;
    }

    [ComVisible(true)]
    public struct POLICY_STATUS
    {
        public int            statusid;
        public int            polcfgid;
        public int            objectrootidn;
        public int            userdbid;
        public int            policystatus;
        public int            statusdate;
    }

    /// <summary>
    /// Element type of the arrays that the ITaskMachineResolution Resolve methods return.
    /// </summary>
    [ComVisible(true)]
    public struct ResolvedTaskMachine
    {
        public int            apmPolicyUsersIdn;
        public int            computerIdn;
    }
	#endregion

    #region Queries
    [ComVisible(true)]
    public struct QUERY_APM_DATA
    {
        public int              queryid;
        public int              query_type;
        [MarshalAs(UnmanagedType.BStr)]
        public string           query_name;
        public int              ldap_server_id;
        [MarshalAs(UnmanagedType.BStr)]
        public string           queryData;
        [MarshalAs(UnmanagedType.BStr)]
        public string           queryRootData;
    }

    /// <summary>
    /// Copying this struct copies apmQuery field by field but shares the policyTgtIds array
    /// reference. In a default instance policyTgtIds is null.
    /// </summary>
    [ComVisible(true)]
    public struct QUERY_TGT_APM_DATA
    {
        public QUERY_APM_DATA   apmQuery;
        public int[]            policyTgtIds;
    }

    #endregion

    #region LDAP
    /// <summary>
    /// ldap_server_id matches by name the ldap_server_id field in QUERY_APM_DATA.
    /// </summary>
    [ComVisible(true)]
    public struct LDAP_SERVER_DATA
    {
        public int ldap_server_id;
        public int ldap_security;
        [MarshalAs(UnmanagedType.BStr)]
        public string ldap_user_name;
        [MarshalAs(UnmanagedType.BStr)]
        public string ldap_user_passwd;
        [MarshalAs(UnmanagedType.BStr)]
        public string urlData;
    }
    #endregion

    #region Snapin
	/// <summary>
	/// Record returned by FindSnapin and FindSnapinWithExeId. Its string fields line up with
	/// RegisterTaskSnapin's name, UNC and class-id arguments.
	/// </summary>
	[ComVisible(true)]
	[Guid("19F236C5-517C-4fbf-AF76-B7AD9C70BBA1")]
	public struct SNAPIN_DATA
	{
		public int			exeid;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szSnapinName;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szExeUNC;
		[MarshalAs(UnmanagedType.BStr)]
		public string		szClsID;
	}
	#endregion
}

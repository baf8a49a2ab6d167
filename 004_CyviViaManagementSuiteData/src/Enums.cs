/*
 * Declares the value sets and structs the data layer shares: task status and error codes, software
 * distribution and script types, sync states, vulnerability types and network resource enumeration
 * options. Many are ComVisible, and the structs mark their strings for BSTR marshaling, so COM
 * callers see these numbers and layouts directly. Renumbering a member changes what those callers
 * receive. Several enums give one value more than one name, so Enum.ToString returns only one of
 * them and a switch can hold a case label for only one. Most error codes sit in numeric bands
 * above a fixed base.
 */
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Xml.Serialization;
using System.Xml.Serialization.Advanced;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// OK is zero and every failure is negative, so a result below zero marks a failure without
	/// naming each code.
	/// </summary>
	[ComVisible(true)]
	public enum ScriptTableResults
	{
		OK = 0,
		DOES_NOT_EXIST = -1,
		ACCESS_DENIED = -2,
		ERROR = -3
	};
    
    [ComVisible(true)]
	public enum WakeupType
	{
		NO_WAKEUP = 0,
		WAKEUP_SLEEP = 1,
		WAKEUP_NO_SLEEP = 2
	};
    
    [ComVisible(true)]
	public enum WOKEUP
	{
		FALSE = 0,
		TRUE = 1,
		TRUE_NEED_SLEEP = 2,
		SLEEP_FAILED = 3
	};

	/// <summary>
	/// NOCHANGE is -1, outside the 0 to 19 run the other states fill, so it cannot be confused with
	/// any of them.
	/// </summary>
	[ComVisible(true)]
	public enum STATUS
	{
		NOCHANGE = -1,
		WAITING = 0,
		WORKING = 1,
		DONE = 2,
		FAILED = 3,
		SERVICESTOP = 4,
		DONEALL = 5,
		DONEPARTIAL = 6,
		DONENONE = 7,
		DONEUNKNOWN = 8,
		HOLD = 9,
		DO_NOW = 10,
		FAILED_DONTRETRY = 11,
		PULL_AVAILABLE = 12,
		INVALID = 13,
		CANCEL_REQUESTED = 14,
		FAILED_EXCEPTION = 15,
		ASYNC_EXECUTION = 16,
		// a task the scheduler has connected to its targets, has started on them, is rebooting them
		CONNECTED = 17,
		STARTED = 18,
		REBOOTING = 19
	};

	/// <summary>
	/// Single package types run 0 through 9, then 16; ALL and ALL_LDSM sit far above them at 3502
	/// and 3503.
	/// </summary>
	public enum SWDTYPE
	{
		UNKNOWN = 0,
		MACINTOSH = 1,
		MSI = 2,
		ESWD = 3,
		GENERIC_EXE = 4,
		BATCH_FILE = 5,
		LINUX = 6,
		THINSTALL = 7,
		WINDOWS_SCRIPT = 8,
		POWERSHELL = 9,
		WINDOWS_METRO = 16,
		ALL = 3502,
		ALL_LDSM = 3503
	};

	public enum SaveTypeEnum
	{
		Normal = 0,
		Inherit = 1,
		Sync = 2,
		Delete = 3,
		Unsync = 4,
		CreateOrUpdate = 5
	};

	public enum ScriptType
	{
		Other = 0,
		OSD = 1,
		OSDOTHERS = 2
	};

	/// <summary>
	/// No and Local both equal 0, so a 0 prints under only one of the two names. Synced and Unknown
	/// use negative values, clear of the 0 to 2 range of the other members.
	/// </summary>
	public enum SyncEnabledEnum
	{
		No = 0,
		Yes = 1,
		InheritedYes = 2,
		Synced = -1,
		Unknown = -2,
		Local = 0
	};

	/// <summary>
	/// Errors sit on a base of 33554432 (0x2000000, bit 25): USER_ERROR is the base itself and the
	/// rest add 1 to 12, e.g. NONE_FOUND = 0x2000000 + 3 = 33554435. Offset 6 is unused, so
	/// DB_NOT_INITIALIZED is base + 7.
	/// </summary>
	[ComVisible(true)]
	public enum TASKAPI_ERROR
	{
		NO_ERROR = 0,
		USER_ERROR = 33554432,
		TASKAPI_EXCEPTION = 33554433,
		TASKAPI_MACHINE_ALREADY_IN_TASK = 33554434,
		NONE_FOUND = 33554435,
		INVALID_REGISTRY = 33554436,
		INVALID_FIND_HANDLE = 33554437,
		DB_NOT_INITIALIZED = 33554439,
		TASKAPI_INVALIDOCAID = 33554440,
		NO_CONNECTION_AVAILABLE = 33554441,
		UNABLE_TO_OPRN_RECORD_SET = 33554442,
		NON_DATABASE_EXCEPTION = 33554443,
		CAN_NOT_ACCESS_DATABASE = 33554444
	};

	/// <summary>
	/// Holds two bands, big-job codes above base 1100 and custom-job codes above base 1200. The
	/// big-job part repeats TASK_API_BIGJOB_RETCODE value for value and adds
	/// bjRemoteCoreIsOutOfDate (1117); 1114 and 1115 are unused in both.
	/// </summary>
	[ComVisible(true)]
	public enum TASKLOG_ERRORS
	{
		TASK_API_BIGJOB_RETCODE_BASE = 1100,
		bjNoError = 1101,
		bjJobTerminated = 1102,
		bjOutOfMemory = 1103,
		bjBadParameter = 1104,
		bjBadJobHandle = 1105,
		bjBadAddressBlob = 1106,
		bjBadCBAAddress = 1107,
		bjCantCreateDir = 1108,
		bjCantCopyFile = 1109,
		bjCantFindAgent = 1110,
		bjCantTransferFile = 1111,
		bjCantExecuteFile = 1112,
		bjCantCleanUp = 1113,
		bjAccessDenied = 1116,
		bjRemoteCoreIsOutOfDate = 1117,
		/// <summary>
		/// From 1211 the codes mostly come in pairs, success first, such as cjRemCopySuccess 1211
		/// and cjRemCopyFailure 1212.
		/// </summary>
		TASK_API_CUSTJOB_RETCODE_BASE = 1200,
		cjNoError = 1201,
		cjJobCanceled = 1202,
		cjMultipleFail = 1203,
		cjRemoteExecFail = 1204,
		cjRemoteCopyFail = 1205,
		cjLocalExecFail = 1206,
		cjAccessDenied = 1207,
		cjInternalFailure = 1208,
		cjDuplicateComputer = 1209,
		cjComputerMismatch = 1210,
		cjRemCopySuccess = 1211,
		cjRemCopyFailure = 1212,
		cjRemExecSuccess = 1213,
		cjRemExecFailure = 1214,
		cjRemExecDistSuccess = 1215,
		cjRemExecDistFailure = 1216,
		cjRemExecRebooting = 1217,
		cjRemExecRebootFailed = 1218,
		cjRemDelSuccess = 1219,
		cjRemDelFailure = 1220,
		cjRemMkDirSuccess = 1221,
		cjRemMkDirFailure = 1222,
		cjRemRemoveDirSuccess = 1223,
		cjRemRemoveDirFailure = 1224,
		cjLocExecSuccess = 1225,
		cjLocExecFailure = 1226,
		cjLocDelSuccess = 1227,
		cjLocDelFailure = 1228,
		cjLocMkDirSuccess = 1229,
		cjLocMkDirFailure = 1230,
		cjLocRemoveDirSuccess = 1231,
		cjLocRemoveDirFailure = 1232,
		cjRemPingSuccess = 1233,
		cjRemPingFailure = 1234,
		cjRemPingDOSSuccess = 1235,
		cjRemPingDOSFailure = 1236,
		cjRemPingWinSuccess = 1237,
		cjRemPingWinFailure = 1238,
		cjInvalidCommand = 1239,
		cjWindowsNTRequired = 1240,
		cjNoDOSCommand = 1241,
		cjRemPingMacSuccess = 1242,
		cjRemPingMacFailure = 1243
	};

	[ComVisible(true)]
	public enum TASK_API_BIGJOB_RETCODE
	{
		BASE = 1100,
		bjNoError = 1101,
		bjJobTerminated = 1102,
		bjOutOfMemory = 1103,
		bjBadParameter = 1104,
		bjBadJobHandle = 1105,
		bjBadAddressBlob = 1106,
		bjBadCBAAddress = 1107,
		bjCantCreateDir = 1108,
		bjCantCopyFile = 1109,
		bjCantFindAgent = 1110,
		bjCantTransferFile = 1111,
		bjCantExecuteFile = 1112,
		bjCantCleanUp = 1113,
		bjAccessDenied = 1116
	};

	/// <summary>
	/// For the nine stages 1001 to 1009 the failure code is the success code plus 20, so
	/// trTaskQ_Success 1002 pairs with trTaskQ_Failure 1022. Codes from 1031 on are more specific
	/// outcomes.
	/// </summary>
	[ComVisible(true)]
	public enum TASK_API_RETCODE
	{
		BASE = 1000,
		trPullAvailable_Success = 1001,
		trTaskQ_Success = 1002,
		trTransportQ_Success = 1003,
		trTransported_Success = 1004,
		trTransportReturned_Success = 1005,
		trLaunched_Success = 1006,
		trLaunchReturned_Success = 1007,
		trPullAccepted_Success = 1008,
		trPullRejected_Success = 1009,
		trPullAvailable_Failure = 1021,
		trTaskQ_Failure = 1022,
		trTransportQ_Failure = 1023,
		trTransported_Failure = 1024,
		trTransportReturned_Failure = 1025,
		trLaunched_Failure = 1026,
		trLaunchReturned_Failure = 1027,
		trPullAccepted_Failure = 1028,
		trPullRejected_Failure = 1029,
		trLaunchReturned_Failure_NoRetFile = 1031,
		trLaunchReturned_Failure_OSMismatch = 1032,
		trLaunchReturned_Failure_PARTIALLY_COMPLETED = 1033,
		trLaunchReturned_Failure_DISABLED_INSTALL = 1034,
		trLaunchReturned_Failure_FATAL_ERRORS = 1035,
		trLaunchReturned_Failure_CANCELLED = 1036,
		trLaunchReturned_Failure_STATUS_UNKNOWN = 1037,
		trTaskQ_Failure_NO_DEVICE_ID = 1038,
		trInvitation_Failure = 1039,
		trTransported_DC_Success = 1044,
		trTransported_DC_Failure = 1045,
		trTransportCancelled = 1046,
		trTransportCancelled_DC = 1047,
		trTaskQ_DC_Success = 1048,
		trTaskQ_DC_Failure = 1049,
		trPullAccepted_Duplicate_Success = 1050,
		trLaunchReturned_Failure_ExecInProgress = 1051,
		trLaunchReturned_Failure_InvalidDrone = 1052,
		trLaunchReturned_Failure_CanceledPrevious = 1053,
		trLaunchReturned_Failure_NoLogFile = 1054,
		trLaunchReturned_Failure_DiskSpace = 1055,
		trDCNotResponding = 1056,
		trComputerNotFoundInDatabase = 1057,
		trNotADistributionCenter = 1070,
		trPackageTransferedToClient = 1071,
		trUnableToConnectToNetWareServer = 1072,
		trErrorWhileCopyingPackage = 1073,
		trCopyingPackage = 1074,
		trNoValidTargets = 1075,
		trClientDowngradeError = 1076,
		trOSDowngradeError = 1077,
		trClientDoesNotSupportOption = 1078,
		trClientDoesNotSupportBatchPackages = 1079,
		trFailedToBuildDependencyManifest = 1080,
		trAgentTransfer_Failed = 1081,
		trAgentTransfer_Succeeded = 1082,
		trAgentSetup_Failed = 1083,
		trAgentSetup_Succeeded = 1084,
		trAgentReboot_Failed = 1085,
		trAgentReboot_Succeeded = 1086,
		trAgentUnreachable = 1087,
		trClientDoesNotSupportMultiplePackages = 1088,
		trPackageNotSupportRunFromSource = 1089,
		trClientNotSupportRunFromSource = 1090,
		trLaunchReturned_Failure_LegacyClient = 1094,
		/// <summary>
		/// Provisioning codes run from 1150 to 1164 in the order listed; 1165 and 1166 return to
		/// agent setup outcomes.
		/// </summary>
		trProvisioningTargetStarted = 1150,
		trProvisioningDeployImageStarted = 1151,
		trProvisioningScriptedInstallStarted = 1152,
		trProvisioningDeployImageEnded = 1153,
		trProvisioningScriptedInstallEnded = 1154,
		trProvisioningBootingNewOS = 1155,
		trProvisioningImagingComplete = 1156,
		trProvisioningBootMenu = 1157,
		trProvisioningWrongPreboot = 1158,
		trProvisioningPXEConfigFailed = 1159,
		trProvisioningWrongModel = 1160,
		trProvisioningShutdownComplete = 1161,
		trProvisioningSuccess = 1162,
		trProvisioningActionFailed = 1163,
		trProvisioningCanceled = 1164,
		trAgentSetup_StartedButLostCommunication = 1165,
		trAgentSetup_Succeeded_RebootRequired = 1166
	};

	/// <summary>
	/// The fixed Guid gives COM clients a stable identity for this struct, and szCfgName crosses to
	/// COM as a BSTR.
	/// </summary>
	[ComVisible(true)]
	[Guid("A67ECE94-F98D-4b99-84DE-B5D07E786ABB")]
	public struct TASK_CFG_DATA
	{
		public int cfgid;
		public int exeid;
		[MarshalAs(UnmanagedType.BStr)]
		public string szCfgName;
		public byte[] sParams;
	}

	[ComVisible(true)]
	public enum TASK_FREQUENCY
	{
		TASK_DAILY = 0,
		TASK_WEEKLY = 1,
		TASK_MONTHLY = 2
	};

	/// <summary>
	/// POLICY_MADE_AVAILABLE is 1001, outside the 1351 to 1357 run of the other members and equal
	/// to TASK_API_RETCODE.trPullAvailable_Success.
	/// </summary>
	[ComVisible(true)]
	public enum TASK_PROC
	{
		DISOCVERING = 1351,
		DISCOVERED = 1352,
		CHECKING_VERSION = 1353,
		CLIENT_INITIATED_ASYNC_EXEC = 1354,
		CLIENT_VERSION_NOT_SUPPORTED = 1355,
		CLIENT_NOT_ELIGIBLE = 1356,
		CLIENT_BAD_IP_ADDRESS = 1357,
		POLICY_MADE_AVAILABLE = 1001
	};

	[ComVisible(true)]
	public struct TCScript
	{
		public int Script_Idn;
		public int ScriptType;
		[MarshalAs(UnmanagedType.BStr)]
		public string FileName;
		[MarshalAs(UnmanagedType.BStr)]
		public string Description;
		public int ConsoleUser_Idn;
		public int Private;
	}

	/// <summary>
	/// Stages 0 to 4 rise in the order listed, so a later stage has a larger value; UNKNOWN at -1
	/// lies below every known stage.
	/// </summary>
	[ComVisible(true)]
	public enum TaskMachineStage
	{
		UNKNOWN = -1,
		INITIATED = 0,
		STARTING = 1,
		DOWNLOADING = 2,
		INSTALLING = 3,
		COMPLETED = 4
	};

	/// <summary>
	/// CanLoad | CanLoadOthers is 3. All is 65535 (0xFFFF), every one of the sixteen low bits, so
	/// HasFlag is true for both rights.
	/// </summary>
	[Flags]
	public enum TokenRights
	{
		None = 0,
		CanLoad = 1,
		CanLoadOthers = 2,
		All = 65535
	};

	[ComVisible(true)]
	public struct USER_APM_DATA
	{
		public int user_dbid;
		[MarshalAs(UnmanagedType.BStr)]
		public string szUserName;
		public LDAP_OBJECT_TYPE objectType;
	}

	[ComVisible(true)]
	public struct USER_APM_DATA_WITH_STATUS
	{
		public int user_dbid;
		[MarshalAs(UnmanagedType.BStr)]
		public string szUserName;
		public LDAP_OBJECT_TYPE objectType;
		/// <summary>
		/// Marshaled as a 4-byte integer rather than a date type, so the date crosses to COM as a
		/// plain number.
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public int statusDate;
		public int policyStatus;
	}

	public enum VulnerabilityType
	{
		Vulnerability = 0,
		Spyware = 1,
		Configuration = 2,
		Update = 3,
		Custom = 4,
		Blocker = 5,
		Software = 6,
		Drivers = 7,
		AV = 8,
		SWPackage = 9,
		/// <summary>
		/// NumTypes and GeneralEvent share this value, 10, one past the ten types 0 to 9.
		/// </summary>
		TypeLastTypePlusOne = 10,
		GeneralEvent = 10,
		Product = 11,
		SendTaskStatus = 13,
		ClientInstall = 14,
		SecurityAndPatch = 15,
		CyviViaAV = 80,
		/// <summary>
		/// CyviViaAVUltimate and VIGMODE_REACT_DENY both equal 81. A switch cannot have a case
		/// label for each, so code has to tell them apart by context.
		/// </summary>
		CyviViaAVUltimate = 81,
		VIGMODE_REACT_DENY = 81,
		VIGMODE_REACT_LEARN = 82,
		VIGMODE_REACT_USERALLOW = 83,
		VIGMODE_REACT_FORCE_LEARN = 84,
		VIGMODE_REASON_CERTIFY_CLIENT_UI = 85,
		VIGMODE_REASON_CERTIFY_RECERTIFICATION = 86,
		VIGMODE_REASON_CERTIFY_AUTHORIZED_INSTALLER = 87,
		VIGMODE_REASON_CERTIFY_TRUSTED_SYSTEM_COMPONENT = 88,
		VIGMODE_REASON_CERTIFY_WINTRUST_CACHE = 89,
		SecurityActionTypeInformation = 90,
		VIGMODE_REASON_BLACK_LISTED_PROCESS = 91,
		VIGMODE_REASON_TRIGGER_BY_MALWARE = 92,
		AppMonitoringPatchIssueReport = 96,
		AppMonitoringPatchInstallReport = 97,
		Compliance = 98,
		AllTypes = 100,
		// Other names the patch code uses for the types above
		OtherVulnerabilities = Vulnerability,
		Security = Configuration,
		UserDefined = Custom,
		Blocked = Blocker,
		Patch = Software,
		Driver = Drivers,
		Definitions = AV,
		UpdatePackageVulnerability = SWPackage,
		NumTypes = TypeLastTypePlusOne,
		HistoryAntiVirus = CyviViaAV,
		eOSVulDefault = Vulnerability,
		ALL = -1,
		All = -1,
		/// <summary>
		/// The -1 and -2 selectors lie below every type, so they never match a real one.
		/// </summary>
		AllPatches = -2,
		// Types the patch code adds
		AlertCompliance = 12,
		RebootPatch = 16,
		MSInstallPatch = 17,
		ServicePack = 18,
		ServicePackEssential = 19,
		Informational = 20,
		ClientPatchInstaller = 21,
		BestPracticeVulnerability = 22,
		SoftwareDeploymentV3 = 23,
		SoftwareAndHardwareComplianceRevisionTwo = 24,
		MIARecord = 25,
		CROWDSTRIKE = 26,
		// A type at or above AND is no definition type; UNKNOWN is or'd into a type not found.
		AND = 0x1000,
		/// <summary>
		/// For example Patch (6) | UNKNOWN gives 0x2006 = 8198, still at or above AND, and masking
		/// with ~UNKNOWN gives 6 back.
		/// </summary>
		UNKNOWN = 0x2000
	};

	public enum WNetRscDisplay
	{
		Generic = 0,
		Domain = 1,
		Server = 2,
		Share = 3,
		File = 4,
		Group = 5,
		Network = 6,
		Root = 7,
		ShareAdmin = 8,
		Directory = 9,
		Tree = 10,
		NdsContainer = 11
	};

	/// <summary>
	/// No member is 0, so default(WNetRscScope) holds a value with no name.
	/// </summary>
	public enum WNetRscScope
	{
		Connected = 1,
		GlobalNet = 2,
		Remembered = 3,
		Recent = 4,
		Context = 5
	};

	[Flags]
	public enum WNetRscType
	{
		/// <summary>
		/// Unknown is -1, all bits set, so a value of Unknown passes a HasFlag test for every
		/// member; Any is 0, which HasFlag always accepts.
		/// </summary>
		Any = 0,
		Disk = 1,
		Print = 2,
		Reserved = 8,
		Unknown = -1
	};

	[Flags]
	public enum WNetRscUsage
	{
		Any = 0,
		Connectable = 1,
		Container = 2,
		NoLocalDevice = 4,
		Sibling = 8,
		Attached = 16,
		/// <summary>
		/// All = Connectable | Container | Attached = 1 + 2 + 16 = 19, leaving out NoLocalDevice
		/// (4) and Sibling (8).
		/// </summary>
		All = 19,
		/// <summary>
		/// -2147483648 is 0x80000000, the sign bit alone of a 32-bit int.
		/// </summary>
		Reserved = -2147483648
	};
}

namespace CyviVia.ManagementSuite.PatchBiz
{

    //! An enum that defines possible report unit values
    /*!
    The following enumeration defines possible report unit values.
    Categories are Detected, Remediated, NeverVulnerable, NotScanned, and Unsuccessful.
   */
    public enum PatchReportCategory
    {
        //! Report unit enumeration values are None, Detected, Remediated, NeverVulnerable, NotScanned, and Unsuccessful.
        None,
        /// <summary>
        /// Members carry C#'s implicit values counting up from 0, so inserting or reordering one
        /// shifts the number of every later member.
        /// </summary>
        Detected, 
        Remediated,
        NeverVulnerable,
        NotScanned,
        /// <summary>
        /// The spelling of this member is part of its name, so ToString output, parsing and any
        /// stored text rely on it as written.
        /// </summary>
        Unsuccessfull
    }

    //! An enum that defines possible report unit values
    /*!
    The following enumeration defines possible report unit values.
    Patch Report units are Day and Week.
   */
    public enum PatchReportUnit
    {
        //! Report unit enumeration values are Day and Week.
        Day,
        /// <summary>
        /// Day is 0 and Week is 1 because they are the first and second members.
        /// </summary>
        Week
    }

    //! An enum that defines possible patch AV report types values.
    /*!
    The following enumeration defines possible patch AV report types.
    Categories are Security Issues, Virus Protection, Spyware, and User Defined.
    */
    public enum PatchReportType	
    {
        //! Patch AV report type enumeration values are Vulnerability, Spyware, SecurityThreats, CyviViaUpdate, and UserDefined.
        Vulnerability,
        /// <summary>
        /// The summary above lists five types, but the enum also defines AppBlocker, Software,
        /// Drivers and AV, each numbered by its position.
        /// </summary>
        Spyware,
        SecurityThreats,
        CyviViaUpdate,
        UserDefined,
        AppBlocker,
        Software,
        Drivers,
        AV
    }

    //! An enum that defines possible patch AV report types values.
    /*!
    The following enumeration defines possible patch AV report types.
    Categories are Top 5 Viruses, Computers Infected, Real time Antivirus, Manual Antivirus Scan, 
    Spyware, and Repair Failures.
    */
    public enum PatchLineGraphReport	
    {
        //! Patch AV report type enumeration values are Top5Viruses, ComputerInfected, AVRealtimeAndEmail, AVManual, Spyware and AVRepairFailure.
        Top5Viruses,
        /// <summary>
        /// Values run from 0 in declaration order, so Top5Viruses is 0 and BlockedApp is 6.
        /// </summary>
        ComputerInfected,
        AVRealtimeAndEmail,
        AVManual,
        Spyware,
        AVRepairFailure,
        BlockedApp,
        Virus = Top5Viruses
    }

    //! An enum that defines possible download enum values.
    /*!
    The following enumeration defines possible download values.
    Types are Manual or Auto.
   */
    public enum DownloadEnum
    {
        //! Download enumeration values are DManual and DAuto, indicating Manual and Automatic.
        DManual, DAuto,
        DManually = DManual
    }
    
    //! An enum that defines possible exception request status values.
    /*!
    The following enumeration defines possible patch request status values.
    Types are Pending, Denied, or Approved.
   */
    public enum ExceptionRequestStatus
    {
        //! Patch request enumeration values are Pending, Denied, and Approved.
        Pending,
        /// <summary>
        /// Pending is 0, which is also the value of a default-initialised field of this type.
        /// </summary>
        Denied,
        Approved
    }

    //! An enumeration that define the possible can run silent values.
    /*! 
    The following enumeration defines possible can run silent values.
    Values are No or Yes or Unknown.
   */
    public enum CanRunSilentEnum
    {
        //! Enumeration values are CRSNo, CRSYes, and CRSUnknown, indicating No, Yes, and unknown.
        CRSNo, CRSYes, CRSUnknown
    }

    //! An enumeration that defines possible reboot after operation values.
    /*! 
    The following enumeration defines possible reboot after operations.
    Values are No or Yes or Maybe or unknown.
   */
    public enum RebootEnum
    {
        //! Enumeration values are RNo, RYes, and RMaybe and RUnknown, indicating No, Yes, Maybe, and Unknown.
        RNo, RYes, RMaybe, RUnknown
    }
    /// <summary>
    /// Enumeration that defines possible patch task types.
    /// </summary>
    public enum PatchTaskTypeEnum
    {
         Unknown,
         RemovePatchDetectedStatus,
         RemoveScanStatus,
         RemoveRepairStatus
    }

    //! An enumeration that defines possible Patch vulnerability severity values.
    /*! 
    The following enumeration defines possible vulnerability severity values
    */
    public enum PatchVulSeverity
    {
        //! Enumeration values are ServicePack, Critical, High, Medium, Low, NA and Unknown.
        ServicePack,
        /// <summary>
        /// ServicePack is 0, so ascending numeric order does not run from least to most severe, and
        /// NotApplicable and Unknown come after Low.
        /// </summary>
        Critical,
        High,
        Medium,
        Low,
        NotApplicable,
        Unknown
    }

    //! An enumeration that defines if a patch is downloaded is or not.
    /*! 
    The following enumeration defines possible patch downloaded values.
    */
    public enum PatchIsDownloadedEnum
    {
        //! Enumeration values are No, Yes, and N/A.
        No,
        /// <summary>
        /// No is 0, which is also the value of an unset field of this type.
        /// </summary>
        Yes,
        NotApplicable
    }

    /// <summary>
    /// Enumeration that defines possible state management system downloaded states.
    /// </summary>
    public enum DownloadedStateEnum
    {
        //! Enumeration values are Unknown, None, Some, AllDetected, and All.
        Unknown,
        /// <summary>
        /// Unknown is 0 and None is 1, so a default value reads as Unknown rather than None.
        /// </summary>
        None,
        Some,
        AllDetected,
        All
    }

    internal enum ReportType
    {
        /// <summary>
        /// Internal, so it can only be used within its own assembly.
        /// </summary>
        Good,
        Bad
    }

    public enum ViolationType
    {
        Other,
        WhiteList,
        AppBehavior
    }
    
    // Used also internally in the Core patch component
    public enum SecurityActionCode
    {
        /// <summary>
        /// Explicit codes run from 100 to 121, but 101 is not defined; the members after 121 take
        /// 122, 123 and so on by position.
        /// </summary>
        VIGMODE_ALERT_FILE_BREACH = 100, // Protection type triggered
        VIGMODE_ALERT_NET_CONNECT = 102,
        VIGMODE_ALERT_NET_BIND = 103,
        VIGMODE_ALERT_PROCESS_BREACH = 104,
        VIGMODE_ALERT_PROCESS_SETUP = 105,
        VIGMODE_ALERT_REG_BREACH = 106,
        VIGMODE_ALERT_LOAD_LIBRARY = 107,
        VIGMODE_ALERT_GLOBAL_HOOK = 108,
        VIGMODE_ALERT_EXE_MODIF = 109,
        VIGMODE_ALERT_NEW_STARTUP_MODULE = 110,
        VIGMODE_ALERT_BUFFER_OVERFLOW = 111,
        VIGMODE_ALERT_STORAGE_WRITE_BLOCKED = 112, // Blocked by DCM
        VIGMODE_ALERT_UNAUTHORIZED_EXECUTION = 113,
        VIGMODE_ALERT_NET_SMTP = 114,
        VIGMODE_ALERT_VOLUME_BLOCKED = 115, // Blocked by DCM
        VIGMODE_ALERT_DEVICE_BLOCKED = 116, // Blocked by DCM
        VIGMODE_ALERT_CDDVD_BLOCKED = 117, // Blocked by DCM
        VIGMODE_ALERT_SHADOWCOPY = 118,
        VIGMODE_ALERT_SHADOWCOPY_OVERSIZE_FILE = 119,
        VIGMODE_ALERT_SHADOWCOPY_ERROR = 120,
        VIGMODE_ALERT_DCM_TEMP_BYPASS = 121,
        /// <summary>
        /// This and every member after it are numbered implicitly from 122, so inserting anything
        /// here renumbers the rest.
        /// </summary>
        VIGMODE_ALERT_LOCATIONAWARENESS_UNDEFINED_LOCATION_FOUND,
        VIGMODE_ALERT_HARDWARE_KEYLOGGER,
        VIGMODE_ALERT_CONFIG_REFRESH,
        VIGMODE_ALERT_SHADOWCOPY_ENCRYPTED,
        VIGMODE_ALERT_CERTIFY_ADD_PERMISSION,
        VIGMODE_ALERT_CERTIFY_REPLACE_PERMISSION,
        SecurityActionCodeSeenDigitalSigners,
        VIGMODE_ALERT_EXCEPTION_REQUEST,
        VIGMODE_ALERT_MONITORED_DIR_MODIFICATION,
        VIGMODE_ALERT_EXCEPTION_REQUEST_FIREWALL,
        SecurityActionCodePhysicalDriveWrite,
        SecurityActionCodeSuspiciousFileModification,
        SecurityActionCodeQuameniaProtectionBreachAttempt,
        SecurityActionCodeAutoIsolate,
        SecurityActionCodeAutoShutdown,
        SecurityActionCodeAutoRestart,
        SecurityActionCodeAutoRunVulscan,
        SecurityActionCodeAutoRunValscanWithAutofix,
        SecurityActionCodeAutoDeployPackage,
        // codes the agents send that have no name above
        VIGMODE_ALERT_REMOTE_CODE_INJECTION_BLOCKED,
        VIGMODE_ALERT_INVALID_CODE_EXEC_BLOCKED,
        VIGMODE_ALERT_LUA_SCRIPT_DISABLED,
        VIGMODE_ALERT_ACCOUNT_STORE_HOOK_BLOCKED,
        VIGMODE_ALERT_LSASS_MEMORY_READ_BLOCKED,
        VIGMODE_ALERT_INJECT_SUSPEND_BLOCKED,
        VIGMODE_ALERT_CERTIFY_BLACKLIST,
        VIGMODE_ALERT_CERTIFY_ADD_DIGITAL_SIGNER,
        VIGMODE_ALERT_BLOCKED_USB,
        VIGMODE_ALERT_BLOCKED_FIREWIRE,
        VIGMODE_ALERT_BLOCKED_PCMCIA,
        VIGMODE_ALERT_BLOCKED_NON_US_KEYBOARD,
        VIGMODE_ALERT_BLOCKED_WRITE_TO_REMOVABLE_MEDIA,
        VIGMODE_ALERT_BLOCKED_WRITE_TO_CD_DVD,
        VIGMODE_ALERT_NETWORK_SHARE_ACCESS,
        VIGMODE_ALERT_CLASSIC_BASE_EXE_MODIF,
        ExecutionBlocked,
        RunOnceExecutedWithScanFailures,
        VIGMODE_ALERT_NEW_APPLICATION = VIGMODE_ALERT_UNAUTHORIZED_EXECUTION
    }

    public enum SecurityActionType
    {
        /// <summary>
        /// DENY is fixed at 81 and the following members count up from it, so INFORMATION is 90 and
        /// TRIGGER_BY_MALWARE is 92.
        /// </summary>
        VIGMODE_REACT_DENY = 81,
        VIGMODE_REACT_LEARN,
        VIGMODE_REACT_USERALLOW,
        VIGMODE_REACT_FORCE_LEARN,
        VIGMODE_REASON_CERTIFY_CLIENT_UI,
        VIGMODE_REASON_CERTIFY_RECERTIFICATION,
        VIGMODE_REASON_CERTIFY_AUTHORIZED_INSTALLER,
        VIGMODE_REASON_CERTIFY_TRUSTED_SYSTEM_COMPONENT,
        VIGMODE_REASON_CERTIFY_WINTRUST_CACHE,
        SecurityActionTypeInformation,
        VIGMODE_REASON_BLACK_LISTED_PROCESS,
        VIGMODE_REASON_TRIGGER_BY_MALWARE,
        // recertification approvals
        ApproveCorruption = 100,
        ApproveMissingUpdate,
        ApproveModification,
        ApproveUnexpected,
        ApproveUnauthorized,
        VIGMODE_REASON_TRUSTED_INSTALLER_PROCESS = VIGMODE_REASON_CERTIFY_TRUSTED_SYSTEM_COMPONENT,
        VIGMODE_REASON_AUTHORIZED_INSTALLER_PROCESS = VIGMODE_REASON_CERTIFY_AUTHORIZED_INSTALLER
    }

    public enum PatchActionCode
    {
        /// <summary>
        /// Numbering starts at 0 and every later code follows from its position, so new codes
        /// belong only at the end.
        /// </summary>
        PatchInstallDownloadFailed = 0, // Failed to download patch for installation.
        PatchInstallFailed,
        PatchInstallSucceeded,
        PatchUninstallDownloadFailed,
        PatchUninstallFailed,
        PatchUninstallSucceeded, // Note: for enum integrity, no value should be added in the middle.
        SpywareRepairFailed,
        SpywareRepairSucceeded,
        SpywareRealTimeFailed,
        SpywareRealTimeSucceeded,
        VirusRepairFailed,
        VirusRepairSucceeded,
        VirusQuarantineFailed,
        VirusQuarantineSucceeded,
        SuspiciousQuarantineFailed,
        SuspiciousQuarantineSucceeded,
        SuspiciousNoActionTaken,
        RTVirusRepairFailed,
        RTVirusRepairSucceeded,
        RTVirusQuarantineFailed,
        RTVirusQuarantineSucceeded,
        RTSuspiciousQuarantineFailed,
        RTSuspiciousQuarantineSucceeded,
    }



    //! An enumeration that defines possible commands to run patch functions.
    /*! 
    The following enumeration defines possible valid patch commands.
    Values are SERVICECONTROL, REPLACETEXTINFILE, COPYFILE, UNZIPFILE, RUNSCRIPT, EXECUTEFILE, PUSHBUTTON, REBOOT, and CONNECTTOSHARE.
   */
    public enum ValidPatchCommands
    {
        //! Enumeration values are COPYFILE(0), Copy(1), EXECUTEFILE(2), Execute(3), PUSHBUTTON(4), ButtonClick(5), REPLACETEXTINFILE(6), ReplaceInFile(7), RunVbScript(8), SERVICECONTROL(9), StartService(10), StopService(11), UNZIPFILE(12), Unzip(13),WriteRegistryValue(14), REBOOT(15), ConnectToShare(16).
        COPYFILE, Copy, EXECUTEFILE, Execute, PUSHBUTTON, ButtonClick, REPLACETEXTINFILE, ReplaceInFile, RunVbScript, SERVICECONTROL, StartService, StopService, UNZIPFILE, Unzip, WriteRegistryValue, REBOOT, ConnectToShare
    }

    



    public interface IFailedPatchAlert
	{
        /// <summary>
        /// The alert name and level have defaults, so callers can leave both out.
        /// </summary>
        void RaiseAlert(string alertName = "internal.ldms.SPM.DefinitionDownloadFailed", int alertLevel = 3);
        void AddFailedVulnerabilities(System.Collections.ArrayList failedDownloads, string vulerabilityDescription);
        void AddFailedProducts(System.Collections.ArrayList failedDownloads, string productDescription); 
		void AddFailedUpdate(XML.FileUpdate failedUpdate, string updateDesc); 
		void AVUpdateFailed(string failedAVType);

        void AddFailedPatch(Patch failedPatch);

        void AddPatchException(string message);

        void AddFailedSpyware(string message, string spywareDesc);

        void AddFailedTimberFile(CyviVia.ManagementSuite.PatchBiz.XML.FileUpdate failedUpdate, string updateDesc);

        void AddAutofixRemovedForVulnerabilities(string vulerabilityDescription);
        /// <summary>
        /// The key type is nested in FailedPatchAlert, so this interface cannot be compiled without
        /// that class.
        /// </summary>
        void ClearRaisedAlert(FailedPatchAlert.FailedPatchType keyType);
        bool IsAlertValuePresent(FailedPatchAlert.FailedPatchType keyType);
	}

    /// <summary>
    /// KeepVulscanResultsFile Enums
    /// </summary>
    public enum KeepVulscanResultsFileEnum
    {
        /// <summary>
        /// KVRE_No is 0, which is also the value of an unset field of this type.
        /// </summary>
        KVRE_No,
        KVRE_Yes,
        KVRE_YesDecompress
    }

    public struct DeviceIDDataEx
    {
        public string deviceID;
        public string macAddress;
        public string ipAddress;
        public string hostname;
        public string deviceName;
        /// <summary>
        /// Copying this struct copies the list reference, so both copies share the same behaviour
        /// list.
        /// </summary>
        public System.Collections.ArrayList behaviorInstances;

    }

    public struct NameAndHash
    {
        public string filename;
        public string hash;
    }

    //! An enumeration that defines supported OS values.
    /*! 
    The following enumeration defines the OS type for patches.
   */
    public enum FiltrableOS
    {
        Windows,
        Linux,
        Mac
    }

    public enum HashType
    {
        /// <summary>
        /// A different HashType enum is also defined in the XML namespace, so code that imports
        /// both namespaces must qualify the name.
        /// </summary>
        MD5,
        SHA1,
        SHA256
    }
}

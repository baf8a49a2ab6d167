using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Summary description for COMIAPMDBAPI.
	/// </summary>
    [ComVisible(true)]
    public enum DAY
    {
        /// <summary>
        /// Single-bit flags, so days can be OR'd together; for example, MONDAY|FRIDAY = 34.
        /// </summary>
        SUNDAY = 1,
        MONDAY = 2,
        TUESDAY = 4,
        WEDNESDAY = 8,
        THURSDAY = 16,
        FRIDAY = 32,
        SATURDAY = 64,
        /// <summary>
        /// 255 sets all eight low bits, which covers the seven day flags and one unused bit.
        /// </summary>
        EVERY = 255
    }

#if INTFAPMDBAPI_STRUCTS // another version of QUERY_APM_DATA in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// The field order and marshaling attributes make up the COM layout. Reordering, inserting or
    /// changing a type breaks existing native callers.
    /// </summary>
    [ComVisible(true)]
    public struct QUERY_APM_DATA
    {
        /// <summary>
        /// Query id.
        /// </summary>
        public Int32 QueryIdn;

        /// <summary>
        /// Name of the query.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszName;

        /// <summary>
        /// Global unique identifier
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszGuid;

        /// <summary>
        /// Description of the query.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszDescription;

        /// <summary>
        /// Note for the query.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszNote;

        /// <summary>
        /// Status for the query.
        /// </summary>
        public Int32 inEnabled;

        /// <summary>
        /// Creator of the query.
        /// </summary>
        public Int32 creatorUserIdn;

        /// <summary>
        /// Query type.
        /// </summary>
        public Int32 queryType;

        /// <summary>
        /// Realm of the query.
        /// </summary>
        public Int32 realmIdn;

        /// <summary>
        /// LDAP filter for the query if it's an LDAP query.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string LdapFilter;

        /// <summary>
        /// LDAP server id for the LDAP server where the query is on.
        /// </summary>
        public Int32 ldapServerIdn;

        /// <summary>
        /// Custom commandline for the query.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string DrCommandLine;

        /// <summary>
        /// Device Group id if it's a device group query
        /// </summary>
        public Int32 deviceGroupIdn;

        [MarshalAs(UnmanagedType.BStr)]
        public string AltBaseDn;

        [MarshalAs(UnmanagedType.BStr)]
        public string AltServerPort;

        /// <summary>
        /// Int32 flag, not bool, so the COM layout stays a 4-byte integer.
        /// </summary>
        public Int32 justConnectIfAvailable;
        /// <summary>
        /// DateTime with no MarshalAs attribute takes the runtime's default COM marshaling for this
        /// field.
        /// </summary>
        public DateTime tstamp;
        public Int32 lastRunCount;
        /// <summary>
        /// Unsigned, so values above Int32.MaxValue fit. Treat it as unsigned on both sides of the
        /// interop.
        /// </summary>
        public UInt32 lastRunTime;

        [MarshalAs(UnmanagedType.BStr)]
        public string lastRunDevices;

        [MarshalAs(UnmanagedType.BStr)]
        public string extendedFileData;

        public Int32 optimizeData;

        [MarshalAs(UnmanagedType.BStr)]
        public string lastRunMatchMachines;
    }
#endif

#if INTFAPMDBAPI_STRUCTS // another version of POLICY_TARGET_DATA in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// This COM-visible layout is passed to AddTarget, GetTarget and UpdateTarget, so its field
    /// order is fixed.
    /// </summary>
    [ComVisible(true)]
    public struct POLICY_TARGET_DATA
    {
        /// <summary>
        /// Target id.
        /// </summary>
        public Int32 tgIdn;

        /// <summary>
        /// Name of the target
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszName;

        /// <summary>
        /// Target type
        /// </summary>
        public Int32 tgType;

        /// <summary>
        /// Whether to execlude the target.
        /// </summary>
        public Int32 polExclude;

        /// <summary>
        /// Query id
        /// </summary>
        public Int32 queryId;
    }
#endif

    /// <summary>
    /// Values start at 1, so 0 in a zeroed struct is not a valid frequency.
    /// </summary>
    public enum APMAPI_FREQUENCY
    {
        RUN_ONCE = 1, // once and only once per client session
        PERIODIC = 2, // run at intervals while client is open
        AS_DESIRED = 3, // reserved for a future feature.  planned to handle processes like a remote control session
        /// <summary>
        /// The same value 4 means "use delivery method" in both this enum and APMAPI_POLICY_TYPE.
        /// </summary>
        USE_DELIVERY_METHOD = 4, // used with push/pull bootstrap or Lms, etc.  if you want to push, schedule the task instead of using apm
    }


    /// <summary>
    /// Values start at 1, so a default-initialized struct holds no valid policy type.
    /// </summary>
    public enum APMAPI_POLICY_TYPE
    {
        REQUIRED = 1,	// to be processed regardless of what the user wants
        PREFERRED = 2, // shown by ui, but user may uncheck the option and not receive
        OPTIONAL = 3,	// not usually shown by ui
        USE_DELIVERY_METHOD = 4, // used with push/pull bootstrap or Lms, etc.  if you want to push, schedule the task instead of using apm
    }

#if INTFAPMDBAPI_STRUCTS // another version of POLICY_CFG_DATA in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// Frequency and type are enums held as 4-byte ints across COM. Add new enum values without
    /// renumbering the old ones.
    /// </summary>
    [ComVisible(true)]
    public struct POLICY_CFG_DATA
    {
        /// <summary>
        /// Policy id
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public int inCfgIdn;

        /// <summary>
        /// Name of the policy.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszCfgName;

        /// <summary>
        /// Policy description.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszCfgInfo;

        /// <summary>
        /// Policy type.
        /// </summary>
        public APMAPI_POLICY_TYPE inPolicyType;

        /// <summary>
        /// Policy frequency
        /// </summary>
        public APMAPI_FREQUENCY inPolicyFrequency;

        /// <summary>
        /// Policy run interval.
        /// </summary>
        public Int32 inPolicyInterval;

        /// <summary>
        /// Policy run option
        /// </summary>
        public Int32 inPolicyRunOption;

        /// <summary>
        /// Command line argument for the policy.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszCmdLineArg;

        /// <summary>
        /// Creator dbid for the policy
        /// </summary>
        public Int32 creatorUserIdn;

        /// <summary>
        /// Realm the policy belongs to.
        /// </summary>
        public Int32 realmIdn;

        /// <summary>
        /// Password of that policy
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string PolCfgPassword;

        /// <summary>
        /// Password state of that policy
        /// </summary>
        public Int32 PasswordState;

        /// <summary>
        /// Puddle server priority.
        /// </summary>
        public Int32 PuddleServerPriority;

        /// <summary>
        /// Package id in the distribution
        /// </summary>
        public Int32 packageId;

        /// <summary>
        /// Policy active time
        /// </summary>
        public UInt32 activeTime; //use as unsigned long
    }
#endif

    /// <summary>
    /// Policy entry returned by the find-policy iterators. poltype and polfrequency hold
    /// APMAPI_POLICY_TYPE and APMAPI_FREQUENCY values as plain ints.
    /// </summary>
    [ComVisible(true)]
    public struct CLIENT_POL_DATA
    {
        public int poltype;
        public int polfrequency;
        public int polinterval;
        public int apmTgPoliciesIdn;
        public int apmPolicyCfgIdn;

        [MarshalAs(UnmanagedType.BStr)]
        public string polCfgName;

        [MarshalAs(UnmanagedType.BStr)]
        public string polCfgInfo;

        [MarshalAs(UnmanagedType.BStr)]
        public string cmdLineData;
    }

#if INTFAPMDBAPI_STRUCTS // another version of USER_APM_DATA in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// Holds lsd by value, so its size and layout depend on LDAP_SERVER_DATA.
    /// </summary>
    [ComVisible(true)]
    public struct USER_APM_DATA
    {
        /// <summary>
        /// User id.
        /// </summary>
        public int inUserIdn;

        /// <summary>
        /// Fully qualified name of the user.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszDFQUsername;

        /// <summary>
        /// Flag for if the user is a group
        /// </summary>
        public int isGroup;

        /// <summary>
        /// Flag for if the user is an LDAP user.
        /// </summary>
        public int isLdapUser;

        /// <summary>
        /// Ldap server id if it's an ldap user
        /// </summary>
        public int ldapServerIdn;

        /// <summary>
        /// LDAP server object with all the data about the LDAP server
        /// </summary>
        public LDAP_SERVER_DATA lsd;	// if isLDapUser is true then this is populted with the LDAP server info

        /// <summary>
        /// Flag for if the user is removed
        /// </summary>
        public int removed;
    }
#endif

#if INTFAPMDBAPI_STRUCTS // another version of USER_APM_DATA_WITH_STATUS in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// Status variant of the user record. Its fields are not in the same order as USER_APM_DATA, so
    /// the two cannot be cast into each other.
    /// </summary>
    [ComVisible(true)]
    public struct USER_APM_DATA_WITH_STATUS
    {
        /// <summary>
        /// User id
        /// </summary>
        public int inUserIdn;
        /// <summary>
        /// FQDN
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.BStr)]
        public string tszDFQUsername;
        /// <summary>
        /// Flag for if the user is a group
        /// </summary>
        public int isGroup;
        /// <summary>
        /// Flag for if the user is an LDAP user
        /// </summary>
        public int isLdapUser;
        /// <summary>
        /// Automation status
        /// </summary>
        public int automationStatus;
        /// <summary>
        /// User get action status.
        /// </summary>
        public int objGetActionStatus;
        /// <summary>
        /// Used to filter policies out of the APM_Status view in getPolicyDetails 
        /// the view used to be used for rollups but was too slow. This is here instead of
        /// the view because this is a count query and the view is no longer used in the
        /// count query because it takes too much processing 
        /// (status = 5).
        /// </summary>
        public int objViewableAutomationStatus;
        /// <summary>
        /// User deliver action status.
        /// </summary>
        public int objDeliverActionStatus;
    }
#endif

#if INTFAPMDBAPI_STRUCTS // another version of MACH_APM_DATA in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// lc, reg and siteId are compared with equality, not as bit flags.
    /// </summary>
    [ComVisible(true)]
    public struct MACH_APM_DATA
    {
        /// <summary>
        /// Computer id which is the same as the root object idn
        /// </summary>
        public int object_root_idn;

        /// <summary>
        /// Computer name.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszMachine;

        // for comparison!
        // equal operator != bitwise
        /// <summary>
        /// Whether the computer is last to check in.
        /// </summary>
        public int lc;

        // for comparison!
        // equal operator != bitwise
        /// <summary>
        /// Whether the computer was registered around the machine check in time.
        /// </summary>
        public int reg;

        // for comparison!
        // equal operator != bitwise
        // not used currently
        /// <summary>
        /// Last known site id
        /// </summary>
        public int siteId;
    }
#endif

#if INTFAPMDBAPI_STRUCTS // another version of MACH_APM_DATA_WITH_STATUS in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// Same leading fields as MACH_APM_DATA, with the status ints appended, so the common prefix
    /// layout matches.
    /// </summary>
    [ComVisible(true)]
    public struct MACH_APM_DATA_WITH_STATUS
    {
        /// <summary>
        /// Computer id
        /// </summary>
        public int object_root_idn;
        /// <summary>
        /// Computer name
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tszMachine;
        // for comparison!
        // equal operator != bitwise/package/cpu/ram, etc.. 
        /// <summary>
        /// Whether the computer last to check in.
        /// </summary>
        public int lc;
        // for comparison!
        // equal operator != bitwise
        /// <summary>
        /// Whether the computer was registered around the machine check in time.
        /// </summary>
        public int reg;
        // for comparison!
        // equal operator != bitwise
        // not used currently
        /// <summary>
        /// Last known site id
        /// </summary>
        public int siteId;
        /// <summary>
        /// Automation status
        /// </summary>
        public int automationStatus;
        /// <summary>
        /// Computer get action status
        /// </summary>
        public int objGetActionStatus;
        /// <summary>
        /// Computer deliver action status
        /// </summary>
        public int objDeliverActionStatus;
    }
#endif

#if INTFAPMDBAPI_STRUCTS // another version of POLICY_STATUS in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// Record for the FindFirst/FindNext status calls and the Add/Update status calls. The check-in
    /// times are 32-bit ints.
    /// </summary>
    [ComVisible(true)]
    public struct POLICY_STATUS
    {
        /// <summary>
        /// Policy configuration data
        /// </summary>
        public int polCfgId;
        /// <summary>
        /// User id
        /// </summary>
        public int polGetUserId;
        /// <summary>
        /// Computer id
        /// </summary>
        public int polGetDevId;
        /// <summary>
        /// Automation status
        /// </summary>
        public int automationStatus;
        /// <summary>
        /// Get action status
        /// </summary>
        public int objGetActionStatus;
        /// <summary>
        /// Deliver action status
        /// </summary>
        public int objDeliverActionStatus;
        /// <summary>
        /// Last policy check in time
        /// </summary>
        public int lastPolicyCheckIn;
        /// <summary>
        /// Last policy configuration update time
        /// </summary>
        public int lastPolCfgUpdate;
    }
#endif

#if INTFAPMDBAPI_STRUCTS // another version of QUERY_TGT_APM_DATA in structs.cs/389.cs, whose fields APMAPI and TaskApi use
    /// <summary>
    /// One row linking a query to a target and a policy config, returned by the targeted-query
    /// iterators.
    /// </summary>
    [ComVisible(true)]
    public struct QUERY_TGT_APM_DATA
    {
        public int ID;
        public int TARGET_ID;
        public int QUERY_ID;
        public int POLICY_CONFIG_ID;
    }
#endif
    /// <summary>
    /// The IAPMDBAPI interface
    /// </summary>
    [ComVisible(true)]
    [Guid("72481022-FAD2-471b-A78D-A2319D5BD381"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAPMDBAPI
    {
        /// <summary>
        /// Create a policy configuration.
        /// </summary>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        int AddPolicyConfiguration(POLICY_CFG_DATA pCfgData);
        /// <summary>
        /// Modify a policy configuration.
        /// </summary>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool ModifyPolicyConfiguration(POLICY_CFG_DATA pCfgData);
        /// <summary>
        /// Remove a policy config.
        /// </summary>
        /// <param name="cfgid"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeletePolicyConfiguration(int cfgid);
        /// <summary>
        /// Get policy configuration info.
        /// </summary>
        /// <param name="cfgid"></param>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetPolicyConfiguration(int cfgid, out POLICY_CFG_DATA pCfgData);
        /// <summary>
        /// The polciy with the name.
        /// </summary>
        /// <param name="sPolicyName"></param>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetPolicyCfgByName(string sPolicyName, out POLICY_CFG_DATA pCfgData);
        /// <summary>
        /// The policy by the guid.
        /// </summary>
        /// <param name="szGuid"></param>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetPolicyCfgByGuid(string szGuid, out POLICY_CFG_DATA pCfgData);

        /// <summary>
        /// Find the first policy, in iteritive mode
        /// </summary>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstPolicyConfiguration(out POLICY_CFG_DATA pCfgData);
        /// <summary>
        /// Find the next policy in iteritive mode.
        /// </summary>
        /// <param name="pCfgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextPolicyConfiguration(out POLICY_CFG_DATA pCfgData);


        // PolicyCfgToTgtToUser Members
        /// <summary>
        /// Add target user to policy target.
        /// </summary>
        /// <param name="poltgid"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        [MTAThread]
        bool AddTargetUser(int poltgid, int userid);

        /// <summary>
        /// Get users from policy target iteritively.
        /// </summary>
        /// <param name="poltgid"></param>
        /// <param name="apmUserData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstTgUser(int poltgid, out USER_APM_DATA apmUserData);
        /// <summary>
        /// Get users from policy target iteritively.
        /// </summary>
        /// <param name="apmUserData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextTgUser(out USER_APM_DATA apmUserData);

        /// <summary>
        /// Like the other FindFirst/FindNext pairs, FindNext continues whichever search the last
        /// FindFirst of the same family started on this object.
        /// </summary>
        [MTAThread]
        bool FindFirstTgUserWithStatus(int policyid, int poltgid, out USER_APM_DATA_WITH_STATUS apmUserData);
        [MTAThread]
        bool FindNextTgUserWithStatus(out USER_APM_DATA_WITH_STATUS apmUserData);
        [MTAThread]
        bool FindFirstDistTgUser(int poltgid, out USER_APM_DATA pApmUserData);
        [MTAThread]
        bool FindNextDistTgUser(out USER_APM_DATA apmUserData);
        /// <summary>
        /// Remove a user from a policy target.
        /// </summary>
        /// <param name="poltgid"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeleteTgUser(int poltgid, int userid);

        /// <summary>
        /// Whether a user is on a policy target.
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="poltgid"></param>
        /// <returns></returns>
        [MTAThread]
        bool IsUserOnTarget(int userid, int poltgid);

        /// <summary>
        /// Copy user under a policy target to a different target.
        /// </summary>
        /// <param name="oritgid"></param>
        /// <param name="newtgid"></param>
        /// <returns></returns>
        [MTAThread]
        bool CloneTgUsers(int oritgid, int newtgid);

        // misc functions
        /// <summary>
        /// Get the user.
        /// </summary>
        /// <param name="tszDFQUsername"></param>
        /// <param name="apmUserData"></param>
        /// <param name="errRet"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetUser(string tszDFQUsername, out USER_APM_DATA apmUserData, out int errRet);
        /// <summary>
        /// Get user by id.
        /// </summary>
        /// <param name="uId"></param>
        /// <param name="apmUserData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetUserByID(int uId, out USER_APM_DATA apmUserData);
        /// <summary>
        /// Add a new user.
        /// </summary>
        /// <param name="fqdn"></param>
        /// <returns></returns>
        [MTAThread]
        int AddUser(string fqdn);
        /// <summary>
        /// Returns the new machine's int id, matching how AddUser returns an id.
        /// </summary>
        [MTAThread]
        int AddMachine(string fqMachineName);
        /// <summary>
        /// Find users in iteritive mode.
        /// </summary>
        /// <param name="apmUserData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstUser(out USER_APM_DATA apmUserData);
        /// <summary>
        /// Find users in iteritive mode.
        /// </summary>
        /// <param name="apmUserData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextUser(out USER_APM_DATA apmUserData);
        /// <summary>
        /// Remove the local user from toolbox db.
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeleteUser(int userid);

        // PolicyTarget Members
        /// <summary>
        /// Add target to policy config.
        /// </summary>
        /// <param name="polTargetData"></param>
        /// <returns></returns>
        [MTAThread]
        int AddTarget(POLICY_TARGET_DATA polTargetData);
        /// <summary>
        /// Get the target.
        /// </summary>
        /// <param name="poltargetid"></param>
        /// <param name="polTargetData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetTarget(int poltargetid, out POLICY_TARGET_DATA polTargetData);
        /// <summary>
        /// Modify the target.
        /// </summary>
        /// <param name="polTargetData"></param>
        /// <returns></returns>
        [MTAThread]
        bool UpdateTarget(POLICY_TARGET_DATA polTargetData);
        /// <summary>
        /// Remove a target from the policy config.
        /// </summary>
        /// <param name="targetid"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeletePolTarget(int targetid);
        /// <summary>
        /// Remove all targets from a policy.
        /// </summary>
        /// <param name="polcfgid"></param>
        /// <returns></returns>
        [MTAThread]
        bool PurgePolTargets(int polcfgid);

        /// <summary>
        /// Find the first target by policy config in interative mode.
        /// </summary>
        /// <param name="polcfgid"></param>
        /// <param name="polTargetData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstPolTarget(int polcfgid, out POLICY_TARGET_DATA polTargetData);
        /// <summary>
        /// Find the next target by policy config in interative mode.
        /// </summary>
        /// <param name="polTargetData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextPolTarget(out POLICY_TARGET_DATA polTargetData);

        // misc functions
        /// <summary>
        /// Whether the query is on a policy.
        /// </summary>
        /// <param name="polcfgid"></param>
        /// <param name="queryid"></param>
        /// <returns></returns>
        [MTAThread]
        bool IsTgQueryOnPolicy(int polcfgid, int queryid);
        /// <summary>
        /// Whether the target name is on a policy.
        /// </summary>
        /// <param name="polcfgid"></param>
        /// <param name="szTargetName"></param>
        /// <returns></returns>
        [MTAThread]
        bool IsTgNameOnPolicy(int polcfgid, string szTargetName);

        // LDAPServer Members
        /// <summary>
        /// Get the LDAP server.
        /// </summary>
        /// <param name="ldapserverid"></param>
        /// <param name="serverData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetLdapServer(int ldapserverid, out LDAP_SERVER_DATA serverData);
        /// <summary>
        /// Remove an LDAP server.
        /// </summary>
        /// <param name="ldapServerId"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeleteLdapServer(int ldapServerId);
        /// <summary>
        /// Find all LDAP servers in iteritive mode.
        /// </summary>
        /// <param name="serverData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextLdapServer(out LDAP_SERVER_DATA serverData);
        /// <summary>
        /// Find LDAP server config in iteritive mode
        /// </summary>
        /// <param name="serverData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstLdapServer(out LDAP_SERVER_DATA serverData);
        /// <summary>
        /// Add an LDAP server.
        /// </summary>
        /// <param name="serverData"></param>
        /// <returns></returns>
        [MTAThread]
        int AddLdapServer(LDAP_SERVER_DATA serverData);

        // Query Members
        /// <summary>
        /// Add a query.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        int AddQuery(QUERY_APM_DATA queryData);
        /// <summary>
        /// Modify a query.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool ModifyQuery(QUERY_APM_DATA queryData);
        /// <summary>
        /// Find the query in interative mode.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstQuery(out QUERY_APM_DATA queryData);
        /// <summary>
        /// Find query by server url
        /// </summary>
        /// <param name="serverUrl"></param>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstQueryByServerUrl(string serverUrl, out QUERY_APM_DATA queryData);
        /// <summary>
        /// Find the next query in interative mode.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextQuery(out QUERY_APM_DATA queryData);
        /// <summary>
        /// Remove a query.
        /// </summary>
        /// <param name="queryid"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeleteQuery(int queryid);
        /// <summary>
        /// Get the query.
        /// </summary>
        /// <param name="queryid"></param>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetQuery(int queryid, out QUERY_APM_DATA queryData);
        /// <summary>
        /// Get query by the query name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetQueryByName(string name, out QUERY_APM_DATA queryData);
        /// <summary>
        /// Convert DB queries to APM query.
        /// </summary>
        /// <param name="queryIdn"></param>
        /// <returns></returns>
        [MTAThread]
        int ConvertDbQueryToApmQuery(int queryIdn);
        /// <summary>
        /// Get the console user from its id
        /// </summary>
        /// <param name="consoleUserIdn"></param>
        /// <returns></returns>
        [MTAThread]
        string GetConsoleUserNameFromID(int consoleUserIdn);
        /// <summary>
        /// Convert a device group to an APM query.
        /// </summary>
        /// <param name="deviceGroupIdn"></param>
        /// <returns></returns>
        [MTAThread]
        int ConvertDeviceGroupToApmQuery(int deviceGroupIdn);

        // Get pol cfg for user/computer(with user info)/computer through any query traversal
        // traversal order is: user targets, machine targets, ldap targets, db targets
        /// <summary>
        /// Find the first policy for a user through targets
        /// </summary>
        /// <param name="user_dbid"></param>
        /// <param name="polClientData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstPolicyForUser(int user_dbid, out CLIENT_POL_DATA polClientData);

        /// <summary>
        /// Find the first policy for a user/computer using targets through queries matching a computer as well.
        /// This will take longer to return than the just user version.
        /// </summary>
        /// <param name="user_dbid">User ID</param>
        /// <param name="computer_dbid">Computer ID</param>
        /// <param name="polClientData">Policy data to be returned</param>
        /// <param name="errRet">Error value returned as an out parameter.</param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstPolicyForUserWithComputerIdn(int user_dbid, int computer_dbid, out CLIENT_POL_DATA polClientData, out int errRet);
        /// <summary>
        /// Find the next available policy from targets for a user.
        /// </summary>
        /// <param name="polClientData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextPolicyForUser(out CLIENT_POL_DATA polClientData);
        /// <summary>
        /// Find the first policy for a user through the provided LDAP query.
        /// </summary>
        /// <param name="query_dbid"></param>
        /// <param name="pPolClientData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstPolicyForLDAPQuery(int query_dbid, out CLIENT_POL_DATA pPolClientData);
        /// <summary>
        /// Find the first policy for a user through the provided DB query.
        /// </summary>
        /// <param name="query_dbid"></param>
        /// <param name="pPolClientData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstPolicyForDBQuery(int query_dbid, out CLIENT_POL_DATA pPolClientData);
        /// <summary>
        /// Find the next policy for a user through a query.
        /// </summary>
        /// <param name="pPolClientData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextPolicyForQuery(out CLIENT_POL_DATA pPolClientData);

        // MachineCfgToTgtToUser Members
        /// <summary>
        /// Remove a machine from a policy target.
        /// </summary>
        /// <param name="poltgid"></param>
        /// <param name="object_root_idn"></param>
        /// <returns></returns>
        [MTAThread]
        bool DeleteTgMachine(int poltgid, int object_root_idn);

        /// <summary>
        /// Find the first machine under a machine target iteritively.
        /// </summary>
        /// <param name="poltgid"></param>
        /// <param name="pApmMachData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstTgMachine(int poltgid, out MACH_APM_DATA pApmMachData);
        /// <summary>
        /// Find machines under a machine target iteritively
        /// </summary>
        /// <param name="pTgData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextTgMachine(out MACH_APM_DATA pTgData);

        /// <summary>
        /// Find the first machine under a machine target iteritively.
        /// </summary>
        /// <param name="policyid"></param>
        /// <param name="poltgid"></param>
        /// <param name="apmMachData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstTgMachineWithStatus(int policyid, int poltgid, out MACH_APM_DATA_WITH_STATUS apmMachData);
        /// <summary>
        /// Find machines under a machine target iteritively
        /// </summary>
        /// <param name="apmMachData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextTgMachineWithStatus(out MACH_APM_DATA_WITH_STATUS apmMachData);

        /// <summary>
        /// Whether machine is in user's scope
        /// </summary>
        /// <param name="deviceid"></param>
        /// <param name="consoleuserid"></param>
        /// <returns></returns>
        [MTAThread]
        bool IsMachineInUsersScope(int deviceid, int consoleuserid);

        /// <summary>
        /// Get machine info.
        /// </summary>
        /// <param name="root_idn"></param>
        /// <param name="macData"></param>
        /// <returns></returns>
        [MTAThread]
        bool GetMachineInfo(int root_idn, out MACH_APM_DATA macData);
        /// <summary>
        /// Whether a machine is on a target.
        /// </summary>
        /// <param name="machid"></param>
        /// <param name="tgid"></param>
        /// <returns></returns>
        [MTAThread]
        bool IsMachineOnTarget(int machid, int tgid);
        /// <summary>
        /// Add machine target by computer id.
        /// </summary>
        /// <param name="poltgid"></param>
        /// <param name="objRootId"></param>
        /// <returns></returns>
        [MTAThread]
        bool AddTargetMachByObjId(int poltgid, int objRootId);
        /// <summary>
        /// Copy machine under a policy target to a different target.
        /// </summary>
        /// <param name="oritgid"></param>
        /// <param name="newtgid"></param>
        /// <returns></returns>
        [MTAThread]
        bool CloneTgDevices(int oritgid, int newtgid);

        // APM Status Functions
        /// <summary>
        /// Find the first status iteritively of policy config.
        /// </summary>
        /// <param name="polcfgid"></param>
        /// <param name="polStatus"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstStatusFromCfg(int polcfgid, out POLICY_STATUS polStatus);

        /// <summary>
        /// Find the first statuse iteritively of a policy config (with computer and user info)
        /// </summary>
        /// <param name="polcfgid"></param>
        /// <param name="consoleUserID"></param>
        /// <param name="polStatus"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstStatusFromCfgInScope(int polcfgid, int consoleUserID, out POLICY_STATUS polStatus);

        /// <summary>
        /// FindFirstStatusFromMach and FindFirstStatusFromUser each start a search that only the
        /// matching FindNext call continues.
        /// </summary>
        [MTAThread]
        bool FindFirstStatusFromMach(int object_root_idn, out POLICY_STATUS polStatus);
        [MTAThread]
        bool FindFirstStatusFromUser(int user_dbid, out POLICY_STATUS polStatus);
        [MTAThread]
        bool FindNextStatusFromCfg(out POLICY_STATUS polStatus);
        [MTAThread]
        bool FindNextStatusFromUser(out POLICY_STATUS polStatus);
        [MTAThread]
        bool FindNextStatusFromMach(out POLICY_STATUS polStatus);
        /// <summary>
        /// Looks up one status by machine, policy config and user together.
        /// </summary>
        [MTAThread]
        bool FindPolicyStatus(int machId, int polCfgId, int userId, out POLICY_STATUS polStatus);
        /// <summary>
        /// Returns an int, presumably the new status id, as the other Add methods do.
        /// </summary>
        [MTAThread]
        int AddPolicyStatus(POLICY_STATUS polStatus);
        [MTAThread]
        bool UpdatePolicyStatus(POLICY_STATUS polStatus);

        /// <summary>
        /// Clears every user, or every machine, from one target at once.
        /// </summary>
        [MTAThread]
        bool DeletePolTgUsers(int poltgid);
        [MTAThread]
        bool DeletePolTgMachines(int poltgid);

        // Used on Client
        /// <summary>
        /// Find the first targeted query for a policy.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindFirstTargetedQuery(out QUERY_TGT_APM_DATA queryData);
        /// <summary>
        /// Find targeted query for a policy.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [MTAThread]
        bool FindNextTargetedQuery(out QUERY_TGT_APM_DATA queryData);

        // done on core
        [MTAThread]
        bool FindFirstPolicyForMachine(int obj_root_idn, out CLIENT_POL_DATA polClientData, out int errRet);
        [MTAThread]
        bool FindNextPolicyForMachine(out CLIENT_POL_DATA polClientData);

        /// <summary>
        /// Returns the ids through an out array. The int return value's meaning is not defined
        /// here.
        /// </summary>
        [MTAThread]
        int GetMachines(int dbQueryId, out int[] computerIds);

        [MTAThread]
        int GetDeviceGroupMachines(int groupId, out int[] computerIds);

        // used on client to get list of distribution tasks successfully run on the LDAP query, since the original
        // run and query was on the core this matches the ids of distribution tasks available on core
        [MTAThread]
        bool GetLDAPAssociatedDistributionTaskIds(int ignore, int ldapQueryId, out int[] taskIds);

        [MTAThread]
        string GetTaskNameFromId(int taskId);

        [MTAThread]
        string[] FindPoliciesForLdapQueryTurbo(int ldapQueryId);

        [MTAThread]
        void UpdateLdapObject(USER_APM_DATA ldapObject);

        [MTAThread]
        bool IsExtendedQuery(int queryId);
    }

    /// <summary>
    /// SCOPE = 401 leaves a gap after the low values, so new query kinds can go below it.
    /// </summary>
    public enum APM_QUERY_TYPE
    {
        NONE = 0,
        DATABASE = 1,
        LDAP = 2,
        DEVICE_GROUP = 3,
        SCOPE = 401,
    }

    /// <summary>
    /// All codes share the 0x02000000 base, so the low bits identify the error. For example,
    /// 0x02000005 is INVALID_FIND_HANDLE.
    /// </summary>
    internal enum APMDBAPI_ERROR
    {
        USER_ERROR = unchecked((int)0x02000000),
        APMAPI_EXCEPTION = unchecked((int)0x02000001),
        TASKAPI_MACHINE_ALREADY_IN_TASK = unchecked((int)0x02000002),
        NONE_FOUND = unchecked((int)0x02000003),
        INVALID_REGISTRY = unchecked((int)0x02000004),
        INVALID_FIND_HANDLE = unchecked((int)0x02000005),
        DB_NOT_INITIALIZED = unchecked((int)0x02000006),
        TASKAPI_INVALIDOCAID = unchecked((int)0x02000007),
        NO_CONNECTION_AVAILABLE = unchecked((int)0x02000008)
    }

    /// <summary>
    /// Sequential from 1, so 0 means no attribute.
    /// </summary>
    [ComVisible(true)]
    public enum ATTRVAL
    {
        SUBNETMASK = 1,
        MONITORSETTINGS = 2,
        MONITORSETTINGS2 = 3,
        DEVICENAME = 4,
        POLLTIME = 5,
        AMSSETTINGS = 6,
        TIMEOUT = 7,
        RETRIES = 8,
        STATE = 9,
        TCPIPSUBNETMASK = 10,
        MAC_ADDRESS = 11,
        TCPIP_ADDRESS = 12,
    }

    [ComVisible(true)]
    public struct BoundAdapterAddress
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string ipAddress;

        [MarshalAs(UnmanagedType.BStr)]
        public string subnetMask;

        [MarshalAs(UnmanagedType.BStr)]
        public string macAddress;
    }


    /// <summary>
    /// The fixed GUID ties this struct to its COM type record. dwInfoMask marks which fields are
    /// valid.
    /// </summary>
    [ComVisible(true)]
    [Guid("4BE8B9A9-22FD-4579-8031-4C5F6FD9BC8B")]
    public struct DISCOVERY_DATA
    {
        // discovery data
        /// <summary>
        /// Database ID of this device, or 0 if not known
        /// </summary>
        public int objid;

        // dwInfoMask- valid structure members set here
        /// <summary>
        /// Bitmask identifying which items of information are valid in the structure
        /// </summary>
        public uint dwInfoMask;

        // information that might be known by the sender
        /// <summary>
        /// Device Id as known by the core for this machine
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string szDeviceID;
        /// <summary>
        /// Last known IP address for this device
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string szIP;
    }

    /// <summary>
    /// This structure is used in the Web Console on the Details|Event Log page
    /// to return events from the RXSD_EDWH_DATA database.  The corresponding
    /// MSXML and SOAP structures are defined and documented in the webservices WSDL
    /// </summary>
    // string members are LPCWSTR on client and need marshaling here
    [ComVisible(true), Guid("CF8EB321-61F5-40be-B564-4937A217E3D8")]
    public struct EVENT_HEAL
    {
        /// <summary>
        /// The tag provided by the client for matching requests and replies
        /// </summary>
        public int tag;

        /// <summary>
        /// The length of this structure in bytes, to catch struct packing errors
        /// </summary>
        public short length;

        /// <summary>
        /// Whether the action succeeded and s currently awaiting completion tasks
        /// </summary>
        public short eventCode;

        /// <summary>
        /// System error, if any, that prevented the action from succeeding which can be fixed
        /// </summary>
        public int systemError;

        /// <summary>
        /// Machine event timestamp (seconds since January 1 1970 GMT)
        /// </summary>
        public int eventTime;

        /// <summary>
        /// Auto install failure code (only valid in on the agent version)
        /// </summary>
        public int aiFailureCode;

        /// <summary>
        /// The deviceID of the target for this event
        /// </summary>
        public string szDeviceId;

        /// <summary>
        /// The command line that performed the operation
        /// </summary>
        public string szCommandLine;

        /// <summary>
        /// The name of the package or module for the commandLine
        /// </summary>
        public string szPackageName;

        /// <summary>
        /// If the package came from the Core or an HH or other server module, to whom should heartbeat or info requests be sent for the healing event
        /// </summary>
        public string szPackageSource;
    }
}

/*
 * Maps one scheduled task row in LD_TASK to an Exportable object: fields tagged EColumn are read
 * and written as database columns, and the Xml attributes decide what an XML export carries.
 * OnLoadFromDB fills the row data and taskConfig, then marks the referenced items as not loaded.
 * The query, script, packages, delivery method and the lists of targets and users are loaded on
 * the first getter call, through LoadReferencedItemsIfNecessary. OnSaveToDB settles the task
 * status, saves the child objects so their ids land in this row, and upgrades delivery-method
 * tasks that have no ClientPolicy yet. It then writes the row, the side tables and the policy
 * file. Static and instance helpers at the end update task and machine status columns directly
 * with SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Linq;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.ManagementSuite.Database;
using System.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Scheduled task entity. Columns written with a prefix such as s., p., ab. or cu2. come from
    /// the joins that SelectPrefix adds to the LD_TASK select.
    /// </summary>
    public class ETask : Exportable
    {
        /// <summary>
        /// Suffix added to a delivery method's Guid to form the Guid of the agent behavior that
        /// MapDeliveryMethodToAgentSettingsUpgrade creates. WasPreviouslyMapped checks this Guid so
        /// a later upgrade reuses the behavior instead of creating a second one.
        /// </summary>
        public const string MappedDeliveryMethodEndTag = "_DM";
        /// <summary>
        /// Suffix added to the delivery method's Guid for the reboot behavior that
        /// MapRebootSettingsToAgentSettingsUpgrade creates or reuses.
        /// </summary>
        public const string MappedRebootEndTag = "_DMRB";

        /// <summary>
        /// Id of the LD_TASK_CONFIG row. Any value of 0 or less means no configuration:
        /// LD_TASK_CONFIG_IDN reports it as null, and __cfgid_for_savingToDB omits it.
        /// </summary>
        [XmlIgnore]
        public int cfgid;
        /// <summary>
        /// The real status is kept out of XML here. It is exported through
        /// __taskStatusWhenExporting, which hides it unless a DB save or an enforced status calls
        /// for it.
        /// </summary>
        [EColumn("TASK_STATUS")]
        [XmlIgnore]
        public STATUS taskStatus;
        /// <summary>
        /// Set by BeforeExport from the auto-start option and cleared by AfterExport. Because it is
        /// a public field without XmlIgnore, it is serialized with the task, so on import
        /// EnforceTaskStatus sees the exporter's choice.
        /// </summary>
        public bool ShouldEnforceTaskStatus;
        /// <summary>
        /// Legacy boolean wake flag read from the "wakeMachines" element. AfterImport turns true
        /// into WAKEUP_SLEEP and false into NO_WAKEUP.
        /// </summary>
        [XmlElement("wakeMachines")]
        public Nullable<bool> oldWakeMachines;
        [EColumn("TASK_WAKE_MACHINES")]
        [XmlElement("wakeMachinesAsEnum")]
        public WakeupType wakeMachines;
        [EColumn("TASK_REBOOT_MACHINES")]
        public bool rebootMachines;
        /// <summary>
        /// Treated as time-zone aware only when the text is longer than 3 characters and contains
        /// "GMT"; see IsTimeZoneAwareTask.
        /// </summary>
        [EColumn("TIMEZONE_AWARE")]
        public string timeZoneAware;
        [EColumn("INITIAL_START")]
        public DateTime initialStart;
        [EColumn("NEXT_START")]
        public DateTime timeNextStart;
        [EColumn("LAST_MODIFIED")]
        public DateTime timeLastModified;
        [EColumn("LAST_START")]
        public DateTime timeLastStart;
        [EColumn("LAST_END")]
        public DateTime timeLastEnd;
        [EColumn("LAST_STATUS")]
        public int lastStatus;
        [EColumn("DAY_WEEK_FLAGS")]
        public uint weekFlags;
        [EColumn("DAY_MONTH_FLAGS")]
        public uint dayFlags;
        [EColumn("MAX_RETRIES")]
        public int maxRetries;
        [EColumn("TIMES_TRIED")]
        public int timesTried;
        [EColumn("ALWAYS_RUN")]
        public int alwaysRun;
        [EColumn("GroupTag")]
        public string groupTag;
        /// <summary>
        /// Script type taken from the joined SCRIPT row. It is a separate value from the TaskType
        /// property.
        /// </summary>
        [EColumn("s.ScriptType", true)]
        public int taskType;
        /// <summary>
        /// Package id. Values of 0 or less mean no package. GetPackageId treats exactly 0 as a cue
        /// to look a package up by the task name.
        /// </summary>
        [EColumn("PACKAGE_IDN")]
        [XmlIgnore]
        public int packageid;
        [EColumn("RepeatInterval")]
        public int repeatInterval;
        /// <summary>
        /// Script id from the join. LoadReferencedItemsFromDB may fill it in for INI script tasks
        /// by matching the script file name.
        /// </summary>
        [EColumn("s.Script_Idn", true)]
        [XmlIgnore]
        public int Script_Idn;
        [EColumn("p.Name as PackageName", true)]
        [XmlIgnore]
        public string PackageName;
        [EColumn("ab.Name as MethodName", true)]
        [XmlIgnore]
        public string MethodName;
        [EColumn("DELIVERYMETHOD_IDN")]
        [XmlIgnore]
        public int deliverymethodid;
        /// <summary>
        /// Compared with RescheduleType.All both when setting MultiTaskProtection on save and in
        /// ResetTaskMachineStage.
        /// </summary>
        [EColumn("RESCHEDULE_TYPE")]
        public int rescheduleType;
        [EColumn("RESCHEDULE_TYPE_GUI")]
        public int rescheduleTypeGui;
        /// <summary>
        /// Id of the user's custom group. 0 or less places the task in the owner's root tasks
        /// group. VerifyGroupOwnerMatchesMyOwner resets it to 0 when the group belongs to another
        /// owner.
        /// </summary>
        [EColumn("USER_CUSTOMGROUP_IDN")]
        [XmlIgnore]
        public int userGroupId;
        [EColumn("COMMON_CUSTOMGROUP_IDN")]
        [XmlIgnore]
        public int commonGroupId;
        /// <summary>
        /// Target query id. It is read together with queryType; the Has...Target properties need it
        /// to be positive.
        /// </summary>
        [EColumn("QUERY_IDN")]
        [XmlIgnore]
        public int queryIdn;
        [EColumn("QUERY_TYPE")]
        public QueryType queryType;
        /// <summary>
        /// Recomputed on every save: 1 only when the owner id is 1, otherwise 0.
        /// </summary>
        [EColumn("ISPUBLIC")]
        public int isPublic;
        [EColumn("REMOTE_OBJECT_HASH", true)]
        public string remoteObjHash;
        [EColumn("REMOTE_OBJECT_NAME", true)]
        public string remoteObjName;
        [EColumn("LAST_RESCHEDULE_TIMET")]
        public int timeLastRestartAll;
        /// <summary>
        /// Column named after the field itself. A null value, or one below 1, means the task has no
        /// scope user. ScopeUser turns the id into a user name on demand.
        /// </summary>
        [EColumn]
        [XmlIgnore]
        public Nullable<int> ScopeUser_Idn;
        /// <summary>
        /// UseDefaults is resolved through GetDefaultAutoStartOption when BeforeExport decides
        /// whether to enforce the task status.
        /// </summary>
        [EColumn("AutoStart")]
        public ETask.AutoStartOptions AutoStartOpts;

        /// <summary>
        /// Cache for ScopeUser. Null means the name has not been looked up yet; an empty string
        /// means there is no scope user.
        /// </summary>
        private string _scopeUser;
        private ClientPolicy _clientPolicy;
        /// <summary>
        /// Stored with Overrides, ClientPolicy and TaskType in the XML held by the Overrides
        /// column; see Overrides_dbVersion.
        /// </summary>
        public string UI;
        /// <summary>
        /// Name/value overrides, exported as "p" items. SetOverride, GetOverride and RemoveOverride
        /// match names without regard to case.
        /// </summary>
        [XmlArray("Overrides")]
        [XmlArrayItem("p", typeof(NameValuePair))]
        public List<NameValuePair> Overrides;
        /// <summary>
        /// Backing fields for the lazily loaded items. The public getters call
        /// LoadReferencedItemsIfNecessary before returning them.
        /// </summary>
        private EQuery _query;
        private List<EQuery> _ScheduledQueries;
        private List<APM_Policy_Query> _ScheduledLDAPQueries;
        private EScript _script;
        private Exportable _package;
        private Exportable _PrePackage;
        private Exportable _PostPackage;
        private Exportable _deliveryMethod;
        private List<DBApmCommandline> _ApmCommandLines;
        private List<APM_Policy_User> _ApmPolicyUsers;
        private List<string> _TaskUsers;
        /// <summary>
        /// Extra objects exported with the task: an agent configuration and the behaviors its
        /// policy refers to. It is filled in BeforeExport and cleared in AfterExport.
        /// </summary>
        private List<Exportable> _OtherExportables;
        /// <summary>
        /// Set by UpdateTaskConfigurationIfNecessary when a "Composite Task" configuration is
        /// replaced. DeleteUselessOldTaskConfig deletes that old configuration after the row points
        /// to the new one.
        /// </summary>
        private int _taskConfigIdnThatNeedsToBeDeleted;
        /// <summary>
        /// Per-instance caches of the package-type queries; null means the query has not run yet.
        /// </summary>
        private Nullable<bool> _containsDocumentPackage;
        private Nullable<bool> _containsLinkPackage;

        /// <summary>
        /// Delivery method behavior type from the AgentBehavior join. Unknown until loaded;
        /// GetTaskType may fill it in from the loaded delivery method.
        /// </summary>
        [EColumn("ab.BehaviorType as MethodType", true)]
        [XmlIgnore]
        public BehaviorTypeEnum MethodType = BehaviorTypeEnum.Unknown;
        private int _targetAllUsers = 1;
        /// <summary>
        /// Row data from LD_TASK_CONFIG and LD_SCHEDULE_EXE, read from the same joined row in
        /// OnLoadFromDB. FindOrCreate supplies its ID.
        /// </summary>
        public DBTaskConfig taskConfig = new DBTaskConfig();
        /// <summary>
        /// Starts true so that a task built in memory never triggers a database load. OnLoadFromDB
        /// sets it to false.
        /// </summary>
        private bool _loadedReferencedItems = true;

        /// <summary>
        /// Each thread keeps its own cache. The initializers run only on the thread that runs the
        /// static initializer. Other threads start at DateTime.MinValue and enum value 0, so their
        /// first GetDefaultAutoStartOption call always queries the store.
        /// </summary>
        [ThreadStatic]
        private static DateTime _lastGotAutoStartOptions = DateTime.MinValue;
        [ThreadStatic]
        private static ETask.AutoStartOptions _lastDefaultAutoStartOption = ETask.AutoStartOptions.AutoStartNever;
        /// <summary>
        /// Read once from the registry by LDMainPath. An empty string means it has not been read
        /// yet, or could not be read, so the next call tries again.
        /// </summary>
        public static string _ldmainPath = string.Empty;
        /// <summary>
        /// Cached LD_SCHEDULE_EXE ids for the two discovery executables, shared by all threads. A
        /// value below 0 means the lookup has not found a row yet, so it is tried again.
        /// </summary>
        private static int _uddSchduleID = -1;
        private static int _uddSchduleIDIpv6 = -1;

        /// <summary>
        /// New tasks must be saved at the core, start with no time-zone text, and repeat every 1
        /// interval.
        /// </summary>
        public ETask()
        {
            MustSaveAtCore = true;
            timeZoneAware = string.Empty;
            PolicyTaskWasUpgraded = false;
            repeatInterval = 1;
        }

        [XmlIgnore]
        public bool AutoStartCoreSyncOnly
        {
            // True only for exactly AutoStartCoreSyncOnly. UseDefaults is not resolved here, so a
            // task using the default reports false even when the default is core-sync-only.
            get { return AutoStartOpts == ETask.AutoStartOptions.AutoStartCoreSyncOnly; }
        }

        [XmlIgnore]
        public bool AutoStartCopyToCoreEnabled
        {
            get { return AutoStartOpts == ETask.AutoStartOptions.AutoStartAlways; }
        }

        [XmlIgnore]
        public string taskName
        {
            get { return Name; }
            set { Name = value; }
        }

        /// <summary>
        /// Writes cfgid to XML only during a DB save and only when it is positive, so other exports
        /// leave out this database's configuration id. On read, null becomes -1.
        /// </summary>
        [XmlElement("cfgid")]
        public Nullable<int> __cfgid_for_savingToDB
        {
            get
            {
                if (!ExportableSaveState.SavingToDB)
                {
                    return null;
                }
                if (cfgid > 0)
                {
                    return cfgid;
                }
                return null;
            }
            set
            {
                cfgid = value.HasValue ? value.Value : -1;
            }
        }

        /// <summary>
        /// Database view of cfgid. Any value of 0 or less reads as null, and writing null stores 0.
        /// </summary>
        [EColumn]
        [XmlIgnore]
        public Nullable<int> LD_TASK_CONFIG_IDN
        {
            get
            {
                if (cfgid <= 0)
                {
                    return null;
                }
                return cfgid;
            }
            set
            {
                if (!value.HasValue)
                {
                    cfgid = 0;
                    return;
                }
                cfgid = value.Value;
            }
        }

        /// <summary>
        /// Returns the default auto-start option, using a one-minute cache for each thread unless
        /// force is set. For example, a call 30 seconds after a read returns the cached value,
        /// while one 65 seconds after reads the store again. The timestamp is set before the read,
        /// so a failed read also caches AutoStartNever for a minute. A stored UseDefaults is turned
        /// into AutoStartNever, so this method never returns UseDefaults.
        /// </summary>
        public static ETask.AutoStartOptions GetDefaultAutoStartOption(bool force)
        {
            if (DateTime.Now - _lastGotAutoStartOptions < new TimeSpan(0, 1, 0) && !force)
            {
                return _lastDefaultAutoStartOption;
            }
            _lastGotAutoStartOptions = DateTime.Now;
            KeyValue.KeyValue keyValue = new KeyValue.KeyValue();
            try
            {
                int option = keyValue.GetIntValue2(DBCache.idb, "ETask", "DefaultAutoStartOption");
                _lastDefaultAutoStartOption = (ETask.AutoStartOptions)option;
            }
            catch
            {
                _lastDefaultAutoStartOption = ETask.AutoStartOptions.AutoStartNever;
            }
            if (_lastDefaultAutoStartOption == ETask.AutoStartOptions.AutoStartUseDefaults)
            {
                _lastDefaultAutoStartOption = ETask.AutoStartOptions.AutoStartNever;
            }
            return _lastDefaultAutoStartOption;
        }

        /// <summary>
        /// Updates the calling thread's cache first and then persists the value. Other threads keep
        /// their cached value for up to a minute.
        /// </summary>
        public static void SetDefaultAutoStartOption(ETask.AutoStartOptions option)
        {
            _lastDefaultAutoStartOption = option;
            _lastGotAutoStartOptions = DateTime.Now;
            KeyValue.KeyValue keyValue = new KeyValue.KeyValue();
            keyValue.SetIntValue2(DBCache.idb, "ETask", "DefaultAutoStartOption", (int)option);
        }

        /// <summary>
        /// Undoes the export-only state that BeforeExport set up.
        /// </summary>
        public override void AfterExport()
        {
            base.AfterExport();
            _OtherExportables = null;
            ShouldEnforceTaskStatus = false;
        }

        /// <summary>
        /// During a DB save, or when ShouldEnforceTaskStatus is set, the real status is exported.
        /// Any other export writes HOLD. Reading the XML back always stores the value it contains.
        /// </summary>
        [XmlElement("taskStatus")]
        public STATUS __taskStatusWhenExporting
        {
            get
            {
                if (ExportableSaveState.SavingToDB || ShouldEnforceTaskStatus)
                {
                    return taskStatus;
                }
                return STATUS.HOLD;
            }
            set
            {
                taskStatus = value;
            }
        }

        /// <summary>
        /// Like the other ..._SavingToDB_only properties, this writes 0 to XML unless a DB save is
        /// running, so ordinary exports carry no local database id. The setter always stores what
        /// it is given.
        /// </summary>
        [XmlElement("packageid")]
        public int __packageid_SavingToDB_only
        {
            get { return ExportableSaveState.SavingToDB ? packageid : 0; }
            set { packageid = value; }
        }

        /// <summary>
        /// Display name for the four delivery kinds. Any other TaskType gives an empty string.
        /// </summary>
        public string DeliveryMethodTypeAsString
        {
            get
            {
                switch (TaskType)
                {
                    case ETask.TaskTypeEnum.PushPull:
                        return DataStrings.DeliveryMethod_PushAndPull;
                    case ETask.TaskTypeEnum.Pull:
                        return DataStrings.DeliveryMethod_Pull;
                    case ETask.TaskTypeEnum.Push:
                        return DataStrings.DeliveryMethod_Push;
                    case ETask.TaskTypeEnum.CustJob:
                        return DataStrings.DeliveryMethod_CustomScript;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// True only for a pull delivery method.
        /// </summary>
        public bool IsDeliveryMethodPolicyType
        {
            get { return MethodType == BehaviorTypeEnum.DeliveryMethod_Pull; }
        }

        [XmlElement("deliverymethodid")]
        public int __deliverymethodid_SavingToDB_only
        {
            get { return ExportableSaveState.SavingToDB ? deliverymethodid : 0; }
            set { deliverymethodid = value; }
        }

        [XmlElement("userGroupId")]
        public int __userGroupId_SavingToDB_only
        {
            get { return ExportableSaveState.SavingToDB ? userGroupId : 0; }
            set { userGroupId = value; }
        }

        [XmlElement("commonGroupId")]
        public int __commonGroupId_SaveToDB_only
        {
            get { return ExportableSaveState.SavingToDB ? commonGroupId : 0; }
            set { commonGroupId = value; }
        }

        [XmlElement("queryIdn")]
        public int __queryIdn_SavingToDB_only
        {
            get { return ExportableSaveState.SavingToDB ? queryIdn : 0; }
            set { queryIdn = value; }
        }

        /// <summary>
        /// Another name for the owner id. It is read as OwnerIDAsInt and written to OwnerID.
        /// </summary>
        [XmlIgnore]
        public int consoleuserid
        {
            get { return OwnerIDAsInt; }
            set { OwnerID = value; }
        }

        /// <summary>
        /// Exported only during a DB save; other exports write null.
        /// </summary>
        [XmlElement("ScopeUser_Idn")]
        public Nullable<int> __scopeUser_Idn_SavingToDB_only
        {
            get
            {
                if (!ExportableSaveState.SavingToDB)
                {
                    return null;
                }
                return ScopeUser_Idn;
            }
            set
            {
                ScopeUser_Idn = value;
            }
        }

        /// <summary>
        /// Replaces a leading core name in the scope user with the %CORENAME% token, and does the
        /// reverse on import. For example, with core CORE1 the user "core1\admin" exports as
        /// "%CORENAME%\admin"; imported on core CORE2 it becomes "CORE2\admin". The prefix test
        /// ignores case. Reading this property may query ConsoleUser through ScopeUser.
        /// </summary>
        [XmlAttribute("ScopeUser")]
        public string __ScopeUserForExporting
        {
            get
            {
                string coreName = ((Database.Database)DBCache.db).CoreName;
                if (ScopeUser.ToLower().StartsWith(coreName.ToLower() + "\\"))
                {
                    return "%CORENAME%" + ScopeUser.Substring(coreName.Length);
                }
                return ScopeUser;
            }
            set
            {
                ScopeUser = value.Replace("%CORENAME%", ((Database.Database)DBCache.db).CoreName);
            }
        }

        /// <summary>
        /// Converts the legacy wake flag, then turns the imported scope user name into this
        /// database's ConsoleUser id. With a null ScopeUser_Idn the comparison below is false, so
        /// the name is kept in that case.
        /// </summary>
        public override void AfterImport()
        {
            if (oldWakeMachines.HasValue)
            {
                wakeMachines = oldWakeMachines.Value ? WakeupType.WAKEUP_SLEEP : WakeupType.NO_WAKEUP;
            }
            if (!string.IsNullOrEmpty(ScopeUser))
            {
                ScopeUser_Idn = ((Database.Database)DBCache.db).ExecuteScalarP("Select ConsoleUser_Idn from ConsoleUser WHERE UserName = ?", new object[] { ScopeUser });
            }
            if (ScopeUser_Idn < 1)
            {
                _scopeUser = "";
            }
            base.AfterImport();
        }

        /// <summary>
        /// On first read, when the cache is null and the id is positive, fetches the user name and
        /// trims it. The result is cached, and an empty string is cached when nothing is found, so
        /// the lookup runs at most once until the setter changes the value.
        /// </summary>
        [XmlIgnore]
        [EColumn("cu2.UserName as ScopeUser", true)]
        public string ScopeUser
        {
            get
            {
                if (_scopeUser == null)
                {
                    if (ScopeUser_Idn > 0)
                    {
                        DataRow row = ((Database.Database)DBCache.db).ExecuteRowP("Select UserName from ConsoleUser where ConsoleUser_Idn = ?", new object[] { ScopeUser_Idn });
                        if (row != null)
                        {
                            _scopeUser = row["UserName"].ToString().Trim();
                        }
                    }
                    if (string.IsNullOrEmpty(_scopeUser))
                    {
                        _scopeUser = "";
                    }
                }
                return _scopeUser;
            }
            set
            {
                _scopeUser = value;
            }
        }

        /// <summary>
        /// The base name is stored in TASK_NAME.
        /// </summary>
        [EColumn("TASK_NAME")]
        public override string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        [XmlIgnore]
        public int taskid
        {
            get { return ID; }
            set { ID = value; }
        }

        /// <summary>
        /// Every read stamps the current task ID and Name into PolicyInfo. Code that reads the
        /// policy after a save therefore sees the id the save assigned.
        /// </summary>
        public ClientPolicy ClientPolicy
        {
            get
            {
                if (_clientPolicy != null)
                {
                    _clientPolicy.PolicyInfo.TaskIdn = ID;
                    _clientPolicy.PolicyInfo.TaskName = Name;
                }
                return _clientPolicy;
            }
            set
            {
                _clientPolicy = value;
            }
        }

        /// <summary>
        /// Stored in its own column and also inside the Overrides XML; setting Overrides_dbVersion
        /// overwrites it.
        /// </summary>
        [EColumn("TaskType")]
        public ETask.TaskTypeEnum TaskType { get; set; }

        /// <summary>
        /// The Overrides column holds an XML OverridesContainer that bundles Overrides,
        /// ClientPolicy, UI and TaskType. The serializer comes from a shared cache, so both
        /// directions lock on it.
        /// </summary>
        [EColumn("Overrides")]
        [XmlIgnore]
        protected string Overrides_dbVersion
        {
            get
            {
                XmlSerializer serializer = Exportable.GetSerializer(typeof(OverridesContainer));
                using (StringWriter writer = new Exportable.UTF8StringWriter())
                {
                    OverridesContainer container = new OverridesContainer
                    {
                        Overrides = Overrides,
                        ClientPolicy = ClientPolicy,
                        UI = UI,
                        TaskType = TaskType
                    };
                    lock (serializer)
                    {
                        serializer.Serialize(writer, container);
                    }
                    return writer.GetStringBuilder().ToString();
                }
            }
            // A null column clears all four values and sets TaskType to Unknown. A deserialization
            // failure, including a result that is not an OverridesContainer, is logged and clears
            // only Overrides; ClientPolicy, UI and TaskType keep their earlier values.
            set
            {
                try
                {
                    if (value == null)
                    {
                        Overrides = null;
                        ClientPolicy = null;
                        UI = null;
                        TaskType = ETask.TaskTypeEnum.Unknown;
                        return;
                    }
                    XmlSerializer serializer = Exportable.GetSerializer(typeof(OverridesContainer));
                    using (StringReader reader = new StringReader(value))
                    {
                        lock (serializer)
                        {
                            OverridesContainer container = serializer.Deserialize(reader) as OverridesContainer;
                            Overrides = container.Overrides;
                            ClientPolicy = container.ClientPolicy;
                            UI = container.UI;
                            TaskType = container.TaskType;
                        }
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log("Failed to set overrides. {0}", new object[] { ex.Message });
                    Overrides = null;
                }
            }
        }

        [EColumn("TargetAllUsers")]
        public int TargetAllUsers
        {
            get { return _targetAllUsers; }
            set { _targetAllUsers = value; }
        }

        /// <summary>
        /// Reads TASK_STATUS from the database. It returns that status only for DONE or codes 5 and
        /// 6. Any other status, an ID of 0 or less, or a query exception yields ASYNC_EXECUTION.
        /// </summary>
        public STATUS FinalAsyncStatusForPushTask
        {
            get
            {
                if (ID <= 0)
                {
                    RollingLog.Log("GetTaskStatusForAsyncPushTask, invalide task ID", new object[0]);
                    return STATUS.ASYNC_EXECUTION;
                }
                try
                {
                    STATUS status = (STATUS)((Database.Database)DBCache.db).ExecuteScalarP("select TASK_STATUS from LD_TASK where LD_TASK_IDN=?", new object[] { ID });
                    if (status == STATUS.DONE || (int)status == 5 || (int)status == 6)
                    {
                        return status;
                    }
                    return STATUS.ASYNC_EXECUTION;
                }
                catch (Exception ex)
                {
                    RollingLog.Log("GetTaskStatusForAysyncPushTask: exception - {0}", new object[] { ex.Message });
                    return STATUS.ASYNC_EXECUTION;
                }
            }
        }

        /// <summary>
        /// For example, "GMT+05:00" counts as time-zone aware, while "GMT" alone is too short and
        /// null is rejected.
        /// </summary>
        public bool IsTimeZoneAwareTask
        {
            get
            {
                return timeZoneAware != null && timeZoneAware.Length > 3 && timeZoneAware.IndexOf("GMT") >= 0;
            }
        }

        /// <summary>
        /// Creates the list if needed, then updates the first entry whose name matches without
        /// regard to case, keeping that entry's spelling. For example, with "Foo"="1" present,
        /// SetOverride("foo", "2") changes it to "Foo"="2". Otherwise a new pair is added.
        /// </summary>
        public void SetOverride(string name, string val)
        {
            if (Overrides == null)
            {
                Overrides = new List<NameValuePair>();
            }
            foreach (NameValuePair pair in Overrides)
            {
                if (string.Compare(pair.Name, name, true) == 0)
                {
                    pair.Val = val;
                    return;
                }
            }
            Overrides.Add(new NameValuePair(name, val));
        }

        /// <summary>
        /// bool.ToString writes "True" or "False"; GetOverrideBool compares "false" without regard
        /// to case.
        /// </summary>
        public void SetOverride(string name, bool val)
        {
            SetOverride(name, val.ToString());
        }

        public void SetOverride(string name, int val)
        {
            SetOverride(name, val.ToString());
        }

        /// <summary>
        /// Removes every matching entry, not just the first. Stepping i back makes the loop check
        /// the element that moved into the freed slot.
        /// </summary>
        public void RemoveOverride(string name)
        {
            if (Overrides == null || Overrides.Count < 1)
            {
                return;
            }
            for (int i = 0; i < Overrides.Count; i++)
            {
                if (string.Compare(Overrides[i].Name, name, true) == 0)
                {
                    Overrides.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Returns the value of the first entry whose name matches without regard to case.
        /// </summary>
        public string GetOverride(string name, string defaultValue)
        {
            if (Overrides == null)
            {
                return defaultValue;
            }
            foreach (NameValuePair pair in Overrides)
            {
                if (string.Compare(pair.Name, name, true) == 0)
                {
                    return pair.Val;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing entry gives defaultValue. An empty value counts as true, so a bare name works
        /// as a flag. Only "false" in any case, or exactly "0", gives false; anything else, such as
        /// "no", gives true.
        /// </summary>
        public bool GetOverrideBool(string name, bool defaultValue = false)
        {
            string value = GetOverride(name, null);
            if (value == null)
            {
                return defaultValue;
            }
            if (value == "")
            {
                return true;
            }
            if (string.Compare(value, "false", true) == 0)
            {
                return false;
            }
            if (string.Compare(value, "0") == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing or unparsable value gives defaultValue.
        /// </summary>
        public int GetOverrideInt(string name, int defaultValue = 0)
        {
            string value = GetOverride(name, null);
            if (value == null)
            {
                return defaultValue;
            }
            int result;
            if (!int.TryParse(value, out result))
            {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Drops every override at once; the Overrides column then serializes a container with no
        /// list.
        /// </summary>
        public void RemoveOverride()
        {
            Overrides = null;
        }

        /// <summary>
        /// Each target kind needs a positive queryIdn and the matching queryType.
        /// </summary>
        public bool HasDbQueryTarget
        {
            get { return queryIdn > 0 && queryType == ETask.QueryType.DbQuery; }
        }

        public bool HasLdapQueryTarget
        {
            get { return queryIdn > 0 && queryType == ETask.QueryType.LdapQuery; }
        }

        public bool HasDeviceGroupTarget
        {
            get { return queryIdn > 0 && queryType == ETask.QueryType.DeviceGroup; }
        }

        /// <summary>
        /// While ExportableSaveState.SavingToDB is set, the lazy load is skipped, so during a save
        /// this and the similar getters return only what the backing field already holds.
        /// </summary>
        public EQuery query
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _query;
            }
            set
            {
                _query = value;
            }
        }

        public virtual List<EQuery> ScheduledQueries
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _ScheduledQueries;
            }
            set
            {
                _ScheduledQueries = value;
            }
        }

        public virtual List<APM_Policy_Query> ScheduledLDAPQueries
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _ScheduledLDAPQueries;
            }
            set
            {
                _ScheduledLDAPQueries = value;
            }
        }

        public EScript script
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _script;
            }
            set
            {
                _script = value;
            }
        }

        public Exportable package
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _package;
            }
            set
            {
                _package = value;
            }
        }

        /// <summary>
        /// Queries the task id passed in, not this object's ID.
        /// </summary>
        public DataTable GetAddedDevices(int taskId)
        {
            string sql = "\r\nselect COMPUTER_IDN, MAC_STATUS, STAGE\r\nfrom LD_TASK_MACHINE\r\nwhere LD_TASK_IDN = ?";
            return ((Database.Database)DBCache.db).ExecuteDataTableP(sql, new object[] { taskId });
        }

        public Exportable PrePackage
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _PrePackage;
            }
            set
            {
                _PrePackage = value;
            }
        }

        public Exportable PostPackage
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _PostPackage;
            }
            set
            {
                _PostPackage = value;
            }
        }

        public Exportable deliveryMethod
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _deliveryMethod;
            }
            set
            {
                _deliveryMethod = value;
            }
        }

        /// <summary>
        /// A missing delivery method yields a blank EAgentBehavior, so the upgrade helpers read its
        /// default values. A delivery method of any other type gives null through the as cast.
        /// </summary>
        [XmlIgnore]
        private EAgentBehavior DeliveryMethodAsAgentBehavior
        {
            get
            {
                if (deliveryMethod == null)
                {
                    return new EAgentBehavior();
                }
                return deliveryMethod as EAgentBehavior;
            }
        }

        public List<DBApmCommandline> ApmCommandLines
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _ApmCommandLines;
            }
            set
            {
                _ApmCommandLines = value;
            }
        }

        public List<APM_Policy_User> ApmPolicyUsers
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _ApmPolicyUsers;
            }
            set
            {
                _ApmPolicyUsers = value;
            }
        }

        public List<string> TaskUsers
        {
            get
            {
                LoadReferencedItemsIfNecessary();
                return _TaskUsers;
            }
            set
            {
                _TaskUsers = value;
            }
        }

        /// <summary>
        /// Tasks without a positive user group id are members of the root tasks group.
        /// </summary>
        public override GroupMemberType GroupMemberType
        {
            get
            {
                if (userGroupId <= 0)
                {
                    return GroupMemberType.RootTasksGroup;
                }
                return GroupMemberType.TaskUserGroup;
            }
        }

        /// <summary>
        /// Not lazily loaded. It is filled by LoadOtherExportables during BeforeExport and saved by
        /// SaveOtherExportables.
        /// </summary>
        public List<Exportable> OtherExportables
        {
            get { return _OtherExportables; }
            set { _OtherExportables = value; }
        }

        public override string TableName
        {
            get { return "LD_TASK"; }
        }

        /// <summary>
        /// Adds the LD_SCHEDULE_EXE (x) and LD_TASK_CONFIG (c) columns from the joins; OnLoadFromDB
        /// reads them into taskConfig.
        /// </summary>
        public override string EColumnNamesFormatted
        {
            get
            {
                return base.EColumnNamesFormatted + ", x.LD_SCHEDULE_EXE_IDN, x.EXE_NAME, x.EXE_UNC, x.EXE_CLSID, x.IGSCLIENT_ASSEMBLY, x.IGSCLIENT_CLASS, x.IGSSERVER_ASSEMBLY, x.IGSSERVER_CLASS, x.STHClientAssembly, x.STHClientClass, x.STHServerClassId, c.LD_TASK_CONFIG_IDN, c.LD_SCHEDULE_EXE_IDN, c.CFG_NAME, c.CFG_PARAMS";
            }
        }

        /// <summary>
        /// Builds the standard select from a blank prototype task, with the base enumerate filter
        /// as the WHERE clause.
        /// </summary>
        public static string SelectBase
        {
            get
            {
                ETask task = new ETask();
                return task.SelectPrefix + "WHERE " + task.EnumerateFilter;
            }
        }

        /// <summary>
        /// Joins the task to its scope user, its delivery method behavior and its package. It then
        /// joins its configuration, the script whose file name equals the configuration name, and
        /// the schedule executable of that configuration.
        /// </summary>
        public override string SelectPrefix
        {
            get
            {
                return base.SelectPrefix + "LEFT OUTER JOIN ConsoleUser cu2 WITH(NOLOCK) on e.ScopeUser_Idn = cu2.ConsoleUser_Idn left outer join AgentBehavior ab WITH(NOLOCK) ON ab.AgentBehavior_Idn = e.DeliveryMethod_Idn left outer join Package p WITH(NOLOCK) ON p.Package_Idn = e.Package_Idn left outer join LD_TASK_CONFIG c WITH(NOLOCK) on c.LD_TASK_CONFIG_IDN = e.LD_TASK_CONFIG_IDN left outer join SCRIPT S WITH(NOLOCK) ON c.CFG_NAME = S.FILENAME left outer join LD_SCHEDULE_EXE x WITH(NOLOCK) on x.LD_SCHEDULE_EXE_IDN = c.LD_SCHEDULE_EXE_IDN ";
            }
        }

        /// <summary>
        /// Checks the name against the current console user's tasks; the duplicate rule itself is
        /// in FindDuplicate.
        /// </summary>
        public static bool IsNameUnique(string name)
        {
            ETask task = new ETask();
            task.OwnerID = DBConsoleUser.CurrentUser.ID;
            task.Name = name;
            return task.FindDuplicate() == null;
        }

        /// <summary>
        /// Returns the name after MakeNameUnique has adjusted it for the current console user.
        /// </summary>
        public static string MakeNameUnique(string name)
        {
            ETask task = new ETask();
            task.OwnerID = DBConsoleUser.CurrentUser.ID;
            task.Name = name;
            task.MakeNameUnique();
            return task.Name;
        }

        /// <summary>
        /// Resolves the package class by assembly and type name through ExportableContainer instead
        /// of a compile-time reference.
        /// </summary>
        private Type GetPackageType()
        {
            return ExportableContainer.GetType("package.data", "CyviVia.SWD.Package.Data.EPackage");
        }

        /// <summary>
        /// Loads everything at most once after a DB load. It does nothing while SavingToDB is set,
        /// so the getters that a save calls cannot reload and replace child objects still held in
        /// memory.
        /// </summary>
        public void LoadReferencedItemsIfNecessary()
        {
            if (ExportableSaveState.SavingToDB)
            {
                return;
            }
            if (!_loadedReferencedItems)
            {
                LoadReferencedItemsFromDB(DBLoadSaveLevel.Everything);
            }
        }

        /// <summary>
        /// With force set, the package and delivery method are reloaded even when already present.
        /// OnDeleteFromDB passes false so an object already in memory is kept.
        /// </summary>
        private void LoadPackageAndDeliveryMethod(DBLoadSaveLevel whatToLoad, bool force)
        {
            if (packageid > 0 && (_package == null || force))
            {
                Type packageType = GetPackageType();
                _package = Exportable.LoadFromDB(packageType, whatToLoad, packageid);
            }
            if (deliverymethodid > 0 && (_deliveryMethod == null || force))
            {
                Type deliveryMethodType = ExportableContainer.GetType("CyviVia.ManagementSuite.SoftwareDistribution.Business", "CyviVia.ManagementSuite.SoftwareDistribution.Business.EDeliveryMethod");
                _deliveryMethod = Exportable.LoadFromDB(deliveryMethodType, whatToLoad, deliverymethodid);
            }
        }

        /// <summary>
        /// Sets the flag first, so getters called during loading do not start a second load.
        /// </summary>
        private void LoadReferencedItemsFromDB(DBLoadSaveLevel whatToLoad)
        {
            _loadedReferencedItems = true;
            if (queryIdn > 0 && queryType == ETask.QueryType.DbQuery)
            {
                _query = (EQuery)Exportable.LoadFromDB(typeof(EQuery), queryIdn);
            }
            if (Script_Idn > 0)
            {
                _script = (EScript)Exportable.LoadFromDB(typeof(EScript), Script_Idn);
            }
            else if (string.Compare("Execute INI Script", taskConfig.ScheduleExeName, true) == 0)
            {
                if (taskConfig.Cfg_Params_AsString == null)
                {
                    // Null parameters return here, before the package, delivery method, content,
                    // queries and users are loaded.
                    return;
                }
                string fileName = taskConfig.Cfg_Params_AsString;
                if (fileName.ToLower().EndsWith(".ini"))
                {
                    fileName = fileName.Substring(0, fileName.Length - 4);
                }
                List<Exportable> scripts = Exportable.LoadFromDBByColumn(typeof(EScript), "Filename", fileName);
                if (scripts.Count > 0)
                {
                    _script = (EScript)scripts[0];
                    Script_Idn = _script.ID;
                }
            }
            LoadPackageAndDeliveryMethod(whatToLoad, true);
            // Everything below is keyed on ID, so it loads only when LoadID() succeeds.
            if (LoadID())
            {
                LoadTaskContent(whatToLoad);
                LoadScheduledQueries(whatToLoad);
                LoadApmCommandlines(whatToLoad);
                LoadApmPolicyUsers();
                _TaskUsers = GetTaskUsers();
            }
        }

        /// <summary>
        /// Makes a full copy, moves it to newOwner when that is positive and different, and clears
        /// the Owner object so it is resolved again. A negative groupIdn is clamped, so -5 becomes
        /// 0, the root group. A default template copy stops being the default. The copy is saved on
        /// hold. Machine targets are then copied by SQL from this ID to the new one. A failure
        /// there is only logged, and the copy is still returned.
        /// </summary>
        public ETask Copy(int newOwner, int groupIdn, bool copyMachineTargets)
        {
            ETask copy = (ETask)MakeCompleteCopy();
            if (copy == null)
            {
                return null;
            }
            if (newOwner > 0 && copy.OwnerID != newOwner)
            {
                copy.Owner = null;
                copy.OwnerID = newOwner;
            }
            copy.userGroupId = Math.Max(0, groupIdn);
            if (copy.IsTemplate)
            {
                ETaskTemplate template = copy as ETaskTemplate;
                if (template.IsDefaultTemplate)
                {
                    template.SetTemplateAsDefault(false);
                }
            }
            copy.taskStatus = STATUS.HOLD;
            copy.SaveToDB(false, DBLoadSaveLevel.ExportableOnly);
            if (copyMachineTargets)
            {
                try
                {
                    ((Database.Database)DBCache.db).ExecuteNonQueryP("insert into ld_task_machine (LD_Task_Idn, Computer_Idn, MAC_STATUS, SOURCE_TYPE, SOURCE_IDN) SELECT ? as LD_Task_Idn, Computer_Idn, MAC_STATUS, SOURCE_TYPE, Source_Idn from ld_task_machine where ld_task_idn = ?", -1, new object[] { copy.ID, ID });
                }
                catch (Exception ex)
                {
                    RollingLog.Log("Failed to copy machine targets from task {0} ({1}) to task {2} ({3}).  {4}", new object[] { Name, ID, copy.Name, copy.ID, ex.ToString() });
                }
            }
            return copy;
        }

        /// <summary>
        /// Replaces this task's machines, scheduled queries and LDAP targets with those of
        /// fromTaskId, deleting before each insert. Only LDAP target rows with no computer are
        /// copied. Any exception is logged and returns false.
        /// </summary>
        public bool CopyAllTargets(int fromTaskId)
        {
            try
            {
                string sql = "insert into ld_task_machine (LD_Task_Idn, Computer_Idn, MAC_STATUS, SOURCE_TYPE, SOURCE_IDN) SELECT ? as LD_Task_Idn, Computer_Idn, MAC_STATUS, SOURCE_TYPE, Source_Idn from ld_task_machine where ld_task_idn = ?";
                ((Database.Database)DBCache.db).ExecuteNonQueryP("delete LD_TASK_MACHINE where LD_Task_Idn=?", new object[] { ID });
                ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { ID, fromTaskId });
                ((Database.Database)DBCache.db).ExecuteNonQueryP("delete ScheduledQueries where LD_Task_Idn=?", new object[] { ID });
                sql = "insert into ScheduledQueries (LD_TASK_IDN, Query_Type, Query_Idn) select ? as LD_TASK_IDN, Query_Type, Query_Idn from ScheduledQueries where LD_TASK_IDN=?";
                ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { ID, fromTaskId });
                ((Database.Database)DBCache.db).ExecuteNonQueryP("delete LD_LDAP_TARGETS where LD_TASK_IDN=?", new object[] { ID });
                sql = "insert into LD_LDAP_TARGETS (APM_POLICY_USERS_IDN, LD_TASK_IDN, LDAP_SOURCE_TYPE, LDAP_SOURCE_IDN) select APM_POLICY_USERS_IDN, ? as LD_TASK_IDN, LDAP_SOURCE_TYPE, LDAP_SOURCE_IDN from LD_LDAP_TARGETS where LD_TASK_IDN=? and COMPUTER_IDN is null";
                ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { ID, fromTaskId });
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("CopyAllTargets: exception - {0}", new object[] { ex.Message });
                return false;
            }
        }

        /// <summary>
        /// For "Agent Configuration" tasks, the first tab-separated parameter names the client
        /// configuration, either as a numeric id or as a key passed straight to LoadFromDB. A
        /// numeric id is replaced by the configuration's Guid and the parameters are re-encoded as
        /// UTF-8. For example, "12\tA\t" becomes "&lt;guid&gt;\tA", because TrimEnd removes every
        /// trailing tab. Referenced behaviors are then added as well.
        /// </summary>
        private void LoadOtherExportables()
        {
            _OtherExportables = new List<Exportable>();
            if (taskConfig.ScheduleExeName == "Agent Configuration")
            {
                if (taskConfig.Cfg_Params_AsString == null)
                {
                    return;
                }
                string[] parts = taskConfig.Cfg_Params_AsString.Split(new char[] { '\t' });
                int configId = 0;
                Exportable config = null;
                Type configType = ExportableContainer.GetType("PanelManager", "ClientConfig.EClientConfig");
                if (int.TryParse(parts[0], out configId))
                {
                    config = Exportable.LoadFromDB(configType, configId);
                    if (config != null)
                    {
                        string parameters = "";
                        parts[0] = config.Guid;
                        foreach (string part in parts)
                        {
                            parameters += part;
                            parameters += "\t";
                        }
                        parameters = parameters.TrimEnd(new char[] { '\t' });
                        taskConfig.Cfg_Params = Encoding.UTF8.GetBytes(parameters);
                    }
                }
                else
                {
                    config = Exportable.LoadFromDB(configType, parts[0]);
                }
                if (config != null)
                {
                    _OtherExportables.Add(config);
                }
            }
            LoadReferencedBehaviors();
        }

        /// <summary>
        /// Returns the trimmed user names linked to this task in LD_Task_User.
        /// </summary>
        private List<string> GetTaskUsers()
        {
            string sql = "Select cu.UserName from ConsoleUser cu, LD_Task_User tu WHERE tu.ConsoleUser_Idn = cu.ConsoleUser_Idn and tu.LD_Task_Idn = ?";
            DataTable table = ((Database.Database)DBCache.db).ExecuteDataTableP(sql, new object[] { ID });
            List<string> users = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                users.Add(row["UserName"].ToString().Trim());
            }
            return users;
        }

        /// <summary>
        /// Syncs LD_Task_User with _TaskUsers. Every user now linked starts out marked for removal.
        /// Each wanted user is resolved to an id, inserted if not already linked, and unmarked.
        /// Whatever is still marked is deleted by name. A null _TaskUsers therefore removes every
        /// link.
        /// </summary>
        private void SaveTaskUsers()
        {
            List<string> existingUsers = GetTaskUsers();
            Dictionary<string, bool> usersToRemove = new Dictionary<string, bool>();
            foreach (string user in existingUsers)
            {
                usersToRemove[user] = true;
            }
            if (_TaskUsers != null)
            {
                foreach (string user in _TaskUsers)
                {
                    int userIdn = ((Database.Database)DBCache.db).ExecuteScalarP("Select ConsoleUser_Idn from ConsoleUser where UserName = ?", new object[] { user });
                    if (userIdn > 0 && ((Database.Database)DBCache.db).ExecuteScalarP("Select count(*) from ld_task_user where LD_TASK_Idn = ? AND ConsoleUser_Idn = ?", -1, new object[] { ID, userIdn }) <= 0)
                    {
                        ((Database.Database)DBCache.db).ExecuteInsert("LD_Task_User", new string[] { "LD_Task_Idn", "ConsoleUser_Idn" }, new object[] { ID, userIdn });
                    }
                    usersToRemove.Remove(user);
                }
            }
            foreach (string user in usersToRemove.Keys)
            {
                ((Database.Database)DBCache.db).ExecuteNonQueryP("Delete LD_Task_User where LD_Task_Idn = ? AND ConsoleUser_Idn in (select consoleUser_Idn from ConsoleUser where UserName = ?)", -1, new object[] { ID, user });
            }
        }

        /// <summary>
        /// Loads both the database-query and the LDAP-query targets for this task ID.
        /// </summary>
        protected virtual void LoadScheduledQueries(DBLoadSaveLevel whatToLoad)
        {
            _ScheduledQueries = DBScheduledQueries.LoadEQueries(ID);
            _ScheduledLDAPQueries = DBScheduledQueries.LoadApmQueries(ID);
        }

        protected virtual void SaveScheduledQueries(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            DBScheduledQueries.SaveEQueries(failIfCoresDontMatch, whatToSave, ID, _ScheduledQueries);
            DBScheduledQueries.SaveLDAPQueries(ID, _ScheduledLDAPQueries);
        }

        private void LoadApmPolicyUsers()
        {
            _ApmPolicyUsers = APM_Policy_User.Get(ID);
        }

        private void SaveApmPolicyUsers()
        {
            APM_Policy_User.Save(ID, _ApmPolicyUsers);
        }

        private void LoadApmCommandlines(DBLoadSaveLevel whatToLoad)
        {
            _ApmCommandLines = DBApmCommandline.Get(ID);
        }

        private void SaveApmCommandlines(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            DBApmCommandline.Save(ID, _ApmCommandLines);
        }

        /// <summary>
        /// Pre- and post-task packages come from TaskContent rows typed "PreTaskPackage" and
        /// "PostTaskPackage"; only the first match of each is used. When nothing matches, the field
        /// keeps its earlier value.
        /// </summary>
        private void LoadTaskContent(DBLoadSaveLevel whatToLoad)
        {
            Type packageType = GetPackageType();
            Exportable prototype = Exportable.New(packageType);
            string sql = prototype.SelectPrefix + " WHERE e.Package_Idn in (Select ContentIdn from TaskContent where LD_Task_Idn = ? AND ContentType = ?)" + prototype.And_EnumerateFilter;
            List<Exportable> packages = Exportable.LoadFromDBWithSQL(packageType, whatToLoad, sql, new object[] { ID, "PreTaskPackage" });
            if (packages.Count >= 1)
            {
                _PrePackage = packages[0];
            }
            packages = Exportable.LoadFromDBWithSQL(packageType, whatToLoad, sql, new object[] { ID, "PostTaskPackage" });
            if (packages.Count >= 1)
            {
                _PostPackage = packages[0];
            }
        }

        /// <summary>
        /// Tasks with user group 0. An ownerid of 0 or less returns them for every owner.
        /// </summary>
        public static List<ETask> GetUngroupedTasks(int ownerid)
        {
            return GetUngroupedTasks(ownerid, DBLoadSaveLevel.Everything);
        }

        public static List<ETask> GetUngroupedTasks(int ownerid, DBLoadSaveLevel whatToLoad)
        {
            ETask prototype = new ETask();
            object[] parameters = null;
            string where = "WHERE e.User_Customgroup_Idn = ?";
            if (ownerid > 0)
            {
                where += " AND e.ConsoleUser_Idn = ?";
                parameters = new object[] { 0, ownerid };
            }
            else
            {
                parameters = new object[] { 0 };
            }
            string sql = prototype.SelectPrefix + where + prototype.And_EnumerateFilter;
            List<Exportable> loaded = Exportable.LoadFromDBWithSQL(typeof(ETask), whatToLoad, sql, parameters);
            List<ETask> tasks = new List<ETask>();
            foreach (ETask task in loaded)
            {
                tasks.Add(task);
            }
            return tasks;
        }

        /// <summary>
        /// Subclasses return true to be handled as templates. Copy then casts to ETaskTemplate, and
        /// OnSaveToDB skips the policy file and side tables.
        /// </summary>
        [XmlIgnore]
        public virtual bool IsTemplate
        {
            get { return false; }
        }

        /// <summary>
        /// Builds taskConfig from the same joined row and clears the loaded flag, so the first
        /// getter call loads the referenced items.
        /// </summary>
        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            taskConfig = (DBTaskConfig)DB.GetFromRow(typeof(DBTaskConfig), rh.Row, whatToLoad);
            _loadedReferencedItems = false;
        }

        /// <summary>
        /// A task without a user group reports only its owner's root tasks group.
        /// </summary>
        public override List<ECustomGroup> FindGroupsMemberBelongsTo()
        {
            if (userGroupId > 0)
            {
                return base.FindGroupsMemberBelongsTo();
            }
            List<ECustomGroup> groups = new List<ECustomGroup>();
            groups.Add(ECustomGroup.GetRoot(GroupMemberType.RootTasksGroup, OwnerIDAsInt));
            return groups;
        }

        /// <summary>
        /// Loads at DerivedClass level. Any exception, such as a missing row, gives null.
        /// </summary>
        public static ETask Find(int id)
        {
            try
            {
                return (ETask)Exportable.LoadFromDB(typeof(ETask), DBLoadSaveLevel.DerivedClass, id);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always loads an ETask by key; nothing from this instance is used.
        /// </summary>
        public virtual Exportable LoadFromDB(int key)
        {
            return Exportable.LoadFromDB(typeof(ETask), key);
        }

        public static List<ETask> GetAllTasks()
        {
            return Exportable.EnumerateInDB(typeof(ETask)).OfType<ETask>().ToList();
        }

        /// <summary>
        /// Uses a plain select on ld_task, without the joins SelectPrefix adds.
        /// </summary>
        public static List<ETask> GetAssociatedTasksByComputerId(int iComputerId)
        {
            return DB.Load<ETask>("select * from ld_task WITH(NOLOCK) where ld_task_idn in (select ld_task_idn from ld_task_machine where computer_idn = ?)", DBLoadSaveLevel.Everything, new object[] { iComputerId });
        }

        /// <summary>
        /// Adds the behaviors that the policy's run settings refer to. OtherExportables must
        /// already exist, which LoadOtherExportables guarantees by creating it first.
        /// </summary>
        private void LoadReferencedBehaviors()
        {
            if (ClientPolicy == null || ClientPolicy.RunInfo == null)
            {
                return;
            }
            foreach (NameValuePair pair in ClientPolicy.RunInfo.Settings)
            {
                EAgentBehavior behavior = GetReferencedBehavior(pair);
                if (behavior != null)
                {
                    OtherExportables.Add(behavior);
                }
            }
        }

        /// <summary>
        /// Strips an optional "ob:" prefix, then compares the name with each behavior type's Prefix
        /// without regard to case. On a match, the value is used as the behavior's Guid. For
        /// example, "ob:RebootBehavior" is compared as "RebootBehavior".
        /// </summary>
        private EAgentBehavior GetReferencedBehavior(NameValuePair pair)
        {
            string name = pair.Name;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.StartsWith("ob:"))
            {
                name = name.Substring(3);
            }
            foreach (DBBehaviorType behaviorType in DBBehaviorType.BehaviorTypes.Values)
            {
                if (string.Compare(name, behaviorType.Prefix, true) == 0)
                {
                    return AgentBehavior.FindWithGuid(behaviorType.BehaviorType, pair.Val);
                }
            }
            return null;
        }

        /// <summary>
        /// For a real export, not a DB save, reloads the configuration and referenced items and
        /// gathers the extra exportables. It then decides whether the real status travels with the
        /// task: AutoStartAlways always enforces it, AutoStartCoreSyncOnly only inside the core
        /// sync service, and Never leaves the flag unchanged.
        /// </summary>
        public override void BeforeExport()
        {
            if (!ExportableSaveState.SavingToDB)
            {
                RollingLog.Log("ETask.BeforeExport for '{0}': reloading task config and other info", new object[] { Name });
                taskConfig.FindOrCreate();
                LoadReferencedItemsFromDB(DBLoadSaveLevel.Everything);
                LoadOtherExportables();
                ETask.AutoStartOptions option = AutoStartOpts;
                if (option == ETask.AutoStartOptions.AutoStartUseDefaults)
                {
                    option = GetDefaultAutoStartOption(false);
                }
                if (option == ETask.AutoStartOptions.AutoStartCoreSyncOnly)
                {
                    if (Exportable.I_Am_CoreSyncService)
                    {
                        ShouldEnforceTaskStatus = true;
                    }
                }
                else if (option == ETask.AutoStartOptions.AutoStartAlways)
                {
                    ShouldEnforceTaskStatus = true;
                }
            }
            else
            {
                RollingLog.Log("ETask.BeforeExport for '{0}': NOT reloading info", new object[] { Name });
            }
            base.BeforeExport();
        }

        /// <summary>
        /// After Guids are remapped on import, rewrites the behavior Guids stored in the policy's
        /// run settings.
        /// </summary>
        protected override void OnHandleRemappedChildGuids()
        {
            LookupRemappedReferencesToOtherBehaviors();
        }

        /// <summary>
        /// A group owned by a console user other than this task's owner drops the task to the root
        /// group. A group owner id of 1 or less, including the -1 returned when the group has no
        /// row, leaves the group unchanged.
        /// </summary>
        private void VerifyGroupOwnerMatchesMyOwner()
        {
            if (userGroupId <= 0)
            {
                return;
            }
            int groupOwner = ((Database.Database)DBCache.db).ExecuteScalarP("Select ConsoleUser_Idn from CustomGroup where CustomGroup_Idn = ?", -1, new object[] { userGroupId });
            if (groupOwner > 1 && OwnerID != groupOwner)
            {
                userGroupId = 0;
            }
        }

        /// <summary>
        /// Needs a configuration name. INI script tasks store the script's file name as the
        /// parameter, for example "C:\s\setup.ini" becomes "setup.ini". FindOrCreate then supplies
        /// the id that cfgid takes.
        /// </summary>
        private void LoadTaskCfgID()
        {
            if (taskConfig == null || string.IsNullOrEmpty(taskConfig.Cfg_Name))
            {
                return;
            }
            if (_script != null && string.Compare("Execute INI Script", taskConfig.ScheduleExeName, true) == 0)
            {
                taskConfig.Cfg_Params = Encoding.UTF8.GetBytes(Path.GetFileName(_script.iniFilePath));
            }
            taskConfig.FindOrCreate();
            cfgid = taskConfig.ID;
        }

        /// <summary>
        /// DONE, or any code from 5 to 8 inclusive, counts as finished.
        /// </summary>
        private bool IsDone(STATUS status)
        {
            return status == STATUS.DONE || ((int)status >= 5 && (int)status <= 8);
        }

        private bool IsFailed(STATUS status)
        {
            return status == STATUS.FAILED || status == STATUS.FAILED_DONTRETRY || status == STATUS.FAILED_EXCEPTION;
        }

        private bool IsGoingToStart(STATUS status)
        {
            return status == STATUS.WAITING || status == STATUS.DO_NOW;
        }

        private bool IsWorking(STATUS status)
        {
            return status == STATUS.WORKING || status == STATUS.PULL_AVAILABLE || status == STATUS.ASYNC_EXECUTION;
        }

        private bool IsDoneOrFailed(STATUS status)
        {
            return IsDone(status) || IsFailed(status);
        }

        /// <summary>
        /// Asks the scheduler to cancel this task and sets the in-memory status to HOLD; nothing is
        /// saved here.
        /// </summary>
        internal void Cancel()
        {
            SchedulerInterface scheduler = new SchedulerInterface();
            scheduler.CancelTasks(new int[] { ID });
            taskStatus = STATUS.HOLD;
        }

        /// <summary>
        /// Writes the remote object hash and name straight to the task row given by taskid.
        /// </summary>
        public static void SetRemoteOperationInfo(int taskid, string hash, string objectName)
        {
            ((Database.Database)DBCache.db).ExecuteUpdateP("LD_Task", new string[] { "REMOTE_OBJECT_HASH", "REMOTE_OBJECT_NAME" }, new object[] { hash, objectName }, taskid);
        }

        /// <summary>
        /// Reconciles an incoming status, from an import or sync, with the status this database
        /// already holds in _previousExportable.
        /// </summary>
        private void EnforceTaskStatus()
        {
            if (!ShouldEnforceTaskStatus)
            {
                // Without enforcement, a brand-new task whose next start is before 1980, such as
                // the DateTime.MinValue default, is put on hold.
                if (_previousExportable == null && timeNextStart < new DateTime(1980, 1, 1))
                {
                    taskStatus = STATUS.HOLD;
                }
                return;
            }
            // With no local copy, the previous status is HOLD, its start is now and its end is
            // MinValue. An incoming last start in the past is therefore not "newer".
            STATUS previousStatus = STATUS.HOLD;
            DateTime previousStart = DateTime.Now;
            DateTime previousEnd = DateTime.MinValue;
            if (_previousExportable != null)
            {
                previousStatus = ((ETask)_previousExportable).taskStatus;
                previousStart = ((ETask)_previousExportable).timeLastStart;
                previousEnd = ((ETask)_previousExportable).timeLastEnd;
            }
            // A local task that is still pull-available: an incoming finished, failed, cancelled
            // or held status becomes CANCEL_REQUESTED. An incoming run with a later start or end
            // than the local one cancels and restarts the task as DO_NOW. A WAITING task with a
            // future start keeps WAITING.
            if (previousStatus == STATUS.PULL_AVAILABLE)
            {
                if (IsDoneOrFailed(taskStatus) || taskStatus == STATUS.CANCEL_REQUESTED || taskStatus == STATUS.HOLD)
                {
                    taskStatus = STATUS.CANCEL_REQUESTED;
                    return;
                }
                if (taskStatus == STATUS.DO_NOW || IsWorking(taskStatus))
                {
                    if (previousStart < timeLastStart || previousEnd < timeLastEnd)
                    {
                        RollingLog.Log("Restarting task '{0}' ({1}) because source core restarted it. Src start: {2}, Src end: {3}, Our start: {4}, Our end: {5}.", new object[] { Name, Guid, timeLastStart, timeLastEnd, previousStart, previousEnd });
                        Cancel();
                        taskStatus = STATUS.DO_NOW;
                        return;
                    }
                }
                if (taskStatus == STATUS.WAITING && timeNextStart > DateTime.Now)
                {
                    RollingLog.Log("Setting task '{0}' ({1}) status back to WAITING (from PULL_AVAILABLE) because start time is in the future", new object[] { Name, Guid });
                    return;
                }
            }
            // Identical statuses need no change.
            if (previousStatus == taskStatus)
            {
                return;
            }
            // If the local task is on hold, or finished with an older start than the incoming one,
            // an incoming WAITING or DO_NOW is kept. An incoming working, done or failed status
            // becomes DO_NOW so that the task runs here. For example, previous HOLD with incoming
            // WORKING gives DO_NOW.
            if (previousStatus == STATUS.HOLD || (IsDoneOrFailed(previousStatus) && previousStart < timeLastStart))
            {
                if (IsGoingToStart(taskStatus))
                {
                    return;
                }
                if (IsWorking(taskStatus) || IsDoneOrFailed(taskStatus))
                {
                    taskStatus = STATUS.DO_NOW;
                    return;
                }
            }
            // A cancel request is honored only while the local task is active or about to start.
            if (taskStatus == STATUS.CANCEL_REQUESTED && (IsWorking(previousStatus) || IsGoingToStart(previousStatus)))
            {
                return;
            }
            // Any other incoming status is discarded, and the local status is kept.
            taskStatus = previousStatus;
        }

        /// <summary>
        /// Inside the core sync service, the run-time columns (last start, last end, last status,
        /// times tried) keep their local values instead of the incoming ones. A task new to this
        /// database starts with zero tries.
        /// </summary>
        private void KeepSchedulerStatusColumnsIfCoreSync()
        {
            if (!Exportable.I_Am_CoreSyncService)
            {
                return;
            }
            if (_previousExportable != null)
            {
                timeLastStart = ((ETask)_previousExportable).timeLastStart;
                timeLastEnd = ((ETask)_previousExportable).timeLastEnd;
                lastStatus = ((ETask)_previousExportable).lastStatus;
                timesTried = ((ETask)_previousExportable).timesTried;
                return;
            }
            timesTried = 0;
        }

        /// <summary>
        /// The steps run in this order because each one feeds the next: the status is settled, the
        /// children are saved, the ids and configuration are filled in, the policy is prepared, the
        /// row is written, and only then are the side tables and the policy file written.
        /// </summary>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            EnforceTaskStatus();
            KeepSchedulerStatusColumnsIfCoreSync();
            // The earlier copy's items must be loaded before they are compared. Because the lazy
            // load does nothing while SavingToDB is set, the flag is dropped briefly and then set
            // back to true, not to its earlier value.
            if (_previousExportable != null && whatToSave >= DBLoadSaveLevel.Everything)
            {
                ExportableSaveState.SavingToDB = false;
                ((ETask)_previousExportable).LoadReferencedItemsIfNecessary();
                ExportableSaveState.SavingToDB = true;
            }
            // At the Everything level, each child is saved first so that its new ID is in this
            // task's id field before the row is written.
            if (whatToSave >= DBLoadSaveLevel.Everything)
            {
                if (_package != null)
                {
                    _package.SaveToDB(failIfCoresDontMatch, whatToSave);
                    packageid = _package.ID;
                }
                if (_deliveryMethod != null)
                {
                    _deliveryMethod.SaveToDB(failIfCoresDontMatch, whatToSave);
                    deliverymethodid = _deliveryMethod.ID;
                }
                if (_query != null)
                {
                    _query.SaveToDB(failIfCoresDontMatch, whatToSave);
                    queryIdn = _query.ID;
                }
                if (_script != null)
                {
                    _script.SaveToDB(failIfCoresDontMatch, whatToSave);
                    Script_Idn = _script.ID;
                }
                SaveOtherExportables(failIfCoresDontMatch, whatToSave);
            }
            else
            {
                if (_package != null)
                {
                    packageid = _package.GetID();
                }
                if (_deliveryMethod != null)
                {
                    deliverymethodid = _deliveryMethod.GetID();
                }
                if (_query != null)
                {
                    queryIdn = _query.GetID();
                }
            }
            LoadTaskCfgID();
            UpgradeIfNecessary();
            VerifyGroupOwnerMatchesMyOwner();
            // DO_NOW starts the task at the current time, so the next and initial start are both
            // set to now.
            if (taskStatus == STATUS.DO_NOW)
            {
                timeNextStart = initialStart = DateTime.Now;
            }
            // The requested status is remembered. A full save writes WAITING or DO_NOW as HOLD,
            // and the real status is written by a separate UPDATE only after the queries and users
            // are saved.
            STATUS requestedStatus = taskStatus;
            if (IsGoingToStart(taskStatus) && whatToSave >= DBLoadSaveLevel.Everything)
            {
                taskStatus = STATUS.HOLD;
            }
            isPublic = consoleuserid == 1 ? 1 : 0;
            // Overrides_dbVersion serializes ClientPolicy into the Overrides column, so the policy
            // info, portal settings and hash are set before base.OnSaveToDB writes the row.
            if (!IsTemplate && ClientPolicy != null && whatToSave >= DBLoadSaveLevel.ExportableOnly)
            {
                ClientPolicy.PolicyInfo.TaskLastSavedDate = LastSavedDate.ToLongDateString() + " " + LastSavedDate.ToLongTimeString();
                // Multi-task protection is on unless the reschedule type is All.
                ClientPolicy.PolicyInfo.MultiTaskProtection = rescheduleType != (int)ETask.RescheduleType.All;
                ClientPolicy.PolicyInfo.PushTask = TaskType == ETask.TaskTypeEnum.Push;
                PackageSettingsToClientPolicy();
                ClientPolicy.SetInteralHash();
            }
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
            // The old Composite Task configuration is deleted only after the row now points to its
            // replacement.
            DeleteUselessOldTaskConfig();
            if (!IsTemplate && ClientPolicy != null && whatToSave >= DBLoadSaveLevel.ExportableOnly)
            {
                // Written after the base save, when the task's ID is final; the ClientPolicy
                // getter stamps that ID into the policy.
                ClientPolicy.WriteToFile(PolicyTaskWasUpgraded);
            }
            if (!IsTemplate && whatToSave >= DBLoadSaveLevel.Everything)
            {
                SaveScheduledQueries(failIfCoresDontMatch, whatToSave);
                SaveApmPolicyUsers();
                SaveTaskUsers();
                // Restores the status that was held back above, in memory and in the row.
                if (requestedStatus != taskStatus)
                {
                    taskStatus = requestedStatus;
                    ((Database.Database)DBCache.db).ExecuteNonQueryP("UPDATE LD_TASK Set TASK_STATUS = ? Where LD_TASK_IDN = ?", -1, new object[] { (int)taskStatus, ID });
                }
            }
            // The audit records Create when there was no earlier copy, Edit otherwise, and Start
            // when the status moves to DO_NOW.
            string action = "Create Scheduled Task";
            if (_previousExportable != null)
            {
                action = "Edit Scheduled Task";
                if (taskStatus == STATUS.DO_NOW && (_previousExportable as ETask).taskStatus != STATUS.DO_NOW)
                {
                    action = "Start Scheduled Task";
                }
            }
            ExportableChange.AuditSave("Scheduled Task", action, _previousExportable, this, RemoteConsole);
        }

        /// <summary>
        /// A save at ExportableOnly level still runs the ClientPolicy block, so the policy hash and
        /// file are refreshed without saving the child objects.
        /// </summary>
        public void UpdateInternalPolicyHash()
        {
            SaveToDB(DBLoadSaveLevel.ExportableOnly);
        }

        /// <summary>
        /// Reads the main install path once from HKEY_LOCAL_MACHINE. A missing key or a failure
        /// leaves it empty, so the next call tries again.
        /// </summary>
        public static string LDMainPath
        {
            get
            {
                if (string.IsNullOrEmpty(_ldmainPath))
                {
                    try
                    {
                        RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ManagementSuite\\Setup");
                        if (key != null)
                        {
                            _ldmainPath = key.GetValue("LdmainPath") as string;
                        }
                    }
                    catch (Exception ex)
                    {
                        RollingLog.Log("An exception occured getting LDMain path ({0})", new object[] { ex.ToString() });
                    }
                }
                return _ldmainPath;
            }
        }

        /// <summary>
        /// Only for tasks with a package. Loads the software distribution assembly from LDMainPath
        /// and calls its static GetPackageSettings through reflection. The returned values are
        /// copied into the portal info, with missing values stored as empty strings. The published
        /// date is initialStart, or now when that is unset. Callers make sure ClientPolicy is not
        /// null.
        /// </summary>
        private void PackageSettingsToClientPolicy()
        {
            if (packageid <= 0)
            {
                return;
            }
            string assemblyPath = Path.Combine(LDMainPath, "CyviVia.ManagementSuite.SoftwareDistribution.Business.dll");
            Assembly assembly = AssemblyHelper.LoadFrom(assemblyPath);
            Type utilities = assembly.GetType("CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageUtilities");
            NameValueList retVal = utilities.InvokeMember("GetPackageSettings", BindingFlags.InvokeMethod, null, utilities, new object[] { packageid }) as NameValueList;
            NameValueList portalInfo = ClientPolicy.PolicyInfo.PortalInfo;
            // Copies both resolutions of one screenshot. For example, index 1 copies ScreenShot_1
            // and ScreenShotHighRes_1.
            Action<int> addScreenShots = index =>
            {
                string settingName = string.Format("ScreenShot_{0}", index);
                string settingValue = retVal.GetSetting(settingName);
                ClientPolicy.PolicyInfo.PortalInfo.AddSetting(settingName, settingValue ?? string.Empty);
                settingName = string.Format("ScreenShotHighRes_{0}", index);
                settingValue = retVal.GetSetting(settingName);
                ClientPolicy.PolicyInfo.PortalInfo.AddSetting(settingName, settingValue ?? string.Empty);
            };
            portalInfo.AddSetting("LogoURL", retVal.GetSetting("LogoURL") ?? string.Empty);
            portalInfo.AddSetting("LogoURLHighRes", retVal.GetSetting("LogoURLHighRes") ?? string.Empty);
            addScreenShots(0);
            addScreenShots(1);
            addScreenShots(2);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("ApplicationVendor", retVal.GetSetting("ApplicationVendor") ?? string.Empty);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("EstDownloadTime", retVal.GetSetting("EstDownloadTime") ?? string.Empty);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("EstInstallTime", retVal.GetSetting("EstInstallTime") ?? string.Empty);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("RebootExpected", retVal.GetSetting("RebootExpected") ?? string.Empty);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("TaskName", Name ?? string.Empty);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("ID", packageid.ToString());
            string publishedDate = initialStart != DateTime.MinValue ? initialStart.ToString() : DateTime.Now.ToString();
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("PublishedDate", publishedDate);
            ClientPolicy.PolicyInfo.PortalInfo.AddSetting("Tags", retVal.GetSetting("Tags") ?? string.Empty);
        }

        /// <summary>
        /// Rewrites every run setting that names a known behavior type so that it points at the
        /// remapped Guid.
        /// </summary>
        private void LookupRemappedReferencesToOtherBehaviors()
        {
            if (ClientPolicy == null || ClientPolicy.RunInfo == null)
            {
                return;
            }
            foreach (NameValuePair pair in ClientPolicy.RunInfo.Settings)
            {
                LookupRemappedReferenceToBehavior(pair);
            }
        }

        /// <summary>
        /// Uses the same "ob:" stripping and case-insensitive prefix match as
        /// GetReferencedBehavior. The first matching behavior type's class is used to map the value
        /// through GuidMapper.
        /// </summary>
        private void LookupRemappedReferenceToBehavior(NameValuePair pair)
        {
            string name = pair.Name;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (name.StartsWith("ob:"))
            {
                name = name.Substring(3);
            }
            foreach (DBBehaviorType behaviorType in DBBehaviorType.BehaviorTypes.Values)
            {
                if (string.Compare(name, behaviorType.Prefix, true) == 0)
                {
                    pair.Val = GuidMapper.Lookup(behaviorType.ExportableClass, pair.Val);
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing unless an earlier step recorded a replaced configuration.
        /// </summary>
        private void DeleteUselessOldTaskConfig()
        {
            if (_taskConfigIdnThatNeedsToBeDeleted <= 0)
            {
                return;
            }
            TaskConfiguration.Delete(DBCache.db, _taskConfigIdnThatNeedsToBeDeleted);
        }

        /// <summary>
        /// Passed to ClientPolicy.WriteToFile. UpgradeIfNecessary sets it when it upgrades a task
        /// that is pull-available.
        /// </summary>
        private bool PolicyTaskWasUpgraded { get; set; }

        /// <summary>
        /// Upgrades only tasks that have a delivery method, by id or by object, and no ClientPolicy
        /// yet. The policy must be created first, because both mapping steps add run settings to
        /// it.
        /// </summary>
        private void UpgradeIfNecessary()
        {
            if (deliverymethodid <= 0 && deliveryMethod == null)
            {
                return;
            }
            if (ClientPolicy != null)
            {
                return;
            }
            RollingLog.Log("ETask.UpdgradeIfNecessary: Task: [{0}] needs to be upgraded.", new object[] { Name });
            AddClientPolicySettingsForUpgrade();
            MapDeliveryMethodToAgentSettingsUpgrade();
            MapRebootSettingsToAgentSettingsUpgrade();
            UpdateTaskConfigurationIfNecessary();
            if (taskStatus == STATUS.PULL_AVAILABLE)
            {
                PolicyTaskWasUpgraded = true;
            }
        }

        /// <summary>
        /// Finds the "Software Distribution" snap-in's executable id, registering the snap-in first
        /// when no id above 0 exists, then reads it again.
        /// </summary>
        private static int SoftwareDistributionExeId()
        {
            string snapinName = "Software Distribution";
            SNAPIN_DATA snapin = Schedule.FindSnapin(DBCache.db, snapinName);
            if (0 >= snapin.exeid)
            {
                Schedule.RegisterTaskSnapin(DBCache.db, snapinName, "PolicyTaskHandler.exe", "{AADE4449-9843-4f47-B2CB-BF2FDBB3A9C2}");
            }
            snapin = Schedule.FindSnapin(DBCache.db, snapinName);
            return snapin.exeid;
        }

        /// <summary>
        /// A "Composite Task" configuration is swapped for the "Software Distribution" one, which
        /// is created when missing. The old id is kept for deletion after the save. Exceptions are
        /// logged, and the task keeps its current configuration.
        /// </summary>
        private void UpdateTaskConfigurationIfNecessary()
        {
            try
            {
                if (taskConfig != null && string.Compare(taskConfig.ScheduleExeName, "Composite Task", true) == 0)
                {
                    _taskConfigIdnThatNeedsToBeDeleted = cfgid;
                    string configName = "Software Distribution";
                    int configId = TaskConfiguration.FindTaskConfigurationByName(DBCache.db, configName, configName);
                    if (configId <= 0)
                    {
                        TASK_CFG_DATA configData = new TASK_CFG_DATA();
                        configData.cfgid = 0;
                        configData.exeid = SoftwareDistributionExeId();
                        configData.sParams = null;
                        configData.szCfgName = configName;
                        configId = TaskConfiguration.AddTaskConfiguration(DBCache.db, configData);
                    }
                    cfgid = configId;
                    taskConfig.ID = configId;
                    taskConfig.Cfg_Name = configName;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETask.UpdateTaskConfigurationIfNecessary: Got an exception trying to upgrade the task configuration for task: [{0}], exception was [{1}].", new object[] { Name, ex.Message });
            }
        }

        /// <summary>
        /// Fills MethodType from the loaded delivery method when it is Unknown. Pull maps to Pull
        /// and PushAndPull to PushPull, while Push, Multicast and Unknown all map to Push. Any
        /// other MethodType makes the dictionary lookup throw KeyNotFoundException.
        /// </summary>
        private ETask.TaskTypeEnum GetTaskType()
        {
            if (MethodType == BehaviorTypeEnum.Unknown && deliveryMethod != null && deliveryMethod is EAgentBehavior)
            {
                MethodType = (BehaviorTypeEnum)((EAgentBehavior)deliveryMethod).BehaviorType;
            }
            var typeMap = new[]
            {
                new { Type = BehaviorTypeEnum.DeliveryMethod_Pull, NewType = ETask.TaskTypeEnum.Pull },
                new { Type = BehaviorTypeEnum.DeliveryMethod_PushAndPull, NewType = ETask.TaskTypeEnum.PushPull },
                new { Type = BehaviorTypeEnum.DeliveryMethod_Push, NewType = ETask.TaskTypeEnum.Push },
                new { Type = BehaviorTypeEnum.DeliveryMethod_Multicast, NewType = ETask.TaskTypeEnum.Push },
                new { Type = BehaviorTypeEnum.Unknown, NewType = ETask.TaskTypeEnum.Push }
            }.ToDictionary(type => type.Type);
            return typeMap[MethodType].NewType;
        }

        /// <summary>
        /// True for push and push-and-pull delivery methods.
        /// </summary>
        private bool IsTaskPushOrPSP()
        {
            return MethodType == BehaviorTypeEnum.DeliveryMethod_Push || MethodType == BehaviorTypeEnum.DeliveryMethod_PushAndPull;
        }

        /// <summary>
        /// Run-once or as-desired frequency, or a document or link package, gives Once. Otherwise
        /// the period in seconds decides: 3600 is hourly, 86400 daily, 604800 weekly, and 2592000
        /// (30 × 86400) monthly. Any other value is Once.
        /// </summary>
        private PolicyPeriodicInterval GetTaskInterval()
        {
            APMAPI_FREQUENCY frequency = (APMAPI_FREQUENCY)DeliveryMethodAsAgentBehavior.GetIntValue("APMFrequency");
            int periodicPeriod = DeliveryMethodAsAgentBehavior.GetIntValue("APMPeriodicPeriod");
            if (frequency == APMAPI_FREQUENCY.RUN_ONCE || frequency == APMAPI_FREQUENCY.AS_DESIRED || ContainsDocumentPackage || ContainsLinkPackage)
            {
                return PolicyPeriodicInterval.Once;
            }
            RollingLog.Log("dbg - iApmPeriodicPeriod: {0}", new object[] { periodicPeriod });
            switch (periodicPeriod)
            {
                case 3600:
                    return PolicyPeriodicInterval.Hourly;
                case 86400:
                    return PolicyPeriodicInterval.Daily;
                case 604800:
                    return PolicyPeriodicInterval.Weekly;
                case 2592000:
                    return PolicyPeriodicInterval.Monthly;
                default:
                    return PolicyPeriodicInterval.Once;
            }
        }

        /// <summary>
        /// Computed on first read and cached for the life of the object, from a count query on the
        /// id that GetPackageId returns.
        /// </summary>
        private bool ContainsDocumentPackage
        {
            get
            {
                if (!_containsDocumentPackage.HasValue)
                {
                    int packageIdn = GetPackageId();
                    if (packageIdn <= 0)
                    {
                        _containsDocumentPackage = false;
                    }
                    _containsDocumentPackage = ((Database.Database)DBCache.db).ExecuteScalarP("select count(package_idn) from package where package_idn = ? and type = 11", new object[] { packageIdn }) > 0;
                }
                return _containsDocumentPackage.Value;
            }
        }

        /// <summary>
        /// Cached in the same way as ContainsDocumentPackage, but with the other package type
        /// value.
        /// </summary>
        public bool ContainsLinkPackage
        {
            get
            {
                if (!_containsLinkPackage.HasValue)
                {
                    int packageIdn = GetPackageId();
                    if (packageIdn <= 0)
                    {
                        _containsLinkPackage = false;
                    }
                    _containsLinkPackage = ((Database.Database)DBCache.db).ExecuteScalarP("select count(package_idn) from package where package_idn = ? and type = 10", new object[] { packageIdn }) > 0;
                }
                return _containsLinkPackage.Value;
            }
        }

        /// <summary>
        /// A positive packageid is returned as is. Exactly 0 looks up a package named like the task
        /// with the type value shown, returning its id or -1. Negative ids give -1.
        /// </summary>
        private int GetPackageId()
        {
            if (packageid > 0)
            {
                return packageid;
            }
            if (packageid == 0)
            {
                DataRow row = ((Database.Database)DBCache.db).ExecuteRowP("select package_Idn from package where name = ? and type = ?", new object[] { Name, 10 });
                if (row == null)
                {
                    return -1;
                }
                return DataRowExtension.GetInt(row, "PACKAGE_IDN");
            }
            return -1;
        }

        /// <summary>
        /// A link package forces Required. Otherwise, Optional and UseDeliveryMethod give Optional,
        /// Preferred gives Recommended, and any other type gives Required.
        /// </summary>
        private PolicyOperationMode GetTaskMode()
        {
            APMAPI_POLICY_TYPE policyType = (APMAPI_POLICY_TYPE)DeliveryMethodAsAgentBehavior.GetIntValue("APMType");
            if (ContainsLinkPackage)
            {
                RollingLog.Log("ETask.GetTaskMode: This task contains a link, setting the task mode to required.", new object[0]);
                return PolicyOperationMode.Required;
            }
            switch (policyType)
            {
                case APMAPI_POLICY_TYPE.OPTIONAL:
                case APMAPI_POLICY_TYPE.USE_DELIVERY_METHOD:
                    return PolicyOperationMode.Optional;
                case APMAPI_POLICY_TYPE.PREFERRED:
                    return PolicyOperationMode.Recommended;
                default:
                    return PolicyOperationMode.Required;
            }
        }

        /// <summary>
        /// Only Optional, Preferred and UseDeliveryMethod keep the item in the portal.
        /// </summary>
        private bool GetLeaveInPortalOption()
        {
            APMAPI_POLICY_TYPE policyType = (APMAPI_POLICY_TYPE)DeliveryMethodAsAgentBehavior.GetIntValue("APMType");
            RollingLog.Log("dbg - policyType: {0}", new object[] { policyType });
            switch (policyType)
            {
                case APMAPI_POLICY_TYPE.REQUIRED:
                    return false;
                case APMAPI_POLICY_TYPE.OPTIONAL:
                case APMAPI_POLICY_TYPE.PREFERRED:
                case APMAPI_POLICY_TYPE.USE_DELIVERY_METHOD:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a new software distribution policy from the old delivery method: type, mode,
        /// interval, portal option and download settings. It then adds package details to the
        /// portal info, setting packageid when the package row is found. These come from the
        /// package row, its category, and reflection calls into the assembly next to this one. Any
        /// failure in the package part is logged, and the policy built so far is kept.
        /// </summary>
        private void AddClientPolicySettingsForUpgrade()
        {
            RollingLog.Log("ETask.AddClientPolicySettings: Adding a new client policy to the existing task: [{0}]...", new object[] { Name });
            ClientPolicy = new ClientPolicy();
            TaskType = GetTaskType();
            ClientPolicy.PolicyInfo.Mode = GetTaskMode();
            ClientPolicy.PolicyInfo.Interval = GetTaskInterval();
            ClientPolicy.PolicyInfo.LeaveInPortal = GetLeaveInPortalOption();
            ClientPolicy.PolicyInfo.ItemType = PolicyItemType.SWD;
            ClientPolicy.RunInfo.AddSetting("RunFromSource", DeliveryMethodAsAgentBehavior.GetBool("RunFromSource"));
            if (DeliveryMethodAsAgentBehavior.GetBool("AllowPackagePreCache"))
            {
                ClientPolicy.RunInfo.AddSetting("AllowPackagePreCache", true);
                ClientPolicy.RunInfo.AddSetting("StageOnly", true);
            }
            try
            {
                int packageIdn = GetPackageId();
                int categoryIdn = -1;
                int filesHashIdn = -1;
                DataRow row = ((Database.Database)DBCache.db).ExecuteRowP("select package_idn, type, name, description, category_idn, package_files_hash_idn from package where package_idn = ?", new object[] { packageIdn });
                if (row != null)
                {
                    packageid = packageIdn;
                    filesHashIdn = DataRowExtension.GetInt(row, "package_files_hash_idn");
                    categoryIdn = DataRowExtension.GetInt(row, "category_idn");
                    ClientPolicy.PolicyInfo.PortalInfo.AddSetting("Title", DataRowExtension.GetString(row, "name"));
                    ClientPolicy.PolicyInfo.PortalInfo.AddSetting("Description", DataRowExtension.GetString(row, "description"));
                    ClientPolicy.PolicyInfo.PortalInfo.AddSetting("ID", packageIdn.ToString());
                }
                if (categoryIdn > 0)
                {
                    row = ((Database.Database)DBCache.db).ExecuteRowP("select ListItemName as Name from UserList where UserList_idn = ?", new object[] { categoryIdn });
                    if (row != null)
                    {
                        ClientPolicy.PolicyInfo.PortalInfo.AddSetting("Category", DataRowExtension.GetString(row, "Name"));
                    }
                }
                string assemblyPath = Path.Combine(AssemblyDirectory, "CyviVia.ManagementSuite.SoftwareDistribution.Business.dll");
                Assembly assembly = AssemblyHelper.LoadFrom(assemblyPath);
                Type utilities = assembly.GetType("CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageUtilities");
                object result = utilities.InvokeMember("PackageTypeFromId", BindingFlags.InvokeMethod, null, utilities, new object[] { packageIdn });
                if (result != null)
                {
                    ClientPolicy.PolicyInfo.PortalInfo.AddSetting("Type", result.ToString());
                }
                result = utilities.InvokeMember("TotalPackageSizeFromId", BindingFlags.InvokeMethod, null, utilities, new object[] { packageIdn });
                if (result != null)
                {
                    ClientPolicy.PolicyInfo.PortalInfo.AddSetting("Size", result.ToString());
                }
                if (ContainsDocumentPackage && filesHashIdn > 0)
                {
                    row = ((Database.Database)DBCache.db).ExecuteRowP("select full_path as PrimaryFile from package_files_hash where package_files_hash_idn = ?", new object[] { filesHashIdn });
                    if (row != null)
                    {
                        ClientPolicy.PolicyInfo.PortalInfo.AddSetting("PrimaryDocumentFilePath", DataRowExtension.GetString(row, "PrimaryFile"));
                    }
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETask.AddClientPolicySettings: Got an exception loading package information for task: [{0}], exception was: [{1}].", new object[] { ID, ex.Message });
            }
        }

        /// <summary>
        /// True when an agent behavior with this Guid already exists.
        /// </summary>
        private bool WasPreviouslyMapped(string guid)
        {
            string sql = "select count(AgentBehavior_Idn) from AgentBehavior where Guid = ?";
            return ((Database.Database)DBCache.db).ExecuteScalarP(sql, new object[] { guid }) > 0;
        }

        /// <summary>
        /// Maps 0, 1 and 2 to "never", "ifneeded" and "always"; any other value gives an empty
        /// string.
        /// </summary>
        private string RebootOption()
        {
            switch (DeliveryMethodAsAgentBehavior.GetIntValue("RebootOption"))
            {
                case 0:
                    return "never";
                case 1:
                    return "ifneeded";
                case 2:
                    return "always";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Creates, or reuses, a reboot behavior whose Guid is the delivery method's Guid plus
        /// "_DMRB". The "ob:" prefix on the run setting is what GetReferencedBehavior and the Guid
        /// remapping strip off, so exports carry this behavior.
        /// </summary>
        private void MapRebootSettingsToAgentSettingsUpgrade()
        {
            string name = DeliveryMethodAsAgentBehavior.Name;
            string guid = DeliveryMethodAsAgentBehavior.Guid + MappedRebootEndTag;
            if (WasPreviouslyMapped(guid))
            {
                RollingLog.Log("ETask.MapRebootSettingsToAgentSettings: Reboot option: [{0}] was already mapped for task: [{1}], updating task to point to the previously mapped agent setting...", new object[] { DeliveryMethodAsAgentBehavior.Name, Name });
                ClientPolicy.RunInfo.AddSetting("ob:RebootBehavior", guid);
                return;
            }
            RollingLog.Log("ETask.MapRebootSettingsToAgentSettings: Upgrading delivery method reboot settings: [{0}] for task: [{1}] to new agent setting...", new object[] { DeliveryMethodAsAgentBehavior.Name, Name });
            AgentBehavior behavior = AgentBehavior.GetNewBehavior(29);
            behavior.Guid = DeliveryMethodAsAgentBehavior.Guid + MappedRebootEndTag;
            behavior.Name = name;
            behavior.AddPair("RebootAction", RebootOption());
            behavior.Save();
            ClientPolicy.RunInfo.AddSetting("ob:RebootBehavior", guid);
            RollingLog.Log("ETask.MapRebootSettingsToAgentSettings: Finished upgrading delivery method reboot settings: [{0}] to new agent setting...", new object[] { DeliveryMethodAsAgentBehavior.Name });
        }

        /// <summary>
        /// If user delay is off, the result is "JustBegin". If it is on, cancel permission gives
        /// "PromptUserToCancel", and otherwise the pre-download or pre-deploy popup setting gives
        /// "PromptUserToDefer". With delay on but neither setting, the result is an empty string.
        /// </summary>
        private string DeferralOption(ETask.DeferralType deferralType)
        {
            string option = string.Empty;
            bool allowUserDelay = DeliveryMethodAsAgentBehavior.GetBool("AllowUserDelay", false);
            if (!allowUserDelay)
            {
                option = "JustBegin";
            }
            else
            {
                bool allowCancel = DeliveryMethodAsAgentBehavior.GetBool("AllowCancel", false);
                string popupSetting = deferralType == ETask.DeferralType.PreDownload ? "AllowPreDownloadPopup" : "AllowPreDeployPopup";
                bool allowPopup = DeliveryMethodAsAgentBehavior.GetBool(popupSetting, false);
                if (allowCancel)
                {
                    option = "PromptUserToCancel";
                }
                else if (allowPopup)
                {
                    option = "PromptUserToDefer";
                }
            }
            return option;
        }

        /// <summary>
        /// Maps 0, 1 and 2 to "start", "snooze" and "close"; any other value gives an empty string.
        /// </summary>
        private string DefaultTimeoutAction()
        {
            switch (DeliveryMethodAsAgentBehavior.GetIntValue("DefaultTimeoutAction"))
            {
                case 0:
                    return "start";
                case 1:
                    return "snooze";
                case 2:
                    return "close";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// With period value 2, the snooze time is multiplied by 60, so 3 becomes 180; any other
        /// period returns the time unchanged.
        /// </summary>
        private int DeferralMinutes()
        {
            int period = DeliveryMethodAsAgentBehavior.GetIntValue("DeferralSnoozeTimePeriod");
            int time = DeliveryMethodAsAgentBehavior.GetIntValue("DeferralSnoozeTime");
            if (period == 2)
            {
                return time * 60;
            }
            return time;
        }

        /// <summary>
        /// Creates, or reuses, an agent behavior whose Guid is the delivery method's Guid plus
        /// "_DM", and names it in the plain "AgentBehavior" run setting. Several flags are
        /// inverted: AttemptPeer true becomes nopeer false. Multicast adds a 600 delay. Waiting for
        /// a user response sets the repair timeout to "-1". Delay-until-login sets DistDeferMinutes
        /// to -1 and writes no DistMaxDefers.
        /// </summary>
        private void MapDeliveryMethodToAgentSettingsUpgrade()
        {
            string name = DeliveryMethodAsAgentBehavior.Name;
            string guid = DeliveryMethodAsAgentBehavior.Guid + MappedDeliveryMethodEndTag;
            if (WasPreviouslyMapped(guid))
            {
                RollingLog.Log("ETask.MapDeliveryMethodToAgentSettings: Delivery method: [{0}] for task: [{1}] was already mapped, updating task to point to the previously mapped agent setting...", new object[] { DeliveryMethodAsAgentBehavior.Name, Name });
                ClientPolicy.RunInfo.AddSetting("AgentBehavior", guid);
                return;
            }
            RollingLog.Log("ETask.MapDeliveryMethodToAgentSettings: Delivery method: [{0}] for task: [{1}] needs to be upgraded, adding new agent setting...", new object[] { DeliveryMethodAsAgentBehavior.Name, Name });
            AgentBehavior behavior = AgentBehavior.GetNewBehavior(0);
            behavior.Guid = DeliveryMethodAsAgentBehavior.Guid + MappedDeliveryMethodEndTag;
            behavior.Name = name;
            if (DeliveryMethodAsAgentBehavior.GetBool("UseMulticast"))
            {
                behavior.AddPair("UseMulticast", true);
                behavior.AddPair("MulticastDelay", 600);
            }
            else
            {
                behavior.AddPair("UseMulticast", false);
            }
            behavior.AddPair("nopeer", !DeliveryMethodAsAgentBehavior.GetBool("AttemptPeer"));
            behavior.AddPair("noredir", !DeliveryMethodAsAgentBehavior.GetBool("AttemptPreferredServer"));
            behavior.AddPair("nosource", !DeliveryMethodAsAgentBehavior.GetBool("AllowSource"));
            behavior.AddPair("PeerBandwidth", DeliveryMethodAsAgentBehavior.GetIntValue("AllowedBandwidthLAN"));
            behavior.AddPair("sadBandwidth", DeliveryMethodAsAgentBehavior.GetIntValue("AllowedBandwidthWAN"));
            behavior.AddPair("BeforeDownload", DeferralOption(ETask.DeferralType.PreDownload));
            behavior.AddPair("BeforeRepair", DeferralOption(ETask.DeferralType.PreDeploy));
            behavior.AddPair("showui", !DeliveryMethodAsAgentBehavior.GetBool("HideAllFeedback"));
            behavior.AddPair("AutoRepairTimeout", DeliveryMethodAsAgentBehavior.GetBool("WaitForUserResponse") ? "-1" : DeliveryMethodAsAgentBehavior.GetIntValue("CustomMessageTimeout").ToString());
            behavior.AddPair("DefaultRepairTimeoutAction", DefaultTimeoutAction());
            behavior.AddPair("RepairPrompt", DeliveryMethodAsAgentBehavior.GetValue("CustomMessage"));
            behavior.AddPair("showfullpackageui", DeliveryMethodAsAgentBehavior.GetBool("ShowFullUI"));
            behavior.AddPair("showfinalstatus", DeliveryMethodAsAgentBehavior.GetBool("DisplayResultToUser"));
            if (DeliveryMethodAsAgentBehavior.GetBool("DelayUntilLogin"))
            {
                behavior.AddPair("DistDeferMinutes", -1);
            }
            else
            {
                behavior.AddPair("DistDeferMinutes", DeferralMinutes().ToString());
                behavior.AddPair("DistMaxDefers", DeliveryMethodAsAgentBehavior.GetIntValue("MaximumNumberOfDeferrals"));
            }
            behavior.AddPair("DistEnableOffline", DeliveryMethodAsAgentBehavior.GetBool("AllowOfflineInstall"));
            behavior.AddPair("LoggedOffUserFailInst", !DeliveryMethodAsAgentBehavior.GetBool("EnableLoggedOffUserInstall"));
            behavior.Save();
            ClientPolicy.RunInfo.AddSetting("AgentBehavior", guid);
        }

        /// <summary>
        /// Saves each gathered exportable at the same level and with the same core check as this
        /// task.
        /// </summary>
        private void SaveOtherExportables(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            if (_OtherExportables != null)
            {
                foreach (Exportable exportable in _OtherExportables)
                {
                    exportable.SaveToDB(failIfCoresDontMatch, whatToSave);
                }
            }
        }

        /// <summary>
        /// Saves at DerivedClass level and returns the ID, which a first save assigns.
        /// </summary>
        public virtual int Modify()
        {
            SaveToDB(false, DBLoadSaveLevel.DerivedClass);
            return ID;
        }

        /// <summary>
        /// Turns the executing assembly's code-base URI into a local directory path, unescaping
        /// characters such as %20.
        /// </summary>
        private string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        public bool WorkflowContentReferencesTask()
        {
            return Workflow.DBContentToWorkflow.DoesContentReferenceTask(ID);
        }

        /// <summary>
        /// For a template, loads every workflow and reports whether any targets this template's
        /// Guid; non-templates always give false.
        /// </summary>
        public bool WorkflowReferencesTemplate()
        {
            bool referenced = false;
            if (IsTemplate)
            {
                List<Workflow.EWorkflow> workflows = Workflow.EWorkflow.LoadAll();
                foreach (Workflow.EWorkflow workflow in workflows)
                {
                    if (workflow.TargetedTemplates.Contains(Guid))
                    {
                        referenced = true;
                        break;
                    }
                }
            }
            return referenced;
        }

        /// <summary>
        /// The audit entry is written first, while the object is intact, and the id and package id
        /// are captured before the rows go. Workflow references, retry actions, the task, its
        /// configuration, mapped packages and the policy file are removed in turn. Failures in the
        /// guarded steps are only logged.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            ExportableChange.AuditDelete("Scheduled Task", "Delete Scheduled Task", this, RemoteConsole);
            int taskIdn = ID;
            int packageIdn = packageid;
            Workflow.DBContentToWorkflow.StopContentFromReferencingTask(ID);
            try
            {
                ((Database.Database)DBCache.db).ExecuteNonQueryP("DELETE FROM PROV_RETRY_ACTION WHERE LD_TASK_IDN = ?", new object[] { taskIdn });
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETask.OnDeleteFromDB: Exception trying to delete PROV_RETRY_TABLE entries associated with task {0}, with execption {1}", new object[] { taskIdn, ex.ToString() });
            }
            Task.Delete(DBCache.db, ID);
            // Configurations run by the Unmanaged Device Discovery executables are not deleted
            // with the task.
            if (!IsUDDConfigurationType)
            {
                TaskConfiguration.Delete(DBCache.db, cfgid);
            }
            try
            {
                ((Database.Database)DBCache.db).ExecuteNonQueryP("DELETE FROM PROV_MAPPED_PACKAGES WHERE LD_TASK_IDN = ?", ((Database.Database)DBCache.db).Timeout, new object[] { ID });
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETask.OnDeleteFromDB: Exception trying to delete mapped package (provisioning) data associated with task {0}, execption was {1}", new object[] { taskIdn, ex.Message });
            }
            ClientPolicy.DeleteFile(ID);
            try
            {
                // Looks for the task's streamed-document removal XML in the core's files share. If
                // the file exists, it is deleted, and the package assembly is asked through
                // reflection to drop that file from the package's extra files.
                string filesFolder = string.Format("\\\\{0}\\ldmain\\cyvivia\\files", ((Database.Database)DBCache.db).CoreShortName);
                string removeXmlPath = Path.Combine(filesFolder, TaskUtils.StreamedDocumentRemoveXmlName(taskIdn));
                if (File.Exists(removeXmlPath))
                {
                    File.Delete(removeXmlPath);
                    try
                    {
                        string assemblyPath = Path.Combine(AssemblyDirectory, "CyviVia.ManagementSuite.SoftwareDistribution.Business.dll");
                        Assembly assembly = AssemblyHelper.LoadFrom(assemblyPath);
                        Type utilities = assembly.GetType("CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageUtilities");
                        utilities.InvokeMember("RemoveStreamedDocumentFileFromAdditionalFilesCollection", BindingFlags.InvokeMethod, null, utilities, new object[] { taskIdn, packageIdn });
                    }
                    catch (Exception ex)
                    {
                        CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("ETask.OnDeleteFromDB: Got an exception deleting streamed document removal xml, exception was '{0}'", new object[] { ex.Message });
                    }
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETask.OnDeleteFromDB: Exception trying to delete the PMF/XML files associated with task {0}, execption was {1}", new object[] { taskIdn, ex.Message });
            }
            // For patch policies, the package is deleted once no task or task template still
            // refers to it.
            if (ClientPolicy != null && ClientPolicy.PolicyInfo.ItemType == PolicyItemType.Patch)
            {
                LoadPackageAndDeliveryMethod(DBLoadSaveLevel.DerivedClass, false);
                if (package != null && !IsPackageReferencedByTaskOrTaskTemplate(package.ID))
                {
                    package.DeleteFromDB();
                }
            }
        }

        /// <summary>
        /// Adds up the references to the package in ld_task and ld_task_template; a missing count
        /// counts as 0.
        /// </summary>
        private static bool IsPackageReferencedByTaskOrTaskTemplate(int packageIdn)
        {
            int count = 0;
            foreach (string table in new string[] { "ld_task", "ld_task_template" })
            {
                string sql = "select count(ld_task_idn) from " + table + " where package_idn = ?";
                count += ((Database.Database)DBCache.db).ExecuteScalarP(sql, 0, new object[] { packageIdn });
            }
            return count > 0;
        }

        /// <summary>
        /// True when the task's configuration runs either discovery executable. Any lookup
        /// exception is logged and gives false.
        /// </summary>
        private bool IsUDDConfigurationType
        {
            get
            {
                bool isUdd = false;
                try
                {
                    isUdd = GetScheduleExeIdn() == GetUDDSchduleID() || GetScheduleExeIdn() == GetUDDSchduleIDIpv6();
                }
                catch
                {
                    RollingLog.Log("call IsUDDConfigurationType error, task configuration id = {0}", new object[] { cfgid });
                }
                return isUdd;
            }
        }

        /// <summary>
        /// A task without a configuration row gives 0, which matches neither cached discovery id.
        /// </summary>
        private int GetScheduleExeIdn()
        {
            string sql = "select LD_SCHEDULE_EXE_IDN from LD_TASK_CONFIG where LD_TASK_CONFIG_IDN = ?";
            return ((Database.Database)DBCache.db).ExecuteScalarP(sql, 0, new object[] { cfgid });
        }

        /// <summary>
        /// Cached in a static field. A missing executable returns -1, so the query runs again on
        /// the next call.
        /// </summary>
        private int GetUDDSchduleID()
        {
            if (_uddSchduleID < 0)
            {
                string sql = "select LD_SCHEDULE_EXE_IDN from LD_SCHEDULE_EXE where EXE_NAME = ?";
                _uddSchduleID = ((Database.Database)DBCache.db).ExecuteScalarP(sql, -1, new object[] { "Unmanaged Device Discovery" });
            }
            return _uddSchduleID;
        }

        private int GetUDDSchduleIDIpv6()
        {
            if (_uddSchduleIDIpv6 < 0)
            {
                string sql = "select LD_SCHEDULE_EXE_IDN from LD_SCHEDULE_EXE where EXE_NAME = ?";
                _uddSchduleIDIpv6 = ((Database.Database)DBCache.db).ExecuteScalarP(sql, -1, new object[] { "Unmanaged Device Discovery IPV6" });
            }
            return _uddSchduleIDIpv6;
        }

        /// <summary>
        /// Core sync counts as enabled when coresynctarget has at least one row.
        /// </summary>
        public bool IsCoreSyncEnabled()
        {
            return ((Database.Database)DBCache.db).ExecuteScalar("select count(*) from coresynctarget", 0) > 0;
        }

        public void SetTaskPullAvailable()
        {
            SetTaskAndMachineStatus(STATUS.PULL_AVAILABLE, MACSTATUS.WAITING);
        }

        public void SetTaskAndMachinesToFailed()
        {
            SetTaskAndMachineStatus(STATUS.FAILED, MACSTATUS.FAILED);
        }

        /// <summary>
        /// Sets the task status and stamps last_start, then sets every machine of the task to
        /// macStatus. SQL Server's getDate() is swapped for sysdate on Oracle.
        /// </summary>
        public void SetTaskAndMachineStatus(STATUS status, MACSTATUS macStatus)
        {
            string sql = "update ld_task set task_status = ?, last_start=getDate() where ld_task_idn = ?";
            if (((Database.Database)DBCache.db).IsOracle)
            {
                sql = sql.Replace("getDate()", "sysdate");
            }
            ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { (int)status, ID });
            sql = "update ld_task_machine set mac_status = ?, status_time=getDate() where ld_task_idn = ?";
            if (((Database.Database)DBCache.db).IsOracle)
            {
                sql = sql.Replace("getDate()", "sysdate");
            }
            ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { (int)macStatus, ID });
        }

        /// <summary>
        /// Treats the task as just started for the first time when NEXT_START is within 6 seconds
        /// of INITIAL_START. For example, 5000 ms apart gives true and 7000 ms apart gives false. A
        /// missing row or an exception also gives true. The reschedule type is returned only when
        /// the row is found.
        /// </summary>
        private static bool DoIsInitialStartedTask(int taskId, ref int rescheduleType)
        {
            try
            {
                string sql = "select INITIAL_START, NEXT_START, RESCHEDULE_TYPE from LD_TASK where LD_TASK_IDN=?";
                DataRow row = ((Database.Database)DBCache.db).ExecuteRowP(sql, new object[] { taskId });
                if (row != null)
                {
                    DateTime initial = DataRowExtension.GetDateTime(row, "INITIAL_START");
                    DateTime next = DataRowExtension.GetDateTime(row, "NEXT_START");
                    TimeSpan difference = next - initial;
                    rescheduleType = DataRowExtension.GetInt(row, "RESCHEDULE_TYPE");
                    return Math.Abs(difference.TotalMilliseconds) <= 6000d;
                }
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("", new object[] { ex.Message });
            }
            return true;
        }

        /// <summary>
        /// True only when the task has no time-zone value and its LAST_START is within 6 seconds of
        /// this machine's clock. A missing row or an exception gives false.
        /// </summary>
        private static bool DoIsRepeatedTaskStart(int taskId)
        {
            try
            {
                string sql = "select LAST_START, TIMEZONE_AWARE from LD_TASK where LD_TASK_IDN=?";
                DataRow row = ((Database.Database)DBCache.db).ExecuteRowP(sql, new object[] { taskId });
                if (row != null)
                {
                    DateTime lastStart = DataRowExtension.GetDateTime(row, "LAST_START");
                    string timeZone = DataRowExtension.GetString(row, "TIMEZONE_AWARE");
                    TimeSpan sinceStart = DateTime.Now - lastStart;
                    return string.IsNullOrEmpty(timeZone) && Math.Abs(sinceStart.TotalMilliseconds) <= 6000d;
                }
                return false;
            }
            catch (Exception ex)
            {
                RollingLog.Log("DoIsRepeatedTaskStart: exception - " + ex.Message, new object[0]);
                return false;
            }
        }

        public static bool IsInitialStartedTask(int taskId)
        {
            int rescheduleType = 0;
            return DoIsInitialStartedTask(taskId, ref rescheduleType);
        }

        private static bool IsInitialStartedTaskWithReturnRescheduleType(int taskId, ref int rescheduleType)
        {
            return DoIsInitialStartedTask(taskId, ref rescheduleType);
        }

        public static bool IsRepeatedTaskStart(int taskId)
        {
            return DoIsRepeatedTaskStart(taskId);
        }

        /// <summary>
        /// Runs only on an initial start. With reschedule type All every machine's stage is reset
        /// to -1; otherwise machines whose MAC_STATUS is 2 keep their stage.
        /// </summary>
        public static void ResetTaskMachineStage(int taskId)
        {
            int rescheduleType = 0;
            if (IsInitialStartedTaskWithReturnRescheduleType(taskId, ref rescheduleType))
            {
                if (rescheduleType == (int)ETask.RescheduleType.All)
                {
                    ((Database.Database)DBCache.db).ExecuteNonQueryP("update LD_TASK_MACHINE set STAGE=-1 where LD_TASK_IDN=?", new object[] { taskId });
                    return;
                }
                ((Database.Database)DBCache.db).ExecuteNonQueryP("update LD_TASK_MACHINE set STAGE=-1 where LD_TASK_IDN=? and MAC_STATUS<>?", new object[] { taskId, 2 });
            }
        }

        public bool IsInitialStartedTask()
        {
            return IsInitialStartedTask(ID);
        }

        public bool IsRepeatedTaskStart()
        {
            return IsRepeatedTaskStart(ID);
        }

        /// <summary>
        /// On an initial start, puts every machine of the task into TIMEZONE_WAITING and clears its
        /// stage, return code, message and package.
        /// </summary>
        public void SetTaskMachineTimeZoneAWareStatus()
        {
            if (IsInitialStartedTask())
            {
                string sql = "update ld_task_machine set mac_status = ?, stage=0, mac_retcode=0, retcode_message='', package_idn=0 where ld_task_idn = ?";
                ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { MACSTATUS.TIMEZONE_WAITING, ID });
            }
        }

        /// <summary>
        /// Marks one machine as waiting, with return code 1001.
        /// </summary>
        public void SetMachinePullAvailable(int iComputerIdn)
        {
            SetMachineStatus(iComputerIdn, MACSTATUS.WAITING, 1001u);
        }

        public void SetMachineStatus(int iComputerIdn, MACSTATUS status)
        {
            SetMachineStatus(iComputerIdn, status, 0u);
        }

        /// <summary>
        /// Updates one machine's status, return code and status time for this task.
        /// </summary>
        public void SetMachineStatus(int iComputerIdn, MACSTATUS status, uint iRetCode)
        {
            string sql = "update ld_task_machine set mac_status = ?, status_time=getDate(), mac_retcode = ? where ld_task_idn = ? and computer_idn = ?";
            if (((Database.Database)DBCache.db).IsOracle)
            {
                sql = sql.Replace("getDate()", "sysdate");
            }
            ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { (int)status, (int)iRetCode, ID, iComputerIdn });
        }

        /// <summary>
        /// Updates many machines, writing the ids into the SQL text as a comma-separated list of at
        /// most 1000 per statement; for example, 2500 ids take three updates of 1000, 1000 and 500.
        /// The initial-start check runs once for all chunks and also resets the stage fields. An
        /// exception is logged, and chunks already updated stay updated.
        /// </summary>
        public void SetMachineStatus(List<int> computerIdns, MACSTATUS status, uint iRetCode)
        {
            if (computerIdns == null || computerIdns.Count < 1)
            {
                return;
            }
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                IEnumerable<IEnumerable<int>> chunks = IEnumerableExtensions.Chunk(computerIdns, 1000);
                bool bIsInitialStarted = IsInitialStartedTask();
                chunks.ToList().ForEach(chunk =>
                {
                    string sql;
                    if (bIsInitialStarted)
                    {
                        sql = "update ld_task_machine set mac_status = ?, status_time=getDate(), stage=0, mac_retcode=?, retcode_message='', package_idn=0 where ld_task_idn = ? and computer_idn in (" + GenericListTools.ListToCSV(chunk.ToList()) + ")";
                    }
                    else
                    {
                        sql = "update ld_task_machine set mac_status = ?, status_time=getDate(), mac_retcode = ? where ld_task_idn = ? and computer_idn in (" + GenericListTools.ListToCSV(chunk.ToList()) + ")";
                    }
                    if (((Database.Database)DBCache.db).IsOracle)
                    {
                        sql = sql.Replace("getDate()", "sysdate");
                    }
                    ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { (int)status, (int)iRetCode, ID });
                });
                stopwatch.Stop();
                RollingLog.Log(string.Format("ETask.SetMachineStatus: Elapsed time to chunk computer idns and update the database was: [{0}]", stopwatch.Elapsed), new object[0]);
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETask.SetMachineStatus: Got an exception trying to update the database, exception was: [" + ex.Message + "]", new object[0]);
            }
        }

        /// <summary>
        /// Updates only the return code and status time, leaving the machine's status unchanged.
        /// </summary>
        public void SetMachineRetCode(int iComputerIdn, uint iRetCode)
        {
            string sql = "update ld_task_machine set status_time=getDate(), mac_retcode = ? where ld_task_idn = ? and computer_idn = ?";
            if (((Database.Database)DBCache.db).IsOracle)
            {
                sql = sql.Replace("getDate()", "sysdate");
            }
            ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { (int)iRetCode, ID, iComputerIdn });
        }

        /// <summary>
        /// A missing task row gives NOCHANGE; an unreadable value falls back to -1.
        /// </summary>
        public STATUS GetTaskStatus()
        {
            string sql = "select task_status as Status from ld_task where ld_task_idn = ?";
            DataRow row = ((Database.Database)DBCache.db).ExecuteRowP(sql, new object[] { ID });
            if (row == null)
            {
                return STATUS.NOCHANGE;
            }
            return (STATUS)DataRowExtension.GetEnum(row, "Status", -1);
        }

        public void SetTaskStatus(STATUS status)
        {
            string sql = "update ld_task set task_status = ? where ld_task_idn = ?";
            ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, new object[] { (int)status, ID });
        }

        /// <summary>
        /// A missing machine row gives NOCHANGE; an unreadable value falls back to -1.
        /// </summary>
        public MACSTATUS GetTaskMachineStatus(int iComputerIdn)
        {
            string sql = "select mac_status as MACStatus from ld_task_machine where ld_task_idn = ? and computer_idn = ?";
            DataRow row = ((Database.Database)DBCache.db).ExecuteRowP(sql, new object[] { ID, iComputerIdn });
            if (row == null)
            {
                return MACSTATUS.NOCHANGE;
            }
            return (MACSTATUS)DataRowExtension.GetEnum(row, "MACStatus", -1);
        }

        /// <summary>
        /// Each option leaves exactly one download mode in the run settings: plain download removes
        /// all three settings, pre-cache adds AllowPackagePreCache and stageOnly, and
        /// run-from-source adds RunFromSource. Unknown changes nothing. ClientPolicy must not be
        /// null.
        /// </summary>
        public void SetDownloadOption(ETask.DownloadOptions option)
        {
            switch (option)
            {
                case ETask.DownloadOptions.DownloadAndExectute:
                    ClientPolicy.RunInfo.RemoveSetting("stageOnly");
                    ClientPolicy.RunInfo.RemoveSetting("AllowPackagePreCache");
                    ClientPolicy.RunInfo.RemoveSetting("RunFromSource");
                    return;
                case ETask.DownloadOptions.PreCache:
                    ClientPolicy.RunInfo.AddSetting("AllowPackagePreCache", true);
                    ClientPolicy.RunInfo.AddSetting("stageOnly", true);
                    ClientPolicy.RunInfo.RemoveSetting("RunFromSource");
                    return;
                case ETask.DownloadOptions.RunFromSource:
                    ClientPolicy.RunInfo.RemoveSetting("stageOnly");
                    ClientPolicy.RunInfo.RemoveSetting("AllowPackagePreCache");
                    ClientPolicy.RunInfo.AddSetting("RunFromSource", true);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Plain download counts as enabled when neither pre-cache nor run-from-source is set; the
        /// other two read their own setting, and Unknown is always false.
        /// </summary>
        public bool GetDownloadOption(ETask.DownloadOptions option)
        {
            bool enabled = false;
            if (option == ETask.DownloadOptions.Unknown)
            {
                return enabled;
            }
            var settingMap = new[]
            {
                new { OptionType = ETask.DownloadOptions.PreCache, OptionValue = "AllowPackagePreCache" },
                new { OptionType = ETask.DownloadOptions.RunFromSource, OptionValue = "RunFromSource" }
            }.ToDictionary(t => t.OptionType);
            if (option == ETask.DownloadOptions.DownloadAndExectute)
            {
                enabled = !ClientPolicy.RunInfo.GetSettingBool("AllowPackagePreCache") && !ClientPolicy.RunInfo.GetSettingBool("RunFromSource");
            }
            else
            {
                enabled = ClientPolicy.RunInfo.GetSettingBool(settingMap[option].OptionValue);
            }
            return enabled;
        }

        /// <summary>
        /// UseDefaults defers to the stored default from GetDefaultAutoStartOption, which never
        /// returns UseDefaults itself.
        /// </summary>
        public enum AutoStartOptions
        {
            AutoStartUseDefaults = 0,
            AutoStartNever = 1,
            AutoStartCoreSyncOnly = 2,
            AutoStartAlways = 3
        }

        /// <summary>
        /// Picks which popup setting DeferralOption reads.
        /// </summary>
        private enum DeferralType
        {
            PreDownload = 0,
            PreDeploy = 1
        }

        public enum DownloadOptions
        {
            Unknown = 0,
            DownloadAndExectute = 1,
            RunFromSource = 2,
            PreCache = 3
        }

        /// <summary>
        /// Read together with queryIdn. Only DbQuery makes LoadReferencedItemsFromDB load the query
        /// object.
        /// </summary>
        public enum QueryType
        {
            None = 0,
            LdapQuery = 2,
            DbQuery = 1,
            DeviceGroup = 3,
            Scope = 401
        }

        /// <summary>
        /// Only All is tested in the shown code, for MultiTaskProtection and in
        /// ResetTaskMachineStage.
        /// </summary>
        public enum RescheduleType
        {
            Failed = 0,
            OffBusyCanceled = 1,
            All = 2,
            FailedRetrying = 3,
            None = 4
        }

        /// <summary>
        /// GetTaskType produces only Pull, PushPull or Push; DeliveryMethodTypeAsString names the
        /// first four values after Unknown.
        /// </summary>
        public enum TaskTypeEnum
        {
            Unknown = 0,
            PushPull = 1,
            Pull = 2,
            Push = 3,
            CustJob = 4,
            REPAIRPOLICY = 5,
            eDelivery = 6,
            eUpdate = 7,
            eCollectMachine = 8
        }
    }
}

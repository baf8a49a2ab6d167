/*
 * Manages agent behavior settings: named bags of name/value pairs that are loaded from and saved
 * to the AgentBehavior table, given defaults per behavior type, filtered for display by owner, and
 * turned into command-line switches. Static entry points usually create a throwaway AgentBehavior
 * and call an internal instance method, so database and static calls go through virtual wrappers
 * that a subclass can override. Saving runs in a fixed order. Save sets Default and Revision, then
 * SaveToDB reaches OnSaveToDB, which first applies type-specific upgrades of old pair layouts.
 * DoOnSaveToDB then turns the pilot group ID into a GUID, writes the row through the base class
 * and updates the stored default behavior ID. CreateCorrespondingRebootSettings is a one-way
 * migration that copies reboot pairs out of each Distribution and Patch setting into its own
 * reboot behavior.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Data;

using CyviVia.ManagementSuite.Database;
using CYVIVIA.LDCrypto.Facade;
using System.Xml;
using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Data.Utils;
using System.Collections;

namespace CyviVia.ManagementSuite.Data
{
    public class AgentBehavior : EAgentBehavior, BehaviorType
    {
        /// <summary>
        /// Backing field for OSType, which is written as an XML attribute when the behavior is
        /// serialized; null until something assigns it.
        /// </summary>
        private string _osType = null;
        /// <summary>
        /// Key type that EncryptString and DecryptString pass to CryptoHelper, so both directions
        /// must use this same value for a round trip to work.
        /// </summary>
        private const int KEY_TYPE_RC4_COMMON = 1;
        /// <summary>
        /// Pair names used as keys in the behavior's name/value list; the trailing tags group them
        /// by the settings page they belong to and, where marked, the platform that reads them.
        /// </summary>
        public const string REALTIME_EXTENSIONS             = "RealtimeExtensions";
        public const string VIRUSSCAN_EXTENSIONS            = "VirusScanExtensions";
        public const string SHOW_IN_SYSTEM_TRAY             = "ShowSystemTray";
        public const string ENABLE_REAL_TIME_FILE           = "RealTimeFileProtection";                 // realtime
        public const string ENABLE_REAL_TIME_UI             = "RealTimeUI";                             // realtime
        public const string ENABLE_REAL_TIME_UI_EX          = "RealTimeUIEx";                           // realtime
        public const string ENABLE_REAL_TIME_UI_ALWAYS      = "always";
        public const string ENABLE_REAL_TIME_UI_NEVER       = "never";
        public const string ENABLE_REAL_TIME_UI_WHEN_ACT_REQ= "OnlyWhenActionIsRequired";              // realtime
        public const string EXCLUDE_NETWORK_PATHS           = "ExcludeNetworkPaths";                    // realtime - mac
        public const string ALLOW_USER_DISABLE_RT           = "AllowUserDisableRT";                     // realtime
        public const string ENABLE_REAL_TIME_EMAIL          = "RealTimeMailProtection";                 // realtime
        public const string ENABLE_REAL_TIME_VBA            = "EnableRealTimeVBA";                      // realtime
        public const string ENABLE_REAL_TIME_SCRIPT         = "RealTimeScriptProtection";               // realtime - mac
        public const string ENABLE_WEB_ANTIVIRUS            = "WebProtection";                          // realtime - mac
        public const string ENABLE_PROACTIVE_DEFENSE        = "PDProtection";                           // realtime
        public const string ENABLE_ANTIHACKER               = "AntiHackerProtection";                   // realtime
        public const string ENABLE_RIGHTCLICK_SCAN          = "EnableRightClickScan";                   // realtime - mac
        public const string COMPLIANCE_SCAN_ON_FAIL         = "ComplianceScanOnFailure";                // realtime - mac
        public const string LTA_SCAN_ON_FAIL                = "LTAScanOnFailure";                       // realtime - mac
        public const string ENABLE_HEURISTICS               = "EnableHeuristics";                       // heuristics
        public const string ENABLE_EXTENDED_DB              = "EnableExtendedDB";                       // heuristics
        public const string ENABLE_CLEANUP_REGISTRY         = "EnableCleanupRegistry";                  // heuristics
        public const string SCAN_ARCHIVES                   = "ScanArchives";                           // heuristics - mac
        public const string SCAN_EXCLUDED_FILES_AND_DIRS    = "ExcludedFilesAndDirs";                   // heuristics - mac
        public const string SUSPICIOUS_OBJECTS_ACTION       = "SuspiciousObjectsAction";                // heuristics
        public const string INFECTED_OBJECTS_ACTION         = "InfectedObjectsAction";                  // heuristics
        public const string INFECTED_OBJECTS_ACTION_QUARANTINE = "CleanElseQuarantine";                 // heuristics
        public const string SCAN_ALL_FILES                  = "ScanAllFiles";                           // heuristics - mac
        public const string AV_QUARANTINE_FOLDER_ENABLED    = "QuarantineFolderLimitEnabled";           // quarantine
        public const string AV_QUARANTINE_FOLDER_LIMIT      = "QuarantineFolderLimit";                  // quarantine
        public const string AV_QUARANTINE_PURGE_ENABLED     = "QuarantineFilePurgeEnabled";             // quarantine
        public const string AV_QUARANTINE_MAX_FILE_AGE      = "QuarantineMaxFileAge";                   // quarantine
        public const string AV_BACKUP_PURGE_ENABLED         = "BackupFilePurgeEnabled";                 // quarantine
        public const string AV_BACKUP_MAX_FILE_AGE          = "BackupMaxFileAge";                       // quarantine
        public const string AV_RESTORE_SUSPICIOUS_OBJ_ENABLED = "AVRestoreSuspiciousObjEnabled";       // notifications
        public const string AV_RESTORE_INFECTED_OBJ_ENABLED = "AVRestoreInfectedObjEnabled";            // notifications
        public const string AV_RESTORE_PWD_REQUIRED         = "AVRestorePwdRequired";                   // notifications
        public const string AV_RESTORE_PWD                  = "AVRestorePwd";                           // notifications
        public const string AV_TRUSTITEMS_ENABLED           = "AVTrustItemsEnabled";                    // advanced
        public const string AV_UseActiveDisinfection        = "UseActiveDisinfection";                  // advanced
        public const string AV_PILOT                        = "AVPilot";                                // advanced
        public const string AV_SCHED_UPDATE_ENABLED         = "AVSchedUpdateEnabled";                   // scheduler
        public const string AV_SCHED_SCAN_ENABLED           = "AVSchedScanEnabled";                     // scheduler
        public const string AV_CPU_USAGE                    = "AVCPUUsage";                             // notifications
        public const string AV_IDLE_CPU_USAGE               = "AVIdleCPUUsage";                         // notifications
        public const string AV_USERS_DOWNLOAD_UPDATES       = "AVUsersCanDownloadUpdates";              // internet
        public const string AV_LOC_SCHED_COMMAND            = "AVLocalSchedCommand";                    // scheduler
        public const string AV_LOC_SCHED_PARAMETER          = "AVLocalSchedParameter";                  // scheduler
        public const string AV_LOC_SCHED_START_TIME_ENABLED = "AVLocalSchedStartTimeEnabled";           // scheduler
        public const string AV_LOC_SCHED_START_TIME_T       = "AVLocalSchedStartTimeT";                 // scheduler
        public const string AV_LOC_SCHED_FREQ_ENABLED       = "AVLocalSchedFreqEnabled";                // scheduler
        public const string AV_LOC_SCHED_FREQ_TYPE          = "AVLocalSchedFreqType";                   // scheduler
        public const string AV_LOC_SCHED_FREQ_VAL           = "AVLocalSchedFreqVal";                    // scheduler
        public const string AV_LOC_SCHED_FREQ_SECONDS       = "AVLocalSchedFreqSeconds";                // scheduler
        public const string AV_LOC_SCHED_BANDWIDTH_ENABLED  = "AVLocalSchedBandwidthEnabled";           // scheduler
        public const string AV_LOC_SCHED_BANDWIDTH_TYPE     = "AVLocalSchedBandwidthType";              // scheduler
        public const string AV_LOC_SCHED_BANDWIDTH_MACH     = "AVLocalSchedBandwidthMach";              // scheduler
        public const string AV_LOC_SCHED_BANDWIDTH_CLIENT_VAL = "AVLocalSchedBandwidthClientVal";       // scheduler
        public const string AV_LOC_SCHED_TIME_OF_DAY_ENABLED= "AVLocalSchedTimeOfDayEnabled";           // scheduler - mac flavor of randomized
        public const string AV_LOC_SCHED_TIME_OF_DAY_RANDOM_ENABLED = "LTAPITimeOfDayRandomEnabled";    // scheduler - windows flavor of randomized
        public const string AV_LOC_SCHED_TimeOfNextDayRandomEnabled = "LTAPITimeOfNextDayRandomEnabled";
        public const string AV_LOC_SCHED_START_HOUR_OF_DAY  = "AVLocalSchedStartHourOfDay";            // scheduler
        public const string AV_LOC_SCHED_END_HOUR_OF_DAY    = "AVLocalSchedEndHourOfDay";               // scheduler
        public const string AV_LOC_SCHED_DAY_OF_WEEK_ENABLED= "AVLocalSchedDayOfWeekEnabled";           // scheduler
        public const string AV_LOC_SCHED_START_DAY_OF_WEEK  = "AVLocalSchedStartDayOfWeek";             // scheduler
        public const string AV_LOC_SCHED_END_DAY_OF_WEEK    = "AVLocalSchedEndDayOfWeek";               // scheduler
        public const string AV_LOC_SCHED_DAY_OF_MONTH_ENABLED = "AVLocalSchedDayOfMonthEnabled";        // scheduler
        public const string AV_LOC_SCHED_START_DAY_OF_MONTH = "AVLocalSchedStartDayOfMonth";            // scheduler
        public const string AV_LOC_SCHED_END_DAY_OF_MONTH   = "AVLocalSchedEndDayOfMonth";              // scheduler
        public const string AV_LOC_SCHED_USER_ENABLED       = "AVLocalSchedUserEnabled";                // scheduler
        public const string LOC_SCHED_MACHINE_STATE         = "LocSchedMachineState";                   // scheduler
        public const string LOC_SCHED_LOGIN_EVENT           = "LocSchedUserLoginEvent";                 // scheduler
        public const string LOC_SCHED_RANDOM_DELAY          = "locSchedRandomDelayMinutes";             // scheduler
        public const string LOC_SCHED_MIN_DELAY             = "locSchedMinDelayMinutes";                // scheduler
        public const string AV_LOC_SCHED_IP_CHANGED_ENABLED = "AVLocalSchedIpChangedEnabled";           // scheduler
        public const string AV_ALTERNATE_UPDATE_SITES       = "AVAltUpdateSites";                       // internet
        public const string ALLOW_USER_SCHED_SCAN           = "AllowUserSchedScan";                     // scheduler
        public const string AV_BASES_DOWNLOAD_ORDER         = "BasesDownloadOrder";                     // AVUsersCanDownloadUpdates // Security Agent scheduler
        public const string AV_NOPEER                       = "nopeer";                                 // task alternatestagingsources // radio buttons
        public const string AV_NOREDIR                      = "noredir";                                // task alternatestagingsources // no clients
        public const string AV_CABLEVEL                     = "cablevel";                               // task alternatestagingsources // 0: a-b-c; 1: not c; 2: not a,b,c
        /// <summary>
        /// Suffixes appended to a base pair name to make one key per schedule, so
        /// LOC_SCHED_MACHINE_STATE + ScanScheduleSuffix gives "LocSchedMachineState_Scan", the key
        /// that UpgradeLocalTaskMachineState reads for local tasks.
        /// </summary>
        public const string ScanScheduleSuffix   = "_Scan";
        public const string UpdateScheduleSuffix  = "_Update";
        public const string RealTimeSuffix        = "_RealTime";
        public const string ManualScanSuffix      = "_Manual";

        public const string EnableNotifications = "EnableNotifications";
        public const string ShowApplicationIcon = "ShowApplicationIcon";
        public const string ShowApplicationIconInMenuBar = "MenuBar";
        public const string ShowApplicationIconInDock = "Dock";
        public const string ShowApplicationNoWhere = "Nowhere";
        public const string AutorunType = "AutorunType";
        public const string BatterySafe = "BatterySafe";

        public const string FirewallConfigurationXML = "FirewallConfigurationXML";
        public const string FirewallConfigurationOSType = "OSType";
        public const string FirewallConfigurationBlockAll = "BlockAll";
        public const string FirewallConfigurationEnable = "Enable";

        public enum TaskSettingsTypeEnum
        {
            Scan,
            Repair,
            ChangeSettings, Reboot, Uninstall, Install, 
            AddaptiveSettings
        }

        public enum FirewallType
        {
            WindowsXP, Vista, WindowsXPSP2, WindowsVista
        }

        public enum AntivirusSettingsOSType
        {
            Windows, Macintosh
        }

        public enum AntiviresMACShowType
        {
            MenuBar, Dock
        }

        /// <summary>
        /// Alias for Guid; XmlIgnore keeps the GUID from being serialized a second time under this
        /// name.
        /// </summary>
        [XmlIgnore]
        public string UniqueID
        {
            get { return Guid; }
            set { Guid = value; }
        }

        [XmlAttribute]
        public string OSType
        {
            get { return _osType; }
            set { _osType = value; }
        }

        public AgentBehavior()
            : base()
        {
        }

        /// <summary>
        /// Resolves a group reference to display text through a throwaway instance, so the lookup
        /// goes through the overridable ECustomGroup wrappers.
        /// </summary>
        public static string GetDistinguishedGroupName(string group)
        {
            CyviViaDatabase db = DBCache.db;
            AgentBehavior o = new AgentBehavior();
            return o.GetDistinguishedGroupNameInternal(group);
        }
        /// <summary>
        /// A numeric string is first checked against the two hard-coded vulnerability groups and
        /// otherwise looked up by integer ID, e.g. "15" becomes Find(15); anything else, such as a
        /// GUID, is looked up as a string. An unknown group gives "", not null.
        /// </summary>
        internal string GetDistinguishedGroupNameInternal(string group)
        {
            ECustomGroup cg;

            int iGroup = 0;
            if (Int32.TryParse(group, out iGroup))
            {

                if (iGroup == (int)HardCodedGroup.Alert)
                {
                    return DataStrings.Vulnerability_Alert;
                }
                else if (iGroup == (int)HardCodedGroup.Compliance)
                {
                    return DataStrings.Vulnerability_Compliance;
                }
                cg = ECustomGroup_Find_Wrapper(iGroup);
            }
            else
            {
                cg = ECustomGroup_Find_Wrapper(group);
            }
            if (cg == null)
            {
                return "";
            }
            return cg.GetDistinguishedName();
        }
        /// <summary>
        /// Override point for the integer-ID group lookup; by default it forwards to
        /// ECustomGroup.Find.
        /// </summary>
        internal virtual ECustomGroup ECustomGroup_Find_Wrapper(int groupID)
        {
            return ECustomGroup.Find(groupID);
        }
        internal virtual ECustomGroup ECustomGroup_Find_Wrapper(string groupID)
        {
            return ECustomGroup.Find(groupID);
        }

        /// <summary>
        /// Casts whatever EAgentBehavior.New creates for the type, so a type whose class is not an
        /// AgentBehavior raises InvalidCastException here.
        /// </summary>
        public static AgentBehavior GetNewBehavior(int behaviorType)
        {
            return (AgentBehavior)EAgentBehavior.New(behaviorType, true);
        }

        public static void GetBehaviorDefaults(AgentBehavior b)
        {
            b.LoadBehaviorDefaults();
        }
        /// <summary>
        /// Unknown and CV behaviors end up with no pairs at all, and Agent and Compliance start
        /// from a cleared list, so any values already present are discarded. Any other type reaches
        /// the default branch and throws, so each derived behavior class must override this method.
        /// </summary>
        public override void LoadBehaviorDefaults()
        {
            switch((BehaviorTypeEnum)BehaviorType)
            {                    
            case BehaviorTypeEnum.Unknown:
            case BehaviorTypeEnum.CV:
                values.Clear();
                break;
            case BehaviorTypeEnum.Agent:
            case BehaviorTypeEnum.Compliance:
                values.Clear();
                AddPair("showui", "false");
                AddPair("AllowUserCancelScan", "false");
                AddPair("AutoCloseTimeout", "60");
                AddPair("autofix", "true");
                AddPair("Compliance_ScanAfterNetworkEvent", "true");

                //LOAD DEFAULTS FOR "Distribution & Patch Settings"
                if (ID < 0)
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("LoadBehaviorDefaults() set default values for virtual app path and enable LDAP group only for a new distribution and patch setting");
                    AddPair("EnableLDAPGroup", true);

                    string virtualAppLocation = @"%programfiles%\CyviVia\VirtualApplications";
                    AddPair("VirtualizedApplicationLocation", virtualAppLocation);
                }

                AddPair("RepairPrompt", "");
                AddPair("AllowUserCancelRepair", "false");
                AddPair("AutoRepairTimeout", "60");
                AddPair("DefaultRepairTimeoutAction", "start");
                AddPair("CheckGroupScan", "false");
                // The legacy reboot pairs are added only while the database reports Mac agents
                // older than 9.6; if that query fails the check returns false and the pairs are
                // left out.
                if (IsMacClientOlderThan96Installed())
                {
                    AddPair("RebootAction", "");
                    AddPair("RebootMessage", DataStrings.RebootBehavior_DefaultRebootMsg);
                }
                AddPair("put", "true");

                //
                // For new modern scheduling system which will overwrite above settings
                //
                AddPair("OverrideScanSchedule", true);

                // Agent behaviors take their scan list from the patch settings store and fall back
                // to a fixed literal when that value is null or empty; Compliance behaviors get a
                // group and fixnow pair instead.
                if((BehaviorTypeEnum)BehaviorType == BehaviorTypeEnum.Agent)
                {
                    string scanTypes = GetPatchSettingsStringVal("ScanTypes");
                    if(string.IsNullOrEmpty(scanTypes))
                    {
                        scanTypes = "034";
                    }
                    AddPair("scan", scanTypes);
                }
                else
                {
                    AddPair("group", "-2");
                    AddPair("fixnow", "true");
                }
                //LOAD DEFAULTS FOR "Distribution & Patch Settings" regarding new scan schedule.
                PatchHelper.LoadDistAndPatchAddDefaultSchedulePairs(this);

                break;
            default:
                throw new Exception("Derived AgentBehavior class did not implement LoadBehaviorDefaults");
            }
        }
        /// <summary>
        /// Override point for reading a patch setting; by default it reads
        /// PatchSettings.GetStringValue.
        /// </summary>
        internal virtual string GetPatchSettingsStringVal(string valName)
        {
            return PatchSettings.GetStringValue(valName);
        }

        private static void SetSuffixPair(string key, string val)
        {

        }

        /// <summary>
        /// Resaves every behavior of every registered type except the listed ones, so each stored
        /// behavior goes through OnSaveToDB and its upgrade steps again.
        /// </summary>
        public static void ReSaveBehaviors(List<int> behaviorTypesToSkip)
        {
            AgentBehavior o = new AgentBehavior();
            o.ReSaveBehaviorsInternal(behaviorTypesToSkip, DBBehaviorType.BehaviorTypes.Keys);
        }
        /// <summary>
        /// Each type has its own try block, so an exception for one type is logged and the loop
        /// moves to the next type. Within a type, the first behavior whose save throws stops the
        /// remaining behaviors of that type.
        /// </summary>
        internal void ReSaveBehaviorsInternal(List<int> behaviorTypesToSkip,
                                Dictionary<int, DBBehaviorType>.KeyCollection behaviorTypes)
        {
            foreach (int key in behaviorTypes)
            {
                try
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("Resaving behaviors of type {0}",key);

                    // The skip check comes after the log call, so skipped types still show up in
                    // the log as being resaved.
                    if (behaviorTypesToSkip.Contains(key))
                    {
                        continue;   // don't resave these types for security reasons
                    }

                    // A sample instance is created only so that its runtime class can tell
                    // EnumerateInDB which rows and class to load.
                    EAgentBehavior sampleBehavior = EAgentBehavior_New_Wrapper(key);
                    List<Exportable> behaviors = EAgentBehavior_EnumerateInDB_Wrapper(sampleBehavior, DBLoadSaveLevel.Everything);
                    if (behaviors == null)
                    {
                        continue;
                    }

                    foreach (EAgentBehavior behavior in behaviors)
                    {
                        SaveAgentBehavior(behavior);
                    }
                }
                catch (Exception e)
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("Error resaving behaviors of type: {0}.  {1}", key, e.Message);
                }
            }
            return;
        }
        /// <summary>
        /// Override point for saving one behavior; by default it calls SaveToDB and returns its
        /// result.
        /// </summary>
        internal virtual string SaveAgentBehavior(EAgentBehavior ab)
        {
            return ab.SaveToDB();
        }
        internal virtual EAgentBehavior EAgentBehavior_New_Wrapper(int behaviorType)
        {
            return EAgentBehavior.New(behaviorType);
        }
        /// <summary>
        /// Enumerates through the sample's runtime type, not its declared type, so subclasses load
        /// as their own class.
        /// </summary>
        internal virtual List<Exportable> EAgentBehavior_EnumerateInDB_Wrapper(EAgentBehavior sample, DBLoadSaveLevel whatToLoad)
        {
            return Exportable.EnumerateInDB(sample.GetType(), whatToLoad);
        }

        /// <summary>
        /// Queries the database on every access. It returns the SubjectName of the first active
        /// CAIssuer row for the "LTA-IPSec-CA" application, and "" when there is no row or the
        /// query throws.
        /// </summary>
        public static string CACertName
        {
            get
            {
                string issuerSubjIssuerName = "LTA-IPSec-CA";
                string publisherName = "";
                try
                {
                    CyviViaDatabase db = DBCache.db;
                    DataTable dt = db.ExecuteDataTableP(@"select SubjectName from CAIssuer where Active != 0 AND Application = ?", issuerSubjIssuerName);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        publisherName = Convert.ToString(dt.Rows[0]["SubjectName"]);
                    }
                }
                catch
                {
                    // if there are any problems with the query, just return empty and keep going.
                }
                return publisherName;
            }
        }
        public static string CACertNVPName
        {
            get
            {
                return "IPSecIssuer";
            }
        }

        /// <summary>
        /// Keeps exactly one IPSecIssuer pair in step with the current CA subject: the first pair
        /// with that name is updated in place, and a new pair is added only if none exists.
        /// </summary>
        public void UpdateCACertPair()
        {
            bool foundPair = false;
            if (values == null)
            {
                return; // bug handling
            }
            foreach (NameValuePair kvp in values)
            {
                if (AgentBehavior.CACertNVPName == kvp.Name)
                {
                    kvp.Val = AgentBehavior.CACertName;
                    foundPair = true;
                    break;
                }
            }
            if (!foundPair)
            {
                AddPair(AgentBehavior.CACertNVPName, AgentBehavior.CACertName);
            }
        }

        /// <summary>
        /// Stops at the first compliance behavior that fails to save and returns false; behaviors
        /// earlier in the list keep their saved changes. A null list counts as success.
        /// </summary>
        public static bool ReSaveComplianceBehaviors()
        {
            bool success = true;
            ArrayList behaviors = GetBehaviors((int)BehaviorTypeEnum.Compliance);
            if (behaviors != null)
            {
                foreach (AgentBehavior ab in behaviors)
                {
                    ab.UpdateCACertPair();
                    if (!ab.Save())
                    {
                        success = false;
                        break;
                    }
                }
            }
            return success;
        }

        public string FormatAgentBehaviorForCommandline()
        {
            return FormatAgentBehaviorForCommandline(false);
        }
        /// <summary>
        /// Builds "/" + optional "ob:" + Prefix + "=" + identity, where identity is the Guid or,
        /// when Guid is null, the numeric ID. For example, prefix "X" with GUID "G" gives "/X=G",
        /// and "ob:" is inserted only when BehaviorType is greater than OSS.
        /// </summary>
        public string FormatAgentBehaviorForCommandline(bool leaveOffAgentBehavior)
        {
            string cmdline = "";
            if (!leaveOffAgentBehavior)
            {
                string prefix = Prefix;
                string val = "";
                if (Guid == null)
                {
                    val = ID.ToString();
                }
                else
                {
                    val = Guid;
                }
                cmdline = string.Format("/{0}{1}={2}", (BehaviorType > (int)BehaviorTypeEnum.OSS ? "ob:" : ""), prefix, val);
            }
            // Agent and Compliance behaviors also carry the core server: the first pair whose name
            // matches "coreserver" in any case adds " /coreserver=<value>", and later duplicates
            // are ignored.
            if (BehaviorType == (int)BehaviorTypeEnum.Agent || BehaviorType == (int)BehaviorTypeEnum.Compliance)
            {
                foreach (NameValuePair kvp in values)
                {
                    if (kvp.Name.ToLower().CompareTo("coreserver") == 0)
                    {
                        cmdline += " /coreserver=" + kvp.Val;
                        break;
                    }
                }
            }
            return cmdline;
        }


        /// <summary>
        /// Encrypts with CryptoHelper.EncryptWithCore and the shared key type; DecryptString uses
        /// CryptoHelper.Decrypt with the same key type to reverse it.
        /// </summary>
        public static string EncryptString(string val)
        {
            return CryptoHelper.EncryptWithCore(val, KEY_TYPE_RC4_COMMON);
        }

        public static string DecryptString(string val)
        {
            return CryptoHelper.Decrypt(val, KEY_TYPE_RC4_COMMON);
        }

        /// <summary>
        /// Returns the Settings column of the first ClientConfig row with the given name, or ""
        /// when the table is null or has no rows; further rows are ignored.
        /// </summary>
        public static string GetClientConfigSetting(string configname)
        {
            string returnValue = "";
            string sql = "SELECT * FROM ClientConfig WHERE Name = ?";
            DataTable result = DBCache.db.ExecuteDataTableP(sql, configname);
            if (result != null)
            {
                foreach (DataRow row in result.Rows)
                {
                    return row["Settings"].ToString();
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Stores the encrypted form under the name; read it back with GetUnEncryptedValue, not
        /// GetValue.
        /// </summary>
        public void AddPairEncrypted(string name, string val)
        {
            AddPair(name, EncryptString(val));
        }

        /// <summary>
        /// Encrypts the first pair named exactly "Password" (case-sensitive) in place. It does not
        /// check whether the value is already encrypted, so it must run once on plaintext only.
        /// </summary>
        public void UpgradePassword()
        {
            foreach (NameValuePair kvp in values)
            {
                if (kvp.Name == "Password")
                {
                    kvp.Val = EncryptString(kvp.Val);
                    break;
                }
            }
        }

        /// <summary>
        /// A missing pair gives null without calling DecryptString.
        /// </summary>
        public string GetUnEncryptedValue(string name)
        {
            string encrypted = GetValue(name);
            if (encrypted == null)
            {
                return null;
            }
            return DecryptString(encrypted);
        }

        /// <summary>
        /// Lta8021x behaviors come from PatchHelper instead of EAgentBehavior.New; every other type
        /// is cast to AgentBehavior.
        /// </summary>
        public static BehaviorType GetInstance(int behaviorType)
        {
            if (behaviorType == (int)BehaviorTypeEnum.Lta8021x)
            {
                return PatchHelper.Lta8021xBehavior_GetInstance();
            }
            else
            {
                return (AgentBehavior)EAgentBehavior.New(behaviorType);
            }
        }

        /// <summary>
        /// Reloads this instance's fields from its current database row. It does nothing for
        /// unsaved behaviors (ID of zero or less) or when the row has been deleted.
        /// </summary>
        public void Refresh()
        {
            if (ID <= 0)
                return;

            CyviViaDatabase db = DBCache.db;
            DataRow dr = FindRow(db, ID);
            if (dr == null)
                return;

            OnLoadFromDB(new RowHelper(dr), DBLoadSaveLevel.Everything);    // Important - needs to invoke virtual member because AgentBehavior.LoadBehaviorFromDataRow just calls OnLoadFromDB
        }

        /// <summary>
        /// Uses the shared DBCache connection.
        /// </summary>
        public static AgentBehavior Find(string name, int behaviorType)
        {
            CyviViaDatabase db = DBCache.db;
            return Find(db, name, behaviorType);
        }
        public static AgentBehavior FindWithGuid(int behaviorType, string guid)
        {
            CyviViaDatabase db = DBCache.db;
            return FindWithGuid(db, behaviorType, guid);
        }
        public static AgentBehavior FindWithGuid(CyviViaDatabase db, int behaviorType, string guid)
        {
            AgentBehavior o = new AgentBehavior();
            return o.FindWithGuidInternal(db, behaviorType, guid);
        }

        /// <summary>
        /// Returns null, never throws: an empty GUID, a load that finds nothing, a stored type that
        /// differs from the requested one, and any exception all give null. With Find_Unknown the
        /// real type is first read from the row with that GUID.
        /// </summary>
        internal AgentBehavior FindWithGuidInternal(CyviViaDatabase db, int behaviorType, string guid)
        {
            try
            {
                if (string.IsNullOrEmpty(guid))
                {
                    return null;
                }
                if (behaviorType == (int)BehaviorTypeEnum.Find_Unknown)
                {
                    behaviorType = DB_ExecuteScalarP_Wrapper(db, @"Select BehaviorType from AgentBehavior where Guid = ?", guid);
                }
                // The sample only supplies the runtime class for LoadFromDB; the cast throws for
                // non-AgentBehavior types, and that exception ends up in the catch below.
                AgentBehavior sampleBehavior = (AgentBehavior)EAgentBehavior_New_Wrapper(behaviorType);
                if (sampleBehavior.GetType() != null)
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("behavior type: {0}", sampleBehavior.GetType().ToString());
                }
                AgentBehavior behavior = (AgentBehavior)Exportable_LoadFromDB_Wrapper(sampleBehavior.GetType(), guid);
                if (behavior == null)
                {
                    return null;
                }
                // Guards against a GUID that belongs to another behavior type, for example when a
                // caller passes the wrong type for a known GUID.
                if (behavior.BehaviorType != behaviorType)
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("FindWithGuid found requested guid {0} but it did not match requested type {1}.  It was of type {2}.  Returning null.", guid, behaviorType, behavior.BehaviorType);
                    return null;
                }
                return behavior;
            }
            catch (Exception e)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("Exception trying to find with guid: {0} behavior type: {1} returning null, message: {2}", guid, behaviorType, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Override point for the scalar query that reads the stored behavior type.
        /// </summary>
        internal virtual int DB_ExecuteScalarP_Wrapper(CyviViaDatabase db, string sql, params object[] parameters)
        {
            return db.ExecuteScalarP(sql, parameters);
        }
        /// <summary>
        /// Override point for loading one behavior by class and GUID.
        /// </summary>
        internal virtual Exportable Exportable_LoadFromDB_Wrapper(Type type, string guid)
        {
            return Exportable.LoadFromDB(type, guid);
        }

        /// <summary>
        /// Matches name and type together, using the type's SelectPrefix (aliased e); with
        /// duplicate names only the first returned row is used, and no match gives null.
        /// </summary>
        public static AgentBehavior Find(CyviViaDatabase database, string name, int behaviorType)
        {
            AgentBehavior sampleBehavior = (AgentBehavior)EAgentBehavior.New(behaviorType);
            string sql = sampleBehavior.SelectPrefix + "where e.Name = ? and e.BehaviorType = ?";
            List<Exportable> result = Exportable.LoadFromDBWithSQL(sampleBehavior.GetType(), sql, name, Convert.ToInt32(behaviorType));
            if (result == null || result.Count == 0)
                return null;
            return result[0] as AgentBehavior;
        }

        [Obsolete("Finding agent behavior by index is obsolete. Try finding AgentBehavior by name instead: Find(string name, BehaviorTypeEnum behaviorType).")]
        public static AgentBehavior Find(int id)
        {
            return Find(id, 0);
        }

        private static DataRow FindRow(CyviViaDatabase database, int id)
        {
            DataRow dr = database.ExecuteRow("AgentBehavior", id);
            return dr;
        }

        /// <summary>
        /// Maps a numeric row ID to its guid column, which is trimmed, and then loads by GUID. A
        /// missing row or a blank GUID gives null, and the loaded object's type is not checked
        /// against behaviorType.
        /// </summary>
        [Obsolete("Finding agent behavior by index is obsolete. Try finding AgentBehavior by name instead: Find(string name, BehaviorTypeEnum behaviorType).")]
        public static AgentBehavior Find(int id, int behaviorType)
        {
            string sql = "Select guid from AgentBehavior a where a.AgentBehavior_Idn = ?";
            CyviViaDatabase db = DBCache.db;
            DataRow row = db.ExecuteRowP(sql, id);
            if (row == null)
            {
                return null;
            }
            string guid = row["guid"].ToString().Trim();
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }
            AgentBehavior sampleObject = (AgentBehavior)EAgentBehavior.New(behaviorType);
            return (AgentBehavior)Exportable.LoadFromDB(sampleObject.GetType(), guid);
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);

            if (BehaviorType == -1)
            {
                BehaviorType = 0; //backwards compatibility - new tasks were always saved as BehaviorType -1, which is an invalid type.
            }
        }
        /// <summary>
        /// Returns an ArrayList, not a typed list, so callers cast each item.
        /// </summary>
        public static ArrayList GetBehaviors(int behaviorType)
        {
            AgentBehavior o = new AgentBehavior();
            return o.GetBehaviorsInternal(behaviorType);
        }
        /// <summary>
        /// Four behavior types are built by PatchHelper and never go through the enumeration here;
        /// every other type is read from the database through a sample instance of its class.
        /// </summary>
        internal ArrayList GetBehaviorsInternal(int behaviorType)
        {
            ArrayList result;
            AgentBehavior sampleBehavior;
            List<Exportable> behaviors;
            switch ((BehaviorTypeEnum)behaviorType)
            {
                case BehaviorTypeEnum.EndpointSecurity:
                    return PatchHelper.EndpointSecurity_GetBehaviors(); 
                case BehaviorTypeEnum.Hips:
                    return PatchHelper.HipsState_GetBehaviors();
                case BehaviorTypeEnum.DeviceControl:
                    return PatchHelper.DeviceControl_GetBehaviors();
                case BehaviorTypeEnum.CyviViaFirewall:
                    return PatchHelper.CyviViaFirewall_GetBehaviors();
                default:
                    result = new ArrayList();
                    sampleBehavior = (AgentBehavior)EAgentBehavior_New_Wrapper(behaviorType);
                    behaviors = sampleBehavior.EnumerateInDB();
                    // The foreach casts each enumerated object to AgentBehavior, so any other
                    // class in the result raises InvalidCastException.
                    foreach (AgentBehavior behavior in behaviors)
                    {
                        result.Add(behavior);
                    }
                    return result;
            }
        }

        public static ListDictionary AgentBehaviorArrayListToListDictionary(ArrayList behaviors, 
                                                                            bool    scanGroupOnly)
        {
            AgentBehavior o = new AgentBehavior();
            return o.AgentBehaviorArrayListToListDictionaryInternal(behaviors, scanGroupOnly);
        }
        /// <summary>
        /// Keys the dictionary by Guid with ToString() as display text; a repeated Guid overwrites
        /// the earlier entry instead of adding a second one.
        /// </summary>
        internal ListDictionary AgentBehaviorArrayListToListDictionaryInternal(ArrayList behaviors, 
                                                                            bool    scanGroupOnly)
        {
            ListDictionary ld = new ListDictionary();
            foreach (AgentBehavior ab in behaviors)
            {
                if (ShouldAddToList(ab, PatchHelper.UserHasAdminRight(), scanGroupOnly))
                {
                    ld[ab.Guid] = ab.ToString();
                }
            }
            return ld;
        }

        /// <summary>
        /// Checks in order: the global no-filter flag accepts everything, unnamed behaviors are
        /// rejected, then the owner must be the current user, an admin, or OwnerID 1, which every
        /// user can see. When scanGroupOnly is set, behaviors without a "group" pair are rejected
        /// last.
        /// </summary>
        internal virtual bool ShouldAddToList(AgentBehavior ab, bool userIsAdmin, bool scanGroupOnly)
        {
            if (DoNotFilterBehaviorListForUser)
            {
                return true;
            }
            if (string.IsNullOrEmpty(ab.Name))
            {
                return false;
            }
            if (!(userIsAdmin || DBConsoleUser_IsMine_Wrapper(ab.OwnerID) || ab.OwnerID == 1))
            {
                return false;
            }
            if (scanGroupOnly && string.IsNullOrEmpty(ab.GetValue("group")))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Override point for the ownership check against the current console user.
        /// </summary>
        internal virtual bool DBConsoleUser_IsMine_Wrapper(int? ownerID)
        {
            return DBConsoleUser.IsMine(ownerID);
        }

        public static ListDictionary GetBehaviorsDictionary(int type)
        {
            ArrayList behaviors = GetBehaviors(type);
            ListDictionary ld = AgentBehaviorArrayListToListDictionary(behaviors, false);
            return ld;
        }

        /// <summary>
        /// Adds two in-memory CV entries keyed "-1" and "-2" with localized names; they are never
        /// saved and use negative IDs so they cannot match a stored row. A stored behavior with
        /// either of those GUIDs would be replaced in the dictionary.
        /// </summary>
        public static ListDictionary GetCVBehaviors()
        {
            ListDictionary ld = GetBehaviorsDictionary((int)BehaviorTypeEnum.CV);
            //insert 2 fake behaviors to act as "change settings" behavior values
            AgentBehavior ab = (AgentBehavior)EAgentBehavior.New((int)BehaviorTypeEnum.CV);
            ab.Name = DataStrings.AgentBehaviorName_ChangeSettings_None;
            ab.ID = -1;
            ab.Guid = "-1";
            ab.BehaviorType = (int)BehaviorTypeEnum.CV;
            ld[ab.Guid] = ab.ToString();

            ab = (AgentBehavior)EAgentBehavior.New((int)BehaviorTypeEnum.CV);
            ab.Name = DataStrings.AgentBehaviorName_RemoveCVOverrides;
            ab.ID = -2;
            ab.Guid = "-2";
            ab.BehaviorType = (int)BehaviorTypeEnum.CV;
            ld[ab.Guid] = ab.ToString();

            
            return ld;
        }

        /// <summary>
        /// Looks up by GUID with type -1 and returns "" when nothing matches.
        /// </summary>
        public static string FormatAgentBehaviorForCommandline(string guid, bool leaveOffAgentBehavior)
        {
            AgentBehavior behavior = FindWithGuid(-1, guid);
            if (behavior == null)
            {
                return "";
            }
            return behavior.FormatAgentBehaviorForCommandline(leaveOffAgentBehavior);
        }

        /// <summary>
        /// A behavior with no Guid has never been saved, so nothing is deleted and false is
        /// returned.
        /// </summary>
        public bool Delete()
        {
            if (string.IsNullOrEmpty(Guid))
            {
                return false;
            }
            DeleteFromDB();
            return true;
        }
        public bool IsTitleUnique()
        {
            return true;
        }
        /// <summary>
        /// Saves with the current Default flag, so the default state stays as it is.
        /// </summary>
        public bool Save()
        {
            return Save(Default);
        }
        public void ClearValues()
        {
            values.Clear();
        }

        /// <summary>
        /// Replaces a numeric PilotGroup value with the matching CustomGroup GUID, e.g. "42"
        /// becomes the Guid of row 42. A value that is not numeric, or a number with no matching
        /// row, is left unchanged.
        /// </summary>
        internal virtual void FixupPilotGroupReference()
        {
            string pilotGroup = GetValue("PilotGroup");
            int groupID;
            if (!String.IsNullOrEmpty(pilotGroup) && int.TryParse(pilotGroup, out groupID))
            {
                DataRow customGroup = DB_ExecuteRowP_Wrapper("Select Guid from CustomGroup where CustomGroup_Idn = ?", groupID);
                if (customGroup != null)
                {
                    pilotGroup = customGroup.GetString("Guid");
                    AddPair("PilotGroup", pilotGroup);
                }
            }
        }

        /// <summary>
        /// Override point for single-row queries against the shared database.
        /// </summary>
        internal virtual DataRow DB_ExecuteRowP_Wrapper(string sql, params object[] parameters)
        {
            return DBCache.db.ExecuteRowP(sql, parameters);
        }

        /// <summary>
        /// Adds VirtualizedApplicationLocation only when the pair is missing entirely (null); an
        /// empty value is kept. The value comes from the SWD VirtualAppsPath attribute of the
        /// default Windows agent configuration, and nothing changes if that XML cannot be found.
        /// </summary>
        private void HandleUpgradeVirtualApplicationPathSetting()
        {
            //8.8 client changed to check this key (8.7 did not check it)
            //this could be from ad.
            string sVirtAppLoc = GetValue("VirtualizedApplicationLocation");
            if (sVirtAppLoc == null)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("HandleUpgradeVirtualApplicationPathSetting()");

                //tag value is missing, get from default Windows agent configuration
                XmlDocument settingsXml = CyviVia.ManagementSuite.Data.Utils.UpgradeHelper.GetSettingsXmlFromDefaultWindowsAgentConfiguration();
                if (settingsXml == null)
                {
                    return;
                }
                string sRegPathSWD = CyviVia.ManagementSuite.Data.Utils.XMLHelper.GetAttributeValueFromXmlDoc(settingsXml,
                                        "SWD",
                                        "VirtualAppsPath");
                SetPair("VirtualizedApplicationLocation", sRegPathSWD);
            }
        }
        /// <summary>
        /// Maps the configuration's DisableLdapGroupEnumeration to EnableLDAPGroup with the sense
        /// reversed: only "0" gives true, and any other value, including a missing attribute, gives
        /// false. It runs only when the pair is missing.
        /// </summary>
        private void HandleUpgradeDisableLDAPEnumerationSetting()
        {
            //win7 client changed to check this key (winxp did not check it)
            //this could be from ad.
            string sDisableLDAP = GetValue("EnableLDAPGroup");

            if (sDisableLDAP == null)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("HandleUpgradeDisableLDAPEnumerationSetting()");

                //tag value is missing, get from default Windows agent configuration
                XmlDocument settingsXml = CyviVia.ManagementSuite.Data.Utils.UpgradeHelper.GetSettingsXmlFromDefaultWindowsAgentConfiguration();
                if (settingsXml == null)
                {
                    return;
                }
                string sRegPathSWD = CyviVia.ManagementSuite.Data.Utils.XMLHelper.GetAttributeValueFromXmlDoc(settingsXml,
                                        "SWD",
                                        "DisableLdapGroupEnumeration");
                SetPair("EnableLDAPGroup", string.Compare(sRegPathSWD, "0") == 0);
            }
        }

        /// <summary>
        /// Moves a pre-9.6 state pair to the new format. The old key is removed before parsing, so
        /// a value that does not parse is dropped with nothing put in its place. A parsed value is
        /// stored as the flag integer under "MachineState"+suffix.
        /// </summary>
        private void UpgradeLocalTaskMachineState(string suffix)
        {
            string val = GetValue(LOC_SCHED_MACHINE_STATE + suffix);
            if (val != null)
            {
                RemovePair(LOC_SCHED_MACHINE_STATE + suffix);
                LocalSchedulerItem.OldMachineLockedStateEnum oldEnum;
                if (Enum.TryParse<LocalSchedulerItem.OldMachineLockedStateEnum>(val, out oldEnum))
                {
                    LocalSchedulerItem.MachineLockedStateFlags newEnum = LocalSchedulerItem.OldMachineStateToNew(oldEnum);
                    SetPair("MachineState" + suffix, ((int)newEnum));
                    // The readable copy has no suffix, so when several suffixes are converted in
                    // one save it holds the last one converted.
                    SetPair("MachineState_Readable", newEnum.ToString());
                }
            }
        }

        /// <summary>
        /// The absence of PatchSchedule_Timed_Enabled is used as the sign of pre-9.6 schedule data.
        /// The pilot group state key is converted first, then the default schedule pairs are added.
        /// </summary>
        private void UpgradeTo96ScheduleItems()
        {
            if (GetValue("PatchSchedule_Timed_Enabled") == null)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("upgrade from pre-9.6 local scheduler data");

                UpgradeLocalTaskMachineState("PilotGroup");

                PatchHelper.LoadDistAndPatchAddDefaultSchedulePairs(this);
            }
        }

        /// <summary>
        /// Upgrades run before every save so stored data always reaches the current pair layout.
        /// Agent behaviors get three steps; LocalTask behaviors convert the scan and update
        /// machine-state keys, e.g. "LocSchedMachineState_Update" becomes "MachineState_Update".
        /// </summary>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            if (BehaviorType == (int)BehaviorTypeEnum.Agent)
            {
                //Bug 26115 - once, when deploying a new behavior using a patch wizard which had the following bits of code inside it, I noticed values being set on the behavior that were the wrong revision.
                // it shouldn't happen again, but I wasn't able to figure out what was going on and it's just as well to keep old value near save time until we can verify patchwizard changes are stable?

                HandleUpgradeVirtualApplicationPathSetting();
                HandleUpgradeDisableLDAPEnumerationSetting();
                UpgradeTo96ScheduleItems();
            }
            else if (BehaviorType == (int)BehaviorTypeEnum.LocalTask)
            {
                UpgradeLocalTaskMachineState(ScanScheduleSuffix);
                UpgradeLocalTaskMachineState(UpdateScheduleSuffix);
            }

            DoOnSaveToDB(DBCache.db);
        }
        /// <summary>
        /// The pilot group ID is turned into a GUID before writing so the stored row holds the
        /// GUID. A failed write throws; Save catches that and returns false.
        /// </summary>
        internal void DoOnSaveToDB(CyviViaDatabase db)
        {
            FixupPilotGroupReference();

            if (!InternalSaveToDB(db))
            {
                throw new Exception(@"SaveToDB failed");
            }

            // Keeps the per-type default pointer consistent: a default behavior registers its
            // Guid, and one that was default when loaded but no longer is clears the pointer with
            // "".
            if (Default)
            {
                EAgentBehavior_SetDefaultBehaviorID_Wrapper(BehaviorType,Guid);
            }
            else
            {
                if (_previousExportable != null && ((AgentBehavior)_previousExportable).Default)
                {
                    // someone edited us from default to not default
                    EAgentBehavior_SetDefaultBehaviorID_Wrapper(BehaviorType, "");
                }
            }
        }
        /// <summary>
        /// Override point for storing the default behavior ID of a type.
        /// </summary>
        internal virtual bool EAgentBehavior_SetDefaultBehaviorID_Wrapper(int behaviorType, string defID)
        {
            return EAgentBehavior.SetDefaultBehaviorID(behaviorType, defID);
        }

        /// <summary>
        /// Revision is incremented before the write and stays incremented even if the save fails.
        /// Success means the save did not throw and Guid is now non-empty; exceptions are logged
        /// and give false.
        /// </summary>
        public virtual bool Save(bool makeDefault)
        {
            Default = makeDefault;
            ++Revision;
            try
            {
                DoSaveToDB();
                return !string.IsNullOrEmpty(Guid);
            }
            catch (Exception ex)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Always saves at the Everything level.
        /// </summary>
        public virtual string DoSaveToDB()
        {
            return SaveToDB(DBLoadSaveLevel.Everything);
        }

        /// <summary>
        /// Swaps the last three characters for "zip" whatever they are, e.g. "pkg.cab" becomes
        /// "pkg.zip". A path of three characters or fewer gets ".zip" appended instead, so "abc"
        /// becomes "abc.zip".
        /// </summary>
        public string FilePathZip(string filepath)
        {
            string zipFilepath = filepath;
            if (zipFilepath.Length > 3)
            {
                zipFilepath = zipFilepath.Substring(0, zipFilepath.Length - 3) + "zip";
            }
            else
            {
                zipFilepath = filepath + ".zip";
            }
            return zipFilepath;
        }
        public bool UserHasEditRight() 
        {
            return UserHasEditRight(false);
        }
        /// <summary>
        /// Synced behaviors are never editable here. OwnerID -1 forces the owner check off.
        /// ignoreOwnerDoNotFilter is true only when the owner is still being checked and OwnerID is
        /// 1; the final decision is made by PatchHelper.
        /// </summary>
        public virtual bool UserHasEditRight(bool ignoreOwner)
        {
            if (SyncEnabled == SyncEnabledEnum.Synced)
            {
                return false;
            }
            //if ownerID is -1, it's a pre-installed task, allow anyone to edit regardless of the owner settings.
            if (OwnerID == -1)
            {
                ignoreOwner = true;
            }
            bool ignoreOwnerDoNotFilter = !ignoreOwner && OwnerID == 1;  //my task/known behavior type only applies to regular behaviors
            return PatchHelper.OldBehavior_UserHasEditRight((BehaviorTypeEnum)BehaviorType, OwnerID, ignoreOwner, ignoreOwnerDoNotFilter);
        }
        /// <summary>
        /// The core sync service may always import; everyone else needs edit rights for this
        /// behavior type.
        /// </summary>
        public override bool HasImportRight
        {
            get
            {
                if (Exportable.I_Am_CoreSyncService)
                {
                    return true;
                }
                return PromissionHelper.HasBehaviorSettingsEidtRight(BehaviorType);
            }
        }

        /// <summary>
        /// Deep-copies by exporting to bytes and importing as the same runtime type. It then resets
        /// identity (ID -1, null Guid, revision 0) so the next save creates a new row, and marks
        /// the copy as not default and not synced while keeping the owner.
        /// </summary>
        public virtual AgentBehavior MakeCopy()
        {
            AgentBehavior newBr = Exportable_ImportFromByteArray();
            if (newBr == null)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("AgentBehavior.MakeCopy failed to find id {0}", ID);
                return null;
            }

            newBr.Owner = Owner;
            newBr.OwnerID = OwnerID;
            newBr.ID = -1;
            newBr.Guid = null;
            newBr.LastSavedBy = null;
            newBr.Revision = 0;
            newBr.Name = String.Format(DataStrings.Name_CopyOfAgentBehavior, Name);
            newBr.SyncEnabled = SyncEnabledEnum.No;
            newBr.Default = false;

            return newBr;
        }
        /// <summary>
        /// Override point for the serialize and deserialize round trip that MakeCopy uses.
        /// </summary>
        internal virtual AgentBehavior Exportable_ImportFromByteArray()
        {
            return (AgentBehavior)Exportable.ImportFromByteArray(ExportToByteArray(), GetType());
        }

        /// <summary>
        /// Parses BehaviorXML as this instance's own class first. If that throws and this is a
        /// subclass, it retries as plain AgentBehavior and logs at most the first 100 characters of
        /// the XML. If the retry throws too, it returns without copying any values.
        /// </summary>
        protected override void OnDeserializeBehaviorXML()
        {
            EAgentBehavior usableObject = null;

            //Bug 40729
            //Deserializing as custom type first because since this is from the core, we know what we expect it to be.
            try
            {
                usableObject = (EAgentBehavior)Exportable.ImportFromString(BehaviorXML, GetType());
            }
            catch (Exception)
            {
                if (GetType() != typeof(AgentBehavior))
                {
                    try
                    {
                        CyviVia.ManagementSuite.Database.RollingLog.Log("AgentBehavior.OnDeserializeBehaviorXML: XML ('{2}...') for behavior guid '{3}' isn't of expected type {0}.  Trying {1}",
                            GetType(), typeof(AgentBehavior), BehaviorXML.Substring(0, Math.Min(100, BehaviorXML.Length)), Guid);
                        usableObject = (EAgentBehavior)Exportable.ImportFromString(BehaviorXML, typeof(AgentBehavior));
                    }
                    catch (Exception exc)
                    {
                        CyviVia.ManagementSuite.Database.RollingLog.Log("That type didn't work either.  {0}", exc.Message);
                        return;
                    }
                }
            }
            if (usableObject == null)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("BehaviorXML deserialized to NULL for ID: {0}, type: {1} BehaviorXML:{2}", ID, GetType().ToString(), BehaviorXML);
            }
            CopyValues(usableObject);
        }

        /// <summary>
        /// Rejects a null or empty Name before touching the database. Any exception from the base
        /// save is stored in _lastErrorMessage and logged, and false is returned.
        /// </summary>
        internal virtual bool InternalSaveToDB(CyviViaDatabase db)
        {
            try
            {
                if (Name == null || Name.Length == 0)
                {

                    CyviVia.ManagementSuite.Database.RollingLog.Log("AgentBehavior.Save failure: Name cannot be empty");
                
                    return false;
                }

                Base_OnsaveToDB_Wrapper(false, DBLoadSaveLevel.Everything);

                return true;
            }
            catch (Exception e)
            {
                _lastErrorMessage = e.ToString();

                CyviVia.ManagementSuite.Database.RollingLog.Log("AgentBehavior.Save: " + e.ToString());

                return false;
            }
        }
        /// <summary>
        /// Override point for the base-class write.
        /// </summary>
        internal virtual void Base_OnsaveToDB_Wrapper(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            base.OnSaveToDB(false, DBLoadSaveLevel.Everything);
        }

        /// <summary>
        /// Display text: the owner's name is added through DataStrings.AppendOwnerName only when
        /// the behavior belongs to someone other than the current console user and Owner is set.
        /// </summary>
        public override string ToString()
        {
            if (OwnerID != DBConsoleUser_CurrentUser_ID_Wrapper() && !string.IsNullOrEmpty(Owner))
            {
                return String.Format(DataStrings.AppendOwnerName, Name, Owner);
            }
            else
            {
                return Name;
            }
        }
        /// <summary>
        /// Override point for reading the current console user's ID.
        /// </summary>
        internal virtual int DBConsoleUser_CurrentUser_ID_Wrapper()
        {
            return DBConsoleUser.CurrentUser.ID;
        }

        /// <summary>
        /// Creates the settings for the new 16.1 reboot task type.  Existing reboot settings are on
        /// the distrbution and patch setting type.  Every instance of a behavior where this was 
        /// configured will now be set here.
        /// </summary>
        public static void CreateCorrespondingRebootSettings()
        {
            try
            {
                // The whole migration shares one try block, so an exception on any setting ends
                // the loop and leaves later settings unprocessed.
                ArrayList patchAndDistSettings = GetBehaviors((int)BehaviorTypeEnum.Agent);
                if (patchAndDistSettings == null)
                {
                    return;
                }

                CyviVia.ManagementSuite.Database.RollingLog.Log("Creating corresponding reboot agent settings...");
                foreach (AgentBehavior patchAndDistSetting in patchAndDistSettings)
                {
                    // we only care about settings where reboot settings were in use.
                    if (patchAndDistSetting.GetValue("DefaultRebootTimeoutAction") != null)
                    {
                        // The derived GUID links each reboot behavior to its source, e.g. "ABC"
                        // gives "ABC_REBOOT", so a second run finds it and skips the source.
                        string guid = String.Format("{0}_REBOOT", patchAndDistSetting.Guid);

                        //check if we already created the behavior from this settings,
                        //if there are multiple tasks sharing a single distribution settings
                        //each of the tasks map to the behavior created here.
                        AgentBehavior rebootSetting = FindWithGuid((int)BehaviorTypeEnum.RebootAgent, guid);
                        if (rebootSetting != null)
                        {
                            continue;
                        }

                        //create the 1:1 mapping to the behavior.
                        rebootSetting = GetNewBehavior((int)BehaviorTypeEnum.RebootAgent);
                        rebootSetting.Name = patchAndDistSetting.Name;
                        rebootSetting.Guid = guid;
                        rebootSetting.OwnerID = patchAndDistSetting.OwnerID;
                        rebootSetting.Owner = patchAndDistSetting.Owner;
                        // An empty or missing RebootAction becomes "ifneeded".
                        rebootSetting.AddPair("RebootAction", string.IsNullOrEmpty(patchAndDistSetting.GetValue("RebootAction")) ? "ifneeded" : patchAndDistSetting.GetValue("RebootAction"));
                        rebootSetting.AddPair("SuppressWURebootMsg", patchAndDistSetting.GetBool("SuppressWURebootMsg"));
                        
                        // With no reboot message the prompt is turned off and the localized
                        // default message is stored, so the pair is never empty.
                        if (string.IsNullOrEmpty(patchAndDistSetting.GetValue("RebootMessage")))
                        {
                            rebootSetting.AddPair("EnablePrompt", false);
                            rebootSetting.AddPair("RebootMessage", DataStrings.RebootBehavior_DefaultRebootMsg);
                        }
                        else
                        {
                            rebootSetting.AddPair("EnablePrompt", true);
                            rebootSetting.AddPair("RebootMessage", patchAndDistSetting.GetValue("RebootMessage"));
                        }

                        // Deferral is allowed only when snoozeCount is positive. The total
                        // deferral time is interval times count, with the interval defaulting to
                        // 1, so an interval of 3600 and a count of 3 give 10800. The maximum
                        // timeout is the larger of that total and seven times
                        // Consts.SecondsInADay.
                        if (patchAndDistSetting.GetIntValue("snoozeCount", 0) > 0)
                        {
                            rebootSetting.AddPair("AllowUserDeferReboot", true);
                            int allowUserDeferReboot = patchAndDistSetting.GetIntValue("snoozeInterval", 1)
                                                       * patchAndDistSetting.GetIntValue("snoozeCount");
                            rebootSetting.AddPair("AllowUserDeferRebootTimeout", allowUserDeferReboot);
                            rebootSetting.AddPair("AutoRbMaxTimeout", Math.Max(Consts.SecondsInADay * 7, allowUserDeferReboot));
                        }
                        else
                        {
                            rebootSetting.AddPair("AllowUserDeferReboot", false);
                            rebootSetting.AddPair("AllowUserDeferRebootTimeout", Consts.SecondsInADay * 3);
                        }
                        rebootSetting.AddPair(AgentBehavior.SHOW_IN_SYSTEM_TRAY, false);
                        
                        bool rebootIfNoOneLoggedIn = patchAndDistSetting.GetBool("RebootIfNoOneLoggedIn");
                        // Automatic reboot needs both a positive AutoRebootTimeout and a timeout
                        // action of exactly "reboot"; either alone is not enough.
                        bool autoReboot = patchAndDistSetting.GetIntValue("AutoRebootTimeout", 0) > 0 &&
                            patchAndDistSetting.GetValue("DefaultRebootTimeoutAction") == "reboot";

                        if (rebootIfNoOneLoggedIn || autoReboot)
                        {
                            rebootSetting.AddPair("EnableAutoReboot", true);
                            rebootSetting.AddPair("AutoRbNoOneLoggedInSelected", rebootIfNoOneLoggedIn);
                            rebootSetting.AddPair("AutoRbNoOneLoggedInTimeout", 180); //3 minutes - the old behavior check user per minute

                            if (autoReboot)
                            {
                                rebootSetting.AddPair("AutoRbUserNoResponseSelected", true);
                                rebootSetting.AddPair("AutoRbUserNoResponseTimeout", patchAndDistSetting.GetIntValue("AutoRebootTimeout"));
                            }
                        }
                        else
                        {
                            rebootSetting.AddPair("EnableAutoReboot", false);
                        }

                        rebootSetting.AddPair("RbMaintEnable", patchAndDistSetting.GetBool("maintEnable"));
                        // Maintenance window times and weekday pairs are copied only when
                        // maintEnable is true; otherwise only the disabled flag is carried over.
                        if (patchAndDistSetting.GetBool("maintEnable"))
                        {
                            rebootSetting.AddPair("RbMaintTodStart", patchAndDistSetting.GetValue("maintTodStart"));
                            rebootSetting.AddPair("RbMaintDuration", patchAndDistSetting.GetValue("maintDuration"));
                            rebootSetting.AddPair("RbMaintSunday", patchAndDistSetting.GetValue("maintSunday"));
                            rebootSetting.AddPair("RbMaintMonday", patchAndDistSetting.GetValue("maintMonday"));
                            rebootSetting.AddPair("RbMaintTuesday", patchAndDistSetting.GetValue("maintTuesday"));
                            rebootSetting.AddPair("RbMaintWednesday", patchAndDistSetting.GetValue("maintWednesday"));
                            rebootSetting.AddPair("RbMaintThursday", patchAndDistSetting.GetValue("maintThursday"));
                            rebootSetting.AddPair("RbMaintFriday", patchAndDistSetting.GetValue("maintFriday"));
                            rebootSetting.AddPair("RbMaintSaturday", patchAndDistSetting.GetValue("maintSaturday"));
                        }

                        // Deferred applications are stored as indexed pairs from 0 to
                        // DeferAppCount minus 1, so the count must be copied together with every
                        // index.
                        int deferAppCount = patchAndDistSetting.GetIntValue("DeferAppCount");
                        rebootSetting.AddPair("DeferAppCount", deferAppCount);
                        for (int i = 0; i < deferAppCount; i++)
                        {
                            rebootSetting.AddPair("DeferApp_" + i, patchAndDistSetting.GetValue("DeferApp_" + i));
                            rebootSetting.AddPair("DeferAppFlags_" + i, patchAndDistSetting.GetValue("DeferAppFlags_" + i));
                        }

                        // The reboot behavior is saved before anything is removed from the source;
                        // if this save throws, the source keeps all of its reboot pairs.
                        rebootSetting.SaveToDB();
                        CyviVia.ManagementSuite.Database.RollingLog.Log("\tcreated {0}: {1}", rebootSetting.Guid, rebootSetting.Name);

                        // RebootAction and RebootMessage stay on the source while Mac agents older
                        // than 9.6 still exist, matching the defaults that LoadBehaviorDefaults
                        // adds in that case.
                        if (!patchAndDistSetting.IsMacClientOlderThan96Installed())
                        {
                            //delete the reboot settings from patch and dist if Mac agent 9.5 or older does not exist
                            CyviVia.ManagementSuite.Database.RollingLog.Log("Mac legacy clients do not exist, removing RebootAction and RebootMessage from 'Distribution and Patch' settings.");
                            patchAndDistSetting.RemovePair("RebootAction", true);
                            patchAndDistSetting.RemovePair("RebootMessage", true);
                        }

                        patchAndDistSetting.RemovePair("RebootIfNoOneLoggedIn", true);
                        patchAndDistSetting.RemovePair("snoozeInterval", true);
                        patchAndDistSetting.RemovePair("snoozeCount", true);
                        patchAndDistSetting.RemovePair("AllowUserCancelReboot", true);
                        patchAndDistSetting.RemovePair("DefaultRebootTimeoutAction", true);
                        patchAndDistSetting.RemovePair("AutoRebootTimeout", true);
                        patchAndDistSetting.RemovePair("SuppressWURebootMsg", true);

                        patchAndDistSetting.SaveToDB();
                        CyviVia.ManagementSuite.Database.RollingLog.Log("\tremoved reboot settings from {0}: {1}", patchAndDistSetting.Guid, patchAndDistSetting.Name);
                    }
                }
            }
            catch (Exception exc)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log("Error creating reboot settings and resaving 'Distribution and Patch' settings.: {0}", exc.Message);
            }
        }

        /// <summary>
        /// Counts computers whose OS type starts with MAC, APPLE or MACHINE and whose CBA8_Files
        /// version compares below '9.6'. Any positive count gives true, and a query error gives
        /// false.
        /// </summary>
        public virtual bool IsMacClientOlderThan96Installed()
        {
            string sql = "select count(*) from computer c, Operating_System os, CBA8_Files cba where c.Computer_Idn = os.Computer_Idn and os.Computer_Idn = cba.Computer_Idn and (os.OSType LIKE 'MAC%' or os.OSType LIKE 'APPLE%' or os.OSType LIKE 'MACHINE%') and cba.Version < '9.6'";
            try
            {
                CyviViaDatabase db = DBCache.db;
                int val = db.ExecuteScalar(sql);
                return val > 0;
            }
            catch
            {
                return false;
            }
        }
        internal virtual bool IsMacClientOlderThan96Installed_UsedInUnitTest()
        {
            return IsMacClientOlderThan96Installed();
        }

        /// <summary>
        /// Works out admin status for the given console user and filters with it.
        /// </summary>
        public static ArrayList GetSelectedBehaviors(int behaviorType, int consoleUserIdn)
        {
            return GetSelectedBehaviors(behaviorType, consoleUserIdn, Task.IsAdministrator(DBCache.db, consoleUserIdn));
        }

        /// <summary>
        /// Cast throws if any behavior returned is not an AgentBehavior.
        /// </summary>
        public static List<AgentBehavior> GetSelectedBehaviorsInList(int behaviorType, int consoleUserIdn, bool bIsAdmin)
        {
            var o = GetSelectedBehaviors(behaviorType, consoleUserIdn, bIsAdmin);
            return o.Cast<AgentBehavior>().ToList();
        }

        /// <summary>
        /// Sorts the loaded list in place, then keeps only behaviors the given user may see:
        /// everything when the global flag is set or the user is an admin, otherwise only their own
        /// and those with OwnerID 1. Unlike ShouldAddToList, it does not check Name or the group
        /// pair.
        /// </summary>
        public static ArrayList GetSelectedBehaviors(int behaviorType, int consoleUserIdn, bool bIsAdmin)
        {
            ArrayList behaviors = GetBehaviors(behaviorType);
            behaviors.Sort();
            ArrayList result = new ArrayList();
            foreach (AgentBehavior ab in behaviors)
            {
                if (!(DoNotFilterBehaviorListForUser || bIsAdmin || DBConsoleUser.IsMine(ab.OwnerID, consoleUserIdn) || ab.OwnerID == 1))      // only show behaviors that this user created or is an admin
                {
                    continue;
                }
                result.Add(ab);
            }
            return result;
        }
		/// <summary>
		/// Static and shared by every caller in the process; while true, ShouldAddToList and
		/// GetSelectedBehaviors skip all owner filtering.
		/// </summary>
		public static bool DoNotFilterBehaviorListForUser = false;
    }
}

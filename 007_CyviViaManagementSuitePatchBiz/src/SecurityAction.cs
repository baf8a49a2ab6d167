/*
 * Records security events that endpoint agents report and turns them into file rights in trusted
 * file lists. An instance holds one event's fields, which come from an agent's action, from a
 * database row through Fill, or from explicit values. Save writes the event to SecurityAction,
 * adding a row to SecurityExceptionRequest or SAMonitoredDirModi for the codes that need one.
 * UpdateTrustedFiles chooses the lists to change, AddAction finds or creates the file entry, and
 * CheckAddAction and AllowAction work out its rights. Static query, purge and isolation-flag
 * helpers all share DBCache.db, and every purge clears the side tables before SecurityAction.
 */
using System;
using System.Data;
using System.Collections;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using CyviVia.ManagementSuite.Database;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// An instance carries one SecurityAction row plus display text; the static members work on
    /// whole tables, trusted file lists and the HIPS table.
    /// </summary>
    public class SecurityAction
    {
        /// <summary>
        /// Each of these quoted path strings names the attribute for one column; ColumnsToGetBnf2
        /// lists them in the same order as the columns of ColumnsToGet2.
        /// </summary>
        public static readonly string ActionTakenBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Action Taken\"";
        public static readonly string ActionCodeBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Action Code\"";
        public static readonly string ActionDateBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Action Date\"";
        public static readonly string ApplicationBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Application\"";
        public static readonly string MD5HashBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"MD5 Hash\"";
        public static readonly string SHA1HashBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"SHA1 Hash\"";
        public static readonly string SHA256HashBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"SHA256 Hash\"";
        /// <summary>
        /// The exception request and monitored directory paths below are not part of
        /// ColumnsToGetBnf2, which follows only the SecurityAction and DeviceName columns.
        /// </summary>
        public static readonly string ExceptionRequest = "\"Computer\".\"Security\".\"Endpoint Security\".\"Security Exception Request\".\"Exception Request Status\"";
        public static readonly string ExceptReqDescript = "\"Computer\".\"Security\".\"Endpoint Security\".\"Security Exception Request\".\"Exception Request Description\"";
        public static readonly string FileSizeBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"File Size\"";
        public static readonly string FileDateBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"File Date\"";
        public static readonly string FileVersionBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"File Version\"";
        public static readonly string MonitoredDirBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Monitored Directory Modification\".\"Directory\"";
        public static readonly string MonitoredDirModifiedInfoBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Monitored Directory Modification\".\"Info\"";
        public static readonly string CompanyNameBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Company Name\"";
        public static readonly string ProductNameBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Product Name\"";
        public static readonly string ProductVersionBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Product Version\"";
        public static readonly string UserNameBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"User name\"";
        public static readonly string ConfigGUIDBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Configuration GUID\"";
        public static readonly string LocationIdBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Location ID\"";
        public static readonly string ActionTypeCodeBnf = "\"Computer\".\"Security\".\"Endpoint Security\".\"Action Type Code\"";

        /// <summary>
        /// Result of GetHashType, which infers the algorithm from the length of a hex string;
        /// GetActionsForApplicationDataTable uses it to choose the hash column to filter on.
        /// </summary>
        internal enum HashType
        {
            md5,
            sha1,
            sha256,
            unknown,
        }

        /// <summary>
        /// {0} takes the table alias or name whose Computer_Idn is joined, such as "sa" or
        /// "AppSoftware"; the join adds the alias sc, which the scope clauses then filter with
        /// "sc.Scope_Idn IN (...)".
        /// </summary>
        const string SQL_CLAUSE_JOIN_SCOPE_COMPUTER = "LEFT JOIN ScopeComputer sc ON {0}.Computer_Idn = sc.Computer_Idn";

        /// <summary>
        /// Every column is qualified with sa, so any query that uses this list must alias
        /// SecurityAction as sa; Fill reads these columns back by their unqualified names.
        /// </summary>
        public static string ColumnsToGet
        {
            get
            {
                return "sa.SecurityAction_Idn, sa.Computer_Idn, sa.ActionTaken, sa.ActionCode, sa.ActionDate, " +
                    "sa.Application, sa.MD5Hash, sa.SHA1Hash, sa.SHA256Hash, sa.Type, sa.FileSize, sa.FileDate, " +
                    "sa.FileVersion, sa.CompanyName, sa.ProductName, sa.ProductVersion, sa.UserName, " +
                    "sa.ConfigGUID, sa.LocationID";
            }
        }

        /// <summary>
        /// Appends c.DeviceName, so the query must also alias the computer table as c; Fill does
        /// not read DeviceName, and it stays only in the DataTable.
        /// </summary>
        public static string ColumnsToGet2
        {
            get
            {
                return ColumnsToGet + ", c.DeviceName";
            }
        }

        /// <summary>
        /// Builds a new ArrayList on each access, so callers may change it freely; entry i matches
        /// column i of ColumnsToGet2, with a plain "SecurityAction_Idn" where no attribute path
        /// exists.
        /// </summary>
        public static System.Collections.ArrayList ColumnsToGetBnf2
        {
            get
            {
                ArrayList bnfList = new ArrayList() 
                {
                    "SecurityAction_Idn",
                    Bnf.Computer.ID,
                    ActionTakenBnf,
                    ActionCodeBnf,
                    ActionDateBnf,
                    ApplicationBnf,
                    MD5HashBnf,
                    SHA1HashBnf,
                    SHA256HashBnf,
                    ActionTypeCodeBnf,
                    FileSizeBnf,
                    FileDateBnf,
                    FileVersionBnf,
                    CompanyNameBnf,
                    ProductNameBnf,
                    ProductVersionBnf,
                    UserNameBnf,
                    ConfigGUIDBnf,
                    LocationIdBnf,
                    Bnf.Computer.DeviceName,
                };

                return bnfList;
            }
        }
        /// <summary>
        /// Leaves every field at its initializer (ID -1, empty monitored directory strings) and
        /// does not call Initialize, so Text stays null.
        /// </summary>
        public SecurityAction()
        {
        }

        /// <summary>
        /// Fill returns false for a null row or when a conversion throws (and logs the cause), and
        /// that false becomes an exception here; only a fully filled object gets its Text from
        /// Initialize.
        /// </summary>
        public SecurityAction(DataRow row)
        {
            if (!Fill(row))
            {
                throw new Exception("SecurityAction constructor for DataRow cannot fill record for " + row);
            }
            Initialize();
        }

        /// <summary>
        /// FindRow returns the row for this id; if no row matches, Fill receives null, returns
        /// false, and the constructor throws with the id in the message.
        /// </summary>
        public SecurityAction(int id)
        {
            DataRow row = FindRow(id);
            if (!Fill(row))
            {
                throw new Exception("SecurityAction constructor cannot fill record for id " + id);
            }
            Initialize();
        }

        /// <summary>
        /// action.status is a '|'-separated list: [0] application path, [1] hash, [2] file size,
        /// [3] file time, [4..7] file version, company, product and product version, an optional
        /// [8] MD5, and [9]/[10] holding extra data for some codes. A parse failure is logged and
        /// ends the first block early, leaving later fields unset, but the object is still built.
        /// </summary>
        public SecurityAction(int computer_idn, XML.Action action)
        {
            Computer_Idn = computer_idn;
            ActionTaken = action.name;
            ActionCode = (SecurityActionCode)action.code;
            Type = (SecurityActionType)action.type;
            UserName = action.user;
            ConfigGUID = action.configguid;
            LocationID = action.location;

            string[] splitStrings = null;
            try
            {
                CyviViaDatabase db = DBCache.db;
                // A positive date is treated as a time_t value and converted; zero or negative
                // means the agent sent none, so the database server's current time is used.
                if (action.date > 0)
                {
                    ActionDate = Database.Database.TimeTToDateTime(action.date);
                }
                else
                {
                    ActionDate = db.GetDate();
                }

                // If status has fewer fields than an index below reads, the
                // IndexOutOfRangeException is caught by the handler after the block; fields
                // assigned before that index keep their values.
                splitStrings = action.status.Split('|');
                Application = splitStrings[0];

                // The length of the hex string decides the algorithm: 32 characters are MD5 and 40
                // are SHA1. Any other length, such as 64, stores no hash from this field, and the
                // setters lowercase what is stored.
                switch (splitStrings[1].Length)
                {
                    case 32:
                        MD5Hash = splitStrings[1];
                        break;
                    case 40:
                        SHA1Hash = splitStrings[1];
                        break;
                }
                // Convert.ToInt64 throws FormatException on non-numeric text, which ends the block
                // and leaves FileDate and all later fields unset.
                FileSize = Convert.ToInt64(splitStrings[2]);
                // The value is read as a Windows file time, in 100-nanosecond ticks since 1601
                // UTC; a negative number throws ArgumentOutOfRangeException, which is caught like
                // the other parse errors.
                FileDate = System.DateTime.FromFileTimeUtc(Convert.ToInt64(splitStrings[3]));
                FileVersion = splitStrings[4];
                CompanyName = splitStrings[5];
                ProductName = splitStrings[6];
                ProductVersion = splitStrings[7];
                // When a ninth field is present it replaces any MD5 taken from field [1].
                if (splitStrings.Length > 8) // possible md5
                    MD5Hash = splitStrings[8];
            }
            catch (Exception ex)
            {
                RollingLog.Log("SecurityAction: Exception: {0}", ex.ToString());
            }

            try
            {
                // Monitored directory data is read only when there are exactly 11 fields.
                // Exception request codes need at least 10 fields, and their description has
                // newlines turned into spaces. If the first block failed before the split,
                // splitStrings is null; only these two code branches ever reach .Length, and the
                // resulting exception is logged by the handler below.
                if (ActionCode == SecurityActionCode.VIGMODE_ALERT_MONITORED_DIR_MODIFICATION && splitStrings.Length == 11)
                {
                    MonitoredDirPath = splitStrings[9];
                    MonitoredDirModificationInfo = splitStrings[10];
                }
                else if ((ActionCode == SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST ||
                    ActionCode == SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST_FIREWALL) &&
                    splitStrings.Length > 9)
                {
                    // exception request & firawall exception request
                    ExceptionRequestDescription = splitStrings[9].Replace('\n', ' ');
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("SecurityAction: Exception: {0}", ex.ToString());
            }

            // Runs even after parse failures, so Text is set from ActionCode whenever the
            // constructor returns.
            Initialize();
        }

        /// <summary>
        /// Sets only the MD5 hash; SHA1Hash, SHA256Hash, CompanyName, ProductName, UserName and the
        /// other unset fields stay null.
        /// </summary>
        public SecurityAction(int computer_idn, string actionTaken, SecurityActionCode actionCode, DateTime actionDate, string application, string md5Hash,
            SecurityActionType type, long fileSize, DateTime fileDate, string version)
        {
            Computer_Idn = computer_idn;
            ActionTaken = actionTaken;
            ActionCode = actionCode;
            ActionDate = actionDate;
            Application = application;
            MD5Hash = md5Hash;
            Type = type;
            FileSize = fileSize;
            try
            {
                FileDate = fileDate;
            }
            catch
            {
                FileDate = DateTime.MinValue;
            }
            FileVersion = version;

            Initialize();
        }

        /// <summary>
        /// Another name for ID. Save assigns it the identity returned by the insert, and Fill sets
        /// it from the row; until then it is -1.
        /// </summary>
        public int SecurityAction_Idn
        {
            get
            {
                return ID;
            }
            set
            {
                ID = value;
            }
        }

        /// <summary>
        /// Storing lowercase makes equality checks elsewhere (GetMatchingFile lookups, grouping in
        /// GetApplications, the keys in GetActionRecords) independent of the case the agent or
        /// database used; null is kept as null.
        /// </summary>
        public string MD5Hash
        {
            get { return _md5hash; }
            set
            {
                if (null == value) { _md5hash = null; return; }
                _md5hash = value.ToLower();
            }
        }
        
        /// <summary>
        /// Lowercases like MD5Hash, so SHA1 values from agents and from rows compare equal whatever
        /// their case.
        /// </summary>
        public string SHA1Hash
        {
            get { return _sha1Hash; }
            set
            {
                if (null == value) { _sha1Hash = null; return; }
                _sha1Hash = value.ToLower();
            }
        }

        /// <summary>
        /// Lowercases like the other hash setters; null stays null.
        /// </summary>
        public string SHA256Hash
        {
            get { return _sha256Hash; }
            set
            {
                if (null == value) { _sha256Hash = null; return; }
                _sha256Hash = value.ToLower();
            }
        }


        /// <summary>
        /// Called at the end of every constructor except the parameterless one, so Text follows
        /// ActionCode as it stood at construction time; later changes to ActionCode do not update
        /// Text.
        /// </summary>
        protected void Initialize()
        {
            Text = GetActionCodeAsString(ActionCode);
        }

        /// <summary>
        /// Strips '0' characters from both ends and then tests for emptiness, so null, empty and
        /// all-'0' strings are invalid. For example, "00a0" trims to "a" and is valid, while "000"
        /// trims to "" and is not.
        /// </summary>
        public static bool IsHashValid(string hash)
        {
            return !String.IsNullOrEmpty(hash?.Trim('0'));
        }

        /// <summary>
        /// Only the file name part must be non-empty: "C:\dir\a.exe" gives "a.exe" and passes,
        /// while a path ending in a separator gives "" and a null path gives null, and both fail.
        /// </summary>
        public static bool IsAppValid(string application)
        {
            string appName = Path.GetFileName(application);
            return !String.IsNullOrEmpty(appName);
        }

        /// <summary>
        /// An action counts as learning when its type marks the process as a trusted or authorized
        /// installer; the code is not checked here.
        /// </summary>
        public static bool IsLearning(XML.Action action)
        {
            return SecurityActionType.VIGMODE_REASON_TRUSTED_INSTALLER_PROCESS == (SecurityActionType)action.type ||
                SecurityActionType.VIGMODE_REASON_AUTHORIZED_INSTALLER_PROCESS == (SecurityActionType)action.type;
        }

        /// <summary>
        /// Needs the HIPS config's HipsMode to be anything other than Off, together with a learning
        /// type.
        /// </summary>
        public static bool IsCertificationLearning(AgentBehaviors.HipsState hipsConfig, XML.Action action)
        {
            return (AgentBehaviors.SecurityConfiguration.ProtectionMode.Off != hipsConfig.HipsMode) && IsLearning(action);
        }

        /// <summary>
        /// Narrower than certification learning: the whitelist mode must not be Off, and the code
        /// must be NEW_APPLICATION as well as the type being a learning one.
        /// </summary>
        public static bool IsWhiteListLearning(AgentBehaviors.HipsState hipsConfig, XML.Action action)
        {
            return (AgentBehaviors.SecurityConfiguration.ProtectionMode.Off != hipsConfig.WhiteListMode) && SecurityActionCode.VIGMODE_ALERT_NEW_APPLICATION == (SecurityActionCode)action.code && IsLearning(action);
        }

        /// <summary>
        /// Chooses the rule by action category. For HIPS actions it loads the policy's referenced
        /// configs, finds the HIPS config by policy.HIPSGuid and checks the two HIPS learning
        /// modes. Firewall actions need only a learning type, and every other action returns false.
        /// </summary>
        public static bool IsSecurityConfigLearning(AgentBehaviors.EndpointSecurity securityConfig, XML.Action action)
        {
            if (SecurityActivity.IsHipsAction(action.code))
            {
                AgentBehaviors.SecurityPolicy policy = securityConfig.DefaultPolicy;
                Dictionary<string, AgentBehavior> updatedReferenceList = new Dictionary<string, AgentBehavior>();
                if (policy != null)
                {
                    policy.LoadReferencedConfigsFromDB(Data.DBLoadSaveLevel.All, updatedReferenceList);
                }
                AgentBehaviors.HipsState hipsConfig = (AgentBehaviors.HipsState)AgentBehavior.FindWithGuid((int)Data.BehaviorTypeEnum.HIPS, policy.HIPSGuid);
                return (IsCertificationLearning(hipsConfig, action) ||
                    IsWhiteListLearning(hipsConfig, action));
            }
            else if (SecurityActivity.IsCyviViaFirewallAction(action.code))
            {
                return IsLearning(action);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when neither hash finds an entry; a file known only by SHA256 is never
        /// matched here.
        /// </summary>
        public static TrustedFile GetMatchingFile(TrustedFileList list, SecurityAction action)
        {
            TrustedFile trustFile = list.GetFileByHash(action.MD5Hash);
            // note that we only look for SHA1 when we do not have any MD5 so any search on SHA256 is totally unnecesary
            if (trustFile == null)
                trustFile = list.GetFileByHash(action.SHA1Hash);

            return trustFile;
        }

        /// <summary>
        /// Adds rights to the file in three steps and returns true only if its Rights ended up
        /// different, stamping TrustDate in that case. Example: a file with no rights and
        /// NET_CONNECT gets AllowExecution and ProtAppInMem, then AllowNetConnect and
        /// AllowTrustedNetConnect in the last step, and returns true. Running it again with the
        /// same code adds nothing new and returns false.
        /// </summary>
        public static bool AllowAction(ref TrustedFile file, SecurityActionCode actionCode)
        {
            // This snapshot is the only basis for the return value, so it must be taken before the
            // first AddRight call.
            FileRights orginalRights = file.Rights;

            // Every action code grants execution. The switch below also grants in-memory
            // protection to every code except the two listed.
            file.AddRight(FileRights.AllowExecution);

            switch (actionCode)
            {
            case SecurityActionCode.VIGMODE_ALERT_NEW_STARTUP_MODULE:
            case SecurityActionCode.VIGMODE_ALERT_UNAUTHORIZED_EXECUTION:
                break;

            default:
                file.AddRight(FileRights.ProtAppInMem);
                break;
            }

            // Adds the rights specific to one code. PROCESS_SETUP grants BypassAllProtection here,
            // so for it the modification step below is skipped.
            switch (actionCode)
            {
            case SecurityActionCode.VIGMODE_ALERT_PROCESS_BREACH:
            case SecurityActionCode.VIGMODE_ALERT_GLOBAL_HOOK:
                file.AddRight(FileRights.ProtAppInMem);
                break;
            case SecurityActionCode.VIGMODE_ALERT_UNAUTHORIZED_EXECUTION:
                file.AddRight(FileRights.AllowExecution);
                break;
            case SecurityActionCode.VIGMODE_ALERT_NEW_STARTUP_MODULE:
                file.AddRight(FileRights.AddToSysStartup);
                break;
            case SecurityActionCode.VIGMODE_ALERT_PROCESS_SETUP:
                file.AddRight(FileRights.InheritToChildProc);
                file.AddRight(FileRights.BypassAllProtection);
                file.AddRight(FileRights.AuthorizedInstaller);
                break;
            case SecurityActionCode.VIGMODE_ALERT_BUFFER_OVERFLOW:
                file.AddRight(FileRights.BypassBufferOverflow);
                break;
            }


            // for files like acllient we don't want to add extra rights to bypass EXE and FILE protection rights
            // since if the file does use them it would get all the rights
            // but in the case of installers such as VMware-player-4.0.0-395067.exe
            // the agent security detects that the new file it's going to create needs exe protection
            // so we need to add this right as well so there's no warning about the files
            if (!file.HasRight(FileRights.BypassAllProtection))
            {
                switch (actionCode)
                {
                // These three codes get no modification rights in this step.
                case SecurityActionCode.VIGMODE_ALERT_CLASSIC_BASE_EXE_MODIF:
                case SecurityActionCode.VIGMODE_ALERT_PROCESS_BREACH:
                case SecurityActionCode.VIGMODE_ALERT_PROCESS_SETUP:
                    break;
                case SecurityActionCode.VIGMODE_ALERT_EXE_MODIF:
                    file.AddRight(FileRights.ModifyExeFiles);
                    break;
                case SecurityActionCode.VIGMODE_ALERT_FILE_BREACH:
                    file.AddRight(FileRights.ModifyProtFiles);
                    break;
                case SecurityActionCode.VIGMODE_ALERT_REG_BREACH:
                    file.AddRight(FileRights.ModifyProtRegKeys);
                    break;
                case SecurityActionCode.VIGMODE_ALERT_NET_BIND:
                    file.AddRight(FileRights.AllowNetListen);
                    file.AddRight(FileRights.AllowTrustedNetListen);
                    break;
                case SecurityActionCode.VIGMODE_ALERT_NET_CONNECT:
                    file.AddRight(FileRights.AllowNetConnect);
                    file.AddRight(FileRights.AllowTrustedNetConnect);
                    break;
                case SecurityActionCode.VIGMODE_ALERT_NET_SMTP:
                    file.AddRight(FileRights.AllowSmtpOut);
                    break;
                }
            }

            // Compares the whole flag value, so only a right the file did not already have counts
            // as a change.
            if (orginalRights != file.Rights)
            {
                file.TrustDate = DateTime.Now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a file entry for the list with ID trustedFileListID. Hashes are copied only when
        /// present, and Name is just the file name of the application path. A RecertifyAction
        /// passes its own rights through; any other action gets rights from AllowAction on the
        /// empty entry.
        /// </summary>
        protected static TrustedFile GetNewTrustedFile(int trustedFileListID, SecurityAction action, int computer_idn)
        {
            TrustedFile trustFile = new TrustedFile();

            trustFile.AgentBehaviorID = trustedFileListID;
            if (null != action.MD5Hash) trustFile.Details.MD5Hash = action.MD5Hash;
            if (null != action.SHA1Hash) trustFile.Details.SHA1Hash = action.SHA1Hash;
            if (null != action.SHA256Hash) trustFile.Details.SHA256Hash = action.SHA256Hash;
            trustFile.Details.Name = Path.GetFileName(action.Application);
            trustFile.Details.Size = action.FileSize;
            trustFile.Details.Version = action.FileVersion;
            trustFile.Details.CompanyName = action.CompanyName;
            trustFile.Details.ProductName = action.ProductName;

            // Check if this is a RecertifyAction. In that case, copy the Rights
            // from the action object
            if (action is RecertifyAction)
            {
                trustFile.Rights = ((RecertifyAction)action).FileRights;
            }
            else
            {
                // For normal actions, add the desired rights to the trusted file object from the 
                // SecurityAction rights
                AllowAction(ref trustFile, action.ActionCode);
            }

            // A computer_idn of -1 or below means no reporting computer, so no description is
            // written and no blacklist lock is applied.
            if (-1 < computer_idn)
            {
                // A blacklisted process overrides the rights computed above with None, and
                // LockFileRights stops CheckAddAction from changing them later.
                if (SecurityActionType.VIGMODE_REASON_BLACK_LISTED_PROCESS == action.Type)
                {
                    trustFile.Rights = FileRights.None;
                    trustFile.LockFileRights = true;
                    trustFile.Description = String.Format(PatchResources.GetString("TrustedFile.BlacklistDescription"), DateTime.Now.ToString(), computer_idn);
                }
                else
                {
                    trustFile.Description = String.Format(PatchResources.GetString("TrustedFile.LearningDescription"), DateTime.Now.ToString(), computer_idn);
                }
            }

            // Set unconditionally, even when AllowAction already stamped the date or no rights
            // changed.
            trustFile.TrustDate = DateTime.Now;

            return trustFile;
        }

        /// <summary>
        /// Decides rights for a file in a list and returns whether anything should be recorded.
        /// Locked entries are refused. A file without file info is looked up first, and its
        /// reputation picks the path: a trusted file in a list that includes good files starts from
        /// the list's defaultRights, an untrusted file gets no rights, and all other cases apply
        /// the action to the file's current rights.
        /// </summary>
        protected static bool CheckAddAction(TrustedFileList list, ref TrustedFile file, SecurityActionCode code)
        {
            if (file.LockFileRights) return false; // do not allow any modification to blacklisted items

            if (file.TrustedFileInfoID <= 0)
            {
                // The reputation checks below read file.Trusted right after this lookup, so the
                // call must stay before them.
                file.GetFileInfoID(DBCache.db);

                if (TrustValueEnum.Trusted == file.Trusted)
                {
                    // For a trusted file in a list that does not include good files, control falls
                    // through to the plain AllowAction call at the end.
                    if (list.GetBool("IncludeReputationGoodFiles"))
                    {
                        TrustedFile newFile = new TrustedFile();
                        // Starting from the list defaults means the action's rights are added on
                        // top of them. If the defaults already hold every right the code grants,
                        // AllowAction returns false and the file keeps its current rights.
                        newFile.Rights = (FileRights)list.GetIntValue("defaultRights");
                        if (!AllowAction(ref newFile, code)) return false;

                        file.Rights = newFile.Rights;
                        return true;
                    }
                }
                else if (file.Trusted == TrustValueEnum.Untrusted)
                {
                    file.Rights = FileRights.None;
                    // An untrusted file always loses its rights here. The result is true when the
                    // list does not include bad-reputation files, and false when it does.
                    return !(list.GetBool("IncludeReputationBadFiles"));
                }
            }

            return AllowAction(ref file, code);
        }

        /// <summary>
        /// Finds the entry for this action's hash or creates one. An existing entry is either
        /// blacklisted or has the action's rights added, and is returned whatever CheckAddAction
        /// says; callers read Changed to learn if anything happened. A new entry is added to the
        /// list unless the reputation check rejects it, in which case null is returned and the list
        /// is left as it was.
        /// </summary>
        public static TrustedFile AddAction(TrustedFileList list, SecurityAction action, int computer_idn, bool checkReputationFirst = true)
        {
            TrustedFile trustFile = GetMatchingFile(list, action);

            if (null == trustFile)
            {
                trustFile = GetNewTrustedFile(list.ID, action, computer_idn);

                if (checkReputationFirst)
                {
                    // Discards the rights GetNewTrustedFile computed, so CheckAddAction starts
                    // from None, or from list defaults for trusted files. A blacklisted action
                    // skips the check thanks to the short-circuit and is added with None rights.
                    trustFile.Rights = FileRights.None;

                    if ((SecurityActionType.VIGMODE_REASON_BLACK_LISTED_PROCESS != action.Type) &&
                        (false == CheckAddAction(list, ref trustFile, action.ActionCode))) return null;
                }

                // now add the new trusted file item to the list
                list.AddOrMerge(trustFile);
            }
            else
            {
                // Blacklisting an existing entry wipes its rights and locks it, whatever rights it
                // had earned before.
                if (SecurityActionType.VIGMODE_REASON_BLACK_LISTED_PROCESS == action.Type)
                {
                    trustFile.Rights = FileRights.None;
                    trustFile.LockFileRights = true;
                    trustFile.Description = String.Format(PatchResources.GetString("TrustedFile.BlacklistDescription"), DateTime.Now.ToString(), computer_idn);
                }
                else
                {
                    CheckAddAction(list, ref trustFile, action.ActionCode);
                }
            }

            return trustFile;
        }

        /// <summary>
        /// Needs at least one usable hash and a usable file name. With LearningMatchAnyList, each
        /// referenced list that already holds this file gets the action, and any change there ends
        /// the method without touching the learning list. Otherwise, or if no such list changed,
        /// the action goes to the learning list. The dictionary, keyed by list GUID, holds every
        /// list changed so far, so repeated calls reuse and keep adding to the same in-memory
        /// lists.
        /// </summary>
        public static bool UpdateTrustedFiles(AgentBehaviors.EndpointSecurity securityConfig, int computer_idn, SecurityAction sa, Dictionary<string, TrustedFileList> modifiedTrustedFileLists)
        {
            if (!IsHashValid(sa.MD5Hash) && (!IsHashValid(sa.SHA1Hash)) && (!IsHashValid(sa.SHA256Hash)))
            {
                RollingLog.Log("UpdateTrustedFiles failed: no valid hash");
                return false;
            }

            if (!IsAppValid(sa.Application))
            {
                RollingLog.Log("UpdateTrustedFiles failed: invalid filename");
                return false;
            }

            AgentBehaviors.SecurityPolicy policy = securityConfig.DefaultPolicy;

            TrustedFileList learningList = null;
            // The modified-list dictionary is checked before loading, so changes earlier in the
            // same batch are not lost by reloading the list from the database.
            if (modifiedTrustedFileLists.ContainsKey(policy.LearningListGuid))
            {
                learningList = modifiedTrustedFileLists[policy.LearningListGuid];
            }
            else
            {
                learningList = TrustedFileList.FindForRecordingActions(policy.LearningListGuid);
            }
            
            // Process alternate trusted file lists first
            if (policy.LearningMatchAnyList)
            {
                bool processed = false;
                foreach (string id in policy.TrustedFileListGuids)
                {
                    TrustedFileList list = null;

                    if (modifiedTrustedFileLists.ContainsKey(id))
                    {
                        list = modifiedTrustedFileLists[id];
                    }
                    else
                    {
                        list = TrustedFileList.FindForRecordingActions(id);
                    }

                    if (null != list)
                    {
                        // Only lists that already contain the file are touched, so AddAction on
                        // them updates the existing entry and never creates a new one.
                        if (null != GetMatchingFile(list, sa))
                        {
                            TrustedFile trustFile = AddAction(list, sa, computer_idn);
                            if (trustFile != null && trustFile.Changed)
                            {
                                modifiedTrustedFileLists[list.Guid] = list;
                                processed = true;
                            }
                        }
                    }
                }

                // When entries matched but none changed, processed stays false and the action
                // still reaches the learning list, where it may create a new entry.
                if (processed)
                {
                    return true;
                }
            }
            // Process learning list second
            if (null != learningList)
            {
                // Uses the reputation check (checkReputationFirst defaults to true), so a new
                // learning entry may be rejected and null returned.
                TrustedFile trustFile = AddAction(learningList, sa, computer_idn);
                if (trustFile != null && trustFile.Changed)
                {
                    modifiedTrustedFileLists[learningList.Guid] = learningList;
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Maps a configuration GUID to the computer's Endpoint security configuration. A HIPS,
        /// security policy or HIPSAlter GUID is replaced by the Endpoint behavior ID assigned to
        /// the computer, and an Endpoint GUID is used as it is. Any other type, or a computer
        /// without an Endpoint behavior, gives null.
        /// </summary>
        public static AgentBehaviors.EndpointSecurity GetEndpointSecurityConfig(int computer_idn, string configGuid)
        {
            switch (EAgentBehavior.GetBehaviorType(configGuid))
            {
                case Data.BehaviorTypeEnum.HIPS:
                case Data.BehaviorTypeEnum.SecPolicy:
                case Data.BehaviorTypeEnum.HIPSAlter:
                    configGuid = AgentBehaviors.DBBehaviorInfo2.GetBehaviorID(computer_idn, (int)Data.BehaviorTypeEnum.Endpoint);
                    if (string.IsNullOrEmpty(configGuid))
                    {
                        return null;
                    }
                    break;
                case Data.BehaviorTypeEnum.Endpoint:
                    break;
                default:
                    return null;
            }

            return (AgentBehaviors.EndpointSecurity)AgentBehavior.FindWithGuid((int)Data.BehaviorTypeEnum.Endpoint, configGuid);
        }

        public static string GetActionCodeAsString(SecurityActionCode code)
        {
            // The firewall exception request shares the resource text of the plain exception
            // request.
            if (SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST_FIREWALL == code)
            {
                code = SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST;
            }

            // An undefined enum value makes Enum.GetName return null, and the concatenation then
            // looks up the bare "HipsActionCode." key.
            return PatchResources.GetString("HipsActionCode." + Enum.GetName(typeof(SecurityActionCode), code));
        }

        public static string GetActionTypeAsString(SecurityActionType type)
        {
            return PatchResources.GetString("HipsActionType." + Enum.GetName(typeof(SecurityActionType), type));
        }

        public static string GetViolationTypeAsString(ViolationType type)
        {
            // Unlike the other lookups this uses ToString, which gives the number for an undefined
            // value, so the key becomes "HipsViolationType." followed by digits.
            return PatchResources.GetString("HipsViolationType." + type.ToString());
        }

        public static string GetExceptReqStatusAsString(ExceptionRequestStatus status)
        {
            return PatchResources.GetString("HipsExceptionReq." + Enum.GetName(typeof(ExceptionRequestStatus), status));
        }

        public bool Save()
        {
            return Save(DBCache.db);
        }

        /// <summary>
        /// Inserts the main row first because its new identity is needed for the side-table rows. A
        /// FileDate not after the start of 1970, such as the MinValue set on parse failure, is
        /// stored as NULL. Any exception is logged and returns false; a side-table insert that
        /// fails does so after the SecurityAction row already exists.
        /// </summary>
        public bool Save(CyviViaDatabase database)
        {
            try
            {
                SecurityAction_Idn = database.ExecuteInsertP("SecurityAction",
                    new string[] { "Computer_Idn", "actionTaken", "ActionCode", "ActionDate", "Application", "MD5Hash", "SHA1Hash", "SHA256Hash", "Type", "FileSize", "FileDate", "FileVersion", "CompanyName",
                        "ProductName", "ProductVersion", "UserName", "ConfigGUID", "LocationID" },
                    new object[] { Computer_Idn, ActionTaken, ActionCode, ActionDate,
                        Application, MD5Hash, SHA1Hash, SHA256Hash, Type, FileSize, FileDate > new DateTime(1970, 1, 1) ? FileDate : (object)null, FileVersion, 
                        CompanyName, ProductName, ProductVersion, UserName, ConfigGUID, LocationID });

                // ExceptionRequestStatus is whatever the object holds; for an action built from an
                // agent report that is the enum's default value unless someone set it before
                // saving.
                if (ActionCode == SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST || ActionCode == SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST_FIREWALL)
                {
                    // Insert items to SecurityExceptionRequest table as well
                    database.ExecuteInsert("SecurityExceptionRequest", new string[] { "SecurityAction_Idn", "Computer_Idn", "ExceptReqStatus", "ExceptReqDescript" },
                    new object[] { SecurityAction_Idn, Computer_Idn, ExceptionRequestStatus, ExceptionRequestDescription });

                }

                // MonitoredDirPath and Info default to empty strings, so this insert writes ""
                // when the agent data had no directory fields.
                if (ActionCode == SecurityActionCode.VIGMODE_ALERT_MONITORED_DIR_MODIFICATION)
                {
                    // Insert items to SAMonitoredDirModi table as well
                    database.ExecuteInsert("SAMonitoredDirModi", new string[] { "SecurityAction_Idn", "Computer_Idn", "Directory", "Info" },
                        new object[] { SecurityAction_Idn, Computer_Idn, MonitoredDirPath, MonitoredDirModificationInfo });

                }

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("SecurityAction.Save: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Updates the row by SecurityExceptionRequest_Idn, which only Fill sets, from a row
        /// carrying that column; on any other object it is 0.
        /// </summary>
        public void SaveExceptionRequest()
        {
            DBCache.db.ExecuteUpdateP("SecurityExceptionRequest", new string[] { "ExceptReqStatus", "CommentToClient" },
                new object[] { ExceptionRequestStatus, CommentToClient },
                SecurityExceptionRequest_Idn);
            
        }

        /// <summary>
        /// idn is an int, so the concatenated condition holds only digits. ExecuteRow's result is
        /// passed on as returned, and a missing row makes the calling constructor throw.
        /// </summary>
        protected DataRow FindRow(int idn)
        {
            CyviViaDatabase db = DBCache.db;
            DataRow row = db.ExecuteRow("SELECT " + ColumnsToGet + " FROM SecurityAction sa WHERE sa.SecurityAction_Idn = " + idn);
            return row;
        }

        #region IExportable Members

        /// <summary>
        /// Columns behind a Contains check are optional in the row. The hash, application, version,
        /// company and product fields are read through GetOptionalRowStringValue without such a
        /// check. On an exception it logs and returns false, and fields assigned before the failure
        /// keep their values. ActionCode is read early because the monitored directory step at the
        /// end depends on it.
        /// </summary>
        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (null == row) return false;

                if (row.Table.Columns.Contains("SecurityAction_Idn"))
                {
                    SecurityAction_Idn = Convert.ToInt32(row["SecurityAction_Idn"]);
                }

                if (row.Table.Columns.Contains("ActionCode"))
                {
                    ActionCode = (SecurityActionCode)Convert.ToInt32(row["ActionCode"]);
                }

                if (row.Table.Columns.Contains("Computer_Idn"))
                {
                    Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
                }

                if (row.Table.Columns.Contains("ActionDate"))
                {
                    // The value passes through a string before Convert.ToDateTime, which parses it
                    // with the current culture's date format.
                    ActionDate = Convert.ToDateTime(GlobalBiz.GetOptionalRowStringValue(row, "ActionDate"));
                }

                if (row.Table.Columns.Contains("ActionTaken"))
                {
                    ActionTaken = GlobalBiz.GetOptionalRowStringValue(row, "ActionTaken");
                }

                if (row.Table.Columns.Contains("Type"))
                {
                    Type = (SecurityActionType)GlobalBiz.GetOptionalRowIntValue(row, "Type", 0);
                }

                if (row.Table.Columns.Contains("RawEventData"))
                {
                    RawEventData = Convert.ToString(row["RawEventData"]);
                }

                Application = GlobalBiz.GetOptionalRowStringValue(row, "Application");
                MD5Hash = GlobalBiz.GetOptionalRowStringValue(row, "MD5Hash");
                SHA1Hash = GlobalBiz.GetOptionalRowStringValue(row, "SHA1Hash");
                SHA256Hash = GlobalBiz.GetOptionalRowStringValue(row, "SHA256Hash");
                FileVersion = GlobalBiz.GetOptionalRowStringValue(row, "FileVersion");
                CompanyName = GlobalBiz.GetOptionalRowStringValue(row, "CompanyName");
                ProductName = GlobalBiz.GetOptionalRowStringValue(row, "ProductName");
                ProductVersion = GlobalBiz.GetOptionalRowStringValue(row, "ProductVersion");


                // DBNull leaves FileDate at its current value, and an unconvertible value becomes
                // DateTime.MinValue, which Save later writes as NULL.
                if (row.Table.Columns.Contains("FileDate") && row["FileDate"] != DBNull.Value)
                {
                    try
                    {
                        FileDate = Convert.ToDateTime(row["FileDate"]);
                    }
                    catch
                    {
                        FileDate = DateTime.MinValue;
                    }
                }

                // A DBNull size leaves FileSize at its current value instead of throwing.
                if (row.Table.Columns.Contains("FileSize") && row["FileSize"] != DBNull.Value)
                {
                    FileSize = Convert.ToInt64(row["FileSize"]);
                }

                if (row.Table.Columns.Contains("UserName"))
                {
                    UserName = GlobalBiz.GetOptionalRowStringValue(row, "UserName");
                }
                if (row.Table.Columns.Contains("ConfigGUID"))
                {
                    ConfigGUID = GlobalBiz.GetOptionalRowStringValue(row, "ConfigGUID");
                }
                if (row.Table.Columns.Contains("LocationID"))
                {
                    LocationID = GlobalBiz.GetOptionalRowStringValue(row, "LocationID");
                }

                // These come from SecurityExceptionRequest columns, which appear only in rows from
                // queries that join that table; otherwise the status and ID fall back to 0.
                ExceptionRequestStatus = (ExceptionRequestStatus)GlobalBiz.GetOptionalRowIntValue(row, "ExceptReqStatus", 0);
                ExceptionRequestDescription = GlobalBiz.GetOptionalRowStringValue(row, "ExceptReqDescript");
                SecurityExceptionRequest_Idn = GlobalBiz.GetOptionalRowIntValue(row, "SecurityExceptionRequest_Idn", 0);

                // ColumnsToGet has neither Directory nor Info, so these fields are filled only
                // from rows that include SAMonitoredDirModi columns.
                if (ActionCode == SecurityActionCode.VIGMODE_ALERT_MONITORED_DIR_MODIFICATION)
                {
                    MonitoredDirPath = GlobalBiz.GetOptionalRowStringValue(row, "Directory");
                    MonitoredDirModificationInfo = GlobalBiz.GetOptionalRowStringValue(row, "Info");
                }

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("SecurityAction.Fill Exception: " + e.ToString());
            }

            return false;

        }

        /// <summary>
        /// Deletes the side-table rows before the SecurityAction row itself. Any exception returns
        /// false without logging, and deletions that ran before the failure stay done.
        /// </summary>
        public bool RemoveFromDB()
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                db.ExecuteNonQuery(string.Format("DELETE FROM SAMonitoredDirModi WHERE SecurityAction_Idn = {0}", SecurityAction_Idn));
                db.ExecuteNonQuery(string.Format("DELETE FROM SecurityExceptionRequest WHERE SecurityAction_Idn = {0}", SecurityAction_Idn));
                db.ExecuteNonQuery(string.Format("DELETE FROM SecurityAction WHERE SecurityAction_Idn = {0}", SecurityAction_Idn));
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion


        /// <summary>
        /// Remove Activity list for the specified computer
        /// </summary>
        /// <param name="computer_idn"></param>
        public static void Purge(string nameOfType, int computer_idn, string typeFilter)
        {
            // typeFilter is pasted into the SQL as a condition, so it must be a valid, non-empty
            // expression over SecurityAction columns, or the trailing "AND" breaks the statement.
            try
            {
                CyviViaDatabase db = DBCache.db;
                RollingLog.Log("Deleting all " + nameOfType + " activity for computer idn: {0}", computer_idn);
                // The side tables are cleared first because DeleteRequestTable finds their rows
                // through a subquery on SecurityAction; once the main rows are gone, that subquery
                // would no longer reach them.
                DeleteRequestTable(string.Format("Computer_Idn = {0} AND {1}", computer_idn, typeFilter));
                db.ExecuteNonQuery(string.Format("DELETE FROM SecurityAction WHERE Computer_Idn = {0} AND {1}", computer_idn, typeFilter));
            }
            catch (Exception e)
            {
                RollingLog.Log("Purge failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Removes one computer's actions dated before the cutoff day. The cutoff is cut to
        /// midnight, so with a cutoff at 14:30 on day D only actions before 00:00 on D are deleted,
        /// and all of D's actions are kept. The date is written into the SQL through PrepToString,
        /// while the computer ID is bound as a parameter.
        /// </summary>
        public static void Purge(int computer_idn, DateTime cutOffDate, string typeFilter)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                DateTime purgedate = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
                DeleteRequestTable(string.Format("Computer_Idn = ? AND ActionDate < {0} AND {1}", db.PrepToString(purgedate), typeFilter), computer_idn);
                db.ExecuteNonQueryP(string.Format("DELETE from SecurityAction WHERE Computer_Idn = ? AND ActionDate < {0} AND {1}", db.PrepToString(purgedate), typeFilter), -1, computer_idn);
            }
            catch (Exception e)
            {
                RollingLog.Log("Purge failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Deletes across all computers using typeFilter alone, side tables first.
        /// </summary>
        public static void PurgeAll(string typeFilter)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                DeleteRequestTable(typeFilter);
                db.ExecuteNonQuery(string.Format("DELETE from SecurityAction WHERE {0}", typeFilter));
            }
            catch (Exception e)
            {
                RollingLog.Log("PurgeAll failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Same midnight truncation as the per-computer overload, but for every computer, with the
        /// date bound as a parameter.
        /// </summary>
        public static void Purge(string nameOfType, DateTime cutOffDate, string typeFilter)
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                DateTime purgedate = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
                RollingLog.Log("Purging all " + nameOfType + " activity before: {0}", purgedate);
                DeleteRequestTable(string.Format("ActionDate < ? AND {0}", typeFilter), purgedate);
                db.ExecuteNonQueryP(string.Format("DELETE from SecurityAction WHERE ActionDate < ? AND {0}", typeFilter), purgedate);
            }
            catch (Exception e)
            {
                RollingLog.Log("Purge failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Delete Hips Actions within the specified period
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns>true if successful</returns>
        public static bool PurgeDateRange(DateTime startDate, DateTime endDate, string typeFilter)
        {
            // Both ends are inclusive here. A failure is logged with only the exception message,
            // and the method returns false.
            try
            {
                CyviViaDatabase db = DBCache.db;
                DeleteRequestTable(string.Format("ActionDate >= ? AND ActionDate <= ? AND {0}", typeFilter), startDate, endDate);
                db.ExecuteNonQueryP(string.Format("DELETE FROM SecurityAction WHERE ActionDate >= ? AND ActionDate <= ? AND {0}", typeFilter), startDate, endDate);
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("SecurityAction.DeleteDateRange failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The same parameters are bound, in order, into both statements, so the '?' markers in
        /// actionCondition must match them. Column names in actionCondition resolve inside the
        /// subquery against SecurityAction.
        /// </summary>
        private static void DeleteRequestTable(string actionCondition, params object[] parameters)
        {
            DBCache.db.ExecuteNonQueryP(string.Format("DELETE FROM SAMonitoredDirModi WHERE SecurityAction_Idn IN (SELECT SecurityAction_Idn FROM SecurityAction WHERE {0})", actionCondition), parameters);
            DBCache.db.ExecuteNonQueryP(string.Format("DELETE FROM SecurityExceptionRequest WHERE SecurityAction_Idn IN (SELECT SecurityAction_Idn FROM SecurityAction WHERE {0})", actionCondition), parameters);
        }

        /// <summary>
        /// The template keeps {0} to {3} for scopeApplier to fill in. Rows are sorted by MD5Hash
        /// and then computer, and each run of rows with the same MD5 becomes one entry counting
        /// distinct computers. Example: (h1,c1), (h1,c1 with another version), (h1,c2), (h2,c1)
        /// yield h1 with 2 computers and h2 with 1. Rows without an MD5 have equal null hashes, so
        /// they merge into one run.
        /// </summary>
        public static List<SecurityAction> GetApplications(string scopeList, ScopeApplier.ApplyScope scopeApplier, string typeFilter)
        {
            if (!string.IsNullOrEmpty(scopeList))
            {
                scopeList = scopeList.Trim();
            }

            CyviViaDatabase database = DBCache.db;

            bool hasScopeCondition = !string.IsNullOrEmpty(scopeList);
            string query = "SELECT DISTINCT sa.computer_idn, sa.application, sa.MD5Hash, sa.SHA1Hash, sa.SHA256Hash, sa.FileVersion, sa.FileSize, sa.FileDate FROM SecurityAction sa, computer c {0}" +
            "WHERE sa.computer_idn = c.computer_idn AND " + typeFilter + "{1} {2} {3} ORDER BY sa.MD5Hash, sa.computer_idn";

            DataTable table = scopeApplier(database, query, hasScopeCondition, scopeList);
            List<SecurityAction> apps = new List<SecurityAction>();
            SecurityAction lastApp = null;
            foreach (DataRow row in table.Rows)
            {
                try
                {
                    SecurityAction app = new SecurityAction(row);
                    app.NumberOfComputersReporting = 1;

                    // A computer that reports the same hash in several versions produces adjacent
                    // rows, because the sort puts computer_idn inside each hash; comparing only
                    // with the previous row therefore counts each computer once.
                    if (lastApp != null && app.MD5Hash == lastApp.MD5Hash)
                    {
                        if (lastApp.Computer_Idn != app.Computer_Idn)
                        {
                            lastApp.NumberOfComputersReporting++;
                        }
                    }
                    else
                    {
                        lastApp = app;
                        apps.Add(app);
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log(e.ToString());
                }
            }
            return apps;
        }

        /// <summary>
        /// Works like GetApplications but groups on the pair of ActionCode and Type. Since
        /// Computer_Idn is the last sort key, each pair counts its distinct reporting computers.
        /// Only those three columns are selected, so the other fields of each entry keep their
        /// defaults.
        /// </summary>
        public static List<SecurityAction> GetActionCounts(string scopeList, ScopeApplier.ApplyScope scopeApplier, string typeFilter)
        {
            if (!string.IsNullOrEmpty(scopeList))
            {
                scopeList = scopeList.Trim();
            }

            CyviViaDatabase database = DBCache.db;

            bool hasScopeCondition = !string.IsNullOrEmpty(scopeList);
            string query = "SELECT DISTINCT sa.ActionCode, sa.Type, sa.Computer_Idn FROM SecurityAction sa, computer c {0}" +
            "WHERE sa.computer_idn = c.computer_idn AND " + typeFilter + "{1} {2} {3} ORDER BY sa.ActionCode, sa.Type, sa.computer_idn";

            DataTable table = scopeApplier(database, query, hasScopeCondition, scopeList);
            List<SecurityAction> apps = new List<SecurityAction>();
            SecurityAction lastApp = null;
            foreach (DataRow row in table.Rows)
            {
                try
                {
                    SecurityAction app = new SecurityAction(row);
                    app.NumberOfComputersReporting = 1;

                    if (lastApp != null && app.ActionCode == lastApp.ActionCode && app.Type == lastApp.Type)
                    {
                        if (lastApp.Computer_Idn != app.Computer_Idn)
                        {
                            lastApp.NumberOfComputersReporting++;
                        }
                    }
                    else
                    {
                        lastApp = app;
                        apps.Add(app);
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log(e.ToString());
                }
            }
            return apps;
        }

        /// <summary>
        /// Converts the hex length to bits: chars / 2 gives bytes, times 8 gives bits. 64
        /// characters give 256, which is sha256. Integer division makes an odd length count like
        /// the even one below it, so 33 characters give 128 and read as md5. A null hash throws
        /// NullReferenceException.
        /// </summary>
        internal static HashType GetHashType(string hash)
        {
            switch (hash.Length/2*8)
            {
                case 128:
                    return HashType.md5;
                case 160:
                    return HashType.sha1;
                case 256:
                    return HashType.sha256;
                default:
                    return HashType.unknown;
            }
        }
        /// <summary>
        /// Returns every action on a file whose hash, date and type filter match. GetHashType
        /// chooses the column, and an unknown length falls back to MD5Hash. The hash and both dates
        /// are bound as parameters, in that order. scopeList goes into IN (...) as written, so it
        /// must be a comma-separated list of scope IDs.
        /// </summary>
        public static DataTable GetActionsForApplicationDataTable(string hash, bool orderByComputerThenActionCode, string scopeList, string typeFilter, DateTime startDate, DateTime endDate)
        {
            if (!string.IsNullOrEmpty(scopeList))
            {
                scopeList = scopeList.Trim();
            }

            string hashCol = "";
            HashType type = GetHashType(hash);
            switch (type)
            {
                case HashType.sha1:
                    hashCol = "SHA1Hash";
                    break;
                case HashType.sha256:
                    hashCol = "SHA256Hash";
                    break;
                case HashType.md5:
                default:
                    hashCol = "MD5Hash";
                    break;
            }

            CyviViaDatabase db = DBCache.db;

            bool hasScopeCondition = !string.IsNullOrEmpty(scopeList);
            // With orderByComputerThenActionCode the rows are sorted by device name and code
            // before the newest-first date order; without it, they are sorted by date alone.
            string query = string.Format("SELECT {1} FROM SecurityAction sa, computer c {3}" + 
                "WHERE sa.{0} = ? and sa.computer_idn = c.computer_idn AND sa.ActionDate >= ? AND sa.ActionDate <= ? AND {2}{4} {5} {6} " +
                "ORDER BY {7} sa.ActionDate desc",
                hashCol,
                ColumnsToGet2,
                typeFilter,
                hasScopeCondition ? ", ScopeComputer sc " : "",
                hasScopeCondition ? "and c.Computer_Idn = sc.Computer_Idn " : "",
                hasScopeCondition ? string.Format("and sc.Scope_Idn in ({0})", scopeList) : "",
                "",
                orderByComputerThenActionCode ? "c.DeviceName,sa.ActionCode," : "");

            return db.ExecuteDataTableP(query, hash, startDate, endDate);
        }

        /// <summary>
        /// The code and type are formatted into the SQL as integers, and only the two dates are
        /// bound, so the parameter list here holds just startDate and endDate.
        /// </summary>
        public static DataTable GetActionsForActionTypeDataTable(SecurityActionCode actionCode, SecurityActionType actionType, string scopeList, 
            string typeFilter, DateTime startDate, DateTime endDate)
        {
            if (!string.IsNullOrEmpty(scopeList))
            {
                scopeList = scopeList.Trim();
            }

            CyviViaDatabase db = DBCache.db;

            bool hasScopeCondition = !string.IsNullOrEmpty(scopeList);
            string query = string.Format("SELECT {1} FROM SecurityAction sa, computer c {4}" + 
                "WHERE sa.ActionCode = {2} and sa.Type = {3} and sa.computer_idn = c.computer_idn AND ActionDate >= ? AND ActionDate <= ? AND {0}{5} {6} " +
                "ORDER BY sa.ActionDate desc",
                typeFilter,
                ColumnsToGet2,
                (int)actionCode,
                (int)actionType,
                hasScopeCondition ? ", ScopeComputer sc " : "",
                hasScopeCondition ? "and c.Computer_Idn = sc.Computer_Idn " : "",
                hasScopeCondition ? string.Format("and sc.Scope_Idn in ({0})", scopeList) : "");

            return db.ExecuteDataTableP(query, startDate, endDate);
        }

        /// <summary>
        /// For each application and hash, counts the distinct computers and finds the latest date
        /// across two violation groups. WhiteList codes are tagged 1 and AppBehavior codes 2. The
        /// two groups are unioned, so an application can appear twice, once per group. The result
        /// is joined to FileInfo for vendor and trust override, and sorted by application and then
        /// group. The end date here is exclusive.
        /// </summary>
        public static DataTable GetApplicationStatistics(DateTime startDate, DateTime endDate, string scopeList)
        {
            if (scopeList == null)
            {
                scopeList = string.Empty;
            }

            bool hasScopeCondition = !String.IsNullOrEmpty(scopeList.Trim());

            // The following preconditioning is needed because we trim the passed
            // dates and we don't want incorrect results returned
            if (startDate <= DateTime.MinValue)
            {
                // Both extreme values are swapped for fixed in-range bounds below, so the values
                // bound into the query stay ordinary dates.
                startDate = new DateTime(1900, 1, 1);
            }
            if (endDate >= DateTime.MaxValue)
            {
                endDate = new DateTime(9999, 12, 31);
            }

            CyviViaDatabase db = DBCache.db;

            string query =
@"
SELECT count(DISTINCT sa.Computer_Idn) AS DevicesFound, MAX(ActionDate) AS ActionDate, [Application], FileVersion, FileSize, CompanyName, ProductName, MD5Hash, SHA1Hash, {0} AS ViolationType
FROM SecurityAction sa
{1}
WHERE ActionCode IN ({2}) AND (ActionDate >= ?) AND (ActionDate < ?) {3}
GROUP BY [Application], FileVersion, FileSize, CompanyName, ProductName, MD5Hash, SHA1Hash
";

            string joinScopeComputerClause = hasScopeCondition ? string.Format(SQL_CLAUSE_JOIN_SCOPE_COMPUTER, "sa") : string.Empty;
            string scopeComputerIdnClause = hasScopeCondition ? string.Format("AND sc.Scope_Idn IN ({0})", scopeList) : string.Empty;

            string whitelistViolationsQuery = string.Format(query, 1,
                    joinScopeComputerClause, SecurityActivity.GetActionCodesAsString(ViolationType.WhiteList), scopeComputerIdnClause);

            string appBehaviorViolationQuery = string.Format(query, 2,
                    joinScopeComputerClause, SecurityActivity.GetActionCodesAsString(ViolationType.AppBehavior), scopeComputerIdnClause);

            string allViolationsQuery = @"
SELECT sa.DevicesFound, sa.ActionDate, sa.[Application], sa.FileVersion, sa.FileSize, sa.CompanyName, fi.Vendor, sa.ProductName, fi.OverrideTrustValue, sa.MD5Hash, sa.SHA1Hash, sa.ViolationType
FROM
  ({0}
   UNION
   {1}
  ) sa
LEFT OUTER JOIN FileInfo fi ON sa.MD5Hash = fi.MD5Hash AND sa.SHA1Hash = fi.SHA1Hash
ORDER BY sa.[Application], sa.ViolationType";

            string combinedQuery = string.Format(allViolationsQuery, whitelistViolationsQuery, appBehaviorViolationQuery);

            // The dates appear twice because each half of the UNION has its own pair of '?'
            // markers, filled in the order the halves appear.
            DataTable table = db.ExecuteDataTableP(combinedQuery, startDate, endDate, startDate, endDate);
            return table;
        }

        /// <summary>
        /// Lists each computer that reported the file under the given codes, with a per-computer
        /// count of matching actions. codeList goes into IN (...) as written. The bound parameters
        /// follow the order of the '?' markers: start, end, MD5, SHA1. Both hashes are compared
        /// with '=', so a null hash matches no row.
        /// </summary>
        public static DataTable GetComputersStatistics(string md5Hash, string sha1Hash, string scopeList, string codeList, DateTime startDate, DateTime endDate)
        {
            if (scopeList == null)
            {
                scopeList = string.Empty;
            }

            bool hasScopeCondition = !String.IsNullOrEmpty(scopeList.Trim());

            CyviViaDatabase db = DBCache.db;

            string query =
@"SELECT c.Computer_Idn, c.DeviceName, sa.UserName, sa.[Type], sa.[Application], sa.CompanyName, sa.MD5Hash, sa.SHA1Hash, sa.ConfigGUID, sa.ExcecCount
FROM
   (SELECT sa.Computer_Idn, UserName, [Type], [Application], CompanyName, MD5Hash, SHA1Hash, ConfigGUID, COUNT(*) AS ExcecCount
    FROM SecurityAction sa
    {0}
    WHERE ActionCode IN ({1}) AND ActionDate >= ? AND ActionDate <= ? AND MD5Hash = ? AND SHA1Hash =? {2}
    GROUP BY sa.Computer_Idn, UserName, [Type], [Application], CompanyName, MD5Hash, SHA1Hash, ConfigGUID
	) AS sa
JOIN Computer c ON sa.Computer_Idn = c.Computer_Idn";

            string joinScopeComputerClause = hasScopeCondition ? string.Format(SQL_CLAUSE_JOIN_SCOPE_COMPUTER, "sa") : string.Empty;
            string scopeComputerIdnClause = hasScopeCondition ? string.Format("AND sc.Scope_Idn IN ({0})", scopeList) : string.Empty;

            string combinedQuery = string.Format(query, joinScopeComputerClause, codeList, scopeComputerIdnClause);
            DataTable table = db.ExecuteDataTableP(combinedQuery, startDate, endDate, md5Hash, sha1Hash);
            return table;
        }


        /// <summary>
        /// Counts inventory rows for a file by name, size, company and version. The version may
        /// match exactly or be followed by a space and more text, so "1.2" matches "1.2" and "1.2
        /// build 7" but not "1.2.3".
        /// </summary>
        public static int GetComputerCountInInventoryApp(string fileName, long fileSize, string fileVersion, string companyName, string scopeList)
        {
            if (scopeList == null)
            {
                scopeList = string.Empty;
            }

            bool hasScopeCondition = !String.IsNullOrEmpty(scopeList.Trim());

            CyviViaDatabase db = DBCache.db;

            string query =
@"SELECT COUNT(*)
FROM AppSoftware
{0}
WHERE Filename = ? AND FileSize = ? AND (Version = ? OR Version like ?) AND CompanyName = ? {1}";

            string joinScopeComputerClause = hasScopeCondition ? string.Format(SQL_CLAUSE_JOIN_SCOPE_COMPUTER, "AppSoftware") : string.Empty;
            string scopeComputerIdnClause = hasScopeCondition ? string.Format("AND sc.Scope_Idn IN ({0})", scopeList) : string.Empty;

            string combinedQuery = string.Format(query, joinScopeComputerClause, scopeComputerIdnClause);
            return db.ExecuteScalarP(combinedQuery, fileName, fileSize, fileVersion, fileVersion + " %", companyName);
        }

         /// <summary>
        /// Set the Hips's Isolation request to the current database
        /// </summary>
        /// <param name="computer_idn"></param>
        /// <returns></returns>
        public static void SetIsolationActionType(int computer_idn, bool bSet)
        {
            // Writes the request marker that IsNetworkIsolationRequired reads; "Recover" fails
            // that check's comparison with "isolate", so it reads as not required.
            string setResult = bSet ? "Isolate" : "Recover";

            DBCache.db.ExecuteUpdateP("HIPS", new string[] { "IsolationRequired" }, new object[] { setResult }, computer_idn, "Computer_Idn");
        }

        /// <summary>
        /// Get device's Isolation request from DB
        /// </summary>
        /// <param name="computer_idn"></param>
        /// <returns></returns>
        public static bool IsNetworkIsolationRequired(int computer_idn)
        {
            // Returns true only when the column holds "isolate" in any case; a missing row, a
            // NULL, or any exception gives false.
            try
            {
                string selectCommand = string.Format("SELECT IsolationRequired FROM HIPS WHERE Computer_Idn=?");
                DataRow row = DBCache.db.ExecuteRowP(selectCommand, computer_idn);
                if (row == null || row.IsNull("IsolationRequired"))
                {
                    return false;
                }

                string isolationRequest = (string)row["IsolationRequired"];
                return isolationRequest.ToLower() == "isolate";
            }
            catch (Exception)
            {
                return false;
            }
        }


        // Insert the falg ( on when the device got Isoloated, off when the device got recovered on server db
        public static void SetIsolationStatus(int computer_idn, bool Isolated)
        {
            // Marking a device isolated also keeps "Isolate" in IsolationRequired, while
            // recovering clears it to "", so IsNetworkIsolationRequired returns false after
            // recovery.
            string newValue = Isolated ? "Yes" : "No";
            string actionCodeOfVSA = Isolated ? "Isolate" : "";

            DBCache.db.ExecuteUpdateP("HIPS", new string[] { "Isolated", "IsolationRequired" },
                new object[] { newValue, actionCodeOfVSA }, computer_idn, "Computer_Idn");
        }


        // Get the flag from DB.
        // The flag was set woth SetIsolationStatus, and should be checked by the vulnerability scanner
        public static bool IsComputerIsolatedFromNetwork(int computer_idn)
        {
            // Matches "yes" in any case; a missing row, a NULL, or any exception gives false.
            try
            {
                string selectCommand = string.Format("SELECT Isolated FROM HIPS WHERE Computer_Idn=?");
                DataRow row = DBCache.db.ExecuteRowP(selectCommand, computer_idn);
                if (row != null && !row.IsNull("Isolated"))
                {
                    return ((string)row["Isolated"]).ToLower() == "yes";
                }
            }
            catch { }

            return false;
        }

        public static bool IsHIPSInstalled(int computer_idn)
        {
            // Any value whose upper-case form contains "YES" counts as installed, so "yes" and
            // "Yes (active)" are both true; NULL, no row or an exception give false.
            try
            {
                string selectCommand = string.Format("SELECT Installed FROM HIPS WHERE Computer_Idn=?");
                DataRow row = DBCache.db.ExecuteRowP(selectCommand, computer_idn);
                if (row != null && !row.IsNull("Installed"))
                {
                    if (!((string)row["Installed"]).ToUpper().Contains("YES"))
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Sorted by SecurityAction_Idn from newest to oldest, which GetActionRecords relies on
        /// when two actions share a date. Both date bounds are inclusive.
        /// </summary>
        private static DataTable GetActionRecordsDataTable(int computer_idn, string typeFilter, DateTime startDate, DateTime endDate)
        {
            CyviViaDatabase db = DBCache.db;
            string query = "SELECT DISTINCT " + ColumnsToGet +
                " FROM SecurityAction sa " +
                " WHERE sa.Computer_Idn = ? AND sa.ActionDate >= ? AND sa.ActionDate <= ? AND " + typeFilter +
                " order by sa.SecurityAction_Idn desc";

            return db.ExecuteDataTableP(query, computer_idn, startDate, endDate);
        }

        /// <summary>
        /// Returns every matching action, or, with onlyGetLastActionRecord, one action per MD5 hash
        /// and code, keeping the latest ActionDate. Example: key "abc.5" seen at T1 and later at T2
        /// keeps the T2 action. On a tie the first row seen wins, which is the highest ID given the
        /// sort. A row that cannot be filled makes the constructor throw out of this method.
        /// </summary>
        public static List<SecurityAction> GetActionRecords(int computer_idn, string typeFilter, DateTime startDate, DateTime endDate, bool onlyGetLastActionRecord)
        {
            Dictionary<string, SecurityAction> lastDict = new Dictionary<string, SecurityAction>();

            List<SecurityAction> actionList = new List<SecurityAction>();
            DataTable table = GetActionRecordsDataTable(computer_idn, typeFilter, startDate, endDate);
            if (table == null)
                return actionList;

            SecurityAction lastAction = null;
            foreach (DataRow row in table.Rows)
            {
                SecurityAction action = new SecurityAction(row);

                // A null MD5 is formatted as empty, so every action without an MD5 but with the
                // same code shares one key such as ".5".
                string key = string.Format("{0}.{1}", action.MD5Hash, (int)action.ActionCode);
                if (onlyGetLastActionRecord)
                {
                    // A key that is not in the dictionary raises KeyNotFoundException, which is
                    // caught here and read as no earlier action.
                    try
                    {
                        lastAction = lastDict[key];
                    }
                    catch
                    {
                        lastAction = null;
                    }

                    if (lastAction == null || lastAction.ActionDate < action.ActionDate)
                    {
                        lastDict[key] = action;
                    }
                }
                else
                {
                    actionList.Add(action);
                }
            }

            // In all-rows mode the dictionary is empty and this adds nothing; in last-only mode
            // the list order is the dictionary's enumeration order, not date order.
            actionList.AddRange(lastDict.Values);

            return actionList;
        }

        /// <summary>
        /// Localized text for ActionCode, set by Initialize.
        /// </summary>
        public string Text;
        public string ActionTaken;
        public int Computer_Idn;
        /// <summary>
        /// The action code.
        /// </summary>
        public SecurityActionCode ActionCode;

        /// <summary>
        /// Date of the action
        /// </summary>
        public DateTime ActionDate;

        public string Application;
        /// <summary>
        /// These start as empty strings rather than null, so Save writes "" to SAMonitoredDirModi
        /// when the agent data had no directory fields.
        /// </summary>
        public string MonitoredDirPath = "";
        public string MonitoredDirModificationInfo = "";
        /// <summary>
        /// Filled only when the row has a RawEventData column; Save does not write it.
        /// </summary>
        public string RawEventData;

   		/// <summary>
   		/// Backing fields for the hash properties, which store lowercase or null.
   		/// </summary>
   		string _md5hash;
		string _sha1Hash;
        string _sha256Hash;

        public SecurityActionType Type;

        public long FileSize;
        /// <summary>
        /// Stays at DateTime.MinValue when never set or when parsing fails, and Save turns such
        /// early dates into NULL.
        /// </summary>
        public DateTime FileDate;
        public string FileVersion;
        /// <summary>
        /// -1 means not yet saved or filled; Save and Fill replace it with the database identity.
        /// </summary>
        public int ID = -1;
        public string UserName;
        public string ConfigGUID;
        public string LocationID;

        public string CompanyName;
        public string ProductName;
        public string ProductVersion;

        /// <summary>
        /// Set only by GetApplications and GetActionCounts, as the number of distinct computers in
        /// an entry's group.
        /// </summary>
        public int NumberOfComputersReporting;


        /* Exception request fields */

        // the request is from the SecurityExceptionRequest
        // table to the SecurityAction, as this database
        // for exception request is back and forth.
        private int SecurityExceptionRequest_Idn;

        /// <summary>
        /// Built from agent field [9] for exception request codes, or read from ExceptReqDescript
        /// in Fill.
        /// </summary>
        public string ExceptionRequestDescription;
        /// <summary>
        /// Saved with new exception requests and updated by SaveExceptionRequest.
        /// </summary>
        public ExceptionRequestStatus ExceptionRequestStatus;
        /// <summary>
        /// Written only by SaveExceptionRequest, together with the status.
        /// </summary>
        public string CommentToClient;    // the comment from administrator to client.

    }
}

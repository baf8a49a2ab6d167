/*
 * Writes audit-trail entries for patch and definition changes, custom vulnerability group edits
 * and file reputation overrides, each through AuditLDMS.Add. Every public or internal method
 * builds an event name, a target and before/after values, then adds the record under the current
 * audit user name, the local machine name and the database core name. AuditUsername picks that
 * user from the process context, and I_Am_DownloadingContent caches part of that check in a static
 * field. Failures inside the try blocks are logged to RollingLog or dropped, so an audit problem
 * never stops the calling operation. Group names pass through BeautifyGroupName before they are
 * recorded.
 */
using CyviVia.Auditing.Proxy;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// Stateless apart from the cached _iamvaminer flag; every method is static and only adds audit
    /// records.
    /// </summary>
    public class AuditPatch
    {
        /// <summary>
        /// Event names passed to the audit log; they are plain strings, not resource lookups, so
        /// they stay the same in every language.
        /// </summary>
        public static readonly string EventChangeGroup = "Rename group";
        public static readonly string EventChangeScanStatus = "Change definition scan status";
        public static readonly string EventDeleteGroup = "Delete group";
        public static readonly string EventNewGroup = "Create group";
        public static readonly string EventNewMember = "Add group member";
        public static readonly string EventRemoveMember = "Remove group member";
        public static readonly string EventOverrideSeverity = "Override definition severity";
        public static readonly string EventOverrideFileTrust = "Override reputation";

        #region strings
        /// <summary>
        /// Localized labels read once when the class is first used; they shape user names and group
        /// names in audit records.
        /// </summary>
        private static readonly string trueString = PatchResources.GetString("BooleanValue.True");
        private static readonly string falseString = PatchResources.GetString("BooleanValue.False");
        private static readonly string allMachines = DataStrings.Global_AllDevices;
        private static readonly string coreSyncUser = PatchResources.GetString("Username.CoreSyncService");
        private static readonly string vaMinerFormatString = PatchResources.GetString("Username.VAMiner");
        private static readonly string MyCustomGroups = DataStrings.CustomVulnerabilityGroup_RootText_My;
        private static readonly string PublicCustomGroups = DataStrings.CustomVulnerabilityGroup_RootText_Public;
        private static readonly string PublicUser = PatchResources.GetString("UserName.PublicUser");
        #endregion

        /// <summary>
        /// Records a definition scan status change, turning both statuses into text with the same
        /// fixed formatting arguments.
        /// </summary>
        public static void ChangeScanStatus(string vulGuid, Vulnerability.Statuses oldStatus, Vulnerability.Statuses newStatus)
        {
            try
            {
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              AuditPatch.EventChangeScanStatus,
                              vulGuid,
                              Vulnerability.GetStatusAsString(oldStatus, false, 0, false),
                              Vulnerability.GetStatusAsString(newStatus, false, 0, false),
                              DBCache.db.CoreName);
            }
            catch (Exception ex)
            {
                // A failed audit is only logged, so the status change that was already made still
                // stands.
                RollingLog.Log("Failed to submit audit request for changed scan status for vulnerability {0}.  {1}",
                                vulGuid, ex.Message);
            }
        }

        private static string BooleanToString(bool value)
        {
            if (value) { return trueString; }
            return falseString;
        }

        /// <summary>
        /// True when the current thread's name marks content download work, or when the entry
        /// assembly is the miner executable; the second check is cached in _iamvaminer.
        /// </summary>
        public static bool I_Am_DownloadingContent
        {
            get
            {
                string myThreadName = System.Threading.Thread.CurrentThread.Name;
                // The thread name check runs on every call and comes before the cached value, so a
                // matching thread returns true even after the setter stored false.
                if (!String.IsNullOrEmpty(myThreadName))
                {
                    if (myThreadName.Contains("SaveToDBThread") || myThreadName.Contains("LoadingPatchSources"))
                    {
                        return true;
                    }
                }
                //Default behavior is to query the AppDomain and cache the answer, because this next if statement is really slow
                if (_iamvaminer == null)
                {
                    _iamvaminer = false;
                    // GetEntryAssembly can return null when there is no managed entry point, which
                    // leaves the cached answer false.
                    Assembly myAssembly = Assembly.GetEntryAssembly();
                    // CodeBase is lowercased first, so a path ending in "VAMiner.exe" also
                    // matches.
                    if (myAssembly != null && myAssembly.CodeBase.ToLower().EndsWith("vaminer.exe"))
                    {
                        _iamvaminer = true;
                    }
                }
                return (bool)_iamvaminer;
            }
            set
            {
                // Setting the flag replaces the cached answer, so the entry assembly check is
                // skipped from then on.
                _iamvaminer = value;
            }
        }

        private static bool? _iamvaminer = null;

        /// <summary>
        /// Chooses the user name stamped on every audit record, in order of precedence: core sync
        /// service, then content download, then the console user.
        /// </summary>
        private static string AuditUsername
        {
            get
            {
                if (CyviVia.ManagementSuite.Data.Exportable.I_Am_CoreSyncService)
                {
                    return coreSyncUser;
                }
                if (I_Am_DownloadingContent)
                {
                    // During content download the console user's name goes into the localized
                    // miner format string instead of being used as is.
                    return string.Format(vaMinerFormatString, CyviVia.ManagementSuite.Data.DBConsoleUser.CurrentUser.UserName);
                }
                return CyviVia.ManagementSuite.Data.DBConsoleUser.CurrentUser.UserName;
            }
        }
        /// <summary>
        /// A scope of 0 or less means all devices; see ToggleBool.
        /// </summary>
        public static void ToggleAutofix(string vulGuid, bool enable, int scopeIdn)
        {
            ToggleBool(vulGuid, "autofix", enable, scopeIdn);
        }

        public static void ToggleScan(string vulGuid, bool enable, int scopeIdn)
        {
            ToggleBool(vulGuid, "scan", enable, scopeIdn);
        }

        /// <summary>
        /// Records a boolean definition setting change. The event name, scope label and new value
        /// are all derived from the arguments.
        /// </summary>
        public static void ToggleBool(string vulGuid, string columnName, bool enable, int scopeIdn)
        {
            // Go generic with "scan" field name because the UI does and I don't want to touch that again
            if (columnName == "scan") { columnName = "scan status"; }

            string eventName;
            // For example, column "autofix" with scopeIdn 5 gives "Change autofix for scope", and
            // with scopeIdn 0 gives "Change autofix".
            if (scopeIdn > 0) { eventName = string.Format("Change {0} for scope", columnName); }
            else { eventName = String.Format("Change {0}", columnName); }

            try
            {
                // If the scope is not in the user's cached allowed scopes, the record keeps the
                // bare number, such as "5".
                string scopeName = scopeIdn.ToString();
                if (scopeIdn <= 0)
                {
                    scopeName = AuditPatch.allMachines;
                }
                else
                {
                    Scope2 myscope;
                    Dictionary<int, Scope2> allowedScopes = Scope2.GetUserAllowedScopesCached();
                    if (allowedScopes.TryGetValue(scopeIdn, out myscope))
                    {
                        scopeName = myscope.Name;
                    }
                }

                string scopeHtml = "";
                // Scope details are only attached for a real scope; the all-devices case sends an
                // empty string here.
                if (scopeIdn > 0)
                {
                    scopeHtml = string.Format("<Scope>{0}</Scope>", scopeName);
                }
                // The old value is left empty and the new value is bool.ToString(), so "True" or
                // "False".
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              eventName,
                              vulGuid,
                              "",
                              enable.ToString(),
                              scopeHtml,
                              DBCache.db.CoreName);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to submit audit request for changed scan status for vulnerability {0}.  {1}",
                                vulGuid, ex.Message);
            }
        }

        /// <summary>
        /// Severities are turned into text by Vulnerability.SeverityAsString, which receives the
        /// nullable overrides as they are.
        /// </summary>
        public static void OverrideSeverity(string vulGuid, int? previousOverride, int? newOverride)
        {
            try
            {
                string previousSeverity = Vulnerability.SeverityAsString(previousOverride);
                string newSeverity = Vulnerability.SeverityAsString(newOverride);
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              AuditPatch.EventOverrideSeverity,
                              vulGuid,
                              previousSeverity,
                              newSeverity,
                              null,
                              DBCache.db.CoreName);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to submit audit request for overridden severity for vulnerability {0}.  {1}", vulGuid, ex.Message);
            }
        }

        /// <summary>
        /// Records a reputation override for a file, identified by a localized "name, version,
        /// size" string. Missing size or version become localized "unknown" labels.
        /// </summary>
        public static void OverrideFileTrust(string filename, string version, long size,
                                             bool wasOverriding, AgentBehaviors.TrustValueEnum previousOverride,
                                             bool isOverriding, AgentBehaviors.TrustValueEnum newOverride)
        {
            // A size of 0 or less counts as unknown; any positive size is written as a plain
            // number.
            string sizeString;
            if (size <= 0) { sizeString = PatchResources.GetString("Size_unknown"); }
            else { sizeString = size.ToString(); }
            if (string.IsNullOrEmpty(version)) { version = PatchResources.GetString("Version_unknown"); }
            // The audit target is built before the try block, so only the steps inside it are
            // caught and logged.
            string auditString = string.Format(PatchResources.GetString("Filename_Version_Size"), filename, version, sizeString);

            try
            {
                // When no override was in place, the localized "no override" text replaces the
                // enum value; newState below works the same way.
                string previousState;
                if (!wasOverriding) { previousState = PatchResources.GetString("TrustOverride.NoOverride"); }
                else { previousState = AgentBehaviors.TrustedFileHelper.TrustValueToString(previousOverride); }

                string newState;
                if (!isOverriding) { newState = PatchResources.GetString("TrustOverride.NoOverride"); }
                else { newState = AgentBehaviors.TrustedFileHelper.TrustValueToString(newOverride); }

                // The time of the last reputation override is saved as a setting before the audit
                // is added; if saving throws, no audit record is added and the error is logged.
                PatchSettings.SetDateValue("LastOverrodeReputation", DBCache.db.GetDate());

                // This event goes under the "Application Control" category, unlike the "Patch"
                // category the other events use.
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Application Control", // Do not translate
                              AuditPatch.EventOverrideFileTrust,
                              auditString,
                              previousState,
                              newState,
                              null,
                              DBCache.db.CoreName);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to submit audit request for overridden file trust for file {0}.  {1}", auditString, ex.Message);
            }
        }

        /// <summary>
        /// Compares a definition's stored status and autofix, from ExistingStatusAndAutofix, with
        /// the values being saved, and audits each one that differs.
        /// </summary>
        internal static void Save(ExistingStatusAndAutofix oldInfo, Vulnerability vulnerability)
        {
            // With no stored row these defaults apply: any status other than Unknown is audited as
            // a change.
            Vulnerability.Statuses oldStatus = Vulnerability.Statuses.Unknown;
            bool oldAutofix = false;
            if (oldInfo != null)
            {
                oldStatus = oldInfo.Status;
                oldAutofix = oldInfo.Autofix;
            }
            if (oldStatus != vulnerability.Status)
            {
                AuditPatch.ChangeScanStatus(vulnerability.Guid, oldStatus, vulnerability.Status);
            }
            // A new definition (oldInfo null) always gets an autofix record, even when AutoFix is
            // false. Scope 0 records it as all devices.
            if (oldAutofix != vulnerability.AutoFix || oldInfo == null)
            {
                AuditPatch.ToggleAutofix(vulnerability.Guid, vulnerability.AutoFix, 0);
            }
        }

        /// <summary>
        /// Uses the shorter AuditLDMS.Add overload, with the definition guid as the only detail.
        /// </summary>
        internal static void DeleteVulnerability(Vulnerability vulnerability)
        {
            try
            {
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              "Delete definition",
                              vulnerability.Guid,
                              DBCache.db.CoreName);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to submit audit request for changed scan status for vulnerability {0}.  {1}",
                                vulnerability.Guid, ex.Message);
            }
        }

        internal static void ChangePatchScanStatus(Patch patch)
        {
            // The guid is built before the try block, so the catch can still report it.
            string guid = Vulnerability.FormatGuid(patch.Lang, patch.Vul_ID);
            try
            {
                string xmlAdditionalDetails = string.Format("<Definition>{0}</Definition>", guid);
                // Only Enabled counts as enabled; every other patch state is recorded as disabled.
                string state = (patch.State == Patch.States.Enabled) ? Vulnerability.enabledString : Vulnerability.disabledString;
                // The rule's unique file name is the audit target, and the owning definition's
                // guid goes in the XML details.
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              "Change rule scan status",
                              patch.UniqueFilename,
                              "",
                              state,
                              xmlAdditionalDetails,
                              DBCache.db.CoreName);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to submit audit request for changed rule scan enabled for vulnerability {0}, rule {1}.  {2}",
                                guid, patch.UniqueFilename, ex.Message);
            }
        }

        /// <summary>
        /// Turns a stored group path of the form "&lt;site&gt; + &lt;rest&gt;" into a display name
        /// with the root label first and the site in brackets. Null comes back unchanged.
        /// </summary>
        internal static string BeautifyGroupName(string name)
        {
            if (name == null) { return name; }
            int plusIndex = name.IndexOf(" + ");
            // With no " + ", or when it sits at position 0, the whole name is taken as the site
            // and the rest is empty.
            if (plusIndex <= 0) { plusIndex = name.Length; }
            string myCustomGroups;
            string siteNumber = name.Substring(0, plusIndex);
            // For example, "1 + Foo" gives the public root text, then " + Foo", then "  [ " plus
            // the public user label plus " ]"; "7 + Foo" keeps "7" inside the brackets and uses
            // the "My" root text.
            if (string.Compare(siteNumber, "1") == 0)
            {
                siteNumber = PublicUser;
                myCustomGroups = PublicCustomGroups;
            }
            else
            {
                myCustomGroups = MyCustomGroups;
            }
            return string.Format("{0}{1}  [ {2} ]",
                                 myCustomGroups,
                                 name.Substring(plusIndex),
                                 siteNumber);
        }

        /// <summary>
        /// Audits adding one member by its database id. An id with no guid produces no record, and
        /// audit failures are swallowed without logging.
        /// </summary>
        internal static void GroupNewMember(CustomVulnerabilityGroup customVulnerabilityGroup, int memberIdn)
        {
            string sig = Vulnerability.GetGuidFromIdn(memberIdn);
            if (String.IsNullOrEmpty(sig)) { return; }

            string groupName;
            // Reads the group's full name through its cached lookup, unlike the delete methods,
            // which call GetFullName.
            groupName = AuditPatch.BeautifyGroupName(customVulnerabilityGroup.GetFullNameCached());
            try
            {
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              AuditPatch.EventNewMember,
                              groupName,
                              "",
                              sig,
                              DBCache.db.CoreName);
            }
            catch { }

        }

        /// <summary>
        /// Overload for callers that already have the group name and the Vulnerability object; the
        /// member guid takes the argument slot after the group name.
        /// </summary>
        internal static void GroupNewMember(string groupName, Vulnerability v)
        {
            try
            {
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              AuditPatch.EventNewMember,
                              AuditPatch.BeautifyGroupName(groupName),
                              v.Guid,
                              null,
                              DBCache.db.CoreName);
            }
            catch { }
        }

        /// <summary>
        /// Audits removal of one member, passing the same argument layout as the name-based
        /// GroupNewMember.
        /// </summary>
        internal static void GroupDeleteMember(string groupName, Vulnerability v)
        {
            try
            {
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              AuditPatch.EventRemoveMember,
                              AuditPatch.BeautifyGroupName(groupName),
                              v.Guid,
                              null,
                              DBCache.db.CoreName);
            }
            catch { }
        }

        /// <summary>
        /// Audits removal of every member id listed in a comma-separated SQL IN list, one record
        /// per id.
        /// </summary>
        internal static void GroupDeleteMembers(CustomVulnerabilityGroup customVulnerabilityGroup, string inClause)
        {
            // For example, "12,15,,x" audits ids 12 and 15; the empty entry and "x" are skipped.
            string[] memberIdnStrings = inClause.Split(new char[] { ',' });
            string groupName = AuditPatch.BeautifyGroupName(customVulnerabilityGroup.GetFullName());
            foreach (string memberIdnStr in memberIdnStrings)
            {
                int memberIdn;
                if (!String.IsNullOrEmpty(memberIdnStr) && Int32.TryParse(memberIdnStr, out memberIdn))
                {
                    string sig = Vulnerability.GetGuidFromIdn(memberIdn);
                    if (String.IsNullOrEmpty(sig)) { continue; }
                    // Each record has its own try, so one failed audit does not stop the rest of
                    // the list.
                    try
                    {
                        AuditLDMS.Add(AuditUsername,
                                      System.Environment.MachineName,
                                      "Patch",
                                      AuditPatch.EventRemoveMember,
                                      groupName,
                                      sig,
                                      null,
                                      DBCache.db.CoreName);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Uses the shorter AuditLDMS.Add overload with only the display group name as detail.
        /// </summary>
        internal static void GroupDeleteGroup(CustomVulnerabilityGroup customVulnerabilityGroup)
        {
            string groupName = AuditPatch.BeautifyGroupName(customVulnerabilityGroup.GetFullName());

            try
            {
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              AuditPatch.EventDeleteGroup,
                              groupName,
                              DBCache.db.CoreName);
            }
            catch { }
        }

        internal static void GroupNewGroup(string previousName, CustomVulnerabilityGroup customVulnerabilityGroup)
        {
            // Called after the group was saved in the DB
            string newName = customVulnerabilityGroup.GetFullName();

            // We only care if the name changed
            if (string.Compare(previousName, newName) == 0) { return; }

            // Both names are prettified only after the equality check, which compares the raw
            // stored names.
            newName = AuditPatch.BeautifyGroupName(newName);
            previousName = AuditPatch.BeautifyGroupName(previousName);

            try
            {
                string eventName;
                // A null previous name stays null through BeautifyGroupName, so that case records
                // "Create group"; any other previous name records "Rename group".
                if (String.IsNullOrEmpty(previousName))
                {
                    eventName = AuditPatch.EventNewGroup;
                }
                else
                {
                    eventName = AuditPatch.EventChangeGroup;
                }
                AuditLDMS.Add(AuditUsername,
                              System.Environment.MachineName,
                              "Patch",
                              eventName,
                              "",
                              previousName,
                              newName,
                              DBCache.db.CoreName);
            }
            catch { }
        }
    }
}

/*
 * Writes three state definition files for every row in the Package table: detect, enforce and
 * revert. SerializeContent loads one lightweight entry per package and passes each to
 * SerializePackageToStateDefinition, which loads the full package. For each of the three target
 * directories, it rebuilds the file only when the file is missing or older than the package's
 * saved date. It then stamps the file with that date so later runs skip it. Detect rules come from
 * the package's detectable items, enforce rules from its command line, files and settings, and
 * revert rules from a separate uninstall package.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.StateDefinition;
using CyviVia.ManagementSuite.Database;
using SWDPackageData = CyviVia.SWD.Package.Data;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public partial class PackageSerializer : DefinitionSerializer
    {
        /// <summary>
        /// Bound into the load query's Type column, so every SDEntry carries it, and passed to the
        /// SDDetect, SDEnforce and SDRevert constructors.
        /// </summary>
        const int _definitionType = 9;

        /// <summary>
        /// Command type shared by the install, prerequisite and revert commands; the PATH and ARGS
        /// keys below name the executable and its arguments in each command's argument list.
        /// </summary>
        const string _cmdExeType = "EXECUTEFILE";
        const string _cmdArgs = "ARGS";
        const string _cmdPath = "PATH";

        private Dictionary<string, bool> _filesToKeep = new Dictionary<string, bool>();
        private Dictionary<string, bool> _directoriesToBrowse = new Dictionary<string, bool>();

        /// <summary>
        /// SerializeContent
        /// </summary>
        public void SerializeContent()
        {
            // One lightweight row per package: the ID feeds the full load, the Guid and constant
            // Type build the file paths, and Date decides whether each file is stale.
            List<SDEntry> entries = DB.Load<SDEntry>("Select p.PACKAGE_IDN as ID, p.Guid, p.LastSavedDate as Date, Revision, Type=? from Package p", 
                DBLoadSaveLevel.MinimumSet, _definitionType);

            // A null result ends the run quietly; an empty list reports a group of 0 and the loop
            // does nothing.
            if (entries == null)
            {
                return;
            }

            // The group is announced with the entry count before any per-package messages are
            // written.
            Progress.Group(PatchResources.GetString("Event.LookingForPackagePublishChanges"), entries.Count);
            foreach (SDEntry entry in entries)
            {
                // The returned success flag is not used here, so one package that fails to load
                // only logs an error and the loop moves on.
                SerializePackageToStateDefinition(entry);
            }
        }

        /// <summary>
        /// SerializePackageToStateDefinition
        /// </summary>
        /// <param name="entry"></param>
        /// <returns>success</returns>
        protected bool SerializePackageToStateDefinition(SDEntry entry)
        {
            // Becomes true once any one of the three files is rewritten; it stays false when all
            // three are already current.
            bool result = false;
            // The file path is built from the entry's Guid and Type, not from the loaded package,
            // so it is known even before the load.
            string defPath = GetDefinitionPath(ContentFileSystem.StateDefsDir, new SDDetect(entry.Guid, entry.Type));
            SWDPackageData.EPackage pkg = (SWDPackageData.EPackage)Exportable.LoadFromDB(typeof(SWDPackageData.EPackage), entry.ID);
            // Without the package none of the three files can be built, so all are left as they
            // are.
            if (pkg == null)
            {
                Progress.Error("Failed load package {0}", entry.ID);
                return false;
            }
            // Up-to-date check: a file whose write time is not older than the database date is
            // kept unchanged.
            if (ContentFileSystem.FileIsOlderOrMissing(defPath, entry.Date))
            {
                Progress.Normal(PatchResources.GetString("Event.WritingDetectLogic"), entry.Guid);
                SDDetect detect = null;
                try
                {
                    // Detect building goes through GetDetectRules, which rethrows after logging,
                    // so a failure reaches this catch.
                    detect = SDDetectFromPackage(pkg);
                }
                catch (Exception)
                {
                    // The rules could not be read; the file is left stale so the next run builds it again.
                }
                // Only a detect object that was both built and written gets its timestamp set and
                // counts as success.
                if (detect != null && GlobalBiz.SerializeObjectToFile(detect, defPath))
                {
                    // Setting the write time to the package's save date, rather than the current
                    // time, is what lets the FileIsOlderOrMissing check skip this file on the next
                    // run.
                    File.SetLastWriteTime(defPath, pkg.LastSavedDate);
                    result = true;
                }
            }

            // Enforce is checked against its own directory and date, independently of whether the
            // detect file was rewritten.
            defPath = GetDefinitionPath(ContentFileSystem.StateEnforceDir, new SDEnforce(entry.Guid, entry.Type));
            if (ContentFileSystem.FileIsOlderOrMissing(defPath, entry.Date))
            {
                Progress.Normal(PatchResources.GetString("Event.WritingEnforceLogic"), entry.Guid);
                SDEnforce enforce = SDEnfoceFromPackage(pkg);
                // The write time is stamped only after a successful write, so a failed write
                // leaves the file stale and it is retried on the next run.
                if (GlobalBiz.SerializeObjectToFile(enforce, defPath))
                    File.SetLastWriteTime(defPath, pkg.LastSavedDate);
                result = true;
            }

            // Revert follows the same pattern; its content comes from the package's uninstall
            // package, not from pkg itself.
            defPath = GetDefinitionPath(ContentFileSystem.StateRevertDir, new SDRevert(entry.Guid, entry.Type));
            if (ContentFileSystem.FileIsOlderOrMissing(defPath, entry.Date))
            {
                Progress.Normal(PatchResources.GetString("Event.WritingRevertLogic"), entry.Guid);
                SDRevert revert = SDRevertFromPackage(pkg);
                if (GlobalBiz.SerializeObjectToFile(revert, defPath))
                    File.SetLastWriteTime(defPath, pkg.LastSavedDate);
                result = true;
            }
            
            return result;
        }

        /// <summary>
        /// Get Unique File Name
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns>unique name</returns>
        private string GetUniqueFileName(SWDPackageData.EPackage pkg)
        {
            // Shared by the detect, enforce and revert rules of a package; for a Guid "abc" the
            // result is "*abc.Rule0". Revert rules pass the uninstall package, so they get that
            // package's Guid.
            return "*" + pkg.Guid + ".Rule0";
        }

        /// <summary>
        /// SDDetext From Package
        /// 
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns>sd</returns>
        private SDDetect SDDetectFromPackage(SWDPackageData.EPackage pkg)
        {
            List<SDDetectRule> rules = GetDetectRules(pkg);

            // The title, description and revision are copied from the package; Rules may be null
            // when the package has no detectable items.
            SDDetect sd = new SDDetect(pkg.__GuidForExporting, _definitionType)
            {
                Title = pkg.Name,
                Description = pkg.Description,
                Rules = rules,
                Revision = pkg.Revision
            };
            
            return sd;
        }

        /// <summary>
        /// GetDetectRules
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns>List of Detect Rule</returns>
        private List<SDDetectRule> GetDetectRules(SWDPackageData.EPackage pkg)
        {
            List<SDDetectRule> detectRules = new List<SDDetectRule>();

            try
            {
                // Detectable items are fetched by the package's database ID; each hashtable
                // describes one registry or file check.
                SWDPackageData.DetectableItems items = new SWDPackageData.DetectableItems(pkg.ID);
                Hashtable[] ht = items.GetHashTables();
                // With no items, null is returned instead of an empty list, so the detect
                // definition carries no rules at all.
                if (ht.Count() <= 0)
                {
                    return null;
                }

                // A single rule per package; its platforms and prerequisite filters apply to every
                // registry and file check added below.
                SDDetectRule detectRule = new SDDetectRule()
                {
                    Platforms = GetPackagePlatforms(pkg),
                    QueryFilters = GetPreReqQuery(pkg),
                    UniqueFilename = GetUniqueFileName(pkg)
                };

                SetPackageDetectRule(ht, detectRule);
                detectRules.Add(detectRule);
            }
            catch (Exception ex)
            {
                // The full exception goes to the rolling log and the message to progress; it is
                // then rethrown so the caller can abandon the detect file.
                RollingLog.Log(ex.ToString());
                Progress.Error("{0}", ex.Message);
                throw;
            }

            return detectRules;
        }

        /// <summary>
        /// Get Package Platform
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns>Platform name's list</returns>
        private List<string> GetPackagePlatforms(SWDPackageData.EPackage pkg)
        {
            // Linux and Mac packages target all platforms of that family; every other type falls
            // through to the single Windows entry.
            if (pkg.Type == (int)SWDPackageData.EPackage.PackageType.Linux)
            {
                return Platform.AllLinuxPlatforms;
            }

            if (pkg.Type == (int)SWDPackageData.EPackage.PackageType.Mac)
            {
                return Platform.AllMacPlatforms;
            }

            return new List<string> { "win%" };
        }

        /// <summary>
        /// Get Pre-req Query
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns>the List of Pre-req works</returns>
        private List<string> GetPreReqQuery(SWDPackageData.EPackage pkg)
        {
            // Both the ID and the loaded query object must be present; otherwise the rule has no
            // query filter.
            if (pkg.PrereqQueryIdn <= 0 || pkg.PrereqQuery ==null)
            {
                return null;
            }

            List<string> queries = new List<string>();
            queries.Add(pkg.PrereqQuery.Guid);
            return queries;
        }

        /// <summary>
        /// Set Package Detect Rule
        /// </summary>
        /// <param name="items"></param>
        /// <param name="rule"></param>
        private void SetPackageDetectRule(Hashtable[] items, SDDetectRule rule)
        {
            foreach (Hashtable hash in items)
            {
                // The presence of a REGPATH key decides the kind: any hashtable without it is
                // treated as a file check.
                if (hash.ContainsKey("REGPATH"))
                {
                    // Lists are created lazily, so a rule with only file checks keeps RegKeys
                    // null, and one with only registry checks keeps Files null.
                    if (rule.RegKeys == null)
                    {
                        rule.RegKeys = new List<SDRegistry>();
                    }
                    rule.RegKeys.Add(GetRegistry(hash));
                }
                else
                {
                    if (rule.Files == null)
                    {
                        rule.Files = new List<SDFile>();
                    }
                    rule.Files.Add(GetFile(hash));
                }
            }
        }

        /// <summary>
        /// Get Registry
        /// </summary>
        /// <param name="item">HashTable</param>
        /// <returns>SDRegistry</returns>
        private SDRegistry GetRegistry(Hashtable item)
        {
            SDRegistry reg = new SDRegistry();
            foreach (DictionaryEntry de in item)
            {
                try
                {
                    // Keys are lowercased, so any casing matches; unknown keys are reported, but
                    // the remaining keys are still read.
                    switch (de.Key.ToString().ToLower())
                    {
                        case "regpath":
                            reg.Key = de.Value.ToString();
                            break;
                        case "regvaluename":
                            reg.Name = de.Value.ToString();
                            break;
                        case "regdata":
                            reg.Value = de.Value.ToString();
                            break;
                        default:
                            Progress.Error(PatchResources.GetString("Event.UnrecognizedRegMacro"), de.Key.ToString());
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Each key is guarded on its own, so one bad value leaves only that field
                    // unset.
                    Progress.Error("@@Exception in GetRegistry: {0}", e.Message);
                }
            }
            
            return reg;
        }
        /// <summary>
        /// Get File
        /// </summary>
        /// <param name="item">HashTable</param>
        /// <returns>SDFile</returns>
        private SDFile GetFile(Hashtable item)
        {
            SDFile file = new SDFile();
            foreach (DictionaryEntry de in item)
            {
                try
                {
                    switch (de.Key.ToString().ToLower())
                    {
                        case "filepath":
                            file.Path = de.Value.ToString();
                            break;
                        case "minversion":
                            file.MinVersion = de.Value.ToString();
                            break;
                        case "sizeinbytes":
                            // Convert.ToInt64 accepts numeric or numeric-string values; anything
                            // else throws and the size is left unset.
                            file.Size = Convert.ToInt64(de.Value);
                            break;
                        case "checksum":
                            file.Checksum = de.Value.ToString();
                            break;
                        case "mindate":
                            // The value is taken as a tick count, so 0 gives DateTime.MinValue.
                            file.Date = new DateTime(Convert.ToInt64(de.Value));
                            break;
                        case "flags":
                            file.Flags = de.Value.ToString();
                            break;
                        default:
                            Progress.Error(PatchResources.GetString("Event.UnrecognizedFileAttribute"), de.Key.ToString());
                            break;
                    }
                }
                catch (Exception e)
                {
                    Progress.Error("@@Exception in GetFile: {0}", e.Message);
                }
            }
            return file;
        }

        /// <summary>
        /// Default Return Code Template Guid
        /// </summary>
        /// <param name="pkgType"></param>
        /// <returns></returns>
        private string DefaultReturnCodeTemplateGuid(int pkgType)
        {
            try
            {
                // Looks up the default return code template for this package type; if more than
                // one row is marked default, only the row ExecuteRowP returns is used.
                DataRow dr = DBCache.db.ExecuteRowP("select guid from ReturnCodeTemplate where type=? and isdefault=1", pkgType);
                if (dr != null)
                {
                    return RowHelper.GetString(dr, "GUID");
                }
            }
            catch (Exception e)
            {
                Progress.Error("@@DefaultReturnCodeTemplateGuid: {0}", e.Message);
            }

            // Reached when no default row exists or the lookup threw; callers then store an empty
            // template Guid.
            return string.Empty;
        }

        /// <summary>
        /// SD Enforce From Package
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns></returns>
        private SDEnforce SDEnfoceFromPackage(SWDPackageData.EPackage pkg)
        {
            SDEnforce sd = new SDEnforce(pkg.Guid, _definitionType)
            {
                Title = pkg.Name,
            };
            
            sd.Rules = GetEnforceRules(pkg);
            return sd;
        }

        /// <summary>
        /// Get Enforce Rules
        /// </summary>
        /// <param name="pkg">the Epackage</param>
        /// <returns>the list of enforce rules</returns>
        private List<SDEnforceRule> GetEnforceRules(SWDPackageData.EPackage pkg)
        {
            List<SDEnforceRule> rules = new List<SDEnforceRule>();
            SDEnforceRule rule = GetPackageEnforceRule(pkg);
            rules.Add(rule);
            return rules;
        }

        /// <summary>
        /// Get Package Enforce Rule
        ///    NOTE: A future data model may have more than 1 rule.
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>the Enforce rule</returns>
        private SDEnforceRule GetPackageEnforceRule(SWDPackageData.EPackage pkg)
        {
            // Built from the install package itself; RunAsUser is true only when RunAs equals
            // exactly 1.
            SDEnforceRule rule = new SDEnforceRule
            {
                Commands = GetCommands(pkg),
                UniqueFilename = GetUniqueFileName(pkg),

                AdditionalFiles = GetAdditionalFiles(pkg),
                PreInstall = GetDependentPackages(pkg),
                RunAsUser = pkg.RunAs == 1,
                DisableWow64Redirect = pkg.DisableWow64Redirect,
                ReturnCodeTemplate = ((pkg.ReturnCodeTemplate == null)
                                    ? DefaultReturnCodeTemplateGuid(pkg.Type)
                                    : pkg.ReturnCodeTemplate.Guid),
                UACElevation = pkg.UACElevation,
                AdditionalConfig = GetAdditionalConfigs(pkg)
            };

            return rule;
        }

        /// <summary>
        /// Get Commands
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns></returns>
        private List<SDCommand> GetCommands(SWDPackageData.EPackage pkg)
        {
            List<SDCommand> commands = new List<SDCommand>();
            SDCommand sdCmd = new SDCommand()
            {
                Type = _cmdExeType, Arguments = new List<NameValuePair>()
            };

            sdCmd.Type = _cmdExeType;
            // Index 0 matches the first entry GetAdditionalFiles builds, which is always the
            // package's primary file.
            sdCmd.Arguments.Add(new NameValuePair(_cmdPath, "%AdditionalFile0%"));
            sdCmd.Arguments.Add(new NameValuePair(_cmdArgs, pkg.CommandLine));
            // Each command is marked to be waited on, so the prerequisite runs only after the main
            // command has finished.
            sdCmd.Arguments.Add(new NameValuePair("WAIT", "true"));
            commands.Add(sdCmd);

            //Add any prereq command last.
            sdCmd = GetPreReqExe(pkg);
            // Appended after the main install command, so the command order is install first, then
            // prerequisite.
            if (sdCmd != null)
            {
                commands.Add(sdCmd);
            }

            return commands;
        }

        /// <summary>
        /// GetPreReqExe
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>SDCommand</returns>
        private SDCommand GetPreReqExe(SWDPackageData.EPackage pkg)
        {
            // With no package files there is nothing to number, so no prerequisite command is
            // produced.
            if (pkg._additionalFilesCollection.PackageFiles.Count <= 0)
            {
                return null;
            }

            // Numbering starts at 1 because index 0 is the primary file. If the second package
            // file has Flags == 1, i is 2 and the token is %AdditionalFile2%, which is that file's
            // position in the additional files list.
            int i = 1;
            foreach (SWDPackageData.AdditionalFile package in pkg._additionalFilesCollection.PackageFiles)
            {
                // Only the first file flagged 1 becomes a command; any later flagged files are
                // ignored.
                if (package.Flags == 1)
                {
                    SDCommand sdCmd = new SDCommand() { Type = _cmdExeType, Arguments = new List<NameValuePair>() };
                    string content = string.Format("%AdditionalFile{0}%", i);
                    sdCmd.Arguments.Add(new NameValuePair(_cmdPath, content));
                    sdCmd.Arguments.Add(new NameValuePair(_cmdArgs, package.CommandLine));
                    sdCmd.Arguments.Add(new NameValuePair("WAIT", "true"));
                    return sdCmd;
                }
                ++i;
            }

            return null;
        }

        /// <summary>
        /// Get Additional Files
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>Additional Files list</returns>
        private List<SDAdditionalFile> GetAdditionalFiles(SWDPackageData.EPackage pkg)
        {
            List<SDAdditionalFile> additionalFiles = new List<SDAdditionalFile>();

            // The primary file is always listed first, followed by the package files in collection
            // order; GetCommands and GetPreReqExe depend on this ordering for their index tokens.
            additionalFiles.Add(new SDAdditionalFile(pkg.PrimaryFile, pkg.Hash));
            if (pkg._additionalFilesCollection.PackageFiles.Count > 0)
            {
                foreach (SWDPackageData.AdditionalFile additionalfile in pkg._additionalFilesCollection.PackageFiles)
                {
                    additionalFiles.Add(new SDAdditionalFile(additionalfile.FullPath, additionalfile.Hash));
                }
            }

            return additionalFiles;
        }

        /// <summary>
        /// Get Additional Configs
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>List of Additional Configs</returns>
        private List<NameValuePair> GetAdditionalConfigs(SWDPackageData.EPackage pkg)
        {
            List<NameValuePair> additionalConfigs = new List<NameValuePair>();

            additionalConfigs.Add(new NameValuePair("PackageType", pkg.Type.ToString()));
            additionalConfigs.Add(new NameValuePair("Description", pkg.Description));
            // The two optional Guids are included only when non-empty, so consumers must treat
            // them as possibly absent.
            if (pkg.Package_Guid.Length > 0)
            {
                additionalConfigs.Add(new NameValuePair("PackageGuid", pkg.Package_Guid));
            }
            if (pkg.LegacyApmGuid.Length > 0)
            {
                additionalConfigs.Add(new NameValuePair("LegacyApmGuid", pkg.LegacyApmGuid));
            }

            // Only Windows packages carry this flag, written as "True" or "False".
            if (pkg.Type == (int)SWDPackageData.EPackage.PackageType.Windows)
            {
                additionalConfigs.Add(new NameValuePair("RunMSIExecDirectly", pkg.RunMsiexecDirectly.ToString()));
            }

            return additionalConfigs;
        }

        /// <summary>
        /// Get Dependent Packages
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>List of Dependent Packages</returns>
        private List<string> GetDependentPackages(SWDPackageData.EPackage pkg)
        {
            List<string> dependencies = new List<string>();

            // GetDependencies fills the list in place; an empty result is turned into null so
            // PreInstall stays unset.
            GetDependencies(pkg.ID, dependencies);
            if (dependencies.Count() > 0)
            {
                return dependencies;
            }

            return null;
        }

        /// <summary>
        /// SD Revert From Package
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns></returns>
        private SDRevert SDRevertFromPackage(SWDPackageData.EPackage pkg)
        {
            SDRevert sd = new SDRevert(pkg.Guid, _definitionType)
            {
                Title = pkg.Name
            };

            sd.Rules = GetRevertRules(pkg);
            return sd;
        }

        /// <summary>
        /// Get Revert Rules
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>List<SDRevertRule></returns>
        private List<SDRevertRule> GetRevertRules(SWDPackageData.EPackage pkg)
        {
            List<SDRevertRule> rules = new List<SDRevertRule>();
            SDRevertRule rule;
            // A non-positive uninstall ID means the package cannot be reverted; the rule is still
            // added, with CanRevert false.
            if (pkg.uninstallPackageID <= 0)
            {
                rule = new SDRevertRule() { CanRevert = false };
            }
            else
            {
                SWDPackageData.EPackage uninstallPkg = (SWDPackageData.EPackage)Exportable.LoadFromDB(typeof(SWDPackageData.EPackage), pkg.uninstallPackageID);
                if (uninstallPkg == null)
                {
                    // A missing uninstall package is logged and treated the same as having none,
                    // so revert content is still written.
                    Progress.Error("Failed load package {0}", pkg.uninstallPackageID);
                    rule = new SDRevertRule() { CanRevert = false };
                }
                else
                {
                    rule = GetPackageRevertRule(uninstallPkg);
                }
            }

            rules.Add(rule);
            return rules;
        }

        /// <summary>
        /// Get Package Revert Rule
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>SDRevertRule</returns>
        private SDRevertRule GetPackageRevertRule(SWDPackageData.EPackage pkg)
        {
            SDRevertRule rule = new SDRevertRule
            {
                Commands = GetRevertCommands(pkg),
                UniqueFilename = GetUniqueFileName(pkg),
                CanRevert = true
            };

            return rule;
        }

        /// <summary>
        /// Get Revert Commands
        /// </summary>
        /// <param name="pkg">EPackage</param>
        /// <returns>list of commands</returns>
        private List<SDCommand> GetRevertCommands(SWDPackageData.EPackage pkg)
        {
            List<SDCommand> commands = new List<SDCommand>();
            SDCommand sdCmd = new SDCommand()
            {
                Type = _cmdExeType,
                Arguments = GetRevertCmdArg(pkg)
            };

            commands.Add(sdCmd);
            return commands;
        }

        /// <summary>
        /// Get Revert CmdArg
        /// </summary>
        /// <param name="pkg"></param>
        /// <returns>list of revert commands</returns>
        private List<NameValuePair> GetRevertCmdArg(SWDPackageData.EPackage pkg)
        {
            // For an uninstall package with Guid "abc", the arguments become /repair def="abc".
            string definition = string.Format("/repair def=\"{0}\"", pkg.Guid);

            List<NameValuePair> args = new List<NameValuePair>();
            // The executable is given by bare name without a directory.
            args.Add(new NameValuePair(_cmdPath, "vulscan.exe"));
            args.Add(new NameValuePair(_cmdArgs, definition));
            args.Add(new NameValuePair("WAIT", "true"));

            return args;
        }
    }
}

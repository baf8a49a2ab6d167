/*
 * Applies a recertify security action reported for one computer to the trusted file lists of the
 * endpoint security default policy. The constructor reads the requested file rights from the
 * action. RecertifyTrustedFiles then checks the action's hashes and application name. It either
 * updates a matching file in another trusted list, or adds or updates the file in the policy's
 * learning list. The caller-supplied dictionary, keyed by list GUID, holds lists already loaded or
 * changed, so repeated calls reuse them and the caller learns which lists need saving.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;

#endregion

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class RecertifyAction : SecurityAction
    {
        /// <summary>
        /// Rights requested by the action; CheckRightsRecertify either adds them to a matching
        /// file's rights or substitutes them for those rights.
        /// </summary>
        private FileRights _fileRights;
        public FileRights FileRights { get{ return _fileRights; } }

        public RecertifyAction(int computer_idn, XML.Action action) : base(computer_idn, action)
        {
            ActionTaken  = "@@Recertification event - create localized string based on action.Type";
            // The action name holds the rights as hexadecimal text, so a name of "1F" gives a
            // rights value of 31; text that is not hexadecimal makes Convert.ToUInt64 throw
            // FormatException.
            _fileRights = (FileRights)Convert.ToUInt64(action.name, 16);
        }

        /// <summary>
        /// Returns true only when the file's rights actually change, so callers can tell which
        /// lists must be saved. A locked file, rights already present (add), rights already equal
        /// (replace) and any other action code all leave the file untouched and return false.
        /// </summary>
        static bool CheckRightsRecertify(TrustedFile file, SecurityActionCode actionCode, FileRights rights)
        {
            if (file.LockFileRights) return false;

            switch (actionCode)
            {
                case SecurityActionCode.VIGMODE_ALERT_CERTIFY_ADD_PERMISSION:
                    if (file.HasRight(rights)) return false;
                    file.AddRight(rights);
                    file.Changed = true;
                    return true;
                case SecurityActionCode.VIGMODE_ALERT_CERTIFY_REPLACE_PERMISSION:
                    if (file.Rights == rights) return false;
                    file.Rights = rights;
                    file.Changed = true;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A file already in the list only has its rights adjusted. A file not found is built from
        /// the action and passed to AddOrMerge, and that path always reports a change.
        /// </summary>
        static bool AddAction(TrustedFileList list, RecertifyAction action, int computer_idn)
        {
            bool modified = false;
            TrustedFile file = GetMatchingFile(list, action);
            if (file != null)
            {
                if (CheckRightsRecertify(file, action.ActionCode, action.FileRights))
                    modified = true;
            }
            else
            {
                list.AddOrMerge(GetNewTrustedFile(list.ID, action, computer_idn));
                modified = true;
            }
            return modified;
        }

        public static void RecertifyTrustedFiles(EndpointSecurity securityConfig, int computer_idn, RecertifyAction ra, Dictionary<string, TrustedFileList> modifiedTrustedFileLists)
        {
            TimeLogger time = new TimeLogger();
            // At least one of the three hashes must be valid, otherwise nothing is changed.
            if (!IsHashValid(ra.MD5Hash) && !IsHashValid(ra.SHA1Hash) && !IsHashValid(ra.SHA256Hash))
            {
                RollingLog.Log("RecertifyTrustedFiles failed: no valid hash");
                return;
            }
            time.LogIt("IsHashValid");

            if (!IsAppValid(ra.Application))
            {
                RollingLog.Log("RecertifyTrustedFiles failed: invalid filename");
                return;
            }
            time.LogIt("IsAppValid");

            #region main agent
            SecurityPolicy policy = securityConfig.DefaultPolicy;
            time.LogIt("GetSecurityPolicyForLocationID");
            TrustedFileList modList;
            // Prefer the copy already in the dictionary, so changes made by earlier calls are kept
            // rather than replaced by a fresh load.
            if(modifiedTrustedFileLists.ContainsKey(policy.LearningListGuid))
                modList =modifiedTrustedFileLists[policy.LearningListGuid] ;
            else
            {
                modList = TrustedFileList.FindForRecordingActions(policy.LearningListGuid);
                time.LogIt("TrustedFileList.FindWithGuid");
            }
            // With this policy setting, a file already present in any of the policy's trusted
            // lists is updated there instead of in the learning list.
            if (policy.LearningMatchAnyList)
            {
                bool foundMatching = false;
                foreach (string guid in policy.TrustedFileListGuids)
                {
                    TrustedFileList checkList;
                    if (modifiedTrustedFileLists.ContainsKey(guid))
                        checkList = modifiedTrustedFileLists[guid];
                    else
                    {
                        checkList = TrustedFileList.FindForRecordingActions(guid);
                        time.LogIt("Inner loop TrustedFileList.FindWithGuid: " + guid);
                    }
                    if (checkList != null)
                    {
                        TrustedFile file = GetMatchingFile(checkList, ra);
                        if (file != null)
                        {
                            if (AddAction(checkList, ra, computer_idn))
                            {
                                if(!modifiedTrustedFileLists.ContainsKey(checkList.Guid))
                                    modifiedTrustedFileLists.Add(checkList.Guid, checkList);
                                // Only a real rights change counts as a match. A matching file
                                // whose rights need no change leaves foundMatching false, so the
                                // learning list is still processed below.
                                foundMatching = true;
                            }
                            time.LogIt("AddAction");
                        }
                    }
                }
                if (foundMatching)
                    return;    // matched another list
            }
            // A null learning list leaves nowhere to record the action, so it is dropped.
            if (modList != null)
                if (AddAction(modList, ra, computer_idn))
                {
                    if(!modifiedTrustedFileLists.ContainsKey(modList.Guid))
                        modifiedTrustedFileLists.Add(modList.Guid, modList);
                }
            #endregion
        }
    }
}

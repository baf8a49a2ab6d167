using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class TrustedFileList : SecurityConfiguration
    {
        private Dictionary<string, TrustedFile> _filesDictionary = new Dictionary<string, TrustedFile>();

        private List<TrustedFile> m_lsWildcardFile = new List<TrustedFile>();

        internal List<TrustedFile> _files = new List<TrustedFile>();

        #region "Constructors"

        /// <summary>
        /// Creates a blank property list.
        /// </summary>
        public TrustedFileList()
        {
            this.BehaviorType = 15;
        }

        /// <summary>
        /// Gets a new behavior that has not been persisted to the database yet.
        /// Uses an automatically numbered name.  Defaults all other properties.
        /// </summary>
        /// <returns>A new behavior that has not been persisted to the database yet.</returns>
        public static TrustedFileList GetNewBehavior()
        {
            TrustedFileList tfl = new TrustedFileList();
            tfl.Name = String.Format(PatchResources.GetString("TrustedFileList.DefaultName"), EAgentBehavior.GetNextID());
            return tfl;
        }

        /// <summary>
        /// Gets a the default trusted file list.
        /// Creates one if it doesn't exist.
        /// </summary>
        /// <returns>A new behavior that has not been persisted to the database yet.</returns>
        public static TrustedFileList GetDefaultBehavior()
        {
            TrustedFileList tfl = null;
            string defaultID = EAgentBehavior.GetDefaultBehaviorID(15);

            if (!string.IsNullOrEmpty(defaultID))
            {
                tfl = (TrustedFileList)AgentBehavior.FindWithGuid(15, defaultID);

                if (tfl != null)
                    return tfl;
            }

            tfl = GetNewBehavior();
            tfl.Owner = null;
            tfl.OwnerID = 1;    // Default to the default string table id
            tfl.Save(true);

            return tfl;
        }

        #endregion

        public bool IsEmpty()
        {
            return ((FilesDictionary.Values.Count == 0) && (m_lsWildcardFile.Count == 0));
        }

        public override void LoadBehaviorDefaults()
        {
            values.Clear();
        }

        [XmlIgnore]
        protected Dictionary<string, TrustedFile> FilesDictionary
        {
            get
            {
                DelayLoadFiles();
                return _filesDictionary;
            }
            set
            {
                _shouldDelayLoadFiles = false;
                _filesDictionary = value;
            }
        }

        public static ArrayList GetTrustedFileLists()
        {
            ArrayList ar = new ArrayList();
            List<Exportable> tmp = EnumerateInDB(typeof(TrustedFileList));
            foreach (AgentBehavior behavior in tmp)
            {
                ar.Add(behavior);
            }

            // Create a default trusted file list and add it, if non exists
            if (ar.Count == 0)
            {
                TrustedFileList tfl = GetDefaultBehavior();
                EAgentBehavior.SetDefaultBehaviorID(15, tfl.Guid);

                ar.Add(tfl);
            }

            return ar;
        }

        public TrustedFile GetMatchingFile(TrustedFile file)
        {
            TrustedFile practiceMatch = GetFileByHash(file.Details.MD5Hash);

            if (practiceMatch != null)
            {
                return practiceMatch;
            }

            practiceMatch = GetFileByHash(file.Details.SHA1Hash);
            if (practiceMatch != null)
            {
                return practiceMatch;
            }
            return null;
        }

        private void AddFileToDictionary(TrustedFile file)
        {
            bool hasHash = false;
            if (!string.IsNullOrEmpty(file.Details.MD5Hash))
            {
                FilesDictionary[file.Details.MD5Hash] = file;
                hasHash = true;
            }

            if (!string.IsNullOrEmpty(file.Details.SHA1Hash))
            {
                FilesDictionary[file.Details.SHA1Hash] = file;
                hasHash = true;
            }

            if (!hasHash)
            {
                // This is wildCard
                m_lsWildcardFile.Add(file);
            }
        }

        public void AddFile(TrustedFile file)
        {
            file.TrustedFileInfoID = -1;    // Don't trust the old TrustedFileInfoID
            file.AgentBehaviorID = this.ID;
            file.Changed = true;

            AddFileToDictionary(file);
        }

        private void RemoveFromList(TrustedFile file)
        {
            // Remove from the dictionary.   CAUTION:  files in the dictionary will be under multiple keys
            bool hasHash = false;
            if (!string.IsNullOrEmpty(file.Details.MD5Hash))
            {
                hasHash = true;
                FilesDictionary.Remove(file.Details.MD5Hash);
            }

            if (!string.IsNullOrEmpty(file.Details.SHA1Hash))
            {
                hasHash = true;
                FilesDictionary.Remove(file.Details.SHA1Hash);
            }

            if (!hasHash)
            {
                String strLowerNameToDel = file.FileName.ToLower();

                TrustedFile fileToDel = m_lsWildcardFile.FirstOrDefault(f => (f.FileName.ToLower() == strLowerNameToDel));

                if (fileToDel != null)
                {
                    m_lsWildcardFile.Remove(fileToDel);
                }
            }
        }

        public void Add(TrustedFile file, ReplaceMethodEnum replaceMethod)
        {
            switch (replaceMethod)
            {
                case ReplaceMethodEnum.Merge:
                    AddOrMerge(file); break;

                case ReplaceMethodEnum.Replace:
                    AddOrReplace(file); break;

                case ReplaceMethodEnum.Skip:
                    // Skip existing only;
                    if (GetMatchingFile(file) != null)
                    {
                        return;
                    }
                    AddOrReplace(file);
                    break;

                default:
                    throw new ApplicationException(String.Format("Unexpected replace method enum: {0}", replaceMethod));
            }
        }

        public void AddOrReplace(TrustedFile file)
        {
            // If the trusted date is blank then mark today
            if (file.TrustDate == DateTime.MinValue)
            {
                file.TrustDate = DateTime.Now;
            }

            // Copy the key from matching item, after AddFile has cleared it
            TrustedFile matchingFile = GetMatchingFile(file);
            AddFile(file);
            if (matchingFile != null)
            {
                file.TrustedFileInfoID = matchingFile.TrustedFileInfoID;
            }
        }

        public void AddOrMerge(TrustedFile file)
        {
            // Look for a matching one in the list.   Either matching hash, sha, or filename
            TrustedFile matchingFile = GetMatchingFile(file);

            if (matchingFile != null)
            {
                // Recalculate rights
                matchingFile.AddRight(file.Rights);

                // Lock file rights
                if (file.LockFileRights && !matchingFile.LockFileRights)
                {
                    // Need to mark it changed so the lock file rights can be resent to the agents
                    matchingFile.LockFileRights = true;
                    matchingFile.Changed = true;
                }

                if (matchingFile.Changed)
                {
                    if (!matchingFile.Description.ToLower().Contains(file.Description.ToLower()))
                    {
                        matchingFile.Description = matchingFile.Description.TrimEnd() + "\r\n" + file.Description;

                        if (matchingFile.Description.Length > 240)
                        {
                            // We only have space for 240 characters, so chop off the rest
                            matchingFile.Description = matchingFile.Description.Substring(0, 240);
                        }
                    }
                }
            }
            else
            {
                // Add the file as-is;
                AddFile(file);
            }
        }

        public void Remove(TrustedFile fileToRemove)
        {
            if (fileToRemove == null)
                return;

            // This removes one from the list.  It will probably be removed from the database upon save
            RemoveFromList(fileToRemove);
        }

        public void UpdateLastSavedDate()
        {
            ((CyviVia.ManagementSuite.Database.Database)DBCache.db).ExecuteNonQueryP(@"Update AgentBehavior set LastSavedDate = #CURRENT_DATE# where AgentBehavior_Idn = ?", -1, ID);
        }

        public override void BeforeExport()
        {
            CopyDictionaryToList();
            base.BeforeExport();
        }

        public override void AfterImport()
        {
            base.AfterImport();
            CopyListToDictionary();
        }

        internal void CopyDictionaryToList()
        {
            if (FilesDictionary == null)
            {
                __Files_ForSerializingOnly = null;
                return;
            }

            __Files_ForSerializingOnly = new List<TrustedFile>();
            foreach (string key in FilesDictionary.Keys)
            {
                TrustedFile file = _filesDictionary[key];
                if (file == null)
                {
                    continue;
                }

                // A file with both hashes is stored twice; take it only once
                if (key != file.Details.SHA1Hash || string.IsNullOrEmpty(file.Details.MD5Hash))
                {
                    __Files_ForSerializingOnly.Add(file);
                }
            }

            foreach (TrustedFile wildcardFile in m_lsWildcardFile)
            {
                __Files_ForSerializingOnly.Add(wildcardFile);
            }
        }

        private void CopyListToDictionary()
        {
            if (__Files_ForSerializingOnly == null)
            {
                FilesDictionary = null;
                m_lsWildcardFile = null;
                return;
            }

            FilesDictionary = new Dictionary<string, TrustedFile>();
            m_lsWildcardFile = new List<TrustedFile>();
            foreach (TrustedFile file in __Files_ForSerializingOnly)
            {
                AddFileToDictionary(file);
            }
        }

        public void ClearFiles()
        {
            FilesDictionary = new Dictionary<string, TrustedFile>();
            m_lsWildcardFile = new List<TrustedFile>();
            __Files_ForSerializingOnly = new List<TrustedFile>();
        }

        protected override void OnSerializeBehaviorXML()
        {
            // Files don't have to be serialized nor saved because they are saved into a separate
            // remote.db file.
            Dictionary<string, TrustedFile> dictionaryBackup = FilesDictionary;
            FilesDictionary = null;

            base.OnSerializeBehaviorXML();

            FilesDictionary = dictionaryBackup;
        }

        [XmlArray("Files"), XmlArrayItem("TrustedFile")]
        public List<TrustedFile> __Files_ForSerializingOnly
        {
            get
            {
                DelayLoadFiles();
                return _files;
            }
            set
            {
                _shouldDelayLoadFiles = false;
                _files = value;
            }
        }

        // This function returns files that are in dictionary list plus files that has no hash in another list.
        // As a result manually added by code file MAY appear twice.
        public List<TrustedFile> GetFileList()
        {
            CopyDictionaryToList();
            return __Files_ForSerializingOnly;
        }

        public void SaveFileChanges(bool AddAndUpdateOnly_NoDeleteNeeded)
        {
            if (!AddAndUpdateOnly_NoDeleteNeeded)
            {
                RemoveFilesFromDBThatAreNotInList();
            }

            int saved = 0;

            CopyDictionaryToList();

            int total = __Files_ForSerializingOnly.Count;
            int progress = -1;
            ProgressEvent.TriggerEvent(ProgressEventTypes.Text_Progress, PBResources.Event_SavingTrustedFileEntries);

            foreach (TrustedFile file in __Files_ForSerializingOnly)
            {
                if ((file.Changed) || (file.TrustedFileInfoID <= 0) || (file.AgentBehaviorID != ID))
                {
                    file.AgentBehaviorID = ID;

                    // If its not in the database yet then Save it
                    if (file.TrustedFileInfoID == -1)
                    {
                        file.Save(DBCache.db);
                    }
                    else
                    {
                        // We only need to resave the details when something has changed
                        file.Update(DBCache.db);
                    }
                }

                int percent = 100 * ++saved / total;
                if (percent != progress)
                {
                    progress = percent;
                    ProgressEvent.TriggerEvent(ProgressEventTypes.Percent_Complete, percent.ToString());
                }
            }

            // Don't rebuild the database whenever a trusted file is added.
            // Note:  Whenever AgentBehaviors are saved it should override
            // and cause the database to be rebuilt.

            // Stamp the behaviors up-to-date so that the EPS server knows it needs to send an updated
            // packet to the agents
            UpdateLastSavedDate();
        }

        /// <summary>
        /// Remove files that have been deleted before saving to the database
        /// </summary>
        private void RemoveFilesFromDBThatAreNotInList()
        {
            if (ID <= 0)
            {
                // It is not in the DB yet, so why bother?
                return;
            }

            // Check for removed trusted files
            List<TrustedFile> deletedTrustedFiles = TrustedFile.GetTrustedFiles(ID, null);
            foreach (TrustedFile trustedFile in deletedTrustedFiles)
            {
                TrustedFile matchingFile = GetMatchingFile(trustedFile);
                // Remove the file if it is not in the dictionary at all
                // If its just an updated file then we can't remove it because we got all confused
                if (matchingFile != null)
                {
                    matchingFile.TrustedFileInfoID = trustedFile.TrustedFileInfoID;
                    matchingFile.FileInfoID = trustedFile.FileInfoID;
                    matchingFile.AgentBehaviorID = trustedFile.AgentBehaviorID;

                    // Set up changed as false because there's nothing to do
                    if (String.IsNullOrEmpty(matchingFile.Details.MD5Hash))
                    {
                        matchingFile.Details.MD5Hash = trustedFile.Details.MD5Hash;
                    }

                    if (String.IsNullOrEmpty(matchingFile.Details.SHA1Hash))
                    {
                        matchingFile.Details.SHA1Hash = trustedFile.Details.SHA1Hash;
                    }

                    if (matchingFile.Rights == trustedFile.Rights && matchingFile.LockFileRights == trustedFile.LockFileRights && matchingFile.Description == trustedFile.Description)
                    {
                        matchingFile.Changed = false;
                    }
                }
                else
                {
                    TrustedFile.Remove(trustedFile.TrustedFileInfoID);
                }
            }
        }

        private bool _actionMode = false;
        private bool _shouldDelayLoadFiles = false;

        void DelayLoadSingleFile(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return;
            }

            if (FilesDictionary.ContainsKey(hash))
            {
                return;
            }

            var results = TrustedFile.GetTrustedFiles(ID, hash);
            if (results.Count > 0)
            {
                AddFileToDictionary(results[0]);
            }
            else
            {
                FilesDictionary[hash] = null;
            }
        }

        private void DelayLoadFiles()
        {
            if (_shouldDelayLoadFiles)
            {
                _shouldDelayLoadFiles = false;
                __Files_ForSerializingOnly = TrustedFile.GetTrustedFiles(ID, null);
                CopyListToDictionary();
            }
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            _shouldDelayLoadFiles = false;

            // Load the generic stuff
            base.OnLoadFromDB(rh, whatToLoad);

            // Files don't load if they're not being imported or replicated and nobody's
            // asking for us to load the XML
            if ((_files == null) || (_files.Count == 0))
            {
                _shouldDelayLoadFiles = true;
                return;
            }
            CopyListToDictionary();
            _shouldDelayLoadFiles = false;
        }

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // Note:   The save will copy these settings onto the copy
            if (_actionMode && _previousExportable != null)
            {
                ((TrustedFileList)_previousExportable).EnableActionRecordingMode();
            }

            // Do work whenever the behavior itself is to be saved
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
            if (whatToSave != DBLoadSaveLevel.None)
            {
                // The base Save to DB saves all except the files
                SaveFileChanges(_actionMode);
            }
        }

        public bool SaveFromUI()
        {
            // Save the behavior
            Cursor saveCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            bool changes = (!String.IsNullOrEmpty(SaveToDB()));
            Cursor.Current = saveCursor;
            return changes;
        }

        public override void OnDeleteFromDB()
        {
            ArrayList behaviors = EndpointSecurity.GetBehaviors();
            string defaultGuid = null;
            if (behaviors != null)
            {
                // "Default" trusted file list guid
                defaultGuid = EAgentBehavior.GetDefaultBehaviorID(15);
                foreach (EndpointSecurity endpointSecurity in behaviors)
                {
                    bool changed = false;
                    if (!endpointSecurity.DefaultPolicy.UseHIPS && !endpointSecurity.DefaultPolicy.UseCyviViaFirewall)
                    {
                        if (endpointSecurity.DefaultPolicy.TrustedFileListGuids.Contains(Guid))
                        {
                            endpointSecurity.DefaultPolicy.TrustedFileListGuids.Remove(Guid);

                            // do we need to add default trusted file list back in?
                            if (!endpointSecurity.DefaultPolicy.TrustedFileListGuids.Contains(defaultGuid))
                            {
                                endpointSecurity.DefaultPolicy.TrustedFileListGuids.Add(defaultGuid);
                            }

                            // Change a reference to the trusted file list to use default - protect from future trusted file list problems
                            if (endpointSecurity.DefaultPolicy.LearningListGuid == Guid)
                            {
                                endpointSecurity.DefaultPolicy.LearningListGuid = defaultGuid;
                            }

                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        endpointSecurity.Save();
                    }
                }
            }

            // Remove actual trusted file records from the database.
            TrustedFile.Purge(ID);
            base.OnDeleteFromDB();

            // Remove build cache snapshot
            string basePath = (FilePath.Substring(0, FilePath.Length - 4));
            StreamHelper.DeleteFile(basePath + ".db");
            StreamHelper.DeleteFile(basePath + ".db.zip");
        }

        /// <summary>
        /// The list's files as XML, for a configuration file beside the others; the agent gets
        /// them from the list's database file, so a disabled configuration writes no files.
        /// </summary>
        public override bool WriteConfigurationXML(System.IO.MemoryStream memStream, bool enableConfiguration)
        {
            List<TrustedFile> files = enableConfiguration ? GetFileList() : new List<TrustedFile>();
            new XmlSerializer(typeof(List<TrustedFile>), new XmlRootAttribute("TrustedFiles")).Serialize(memStream, files);
            return true;
        }

        public override bool IsInUse(ref List<string> configNames)
        {
            bool inUse = false;
            ArrayList behaviors = GetBehaviors(7);

            if (behaviors != null)
            {
                foreach (EndpointSecurity endpointSecurity in behaviors)
                {
                    if (endpointSecurity.DefaultPolicy.UseHIPS || endpointSecurity.DefaultPolicy.UseCyviViaFirewall)
                    {
                        // HIPS uses this trusted file list.
                        if (endpointSecurity.DefaultPolicy.TrustedFileListGuids.Contains(Guid))
                        {
                            // Note the behavior that uses it
                            configNames.Add(endpointSecurity.Name);
                            inUse = true;
                        }
                    }
                }
            }

            return inUse;
        }

        public TrustedFile GetFileByHash(string hash)
        {
            if (String.IsNullOrEmpty(hash))
            {
                return null;
            }

            if (_actionMode)
            {
                DelayLoadSingleFile(hash);
            }

            TrustedFile tf = null;
            FilesDictionary.TryGetValue(hash, out tf);
            return tf;
        }

        internal static TrustedFileList FindForRecordingActions(string guid)
        {
            TrustedFileList list = (TrustedFileList)FindWithGuid(15, guid);
            if (list == null)
            {
                return null;
            }

            list.EnableActionRecordingMode();
            return list;
        }

        private void EnableActionRecordingMode()
        {
            _actionMode = true;

            // Force FilesDictionary to not try to load everything, and then queue
            // up action requests (or ignore until the set method is called)
            _shouldDelayLoadFiles = false;
        }
    }
}

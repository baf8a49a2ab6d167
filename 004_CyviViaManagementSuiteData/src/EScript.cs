/*
 * Maps a script row in the Script table to its companion files on disk and keeps the two in step.
 * The row holds name, type, description and encoding flag. The .ini content lives in the scripts
 * folder, while .inf, .xml and .txt content lives under CyviVia\Files. Content loads lazily: a
 * database load arms a flag, and the first read or write of any content property pulls all four
 * contents, from disk on the core or through a core request on a client. Saving writes loaded
 * content back to disk, and XML export reloads content and gathers the agent behaviors the .ini
 * names.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
	public class EScript : Exportable
	{
		public EScript ()
		{
			// Every script is flagged to be saved at the core, whichever constructor is used,
			// because the full constructor chains here.
			this.MustSaveAtCore = true;
		}

		public EScript (int idn, int ownerId, ScriptType scriptType, string description, string filename)
            : this()
		{
			this.Script_Idn = idn;
			this.OwnerID = ownerId;
			this.ScriptFileName = filename;
			this.ScriptType = scriptType;
			this.Description = description;
		}

		/// <summary>
		/// Passes -1 as the ID, so the result is a script not yet tied to an existing row.
		/// </summary>
		public static EScript CreateNewEScript (int ownerId, ScriptType scriptType, string description, string filename)
		{
			return new EScript (-1, ownerId, scriptType, description, filename);
		}

		/// <summary>
		/// With no parent group the script is owned by the current console user and joins no group.
		/// Otherwise it takes the group's owner and records the group's full name as its only
		/// group.
		/// </summary>
		public static EScript CreateNewEScript (ECustomGroup parentGroup, ScriptType scriptType, string description, string filename)
		{
			if (parentGroup == null)
				return EScript.CreateNewEScript (DBConsoleUser.CurrentUser.ID, scriptType, description, filename);

			EScript s = new EScript (-1, parentGroup.OwnerIDAsInt, scriptType, description, filename);
			s.Groups = new List<string>();
			s.Groups.Add (parentGroup.GetFullName());
			return s;
		}

		/// <summary>
		/// Returns the first match only, or null when the name is null, empty or unmatched.
		/// </summary>
		public static EScript LoadEScriptFromDB (string scriptName)
		{
			List<Exportable> le = EScript.LoadEScriptFromDB (typeof (EScript), scriptName);

			if (le != null)
				return le[0] as EScript;

			return null;
		}

		public static List<Exportable> LoadEScriptFromDB (Type type, string scriptName)
		{
			if (String.IsNullOrEmpty (scriptName))
				return null;

			// Names are stored without .ini, so "Deploy.INI" and "Deploy" both query FileName =
			// "Deploy".
			scriptName = EScript.RemoveScriptExtensionIfExists (scriptName);

		    var le = Exportable.LoadFromDBByColumn(type, "FileName", scriptName);
		    
            if (le == null || le.Count < 1)
				return null;

			return le;
		}

	    public static EScript LoadEScriptFromDB(int scriptIdn)
	    {
	        EScript s = (EScript)Exportable.LoadFromDB(typeof(EScript), scriptIdn);
            return s;
	    }
        
		/// <summary>
		/// Alias of the base ID, used for the Script_Idn key in delete statements.
		/// </summary>
		[XmlIgnore]
		public int Script_Idn
		{
			get { return ID; }
			set { ID = value; }
		}

		[XmlIgnore]
		public string ScriptFileName = String.Empty;

		/// <summary>
		/// Strips a trailing .ini in any letter case for the FileName column: "Deploy.INI" reads as
		/// "Deploy". The setter stores the value untouched, so ScriptFileName may still carry the
		/// extension.
		/// </summary>
		[EColumn ("FileName")]
		public override string Name
		{
			get
			{
				if (ScriptFileName.ToLower ().EndsWith (".ini"))
					return ScriptFileName.Substring (0, ScriptFileName.Length - 4);

				return ScriptFileName;
			}
			set { ScriptFileName = value; }
		}

        [XmlIgnore]
		public ScriptType ScriptType;

		/// <summary>
		/// Integer form of ScriptType for the database column and XML element; the enum field
		/// itself is not serialized.
		/// </summary>
		[EColumn ("ScriptType")]
        [XmlElement("ScriptType")]
		public int? __ScriptTypeAsInt
		{
			get { return Convert.ToInt32 (ScriptType); }
			set { ScriptType = (ScriptType) Enum.ToObject (typeof (ScriptType), value); }
		}

		[EColumn]
		public string Description = String.Empty;

        /// <summary>
        /// Reads the content properties rather than their fields, so it can trigger the lazy load
        /// before answering.
        /// </summary>
        [XmlIgnore]
        public bool HasFileContent 
        {
            get 
            {
                return !String.IsNullOrEmpty(iniFileContent) ||
                    !String.IsNullOrEmpty(infFileContent) ||
                    !String.IsNullOrEmpty(xmlFileContent) ||
                    !String.IsNullOrEmpty(txtFileContent);
            }
        }

        /// <summary>
        /// Backing field; set through the property, or directly by GetFileContent and BeforeExport
        /// to skip the lazy-load check.
        /// </summary>
        [XmlIgnore]
        private string _iniFileContent;

        /// <summary>
        /// popped off LDINFO OSD schema; this is content of .ini file that corresponds to this script.
        /// </summary>
        [XmlElement("iniFileContent")]
        public string iniFileContent 
        {
            get
            {
                if (this.shouldGetFileContent)
                    GetFileContent ();

                return _iniFileContent;
            }

            set
            {
                // Loading first clears the lazy-load flag, so a later read cannot overwrite the
                // value assigned here with file content.
                if (this.shouldGetFileContent)
                    GetFileContent ();

                // Line endings are normalized on every assignment, and empty text is stored as
                // null.
                _iniFileContent = PreserveCRLF(value);
            }
        }

        [XmlIgnore]
        private string _infFileContent;

        /// <summary>
        /// popped off LDINFO OSD schema; this is content of .inf file that corresponds to this script.
        /// </summary>
        [XmlElement("infFileContent")]
        public string infFileContent
        {
            get
            {
                if (this.shouldGetFileContent)
                    GetFileContent();

                return _infFileContent;
            }

            set
            {
                if (this.shouldGetFileContent)
                    GetFileContent();

                _infFileContent = PreserveCRLF(value);
            }
        }

        [XmlIgnore]
        private string _xmlFileContent;

        /// <summary>
        /// popped off LDINFO OSD schema; this is content of .xml file that corresponds to this script.
        /// </summary>
        [XmlElement("xmlFileContent")]
        public string xmlFileContent
        {
            get
            {
                if (this.shouldGetFileContent)
                    GetFileContent();

                return _xmlFileContent;
            }

            set
            {
                if (this.shouldGetFileContent)
                    GetFileContent();

                _xmlFileContent = PreserveCRLF(value);
            }
        }

        [XmlIgnore]
        private string _txtFileContent;

        /// <summary>
        /// popped off LDINFO OSD schema; this is content of .txt file that corresponds to this script.
        /// </summary>
        [XmlElement("txtFileContent")]
        public string txtFileContent
        {
            get
            {
                if (this.shouldGetFileContent)
                    GetFileContent();

                return _txtFileContent;
            }

            set
            {
                if (this.shouldGetFileContent)
                    GetFileContent();

                _txtFileContent = PreserveCRLF(value);
            }
        }

        /// <summary>
        /// Armed by OnLoadFromDB and BeforeExport; cleared by GetFileContent.
        /// </summary>
        [XmlIgnore]
        private bool _shouldGetFileContent;

        [XmlIgnore]
        private bool shouldGetFileContent
        {
            get
            {
                // Reports false while a database save is running, so reading content during a save
                // never starts a load from disk or the core.
                if (ExportableSaveState.SavingToDB)
                    return false;

                return _shouldGetFileContent;
            }

            set
            {
                _shouldGetFileContent = value;
            }
        }

        [XmlIgnore]
        public string iniFilePath
        {
            get
            {
                // Only the .ini path goes through the scripts directory; the other three resolve
                // under CyviVia\Files.
                return EScript.GetFullPath(this.ScriptFileName, ((Database.Database) DBCache.db).CoreName);
            }
        }

        [XmlIgnore]
        public string infFilePath
        {
            get
            {
                return EScript.GetInfFilePath(this.ScriptFileName);
            }
        }

        [XmlIgnore]
        public string xmlFilePath
        {
            get
            {
                return EScript.GetXmlFilePath(this.ScriptFileName);
            }
        }

        [XmlIgnore]
        public string txtFilePath
        {
            get
            {
                return EScript.GetTxtFilePath(this.ScriptFileName);
            }
        }

        private void GetFileContent()
        {
            // Cleared before loading, so a failed load is not retried on the next property access.
            this.shouldGetFileContent = false;

            // load file content from core in client context
            if (!((Database.Database) DBCache.db).IsCore)
            {
                var crm = Exportable.GetCoreRequest(((Database.Database) DBCache.db).CoreName);
                var data = crm.LoadExportableById((this.ClassNameShort), 1, this.ID);
                if (data != null)
                {
                    EScript eScript = (EScript)Exportable.ImportFromByteArray(data, this.GetType());
                    if (eScript != null)
                    {
                        this._iniFileContent = eScript._iniFileContent;
                        this._infFileContent = eScript._infFileContent;
                        this._xmlFileContent = eScript._xmlFileContent;
                        this._txtFileContent = eScript._txtFileContent;
                        // If the fetched bytes deserialize to null, control falls through and the
                        // content fields are left unchanged.
                        return;
                    }
                }
                else
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format("@@Failed to load script contents from core.  ID: {0}", this.ID ));
                    return;
                }
            }
            else
            {
                // On the core each file is read straight from disk; a missing or empty file yields
                // null.
                _iniFileContent = GetSingleFileContent(this.iniFilePath);
                _infFileContent = GetSingleFileContent(this.infFilePath);
                _xmlFileContent = GetSingleFileContent(this.xmlFilePath);
                _txtFileContent = GetSingleFileContent(this.txtFilePath);
            }
        }

        private string GetSingleFileContent(string filePath)
        {
            // The encoding follows the script's MBCS flag, which must match the one used by
            // WriteFile.
            string content = this.IsMBCSScript ? 
                EScript.GetMBCSFileAsString(filePath) 
                : EScript.GetFileAsString(filePath);

            if (String.IsNullOrEmpty(content))
                return null;

            return PreserveCRLF(content);
        }

        [XmlIgnore]
        public override string TableName
        {
            get
            {
                return "Script";
            }
        }

        [XmlIgnore]
        public override GroupMemberType GroupMemberType
        {
            get
            {
                return GroupMemberType.Script;
            }
        }

        /// <summary>
        /// A null column or element value counts as 1, so scripts default to the MBCS encoding.
        /// </summary>
        [EColumn ("IsMBCSScript")]
        [XmlElement("IsMBCSScript")]
        public int? __IsMBCSScript
        {
			get { return Convert.ToInt32 (this.IsMBCSScript); }
            set { this.IsMBCSScript = Convert.ToBoolean(value ?? 1); }
        }

		[XmlIgnore]
		public bool IsMBCSScript = true;

        public List<EAgentBehavior> AgentBehaviors;

        /// <summary>
        /// For an XML export the cached content is discarded and the flag re-armed, so the next
        /// read pulls current files and the exported content matches disk. A database save keeps
        /// what is already in memory.
        /// </summary>
        public override void BeforeExport()
        {
            base.BeforeExport();

            if (!ExportableSaveState.SavingToDB)
            {
                // if we're just saving as XML, then it is good to have this check
                // to compare them all
                this._infFileContent = null;
                this._iniFileContent = null;
                this._xmlFileContent = null;
                this._txtFileContent = null;
                this.shouldGetFileContent = true;

                Database.RollingLog.Log("EScript.BeforeExport for '{0}': reloading any referenced agent behaviors", this.Name);
                // Reading iniFileContent here triggers the reload just armed.
                List<string> behaviorGuids = ExtractAgentBehaviorGuids(this.iniFileContent);

                this.AgentBehaviors = new List<EAgentBehavior>();
                foreach (var guid in behaviorGuids)
                {
                    int id;
                    // A purely numeric reference is reported with an error message and skipped
                    // rather than loaded.
                    if (int.TryParse(guid, out id))
                    {
                        ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, String.Format(global::CyviVia.ManagementSuite.Data.DataStrings.Progress_CantSavePre90Script, guid, this.Name));
                        continue;
                    }

                    EAgentBehavior eb = EAgentBehavior.Load(guid);
                    if (eb != null)
                    {
                        // Each referenced behavior is prepared for export and then embedded, so it
                        // travels with the script.
                        Exportable.BeforeExport((Exportable)eb);
                        this.AgentBehaviors.Add(eb);
                    }
                    else
                    {
                        ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, String.Format(global::CyviVia.ManagementSuite.Data.DataStrings.Progress_CantFindBehaviorViaScript, guid, this.Name));
                    }
                }
            }
            else
            {
                Database.RollingLog.Log("EScript.BeforeExport for '{0}': NOT reloading info", this.Name);
            }
        }

		/// <summary>
		/// Collects the distinct values after each "behavior=" (any letter case), each ending at a
		/// space, comma or line break, and skips "-1". For "Behavior=abc,
		/// behavior=-1\nbehavior=abc\n" the result is ["abc"]. The scan stops when no terminator
		/// follows a value, so a value at the very end of the text is not returned. Null input
		/// returns an empty list.
		/// </summary>
		public static List<string> ExtractAgentBehaviorGuids(string input)
		{
			Dictionary<string, bool> result = new Dictionary<string, bool> ();
			if (input == null)
				return new List<string>();

			int p = 0;
			while (true)
			{
				string addThis = @"behavior=";
				p = input.IndexOf(addThis, p, StringComparison.CurrentCultureIgnoreCase);
				if (p < 0)
					break;
				p += addThis.Length;
				int p2 = input.IndexOfAny(new char[] { ' ', ',', '\n', '\r' }, p);
				if (p2 <= 0)
					break;
				string itemFound = input.Substring(p, p2 - p).Trim();
				if (String.Compare(itemFound, "-1") == 0)
					continue;

				result[itemFound] = true;
				p = p2;
			}

			return result.Keys.ToList();
		}

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);

            // Only loads that include this class's own columns arm the lazy content load.
            if (whatToLoad >= DBLoadSaveLevel.DerivedClass)
                shouldGetFileContent = true;
        }

        /// <summary>
        /// Removes the group memberships and OSD settings that point at this script before the base
        /// delete removes the row itself. The files on disk are left in place.
        /// </summary>
        public void DeleteFromDBWithoutDeletingFile()
        {
            ((Database.Database) DBCache.db).ExecuteNonQueryP ("delete from CustomGroupScript where Member_Idn = ?", Script_Idn);
            ((Database.Database) DBCache.db).ExecuteNonQueryP("delete from OSDSettings where Script_Idn = ?", Script_Idn);
            base.OnDeleteFromDB();
        }

        public override void OnDeleteFromDB()
        {
            // Files are removed before the rows, using the .ini-stripped name.
            EScript.DeleteEScriptFiles (this.Name);
            this.DeleteFromDBWithoutDeletingFile ();
        }

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // Stays true unless this is an existing script (it has a Guid) saved with content at
            // DerivedClass level or above. In every other case the save is audited as a creation.
            bool saveNew = true;
            FileAttributes fileAttributes = FileAttributes.Normal;

            if (!String.IsNullOrEmpty(this.Guid) &&
                this.HasFileContent &&
                whatToSave >= DBLoadSaveLevel.DerivedClass)
            {
                saveNew = false;

                // have to delete any previous configuration files
                if (this._previousExportable != null)
                {
                    string prevFileName = this._previousExportable.Name;
                    if (!String.IsNullOrEmpty(prevFileName))
                        fileAttributes = GetFileAttributes(prevFileName);

                    // we're going to save new ones if there is content
                    // so we wantNONE of the old ones
                    if (!this.shouldGetFileContent)
                        EScript.DeleteEScriptFiles(this._previousExportable.Name);
                }
            }
     
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            if (saveNew)
                ExportableChange.AuditNew("Scripts", "Create Script", this, this.RemoteConsole);


            // Writes happen after the base save and only when content has actually been loaded
            // into memory.
            if (!this.shouldGetFileContent && this.HasFileContent && (whatToSave >= DBLoadSaveLevel.DerivedClass))
                this.WriteAllFileContent();

			if (AgentBehaviors != null)
				if (whatToSave > DBLoadSaveLevel.DerivedClass)
					foreach (EAgentBehavior eb in this.AgentBehaviors)
						eb.SaveToDB(failIfCoresDontMatch, whatToSave);
        }

        /// <summary>
        /// Only non-empty contents are copied, so the target keeps its own value wherever this
        /// script has none. Reading here can load this script's files, and each assignment first
        /// runs the target's own lazy load.
        /// </summary>
        public void CopyAllFileContent(EScript targetEscript)
        {
            if (!String.IsNullOrEmpty(this.iniFileContent))
                targetEscript.iniFileContent = this.iniFileContent;

            if (!String.IsNullOrEmpty(this.infFileContent))
                targetEscript.infFileContent = this.infFileContent;

            if (!String.IsNullOrEmpty(this.xmlFileContent))
                targetEscript.xmlFileContent = this.xmlFileContent;

            if (!String.IsNullOrEmpty(this.txtFileContent))
                targetEscript.txtFileContent = this.txtFileContent;
        }

        /// <summary>
        /// writes the file content that is loaded into memory (for when object is loaded with
        /// whole enchilada) to the corresponding file name(s) in LDMain
        /// </summary>
        private void WriteAllFileContent()
        {
            if (!String.IsNullOrEmpty(this.iniFileContent))
                WriteFile(this.iniFilePath, this.iniFileContent, FileAttributes.Normal);

            if (!String.IsNullOrEmpty(this.infFileContent))
                WriteFile(this.infFilePath, this.infFileContent, FileAttributes.Normal);

            if (!String.IsNullOrEmpty(this.xmlFileContent))
                WriteFile(this.xmlFilePath, this.xmlFileContent, FileAttributes.Normal);

            if (!String.IsNullOrEmpty(this.txtFileContent))
                WriteFile(this.txtFilePath, this.txtFileContent, FileAttributes.Normal);
        }

        /// <summary>
        /// Writes into the system temp folder.
        /// </summary>
        public string WriteLocalTempFile(bool setReadOnlyFlag)
        {
            string path = System.IO.Path.GetTempPath();
            return WriteLocalTempFile(setReadOnlyFlag, path);
        }

        /// <summary>
        /// Writes a single file, taking the first non-empty content in the order ini, inf, xml,
        /// txt, named after ScriptFileName with that extension. Returns an empty string when there
        /// is no content. Otherwise it returns the path even if both attempts failed.
        /// </summary>
        public string WriteLocalTempFile(bool setReadOnlyFlag, string path)
        {
            string fullPath = String.Empty;
            string osdContent = String.Empty;
            string extension = String.Empty;
            if (!String.IsNullOrEmpty(this.iniFileContent))
            {
                osdContent = this.iniFileContent;
                extension = "ini";
            }
            else if (!String.IsNullOrEmpty(this.infFileContent))
            {
                osdContent = this.infFileContent;
                extension = "inf";
            }
            else if (!String.IsNullOrEmpty(this.xmlFileContent))
            {
                osdContent = this.xmlFileContent;
                extension = "xml";
            }
            else if (!String.IsNullOrEmpty(this.txtFileContent))
            {
                osdContent = this.txtFileContent;
                extension = "txt";
            }

            if (!String.IsNullOrEmpty(osdContent))
            {
                FileAttributes fileAttributes = setReadOnlyFlag ? FileAttributes.ReadOnly : FileAttributes.Normal;

                fullPath = System.IO.Path.Combine(path, String.Format("{0}.{1}", this.ScriptFileName, extension));
                // Two attempts are made. After each failure the partial file is removed, and only
                // the second failure is logged.
                for (int try_env_var = 0; try_env_var < 2; ++try_env_var)
                {
                    try
                    {
                        WriteFile(fullPath, osdContent, fileAttributes);
                    }
                    catch (Exception ex)
                    {
                        EScript.DeleteFile(fullPath);
                        if (try_env_var == 1)
                            Diagnostics.RollingLog.Log("Unable to write temp script file: {0} error: {1}", fullPath, ex.Message);
                        
                        continue;
                    }
                    break;
                }
            }
            return fullPath;
        }

        /// <summary>
        /// write a file in LDMAIN, setting its File Attributes to the passed in flags
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="content"></param>
        /// <param name="attributes"></param>
        private void WriteFile(string filePath, string content, FileAttributes attributes)
        {
            // File.Create creates or truncates the file. Attributes such as ReadOnly are applied
            // after creation, while the stream is still open.
            using (Stream s = File.Create(filePath))
            {
                // if things aren't Normal, they're ReadOnly or Hidden or... something other than Normal
                if (attributes != FileAttributes.Normal)
                    File.SetAttributes(filePath, attributes);

                // write the OSD content to the filesystem
                TextWriter tw = (this.IsMBCSScript) ?
                    new StreamWriter(s, Encoding.Default) :
                    new StreamWriter(s);

                tw.Write(content);
                // Closing the writer also closes the underlying stream, before the using block
                // disposes it.
                tw.Close();
            }
        }

        /// <summary>
        /// gets the File Attributes flags of the file in LDMain with filename corresponding to
        /// the passed in script name
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        private FileAttributes GetFileAttributes(string scriptName)
        {
            string core = ((Database.Database) CyviViaDatabase.Get()).CoreName;
            string path = EScript.GetFullPath(scriptName, core);

            // Any failure, such as a missing file, falls back to Normal.
            try
            { return File.GetAttributes(path); }
            // file may not exist, that's OK
            // especially in testing
            catch (Exception) 
            { }
            return FileAttributes.Normal;
        }

		/// <summary>
		/// Converts LF-only text to CRLF and leaves any text that already contains a CR untouched.
		/// For example, "a\nb" becomes "a\r\nb", while "a\r\nb\n" stays as it is. Null or empty
		/// input returns null.
		/// </summary>
		public static string PreserveCRLF (string text)
		{
			if (String.IsNullOrEmpty (text))
				return null;

			if (text.IndexOf ("\n") >= 0 && text.IndexOf ("\r") < 0)
				return text.Replace ("\n", "\r\n");

			return text;
		}

        /// <summary>
        /// Removes a script from the DB, without doing any enumeration, etc.
        /// 
        /// Because there is so much logic contained within the Delete UI methods, this is
        /// computing shortcut so we can reuse code without explicitly implementing 
        /// UI methods
        /// </summary>
        /// <param name="scriptIdn"></param>
        public static void DeleteEScriptWithoutDeletingFile(int scriptIdn)
        {
            // Loads by ID first, then removes only the database rows.
            EScript eScript = EScript.LoadEScriptFromDB(scriptIdn);
            eScript.DeleteFromDBWithoutDeletingFile();
        }

        /// <summary>
        /// Removes a script and its associated files from LDMAIN
        /// </summary>
        /// <param name="scriptName"></param>
        private static void DeleteEScriptFiles(string scriptName)
        {
            // Removes the .ini, .inf and .xml files for the name; each file goes through
            // DeleteFile.
            string core = ((Database.Database) CyviViaDatabase.Get()).CoreName;
            var fileDict = new Dictionary<string, string>();
            fileDict.Add("ini", EScript.GetFullPath(scriptName, core));
            fileDict.Add("inf", EScript.GetInfFilePath(scriptName));
            fileDict.Add("xml", EScript.GetXmlFilePath(scriptName));
            foreach(var kvp in fileDict)
            {
                EScript.DeleteFile(kvp.Value);
            }
        }

        /// <summary>
        /// Given a filepath, if the file exists, removes it and gets rid of any existing
        /// read-only flags
        /// </summary>
        /// <param name="FilePath"></param>
        public static void DeleteFile(string FilePath)
        {
            // Set when the delete throws, which switches to renaming the file out of the way.
            bool continueDelete = false;

            // A missing file is not an error; nothing happens.
            if (System.IO.File.Exists(FilePath))
            {
                FileInfo fi = new FileInfo(FilePath);
                // The read-only flag is cleared first, because File.Delete fails on read-only
                // files.
                if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    Diagnostics.RollingLog.Log(String.Format ("{0} is read-only trying to clear", FilePath));
                    fi.IsReadOnly = false;
                    File.SetAttributes(FilePath, fi.Attributes);
                }
                try
                {
                    File.Delete(FilePath);
                }
                catch (Exception ex)
                {
                    Diagnostics.RollingLog.Log(String.Format("Unable to delete {0}, error message: {1}", FilePath, ex.Message));
                    continueDelete = true;
                }

                if (continueDelete)
                {
                    try
                    {
                        string tempFileName = GetIncrementedFileName(FilePath);
                        Diagnostics.RollingLog.Log(String.Format("Trying to rename {0} to {1}", FilePath, tempFileName));
                        File.Move(FilePath, tempFileName);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.RollingLog.Log(String.Format("Unable to rename {0} error message: {1}", FilePath, ex.Message));
                        // Throws only when both the delete and the rename fail.
                        throw new Exception(String.Format("@@Unable to delete or rename file {0}", FilePath));
                    }
                }
            }
        }

        /// <summary>
        /// Finds a free sibling name by dropping the extension and appending a counter and .old.
        /// For C:\x\Deploy.ini it tries C:\x\Deploy1.old, then Deploy2.old, and so on. After 10000
        /// names are taken it logs and throws.
        /// </summary>
        private static string GetIncrementedFileName(string path)
        {
            const int maxTries = 10000;

            int count = 1;
            string directoryPath = System.IO.Path.GetDirectoryName(path);
            string fileNameNoExt = System.IO.Path.GetFileNameWithoutExtension(path);
            string targetFileName = null;
            string targetPath = null;
            do
            {
                targetFileName = string.Format("{0}{1}.old", fileNameNoExt, count);
                targetPath = System.IO.Path.Combine(directoryPath, targetFileName);
                if (!System.IO.File.Exists(targetPath))
                    return targetPath;

                count++;
            } while (count <= maxTries);

            string message = string.Format ("Cannot increment the filename: {0} please delete .old files from folder: {1}", fileNameNoExt, directoryPath);
            Diagnostics.RollingLog.Log(message);
            throw new Exception(message);
        }

        /// <summary>
        /// Given a full path to an OSD file, read the contents and store as a string with 
        /// internal formatting preserved
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetMBCSFileAsString(string filePath)
        {
            return DoGetFileAsString(filePath, true);
        }

        /// <summary>
        /// Given a full path to an OSD file, read the contents and store as a string with 
        /// internal formatting preserved
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFileAsString(string filePath)
        {
            return DoGetFileAsString(filePath, false);
        }

        /// <summary>
        /// Given a full path to an OSD file, read the contents and store as a string with 
        /// internal formatting preserved
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="bMBCSScript"></param>
        /// <returns></returns>
        private static string DoGetFileAsString(string filePath, bool bMBCSScript)
        {
            // A null path or a missing file returns null instead of throwing.
            if (filePath == null || !File.Exists(filePath))
                return null;

            // Without MBCS the reader detects a byte-order mark and otherwise assumes UTF-8.
            using (StreamReader sr = bMBCSScript ?
                new StreamReader(filePath, Encoding.Default) :
                new StreamReader(filePath))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Given an OSD name, add the .ini extension if it is NOT already there
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public static string AddScriptExtensionIfNeeded(string scriptName)
        {
            // Compares the last four characters case-insensitively. A name of four characters or
            // fewer always gets the suffix, so "a" becomes "a.ini".
            if ((scriptName.Length <= 4) || (scriptName.Substring(scriptName.Length - 4, 4).ToUpper() != ".INI"))
                scriptName = scriptName + ".ini";

            return scriptName;
        }

		public static string RemoveScriptExtensionIfExists(string scriptName)
		{
		    // "Deploy.Ini" becomes "Deploy". The extension alone, ".ini", becomes an empty string.
		    if ((scriptName.Length >= 4) && (scriptName.Substring(scriptName.Length - 4, 4).ToUpper() == ".INI"))
				scriptName = scriptName.Substring(0, scriptName.Length - 4);

			return scriptName;
		}

        /// <summary>
        /// get the fully qualified path of the LDMain/Scripts folder for a given core
        /// </summary>
        /// <param name="strCoreName"></param>
        /// <returns></returns>
        public static string GetScriptDirectory(string strCoreName)
        {
            // The folder is always LDMainPath\scripts.
            string scriptDir = Path.Combine (DB.LDMainPath, "scripts");

            if (!Directory.Exists(scriptDir))
            {
                // A client never creates the folder and returns an empty string instead.
                if (!((Database.Database) DBCache.db).IsCore)
                {
                    Diagnostics.RollingLog.Log("EScript.GetScriptDirectory(): Folder '{0}' does not exist.", scriptDir);
                    return "";
                }

                Diagnostics.RollingLog.Log("EScript.GetScriptDirectory(): Folder '{0}' does not exist. Trying to create it.", scriptDir);
                try
                {
                    Directory.CreateDirectory(scriptDir);
                    // An empty string is also returned when creation reports success but the
                    // folder still does not exist.
                    if (!Directory.Exists(scriptDir))
                    {
                        return "";
                    }
                } 
                catch (Exception ex)
                {
                    Diagnostics.RollingLog.Log("Script.GetScriptDirectory(): Unable to create folder '{0}'. Exception: {1}.", scriptDir, ex.ToString());
                    return "";
                }
            }
            return scriptDir;
        }

        public static string RemovePathFromScriptName(string scriptName)
        {
            // Keeps only the text after the last backslash: "a\\b\\c.ini" becomes "c.ini"; forward
            // slashes are not treated as separators.
            int pos = scriptName.LastIndexOf('\\');
            if (pos != -1)
                scriptName = scriptName.Substring(pos + 1, scriptName.Length - (pos + 1));

            return scriptName;
        }

        /// <summary>
        /// get the full path of the INF file corresponding to a script name, whether it exists or not
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public static string GetInfFilePath(string scriptName)
        {
            return EScript.GetFilePath(scriptName, "inf");
        }

        /// <summary>
        /// get the full path of the TXT file corresponding to a script name, whether it exists or not
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public static string GetTxtFilePath(string scriptName)
        {
            return EScript.GetFilePath(scriptName, "txt");
        }

        /// <summary>
        /// get the full path of the XML file corresponding to a script name, whether it exists or not
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public static string GetXmlFilePath(string scriptName)
        {
            return EScript.GetFilePath(scriptName, "xml");
        }

        /// <summary>
        /// get the full path of an INF or XML file corresponding to a script name, whether it exists or not
        /// </summary>
        /// <param name="scriptName"></param>
        /// <param name="ext"></param>
        /// <returns></returns>
        private static string GetFilePath(string scriptName, string ext)
        {
            // The .inf, .xml and .txt files live in <LDMainPath>\CyviVia\Files, not in the scripts
            // folder.
            string filePath = Path.Combine(DB.LDMainPath, "CyviVia", "Files", scriptName + "." + ext);

            string destPath = Path.GetFullPath(filePath);
            // Throws when the resolved path leaves LDMainPath or contains invalid path characters.
            if (!destPath.StartsWith(DB.LDMainPath, StringComparison.OrdinalIgnoreCase) || destPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                Database.RollingLog.Log("EScript: Destination path is invalid." + destPath);
                throw new Exception("Destination path is invalid");
            }

            // The name and extension checks run after the path check, and either one throws
            // ArgumentException.
            if (scriptName.Contains(":") || scriptName.Contains(".."))
            {
                Database.RollingLog.Log("EScript: File name is invalid." + scriptName);
                throw new ArgumentException("File name is invalid");
            }

            if (ext.Contains(":") || ext.Contains("..") || ext.Contains("/") || ext.Contains("\\"))
            {
                Database.RollingLog.Log("EScript: File extension is invalid." + scriptName);
                throw new ArgumentException("Invalid file extension");
            }

            Database.RollingLog.Log("EScript: Setting DestinationPath to " + destPath);

            return filePath;
        }

        /// <summary>
        /// get the full path of the INI file corresponding to a script name, whether it exists or not
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public static string GetFullPath(string scriptName, string strCoreName)
        {
            string scriptDir = EScript.GetScriptDirectory (strCoreName);

            // Any directory part of the name is dropped, so only the file name lands in the
            // scripts folder.
            string FileName = Path.GetFileName(scriptName);
            string result = Path.Combine(scriptDir,
                EScript.AddScriptExtensionIfNeeded(FileName));

            // Normalizes the combined path into an absolute path.
            return Path.GetFullPath(result);
        }

        public override Exportable FindDuplicate()
        {
            try
            {
                // Matches another script with the same stored name but a different ID, within the
                // current enumeration filter.
                string sql = SelectPrefix + string.Format("WHERE e.FileName = ? AND e.{0} != ? {1}",
                    this.IDColumn, And_EnumerateFilter);
                List<Exportable> lr = Exportable.LoadFromDBWithSQL (typeof (EScript), DBLoadSaveLevel.DerivedClass, sql, this.Name, this.ID);
                if (lr.Count == 0)
                    return null;

                return (EScript) lr[0];
            } 
            catch (Exception e)
            {
				// Any query failure is logged and reported as no duplicate.
				Diagnostics.RollingLog.Log (e.ToString ());
                return null;
            }
        }

        public bool Rename(string newName)
        {
            try
            {
                // Loads the content into memory first, so the save below writes the files under
                // the new name and removes those under the old name.
                this.GetFileContent();
                this.Name = newName;
                this.SaveToDB(DBLoadSaveLevel.DerivedClass);
                return true;
            }
            catch(Exception ex)
            {
                // Any failure is logged and reported only through the false result.
                Database.RollingLog.Log("EScript: rename exception -" + ex.Message);
            }
            return false;
        }


        public static List<EScript> GetEScriptsForCustomGroup(int customGroupID)
        {
            // Joins the group membership table to Script to return the group's member scripts.
            string sql = "Select s.* from CustomGroupScript m, Script s Where CustomGroup_Idn=? and m.Member_Idn=s.Script_Idn";
            return Exportable.LoadFromDBWithSQL<EScript> (sql, customGroupID);
        }

        public static List<EScript> GetAllEScripts(bool IncludePXEScripts, int userIDN, bool userIsAdmin, ScriptType scriptType)
        {
            string sql = String.Empty;
            System.Collections.ArrayList IDNFilters = new System.Collections.ArrayList();
            List<EScript> allScripts = new List<EScript>();
            List<Exportable> scripts = null;

            // Admins see every script of the type. Other users see only scripts owned by their own
            // user ID or by user ID 1.
            if (userIsAdmin)
            {
                scripts = Exportable.LoadFromDBByColumn(typeof(EScript), "ScriptType", (int) scriptType);
            }
            else
            {
                scripts = Exportable.LoadFromDBByFilter(typeof(EScript), DBLoadSaveLevel.Everything, "e.ScriptType = ? AND e.ConsoleUser_Idn in (?,?)", (int) scriptType, 1, userIDN);
            }

            foreach (EScript script in scripts)
            {
                allScripts.Add(script);
            }

            if (!IncludePXEScripts)
                return FilterOutPXEScripts(allScripts);

            return allScripts;
        }

        private static List<EScript> FilterOutPXEScripts(List<EScript> scriptList)
        {
            List<EScript> pxeFilteredList = new List<EScript>();
            foreach(EScript script in scriptList)
            {
                // The match is case-sensitive and anywhere in the name, so "WinPXE_boot" is
                // dropped but "pxeboot" is kept.
                if (script.Name.IndexOf("PXE") == -1)
                    pxeFilteredList.Add(script);
            }
            return pxeFilteredList;
        }
    }
}

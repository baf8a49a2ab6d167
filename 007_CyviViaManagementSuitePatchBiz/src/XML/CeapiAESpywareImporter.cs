/*
 * Keeps a local folder of spyware content files in step with a server: it downloads ceapi.dat and
 * pubKey.dat, reads a version and file list from the Definitions/File entries of both the old and
 * new ceapi.dat, then downloads or deletes content files to close the gap and checks each one
 * against its MD5. Before that it copies the content files, ceapi.dat and pubKey.dat into a backup
 * subfolder. A failure moves them back, together with engine files saved by BackupEngineFiles.
 * BACKUP and DELETE marker files in that subfolder bracket copying and deleting, so
 * DealWithLastUpdate can tell an interrupted backup from a complete one and then either discard or
 * restore it. GenerateXmls then runs vulscan.exe over the content and accepts it only if
 * vulscan.CCP says CP_OK; on success it drops the backup and may refresh an export copy, depending
 * on _updated, which UpdateSpywareDatabase sets.
 */
using System;
using System.IO;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using System.Xml.XPath;
using System.Diagnostics;
using CyviVia.ManagementSuite.PatchBiz;
using System.Collections;
using System.Threading;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	public class CeapiAESpywareImporter : SpywareImporter
	{
		public const string VERSION = "1.0";
        const string CEAPI_DAT_FILE = "ceapi.dat";
        const string CEAPI_KEY_FILE = "pubKey.dat";
        /// <summary>
        /// Fetched first by UpdateSpywareDatabase; if that download fails, the content update stops
        /// and the engine files are put back.
        /// </summary>
        const string CEAPI_COMPATIBILITY_FILE = "CEAPI_COMP.xml";
		/// <summary>
		/// Set to false by UpdateSpywareDatabase when nothing new was found or a download or delete
		/// failed; GenerateXmls reads it to decide whether the export folder must be rebuilt. It
		/// starts true, so an instance whose update never reached that point rebuilds the export.
		/// </summary>
		bool _updated = true;

		/// <summary>
		/// Content version as a major (CoreVersion) and a minor (UpdateVersion) number, plus the
		/// file URIs that ParseVersion gathered for the newest major. Equality and ordering look
		/// only at the two numbers, never at FileNames.
		/// </summary>
		class Version
		{
			public uint _majorVersion = 0;
			public uint _minorVersion = 0;
			ArrayList _filenames;
            public ArrayList FileNames
			{
				get
				{
					if (null == _filenames)
						_filenames = new ArrayList();
					return _filenames;
				}
			}
			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
			public override bool Equals(object obj)
			{
				if (obj.GetType() != typeof(Version))
					return false;
				return (this == (obj as Version));
			}
			/// <summary>
			/// Folds both parts into one number, major * 1000 + minor, so 3.7 becomes "3007".
			/// GetHashCode uses it, and a pair such as 1.1000 and 2.0 sharing a string is harmless
			/// because equal versions still hash alike.
			/// </summary>
			public override string ToString()
			{
				return string.Format("{0}",
					_majorVersion * 1000 + _minorVersion);
			}
			public override int GetHashCode()
			{
				return this.ToString().GetHashCode();
			}
			/// <summary>
			/// Two nulls are equal and one null is unequal; the casts to object keep these null
			/// checks from calling this operator again.
			/// </summary>
			public static bool operator ==(Version v1, Version v2)
			{
				if ((object)v1 == null)
					return (object)v2 == null;
				if ((object)v2 == null)
					return false;
				return ((v1._majorVersion == v2._majorVersion)
					&& (v1._minorVersion == v2._minorVersion));
			}
			public static bool operator !=(Version v1, Version v2)
			{
				if ((object)v1 == null)
					return (object)v2 != null;
				if ((object)v2 == null)
					return (object)v1 != null;
				return ((v1._majorVersion != v2._majorVersion)
					|| (v1._minorVersion != v2._minorVersion));
			}
			/// <summary>
			/// Ordering compares the major first and the minor only on a tie, so 2.9 &lt; 3.0. If
			/// either side is null, both &lt; and &gt; return false, which is why
			/// UpdateSpywareDatabase tests for null before comparing.
			/// </summary>
			public static bool operator <(Version v1, Version v2)
			{
				if ((object)v1 == null || (object)v2 == null)
					return false;
				return (v1._majorVersion < v2._majorVersion)
					|| ((v1._majorVersion == v2._majorVersion)
					&& (v1._minorVersion < v2._minorVersion));
			}
			public static bool operator >(Version v1, Version v2)
			{
				if ((object)v1 == null || (object)v2 == null)
					return false;
				return (v1._majorVersion > v2._majorVersion)
					|| ((v1._majorVersion == v2._majorVersion)
					&& (v1._minorVersion > v2._minorVersion));
			}
		}
		/// <summary>
		/// One Hash/URI pair from ceapi.dat; FilePathName joins the spyware folder and the URI by
		/// plain concatenation, with no separator added.
		/// </summary>
		class FileHash
		{
			public string FileName = "";
			public string HashCode = "";
			string _spywarePath = "";
			public FileHash(string spywarePath)
			{
				this._spywarePath = spywarePath;
			}
			public string FilePathName
			{
				get
				{
					return _spywarePath + FileName;
				}
			}
		}
		public CeapiAESpywareImporter(Vulnerability.Statuses autoStatus, string url, string spywareDescription) : base(autoStatus, url, spywareDescription)
		{
		}
		/// <summary>
		/// Arguments for vulscan.exe; GenerateXmls fills {0} with SpywarePath, and the quotes keep
		/// a path with spaces as one argument.
		/// </summary>
		string DumpSpywareCommand
		{
			get
			{
				return "/DumpSpyware /AppDataDir=\"{0}\" /noupdate /noxml /showui=false /ceapi=true";
			}
		}
		string ExtractingMessage
		{
			get
			{
				return PatchResources.GetString("Progress.ExtractingSpywareFromCeapiDatabase");
			}
		}
		/// <summary>
		/// Downloads _url + fileName into SpywarePath under the same name. Because the URL is built
		/// by concatenation, _url needs its own trailing separator. On a failed download, Message
		/// receives the localized error text and false is returned.
		/// </summary>
		bool UpdateFile(string fileName)
		{
			Downloader downloader = new Downloader();

			RollingLog.Log("  Downloading {0}", _url + fileName);
			if (!downloader.DownloadFile(_url + fileName, this.SpywarePath, fileName, fileName))
			{
				Message = string.Format(PatchResources.GetString("Progress.SpywareFileDownloadFailed"), _url + fileName);
				RollingLog.Log(Message);
				return false;
			}
			StreamHelper.CopyFile(_url + fileName);
			return true;
		}
		/// <summary>
		/// Reads one File entry into the running version. It returns false, which stops
		/// ParseVersion, when the navigator isn't on a File node or when the entry's CoreVersion is
		/// below the highest major seen so far. Otherwise the URI is checked to lie in the spyware
		/// folder and appended. A higher CoreVersion becomes the new major with the minor reset to
		/// 0, and the minor becomes the larger of itself and UpdateVersion. A missing or
		/// non-numeric attribute makes uint.Parse throw, which the callers' catch blocks turn into
		/// a null version.
		/// </summary>
		private bool ReadOneVersion(XPathNavigator nav, Version version)
		{
			// The current node must be a "File" node.
			if (nav.Name != "File")
			{
				return false;
			}
			uint majorVersion = uint.Parse(
				nav.GetAttribute("CoreVersion", ""));
			if (majorVersion < version._majorVersion)
			{
				return false;
			}
			string uri = nav.GetAttribute("URI", "");
			// Runs before the URI is stored, so a path that escapes the folder throws
			// InvalidDataException and the whole parse fails.
			EnsureInSpywareFolder(uri);
			version.FileNames.Add(uri);
			// Check if it is a new major version.
			if (majorVersion > version._majorVersion)
			{
				// Yes. Reset minor version.
				version._majorVersion = majorVersion;
				version._minorVersion = 0;
			}
			uint minorVersion = uint.Parse(
				nav.GetAttribute("UpdateVersion", ""));
			version._minorVersion = (minorVersion > version._minorVersion)
				? minorVersion : version._minorVersion;

			return true;
		}
		/// <summary>
		/// Resolves the spyware folder (or the working directory when SpywarePath is empty) and
		/// then fileName against it, and requires the result to start with the folder path. The
		/// separator appended to root stops a sibling folder whose name merely begins with the same
		/// text from passing. Names like ..\x, or an absolute path (which Path.Combine returns
		/// unchanged), resolve elsewhere and throw.
		/// </summary>
		private void EnsureInSpywareFolder(string fileName)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(SpywarePath) ? "." : SpywarePath);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(Path.Combine(root, fileName));
			if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException(string.Format(
					"File name {0} in {1} is outside the spyware folder.", fileName, CEAPI_DAT_FILE));
			}
		}
		/// <summary>
		/// Walks the children of the document element, and in each Definitions element reads File
		/// entries in order until one has a lower CoreVersion or the siblings run out. When an
		/// entry raises the major, the list is cleared and the navigator is not advanced, so that
		/// entry is read again as the first file of the new major. Example: entries a (2,0), b
		/// (2,1), c (2,2) give, after a is added, cleared and re-added, FileNames [a, b, c] and
		/// version 2.2, so index i holds update i.
		/// </summary>
		Version ParseVersion(XPathDocument doc)
		{
			XPathNavigator nav = doc.CreateNavigator();
			nav.MoveToRoot();
			nav.MoveToFirstChild();
			nav.MoveToFirstChild();
			Version version = new Version();
			do {
				if (nav.Name != "Definitions")
				{
					// In a do-while, continue jumps to the MoveToNext condition, so siblings that
					// aren't Definitions are skipped.
					continue;
				}
				// The major at the start of this block; a rise past it means the entries gathered
				// so far belong to an older major.
				uint majorVersion = version._majorVersion;
				nav.MoveToFirstChild();
				int count = 0;
				while (true)
				{
					if (!ReadOneVersion(nav, version))
					{
						// "Break" indicates that there is no current node or
						// the major version is lower than the latest
						// known version.
						break;
					}
					if (version._majorVersion > majorVersion)
					{
						// The current entry is read again into the cleared list.
						version.FileNames.Clear();
						majorVersion = version._majorVersion;
					}
					else
					{
						if (!nav.MoveToNext())
						{
							break;
						}
					}
					count++;
				}
				// Returns from the File entries to the Definitions element so that MoveToNext
				// continues among its siblings.
				nav.MoveToParent();
			}while (nav.MoveToNext());
			RollingLog.Log("Current version: [{0}, {1}]",
				version._majorVersion, version._minorVersion);
			return version;
		}
		/// <summary>
		/// Must run before GetRemoteSpywareDBRevision, which downloads the server's ceapi.dat and
		/// reads it from this same path. Returns null when the local ceapi.dat is absent or
		/// unparsable, or when any file it lists for the current major is missing. In that last
		/// case every listed file that does exist is deleted, and the catch deletes ceapi.dat, so
		/// the caller sees no local version and does a full download.
		/// </summary>
		Version GetCurrentSpywareDBRevision()
		{
			try
			{
				RollingLog.Log("Get local spyware revision...");
				XPathDocument doc = new XPathDocument(Path.Combine(
					SpywarePath, CEAPI_DAT_FILE));
				Version version = ParseVersion(doc);
				// As long as the spyware content compression isn't fully implemented,
				// here we just need to make sure "core.*.*.aawdef" is updated.
				foreach (string fileName in version.FileNames)
				{
					if (!File.Exists(Path.Combine(SpywarePath, fileName)))
					{
                        RollingLog.Log("  File {0} doesn't exist. " +
							"So we clear the local spyware content files and perform a full dowloading.",
							Path.Combine(SpywarePath, fileName));
                        foreach(string file in version.FileNames)
                        {
                            if (File.Exists(Path.Combine(SpywarePath, file)))
                            {
                                File.Delete(Path.Combine(SpywarePath, file));
                            }
                        }
						
						RollingLog.Log("Last update seems to be incomplete. " +
							"So we throw an exception to make sure delete the {0} file.",
							CEAPI_DAT_FILE);
						throw new Exception();
					}
				}
				return version;
			}
			catch(Exception exp)
			{
                RollingLog.Log("{0}", exp.Message);
                RollingLog.Log("{0}", exp.StackTrace);
				RollingLog.Log("Get local spyware revision...Failed. " +
					"Parsing {0} failed or local spyware content incomplete.", CEAPI_DAT_FILE);
                if (File.Exists(Path.Combine(
                    SpywarePath, CEAPI_DAT_FILE)))
                {
                    File.Delete(Path.Combine(
                    SpywarePath, CEAPI_DAT_FILE));
                }
				return null;
			}
		}
		/// <summary>
		/// Fetches ceapi.dat and then pubKey.dat into the spyware folder (the || skips the key when
		/// the first download fails), then parses the new ceapi.dat. Any failure, including a parse
		/// exception, gives null, which UpdateSpywareDatabase treats as no update available.
		/// </summary>
		Version GetRemoteSpywareDBRevision()
		{
			try
			{
				RollingLog.Log("Get remote spyware revision...");
				if (!UpdateFile(CEAPI_DAT_FILE)
					|| !UpdateFile(CEAPI_KEY_FILE))
				{
					return null;
				}
				string fileName = Path.Combine(SpywarePath, CEAPI_DAT_FILE);
				XPathDocument doc = new XPathDocument(fileName);
				return ParseVersion(doc);
			}
			catch
			{
				RollingLog.Log("Get remote spyware revision...Failed.");
				return null;
			}
		}
		/// <summary>
		/// Creation errors are only logged, so a missing folder shows up later as a failing file
		/// operation.
		/// </summary>
		void EnsureSpywareDirectoryExists()
		{
			try
			{
				if( !Directory.Exists(SpywarePath) )
				{
					RollingLog.Log("Creating directory " + SpywarePath);
					Directory.CreateDirectory(SpywarePath);
				}
			}
			catch (Exception exception)
			{
				RollingLog.Log("Failed to create directory.  " + exception.ToString());
			}
		}
		/// <summary>
		/// Creates the spyware folder first because the backup folder lives inside it.
		/// </summary>
		void EnsureBackupDirectoryExists()
		{
			EnsureSpywareDirectoryExists();
			try
			{
				if( !Directory.Exists(this.BackupPath) )
				{
					RollingLog.Log("Creating directory " + this.BackupPath);
					Directory.CreateDirectory(this.BackupPath);
				}
			}
			catch (Exception exception)
			{
				RollingLog.Log("Failed to create directory. " + exception.ToString());
			}
		}
		string BackupPath
		{
			get
			{
				return Path.Combine(SpywarePath, "backup");
			}
		}
		/// <summary>
		/// Clears only content files, ceapi.dat and pubKey.dat from the backup folder, leaving
		/// engine files saved by BackupEngineFiles for RestoreEngine. It must come before
		/// BackupOldSpywareDatabase, because BackupSingleFile copies without overwrite and
		/// File.Copy throws when the target exists.
		/// </summary>
		void DeleteOldBackupDatabase()
		{
			if (!Directory.Exists(BackupPath))
			{
				return;
			}
			string[] files = Directory.GetFiles(BackupPath, "core.*.*.aawdef");
			foreach (string srcFile in files)
			{
				File.Delete(srcFile);
			}
			if (File.Exists(Path.Combine(BackupPath, CEAPI_DAT_FILE)))
			{
				File.Delete(Path.Combine(BackupPath, CEAPI_DAT_FILE));
			}
			if (File.Exists(Path.Combine(BackupPath, CEAPI_KEY_FILE)))
			{
				File.Delete(Path.Combine(BackupPath, CEAPI_KEY_FILE));
			}
		}
		/// <summary>
		/// Copies rather than moves, so the live file stays in place for
		/// GetCurrentSpywareDBRevision; a missing source is skipped.
		/// </summary>
		void BackupSingleFile(string file)
		{
			string srcFile = Path.Combine(SpywarePath, file);
			if (File.Exists(srcFile))
			{
				string destiFile = Path.Combine(BackupPath, file);
				RollingLog.Log("Backup content file: from {0} to {1}",
					srcFile, destiFile);
				File.Copy(srcFile, destiFile);
			}
		}
		/// <summary>
		/// The BACKUP marker exists for the whole copy and is removed only after the last file. If
		/// the process stops midway, the marker remains and DealWithLastUpdate discards this
		/// partial backup instead of restoring from it.
		/// </summary>
		void BackupOldSpywareDatabase()
		{
			EnsureBackupDirectoryExists();
			if(!File.Exists(Path.Combine(BackupPath, BACKUP_LOCK_FILE)))
			{
				using (File.Create(Path.Combine(BackupPath, BACKUP_LOCK_FILE)))
				{;}
			}
			string[] files = Directory.GetFiles(SpywarePath, "core.*.*.aawdef");

			foreach (string file in files)
			{
				BackupSingleFile(Path.GetFileName(file));
			}
			BackupSingleFile(CEAPI_DAT_FILE);
			BackupSingleFile(CEAPI_KEY_FILE);
			if (File.Exists(Path.Combine(BackupPath, BACKUP_LOCK_FILE)))
			{
				File.Delete(Path.Combine(BackupPath, BACKUP_LOCK_FILE));
			}
		}
		string ExportPath
		{
			get
			{
				return Path.Combine(SpywarePath, "export");
			}
		}
		void EnsureExportDirectoryExists()
		{
			EnsureSpywareDirectoryExists();
			try
			{
				if( !Directory.Exists(this.ExportPath) )
				{
					RollingLog.Log("Creating directory " + this.ExportPath);
					Directory.CreateDirectory(this.ExportPath);
				}
			}
			catch (Exception exception)
			{
				RollingLog.Log("Failed to create directory. " + exception.ToString());
			}
		}
		/// <summary>
		/// Removes only content files from the export folder; GenerateXmls brackets this call and
		/// ExportSpywareDatabase with a DELETE marker in the export folder.
		/// </summary>
		void DeleteExportDatabase()
		{
			if (!Directory.Exists(ExportPath))
			{
				return;
			}
			string[] files = Directory.GetFiles(ExportPath, "core.*.*.aawdef");
			foreach (string srcFile in files)
			{
				File.Delete(srcFile);
			}
		}
		/// <summary>
		/// Deletes a same-named target first, since File.Copy without overwrite would throw.
		/// </summary>
		void ExportSingleFile(string file)
		{
			string srcFile = Path.Combine(SpywarePath, file);
			if (File.Exists(srcFile))
			{
				string destiFile = Path.Combine(ExportPath, file);
				RollingLog.Log("Export content file: from {0} to {1}",
					srcFile, destiFile);
				if (File.Exists(destiFile))
				{
					File.Delete(destiFile);
				}
				File.Copy(srcFile, destiFile);
			}
		}
		/// <summary>
		/// Exports the content files only, not ceapi.dat or pubKey.dat.
		/// </summary>
		void ExportSpywareDatabase()
		{
			EnsureExportDirectoryExists();
			string[] files = Directory.GetFiles(
				SpywarePath, "core.*.*.aawdef");

			foreach (string file in files)
			{
				ExportSingleFile(Path.GetFileName(file));
			}
		}
		/// <summary>
		/// A new array on every read. BackupEngineFiles matches downloaded files against these
		/// names ignoring case, and RestoreEngine moves back whichever of them the backup folder
		/// holds.
		/// </summary>
		static string[] EngineFiles
		{
			get
			{
				return new string[] {"CEAPI.dll", "PSAPI.dll", "lsdelete.exe", "unrar.dll", "genotype.ows"};
			}
		}
		/// <summary>
		/// DELETE brackets deleting the backup or rebuilding the export; BACKUP brackets filling
		/// the backup folder.
		/// </summary>
		static string DELETE_LOCK_FILE
		{
			get
			{
				return "DELETE";
			}
		}
		static string BACKUP_LOCK_FILE
		{
			get
			{
				return "BACKUP";
			}
		}
   
		/// <summary>
		/// Recovers from an update that stopped partway; the throwaway instance only serves to
		/// reach BackupPath and the helpers. A DELETE marker means a backup deletion was
		/// interrupted, so it is finished. A BACKUP marker means the backup is partial, so it is
		/// discarded. Otherwise, whatever the backup holds is moved back by RestoreOldFiles(false).
		/// After a DELETE-marker deletion the BACKUP marker is gone too, so the else branch runs;
		/// with an empty backup, RestoreEngine finds nothing and RestoreSpywareDatabase returns
		/// without touching live content. Errors are only logged.
		/// </summary>
		protected internal static void DealWithLastUpdate()
		{
			try
			{
				CeapiAESpywareImporter importer = new CeapiAESpywareImporter(Vulnerability.Statuses.Unassigned, "", "");
				if (File.Exists(Path.Combine(importer.BackupPath, DELETE_LOCK_FILE)))
				{
					importer.DeleteOldBackup();
				}
                if (File.Exists(Path.Combine(importer.BackupPath, BACKUP_LOCK_FILE)))
                {
					importer.DeleteOldBackup();
				}
				else
				{
					importer.RestoreOldFiles(false);
				}
			}
			catch(Exception exp)
			{
				RollingLog.Log(exp.ToString());
			}
		}
		/// <summary>
		/// Empties the backup folder, engine files included, but keeps the folder itself. The file
		/// list is taken before the DELETE marker is created, and the marker's name is skipped in
		/// the loop, so the marker goes last; this lets DealWithLastUpdate finish an interrupted
		/// deletion. A missing folder is created and left empty.
		/// </summary>
		void DeleteOldBackup()
		{
			if (!Directory.Exists(BackupPath))
			{
				EnsureBackupDirectoryExists();
				RollingLog.Log("Nothing to be deleted.");
				return;
			}
			string[] files = Directory.GetFiles(BackupPath);
			if (!File.Exists(Path.Combine(BackupPath, DELETE_LOCK_FILE)))
			{
				using (File.Create(Path.Combine(BackupPath, DELETE_LOCK_FILE)))
				{
				}
			}
			foreach(string file in files)
			{
				if (!Path.GetFileName(file).ToLower().Equals(DELETE_LOCK_FILE.ToLower()))
				{
					RollingLog.Log("Delete old backup: {0}...", file);
					File.Delete(file);
				}
			}
			if (File.Exists(Path.Combine(BackupPath, DELETE_LOCK_FILE)))
			{
				File.Delete(Path.Combine(BackupPath, DELETE_LOCK_FILE));
			}
		}
        /// <summary>
        /// Copies into the backup folder each file in downloadedFiles whose TargetName exists and
        /// whose name matches an engine file ignoring case; the copy takes the engine file's own
        /// spelling. The BACKUP marker covers the copying. On the first copy error, false is
        /// returned with the marker left in place, so DealWithLastUpdate will discard this backup.
        /// An engine file already in the backup makes File.Copy throw.
        /// </summary>
        protected internal static bool BackupEngineFiles(ArrayList downloadedFiles)
        {
            CeapiAESpywareImporter importer = new CeapiAESpywareImporter(Vulnerability.Statuses.Unassigned, "", "");

            importer.EnsureBackupDirectoryExists();
            if (!File.Exists(Path.Combine(importer.BackupPath, BACKUP_LOCK_FILE)))
            {
                using (File.Create(Path.Combine(importer.BackupPath, BACKUP_LOCK_FILE)))
                { ;}
            }

            foreach (FileUpdate fileUpdate in downloadedFiles)
            {
                string srcFile = fileUpdate.TargetName;
                if( File.Exists(srcFile) )
                {
                    try
                    {
                        RollingLog.Log("BackupEngineFiles: {0}...", srcFile);
                        string fileName = Path.GetFileName(srcFile);
                        RollingLog.Log("File name: {0}", fileName);
                        foreach (string engineFile in EngineFiles)
                        {
                            RollingLog.Log("Engine file name: {0}", engineFile);
                            string destiFile = Path.Combine(importer.BackupPath, engineFile);
                            if (fileName.ToLower() == engineFile.ToLower())
                            {
                                RollingLog.Log("Backup engine file: from {0} to {1}...",
                                    srcFile, destiFile);
                                File.Copy(srcFile, destiFile);
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        RollingLog.Log(exp.ToString());
                        return false;
                    }
                }
            }
            if (File.Exists(Path.Combine(importer.BackupPath, BACKUP_LOCK_FILE)))
            {
                File.Delete(Path.Combine(importer.BackupPath, BACKUP_LOCK_FILE));
            }
            return true;
        }

        /// <summary>
        /// Moves each backed-up engine file back to LDLogonPath, deleting the current one first.
        /// The loop polls once a second, up to 100 times, for the deleted file to vanish, since
        /// File.Move fails while that name exists. After about 100 seconds the move is tried anyway
        /// and throws if the file is still there.
        /// </summary>
        void RestoreEngine()
        {
            foreach (string engineFile in EngineFiles)
            {
                string backupFile = Path.Combine(BackupPath, engineFile);
                if (File.Exists(backupFile))
                {
                    string destiFile = Path.Combine(LDLogonPath, engineFile);
                    RollingLog.Log("Restore engine file: from {0} to {1}...",
                        backupFile, destiFile);
                    if (File.Exists(destiFile))
                    {
                        File.Delete(destiFile);
                    }
                    int count = 100;
                    while(File.Exists(destiFile) && (count--) > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    File.Move(backupFile, destiFile);
                }
            }
        }
        /// <summary>
        /// Moves rather than copies, so a restored file leaves the backup folder; an existing live
        /// file is deleted first because File.Move won't replace it.
        /// </summary>
        void RestoreSingleFile(string file)
        {
            string backupFile = Path.Combine(BackupPath, file);
            if (File.Exists(Path.Combine(BackupPath, file)))
            {
                string destiFile = Path.Combine(SpywarePath, file);
                RollingLog.Log("Restore content file: from {0} to {1}...",
                    backupFile, destiFile);
                if (File.Exists(destiFile))
                {
                    File.Delete(destiFile);
                }
                File.Move(backupFile, destiFile);
            }
        }
        /// <summary>
        /// Deletes the content files and ceapi.dat but not pubKey.dat, which RestoreSingleFile
        /// replaces when the backup holds one.
        /// </summary>
        void DeleteSpywareDatabase()
        {
			string[] files = Directory.GetFiles(SpywarePath, "core.*.*.aawdef");
			foreach (string file in files)
			{
				RollingLog.Log("Delete file: {0}...", file);
				File.Delete(file);
			}
			string ceapiFile = Path.Combine(SpywarePath, CEAPI_DAT_FILE);
			RollingLog.Log("Delete file: {0}...", ceapiFile);
			if (File.Exists(ceapiFile))
			{
				File.Delete(ceapiFile);
			}
        }
        /// <summary>
        /// Without forceDelete, a backup with no content files and no ceapi.dat leaves the live
        /// content untouched, which is what DealWithLastUpdate relies on after an emptied backup.
        /// With forceDelete, the live content files and ceapi.dat are wiped even when the backup
        /// has nothing to put back.
        /// </summary>
        void RestoreSpywareDatabase(bool forceDelete)
        {
			if (!Directory.Exists(BackupPath))
			{
				return;
			}
			string[] files = Directory.GetFiles(BackupPath, "core.*.*.aawdef");
			if (!forceDelete
				&& files.Length == 0	// No files to restore...
				&& !File.Exists(Path.Combine(BackupPath, CEAPI_DAT_FILE)))
			{
				return;
			}
			DeleteSpywareDatabase();
			foreach (string file in files)
			{
				string fileName = Path.GetFileName(file);
				RollingLog.Log("Roll back: {0}", fileName);
				RestoreSingleFile(fileName);
			}
			RollingLog.Log("Roll back: {0}", CEAPI_DAT_FILE);
			RestoreSingleFile(CEAPI_DAT_FILE);

			RollingLog.Log("Roll back: {0}", CEAPI_KEY_FILE);
			RestoreSingleFile(CEAPI_KEY_FILE);
        }
        void RestoreOldFiles(bool forceDelete)
        {
            RollingLog.Log("Restoring the previous engine files...");
            RestoreEngine();

            RollingLog.Log("Restoring the previous content files...");
            RestoreSpywareDatabase(forceDelete);
        }
        /// <summary>
        /// Collects a FileHash for every child of every Definitions element, with no CoreVersion
        /// filtering, so files of older majors that are still listed are checked too. Entries
        /// lacking a Hash or a URI after trimming are skipped. Each kept URI must pass the folder
        /// check, or InvalidDataException propagates out of CheckFileHash.
        /// </summary>
        private void ParseFileHash(XPathDocument doc, ArrayList list)
        {
            XPathNavigator nav = doc.CreateNavigator();
            nav.MoveToRoot();
            nav.MoveToFirstChild();
            nav.MoveToFirstChild();
            Version version = new Version();
            do
            {
                if (nav.Name != "Definitions")
                {
                    continue;
                }
                nav.MoveToFirstChild();
                do
                {
                    FileHash fileHash = new FileHash(SpywarePath);
                    fileHash.HashCode = nav.GetAttribute("Hash", "").Trim();
                    fileHash.FileName = nav.GetAttribute("URI", "").Trim();
                    if (fileHash.HashCode.Length > 0 && fileHash.FileName.Length > 0)
                    {
                        EnsureInSpywareFolder(fileHash.FileName);
                        list.Add(fileHash);
                    }
                } while (nav.MoveToNext());
                nav.MoveToParent();
            } while (nav.MoveToNext());
        }
		/// <summary>
		/// Each content file that ceapi.dat names is checked against its MD5 there; one that doesn't
		/// match is fetched again: false when that fails or it still doesn't match (it is removed).
		/// </summary>
		bool CheckFileHash()
		{
			RollingLog.Log("CheckFileHash...");
			ArrayList list = new ArrayList();
			ParseFileHash(new XPathDocument(
				Path.Combine(SpywarePath, CEAPI_DAT_FILE)), list);
			foreach(FileHash file in list)
			{
				RollingLog.Log("Checking file {0}...", file.FileName);
				// Both sides are lowercased, so the letter case of the hex in ceapi.dat doesn't
				// matter.
				if (HashCalculator.GetHashForSingleFile(file.FilePathName, PatchBiz.HashType.MD5).ToLower() != file.HashCode.ToLower())
				{
					RollingLog.Log("Updating file {0}...", file.FileName);
					RollingLog.Log("Local Hash: [{0}]",
						HashCalculator.GetHashForSingleFile(file.FilePathName, PatchBiz.HashType.MD5).ToLower());
					RollingLog.Log("Global Hash: [{0}]", file.HashCode.ToLower());
					File.Delete(Path.Combine(SpywarePath, file.FileName));
					if (!UpdateFile(file.FileName))
						return false;
					if (HashCalculator.GetHashForSingleFile(file.FilePathName, PatchBiz.HashType.MD5).ToLower() != file.HashCode.ToLower())
					{
						Message = string.Format(PatchResources.GetString("AgentUpdate.HashDoesntMatch"), file.FileName);
						RollingLog.Log(Message);
						File.Delete(file.FilePathName);
						return false;
					}
					// Keeps an existing export copy in step with the refetched file; when there is
					// no export folder, GenerateXmls builds one.
					if (Directory.Exists(this.ExportPath))
					{
						ExportSingleFile(file.FileName);
					}
				}
			}
			RollingLog.Log("CheckFileHash...Done.");
			return true;
		}

        /// <summary>
        /// Steps in order: fetch the compatibility file, clear and refill the backup, read the
        /// local version, then fetch and read the remote one. The branches below close the gap
        /// between them, and CheckFileHash then verifies every listed file, refetching mismatches,
        /// even when no update was found. A failed hash check restores the backup with forceDelete;
        /// other failures return false with Message set and the backup left in place.
        /// </summary>
        protected override bool UpdateSpywareDatabase()
        {
            try
            {
				if (!UpdateFile(CEAPI_COMPATIBILITY_FILE))
				{
					RollingLog.Log("Failed to update {0}. Terminating spyware content update.",
						CEAPI_COMPATIBILITY_FILE);
					RollingLog.Log("Restoring the previous version of the engine files...");
					RestoreEngine();
					return false;					
				}
                RollingLog.Log("Updating spyware content files...");
				this.EnsureBackupDirectoryExists();
                this.DeleteOldBackupDatabase();            
                this.BackupOldSpywareDatabase();

                Version currentVersion = GetCurrentSpywareDBRevision();
				Version remoteVersion = GetRemoteSpywareDBRevision();

				_updated = true;

                // No remote version, or equal major and minor, means nothing to download; _updated
                // false then tells GenerateXmls to leave the export alone.
                if (null == remoteVersion 
                    || ( (null != currentVersion) 
                    && (null != remoteVersion) 
                    && currentVersion == remoteVersion))
                {
					_updated = false;
                    ProgressEvent.TriggerEvent(ProgressEventTypes.Status,
                        PatchResources.GetString("Progress.NoSpywareUpdatesFound"));
                    RollingLog.Log("No spyware updates found.");
                }
                else if (null == currentVersion
                    || ((null != currentVersion)
                    && (null != remoteVersion)
                    && currentVersion._majorVersion != remoteVersion._majorVersion))
                {
                    // Full replacement when there is no usable local version or the majors differ.
                    // For example, local 2.5 against remote 3.0 deletes every file listed for
                    // major 2 and then downloads every file listed for major 3.
                    if (null != currentVersion)
                    {
                        foreach (string file in currentVersion.FileNames)
                        {
                            try
                            {
                                if (File.Exists(SpywarePath + file))
                                {
                                    File.Delete(SpywarePath + file);
                                }
                            }
                            catch (Exception exp)
                            {
                                Message = exp.Message;
                                RollingLog.Log("Exception in removing old files:");
                                RollingLog.Log(exp.ToString());
								_updated = false;
								return false;
                            }
                        }
                    }
                    // The first download failure stops the update, with _updated false and the
                    // backup still in place.
                    foreach (string file in remoteVersion.FileNames)
                    {
                        Downloader downloader = new Downloader();

                        RollingLog.Log("  Downloading {0}...", _url + file);
                        if (!downloader.DownloadFile(_url + file, SpywarePath, file, file))
                        {
                            Message = string.Format(
                                PatchResources.GetString("Progress.SpywareFileDownloadFailed"),
                                _url + file);
                            RollingLog.Log(Message);
							_updated = false;
							return false;
                        }
                        StreamHelper.CopyFile(_url + file);
                    }
                }
                else if (null != currentVersion && null != remoteVersion && currentVersion < remoteVersion)
                {
                    //Download only update files for minor version different
                    for (int i = (int)currentVersion._minorVersion + 1; i <= remoteVersion._minorVersion; i++)
                    {
                        // Majors are equal here, since differing majors took the branch above.
                        // FileNames is indexed by minor number, so local 2.1 against remote 2.3
                        // fetches entries 2 and 3 only; this needs the list to hold update i at
                        // index i.
                        string file = remoteVersion.FileNames[i] as string;
                        Downloader downloader = new Downloader();

                        RollingLog.Log("  Downloading {0}...", _url + file);
                        if (!downloader.DownloadFile(_url + file, SpywarePath, file, file))
                        {
                            Message = string.Format(
                                PatchResources.GetString("Progress.SpywareFileDownloadFailed"),
                                _url + file);
                            RollingLog.Log(Message);
							_updated = false;
							return false;
                        }
                        StreamHelper.CopyFile(_url + file);
                    }
                }
                else if (null != currentVersion && null != remoteVersion && currentVersion > remoteVersion)
                {
                    //Delete update files for minor version different
                    for (uint i = remoteVersion._minorVersion + 1; i <= currentVersion._minorVersion; i++)
                    {
                        // Same major with the local copy ahead: files for the minors above the
                        // remote's are deleted, so local 2.4 against remote 2.2 deletes entries 3
                        // and 4 of the local list.
                        string file = currentVersion.FileNames[(int)i] as string;

                        try
                        {
                            if (File.Exists(SpywarePath + file))
                            {
                                File.Delete(SpywarePath + file);
                            }
                        }
                        catch (Exception exp)
                        {
                            Message = exp.Message;
                            RollingLog.Log("Exception in removing old files:");
                            RollingLog.Log(exp.ToString());
							_updated = false;
							return false;
                        }
                    }
                }

				// Final checkup...
				if (!this.CheckFileHash())
				{
					// Puts back the engine files and the content saved before this run, wiping the
					// new content first.
					this.RestoreOldFiles(true);
					return false;
				}

                RollingLog.Log("Updating spyware content files...Done.");

                return true;
            }
            catch (Exception exp)
            {
                Message = exp.Message;
                RollingLog.Log(exp.ToString());
                RollingLog.Log("Updating spyware content files...Failed.");
                return false;
            }
        }
		string CCPFile
		{
			get
			{
				return Path.Combine(SpywarePath, "vulscan.CCP");
			}
		}
		/// <summary>
		/// The whole of vulscan.CCP, uppercased, must equal CP_OK exactly, so any extra whitespace
		/// or newline fails; a missing file makes ReadAllText throw.
		/// </summary>
		bool CheckVersion()
		{
			return ("CP_OK" == File.ReadAllText(this.CCPFile).ToUpper());
		}
		/// <summary>
		/// Runs vulscan.exe from LDLogonPath to extract spyware data in SpywarePath and waits for
		/// it to exit. A non-zero exit code, or a CCP verdict other than CP_OK, restores the backup
		/// with forceDelete and returns false. Success deletes the backup, which commits the
		/// update. An exception, such as a missing vulscan.CCP, is reported and returns false
		/// without restoring.
		/// </summary>
		protected override bool GenerateXmls()
		{
			try
			{
				// The old vulscan.CCP is removed first so CheckVersion can't pass on an earlier
				// run's verdict; if it still exists afterwards, it is renamed to .old.
				if (File.Exists(CCPFile))
				{
					File.Delete(CCPFile);
				}
				if (File.Exists(CCPFile))
				{
					File.Move(CCPFile, CCPFile + ".old");
				}
                RollingLog.Log("Using vulscan.exe to generate spyware.xml and signatures.xml...");
                ProgressEvent.TriggerEvent(ProgressEventTypes.Status, ExtractingMessage);
                using (Process proc = Process.Start(Path.Combine(LDLogonPath, "vulscan.exe"),
                   String.Format(DumpSpywareCommand, SpywarePath)))
                {
                    proc.WaitForExit();
                    if (0 != proc.ExitCode)
                    {
                        Message = PatchResources.GetString("Progress.ExtractSpywareFailed");
                        ProgressEvent.TriggerEvent(ProgressEventTypes.Error, Message);
                        this.RestoreOldFiles(true);
                        return false;
                    }
                }
				if (!this.CheckVersion())
				{
					Message = PatchResources.GetString("Progress.SpywareEngineCompatibilityProblem");
					ProgressEvent.TriggerEvent(ProgressEventTypes.Error, Message);
					RollingLog.Log("Check version failed. Current engine is not compatible with the vulscan.exe or the content file. Check vulscan.CCP for detailed information.");
					this.RestoreOldFiles(true);
					return false;
				}
				RollingLog.Log("Everything is OK. I will go on to delete the backup files...");
				this.DeleteOldBackup();
				// The export is rebuilt when content changed, when a DELETE marker shows an
				// earlier rebuild was interrupted, or when no export folder exists yet. The marker
				// is created before the old export is cleared and removed after the copy, so a
				// stop in between forces a rebuild next time.
				if (_updated || File.Exists(Path.Combine(ExportPath, DELETE_LOCK_FILE))
					|| !Directory.Exists(this.ExportPath))
				{
					this.EnsureExportDirectoryExists();
					if(!File.Exists(Path.Combine(ExportPath, DELETE_LOCK_FILE)))
					{
						using (File.Create(Path.Combine(ExportPath, DELETE_LOCK_FILE)))
						{;}
					}
					this.DeleteExportDatabase();
					this.ExportSpywareDatabase();
					if (File.Exists(Path.Combine(ExportPath, DELETE_LOCK_FILE)))
					{
						File.Delete(Path.Combine(ExportPath, DELETE_LOCK_FILE));
					}
				}
                RollingLog.Log("Using vulscan.exe to generate spyware.xml and signatures.xml...Done.");
                return true;
            }
            catch (Exception excp)
            {
                Message = PatchResources.GetString("Progress.ExtractSpywareFailed");
                ProgressEvent.TriggerEvent(ProgressEventTypes.Error, Message);
                RollingLog.Log(excp.ToString());
                RollingLog.Log("Using vulscan.exe to generate spyware.xml and signatures.xml...Failed.");
                return false;
            }
        }
    }
}

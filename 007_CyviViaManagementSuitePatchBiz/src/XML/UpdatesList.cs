/*
 * Reads an update manifest from a local or HTTP path, named after the core version with a fallback
 * to the base core version, and acts on its list of FileUpdate entries. For plain file updates,
 * DownloadFilesInUpdatesXml fetches each missing or out-of-date file into a .tmp copy and checks
 * its hash. It then moves the current file to .old, renames the .tmp into place, and rolls back if
 * a rename fails. For antivirus base URLs, GetUpdates instead hands the entries to a matching
 * AVDefBases pair, using the pilot set when a setting selects it. Files and DownloadedFiles are
 * shared across these steps: entries are rewritten in place (core-name macro, pilot path), and
 * DownloadedFiles holds only what was fetched in the current run.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;
using CyviVia.ManagementSuite.PatchBiz.CAB;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	/// <summary>
	/// Represents the updates.xml file
	/// </summary>
	[XmlRoot("UpdateList")]
	public class UpdatesList
		{
		
		/// <summary>
		/// Read once from the registry when the class is first used. GetUpdatesFileName builds the
		/// manifest name from this value first and tries BaseCoreVersion only if that manifest
		/// can't be loaded.
		/// </summary>
		private static string CoreVersion { get; } = Business.Util.GetCoreVersionFromRegistry( false );

		private static string BaseCoreVersion { get; } = Business.Util.GetCoreVersionFromRegistry( true );

		/// <summary>
		/// A list of files
		/// </summary>
		[XmlArray("Files")]
		[XmlArrayItem("F", typeof(FileUpdate))]
		public ArrayList Files = new ArrayList();
		/// <summary>
		/// Subset of Files that DownloadUpdatedFiles fetched and verified in the current run;
		/// GetOldFilesOutOfWay and RenameNewFiles work only on these entries, so files already up
		/// to date are never touched.
		/// </summary>
		[XmlIgnore]
		public ArrayList DownloadedFiles = new ArrayList();

		/// <summary>
		/// Passed to FailedPatchAlert and to the AV bases' UpdateBases; GetUpdates overwrites it
		/// with the caller's description before any download.
		/// </summary>
		[XmlIgnore]
		public string updateDescription = "Unknown";
		/// <summary>
		/// Returned by AVBasesType; nothing in this class assigns it after this initializer.
		/// </summary>
		private BasesType _basesType = BasesType.Win;
		/// <summary>
		/// Set by DownloadFilesInUpdatesXml before DownloadUpdatedFiles runs, because that method
		/// builds every download URL from it.
		/// </summary>
		private string _updatesSrcURL = null;
		private string _coreName = null;

		[XmlIgnore]
		public BasesType AVBasesType
		{
			get { return _basesType; }
		}
		
		[XmlIgnore]
		public bool ForceAVUpdates = false;

		[XmlIgnore]
		public string LDAVRelativePath;
		
		[XmlIgnore]
		public string CoreName
		{
			get
			{
				// Filled lazily from the database on first read; an empty name counts as missing,
				// so it is looked up again on the next read.
				if ( null == _coreName || _coreName.Length == 0 )
				{
					_coreName = ((Database.Database)DBCache.db).CoreName;
				}
				return _coreName;
			}
		}
		
		/// <summary>
		/// A setting of 0 means pilot mode; when the setting is absent the default 1 makes this
		/// false. With no setter, XmlSerializer leaves this property out of the XML.
		/// </summary>
		public bool IsPilot
		{
			get{ return PatchSettings.GetIntValue("AVUpdateAllComputers", 1) == 0?true:false;}
		}
		
		[XmlIgnore]
		public bool RunAsUnitTest
		{
			// Kept in the patch settings rather than on the object, so the value is shared by
			// every UpdatesList instance.
			get
			{
				return ( 1 == PatchSettings.GetIntValue("AVUpdateRunAsUnitTest", 0) );
			}
			set
			{
				if ( value )
				{
					PatchSettings.SetIntValue("AVUpdateRunAsUnitTest", 1);
				}
				else
				{
					// Clearing deletes the setting instead of writing 0, and reads then fall back
					// to the default 0.
					PatchSettings.DeleteValue("AVUpdateRunAsUnitTest");
				}
			}
		}

		/// <summary>
		/// Serialize this object into the given path
		/// </summary>
		/// <param name="path">Full path to the file you want to write</param>
		/// <returns>Succeed or not</returns>
		public bool Serialize(string path)
		{
			try
			{
				// Any failure, including an unwritable path, is turned into a false return with
				// nothing logged.
				XmlSerializer s = new XmlSerializer(typeof(UpdatesList));
				using (StreamWriter sw = new StreamWriter(path))
				{
					s.Serialize( sw, this );
					sw.Close();
				}
				return true;
			}
			catch (Exception )
			{
				return false;
			}
		}

		/// <summary>
		/// Deserialize a new UpdatesList object from the given path.
		/// </summary>
		/// <param name="path">Full path to the file you want to read.  Can be HTTP path.</param>
		/// <returns>An UpdatesList object if succeed, null otherwise</returns>
		public static UpdatesList Deserialize(string path)
		{
			// Stays null when no stream can be opened for the path or when reading fails, which is
			// how callers detect a missing manifest.
			UpdatesList updateList = null;
			
			try
			{
				XmlSerializer xs = new XmlSerializer(typeof(UpdatesList));

				using (Stream s = StreamHelper.GetStreamForPath(path))
				{
					if ( null != s )
					{
						// Buffered into a seekable stream because it is read more than once: by
						// CopyFile, by the optional debug copy and by the deserializer, each
						// needing a rewind.
						using ( MemoryStream m = StreamHelper.SuckIntoSeekableMemoryStream(s) )
						{
							StreamHelper.CopyFile( path, m );
							// Rewinding here makes the following reads start at the beginning,
							// whatever position CopyFile left the stream in.
							m.Seek(0, SeekOrigin.Begin);
						
							//Save a copy off to Timber for debug purposes
							if ( path.Contains("Windows2") && Directory.Exists( Path.Combine( GlobalBiz.LDLogon, "Timber") ) )
							{
								using ( StreamWriter sw = new StreamWriter( Path.Combine( GlobalBiz.LDLogon, "Timber" , StreamHelper.GetFilename(path) )) )
								{
									using (TextReader tr = new StreamReader(m))
									{
										string strLine;
										while ( (strLine=tr.ReadLine()) != null )
										{
											sw.WriteLine( strLine );
										}
									
										// The copy loop has consumed the stream, so it is rewound.
										// Deserialization happens inside the reader's using block
										// because disposing the StreamReader also disposes m.
										m.Seek(0, SeekOrigin.Begin);
										// The as-cast yields null rather than throwing if the root
										// element maps to some other type.
										updateList = xs.Deserialize(m) as UpdatesList;
									}
								}
							}
							else
							{
								updateList = xs.Deserialize(m) as UpdatesList;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Errors become a progress event carrying the file name and exception message; the
				// caller only sees the null result.
				ProgressEvent.TriggerEvent( ProgressEventTypes.Error, string.Format( PatchResources.GetString("Patch.InvalidXML"), StreamHelper.GetFilename( path ), ex.Message) );
			}
			return updateList;
		}

		private static string GetUpdatesFileName( bool baseVersionFallback = false ) 
		{
			// For example, a core version of 9.6 gives "9.6_updates.xml".
			string version =  baseVersionFallback ? BaseCoreVersion : CoreVersion;
			return version + "_updates.xml";
		}

		public static void GetWindows2ContentUpdates( string url, string targetName )
		{
			ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.DownloadAgentInfo") );
			AVUrlManager urlManager = new AVUrlManager( url );
			// The file name is appended with no separator, so urlManager.URL must already end with
			// one.
			UpdatesList ul = UpdatesList.Deserialize( urlManager.URL + GetUpdatesFileName() ); 

			//try falling back to the base core version
			if( ul == null )
			{
				ul = UpdatesList.Deserialize( urlManager.URL + GetUpdatesFileName( true ) ); 
			}

			if (null == ul)
			{
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.NoAgentUpdatesFound") );
				return;
			}

			ArrayList files = new ArrayList();

			//Filter out the updates unrelated to what we are doing.

			foreach( FileUpdate fu in ul.Files )
			{
				// Case-sensitive substring test against the full target path; for example, a
				// targetName of "content" keeps an entry targeting "...\content\a.zip".
				if ( fu.TargetName.Contains(targetName) )
					files.Add( fu );
			}

			ul.Files.Clear();
			ul.Files = files;

			// For any AV-bases URL this method stops after filtering and downloads nothing.
			if (!urlManager.IsWin97BasesDownload &&
				!urlManager.IsWinPre97BasesDownload &&
				!urlManager.IsWinLegacyBasesDownload &&
				!urlManager.IsMacKES10BasesDownload &&
				!urlManager.IsMacKES8BasesDownload)
			{
				ul.DownloadFilesInUpdatesXml( urlManager.URL);
			}
		}

		public static void GetUpdates(string url, bool forceAVUpdates, string ldavRelativePath, string updateDesc, object contextSpecificParameters)
		{
			ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.DownloadAgentInfo") );
			AVUrlManager urlManager = new AVUrlManager(url);

			UpdatesList ul = UpdatesList.Deserialize( urlManager.URL + GetUpdatesFileName() ); 
			//try falling back to the base core version
			if( ul == null )
			{
				ul = UpdatesList.Deserialize( urlManager.URL + GetUpdatesFileName( true ) ); 
			}

			if (null == ul)
			{
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.NoAgentUpdatesFound") );
				return;
			}

			// Set before downloading, so failure alerts raised during the download carry this
			// description.
			ul.updateDescription = updateDesc;
			
			if ( !urlManager.IsWin97BasesDownload &&
				 !urlManager.IsWinPre97BasesDownload &&
				 !urlManager.IsWinLegacyBasesDownload &&
				 !urlManager.IsMacKES10BasesDownload &&
				 !urlManager.IsMacKES8BasesDownload)
			{
				ul.DownloadFilesInUpdatesXml( urlManager.URL);
				// UpdatingBases looks only at the first entry, so a manifest whose first target
				// isn't under \antivirus8\ ends here after its files are downloaded.
				if (!ul.UpdatingBases)
				{
					return;
				}
			}

			RollingLog.Log("Updating bases...");

			ul.ForceAVUpdates = forceAVUpdates;
			ul.LDAVRelativePath = ldavRelativePath;

			// special case: replace kvirus in LDAV relative path with kvirus-8.0
			if (ul.LDAVRelativePath.IndexOf("/kvirus/") > 0)
			{
				RollingLog.Log("LDAVRelativePath: {0}", ul.LDAVRelativePath);
				RollingLog.Log("Replacing LDAVRelativePath kvirus with kvirus-8.0");
				ul.LDAVRelativePath = ul.LDAVRelativePath.Replace("/kvirus/", "/kvirus-8.0/");
			}

			RollingLog.Log("LDAVRelativePath: {0}", ul.LDAVRelativePath);


			// At most one of the branches below runs. For a URL of any other kind the method ends
			// after the logging above without applying bases.
			if (urlManager.IsMacKES10BasesDownload)
			{
				AVDefMacKES10Bases macKES10Bases = new AVDefMacKES10Bases();
				AVDefMacKES10PilotBases macKES10PilotBases = new AVDefMacKES10PilotBases();
				// A false result, which includes the ForceAVUpdates skip, returns before the
				// up-to-date message is raised.
				if (!ul.ApplyUpdatesForAV( macKES10Bases, macKES10PilotBases )) return;
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("Event.VirusDefsUpToDate") );

				return;
			}

			if (urlManager.IsMacKES8BasesDownload)
			{
				AVDefMacKES8Bases macKES8Bases = new AVDefMacKES8Bases();
				AVDefMacKES8PilotBases macKES8PilotBases = new AVDefMacKES8PilotBases();
				if (!ul.ApplyUpdatesForAV( macKES8Bases, macKES8PilotBases )) return;
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("Event.VirusDefsUpToDate") );
				return;
			}
			
			if (urlManager.IsWin97BasesDownload)
			{
				AVDefWinBases winBases = new AVDefWinBases();
				AVDefWinPilotBases winPilotBases = new AVDefWinPilotBases();
				if (!ul.ApplyUpdatesForAV( winBases, winPilotBases )) return;
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("Event.VirusDefsUpToDate") );
				return;
			}

			if (urlManager.IsWinPre97BasesDownload)
			{
				AVDefWinPre97Bases winPre97Bases = new AVDefWinPre97Bases();
				AVDefWinPre97PilotBases winPre97PilotBases = new AVDefWinPre97PilotBases();
				if (!ul.ApplyUpdatesForAV( winPre97Bases, winPre97PilotBases )) return;
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("Event.VirusDefsUpToDate") );
				return;
			}

			if (urlManager.IsWinLegacyBasesDownload)
			{
				AVDefWinSDKBases sdkBases = new AVDefWinSDKBases();
				// No pilot set is given, so ApplyUpdatesForAV always takes the approved path for
				// legacy bases.
				if (!ul.ApplyUpdatesForAV( sdkBases, null )) return;
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("Event.VirusDefsUpToDate") );
				return;
			}
		}

		private void RemoveTempFiles()
		{
			foreach (FileUpdate f in Files)
			{
				// Covers every entry in Files, not just DownloadedFiles, so a partly written .tmp
				// from a failed download is removed too. It uses the already rewritten TargetName,
				// which matches the name the download used.
				string tmp = f.TargetName + ".tmp";
				try
				{
					if ( File.Exists( tmp ) )
					{
						File.Delete( tmp );
					}
				}
				catch (Exception e)
				{
					// A failed delete is only logged and the loop moves on to the next file.
					RollingLog.Log( "RemoveTempFiles failed on {0}.  {1}", tmp, e.ToString() );
				}
			}

		}

		public void ProcessDeltaFiles( string[] deltaFiles, List<string> oldDeltaFilesToDelete )
		{
			foreach (string deltaFile in deltaFiles)
			{
				//Remove any files that are in the Timber update list from the list of old Delta files to delete
				//This occurs in Improved Content

				string deltaFileLOW = Path.GetFileName( deltaFile ).ToLower();

				foreach (FileUpdate f in Files)
				{
					if ( !f.IsTimberFile )
					{
						string filename = Path.GetFileName( f.TargetName ).ToLower();

						if ( deltaFileLOW == filename )
						{
							// Removes by the full path string, which matches because the list was
							// built from the same array.
							oldDeltaFilesToDelete.Remove( deltaFile );
						}
					}
				}
			}
		}
		public void DeleteOldDeltaFiles()
		{
			string[] deltas = null;
			// Only zip files matching the delta name pattern directly in this folder are
			// considered; a missing folder leaves nothing to delete.
			string deltaPath = Path.Combine( GlobalBiz.LDLogon, "timber\\content" );
			string filter = "WindowsPatchData-delta_*.zip";

			if ( Directory.Exists( deltaPath ) )
			{
				deltas = Directory.GetFiles( deltaPath, filter );
			}

			if ( null != deltas && deltas.Length > 0 )
			{
				List<string> deltaFilesToDelete = new List<string>(deltas);

				//Remove any files we are using.  This was caused by Improved Content steps
				ProcessDeltaFiles( deltas, deltaFilesToDelete );

				foreach ( string deltaFile in deltaFilesToDelete )
				{
					try
					{
						if ( File.Exists( deltaFile ) )
						{
							RollingLog.Log( "Delete Delta File: {0}", Path.GetFileName( deltaFile ) );
							File.Delete( deltaFile );
						}
					}
					catch (Exception e)
					{
						RollingLog.Log( "Delete Delta File failed on {0}.  {1}", deltaFile, e.ToString() );
					}
				}
			}
		}
		private bool GetOldFilesOutOfWay(bool renameExistingToOld)
		{
			//first, deal with timber changes from last update
			if (renameExistingToOld)
			CeapiAESpywareImporter.DealWithLastUpdate();
			
			//second, backup the files that are about to get changed
			if (renameExistingToOld && !CeapiAESpywareImporter.BackupEngineFiles(DownloadedFiles))
			{
				//don't let the vid be updated if we can't backup the old one
				return false;
			}

			//Now do our portion of the backup
			foreach( FileUpdate f in DownloadedFiles )
			{
				// With renameExistingToOld true, each target is moved to .old after any stale .old
				// is deleted. With false, only existing .old files are deleted, which is the
				// cleanup after new files are in place.
				string original = f.TargetName;
				string old = original + ".old";

				//Delete existing .old file
				if ( File.Exists( old ) )
				{
					try
					{
						File.Delete(old);
					}
					catch 
					{
						ProgressEvent.TriggerEvent( ProgressEventTypes.Error, string.Format(PatchResources.GetString("AgentUpdate.FailedToRemoveOldFile"), old) );
						// Returns at the first failure, leaving files processed earlier already
						// moved to .old.
						return false;
					}
				}

				//Rename old
				if (renameExistingToOld && File.Exists(original))
				{
					try
					{
						File.Move(original, old);
					}
					catch 
					{
						ProgressEvent.TriggerEvent( ProgressEventTypes.Error, string.Format(PatchResources.GetString("AgentUpdate.FailedToRenameFile"), original, old) );
						return false;
					}
				}
			}

			return true;
		}

		private int RenameNewFiles()
		{
			int renamed = 0;

			foreach( FileUpdate f in DownloadedFiles )
			{
				string original = f.TargetName;
				string old = original + ".old";
				string tmp = original + ".tmp";

				//Rename tmp to original
				try
				{
					// Moves the verified .tmp onto the target name, which
					// GetOldFilesOutOfWay(true) has just freed.
					File.Move(tmp, original);
				}
				catch 
				{
					ProgressEvent.TriggerEvent( ProgressEventTypes.Error, string.Format(PatchResources.GetString("AgentUpdate.FailedToRenameFile"), tmp, original) );

					//try to roll back on any problem
					foreach( FileUpdate bk in DownloadedFiles )
					{
						try
						{
							if ( File.Exists( bk.TargetName ) )
							{
								File.Move(bk.TargetName, bk.TargetName + ".tmp" );
							}
							File.Move(bk.TargetName + ".old", bk.TargetName);
						}
						catch {}
					}

					// Zero tells DownloadFilesInUpdatesXml to skip the .old cleanup, so the
					// restored originals stay as they are.
					return 0;
				}
				// On success the count equals DownloadedFiles.Count.
				renamed++;
			}

			return renamed;
		}

		// Recursively remove files from the destination folder which don't exist in the src folder
		private void RemoveFilesFromDestSubFolders(string srcPath, string destPath)
		{
			RemoveFilesFromDestSubFolders( srcPath, destPath, true );
		}

		// Recursively remove files from the destination folder which don't exist in the src folder
		private void RemoveFilesFromDestSubFolders(string srcPath, string destPath, bool bRemoveLDHashDir)
		{
			// Only subfolders are compared; files lying directly in destPath are never removed.
			string[] destSubFolders = Directory.GetDirectories( destPath );

			for ( int destSubFolder = 0; destSubFolder < destSubFolders.Length; destSubFolder++ )
			{
				string destSubPath = destSubFolders[destSubFolder];
				string destSubFolder2 = Path.GetFileName( destSubPath );
				string srcSubPath = Path.Combine( srcPath, destSubFolder2 );

				// Case-insensitive match; LDHashDir is skipped only when bRemoveLDHashDir is
				// false.
				if ( String.Compare( destSubFolder2, "LDHashDir", true ) == 0 && !bRemoveLDHashDir )
					continue;

				// if the src folder doesn't exist, delete the dest folder
				if ( !Directory.Exists( srcSubPath ) )
				{
					ProgressEvent.TriggerEvent( ProgressEventTypes.Info, string.Format(PatchResources.GetString("Event.RemovingFile"), destSubPath) );
					try
					{
						// Directory.Delete without the recursive flag fails on a non-empty folder,
						// and that failure is ignored, so only empty folders disappear.
						Directory.Delete( destSubPath );
					}
					catch	 {}
				}
				else 
				{
					// if the src folder exists, enumerate files in dest folder to remove extra ones
					string[] destFiles = Directory.GetFiles( destSubPath, "*.*" );
					for ( int i = 0; i < destFiles.Length; i++ )
					{
						if ( !File.Exists( Path.Combine( srcSubPath, Path.GetFileName( destFiles[i] ) ) ) )
						{
							ProgressEvent.TriggerEvent( ProgressEventTypes.Info, string.Format(PatchResources.GetString("Event.RemovingFile"), Path.GetFileName( destFiles[i] )) );
							try
							{
								File.Delete( destFiles[i] );
							}
							catch {}
						}
					}
					// recurse over any sub folders
					RemoveFilesFromDestSubFolders( srcSubPath, destSubPath, bRemoveLDHashDir );
				}
			}
		}

		private int CompareFileToVersion(string path, string version)
		{
			// -1 means older or unknown, 0 means equal or no version given, and 1 means the file
			// is newer. DownloadUpdatedFiles treats 0 or 1 as up to date.
			if ( !File.Exists(path) ) return -1;
			if ( version.Length == 0 ) return 0;

			uint [] size;
			
			if ( !FileVersion.GetFileVersion(path, out size )) return -1;

			string [] versionParts = version.Split(new char[]{'.',','});
			if ( versionParts.Length > 4 ) return -1;

			for (int i=0; i < versionParts.Length; i++ )
			{
				// A version string with more parts than the file reports counts as older.
				if ( i == size.Length )
					return -1;

				try
				{
					uint partOfVersion = Convert.ToUInt32( versionParts[i] );
					if ( size[i] < partOfVersion )
					{
						return -1;
					}
					else if ( size[i] > partOfVersion )
					{
						return 1;
					}
				}
				catch
				{
					// A non-numeric or overflowing part makes the file count as out of date.
					return -1;
				}
			}

			return 0;
		}

		private int CompareFileToHash(string path, string hash)
		{
			if ( !File.Exists(path) ) return -1;
			// An empty manifest hash counts as a match, so the entry is treated as up to date
			// whenever the file exists.
			if ( hash.Length == 0 ) return 0;

			string localHash = StreamHelper.CalculateHash( path );

			if (localHash != hash)
			{
				return 1;
			}

			return 0;
		}

		private int CompareFileToSha256(string path, string sha256)
		{
			// No empty check here; DownloadUpdatedFiles calls this only when SHA256 is non-empty.
			// The string comparison is case-sensitive, so the manifest text must match
			// CalculateSHA256Hash's format exactly.
			if ( !File.Exists(path) ) return -1;

			string localhash = StreamHelper.CalculateSHA256Hash( path );

			if ( localhash != sha256)
			{
				return 1;
			}

			return 0;
		}

		private bool DownloadUpdatedFiles()
		{
			// Cleared first so that only files fetched in this pass are later backed up and
			// renamed.
			DownloadedFiles.Clear();

			if ( Files.Count > 0 )
			{
				ProgressEvent.TriggerEvent( ProgressEventTypes.Verbose, PatchResources.GetString("Event.DownloadFilesInUpdatesXml") );
				foreach( FileUpdate f in Files )
				{
					RollingLog.Log( "TargetName: {0}", f.TargetName );

					// this is to prevent garbage_over_70_megabytes.xml
					if ( f.TargetName.Contains("\\antivirus\\") )
						continue;
					
					//do the pilot switcheroo only if we are dealing with AV definitions (SDS)
					if ( IsPilot && f.TargetName.Contains("\\bases8\\"))
					{
						// Mutates the shared entry; for example, "...\bases8\a.avc" becomes
						// "...\pilot\a.avc", and every later step, including RemoveTempFiles, uses
						// the pilot path.
						f.TargetName = f.TargetName.Replace("\\bases8\\", "\\pilot\\");
						RollingLog.Log( "Pilot option selected. Changing the target name to {0}", f.TargetName );
					}

					//See if we already have the file, if we do then skip it
					if ( f.Version.Length == 0 )
					{
						if ( f.SHA256.Length > 0 )
						{
							if (0 == CompareFileToSha256( f.TargetName, f.SHA256))
							{
								RollingLog.Log( "{0} is up-to-date, it matches the specified Sha256", f.TargetName );
								continue;
							}
						}
						else if ( 0 == CompareFileToHash( f.TargetName, f.Hash ) )
						{
							RollingLog.Log( "{0} is up-to-date, it matches the specified hash", f.TargetName );
							continue;
						}
					}
					else if (0 <= CompareFileToVersion( f.TargetName, f.Version ))
					{
						RollingLog.Log( "{0} is up-to-date, it matches with version {1}", f.TargetName, f.Version );
						continue;
					}
				
					ProgressEvent.TriggerEvent(ProgressEventTypes.Info, string.Format(PatchResources.GetString("AgentUpdate.FoundOutOfDateFile"), f.TargetName) );

					// UrlEncode also encodes spaces as '+'; for example, "a b.dll" is requested as
					// "a+b.dll".
					string url = StreamHelper.AddSlash(_updatesSrcURL) + System.Web.HttpUtility.UrlEncode(f.Name);
					Downloader dl = new Downloader();
					// The .tmp name passed here is the file the hash check reads and that
					// RenameNewFiles later moves into place.
					if (! dl.DownloadFile( url, Path.GetDirectoryName(f.TargetName), Path.GetFileName(f.TargetName), Path.GetFileName(f.TargetName) + ".tmp"))
					{
						FailedPatchAlert.GetInstance().AddFailedUpdate( f, updateDescription );
						// The first failure ends the whole pass. Files fetched earlier remain as
						// .tmp until the caller runs RemoveTempFiles.
						return false;
					}	

					bool hashMatches = true;

					// SHA256 takes precedence when the manifest supplies it, mirroring the
					// up-to-date check above.
					if ( f.SHA256.Length > 0 )
					{
						string hash = StreamHelper.CalculateSHA256Hash( f.TargetName + ".tmp" );
					
						hashMatches = ( hash == f.SHA256 );

						RollingLog.Log( "The downloaded {0} {1} the specified Sha256", f.TargetName, hashMatches ? "matched" : "didn't match" );
					}
					else
					{
						string hash = StreamHelper.CalculateHash( f.TargetName + ".tmp" );
					
						hashMatches = ( hash == f.Hash );
					}

					if (!hashMatches)
					{
						ProgressEvent.TriggerEvent( ProgressEventTypes.Error, string.Format(PatchResources.GetString("AgentUpdate.HashDoesntMatch"), f.TargetName) );
						FailedPatchAlert.GetInstance().AddFailedUpdate( f, updateDescription );
						return false;
					}

					//"download" the file manually so we can track it while transferring to another server.
					StreamHelper.CopyFile(StreamHelper.AddSlash(_updatesSrcURL) + f.Name);
					// Only files whose hash checked out are added.
					DownloadedFiles.Add( f );
				}
				
			}

			return true;
		}
		
		private void ReplaceCorenameVariable()
		{
			// Must run before any path check, because TargetName is used as a local path. It
			// rewrites entries in place, so a second call sees names that were already replaced.
			foreach ( FileUpdate f in Files )
			{
				f.TargetName = GlobalBiz.ReplaceCoreNameMacro( f.TargetName );
			}
		}

		public bool UpdatingBases
		{
			get
			{
				// Only the first entry decides, and the path test is case-sensitive; an empty list
				// gives false.
				if (Files.Count < 1) 
					return false;
				string baseTestPath = (Files[0] as FileUpdate).TargetName;
				if (baseTestPath.IndexOf(@"\antivirus8\") < 0) 
					return false;
				return true;
			}
		}

		public bool UpdatingPilot
		{
			get
			{
				// Like UpdatingBases, this looks only at the first entry's path.
				if (Files.Count < 1) 
					return false;
				string pilotTestPath = (Files[0] as FileUpdate).TargetName;
				if (pilotTestPath.IndexOf(@"\pilot\") < 0) 
					return false;
				return true;
			}
		}

		
		private void PremakeCabFile( string fullpath )
		{
			//pre-make the cab file (worth while for agent deployment, since it deploys thousands of files)
			string info = string.Format(@PatchResources.GetString("EventText.CreatingCabFile"), CabifyFolderContents.GetCabFileName(fullpath));
			ProgressEvent.TriggerEvent( ProgressEventTypes.Verbose, info );
			RollingLog.Log( info );
			
			CabifyFolderContents cfc = new CabifyFolderContents();
			// A failed build is reported as an error event only; the caller isn't told.
			bool success = cfc.Go( fullpath );
			if (!success)
				ProgressEvent.TriggerEvent( ProgressEventTypes.Error, PatchResources.GetString("Event.Failed") );			
		}


		public void CreateUnitTestFile( bool bIsPilot )
		{
			// Goes under LDLogonPath\Antivirus8\Win\Pilot or \Bases8 depending on bIsPilot; that
			// folder must already exist.
			string unitTestPath = Path.Combine( DB.LDLogonPath, string.Format( "Antivirus8\\Win\\{0}\\unit_test.txt", bIsPilot?"Pilot":"Bases8") );
			if (File.Exists(unitTestPath))
				File.Delete(unitTestPath);
			RollingLog.Log("Creating unit_test.txt in {0}...", unitTestPath);
			TextWriter ut = new StreamWriter(unitTestPath);
			// Holds only the current local time, as written by DateTime.ToString.
			ut.WriteLine( System.DateTime.Now.ToString() );
			ut.Close();
		}
		
		public bool ApplyUpdatesForAV(AVDefBases approvedBases, AVDefBases pilotBases)
		{
			// With ForceAVUpdates set, bases not marked for download are skipped, and the false
			// result keeps GetUpdates from announcing up-to-date definitions.
			if (ForceAVUpdates && !approvedBases.SetToDownloadBases)
			{
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.VirusDefsDownloadSkipping") );
				return false;
			}

			// Pilot mode needs both the setting and a pilot set; with a null pilot set the
			// approved bases are used even in pilot mode.
			if (IsPilot && pilotBases != null)
			{
				return ApplyUpdatesForAVPilot(pilotBases);
			}
			
			RollingLog.Log("------- Getting AV updates: {0} -----------", approvedBases.DownloadTitleForLog);
			// Backs up before updating and again after a successful update; after a failed update
			// the second backup doesn't run.
			approvedBases.BackupBases();
			if (!approvedBases.UpdateBases(updateDescription, Files))
			{
				RollingLog.Log("ERROR: Failed to updates AV files");
				return false;
			}
			approvedBases.BackupBases();

			return true;
		}
		

		public bool ApplyUpdatesForAVPilot(AVDefBases pilotBases)
		{
			// Same skip rule as the approved path, checked against the pilot set; no backups are
			// made on this path.
			if (ForceAVUpdates && !pilotBases.SetToDownloadBases)
			{
				ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.VirusDefsDownloadSkipping") );
				return false;
			}

			RollingLog.Log("------- Getting AV updates {0} -----------", pilotBases.DownloadTitleForLog);

			if (!pilotBases.UpdateBases(updateDescription, Files))
			{
				RollingLog.Log("ERROR: Failed to updates AV files");
				return false;
			}			
			
			return true;
		}

		public int DownloadFilesInUpdatesXml(string url)
		{
			RollingLog.Log("Downloading files in updates.xml");
			
			int numRenamed = 0;
			
			// do entire operation inside try block - guarantee cleanup
			try
			{
				// Both steps must come before DownloadUpdatedFiles: it builds URLs from
				// _updatesSrcURL and compares against the macro-expanded target paths.
				_updatesSrcURL = url;
				
				ReplaceCorenameVariable();
						
				//Download only files that don't exist or are out-of-date
				bool success = DownloadUpdatedFiles();
				
				if (!success)
				{
					RemoveTempFiles();
				}
				else
				{
					// The prep-complete and complete events are raised only when every download
					// succeeded.
					ProgressEvent.TriggerEvent(ProgressEventTypes.FileRemovePrepComplete, null);

					//we're about to change files so backup the old ones
					if (!GetOldFilesOutOfWay(true))
					{
						RemoveTempFiles();
					}
					else
					{
						//Rename all of the temp files to original names
						numRenamed = RenameNewFiles();
						if (numRenamed > 0)
						{
							// Called with false after a successful rename, it only deletes the
							// .old backups.
							GetOldFilesOutOfWay(false);
						}
					}

					ProgressEvent.TriggerEvent(ProgressEventTypes.FileRemoveComplete, null);
				}

				// Delta cleanup runs whether the download succeeded or failed, unless an exception
				// was thrown.
				DeleteOldDeltaFiles();
			}
			catch (Exception exc)
			{
				// Temp files are removed before the exception is rethrown to the caller.
				RemoveTempFiles();
				throw exc;
			}
		
			// Any zero count, whether from up-to-date files or a failed step, takes the no-updates
			// message.
			if (numRenamed > 0 )
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.Verbose, string.Format(PatchResources.GetString("AgentUpdate.FinalStatusMsg"), numRenamed) );
			}
			else
 			{
				 ProgressEvent.TriggerEvent( ProgressEventTypes.Info, PatchResources.GetString("EventText.NoAgentUpdatesFound") );
			}

			RollingLog.Log("numRenamed: {0}", numRenamed);

			return numRenamed;
		}
	}
}

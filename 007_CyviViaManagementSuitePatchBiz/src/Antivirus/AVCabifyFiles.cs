/*
 * Packs the files of one directory into a cabinet file through the native makecab library, and
 * also declares setting keys, status formats and plain data shapes for the antivirus update code.
 * The constructor loads makecab.dll from the setup folder once, guarded by a static flag. Go lists
 * the source files and skips the build when the cab is newer than the folder. Otherwise it encodes
 * the names as a UTF-16 list ended by a double null and calls MakeCABBasePath while the current
 * directory is the source folder. The native call writes a .tmp file beside the target, which
 * replaces the cab only after success, all while holding a lock file in the cab's folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz.Antivirus
{
	public class AVCabifyFiles
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
		static extern int LoadLibrary(string lpName);

		/// <summary>
		/// Static, so only the first instance triggers the load; it is set before the load, so a
		/// failed load is not retried by later instances.
		/// </summary>
		static bool _loadedMakecab = false;
		/// <summary>
		/// Takes the cab path, the name buffer and its byte length, a log file path and a base path
		/// passed through to the library; Go treats a false result as failure.
		/// </summary>
		[DllImport("makecab.dll", CallingConvention=CallingConvention.StdCall)]
        static extern bool MakeCABBasePath(string lpCABFilePath, byte[] bySourceFileList, int nSourceFileListLength, string lpLOGFilePath, string lpCabBasePath);	

		public AVCabifyFiles()
		{
			//load makecab from its location.
			if(_loadedMakecab)
				return;

			_loadedMakecab = true;
			string location = System.IO.Path.Combine(DB.SetupPath, "makecab.dll");
			// Loading by full path first puts the module in the process, so the DllImport of plain
			// makecab.dll finds it there instead of searching the usual DLL paths.
			int handle = LoadLibrary(location);
		}

		/// <summary>
		/// Byte size of one name in the native list: its UTF-16 bytes plus 2 for the terminating
		/// null character, so "ab" gives 4 + 2 = 6.
		/// </summary>
		private int GetStringArrayListByteLength(string str)
		{
			System.Text.Encoding unicode = System.Text.Encoding.Unicode;
			byte[] tmp = unicode.GetBytes(str);
			return tmp.Length + 2;
		}

		//start and end are each 00
		private int GetStringArrayListByteLength(string[] ayList)
		{
			// Sums the per-name sizes, so ["a","bc"] gives 4 + 6 = 10; the closing null pair is
			// not included and is added by the caller.
			int len = 0;
			for(int i=0; i<ayList.Length; i++)
			{
				string name = ayList[i].ToString();
				len += this.GetStringArrayListByteLength(ayList[i].ToString());
			}

			return len;
		}

		/// <summary>
		/// Builds the buffer makecab reads: each name in UTF-16 followed by a two-byte null, then
		/// one more two-byte null ending the list. ["a","bc"] yields 12 bytes: 2 for "a", 2 null, 4
		/// for "bc", 2 null, 2 closing null.
		/// </summary>
		private byte[] GetByteArrayFromNameValueList(string[] ayList)
		{
			//get the length of the byte array because makecab library
			//needs to know the length.
			int bytecount = this.GetStringArrayListByteLength(ayList)+2;

			//allocate the byte array space.
			byte[] buf = new byte[bytecount];	

			//fill it with the names, each followed by a unicode \x00
			int start = 0;
			for(int i=0; i<ayList.Length; i++)
			{
				string name = ayList[i].ToString();
				System.Text.Encoding unicode = System.Text.Encoding.Unicode;
				byte[] tmp = unicode.GetBytes(name);
				tmp.CopyTo(buf, start);
				// start moves past the name's bytes and then by 2 for its terminator, so each pass
				// ends on the first byte of the next name.
				start += tmp.Length;
				buf[start] = 0;
				start++;
				buf[start] = 0;
				start++;
			}
			// The closing pair fills the last two bytes of the buffer; they are already zero from
			// allocation, and these writes make the end marker explicit.
			buf[start] = 0;
			start++;
			buf[start] = 0;

			return buf;
		}

        /// <summary>
        /// Returns true only when the cab exists and its write time is strictly later than the
        /// source directory's own last-write time; the times of the files inside the folder are not
        /// consulted, and a missing cab always gives false.
        /// </summary>
        public bool IsCabUpToDate( string cabfile, string srcPath)
        {
            //if the cab exists, don't bother making it if the last known build is foldbuild.lastbuild date
            if (File.Exists(cabfile))
            {
                DateTime tLastBuild = Directory.GetLastWriteTime(srcPath);
                if (tLastBuild < File.GetLastWriteTime(cabfile))
                {
                    RollingLog.Log("cab {0} is already up to date.", cabfile);
                    return true; //we're done here.
                }
            }

            return false;
        }

		/// <summary>
		/// For example, C:\defs\ becomes C:\defs.cab, holding only the bare names of the files
		/// directly in that folder.
		/// </summary>
		public bool Go(string srcPath)
		{

            // The folder's cab goes beside it, named after it, so it is not packed into itself.
            return Go(srcPath, false, srcPath.TrimEnd('\\', '/') + ".cab");

		}

        /// <summary>
        /// Returns false when the source folder is missing, no files are found, or any step inside
        /// the try throws; returns true when the cab was already current or was rebuilt. cabPath
        /// needs a directory part.
        /// </summary>
        public bool Go( string srcPath, bool bRecursive, string cabPath)
        {
			
            if (!Directory.Exists(srcPath))
            {
                RollingLog.Log("Source directory {0} does not exist.", srcPath);
                return false;
            }

			// With an empty cabPath GetDirectoryName returns null and Directory.Exists(null) is
			// false. CreateDirectory(null) then throws outside the try block.
			string cabFile = Path.GetFileName(cabPath);
			string cabDir = Path.GetDirectoryName(cabPath);

			// The folder must exist before the lock is taken, because the lock file is created in
			// it.
			if(!Directory.Exists(cabDir))
			{
				Directory.CreateDirectory(cabDir);
			}
            
            try
            {
                //get exclusive access to the file.
                using (FileLocker fl = new FileLocker(Path.Combine(cabDir, "cablock.txt"), 30))
                {
					
                    string[] fileList = GetFileList(srcPath, bRecursive);
                    // An empty source folder fails even when an older cab exists, because this
                    // check runs before the up-to-date test.
                    if (fileList == null || fileList.Length == 0)
                    {
                        RollingLog.Log("No files found in {0}", srcPath);
                        return false;
                    }

                    if (this.IsCabUpToDate(cabPath, srcPath))
                        return true;

                    //call makecab c++ code to create compressed cab of pre signature defs using source separators.
                    string targetFile = Path.Combine(cabDir, cabFile + ".tmp");
                    string LOGFilePath = Path.Combine(cabDir,"cab.log");

                    //create a byte[] buffer that has all the filenames as
                    //unicode strings, each ending in \x00, followed by a closing \x00
                    //name\x00name\x00\x00

                    byte[] buf = this.GetByteArrayFromNameValueList(fileList);
                    // The length passed is the whole buffer, including the closing null pair.
                    int cnt = buf.Length;

                    // Non-recursive lists hold bare names, which only resolve against the source
                    // folder, so the current directory is switched to srcPath; it is process-wide,
                    // so other threads see srcPath until it is restored after the call.
                    string oldCD = Environment.CurrentDirectory;

                    //avdefs will change directory but for compression I need to be at
                    //the root.
                    Environment.CurrentDirectory = srcPath;
                    //delete the log file first.
                    if (File.Exists(LOGFilePath))
                    {
						// The old log is removed so cab.log reflects only this build; a failed
						// delete is ignored and the build goes on.
						try
						{
							File.Delete(LOGFilePath);
						}
						catch
						{
						}
                    }

                    RollingLog.Log("Creating {0}...", cabPath);
                    bool bResult = MakeCABBasePath(targetFile, buf, cnt, LOGFilePath, "\\LDLOGON\\ANTIVIRUS8\\WIN\\PRE.BASESEP10\\");
                    Environment.CurrentDirectory = oldCD;

                    // A false result becomes an exception so the catch below logs it and Go
                    // returns false.
                    if (!bResult)
                    {
                        throw new Exception(String.Format("MakeCAB for {0} failed.", cabPath));
                    }
					// File.Move fails when the destination exists, so the old cab is deleted
					// first; between these two steps no file exists at cabPath.
					if(File.Exists(cabPath))
					{
						File.Delete(cabPath);
					}
					File.Move(targetFile, cabPath);
                    return true;

                }
            }
            catch(Exception e)
            {
                // Any failure, from the lock, the listing, the native call or the move, is logged
                // in full and reported to the caller only as false.
                RollingLog.Log(e.ToString());
                 return false;
            }
        }

		/// <summary>
		/// Returns null rather than an empty array when nothing is found; Go checks for both.
		/// </summary>
		public string[] GetFileList(string path, bool bRecursive)
		{
			ArrayList list = new ArrayList();
			this.GetFileListInArrayList(path, bRecursive, ref list);
			if(list.Count > 0)
			{
				return (string[])list.ToArray(typeof(System.String));
			}
			else
				return null;
		}

		/// <summary>
		/// Appends to fileList without clearing it. Without recursion only the top folder's bare
		/// file names are added; with recursion each entry keeps the folder prefix
		/// Directory.GetFiles gives, and subfolders are walked depth first after the current
		/// folder's files.
		/// </summary>
		public void GetFileListInArrayList(string path, bool bRecursive, ref ArrayList fileList)
		{
			//fetch the files in this directory and add the records.
			string[] files = Directory.GetFiles(path);
			foreach(string file in files)
			{
			    string useFile = file;
				if(!bRecursive)
				{
					//cut off the directories.
					useFile = Path.GetFileName(file);
				}
				fileList.Add(useFile);
			}

			// Non-recursive calls stop before subfolders are even listed.
			if(!bRecursive)
                return;

			//now call this function on all the directories in this directory.
            string[] subdirs = Directory.GetDirectories(path);
			foreach(string subdir in subdirs)
			{
                // Reparse points such as junctions and symbolic links are not followed, so a link
                // pointing back up the tree cannot cause endless recursion.
                if ((File.GetAttributes(subdir) & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                {
                    GetFileListInArrayList(subdir, bRecursive, ref fileList);
                }
			}
		}
	}

    /// <summary>
    /// Constants used by the antivirus files for creating CABs.
    /// </summary>
    public class AVConstants
    {
		/// <summary>
		/// Each constant is the literal key text, so changing a value changes the key that every
		/// reader and writer of that setting uses.
		/// </summary>
		public const string AV_UPDATE_ALL_COMPUTERS = "AVUpdateAllComputers";
        public const string AV_BACUP_PREVIOUS = "AVBackupPrevious";
        public const string AV_BACKUPS_TO_KEEP = "AVBackupsToKeep";


		public const string AV_KES10SP1_PILOT_LAST_DWNLD_START_TIME = "AVKES10SP1ilotLastDwnldStartTime";
		public const string AV_KES10SP1_LAST_DWNLD_START_TIME = "AVKES10SP1WinLastDwnldStartTime";
		public const string AV_PILOT_LAST_DWNLD_START_TIME = "AVPilotLastDwnldStartTime";
        public const string AV_BASES8_LAST_DWNLD_START_TIME = "AVBases8LastDwnldStartTime";
        public const string AV_LEGACY_LAST_DWNLD_START_TIME = "AVLegacyLastDwnldStartTime";

		public const string AV_UPDATE_RUN_AS_UNITTESTS = "AVUpdateRunAsUnitTest";

        public const string MACAV_PILOT_LAST_DWNLD_START_TIME = "MacAVPilotLastDwnldStartTime";
        public const string MACAV_BASES8_LAST_DWNLD_START_TIME = "MacAVBases8LastDwnldStartTime";

        public const string AVDefMacKES10PilotBases_LAST_DWNLD_START_TIME = "AVDefMacKES10BasesPilotLastDwnldStartTime";
        public const string AVDefMacKES10Bases_LAST_DWNLD_START_TIME = "AVDefMacKES10BasesLastDwnldStartTime";
        
        public const string ENABLE_AUTOMATIC_PURGE_AV = "EnableAutomaticPurgeAVPatchHistory";
        public const string ENABLE_AUTOMATIC_PURGE_REBOOT = "EnableAutomaticPurgeRebootPatchHistory";
        public const string AUTOMATIC_PURGE_AV = "AutomaticPurgeAVPatchHistory";
        public const string AUTOMATIC_PURGE_REBOOT = "AutomaticPurgeRebootPatchHistory";

        // scheduled task variables, named to match the INI file ones
        public const string AV_DOWNLOAD_WIN97_DEFS = "AVDownloadWin97Defs";
        public const string AV_DOWNLOAD_WINPRE97_DEFS = "AVDownloadWinPre97Defs";
        public const string AV_DOWNLOAD_MAC_DEFS = "AVDownloadMacDefs";
        public const string AV_DOWNLOAD_LEGACY_DEFS = "AVDownloadLegacyDefs";
        public const string AVDefMacKES10Bases_DEFS = "AVDefMacKES10BasesDefs";
        public const string AVDefMacKES10PilotBases_DEFS = "AVDefMacKES10PilotBasesDefs";

        public const string AV_ALERT_WIN97_DEFS = "AVAlertWin97Defs";
        public const string AV_ALERT_WINPRE97_DEFS = "AVAlertWinPre97Defs";
        public const string AV_ALERT_MAC_DEFS = "AVAlertMacDefs";
        public const string AV_ALERT_LEGACY_DEFS = "AVAlertLegacyDefs";
        public const string AVDefMacKES10Bases_ALERT_DEFS = "AVDefMacKES10BasesAlertDefs";
        
        /// <summary>
        /// These status formats take one argument in {0} through String.Format.
        /// </summary>
        public const string START_PILOT_STATUS = "approving pilot: {0}";
        public const string DONE_PILOT_STATUS = "finished copying pilot: {0}";
        public const string REMOVED_PILOT_STATUS = "removed pilot: {0}";
        public const string SKIPPED_COPYING_PILOT_STATUS = "skipped copying pilot: {0}";

        public const string AVNEW_UPDATE_FREQUENCY = "AVNewUpdateFrequency";
        public const string AVNEW_AUTO_UPDATE_RELAY_SERVER = "AVNewAutoUpdateRelayServer";

        /// <summary>
        /// A struct defining scheduled tasks.
        /// </summary>
        public struct AVScheduledTask
        {
            public int ID;
            public string Name;

            public AVScheduledTask(int id, String name)
            {
                this.ID = id;
                this.Name = name;
            }
        }

        public enum AVDownloadType { Bases8, Pilot };

    }
    

    /// <summary>
    /// A plain holder for proxy options; the port is kept as a string, not a number.
    /// </summary>
    public class ProxyServerSettings
    {
        public bool UseProxyServer { get; set; }
        public string ProxyServerAddress {get; set;}
        public string ProxyServerPort {get; set;}
        public bool HttpSquidProxy { get;  set; }
        public bool RequiresLogin { get; set; }
        public string ProxyServerUserName { get; set; }
        public string ProxyServerPassword { get; set; } 
        
    }

    /// <summary>
    /// Check, Install, Update2, Check2 and Update3 carry the same eight fields; from RootObject the
    /// nesting runs response, data, a list of Update, output, updateStatistics, then Product and
    /// winConfig.
    /// </summary>
    public class Check
    {
        public int error { get; set; }
        public int id { get; set; }
        public string proxy { get; set; }
        public string server { get; set; }
        public int size { get; set; }
        public int succtime { get; set; }
        public int time { get; set; }
        public string updater { get; set; }
    }

    public class Install
    {
        public int error { get; set; }
        public int id { get; set; }
        public string proxy { get; set; }
        public string server { get; set; }
        public int size { get; set; }
        public int succtime { get; set; }
        public int time { get; set; }
        public string updater { get; set; }
    }

    public class Installation
    {
        public bool needReboot { get; set; }
    }

    public class Update2
    {
        public int error { get; set; }
        public int id { get; set; }
        public string proxy { get; set; }
        public string server { get; set; }
        public int size { get; set; }
        public int succtime { get; set; }
        public int time { get; set; }
        public string updater { get; set; }
    }

    public class Product
    {
        public Check check { get; set; }
        public Install install { get; set; }
        public Installation installation { get; set; }
        public Update2 update { get; set; }
    }

    public class Check2
    {
        public int error { get; set; }
        public int id { get; set; }
        public string proxy { get; set; }
        public string server { get; set; }
        public int size { get; set; }
        public int succtime { get; set; }
        public int time { get; set; }
        public string updater { get; set; }
    }

    public class Update3
    {
        public int error { get; set; }
        public int id { get; set; }
        public string proxy { get; set; }
        public string server { get; set; }
        public int size { get; set; }
        public int succtime { get; set; }
        public int time { get; set; }
        public string updater { get; set; }
    }

    public class WinConfig
    {
        public Check2 check { get; set; }
        public Update3 update { get; set; }
    }

    public class UpdateStatistics
    {
        public Product Product { get; set; }
        public WinConfig winConfig { get; set; }
    }

    public class Output
    {
        public UpdateStatistics updateStatistics { get; set; }

    }

    public class Update
    {
        public Output output { get; set; }
    }

    public class Data
    {
        public List<Update> Update { get; set; }
    }

    public class Response
    {
        public Data data { get; set; }
    }

    public class RootObject
    {
        public Response response { get; set; }
        public string type { get; set; }
    }

    public class MethodOutput
    {
        /// <summary>
        /// ResultString and ErrorMessage start as empty strings rather than null.
        /// </summary>
        public bool Result;
        public string ResultString = "";
        public string ErrorMessage = "";
    }
}

/*
 * Computes and caches file hashes for patch folders at two levels. Per file, GetHashForSingleFile
 * resolves and checks the path, then takes a DateAndHash entry from a static dictionary or its
 * on-disk sidecar, keyed by full path and valid only while the file's write time matches. Per
 * wildcard, GetHashForWildcard lists matching files, skips some by extension or name, hashes each
 * through the per-file path and stores the list as a HashCalculator instance usable for 120
 * seconds. GetHashForWildcardRecursive repeats this over a directory tree, and the delete and move
 * helpers keep sidecars and the dictionary in step with file operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.Antivirus;
using CyviVia.ManagementSuite.PatchBiz.XML;

// 9.5.[2b] fix for bug 28057 - this can slow the patch send/build dramatically
namespace CyviVia.ManagementSuite.PatchBiz
{

    public class HashCalculator
    {
        /// <summary>
        /// Name and hash pairs for one wildcard lookup; lastUpdated marks when they were stored and
        /// drives the 120-second expiry in GetCachedHashForWildcard.
        /// </summary>
        public List<NameAndHash> nameAndHashArray;
        public DateTime lastUpdated;
        /// <summary>
        /// Wildcard string to its latest result; entries are overwritten by newer results, never
        /// removed on expiry, and emptied only by Clear.
        /// </summary>
        private static Dictionary<string, HashCalculator> _results = new Dictionary<string, HashCalculator>();
        /// <summary>
        /// Full file path to its hash entry; every access in this class takes a lock on the
        /// dictionary itself.
        /// </summary>
        protected static Dictionary<string, DateAndHash> m_FileHashCache = new Dictionary<string, DateAndHash>();
        /// <summary>
        /// calcHashLock serializes listing and hashing in GetHashForWildcard; makeAllCabLock lets
        /// only one cab build run at a time through that method.
        /// </summary>
        private static object calcHashLock = new object();
        private static object makeAllCabLock = new object();

        /// <summary>
        /// Constructing an instance registers it in _results under the wildcard, replacing any
        /// earlier entry; GetHashForWildcard creates one solely for that effect.
        /// </summary>
        protected HashCalculator(string wildcard, List<NameAndHash> results)
        {
            nameAndHashArray = results;
            lastUpdated = DateTime.Now;
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();

            //-- 9.5.[2b] fix for bug 28057 - slower that I'd like
            lock (_results)            //-- fix locking
            {
                timeLogger.LogIt("lock _results", 2);
                _results[wildcard] = this;			//-- cache the data
            }
        }

        /// <summary>
        /// Removes the sidecar first and then the in-memory entry, so a later GetDateAndHashEntry
        /// finds neither and starts from an empty entry.
        /// </summary>
        private static void DeleteHashInfoForFile(string file)
        {
            string hashFile = DateAndHash.GetHashFilePath(file);
            if (File.Exists(hashFile))
            {
                File.Delete(hashFile);
            }
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();
            lock (m_FileHashCache)
            {
                timeLogger.LogIt("lock m_FileHashCache", 2);
                if (m_FileHashCache.ContainsKey(file))
                {
                    m_FileHashCache.Remove(file);
                }
            }
        }

        /// <summary>
        /// Hash info is removed only when the file existed and its deletion succeeded; an exception
        /// from either step is reported as a progress event instead of being thrown.
        /// </summary>
        public static void DeleteFileAndHashInfo(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.deruping, String.Format(PatchResources.GetString("EventText.DeletingPatch"), file));
                    File.Delete(file);
                    DeleteHashInfoForFile(file);
                }
            }
            catch
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.milestones, String.Format(PatchResources.GetString("Progress.FailedToDelete"), file));
            }
        }

        public static string GetSha1ForSingleFile(string strFileName)
        {
            return GetHashForSingleFile(strFileName, HashType.SHA1);
        }

        public static string GetSha256ForSingleFile(string strFileName)
        {
            return GetHashForSingleFile(strFileName, HashType.SHA256);
        }

        /// <summary>
        /// Returns an empty string for a rejected path or a missing file; otherwise the hash of the
        /// requested type, MD5 by default, either cached or freshly computed.
        /// </summary>
        public static string GetHashForSingleFile(string strFileName, HashType hashType = HashType.MD5)
        {
            string strFullPath;
            // Validate the input path
            try
            {
                // Check for invalid characters or path traversal sequences
                if (string.IsNullOrWhiteSpace(strFileName) || strFileName.Contains(@".."))
                {
                    throw new UnauthorizedAccessException("Invalid file path.");
                }

                // Forward slashes become backslashes. A name that neither starts with a backslash
                // nor has a colon as its second character resolves under GlobalBiz.LDLogon, e.g.
                // patch\a.exe becomes LDLogon\patch\a.exe.
                strFileName = strFileName.Replace('/', '\\');
                if (!strFileName.StartsWith("\\") && strFileName[1] != ':')
                {
                    strFullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(GlobalBiz.LDLogon, strFileName));
                }
                else
                {
                    strFullPath = System.IO.Path.GetFullPath(strFileName);
                }

                // Check if the path is within a valid root directory
                if(System.IO.Path.GetPathRoot(strFullPath).StartsWith("\\") && !IsValidLDLogonPath(strFullPath))
                {
                    throw new UnauthorizedAccessException("GetHashForSingleFile: Access outside the root directory is not allowed. Path: " + strFullPath);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Invalid path: " + ex.Message);
                return string.Empty;
            }

            if (!FileIsThere(strFullPath))
            {
                return "";
            }

            // GetDateAndHashEntry returns an entry whose LastChanged matches the file at this
            // moment; GetHash compares the time again itself, since the file can change in
            // between.
            DateAndHash hashEntry = GetDateAndHashEntry(strFullPath);

            return hashEntry.GetHash(strFullPath, hashType);
        }

        /// <summary>
        /// Accepts a path that starts, ignoring case, with LDLogon, with \\&lt;core&gt;\ldlogon for
        /// either source of the core name, or with the configured patch directory.
        /// </summary>
        private static bool IsValidLDLogonPath(string fullPath)
        {
            string coreServer = DbConnection.GetCoreName();
            string patchSourcePatchDir = PatchSources.Sources.PatchDir;
            return fullPath.StartsWith(GlobalBiz.LDLogon, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(@"\\" + coreServer + @"\ldlogon", StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(@"\\" + GlobalBiz.CoreName + @"\ldlogon", StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(patchSourcePatchDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if the file exists or could be recreated. A missing file whose name ends in
        /// vulscan.dll with at least one character before that suffix, e.g. xyzvulscan.dll, is
        /// filled by copying enuvulscan.dll from the same folder; a failed copy is logged and
        /// yields false.
        /// </summary>
        private static bool FileIsThere(string strUNCPath)
        {
            if (!File.Exists(strUNCPath))
            {
                //-- 9.5.[2] PATCHES: GIVE THIS A SHOT: HAS TO DO WITH THE WAY VULSCAN.DLL IS SENT, WE GET HASHES BEFORE TRANSFORMS ARE DONE & THEN A
                // FILE NOT FOUND EXCEPTION.
                string strFileName = Path.GetFileName(strUNCPath);
                strFileName = strFileName.ToLower();

                if (strFileName.EndsWith("vulscan.dll") && strFileName.Length > 11)
                {
                    try
                    {
                        string strNewFileName = Path.GetDirectoryName(strUNCPath);

                        strNewFileName = Path.Combine(strNewFileName, "enuvulscan.dll");

                        File.Copy(strNewFileName, strUNCPath);
                    }
                    catch (Exception ex)
                    {
                        RollingLog.Log(ex.ToString());
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a current entry in memory, then in the sidecar, and otherwise creates an empty
        /// one stamped with the current write time. The object returned is the one stored in
        /// m_FileHashCache, so hashes GetHash later adds to it are cached in memory as well.
        /// </summary>
        private static DateAndHash GetDateAndHashEntry(string strUNCPath)
        {
            // check the cached value & if it works, return that
            DateTime fileWriteTime = File.GetLastWriteTime(strUNCPath);

            DateAndHash result;
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();
            lock (m_FileHashCache)
            {
                timeLogger.LogIt("lock m_FileHashCache", 2);
                // A memory entry counts only when its LastChanged equals the file's write time
                // exactly; a stale one falls through and is replaced below.
                if (m_FileHashCache.TryGetValue(strUNCPath, out result) && result.LastChanged.CompareTo(fileWriteTime) == 0)
                {
                    return result;
                }
                //fix for bug15314 - the tigtner we test this the faster things run
                // test the file out on disk, & if it works, return that
                string hashFile = DateAndHash.GetHashFilePath(strUNCPath);

                if (File.Exists(hashFile))
                {
                    try
                    {
                        result = (DateAndHash)GlobalBiz.DeserializeObjectFromFile(hashFile, typeof(DateAndHash));
                        // A sidecar that fails to deserialize or carries a different time is
                        // deleted below; a failed deletion is only logged.
                        if (result.LastChanged.CompareTo(fileWriteTime) == 0)
                        {
                            m_FileHashCache[strUNCPath] = result;
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        RollingLog.Log(ex.ToString());
                    }
                    // Make sure to delete the out-of-date file. 
                    try
                    {
                        File.Delete(hashFile);
                    }
                    catch(Exception ex)
                    {
                        RollingLog.Log("Failed to delete out-of-date hash info file '{0}'.  {1}", hashFile, ex.Message);
                    }
                }
                // Fresh entry with no hashes yet; GetHash fills them on demand.
                result = new DateAndHash() { LastChanged = fileWriteTime };
                m_FileHashCache[strUNCPath] = result;
            }
            return result;
        }
        /// <summary>
        /// Hashes files matching the wildcard's file part in its folder and every subfolder except
        /// cab, backups and LDHashDir, naming them relative to the top folder. A rejected path, or
        /// any folder for which GetHashForWildcard returns null, makes the whole result null.
        /// </summary>
        public static List<NameAndHash> GetHashForWildcardRecursive(string wildcard)
        {
            string wildcardBase = Path.GetDirectoryName(wildcard);
            string wildcardFile = Path.GetFileName(wildcard);
            string strFullPath;
            try
            {
                // Check for invalid characters or path traversal sequences
                if (string.IsNullOrWhiteSpace(wildcard) || wildcard.Contains(@".."))
                {
                    throw new UnauthorizedAccessException("Invalid wildcard path.");
                }

                // Construct the full path and validate it
                strFullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(GlobalBiz.LDLogon, wildcardBase));
                if (System.IO.Path.GetPathRoot(strFullPath).StartsWith("\\") && !IsValidLDLogonPath(strFullPath))
                {
                    throw new UnauthorizedAccessException("GetHashForWildcardRecursive: Access outside the root directory is not allowed. Path: " + strFullPath);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Invalid path: " + ex.Message);
                return null;
            }


            List<string> directories = GetDirectories(strFullPath);
            // The top folder is scanned first, then the subfolders in the depth-first order
            // GetDirectories produces.
            directories.Insert(0, strFullPath);
            List<NameAndHash> result = new List<NameAndHash>();

            foreach (var directory in directories)
            {
                string partialDir = "";
                if (directory.Length > strFullPath.Length)
                {
                    // Example: top C:\p and folder C:\p\sub\deep give partialDir sub\deep, so
                    // a.dll is reported as sub\deep\a.dll; the top folder keeps an empty prefix.
                    partialDir = directory.Substring(strFullPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }

                var foundFiles = GetHashForWildcard(Path.Combine(directory, wildcardFile));
                if (foundFiles != null)
                {
                    for (int i = 0; i < foundFiles.Count; ++i)
                    {
                        NameAndHash item = foundFiles[i];
                        item.filename = Path.Combine(partialDir, item.filename);
                        result.Add(item);
                    }
                }
                else
                {
                    return null;
                }
            }
            return result;
        }

        /// <summary>
        /// Depth-first list in which each subfolder is followed by its own descendants. Folders
        /// named cab, backups or ldhashdir, in any case, are skipped with their contents. A folder
        /// that cannot be read is logged and contributes nothing, while results gathered by its
        /// callers are kept.
        /// </summary>
        private static List<string> GetDirectories(string rootPath)
        {
            List<string> results = new List<string>();
            try
            {
                string[] dirs = Directory.GetDirectories(rootPath);

                foreach (string dirName in dirs)
                {
                    string dir = Path.GetFileName(dirName).ToLower();
                    if (dir != "cab" && dir != "backups" && dir != "ldhashdir")//we skip the cab folder as there isn't anything in there that needs to be made into a cab
                    {
                        results.Add(dirName);
                        results.AddRange(GetDirectories(dirName));
                    }
                }
            }
            catch
            {
                RollingLog.Log("Folder '{0}' is missing or not accessible when trying to get its subdirectories", rootPath);
            }
            return results;
        }

        /// <summary>
        /// Deletes each *.hash.xml in fullpath\LDHashDir whose name is not a listed file's name
        /// plus .hash.xml. Example: files a.exe and c.exe with sidecars a.exe.hash.xml and
        /// b.exe.hash.xml remove only b.exe.hash.xml. Matching is case-sensitive, and a failed
        /// delete is logged and skipped.
        /// </summary>
        public static void RemoveOldHashfiles(string[] files, string fullpath)
        {
            string hashDir = fullpath + @"\LDHashDir";
            if (!Directory.Exists(hashDir))
            {
                return;
            }

            string[] cachedHashFiles = Directory.GetFiles(hashDir, "*.hash.xml");
            Dictionary<string, int> allCachedFilenames = new Dictionary<string, int>();
            foreach (var cachedFile in cachedHashFiles)
            {
                allCachedFilenames[Path.GetFileName(cachedFile)] = 0;
            }

            foreach (var newFile in files)
            {
                string filename = Path.GetFileName(newFile) + ".hash.xml";
                int value;
                if (allCachedFilenames.TryGetValue(filename, out value))
                {
                    allCachedFilenames.Remove(filename);
                }
            }

            foreach (var kvp in allCachedFilenames)
            {
                string filePath = fullpath + @"\LDHashDir\" + kvp.Key;
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    RollingLog.Log("RemoveOldHashfiles Error: Failed to delete file {0}: {1}", filePath, ex.Message);
                }
            }

            return;
        }

        /// <summary>
        /// Drops only the wildcard results; per-file hash entries stay until ClearInMemoryCache.
        /// </summary>
        public static void Clear()
        {
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();
            lock (_results)						//-- fix locking
            {
                timeLogger.LogIt("lock _results", 2);
                _results.Clear();				// clear cached results
            }
        }

        /// <summary>
        /// Returns the stored list while it is younger than 120 seconds, otherwise null; the list
        /// handed out is the cached instance itself.
        /// </summary>
        public static List<NameAndHash> GetCachedHashForWildcard(string wildcard)
        {
            HashCalculator result;
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();
            lock (_results)					//-- fix locking
            {
                timeLogger.LogIt("lock _results", 2);
                if (_results.TryGetValue(wildcard, out result))
                {
                    TimeSpan diff = DateTime.Now - result.lastUpdated;
                    if (diff < new TimeSpan(0, 0, 120))
                    {
                        return result.nameAndHashArray;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the wildcard's files with hashes, or null for a rejected path, a missing folder,
        /// a listing failure or timber hashes that do not correspond. Null results are not cached,
        /// so the next call tries again.
        /// </summary>
        public static List<NameAndHash> GetHashForWildcard(string wildcard)
        {
            //-- 9.5.[2b] cache locking & unlocking fix
            var foundCachedResult = GetCachedHashForWildcard(wildcard);
            if (foundCachedResult != null)
            {
                return foundCachedResult;
            }

            List<NameAndHash> localResults = new List<NameAndHash>();
            string file = Path.GetFileName(wildcard);
            string dir = Path.GetDirectoryName(wildcard);
            string strFullFolderPath;
            try
            {
                // Check for invalid characters or path traversal sequences
                if (string.IsNullOrWhiteSpace(wildcard) || wildcard.Contains(@".."))
                {
                    throw new UnauthorizedAccessException("Invalid wildcard path.");
                }

                // Rooted folders are used as given; relative ones resolve under LDLogon.
                dir = dir.Replace('/', '\\');
                //-- 9.5.[1] Fix for bug29985 & 29534
                strFullFolderPath = Path.IsPathRooted(dir) ? Path.GetFullPath(dir) : Path.GetFullPath(Path.Combine(GlobalBiz.LDLogon, dir));

                // Check if the path is within a valid root directory
                if (System.IO.Path.GetPathRoot(strFullFolderPath).StartsWith("\\") && !IsValidLDLogonPath(strFullFolderPath))
                {
                    throw new UnauthorizedAccessException("GetHashForWildcard: Access outside the root directory is not allowed. Path: " + strFullFolderPath);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Invalid path: " + ex.Message);
                return null;
            }

            if (!Directory.Exists(strFullFolderPath))
            {
                return null;
            }

            string cabFile = CAB.CabifyFolderContents.GetCabFileName(strFullFolderPath);

            // Asking for the name GetCabFileName gives for this folder, compared ignoring case,
            // first runs CabifyFolderContents.Go on the folder's parent directory.
            if (string.Compare(file, cabFile, true) == 0)
            {
                TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();
                lock (makeAllCabLock)
                {
                    timeLogger.LogIt("lock makeAllCabLock", 2);
                    // this is a bit lame, but I wanna make sure that things are all cool
                    foundCachedResult = GetCachedHashForWildcard(wildcard);
                    if (foundCachedResult != null)
                    {
                        return foundCachedResult;
                    }

                    RollingLog.Log("Making all.cab for {0}", strFullFolderPath);
                    CAB.CabifyFolderContents cabBuilder = new CAB.CabifyFolderContents();
                    cabBuilder.Go(Path.GetDirectoryName(strFullFolderPath));
                }
            }
            string[] files;

            TimeLogger timeLogger1 = new CyviVia.ManagementSuite.Data.TimeLogger();
            lock (calcHashLock)
            {
                timeLogger1.LogIt("lock calcHashLock", 2);
                // check to see if this is in the cache
                foundCachedResult = GetCachedHashForWildcard(wildcard);
                if (foundCachedResult != null)
                {
                    return foundCachedResult;
                }

                try
                {
                    // A wildcard containing timber\*.* takes its names from TimberFilesList under
                    // LDLogon\Timber when that list is non-empty. It returns null uncached when
                    // AllHashesCorrespond rejects the list; a null or empty list falls back to a
                    // directory listing.
                    if (wildcard.Contains(@"timber\*.*"))
                    {
                        //(9.7):[2] CHECK TO SEE IF WE HAVE SOMEHTING IN THE TIMBER.DAT FILE, ELSE GET THE FILES IN EACH DIR
                        string strFile = Path.Combine(GlobalBiz.LDLogon, @"Timber\");
                        List<FileUpdate> fileList = TimberFilesList.GetTimberFilesList(strFile);
                        if (fileList != null && fileList.Count > 0)
                        {
                            files = fileList.Select((e) => e.Name).ToArray();
                            if (!TimberFilesList.AllHashesCorrespond(fileList))
                            {
                                return null;
                            }
                        }
                        else
                        {
                            files = Directory.GetFiles(strFullFolderPath, file);
                        }
                    }
                    else
                    {
                        files = Directory.GetFiles(strFullFolderPath, file);
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log("Error accessing files: " + ex.Message);
                    return null;
                }
                // this is slower than I'd like, now do the ones that aren't in the cache
                if (files == null)
                {
                    return null;
                }
                //let us delink all old files, their hashes are no longer valid
                if (file.CompareTo("*.*") == 0)
                    RemoveOldHashfiles(files, strFullFolderPath);

                // ok now populate the results
                foreach (var filePath in files)
                {
                    string ext = Path.GetExtension(filePath).ToLower();
                    bool skipFile = false;
                    // The lowercased extension, dot included as Path.GetExtension returns it, must
                    // equal an entry exactly to be skipped.
                    foreach (var extension in ZipBuilder.extensionsToSkip)
                    {
                        if (ext == extension)
                        {
                            skipFile = true;
                            break;
                        }
                    }
                    if (skipFile)
                    {
                        continue;
                    }
                    ext = Path.GetFileName(filePath).ToLower();
                    if (ext == "sfdb.dat" || ext.EndsWith("percentcomplete.txt"))
                    {
                        continue;
                    }

                    NameAndHash nah = new NameAndHash();
                    nah.filename = Path.GetFileName(filePath);
                    // The file is hashed through dir as written in the wildcard, so
                    // GetHashForSingleFile repeats its own resolution and path check; an empty
                    // hash means the file vanished or was rejected, and it is left out.
                    nah.hash = GetHashForSingleFile(Path.Combine(dir, Path.GetFileName(filePath)));
                    if (string.IsNullOrEmpty(nah.hash))
                    {
                        RollingLog.Log("File <{0}> is no longer present when calculating hashes.  Skipping", nah.filename);
                        continue;
                    }

                    localResults.Add(nah);
                }
            }

            // cache results
            new HashCalculator(wildcard, localResults);

            return localResults;
        }

        /// <summary>
        /// Replaces any existing destination file, moves the file, then moves its sidecar to the
        /// destination's LDHashDir after deleting any sidecar already there. The destination gets
        /// no in-memory entry, so its next lookup reads the moved sidecar and keeps it only if the
        /// time matches.
        /// </summary>
        internal static void MoveFileAndHashInfo(string fullPath, string dest)
        {
            if (File.Exists(dest))
            {
                File.Delete(dest);
            }
            File.Move(fullPath, dest);

            string oldHashFile = DateAndHash.GetHashFilePath(fullPath);
            string newHashFile = DateAndHash.GetHashFilePath(dest);
            if (File.Exists(newHashFile))
            {
                File.Delete(newHashFile);
            }

            if (File.Exists(oldHashFile))
            {
                File.Move(oldHashFile, newHashFile);
            }
            // The old sidecar has already been moved, so this call only drops the source path from
            // m_FileHashCache.
            DeleteHashInfoForFile(fullPath);
        }

        /// <summary>
        /// Empties the per-file entries; later lookups fall back to sidecar files, and wildcard
        /// results in _results are untouched.
        /// </summary>
        internal static void ClearInMemoryCache()
        {
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();
            lock (m_FileHashCache)
            {
                timeLogger.LogIt("lock m_FileHashCache to clear in memory cache", 2);
                m_FileHashCache.Clear();
            }
        }
    }
}

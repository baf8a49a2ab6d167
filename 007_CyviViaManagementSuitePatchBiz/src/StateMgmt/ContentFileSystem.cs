/*
 * Maps state-management content to files in a StateMgmt folder under DB.LDLogonPath, and writes
 * and dates that content. Global content goes to Global\<name>.xml. Per-device content goes to
 * Machines\<SHA-256 hex of the device id>.xml. Each writer creates the folder, writes the text,
 * and then sets the file's last-write time to the UTC time the caller passes in, so the file's
 * modification time records the content's date. The age checks and the mod-time getters read that
 * time back and treat a missing file as DateTime.MinValue.
 */
using System;
using CyviVia.ManagementSuite.Data;
using System.IO;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using System.ServiceModel;
using CyviVia.ManagementSuite.Data.StateDefinition;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class ContentFileSystem : IContentFileSystem
    {
        /// <summary>
        /// Recomputed on every read from DB.LDLogonPath, and every other folder property builds on
        /// it.
        /// </summary>
        public static String ContentDir
        {
            get 
            {
                return Path.Combine(DB.LDLogonPath, "StateMgmt");
            }
        }
        public static String StateDefsDir
        {
            get
            {
                return Path.Combine(ContentDir, "Detect");
            }
        }
        public static String QueriesDir
        {
            get
            {
                return Path.Combine(ContentDir, "Queries");
            }
        }
        public static String ProductsDir
        {
            get
            {
                return Path.Combine(ContentDir, "Products");
            }
        }
        public static String ListsDir
        {
            get
            {
                return Path.Combine(ContentDir, "Lists");
            }
        }
        public static String StateEnforceDir
        {
            get
            {
                return Path.Combine(ContentDir, "Enforce");
            }
        }
        public static String StateRevertDir
        {
            get
            {
                return Path.Combine(ContentDir, "Revert");
            }
        }

        /// <summary>
        /// The folder is created first because the writer does not create missing parents.
        /// </summary>
        public void SetGlobalContent(string name, string contents, DateTime dateTimeToSet)
        {
            string path = GetGlobalFilePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteFileContents(path, contents, dateTimeToSet);
        }

        public void SetPerMachineContent(string deviceId, string contents, DateTime dateTimeToSet)
        {
            string path = GetPerMachineManifestPath(deviceId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteFileContents(path, contents, dateTimeToSet);
        }

        /// <summary>
        /// A missing file reads as DateTime.MinValue, so it counts as older than any date after
        /// MinValue.
        /// </summary>
        public bool IsGlobalContentOlder(string name, DateTime utcDateOfNewerContent)
        {
            return IsOlder(GetGlobalFilePath(name), utcDateOfNewerContent);
        }

        public bool IsPerMachineContentOlder(string deviceId, DateTime utcDateOfNewerContent)
        {
            return IsOlder(GetPerMachineManifestPath(deviceId), utcDateOfNewerContent);
        }

        public DateTime GetGlobalContentModTimeUtc(string name)
        {
            return GetLastWriteTime(GetGlobalFilePath(name));
        }

        public DateTime GetPerMachineContentModTimeUtc(string deviceId)
        {
            string path = GetPerMachineManifestPath(deviceId);
            return GetLastWriteTime(path);
        }

        /// <summary>
        /// Compares times strictly, so a file stamped exactly at the given date is not older.
        /// </summary>
        private static bool IsOlder(string filePath, DateTime utcDateToCompareAgainst)
        {
            DateTime fileDate = GetLastWriteTime(filePath);
            return (fileDate < utcDateToCompareAgainst);
        }

        /// <summary>
        /// Returns DateTime.MinValue for a missing file rather than reading a time for a path that
        /// does not exist.
        /// </summary>
        private static DateTime GetLastWriteTime(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return DateTime.MinValue;
            }
            return File.GetLastWriteTimeUtc(filePath);
        }

        /// <summary>
        /// The ".xml" is appended after combining, so callers pass a bare name. For example, "Foo"
        /// becomes &lt;ContentDir&gt;\Global\Foo.xml.
        /// </summary>
        private string GetGlobalFilePath(string fileName)
        {
            string globalSubdir = Path.Combine(ContentDir, "Global");
            string fullPath = Path.Combine(globalSubdir, fileName);
            return fullPath + ".xml";
        }

        /// <summary>
        /// The time is set only after the writer is disposed. Disposing flushes the text and
        /// updates the write time, so setting it inside the using block would be overwritten.
        /// </summary>
        private void WriteFileContents(string path, string contents, DateTime modTimeForFileUtc)
        {
            using (StreamWriter f = File.CreateText(path))
            {
                f.Write(contents);
            }

            File.SetLastWriteTimeUtc(path, modTimeForFileUtc);
        }

        /// <summary>
        /// The device id is hashed into the file name, which gives a fixed-length hex name whatever
        /// characters the id holds.
        /// </summary>
        private string GetPerMachineManifestPath(string deviceId)
        {
            string subdir = GetDirectoryNameFromDeviceID(deviceId);
            string subdirParent = Path.Combine(ContentDir, subdir);
            string hashedFileName = Hash.HashDeviceId(deviceId);

            return Path.Combine(subdirParent, hashedFileName) + ".xml";
        }

        /// <summary>
        /// Ignores deviceId and returns "Machines" for every device.
        /// </summary>
        private string GetDirectoryNameFromDeviceID(string deviceId)
        {
            return "Machines";
        }

        /// <summary>
        /// Differs from IsOlder only when date is DateTime.MinValue. For a missing file IsOlder
        /// compares MinValue &lt; MinValue and gives false, but this method returns true.
        /// </summary>
        public static bool FileIsOlderOrMissing(string path, DateTime date)
        {
            if (!File.Exists(path))
            {
                return true;
            }
            return IsOlder(path, date);
        }
    }
}

/*
 * Caches up to three hash strings for one file together with the file's last write time, so a hash
 * is recomputed only after the file changes. GetHash clears every hash when the recorded time
 * differs from the file on disk. It then computes the requested kind on demand and writes the
 * whole object to a sidecar file under an LDHashDir folder beside the file, but only once the
 * write time holds steady across the calculation. GetHashFilePath builds that sidecar path and
 * creates its folder, and callers use it to find, move or delete the sidecar.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.CAB;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class DateAndHash
    {
        /// <summary>
        /// Filled by the MD5 case of GetHash; HasHash also falls back to this field for any hash
        /// type its switch does not list.
        /// </summary>
        public string Hash;
        public string Sha1;
        public string Sha256;
        /// <summary>
        /// Write time of the file when the hashes were computed; any mismatch with the file on disk
        /// means all three hashes are stale.
        /// </summary>
        public DateTime LastChanged;

        internal bool HasHash(HashType hashType)
        {
            switch(hashType)
            {
                case HashType.MD5:
                    return !string.IsNullOrEmpty(Hash);
                case HashType.SHA1:
                    return !String.IsNullOrEmpty(Sha1);
                case HashType.SHA256:
                    return !string.IsNullOrEmpty(Sha256);
            }

            return !string.IsNullOrEmpty(Hash);
        }

        internal void ClearAllHashes()
        {
            this.Hash = null;
            this.Sha1 = null;
            this.Sha256 = null;
        }

        /// <summary>
        /// Returns the stored hash while the write time still matches, otherwise computes it; an
        /// unlisted hash type throws ApplicationException before any hashing.
        /// </summary>
        internal string GetHash(string strUNCPath, HashType hashType)
        {
            DateTime fileWriteTime = File.GetLastWriteTime(strUNCPath);
            string newResult = null;
            TimeLogger timeLogger = new CyviVia.ManagementSuite.Data.TimeLogger();

            // At most two passes: if the write time moves while hashing, the first hash is not
            // saved and the hash is computed again; if it moves during the second pass too, that
            // hash is returned but never written to the sidecar.
            for (int attempt = 0; attempt < 2; ++attempt)
            {

                if (fileWriteTime != this.LastChanged)
                {
                    ClearAllHashes();
                    this.LastChanged = fileWriteTime;
                }

                switch (hashType)
                {
                    case HashType.MD5:
                        if (!string.IsNullOrEmpty(this.Hash))
                        {
                            return this.Hash;
                        }

                        newResult = this.Hash = CyviVia.ManagementSuite.PatchBiz.XML.StreamHelper.CalculateHash(strUNCPath);
                        break;
                    case HashType.SHA1:
                        if (!String.IsNullOrEmpty(this.Sha1))
                        {
                            return this.Sha1;
                        }

                        newResult = this.Sha1 = CyviVia.ManagementSuite.PatchBiz.XML.StreamHelper.CalculateSHA1Hash(strUNCPath);
                        break;
                    case HashType.SHA256:
                        if (!string.IsNullOrEmpty(this.Sha256))
                        {
                            return this.Sha256;
                        }

                        newResult = this.Sha256 = CyviVia.ManagementSuite.PatchBiz.XML.StreamHelper.CalculateSHA256Hash(strUNCPath);
                        break;

                    default:
                        throw new ApplicationException(string.Format("Unexpected hash type: {0}", hashType));
                }

                // Reading the write time again after hashing detects a file still being written;
                // only a matching time counts as a stable result worth saving.
                fileWriteTime = File.GetLastWriteTime(strUNCPath);
                if (fileWriteTime == this.LastChanged)
                {
                    // As long as the file changes (write time updates), do not save or return the calculated hash. 
                    // Only return and save when file's not changing.

                    string hashFilePath = GetHashFilePath(strUNCPath);
                    GlobalBiz.SerializeObjectToFile(this, hashFilePath);
                    break;
                }

                RollingLog.Log("File '{0}' changed {2} times after calculating updated hash ({1})", strUNCPath, hashType, attempt + 1);
            }

            timeLogger.LogIt(string.Format("Calculated {0} hash for '{1}'", hashType, strUNCPath), 2);

            return newResult;

        }

        /// <summary>
        /// Example: \\server\share\dir\a.exe yields \\server\share\dir\LDHashDir\a.exe.hash.xml.
        /// The path must contain a slash or backslash, since with none the second Substring
        /// receives -1 and throws.
        /// </summary>
        internal static string GetHashFilePath(string strUNCPath)
        {
            string strHashFile = "";
            //-- 9.5.[2] PATCHES: putting the cache of hashes in the LDHashDir directory
            int lastIndexOfFwdSlash = strUNCPath.LastIndexOfAny(new[] { '\\', '/' });
            strHashFile = strUNCPath.Substring(0, lastIndexOfFwdSlash + 1);
            strHashFile += "LDHashDir";
            // Starting the substring at the separator itself keeps it, so the file name follows
            // LDHashDir with the original separator.
            strHashFile += strUNCPath.Substring(lastIndexOfFwdSlash);
            strHashFile += ".hash.xml";
            //-- end 9.5.[2] PATCHES: putting the cache of hashes in the LDHashDir directory

            //-- 9.5.[2b] fix for bug 28057 - if this doesn't exist & we have a lot of files it's really going to slow the patch send/replicate down
            string dirHashFile = Path.GetDirectoryName(strHashFile);
            // Creating the folder here means every caller, including the destination lookup in
            // MoveFileAndHashInfo, gets a path whose directory exists.
            if (!Directory.Exists(dirHashFile))
            {
                Directory.CreateDirectory(dirHashFile);
            }

            return strHashFile;
        }
    }
}

/*
 * Carries the files that an exportable object references along with that object.
 * ExportableFileInfo.Get uses reflection to find the public instance fields and properties marked
 * with the ExportableFile attribute and caches the result per type. PackageFiles reads those
 * members, accepts a filename string or a list of them, and appends each existing file's name,
 * Base64 SHA-1 hash and bytes to the object's ReferencedFileBits. UnpackageFiles walks that list
 * on the receiving side and writes each file whose current hash differs. In both directions the
 * %corename% token in a stored name is expanded to the local DBCache.db.CoreName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// A reference to a file or files on disk.
    /// </summary>
    public class FileBits
    {
        /// <summary>
        /// Kept with the %corename% token unexpanded, so the path is expanded again on whichever
        /// side unpacks it.
        /// </summary>
        public string Filename;
        /// <summary>
        /// Base64 text of the SHA-1 digest, as produced by CalculateSHA1Hash.
        /// </summary>
        public string SHA1;
        public byte[] Bits;

        public FileBits()
        {
        }
    };

    
    /// <summary>
    /// Information about which fields and properties in a class
    /// are marked with attributes indicating they reference a file
    /// on disk.
    /// </summary>
    public class ExportableFileInfo
    {
        public List<string> fieldNames = new List<string>();
        public List<string> propertyNames = new List<string>();

        private static Dictionary<Type, ExportableFileInfo> ClassToExportableFileFields =
            new Dictionary<Type, ExportableFileInfo>();
        
        public static ExportableFileInfo Get(Type t)
        {
            // The lock covers both the lookup and the reflection, so the still-empty entry stored
            // at the start is never seen half-filled by another thread.
            lock (ClassToExportableFileFields)
            {
                if (ClassToExportableFileFields.ContainsKey(t))
                {
                    return ClassToExportableFileFields[t];
                }
                ExportableFileInfo efi = new ExportableFileInfo();
                ClassToExportableFileFields[t] = efi;

                // Only public instance fields and properties are examined.
                FieldInfo[] fields = t.GetFields(
                    BindingFlags.Instance | BindingFlags.Public);

                foreach (FieldInfo field in fields)
                {
                    if (field.GetCustomAttributes(typeof(ExportableFile), true).Length > 0)
                    {
                        efi.fieldNames.Add(field.Name);
                    }
                }

                PropertyInfo[] properties = t.GetProperties(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

                foreach (PropertyInfo prop in properties)
                {
                    if (prop.GetCustomAttributes(typeof(ExportableFile), true).Length > 0)
                    {
                        efi.propertyNames.Add(prop.Name);
                    }
                }
                return efi;
            }
        }

        internal static void PackageFiles(Exportable exportable)
        {
            Type t = exportable.GetType();
            ExportableFileInfo efi = Get(t);
            // Members are fetched again by name from the cached lists; each value may be null, a
            // string or a list, and is handed to PackageReferencedFile.
            foreach (string name in efi.fieldNames)
            {
                FieldInfo fi = t.GetField(name);
                object val = fi.GetValue(exportable);

                PackageReferencedFile(exportable, val);
            }
            foreach (string name in efi.propertyNames)
            {
                PropertyInfo pi = t.GetProperty(name);
                object val = pi.GetValue(exportable, null);

                PackageReferencedFile(exportable, val);
            }
        }

        private static void PackageReferencedFile(Exportable exportable, object filenameOrList)
        {
            if (filenameOrList == null)
            {
                return;
            }

            // A string is not an IList, so at most one branch runs; list elements are handled
            // recursively, which also covers lists of lists, and values of other types are
            // ignored.
            if (filenameOrList is string)
            {
                PackageFileByName(exportable, filenameOrList as string);
            }
            if (filenameOrList is IList)
            {
                foreach (object o in (IList)filenameOrList)
                {
                    PackageReferencedFile(exportable, o);
                }
            }
        }

        private static void PackageFileByName(Exportable exportable, string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                return;
            }
            FileBits fb = new FileBits();
            fb.Filename = filename;
            
            // Normalizes the token's two spellings before expanding: "%corename%\x.txt" and
            // "%CORENAME%\x.txt" both expand, while mixed case such as "%CoreName%" is left as it
            // is.
            string packageFilename = filename.Replace("%corename%", "%CORENAME%");
            packageFilename = packageFilename.Replace("%CORENAME%", DBCache.db.CoreName);
            if (!File.Exists(packageFilename))
            {
                Diagnostics.RollingLog.Log("Did not find referenced file: '{0}'", packageFilename);
                return;
            }
            using (FileStream fileStream = File.OpenRead(packageFilename))
            {
                using (BinaryReader br = new BinaryReader(fileStream))
                {
                    if (br == null)
                    {
                        Diagnostics.RollingLog.Log("Did not find referenced file: '{0}'", packageFilename);
                        // Should we show an error?
                        return;
                    }

                    // The hash is taken first; CalculateSHA1Hash rewinds the stream afterwards, so
                    // ReadBytes still starts at offset zero and reads the whole file.
                    fb.SHA1 = CalculateSHA1Hash(fileStream);
                    fb.Bits = br.ReadBytes((int)fileStream.Length);

                    // The list is created on first use and each call appends to it, so packaging
                    // the same object twice adds its files twice.
                    if (exportable.ReferencedFileBits == null)
                    {
                        exportable.ReferencedFileBits = new List<FileBits>();
                    }
                    exportable.ReferencedFileBits.Add(fb);
                }
            }
        }

        internal static void UnpackageFiles(Exportable exportable)
        {
            if (exportable == null)
            {
                return;
            }

            if (exportable.ReferencedFileBits == null)
            {
                return;
            }

            foreach (FileBits fb in exportable.ReferencedFileBits)
            {
                // A missing target hashes to null, which does not equal a stored hash, so missing
                // files are written; an existing file with the same hash is left untouched.
                string unpackFilename = fb.Filename.Replace("%corename%", "%CORENAME%");
                unpackFilename = unpackFilename.Replace("%CORENAME%", DBCache.db.CoreName);
                // See if the file hash is the same before unpackaging the files.
                if (CalculateSHA1Hash(unpackFilename) == fb.SHA1)
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.NormalMessage,
                        string.Format("@@Not unpacking file: '{0}'.  It is already up-to-date", fb.Filename));
                    continue;
                }
                ProgressEvent.TriggerEvent(ProgressEventTypes.NormalMessage,
                    string.Format("@@Unpacking file: '{0}'", fb.Filename));
                try
                {
                    // File.Create truncates any existing file; a write failure is reported as an
                    // error message and the loop moves on to the next file.
                    using (FileStream stream = File.Create(unpackFilename))
                    {
                        stream.Write(fb.Bits, 0, fb.Bits.Length);
                    }
                }
                catch (Exception ex)
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage,
                        string.Format("@@Failed to unpack file.  Error: {0}", ex.Message));
                }
            }
        }

        public static string CalculateSHA1Hash(Stream stream)
        {
            System.Security.Cryptography.SHA1 SHA1Hasher = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            // Rewinds before and after hashing, so the stream must be seekable and is left at its
            // start for the caller; the 20-byte digest becomes a 28-character Base64 string.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] hashAsBytes = SHA1Hasher.ComputeHash(stream);
            stream.Seek(0, SeekOrigin.Begin);
            string hashResult = Convert.ToBase64String(hashAsBytes);
            return hashResult;
        }

        public static string CalculateSHA1Hash(string filename)
        {
            // Returns null rather than throwing when the file does not exist.
            if (!File.Exists(filename))
            {
                return null;
            }

            using (Stream stream = File.OpenRead(filename))
            {
                return CalculateSHA1Hash(stream);
            }
        }
    }
}

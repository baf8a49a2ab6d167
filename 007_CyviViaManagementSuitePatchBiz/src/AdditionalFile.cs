/*
 * Holds a file name with an optional hash and hash type, can copy itself field by field, and sorts
 * by name and then by hash.
 */
using System;


namespace CyviVia.ManagementSuite.PatchBiz
{
    public class AdditionalFile : IComparable
    {
        public string Filename;	// filename of the file

        //Support for JIT Hash for Additional Files
        public string Hash;
        public HashType hashType;

        public AdditionalFile()
        {
        }

        public AdditionalFile(string filename, string hash)
        {
            this.Filename = filename;
            this.Hash = hash;
        }

        public AdditionalFile Clone()
        {
            AdditionalFile file = new AdditionalFile();
            file.Filename = this.Filename;
            file.Hash = this.Hash;
            file.hashType = this.hashType;

            return file;
        }

        /// <summary>
        /// Orders by Filename first; only equal names fall through to Hash, where string.Compare
        /// puts a null hash before any non-null one.
        /// </summary>
        public int CompareTo(object obj)
        {
            AdditionalFile otherFile = obj as AdditionalFile;
            int ret = Filename.CompareTo(otherFile.Filename);
            if (ret != 0) return ret;

            return string.Compare(Hash, otherFile.Hash);
        }
    }
}

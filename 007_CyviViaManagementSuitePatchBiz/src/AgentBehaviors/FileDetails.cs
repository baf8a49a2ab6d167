/*
 * Describes one file by name, size, version metadata and three hashes. The MD5 hash is kept as
 * bytes and exposed as hex through MD5Hash, while the SHA hashes are kept as lowercased strings.
 * The validity checks read these hash values, and the type tests read the file name's extension.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class FileDetails
    {
        public string Name = "";
        public long Size;
        public string Version = "";
        public string CompanyName = "";
        public string ProductName = "";
        public byte[] MD5Array;
        private string _sha1Hash;
        private string _sha256Hash;

        [XmlIgnore]
        public string MD5Hash
        {
            get { return SecurityConfiguration.BinToHex(this.MD5Array); }
            set { this.MD5Array = SecurityConfiguration.HexToBin(value); }
        }
        public string SHA1Hash
        {
            get { return this._sha1Hash; }
            // Lowercasing on set keeps stored hashes in one case, so later string comparisons do
            // not depend on the input's case. A null value stays null.
            set { this._sha1Hash = value?.ToLower(); }
        }
        public string SHA256Hash
        {
            get { return this._sha256Hash; }
            set { this._sha256Hash = value?.ToLower(); }
        }

        public bool HasValidMD5Hash
        {
            get { return DBFileInfo.IsValidMD5Hash(this.MD5Hash); }
        }
        public bool HasValidSHA1Hash
        {
            get { return DBFileInfo.IsValidSHA1Hash(this.SHA1Hash); }
        }
        public bool HasValidSHA256Hash
        {
            get { return DBFileInfo.IsValidSHA256Hash(this.SHA256Hash); }
        }

        /// <summary>
        /// Lowercasing the extension makes the test case-insensitive: "SETUP.EXE" yields ".EXE",
        /// which becomes ".exe" and matches.
        /// </summary>
        public bool IsEXE()
        {
            return Path.GetExtension(this.Name).ToLower() == ".exe";
        }
        public bool IsDLL()
        {
            return Path.GetExtension(this.Name).ToLower() == ".dll";
        }
        public bool IsMSI()
        {
            return Path.GetExtension(this.Name).ToLower() == ".msi";
        }
    }
}

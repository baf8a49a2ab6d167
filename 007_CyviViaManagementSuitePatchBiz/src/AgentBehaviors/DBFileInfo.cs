using System.Collections.Generic;
using System.Text.RegularExpressions;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    /// <summary>
    /// A row of FileInfo: one known file (name, size, version, hashes) with its trust values and
    /// how many computers and trusted-file lists hold it.
    /// </summary>
    public class DBFileInfo : DBSaveable
    {
        [EColumn] public string FileName;
        [EColumn] public long FileSize;
        [EColumn] public string Title;
        [EColumn] public string Vendor;
        [EColumn] public string Version;
        [EColumn] public string MD5Hash;
        [EColumn] public string SHA1Hash;
        [EColumn("SHA256Hash")] public string ShA256Hash;
        [EColumn] public int? CyviViaTrustValue;
        [EColumn] public int? OverrideTrustValue;
        [EColumn] public int? Reputation;
        [EColumn(true)] public int NumComputers;
        [EColumn(true)] public int NumTrustLists;

        public int ID { get; set; } = -1;
        public string TableName { get { return "FileInfo"; } }
        public string IDColumnName { get { return "FileInfo_Idn"; } }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        public bool HasValidMD5Hash { get { return IsValidMD5Hash(MD5Hash); } }
        public bool HasValidSHA1Hash { get { return IsValidSHA1Hash(SHA1Hash); } }
        public bool HasValidSHA256Hash { get { return IsValidSHA256Hash(ShA256Hash); } }

        /// <summary>32 hex digits, not all zero.</summary>
        public static bool IsValidMD5Hash(string hash) { return IsHexHash(hash, 32); }
        /// <summary>40 hex digits, not all zero.</summary>
        public static bool IsValidSHA1Hash(string hash) { return IsHexHash(hash, 40); }
        /// <summary>64 hex digits, not all zero.</summary>
        public static bool IsValidSHA256Hash(string hash) { return IsHexHash(hash, 64); }

        static bool IsHexHash(string hash, int length)
        {
            return hash != null && hash.Length == length && Regex.IsMatch(hash, "^[0-9a-fA-F]+$") && hash.Trim('0').Length > 0;
        }

        /// <summary>
        /// The files that match the filter (a condition on FileInfo's columns, its ? bound to the
        /// parameters), with how many computers and trusted-file lists hold each.
        /// </summary>
        public static List<DBFileInfo> LoadWithFilter(string filter, params object[] parameters)
        {
            string sql = "SELECT FileInfo.*, "
                + "(SELECT count(*) FROM FileInfoInstance fii WHERE fii.FileInfo_Idn = FileInfo.FileInfo_Idn) as NumComputers, "
                + "(SELECT count(*) FROM TrustedFileInfo tfi WHERE tfi.FileInfo_Idn = FileInfo.FileInfo_Idn) as NumTrustLists "
                + "FROM FileInfo WHERE " + filter;
            return DB.Load<DBFileInfo>(sql, DBLoadSaveLevel.All, parameters);
        }
    }
}

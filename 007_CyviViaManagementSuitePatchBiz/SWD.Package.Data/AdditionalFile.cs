using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.SWD.Package.Data
{
    /// <summary>
    /// A file a package carries besides its primary file (PackageAdditionalFile, its path and hash
    /// in PACKAGE_FILES_HASH). Flags 1 marks a prerequisite the package runs with CommandLine.
    /// </summary>
    public class AdditionalFile
    {
        public string FullPath;
        public string Hash;
        public int Flags;
        public string CommandLine;
    }

    /// <summary>A package's additional files, in the order they were added.</summary>
    public class AdditionalFileCollection
    {
        public List<AdditionalFile> PackageFiles = new List<AdditionalFile>();

        public AdditionalFileCollection()
        {
        }

        public AdditionalFileCollection(int packageIdn)
        {
            DataTable dt = DBCache.db.ExecuteDataTableP("SELECT h.FULL_PATH, h.HASH, a.Flags, a.CommandLine FROM PackageAdditionalFile a, PACKAGE_FILES_HASH h " +
                "WHERE a.Package_Files_Hash_Idn = h.PACKAGE_FILES_HASH_IDN AND a.Package_Idn = ? ORDER BY a.PackageAdditionalFile_Idn", packageIdn);
            foreach (DataRow row in dt.Rows)
            {
                RowHelper rh = new RowHelper(row);
                PackageFiles.Add(new AdditionalFile { FullPath = rh.GetString("FULL_PATH"), Hash = rh.GetString("HASH"), Flags = rh.GetInt("Flags", 0), CommandLine = rh.GetString("CommandLine") });
            }
        }
    }
}

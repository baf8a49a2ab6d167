using System;
using System.IO;
using System.Linq;

namespace CyviVia.ManagementSuite.PatchBiz.CAB
{
    /// <summary>
    /// Packs the files of content folders into one cabinet per folder, for agents to fetch in one
    /// download: the folder's cab is named after the folder and kept in it.
    /// </summary>
    public class CabifyFolderContents
    {
        static readonly string[] foldersWithoutCab = { "cab", "backups", "ldhashdir" };

        /// <summary>The name of a folder's cab file: the folder's name with ".cab".</summary>
        public static string GetCabFileName(string folder)
        {
            return Path.GetFileName(folder.TrimEnd('\\', '/')) + ".cab";
        }

        /// <summary>
        /// Makes the cab of each folder under the given one (not of the cab, backup and hash
        /// folders), from the files in it other than cabs; true when every cab was made.
        /// </summary>
        public bool Go(string parentFolder)
        {
            if (!Directory.Exists(parentFolder))
                return false;
            bool ok = true;
            foreach (string folder in Directory.GetDirectories(parentFolder))
            {
                if (foldersWithoutCab.Contains(Path.GetFileName(folder).ToLowerInvariant()))
                    continue;
                string[] files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".cab", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (files.Length == 0)
                    continue;
                string cab = Path.Combine(folder, GetCabFileName(folder));
                // 004's cab maker (it keeps a cab that is up to date and logs a failure).
                if (!new CyviVia.ManagementSuite.Data.CAB.CabifyFolderContents().CreateCAB(cab, files, Path.ChangeExtension(cab, ".log")))
                    ok = false;
            }
            return ok;
        }
    }
}

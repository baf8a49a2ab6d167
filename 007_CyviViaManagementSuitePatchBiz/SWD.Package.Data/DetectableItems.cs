using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.SWD.Package.Data
{
    /// <summary>
    /// What tells that a package is installed (PackageDetectableItem): each item a file (FilePath,
    /// MinVersion, SizeInBytes, Checksum, MinDate in ticks, Flags) or a registry value (RegPath,
    /// RegValueName, RegData).
    /// </summary>
    public class DetectableItems
    {
        static readonly string[] Columns = { "FILEPATH", "MINVERSION", "SIZEINBYTES", "CHECKSUM", "MINDATE", "FLAGS", "REGPATH", "REGVALUENAME", "REGDATA" };
        readonly List<Hashtable> _items = new List<Hashtable>();

        public DetectableItems(int packageIdn)
        {
            DataTable dt = DBCache.db.ExecuteDataTableP("SELECT " + string.Join(", ", Columns) + " FROM PackageDetectableItem WHERE Package_Idn = ? ORDER BY PackageDetectableItem_Idn", packageIdn);
            foreach (DataRow row in dt.Rows)
            {
                Hashtable item = new Hashtable();
                foreach (string column in Columns)
                    if (row[column] != DBNull.Value)
                        item[column] = row[column];
                _items.Add(item);
            }
        }

        /// <summary>One table per item: its set values by name.</summary>
        public Hashtable[] GetHashTables()
        {
            return _items.ToArray();
        }
    }
}

/*
 * Keeps one database row of not-scanned counts per computer and vulnerability type, split into
 * severity slots, plus a dictionary that gathers those rows for a single computer. The dictionary
 * loads existing rows on first access, deletes duplicate rows of the same type, and creates
 * missing ones in memory. Callers increment counts by type and severity through it. Its Save
 * stamps every row with the dictionary's creation time and writes each one. A row's own Save also
 * removes surplus rows for the same computer and type before writing.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    public class ComputerNotScannedCounts : DBSaveable
    {
        private int _id;

        #region IDBSaveable Members

        public int ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        [EColumn]
        public int Computer_Idn;
        [EColumn]
        public DateTime LogDate;
        [EColumn]
        public VulnerabilityType Type;

        /// <summary>
        /// Backing store for the severity columns, kept out of XML. Indices 0 to 6 map to the
        /// NotScannedCount0 to NotScannedCount6 properties below. A severity outside 0 to 8 passed
        /// to IncrementNotScannedCount throws IndexOutOfRangeException.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int[] NotScannedCount = new int[9];

        [EColumn]
        public int NotScannedCount0
        {
            get { return NotScannedCount[0]; }
            set { NotScannedCount[0] = value; }
        }

        [EColumn]
        public int NotScannedCount1
        {
            get { return NotScannedCount[1]; }
            set { NotScannedCount[1] = value; }
        }

        [EColumn]
        public int NotScannedCount2
        {
            get { return NotScannedCount[2]; }
            set { NotScannedCount[2] = value; }
        }

        [EColumn]
        public int NotScannedCount3
        {
            get { return NotScannedCount[3]; }
            set { NotScannedCount[3] = value; }
        }

        [EColumn]
        public int NotScannedCount4
        {
            get { return NotScannedCount[4]; }
            set { NotScannedCount[4] = value; }
        }

        [EColumn]
        public int NotScannedCount5
        {
            get { return NotScannedCount[5]; }
            set { NotScannedCount[5] = value; }
        }

        [EColumn]
        public int NotScannedCount6
        {
            get { return NotScannedCount[6]; }
            set { NotScannedCount[6] = value; }
        }

        public string TableName
        {
            get
            {
                return "ComputerNotScannedCounts";
            }
        }

        public string IDColumnName
        {
            get { return "ComputerNotScannedCounts_Idn"; }
        }

        #endregion

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        public void Delete()
        {
            if (ID <= 0)
                return;

            DB.Delete(this);
        }

        /// <summary>
        /// Returns -1 without writing when Computer_Idn is not positive. For a new row, it first
        /// looks up rows with the same computer and type. Only when more than one is found does it
        /// delete all but the first and take the first's ID, so the save becomes an update.
        /// Example: rows 5, 7 and 9 exist, so 7 and 9 are deleted and this row saves as ID 5.
        /// </summary>
        public int Save()
        {
            if (Computer_Idn <= 0)
                return -1;

            if (ID <= 0)
            {
                List<ComputerNotScannedCounts> dbcNotScannedCounts = DB.Load<ComputerNotScannedCounts>("Select * from ComputerNotScannedCounts where Computer_Idn = ? and Type = ?", DBLoadSaveLevel.Everything, Computer_Idn, (int)Type);
                if (dbcNotScannedCounts.Count > 1)
                {
                    for (int i = 1; i < dbcNotScannedCounts.Count; i++)
                        dbcNotScannedCounts[i].Delete();
                    ID = dbcNotScannedCounts[0].ID;
                }
            }

            return DB.Save(this);
        }
    }

    public class ComputerNotScannedCountsDict : Dictionary<VulnerabilityType, ComputerNotScannedCounts>
    {
        /// <summary>
        /// Captured once when the dictionary is built, so every row written by Save carries the
        /// same timestamp.
        /// </summary>
        private DateTime logDate = DateTime.Now;
        int _computerIdn = -1;

        public ComputerNotScannedCountsDict(int computerIdn)
        {
            _computerIdn = computerIdn;

            // Creates an entry for each enum value from Vulnerability up to integer value 8. The
            // first Get call here also runs the database load.
            for (var i = VulnerabilityType.Vulnerability; (int)i < 9; ++i)
            {
                Get(i);
            }
        }

        public VulnerabilityType GetKey(VulnerabilityType vulType)
        {
            return vulType;
        }

        /// <summary>
        /// Rows are handled in the order returned. A later row whose Type is already in the
        /// dictionary is deleted from the database, leaving one row per type.
        /// </summary>
        void LoadFromDB()
        {
            List<ComputerNotScannedCounts> dbcNotScannedCounts = DB.Load<ComputerNotScannedCounts>("Select * from ComputerNotScannedCounts where Computer_Idn = ?", DBLoadSaveLevel.Everything, _computerIdn);
            foreach (ComputerNotScannedCounts cpl in dbcNotScannedCounts)
            {
                if (this.ContainsKey(cpl.Type))
                    cpl.Delete();
                else
                    this[cpl.Type] = cpl;
            }
        }

        public ComputerNotScannedCounts Get(VulnerabilityType type)
        {
            // An empty dictionary triggers the load. If the database returns no rows, the same
            // call still adds an entry below, so the load does not repeat on later calls.
            if (this.Values.Count == 0)
            {
                LoadFromDB();
            }

            ComputerNotScannedCounts notScannedCounts;
            if (!this.TryGetValue(type, out notScannedCounts))
            {
                notScannedCounts = new ComputerNotScannedCounts();
                notScannedCounts.Type = type;
                notScannedCounts.Computer_Idn = _computerIdn;
                this[type] = notScannedCounts;
            }
            return notScannedCounts;
        }

        public int IncrementNotScannedCount(VulnerabilityType vulType, int severity)
        {
            // Returns the incremented count. For a type not yet present, the row is created first.
            return ++Get(vulType).NotScannedCount[severity];
        }

        public void Save()
        {
            foreach (ComputerNotScannedCounts cpl in this.Values)
            {
                // A row whose Computer_Idn is not positive is skipped by its own Save.
                cpl.LogDate = logDate;
                cpl.Save();
            }
        }
    }
}

/*
 * Records dated snapshots of computer counts for a vulnerability type and severity, optionally per
 * scope. The static Add methods build a row, save it at once and return it. The scoped subclass
 * writes to its own table with an extra Scope_Idn column while reusing the same fields and
 * constructor.
 */
using System;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    public class PatchTrendCompCounts : DBSaveable
    {
        private int _id;

        #region IDBSaveable Members

        /// <summary>
        /// What severity does this row represent?
        /// 0-5 are they types
        /// 6 is any
        /// </summary>
        [EColumn]
        public int Severity;
        [EColumn]
        public VulnerabilityType Type;
        /// <summary>
        /// How many computers does this severity have detected?
        /// </summary>
        [EColumn]
        public int DetectedCount;
        /// <summary>
        /// How many computers does this severity have scanned?
        /// </summary>
        [EColumn]
        public int ScannedCount;
        /// <summary>
        /// How many computers does this severity have non-scanned?
        /// </summary>
        [EColumn]
        public int NotScannedCount;

        /// <summary>
        /// Date of the snapshot; Add takes it from the caller.
        /// </summary>
        [EColumn]
        public DateTime LogDate;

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

        /// <summary>
        /// Virtual so PatchTrendCompCountsScoped can direct saves to its own table.
        /// </summary>
        public virtual string TableName
        {
            get
            {
                return "PatchTrendCompCounts";
            }
        }

        public virtual string IDColumnName
        {
            get
            {
                return null; //uses composite keys
            }
        }

        #endregion

        public PatchTrendCompCounts()
        {
        }

        /// <summary>
        /// Sets every column field but leaves ID at 0.
        /// </summary>
        public PatchTrendCompCounts(DateTime logDate, VulnerabilityType type, int severity, int detectedCount, int scannedCount, int notScannedCount) :
            this()
        {
            LogDate = logDate;
            Type = type;
            Severity = severity;
            DetectedCount = detectedCount;
            ScannedCount = scannedCount;
            NotScannedCount = notScannedCount;
        }

        /// <summary>
        /// Saves at once and returns the same object that was passed to DB.Save.
        /// </summary>
        public static PatchTrendCompCounts Add(DateTime logDate, VulnerabilityType type, int severity, int detectedCount, int scannedCount, int notScannedCount)
        {
            PatchTrendCompCounts v = new PatchTrendCompCounts(logDate, type, severity, detectedCount, scannedCount, notScannedCount);
            DB.Save(v);
            return v;
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
    }

    /// <summary>
    /// The same counts restricted to one scope and stored in the PatchTrendCompCountsScoped table.
    /// </summary>
    public class PatchTrendCompCountsScoped : PatchTrendCompCounts
    {
        /// <summary>
        /// The scope these counts were computed for 
        /// </summary>
        [EColumn]
        public int Scope_Idn;

        public override string TableName
        {
            get
            {
                return "PatchTrendCompCountsScoped";
            }
        }

        public PatchTrendCompCountsScoped()
        {
        }

        /// <summary>
        /// Passes the shared fields to the base constructor and then adds the scope.
        /// </summary>
        public PatchTrendCompCountsScoped(DateTime logDate, int scopeIdn, VulnerabilityType type, int severity, int detectedCount, int scannedCount, int notScannedCount) :
            base(logDate, type, severity, detectedCount, scannedCount, notScannedCount)
        {
            Scope_Idn = scopeIdn;
        }

        /// <summary>
        /// Overloads the base Add through its extra scopeIdn parameter. The returned object is a
        /// PatchTrendCompCountsScoped, typed as its base.
        /// </summary>
        public static PatchTrendCompCounts Add(DateTime logDate, int scopeIdn, VulnerabilityType type, int severity, int detectedCount, int scannedCount, int notScannedCount)
        {
            PatchTrendCompCountsScoped v = new PatchTrendCompCountsScoped(logDate, scopeIdn, type, severity, detectedCount, scannedCount, notScannedCount);
            DB.Save(v);
            return v;
        }
    }
}

/*
 * Builds a per-core tally of how often the most-detected vulnerabilities were scanned, detected
 * and patched. Top15VulIds runs one grouped query and caches the leading ids. CreateResultTable
 * then creates a zero-filled row for every core and id pair and indexes each row in _rowFinder.
 * GetResultsAsTable walks every computer's CVResults and bumps the matching row through
 * IncrementCount. The rows must exist before any increment, so GetResultsAsTable always calls
 * CreateResultTable first.
 */
using System;
using System.Collections;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
    class Top15Vulids
    {
        /// <summary>
        /// Holds the table from the most recent CreateResultTable call; each call replaces it with
        /// a new table.
        /// </summary>
        private DataTable _result;
        private CyviViaDatabase _db;
        private MetaSystemsHelper _helper;
        private ArrayList _top15VulIds;
        /// <summary>
        /// Maps "core.vulid" keys to rows of the current result table, so IncrementCount finds a
        /// row without scanning. When the table is rebuilt, entries are overwritten, not cleared.
        /// </summary>
        private Hashtable _rowFinder = new Hashtable();
        /// <summary>
        ///  number of highly detected vulneribilities to use
        /// </summary>
        private int _totalcount = 15;


        /// <summary>
        /// Builds its own MetaSystemsHelper on the same database; the other constructor lets a
        /// caller pass one in.
        /// </summary>
        public Top15Vulids(CyviVia.ManagementSuite.Database.CyviViaDatabase database, int totalcount) :
            this(database, totalcount, new MetaSystemsHelper(database))
        {
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="database"></param>
        public Top15Vulids(CyviViaDatabase database, int totalcount, MetaSystemsHelper helper)
        {
            _db = database;
            _helper = helper;
            _totalcount = totalcount;
        }



        /// <summary>
        /// An arraylist of the top 15 Vulnerbilites as determined by hightest detection count
        /// </summary>
        public ArrayList Top15VulIds
        {
            get
            {
                // Computed once per instance; later reads return the cached list even if the
                // vulnerability table has changed since.
                if (_top15VulIds == null)
                {
                    _top15VulIds = new ArrayList();
                    // Sums Detected per vulnerability over rows with Severity below 3, highest sum
                    // first, with ties ordered by vul_id so the cut-off is repeatable.
                    string sql = "select sum(v.Detected) as c , v.vul_id from vulnerability v WHERE v.Severity < 3 group by v.Vul_ID order by c desc, v.vul_id";
                    DataTable funcResult = _db.ExecuteDataTable(sql);

                    // Gets the top N Vulidns
                    int count = 0;
                    foreach (DataRow row in funcResult.Rows)
                    {
                        _top15VulIds.Add(row["vul_id"].ToString().Trim());
                        count++;
                        // Checked after adding, so the list holds at most totalcount ids. For
                        // example, 40 grouped rows and a totalcount of 15 give 15 ids, while a
                        // totalcount of 0 still gives one id when any row exists.
                        if (count >= _totalcount)
                            break;
                    }
                }
                return _top15VulIds;
            }
        }


        internal DataTable CreateResultTable()
        {
            _result = new DataTable();
            _result.Columns.Add(new DataColumn("coreserver", typeof(string)));
            _result.Columns.Add(new DataColumn("vul_id", typeof(string)));
            _result.Columns.Add(new DataColumn("ScannedCount", typeof(int)));
            _result.Columns.Add(new DataColumn("DetectedCount", typeof(int)));
            _result.Columns.Add(new DataColumn("PatchedCount", typeof(int)));
            // Creates one row per core and id pair, so 3 cores and 15 ids give 45 rows. Every row
            // starts at zero, so pairs that were never scanned still appear.
            foreach (string corename in _helper.GetCoreNames())
            {
                foreach (string vulid in Top15VulIds)
                {
                    _result.Rows.Add(CreateRow(_result, corename, vulid));
                }
            }
            return _result;
        }

        private DataRow CreateRow(DataTable t, string corename, string vulid)
        {
            DataRow row = t.NewRow();
            row["coreserver"] = corename;
            row["vul_id"] = vulid;
            row["ScannedCount"] = 0;
            row["DetectedCount"] = 0;
            row["PatchedCount"] = 0;
            // IncrementCount must build its lookup key in this same format.
            _rowFinder[corename + "." + vulid] = row;
            return row;
        }

        private void IncrementCount(string corename, string vulid, bool detected, bool patchDetected)
        {
            // A computer whose core name was not among GetCoreNames has no row, and that ends the
            // whole report with an exception.
            DataRow row = (DataRow)_rowFinder[corename + "." + vulid];
            if (row == null)
                throw new Exception(string.Format("Unable to find row for core {0}, vulid {1}", corename, vulid));
            if (detected)
                row["DetectedCount"] = Convert.ToInt32(row["DetectedCount"]) + 1;
            if (patchDetected)
                row["PatchedCount"] = Convert.ToInt32(row["PatchedCount"]) + 1;
            // Every increment of the other two counts happens together with this one, so
            // ScannedCount is never below DetectedCount or PatchedCount in the same row.
            row["ScannedCount"] = Convert.ToInt32(row["ScannedCount"]) + 1;
        }


        /// <summary>
        /// A table with the counts for the 15 most highly detected vulnerbilities 
        /// </summary>
        /// <returns></returns>
        public DataTable GetResultsAsTable()
        {
            DataTable t = CreateResultTable();
            // Computer ids come from CVResults; an id whose Find returns null is skipped below.
            System.Collections.Generic.List<int> computeridns = CVResults.GetAllComputerIdnsFromCVResults(null);
            foreach (int computeridn in computeridns)
            {
                CVResults results = CVResults.Find(computeridn);
                if (results != null)
                {
                    string corename = _helper.GetCorenameFromComputerIdn((uint)computeridn);
                    foreach (string vulid in this.Top15VulIds)
                    {
                        bool detected = false;
                        bool patchDetected = false;
                        // Only vulnerabilities for which GetScanInfo returns true count toward
                        // ScannedCount; the two out flags decide the other counters.
                        if (results.GetScanInfo(vulid, out detected, out patchDetected))
                        {
                            IncrementCount(corename, vulid, detected, patchDetected);
                        }
                    }
                }
            }
            return t;
        }
    }
}

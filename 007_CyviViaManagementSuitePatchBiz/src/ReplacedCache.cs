/*
 * Keeps a process-wide, in-memory map of which vulnerabilities supersede which, built from the
 * patch table's superseded-by column. LoadCache reads every superseded pair and records it in both
 * directions. LoadCacheIfNecessary reloads when the map is empty or when vulnerability data was
 * serialized after the last load. LookupEntry runs that check before each lookup, and these
 * methods lock the dictionary itself while touching it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// Holds both directions of supersedence for one vulnerability; each list stays sorted and free
    /// of exact duplicates.
    /// </summary>
    public class ReplacedCacheEntry
    {
        #region fields
        public List<string> Replaces = new List<string>();
        public List<string> ReplacedBy = new List<string>();
        #endregion

        #region property accessors
        /// <summary>
        /// Joins the IDs with ", ", so ["A", "B"] gives "A, B" and an empty list gives an empty
        /// string.
        /// </summary>
        public string ReplacesAsString
        {
            get
            {
                string s = "";
                foreach (string val in this.Replaces)
                {
                    if (s.Length > 0) s += ", ";
                    s += val;
                }
                return s;
            }
        }
        public string ReplacedByAsString
        {
            get
            {
                string s = "";
                foreach (string val in this.ReplacedBy)
                {
                    if (s.Length > 0) s += ", ";
                    s += val;
                }
                return s;
            }
        }
        #endregion
        /// <summary>
        /// Keys are lower-cased so lookups ignore case; "MS17-010" and "ms17-010" share one entry,
        /// while the lists keep the IDs in their original case.
        /// </summary>
        internal static string GetKey(string vulid)
        {
            return string.Format("{0}", vulid.ToLower());
        }
        public ReplacedCacheEntry()
        {
        }
        internal void AddReplaces(string vulid)
        {
            // Contains is case-sensitive, and the list is sorted again after each insert to keep
            // its order.
            if (!this.Replaces.Contains(vulid))
            {
                this.Replaces.Add(vulid);
                this.Replaces.Sort();
            }
        }
        internal void AddReplacedBy(string vulid)
        {
            if (!this.ReplacedBy.Contains(vulid))
            {
                this.ReplacedBy.Add(vulid);
                this.ReplacedBy.Sort();
            }
        }
    }

    public class ReplacedCache
    {
        public static Dictionary<string, ReplacedCacheEntry> cache = new Dictionary<string, ReplacedCacheEntry>();
        /// <summary>
        /// Database time of the last load, compared with the latest serialization time to detect
        /// stale data; MinValue means never loaded.
        /// </summary>
        private static DateTime lastLookupTime = DateTime.MinValue;
        private static ReplacedCacheEntry GetOrCreateEntry(string vulid)
        {
            string k = ReplacedCacheEntry.GetKey(vulid);
            ReplacedCacheEntry entry;
            if (!cache.TryGetValue(k, out entry))
            {
                entry = new ReplacedCacheEntry();
                cache[k] = entry;
            }
            return entry;
        }

        public static bool LoadCache()
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                string sql = "SELECT DISTINCT v.Vul_ID, p.SupercededByVulID from Vulnerability v, Patch p where v.Vulnerability_Idn = p.Vulnerability_Idn and p.SupercededByVulID is not null";
                // Because the time is taken before the query, data serialized during the load
                // triggers a reload on the next check instead of being missed.
                lastLookupTime = db.GetDate();
                DataTable dt = db.ExecuteDataTable(sql);
                RollingLog.Log("***Loading replaced cache with {0} entries\n{1}", dt.Rows.Count, GlobalBiz.CyviViaStackTrace);
                foreach (DataRow row in dt.Rows)
                {
                    string vul_id = RowHelper.GetString(row, "Vul_ID");
                    string supercededByVulID = RowHelper.GetString(row, "SupercededByVulID");
                    // LoadCache itself does not clear the cache; callers clear it before a reload
                    // so removed relations do not remain.
                    lock (cache)
                    {
                        // A row saying A is superseded by B adds B to A's ReplacedBy and A to B's
                        // Replaces, creating either entry if needed.
                        GetOrCreateEntry(vul_id).AddReplacedBy(supercededByVulID);
                        GetOrCreateEntry(supercededByVulID).AddReplaces(vul_id);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        public static void ClearCache()
        {
            lock (cache)
            {
                if (cache.Count > 0)
                {
                    RollingLog.Log("***ReplacedCache: clearing the cache:\n{0}", GlobalBiz.CyviViaStackTrace);
                }
                // Resetting the time together with the entries returns the cache to its
                // never-loaded state.
                lastLookupTime = DateTime.MinValue;
                cache.Clear();
            }
        }

        internal static bool LoadCacheIfNecessary()
        {
            lock (cache)
            {
                // An empty cache is loaded; if the database has no superseded pairs, the cache
                // stays empty and the query runs again on every call.
                if (cache.Values.Count == 0)
                {
                    return LoadCache();
                }
                // Newer serialized vulnerability data means relations may have changed, so the
                // cache is rebuilt from scratch.
                if (lastLookupTime < Vulnerability.GetMaxLastSerialized(DBCache.db))
                {
                    cache.Clear();
                    return LoadCache();
                }
                return true;
            }
        }

        public static ReplacedCacheEntry LookupEntry(string vulid)
        {
            // The lock is re-entrant, so the nested locks that LoadCacheIfNecessary and LoadCache
            // take on the same thread do not block.
            lock (cache)
            {
                if (!LoadCacheIfNecessary())
                {
                    // A failed load returns null, the same result as a vulnerability with no
                    // supersedence relations.
                    return null;
                }
                ReplacedCacheEntry entry = null;
                cache.TryGetValue(ReplacedCacheEntry.GetKey(vulid), out entry);
                return entry;
            }
        }
    }
}

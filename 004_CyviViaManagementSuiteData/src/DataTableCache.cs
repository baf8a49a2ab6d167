/*
 * Caches query results as DataTable objects in DBCache and keeps each cached table in the order
 * last asked for. The lookup key is either the getter method's full name plus its parameters, or
 * an EQuery ID. On a miss, GetResults runs the getter or the query's SQL, wraps the table in a
 * DataTableCache and stores it. SortResults is then called on the hit or new entry, so a request
 * with a different sort reorders the one cached copy instead of adding another. PageResults slices
 * any table by top and skip.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class DataTableCache
	{
		public DataTable Results;
		public string OrderBy;

		/// <summary>
		/// Set when the wrapper is built; GetResults(EQuery) treats the entry as stale when this is
		/// older than the query's LastResolvedDate or LastSavedDate.
		/// </summary>
		public DateTime CacheTime = DateTime.Now;

        public DataTableCache() { }

		public DataTableCache(DataTable results, string orderBy)
		{
			Results = results;
			SortResults(orderBy);
		}

        public void SortResults(string orderBy)
        {
            // An empty or null order leaves the current row order as it is, and repeating the last
            // applied order does no work.
            if (string.IsNullOrEmpty(orderBy))
                return;

        if (OrderBy == orderBy)
            return;

        if (Results == null)
				return;

			// OrderBy is set before Select runs so that the catch below can clear it.
			OrderBy = orderBy;

			DataRow[] rows = null;
			try
			{
				rows = Results.Select("", OrderBy);
			}
			catch (Exception ex)
			{
				// Clearing it means a later call with the same string is tried again rather than
				// skipped as already applied.
				OrderBy = "";
				throw ex;
			}

			// CopyToDataTable throws on an empty row array, so an empty result becomes Clone,
			// which keeps the schema with no rows.
			Results = rows.Length > 0 ? rows.CopyToDataTable() : Results.Clone();
		}

        public static DataTable GetResults(string uriEndpoint, NameValueList parameters = null, string sortBy = null, int cacheDurationMinutes = 10, bool forceReload = false)
        {
            // The endpoint is mapped to a getter through the DataTableGetters registry; an
            // unmapped endpoint throws.
            var getter = DataTableGetters.Instance.FindGetterForEndpoint(uriEndpoint);
            if (getter == null)
                throw new ApplicationException(string.Format("Unable to find data table getter mapped to URI: <{0}>", uriEndpoint));
            return DataTableCache.GetResults(getter, parameters, sortBy, cacheDurationMinutes, forceReload);
        }

        public static DataTable GetResults(DataTableGetterDelegate getter, NameValueList parameters = null, string sortBy = null, int cacheDurationMinutes = 10, bool forceReload = false)
        {
            // Key example: method Load on Ns.T with parameters Id=5 gives "Ns.T.Load\nid=5". Names
            // are lowercased but values are not, and parameter order changes the key.
            var cacheKey = getter.Method.DeclaringType.FullName + "." + getter.Method.Name;
            if (parameters != null)
                foreach (var param in parameters)
                    cacheKey = (cacheKey + "\n" + param.Name.ToLower() + "=" + param.Val);

            // The getter is always handed a list, never null.
            if (parameters == null)
                parameters = new NameValueList();

            // See if we have any cached results for this query
            DataTableCache cache = null;
            // A duration of zero or less, or forceReload, skips the lookup; the fresh result is
            // still stored with that duration.
            if (cacheDurationMinutes > 0 && !forceReload)
                cache = DBCache.GetUserDataItem<DataTableCache>(cacheKey);

            // We have never cached results for this query, need to execute it and cache results
            if (cache == null)
            {
                cache = new DataTableCache(getter(parameters), sortBy);
                DBCache.SetUserDataItem(cacheKey, cache, cacheDurationMinutes);
            }

            // Make sure results are ordered correctly - no need to cache an entirely separate copy just
            //  for sorting
            cache.SortResults(sortBy);
            return cache.Results;
        }

        /// <summary>
        /// Null or negative top and skip count as not given. Example: 10 rows, skip 3, top 4
        /// returns rows 3 to 6; with neither given, the same table instance is returned.
        /// </summary>
        public static DataTable PageResults(DataTable t, int? top, int? skip)
        {
            if ((top == null || (top < 0) || t.Rows.Count == 0) && (skip == null || (skip < 0)))
                return t;
            var ret = new List<DataRow>();

            if (skip == null || (skip < 0))
                skip = 0;
            if (top == null || (top < 0))
                top = t.Rows.Count;

            for (var i = skip.Value; i < t.Rows.Count && i < (skip + top); i++)
                ret.Add(t.Rows[i]);

            // An empty slice returns an empty copy of the schema, since CopyToDataTable throws on
            // no rows.
            if (ret.Count == 0)
                return t.Clone();
            return ret.CopyToDataTable();
        }
        
        /// <summary>
        /// Entries are keyed by query ID alone and always kept for 10 minutes.
        /// </summary>
        public static DataTable GetResults(EQuery query, string orderBy)
		{
			var key = query.ID.ToString();

			// See if we have any cached results for this query
			DataTableCache cache = DBCache.GetUserDataItem<DataTableCache>(key);

			// We have never cached results for this query, need to execute it and cache results
			if (cache == null || cache.CacheTime < query.LastResolvedDate || cache.CacheTime < query.LastSavedDate)
			{
				cache = ExecuteAndCacheResults(query);
                DBCache.SetUserDataItem(key, cache, 10);
            }

			// Make sure results are ordered correctly - no need to cache an entirely separate copy just
			//  for sorting
			cache.SortResults(orderBy);
			return cache.Results;
		}

		/// <summary>
		/// When the query yields no SQL, the wrapper holds null Results; SortResults then returns
		/// early and the caller gets null.
		/// </summary>
		private static DataTableCache ExecuteAndCacheResults(EQuery query)
		{
			string sql = query.GetSQL();
            if (string.IsNullOrEmpty(sql))
            {
                RollingLog.Log("Failed to get SQL for query idn {0}", query.ID);
                return new DataTableCache(null, null);
            }
			DataTable results = DBCache.db.ExecuteDataTable(sql);
			DataTableCache cache = new DataTableCache(results, null);
			return cache;
		}

		/// <summary>
		/// Compares the column at sortIndex; a null value sorts before a non-null one, IComparable
		/// values compare directly, and anything else compares as strings.
		/// </summary>
		private int CompareRows(DataRow a, DataRow b, int sortIndex)
		{
			object objA = a[sortIndex];
			object objB = b[sortIndex];

			if (objA == null && objB == null)
				return 0;
			else if (objA == null && objB != null)
				return -1;
			else if (objB == null && objA != null)
				return 1;

			if (objA is IComparable)
				return ((IComparable)objA).CompareTo(objB);

			return String.Compare(objA.ToString(), objB.ToString());
		}
	}
}

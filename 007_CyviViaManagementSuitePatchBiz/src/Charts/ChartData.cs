/*
 * Builds the DataTables behind the patch and antivirus charts by composing SQL text and running it
 * through the shared DBCache.db handle. Most queries follow one pattern: a base statement gets
 * optional type, view-filter, platform and scope clauses appended, and when the database is Oracle
 * the SQL Server "(nolock)" hints are stripped before execution. Chart tables put a localized
 * label in ItemName and a count in ItemValue, plus an index, Status, Severity or RowType column
 * that lets a caller map a selected slice back to its category. The NameValueList entry points
 * parse scope, type, severity, platform and threshold settings, delegate to the typed methods, and
 * some rename the key column to ldapi_key. Scope comes from the current console scope, a
 * comma-separated list of user scopes, or a single scope number, and each becomes a Computer_Idn
 * subquery against ScopeComputer.
 */
using System;
using System.Collections;
using System.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.Utils;

namespace CyviVia.ManagementSuite.PatchBiz.Charts
{
	/// <summary>
	/// Contains static methods to retrieve DataTables of data needed to generate charts
	/// </summary>
	public class ChartData
	{
		#region Constants

		/// <summary>
		/// Fallback number of days for the recent-scan threshold. It is used when neither the
		/// per-user setting nor the global setting holds a positive value, and when a non-positive
		/// value is assigned.
		/// </summary>
		private const int DEFAULT_THRESHOLD = 7;

		#endregion

		#region Properties

		/// <summary>
		/// The user's recent vulscan threshold.
		/// </summary>
		public static int RecentVulscanThreshold
		{
			// Looks up the per-user setting keyed by the current console user's ID first, then the
			// global RecentScanThreshold setting, then the constant. For example, user 42 with no
			// value of their own (read as -1) and a global value of 0 falls through both checks
			// and gets 7; a global value of 14 would give 14.
			get
			{
				int days = PatchSettings.GetIntValue(string.Format("RecentScanThreshold.{0}", DBConsoleUser.CurrentUser.ID), -1);
				if ( days <= 0 )
				{
					days = PatchSettings.GetIntValue("RecentScanThreshold");
					if ( days <= 0 )
					{
						days = DEFAULT_THRESHOLD;
					}
				}
				return days;
			}
			// Only the per-user key is written, so the global setting never changes here. Zero or
			// negative input is stored as 7 rather than rejected, which means later reads for this
			// user return 7 instead of falling back to the global value.
			set
			{
				int days = value;
				if ( days <= 0 )
				{
					days = DEFAULT_THRESHOLD;
				}
				PatchSettings.SetIntValue(string.Format("RecentScanThreshold.{0}", DBConsoleUser.CurrentUser.ID), days);
			}
		}

		/// <summary>
		/// Cutoff for a current pattern file: now minus GlobalBiz.OutOfDateThreshold days,
		/// recomputed on every read. With a threshold of 14, a file published 10 days ago is up to
		/// date and one published 20 days ago is out of date.
		/// </summary>
		public static DateTime MinimumPatternFileDate
		{
			get
			{
				CyviViaDatabase db = DBCache.db;
				DateTime minimumDate = DateTime.Now.AddDays(-1 * GlobalBiz.OutOfDateThreshold);
				return minimumDate;
			}
		}
		#endregion

		/// <summary>
		/// Every member is static, so an instance carries no state.
		/// </summary>
		public ChartData()
		{
		}

		#region Data Retrieval methods
		/// <summary>
		/// Lists each computer that has at least one InfectedFiles row; ItemValue is the number of
		/// distinct infected files, counted by a correlated subquery. The scope clause is placed
		/// inside that subquery, so it limits what is counted rather than which computers are
		/// listed, and a computer outside the scope shows a count of 0. Rows run from most to
		/// fewest files.
		/// </summary>
		public static DataTable GetTopInfectedComputers()
		{
			string sql = string.Format(
				@"Select distinct c.Computer_Idn, c.DisplayName as ItemName, c.Computer_Idn,
				(select count(distinct(f.InfectedFiles_Idn)) from InfectedFiles f where f.Computer_Idn = c.Computer_Idn {0}) as ItemValue 
				from Computer c, InfectedFiles f WHERE c.Computer_Idn = f.Computer_Idn order by ItemValue desc", GetComputerScopeClause("c"));
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// Groups QuarantinedFiles by computer, so ItemValue is the number of distinct quarantined
		/// files per computer. Here the scope clause sits in the outer WHERE, so computers outside
		/// the scope are dropped. Computers without quarantined files never appear because of the
		/// inner join.
		/// </summary>
		public static DataTable GetTopQuarantiningComputers()
		{
			string sql = string.Format(
				@"Select distinct c.DisplayName as ItemName, c.Computer_Idn,
				count(distinct(f.QuarantinedFiles_Idn)) as ItemValue 
				from Computer c, QuarantinedFiles f 
				WHERE c.Computer_Idn = f.Computer_Idn 
				{0}
				group by c.DisplayName, c.Computer_Idn
				order by ItemValue desc", GetComputerScopeClause("c"));
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// Same grouping as the quarantine chart, applied to BackupFiles. Computers outside the
		/// scope are removed by the outer WHERE clause.
		/// </summary>
		public static DataTable GetTopBackupComputers()
		{
			string sql = string.Format(
			@"Select distinct c.DisplayName as ItemName, c.Computer_Idn,
				count(distinct(f.BackupFiles_Idn)) as ItemValue 
				from Computer c, BackupFiles f 
				WHERE c.Computer_Idn = f.Computer_Idn 
				{0}
				group by c.DisplayName, c.Computer_Idn
				order by ItemValue desc", GetComputerScopeClause("c"));
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// Selects each InfectedFiles row's Virus name and key. ItemValue is the number of distinct
		/// computers carrying that virus, with the scope clause applied on the f2 alias inside the
		/// subquery.
		/// </summary>
		public static DataTable GetTopViruses()
		{
			string sql = string.Format(
				@"Select distinct f.Virus as ItemName, f.InfectedFiles_Idn,
				(select count(distinct(f2.Computer_Idn)) from InfectedFiles f2 where f2.Virus = f.Virus {0}) as ItemValue 
				from InfectedFiles f order by ItemValue desc", GetComputerScopeClause("f2"));
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// One row per distinct virus name in QuarantinedFiles. ItemValue counts the distinct
		/// in-scope computers with that virus, and rows run from most to fewest computers.
		/// </summary>
		public static DataTable GetTopQuarantinedViruses()
		{
			string sql = string.Format(
				@"Select distinct f.Virus as ItemName, 
				(select count(distinct(f2.Computer_Idn)) from QuarantinedFiles f2 where f2.Virus = f.Virus {0}) as ItemValue 
				from QuarantinedFiles f order by ItemValue desc", GetComputerScopeClause("f2"));
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// Same shape as the quarantined-virus query, read from BackupFiles.
		/// </summary>
		public static DataTable GetTopBackupViruses()
		{
			string sql = string.Format(
				@"Select distinct f.Virus as ItemName, 
				(select count(distinct(f2.Computer_Idn)) from BackupFiles f2 where f2.Virus = f.Virus {0}) as ItemValue 
				from BackupFiles f order by ItemValue desc", GetComputerScopeClause("f2"));
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// tableName is inlined both as the table and as the prefix of its key column, so for a
		/// table T it must have a Computer_Idn column and a T_Idn column. ItemValue counts T_Idn
		/// rows per computer without DISTINCT, and placeholder {0} carries the scope clause on
		/// alias c.
		/// </summary>
		public static DataTable GetComputersWithMostPreventions(string tableName)
		{
			string sql = string.Format(
				@"Select distinct c.DisplayName as ItemName, c.Computer_Idn,
			count (hi.{1}_Idn) as ItemValue 
			from Computer c, {1} hi WHERE c.Computer_Idn = hi.Computer_Idn
			{0}
			group by c.DisplayName, c.Computer_Idn
			order by ItemValue desc", GetComputerScopeClause("c"), tableName);
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			return dt;
		}

		/// <summary>
		/// Uses the console's current single scope. A scope number of 0 becomes the empty string,
		/// which the overload turns into no clause at all, so every computer is included.
		/// </summary>
		public static string GetComputerScopeClause(string tableAlias)
		{
			return GetComputerScopeClause(tableAlias, (GlobalBiz.CurrentScopeIdn == 0) ? "" : GlobalBiz.CurrentScopeIdn.ToString());
		}

		/// <summary>
		/// Returns either the empty string or a clause starting with " AND ", so callers can append
		/// it directly after an existing WHERE condition.
		/// </summary>
		public static string GetComputerScopeClause(string tableAlias, string userScopeIDs)
		{
			if ( string.IsNullOrEmpty(userScopeIDs) )
			{
				return "";
			}
			else
			{
				// Each comma-separated scope is inlined as a number against the given table alias.
				// For example, "3,9" becomes "Scope_Idn in (3,9)", so no extra parameters are
				// bound.
				string[] scopes = userScopeIDs.Split(new char[] { ',' });
				// Each piece goes through int.Parse, so only integers reach the SQL text.
				// Surrounding spaces are accepted, but an empty piece, such as the one after the
				// trailing comma in "3,", or any non-numeric piece throws FormatException.
				return string.Format(" AND {0}.Computer_Idn in (select Computer_Idn from ScopeComputer where Scope_Idn in ({1}))", tableAlias,
					string.Join(",", System.Linq.Enumerable.Select(scopes, s => int.Parse(s).ToString())));
			}
		}

		/// <summary>
		/// Single-scope form. Zero or a negative number gives no clause; 5 with alias cvd gives "
		/// AND cvd.Computer_Idn in (select Computer_Idn from ScopeComputer where Scope_Idn = 5)".
		/// </summary>
		public static string GetSingleScopeClause(int scopeIdn, string tableAlias)
		{
			if ( scopeIdn <= 0 )
			{
				return "";
			}
			else
			{
				return string.Format(" AND {0}.Computer_Idn in (select Computer_Idn from ScopeComputer where Scope_Idn = {1})", tableAlias, scopeIdn);
			}
		}

		/// <summary>
		/// Runs a parameterized query and returns its row count, treating a null result as zero
		/// rows.
		/// </summary>
		private static int GetDataTableCount(string sql, object[] parameters)
		{
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, parameters);
			int count = (dt == null) ? 0 : dt.Rows.Count;
			return count;
		}

		/// <summary>
		/// Returns the number of computers with pattern files up-to-date
		/// </summary>
		/// <returns>The count.</returns>
		public static int GetPatternFilesUpToDateCount()
		{
			// Takes the scope list held on the data access layer. The root table instead passes
			// GlobalBiz.GetUserScopeIDs(), so the two entry points read their scopes from
			// different sources.
			return GetPatternFilesUpToDateCount(DBCache.db.IDal.UserScopeIDs);
		}

		/// <summary>
		/// Returns the number of computers with pattern files up to date; used user's global scopes, because the chart could include unscoped items.
		/// </summary>
		/// <param name="userScopeIDs">The User Scopes</param>
		/// <returns></returns>
		public static int GetPatternFilesUpToDateCount(string userScopeIDs)
		{
			// Counts distinct computers that have a row for either of the two antivirus product
			// names, compared case-insensitively, with a PubDate on or after
			// MinimumPatternFileDate. The three ? markers are bound by position: the two product
			// names, then the cutoff date. A computer with several product rows is counted once
			// here, but can also be counted by the out-of-date or unknown query if another of its
			// rows qualifies there.
			string sql = string.Format(@"select count(distinct (c.Computer_Idn))
                                        from computer c (nolock), antivirus a (nolock) where 
                                        c.computer_idn = a.computer_idn
                                        and Lower(a.ProductName) IN (Lower(?), Lower(?)) and a.PubDate >= ? {0}", GetComputerScopeClause("c", userScopeIDs));
			// The (nolock) table hint is SQL Server syntax, so it is removed on Oracle. The same
			// step recurs before most queries in this class.
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			return DBCache.db.ExecuteScalarP(sql, new object[] { "cyvivia antivirus", "quamenia antivirus", MinimumPatternFileDate });
		}

		/// <summary>
		/// Returns the number of computers with pattern files out-of-date
		/// </summary>
		/// <returns>The count.</returns>
		public static int GetPatternFilesOutOfDateCount()
		{
			// Uses the same scope source as the single up-to-date count, so the two single-bucket
			// tables describe the same computers.
			return GetPatternFilesOutOfDateCount(DBCache.db.IDal.UserScopeIDs);
		}

		/// <summary>
		/// Returns the number of computers with Pattern Files out of date.
		/// </summary>
		/// <param name="userScopeIDs">Uses the user's scopes globally, because the results could include unscoped items</param>
		/// <returns></returns>
		public static int GetPatternFilesOutOfDateCount(string userScopeIDs)
		{
			// A strict less-than against the same cutoff, so each dated row falls into exactly one
			// of the up-to-date and out-of-date buckets. A PubDate equal to the cutoff counts as
			// up to date.
			string sql = string.Format(@"select count(distinct (c.Computer_Idn))
                                        from computer c (nolock), antivirus a (nolock) where 
                                        c.computer_idn = a.computer_idn
                                        and Lower(a.ProductName) IN (Lower(?), Lower(?)) and a.PubDate < ? {0}", GetComputerScopeClause("c", userScopeIDs));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			return DBCache.db.ExecuteScalarP(sql, new object[] { "cyvivia antivirus", "quamenia antivirus", MinimumPatternFileDate });
		}

		/// <summary>
		/// Returns the number of computers with unknown Antivirus pattern file dates
		/// </summary>
		/// <returns>The count.</returns>
		public static int GetPatternFilesUnknownCount()
		{
			return GetPatternFilesUnknownCount(DBCache.db.IDal.UserScopeIDs);
		}

		public static int GetPatternFilesUnknownCount(string userScopeIDs)
		{
			// Unknown means a matching product row with a null PubDate. Only the two product names
			// are bound because there is no date comparison, and the scope clause filters the
			// outer alias c.
			string sql = string.Format(@"select count(distinct(c.Computer_Idn))
                                        from computer c (nolock)
										WHERE c.Computer_idn in (select Computer_Idn from antivirus where Lower(ProductName) IN (Lower(?), Lower(?)) AND PubDate is null) 
										{0}", GetComputerScopeClause("c", userScopeIDs));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			return DBCache.db.ExecuteScalarP(sql, new object[] { "cyvivia antivirus", "quamenia antivirus" });
		}

		/// <summary>
		/// Returns the Root table for the Pattern File Dates root node; global scopes are used for consistency (retrieve the same results as when not drilling down from the chart)
		/// </summary>
		/// <returns></returns>
		public static DataTable GetPatternFilesRootTable()
		{
			// The scope list is fetched once and passed to all three counts.
			string userScopeIDs = GlobalBiz.GetUserScopeIDs();
			int upToDate = ChartData.GetPatternFilesUpToDateCount(userScopeIDs);
			int OutOfDate = ChartData.GetPatternFilesOutOfDateCount(userScopeIDs);
			int unknown = ChartData.GetPatternFilesUnknownCount(userScopeIDs);

			// Rows are added in the fixed order up to date, out of date, unknown, with index 0, 1
			// and 2. The single-bucket tables below reuse the same index for each bucket, so a
			// selected slice maps to the same category in either view.
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.PatternFileDates.UpToDate"), upToDate, 0 });
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.PatternFileDates.OutOfDate"), OutOfDate, 1 });
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.PatternFileDates.Unknown"), unknown, 2 });

			return dt;
		}

		public static DataTable GetPatternFilesUpToDateTable()
		{
			// Single-row table for the up-to-date bucket, scoped through the data access layer's
			// scope list rather than GlobalBiz.GetUserScopeIDs(). The count is held in a local
			// named years.
			int years = GetPatternFilesUpToDateCount();
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.PatternFileDates.UpToDate"), years, 0 });
			return dt;
		}

		public static DataTable GetPatternFilesOutOfDateTable()
		{
			// Single-row table for the out-of-date bucket, keeping index 1 from the root table.
			int years = GetPatternFilesOutOfDateCount();
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.PatternFileDates.OutOfDate"), years, 1 });
			return dt;
		}

		public static DataTable GetPatternFilesUnknownTable()
		{
			// Single-row table for the unknown bucket, keeping index 2 from the root table.
			int years = GetPatternFilesUnknownCount();
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.PatternFileDates.Unknown"), years, 2 });
			return dt;
		}

		/// <summary>
		/// Cutoff for a license that still counts as current: now plus
		/// GlobalBiz.AVLicenseOutOfDateThreshold days, so a license must stay valid that far ahead.
		/// With a threshold of 30, a license expiring in 20 days is already out of date and one
		/// expiring in 45 days is up to date.
		/// </summary>
		public static DateTime MinimumExpirationDate
		{
			get
			{
				DateTime minimumDate = DateTime.Now.AddDays(GlobalBiz.AVLicenseOutOfDateThreshold);
				return minimumDate;
			}
		}

		public static int GetLicensesUpToDateCount()
		{
			return GetLicensesUpToDateCount(DBCache.db.IDal.UserScopeIDs);
		}

		public static int GetLicensesUpToDateCount(string userScopeIDs)
		{
			string scopeIdnClause = GlobalBiz.GetUserScopeIDs();
			// Counts computers whose matching product row has a LicenseExpirationDate on or after
			// MinimumExpirationDate. The scope clause comes from the userScopeIDs argument, and
			// the three bound values follow the order of the ? markers.
			string sql = string.Format(@"select count(distinct (c.Computer_Idn))
                                        from computer c (nolock), antivirus a (nolock) where 
                                        c.computer_idn = a.computer_idn
                                        and Lower(a.ProductName) IN (Lower(?), Lower(?)) and a.LicenseExpirationDate >= ? {0}", GetComputerScopeClause("c", userScopeIDs));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			return DBCache.db.ExecuteScalarP(sql, new object[] { "cyvivia antivirus", "quamenia antivirus", MinimumExpirationDate });
		}

		/// <summary>
		/// Passes a license number, which narrows the out-of-date count to rows whose LicenseNumber
		/// equals it.
		/// </summary>
		public static int GetLicensesOutOfDate_Matching(string license)
		{
			return GetLicensesOutOfDateCount(DBCache.db.IDal.UserScopeIDs, license);
		}

		public static int GetLicensesOutOfDateCount()
		{
			// Passes null for the license, so no LicenseNumber condition and no extra parameter
			// are added.
			return GetLicensesOutOfDateCount(DBCache.db.IDal.UserScopeIDs, null);
		}

		public static int GetLicensesOutOfDateCount(string userScopeIDs)
		{
			return GetLicensesOutOfDateCount(userScopeIDs, null);
		}
		
		public static int GetLicensesOutOfDateCount(string userScopeIDs, string license)
		{
			// Placeholder {0} takes the optional license condition and {1} the scope clause. The
			// license ? therefore comes right after the date ?, and the scope clause binds nothing
			// because its scope numbers are inlined.
			string sql = string.Format(@"select count(distinct (c.Computer_Idn))
                                        from computer c (nolock), antivirus a (nolock) where 
                                        c.computer_idn = a.computer_idn
                                        and Lower(a.ProductName) IN (Lower(?), Lower(?)) and a.LicenseExpirationDate < ? {0}{1}",
				 (string.IsNullOrEmpty(license) ? "" : " AND a.LicenseNumber = ?"), GetComputerScopeClause("c", userScopeIDs));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			// Parameters are added in the order the ? markers appear: the product names, the
			// cutoff date, then the license only when a license condition was written. A null or
			// empty license leaves out both the condition and the parameter, so markers and values
			// stay matched.
			ArrayList parameterList = new ArrayList();
			parameterList.Add("cyvivia antivirus");
			parameterList.Add("quamenia antivirus");
			parameterList.Add(MinimumExpirationDate);
			if ( !string.IsNullOrEmpty(license) )
			{
				parameterList.Add(license);
			}
			return DBCache.db.ExecuteScalarP(sql, parameterList.ToArray());
		}

		public static int GetLicensesUnknownCount()
		{
			return GetLicensesUnknownCount(DBCache.db.IDal.UserScopeIDs);
		}

		public static int GetLicensesUnknownCount(string userScopeIDs)
		{
			// Unknown licenses are matching product rows whose LicenseExpirationDate is null. Only
			// the two product names are bound.
			string sql = string.Format(@"select count(distinct(c.Computer_Idn))
                                        from computer c (nolock)
										WHERE c.Computer_idn in (select Computer_Idn from antivirus where Lower(ProductName) IN (Lower(?), Lower(?)) and LicenseExpirationDate is null) 
										{0}", GetComputerScopeClause("c", userScopeIDs));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			return DBCache.db.ExecuteScalarP(sql, new object[] { "cyvivia antivirus", "quamenia antivirus" });
		}

		/// <summary>
		/// Gets the licenses root table; global scoping of user scope is used for consistency with the drill-down results
		/// </summary>
		/// <returns></returns>
		public static DataTable GetLicensesRootTable()
		{
			// One scope list is read and shared by the three license counts. The rows carry index
			// 0, 1 and 2 in the same order as the pattern-file root table.
			string userScopeIDs = GlobalBiz.GetUserScopeIDs();

			int upToDate = ChartData.GetLicensesUpToDateCount(userScopeIDs);
			int OutOfDate = ChartData.GetLicensesOutOfDateCount(userScopeIDs);
			int unknown = ChartData.GetLicensesUnknownCount(userScopeIDs);

			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.Licenses.UpToDate"), upToDate, 0 });
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.Licenses.OutOfDate"), OutOfDate, 1 });
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.Licenses.Unknown"), unknown, 2 });

			return dt;
		}

		public static DataTable GetLicensesUpToDateTable()
		{
			// The single-bucket license tables use the data access layer's scope list and keep the
			// root table's index for their bucket.
			int upToDate = GetLicensesUpToDateCount();
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.Licenses.UpToDate"), upToDate, 0 });
			return dt;
		}

		public static DataTable GetLicensesOutOfDateTable()
		{
			int outOfDate = GetLicensesOutOfDateCount();
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.Licenses.OutOfDate"), outOfDate, 1 });
			return dt;
		}

		public static DataTable GetLicensesUnknownTable()
		{
			int Unknown = GetLicensesUnknownCount();
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("TreeNode.Licenses.Unknown"), Unknown, 2 });
			return dt;
		}

		public static DataTable GetTrendInfoTable(int vulnerability_Idn, int scopeIdn)
		{
			// The localized column headers become the result column aliases, so the chart shows
			// translated series names directly. Each alias is double-quoted in the SQL.
			string scannedCol = PatchResources.GetString("ColumnHeader.Scanned");
			string repairedCol = PatchResources.GetString("ColumnHeader.Repaired");
			string notscannedCountCol = PatchResources.GetString("ColumnHeader.NotScannedCount");
			string detectedCol = PatchResources.GetString("ColumnHeader.Detected");
			string repairFailuresCol = PatchResources.GetString("ColumnHeader.RepairFailures");

			// The unscoped patchtrend table is read unless scopeIdn is positive. In that case
			// patchTrendScoped is read and filtered by the inlined scope number, while the
			// vulnerability number is the only bound parameter.
			string trendTable = "patchtrend";
			string whereClause = "";
			if ( scopeIdn > 0 )
			{
				trendTable = "patchTrendScoped";
				whereClause = string.Format("AND Scope_Idn = {0}", scopeIdn);
			}

			// Rows are ordered by logdate, which is returned as XAxis, giving one chart point per
			// logged row.
			string sql = string.Format("select scanned as \"{0}\", detected as \"{1}\", notscannedcount as \"{2}\", repaired as \"{3}\", repairfailures as \"{4}\", logdate as XAxis from {5} where vulnerability_idn = ? {6} order by logdate", scannedCol, detectedCol, notscannedCountCol, repairedCol, repairFailuresCol, trendTable, whereClause);
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, new object[] { vulnerability_Idn });
			return dt;
		}

		public static DataTable GetVulnerabilityScanStatusTable(int vulnerability_Idn, ViewFilter filter, int scopeIdn)
		{
			// A positive scope switches every column prefix from v. to vcs., so the join text from
			// Vulnerability.AddJoinToScopeCounts must supply the vcs alias for that scope. With
			// scope 0, the counts stored on the vulnerability row itself are read.
			string cols = "v.scanned, v.detected, v.repaired, v.repairFailures, v.notscannedCount";
			if ( scopeIdn > 0 )
				cols = cols.Replace("v.", "vcs.");

			string sql = string.Format(@"select " + cols + " from vulnerability v (nolock) {0} where v.vulnerability_idn = ?", Vulnerability.AddJoinToScopeCounts(scopeIdn));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, new object[] { vulnerability_Idn });
			// A vulnerability number that matches nothing yields no row, and the caller gets null
			// instead of a table.
			if ( dt.Rows.Count < 1 )
			{
				return null;
			}

			// The single result row is pivoted into five chart rows. A null column reads as 0, and
			// each row's Status holds the VulnerabilityStatus value a caller can use to drill into
			// that count.
			RowHelper row = new RowHelper(dt.Rows[0]);
			DataTable newDt = new DataTable();
			newDt.Columns.Add("ItemName");
			newDt.Columns.Add("ItemValue");
			newDt.Columns.Add("Status");

			DataRow newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Scanned");
			newRow["ItemValue"] = row.GetInt("scanned", 0);
			newRow["Status"] = (int)VulnerabilityStatus.Scanned;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Detected");
			newRow["ItemValue"] = row.GetInt("detected", 0);
			newRow["Status"] = (int)VulnerabilityStatus.Detected;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Repaired");
			newRow["ItemValue"] = row.GetInt("repaired", 0);
			newRow["Status"] = (int)VulnerabilityStatus.Repaired;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.RepairFailures");
			newRow["ItemValue"] = row.GetInt("repairFailures", 0);
			newRow["Status"] = (int)VulnerabilityStatus.RepairFailures;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.NotScannedCount");
			newRow["ItemValue"] = row.GetInt("notscannedCount", 0);
			newRow["Status"] = (int)VulnerabilityStatus.NotScannedCount;
			newDt.Rows.Add(newRow);

			return newDt;
		}

		private static string GetVulIdnsInGroupSelectStatement(int groupIdn)
		{
			// Returns a subquery that yields vulnerability numbers for a group. Positive numbers
			// go through CustomVulnerabilityGroup.BuildGroupInClause into CustomGroupVuln; -1 and
			// -2 select vulnerabilities by flag; 0 and any other negative number give the empty
			// string. BuildGroupInClause runs before the branch for every input.
			string groupSqlClause = CustomVulnerabilityGroup.BuildGroupInClause(groupIdn);
			string vulIdnsInGroupSelectStatement = "";
			if ( groupIdn > 0 )
			{
				vulIdnsInGroupSelectStatement = string.Format(@"Select Member_Idn from CustomGroupVuln where CustomGroup_Idn in ({0})", groupSqlClause);
			}
			else if ( groupIdn == -1 ) //Alerts root
			{
				vulIdnsInGroupSelectStatement = @"select Vulnerability_Idn from Vulnerability WHERE Alert = 1";
			}
			else if ( groupIdn == -2 ) //Compliance root
			{
				vulIdnsInGroupSelectStatement = @"select Vulnerability_Idn from Vulnerability WHERE Compliance = 1";
			}
			return vulIdnsInGroupSelectStatement;
		}

		/// <summary>
		/// Gets a DataTable for all the vulnerabilities in the custom group, summarized by day for the given recent threshold period.
		/// </summary>
		/// <param name="groupIdn"></param>
		/// <param name="calcType"></param>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scope_Idn"></param>
		/// <param name="recentThreshold"></param>
		/// <returns></returns>
		public static DataTable GetCustomGroupTrendInfoTable(int groupIdn, ChartData.GroupCalcType calcType, VulnerabilityType type, ViewFilter filter, int scope_Idn, int recentThreshold)
		{
			// A null filter adds no filter SQL. Type All adds no type condition, and any other
			// type is inlined as its number.
			string filterWhere = (filter == null) ? "" : filter.GetSQL();
			string typeClause = "";
			if ( type != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)type);
			}

			string scannedCol = PatchResources.GetString("ColumnHeader.Scanned");
			string repairedCol = PatchResources.GetString("ColumnHeader.Repaired");
			string notscannedCountCol = PatchResources.GetString("ColumnHeader.NotScannedCount");
			string detectedCol = PatchResources.GetString("ColumnHeader.Detected");
			string repairFailuresCol = PatchResources.GetString("ColumnHeader.RepairFailures");

			string vulIdnsInGroupSelectStatement = GetVulIdnsInGroupSelectStatement(groupIdn);

			// A positive scope switches to the scoped trend table and adds an inlined pt.Scope_Idn
			// condition.
			string scopeSelect = "";
			string trendTable = "patchtrend";
			if ( scope_Idn > 0 )
			{
				scopeSelect = string.Format("AND pt.Scope_Idn = {0}", scope_Idn);
				trendTable = "patchtrendScoped";
			}

			// Sums the trend rows of every group vulnerability that also passes the type and view
			// filters, giving one row per logdate in date order. The group subquery lands in {5},
			// the filter's extra tables in {6}, its condition in {7} and the scope condition in
			// {8}. The table name and type clause are joined by concatenation rather than through
			// the format placeholders.
			string sql = string.Format(@"select SUM(pt.scanned) as ""{0}"", SUM(pt.detected) as ""{1}"", SUM(pt.notscannedcount) as ""{2}"", SUM(pt.repaired) as ""{3}"", SUM(pt.repairfailures) as ""{4}"", pt.logdate as XAxis from " + trendTable + @" pt (nolock) " +
				"WHERE pt.Vulnerability_idn in (Select distinct v.vulnerability_idn from vulnerability v (nolock) {6} where v.Vulnerability_idn in ({5}) {7}" + typeClause +
				") {8} AND logDate > ? group by logdate order by logdate"
				,  scannedCol, detectedCol, notscannedCountCol, repairedCol, repairFailuresCol, vulIdnsInGroupSelectStatement, Vulnerability.GetAdditionalTables(filterWhere), filterWhere, scopeSelect);

			// Maximums swaps every "SUM(" for "MAX(", so each date shows the highest
			// single-vulnerability value instead of the total. For example, two vulnerabilities
			// detected on 5 and 3 computers give 8 under Totals and 5 under Maximums.
			if ( calcType == GroupCalcType.Maximums )
			{
				sql = sql.Replace("SUM(", "MAX(");
			}

			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			// The only bound parameter is the start date, now minus recentThreshold days, so 7
			// keeps rows logged within the last week. The comparison is strictly greater than.
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, new object[] { DateTime.Now.AddDays(-1 * recentThreshold) });
			return dt;
		}

		public static DataTable GetCustomGroupStatusTable(int groupIdn, GroupCalcType groupCalcType, VulnerabilityType vulType, ViewFilter filter, int scopeIdn)
		{
			string filterWhere = "";
			string typeClause = "";
			if ( vulType != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)vulType);
			}
			if ( filter != null )
			{
				filterWhere = filter.GetSQL();
			}

			// A group number with no subquery (0, or a negative number other than -1 and -2)
			// returns null before any query runs.
			string vulIdnsInGroupSelectStatement = GetVulIdnsInGroupSelectStatement(groupIdn);
			if ( string.IsNullOrEmpty(vulIdnsInGroupSelectStatement) )
			{
				return null;
			}

			// As in the single-vulnerability status table, a positive scope reads the per-scope
			// counts through the vcs alias.
			string cols = "v.scanned, v.detected, v.repaired, v.repairFailures, v.notscannedCount";
			if ( scopeIdn > 0 )
				cols = cols.Replace("v.", "vcs.");

			string sql = string.Format(@"select " + cols + " from vulnerability v (nolock) {0} {1} where v.vulnerability_idn in ({2}) {3}" + typeClause,
				Vulnerability.AddJoinToScopeCounts(scopeIdn), Vulnerability.GetAdditionalTables(filterWhere), vulIdnsInGroupSelectStatement, filterWhere);
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			// Nothing is bound here; the group subquery, filter and type values are all inlined in
			// the SQL text.
			DataTable dt = DBCache.db.ExecuteDataTable(sql);
			// A group with no matching vulnerabilities returns null rather than a table of zeros.
			if ( dt.Rows.Count < 1 )
			{
				return null;
			}

			// The accumulators start at 0, so under Maximums a null or negative column never lifts
			// a result above 0.
			int scanned = 0;
			int detected = 0;
			int repaired = 0;
			int repairFailures = 0;
			int notScanned = 0;

			foreach ( DataRow dr in dt.Rows )
			{
				RowHelper row = new RowHelper(dr);
				// Totals adds every vulnerability's counts; any other calc type keeps the largest
				// value per column. With two vulnerabilities scanned on 10 and 4 computers, Totals
				// reports 14 and Maximums reports 10.
				if ( groupCalcType == GroupCalcType.Totals )
				{
					scanned += row.GetInt("scanned", 0);
					detected += row.GetInt("detected", 0);
					repaired += row.GetInt("repaired", 0);
					repairFailures += row.GetInt("repairFailures", 0);
					notScanned += row.GetInt("notscannedCount", 0);
				}
				else
				{
					scanned = Math.Max(scanned, row.GetInt("scanned", 0));
					detected = Math.Max(detected, row.GetInt("detected", 0));
					repaired = Math.Max(repaired, row.GetInt("repaired", 0));
					repairFailures = Math.Max(repairFailures, row.GetInt("repairFailures", 0));
					notScanned = Math.Max(notScanned, row.GetInt("notscannedCount", 0));
				}
			}

			DataTable newDt = new DataTable();
			newDt.Columns.Add("ItemName");
			newDt.Columns.Add("ItemValue");
			newDt.Columns.Add("Status");

			DataRow newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Scanned");
			newRow["ItemValue"] = scanned;
			newRow["Status"] = (int)VulnerabilityStatus.Scanned;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Detected");
			newRow["ItemValue"] = detected;
			newRow["Status"] = (int)VulnerabilityStatus.Detected;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Repaired");
			newRow["ItemValue"] = repaired;
			newRow["Status"] = (int)VulnerabilityStatus.Repaired;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.RepairFailures");
			newRow["ItemValue"] = repairFailures;
			newRow["Status"] = (int)VulnerabilityStatus.RepairFailures;
			newDt.Rows.Add(newRow);

			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.NotScannedCount");
			newRow["ItemValue"] = notScanned;
			newRow["Status"] = (int)VulnerabilityStatus.NotScannedCount;
			newDt.Rows.Add(newRow);

			// The extra Total row is notScanned plus scanned and sets no Status value, so its
			// Status cell stays empty. With scanned 14 and not scanned 6 it shows 20.
			newRow = newDt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("ColumnHeader.Total");
			newRow["ItemValue"] = notScanned + scanned;
			newDt.Rows.Add(newRow);

			return newDt;
		}

		/// <summary>
		/// Gets totals for all definitions (patches, security bulletins, custom definitions) that
		/// meet the specified criteria
		/// </summary>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <returns></returns>
		public static DataTable GetVulnerabilitySummaryTable(VulnerabilityType type, ViewFilter filter, int scopeIdn)
		{
			// A filter that returns null SQL is normalized to the empty string, so the later
			// Contains and Format calls always work on text.
			string filterWhere = "";
			if ( filter != null )
			{
				filterWhere = filter.GetSQL();
				if ( filterWhere == null )
				{
					filterWhere = "";
				}
			}

			// The extra tables are computed before the platform branch below adds CVResults. The
			// first three statements therefore use the list without CVResults.
			string additionalTables = Vulnerability.GetAdditionalTables(filterWhere);

			#region SQL Initialization

			// allVulsSql binds the status as its one parameter and is reused for the included,
			// excluded, unassigned and available counts. totalsSql counts every vulnerability with
			// any non-null status.
			string allVulsSql = string.Format(@"select count(distinct(v.vulnerability_idn)) from vulnerability v (nolock) {0}
				WHERE v.Status = ? {1}", additionalTables, filterWhere);
			string totalsSql = string.Format(@"select count(distinct(v.vulnerability_idn)) from vulnerability v (nolock) {0}
				WHERE v.Status is not null {1}", additionalTables, filterWhere);

			// Counts vulnerabilities flagged to scan in the given scope. scopeIdn is inlined, and
			// this query only runs when scopeIdn is positive.
			string availableForScopeSql = string.Format(@"Select count(distinct(v.vulnerability_Idn)) from VulCountsScoped vcs (nolock), vulnerability v (nolock) {0}
				where v.vulnerability_idn = vcs.vulnerability_idn and vcs.scan = 1 AND vcs.Scope_Idn = {1} {2}", additionalTables, scopeIdn, filterWhere);
			string detectedSql = "";
			// When the filter refers to platform columns, CVResults is joined so a detection
			// counts only if its computer's result row has that platform or no platform. This
			// change reaches only detectedCountSql, which is built next.
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().Contains("platform.") )
			{
				additionalTables += ", CVResults (nolock)";
				detectedSql = " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cvd.Computer_Idn";
			}
			// Limits the detected count to computers in scope. When this clause is empty, the
			// unscoped caption is also chosen at the end.
			string scopeClause = GetSingleScopeClause(scopeIdn, "cvd");
			string detectedCountSql = string.Format(@"select count(distinct(cvd.vulnerability_idn)) from CVDetected cvd (nolock), vulnerability v (nolock) {0}
				WHERE cvd.Vulnerability_idn = v.Vulnerability_Idn 
				{1}
				{2}
				{3}", additionalTables, detectedSql, (filterWhere == null) ? "" : filterWhere, scopeClause);

			// The type and client-installer conditions are appended to all four statements, so the
			// counts describe the same set of definitions.
			if ( type != VulnerabilityType.All )
			{
				availableForScopeSql += string.Format(" AND v.Type = {0}", (int)type);
				allVulsSql += string.Format(" AND v.Type = {0}", (int)type);
				detectedCountSql += string.Format(" AND v.Type = {0}", (int)type);
				totalsSql += string.Format(" AND v.Type = {0}", (int)type);
			}

			if ( !UISuppression.ShowClientInstallVulDef() )
			{
				availableForScopeSql += string.Format(" AND v.Type != {0}", (int)VulnerabilityType.ClientPatchInstaller);
				allVulsSql += string.Format(" AND v.Type != {0}", (int)VulnerabilityType.ClientPatchInstaller);
				detectedCountSql += string.Format(" AND v.Type != {0}", (int)VulnerabilityType.ClientPatchInstaller);
				totalsSql += string.Format(" AND v.Type != {0}", (int)VulnerabilityType.ClientPatchInstaller);
			}

			if ( DBCache.db.IsOracle )
			{
				allVulsSql = allVulsSql.Replace("(nolock)", "");
				detectedCountSql = detectedCountSql.Replace("(nolock)", "");
				availableForScopeSql = availableForScopeSql.Replace("(nolock)", "");
				totalsSql = totalsSql.Replace("(nolock)", "");
			}
			#endregion

			// total counts every status, while the next three calls run one statement with
			// different status values bound.
			int total = DBCache.db.ExecuteScalar(totalsSql);

			int allVuls = DBCache.db.ExecuteScalarP(allVulsSql, 0, new object[] { (int)VulnerabilityStatus.Included });
			int availableForScope = 0;
			int excluded = DBCache.db.ExecuteScalarP(allVulsSql, 0, new object[] { (int)VulnerabilityStatus.Excluded });
			int unassigned = DBCache.db.ExecuteScalarP(allVulsSql, 0, new object[] { (int)VulnerabilityStatus.Unassigned });

			// For a positive scope, an Available definition that is already flagged to scan in
			// that scope drops out of the available count. With scope 0, availableForScope stays 0
			// and the available count covers every Available definition.
			string sql = allVulsSql;
			if ( scopeIdn > 0 )
			{
				availableForScope = DBCache.db.ExecuteScalarP(availableForScopeSql);
				sql += string.Format(" and v.vulnerability_idn not in (select vulnerability_idn from VulCountsScoped where scan = 1 AND Scope_Idn = {0})", scopeIdn);
			}
			int available = DBCache.db.ExecuteScalarP(sql, 0, new object[] { (int)VulnerabilityStatus.Available });

			// Counts distinct vulnerabilities detected on at least one computer, after the type,
			// filter, platform and scope conditions.
			int all = DBCache.db.ExecuteScalar(detectedCountSql);

			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("Status");

			DataRow newRow = dt.NewRow();

			newRow["ItemName"] = PatchResources.GetString("Vulnerability.AllItems");
			newRow["ItemValue"] = total;
			newRow["Status"] = (int)VulnerabilityStatus.All;
			dt.Rows.Add(newRow);

			newRow = dt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("VulnerabilityStatus.Included");
			newRow["ItemValue"] = allVuls;
			newRow["Status"] = (int)VulnerabilityStatus.Included;
			dt.Rows.Add(newRow);

			newRow = dt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("Vulnerability.Excluded");
			newRow["ItemValue"] = excluded;
			newRow["Status"] = (int)VulnerabilityStatus.Excluded;
			dt.Rows.Add(newRow);

			newRow = dt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("Vulnerability.Unassigned");
			newRow["ItemValue"] = unassigned;
			newRow["Status"] = (int)VulnerabilityStatus.Unassigned;
			dt.Rows.Add(newRow);

			// Whether the scan-in-scope row appears depends on GlobalBiz.CurrentScopeIdn. Its
			// value is the count computed from the scopeIdn argument.
			if ( GlobalBiz.CurrentScopeIdn > 0 )
			{
				newRow = dt.NewRow();
				newRow["ItemName"] = PatchResources.GetString("Vulnerability.ScanCurrentScope");
				newRow["ItemValue"] = availableForScope;
				newRow["Status"] = (int)VulnerabilityStatus.EvaluateInCurrentScope;
				dt.Rows.Add(newRow);
			}

			newRow = dt.NewRow();
			newRow["ItemName"] = PatchResources.GetString("Vulnerability.Available");
			newRow["ItemValue"] = available;
			newRow["Status"] = (int)VulnerabilityStatus.Available;
			dt.Rows.Add(newRow);

			newRow = dt.NewRow();
			// The caption switches to the scoped wording whenever a scope clause was applied to
			// the detected count.
			newRow["ItemName"] = PatchResources.GetString((string.IsNullOrEmpty(scopeClause) ? "Vulnerability.Detected" : "Vulnerability.DetectedScoped"));
			newRow["ItemValue"] = all;
			newRow["Status"] = (int)VulnerabilityStatus.Detected;
			dt.Rows.Add(newRow);

			//return our dataTable
			return dt;
		}

		/// <summary>
		/// Gets a DataTable of computers that have the most vulnerabilities
		/// </summary>
		/// <param name="parameters">Available parameters: 
		/// scopeIdn or scope - (int)
		/// vulType - (int cast VulnerabilityType)
		/// severity - (string, any or all of 0-8)
		/// platform - (string, any or all of the known platform classifications)</param>
		/// <returns></returns>
		public static DataTable GetTableForComputersWithMostVulnerabilities(NameValueList parameters)
		{
			// A missing vulType reads as 0 and is cast straight to VulnerabilityType.
			VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);

			// scopeIdn takes precedence over scope. A value of 2 is turned into 0, so that request
			// runs unscoped, like a missing scope.
			int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
			if ( scopeIdn == 2 )
				scopeIdn = 0;
			ViewFilter filter = CreateViewFilterFromParameters(parameters);
			DataTable dt = GetComputersWithMostVulnerabilities(type, filter, scopeIdn);
			// Renames the key column to ldapi_key for callers that look up rows by that name. The
			// SQL always returns Computer_Idn, so IndexOf finds it.
			int index = dt.Columns.IndexOf("Computer_Idn");
			dt.Columns[index].ColumnName = "ldapi_key";
			return dt;
		}

		/// <summary>
		/// Builds a ViewFilter from the severity and platform parameters
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		internal static ViewFilter CreateViewFilterFromParameters(NameValueList parameters)
		{
			// Each character of the severity string is read as one digit, so "137" means
			// severities 1, 3 and 7. Non-digit characters and the digit 9 are skipped, and a
			// repeated digit is passed to Add again.
			string severity = parameters.GetSetting("severity", parameters.GetSetting("severities", ""));
			ViewFilter filter = new ViewFilter();
			if ( !string.IsNullOrEmpty(severity) )
				for ( int i = 0; i < severity.Length; i++ )
				{
					int severityLevel = -1;
					if ( int.TryParse(severity[i].ToString(), out severityLevel) && severityLevel >= 0 && severityLevel <= 8 )
					{
						filter.IncludedSeverities.Add(severityLevel);
					}
				}

			// Platforms are split on commas and added without trimming or checks, so "a, b" adds
			// "a" and " b". An empty piece from a doubled comma is added too.
			string platform = parameters.GetSetting("platform", parameters.GetSetting("OS", ""));
			if ( !string.IsNullOrEmpty(platform) )
			{
				foreach ( string s in platform.Split(new char[] { ',' }) )
				{
					filter.IncludedPlatforms.Add(s);
				}
			}
			return filter;
		}


		/// <summary>
		/// Gets a DataTable of computers that have the most vulnerabilities
		/// </summary>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <returns></returns>
		public static DataTable GetComputersWithMostVulnerabilities(VulnerabilityType type, ViewFilter filter, int scopeIdn)
		{
			string typeClause = "";
			string filterWhere = "";

			if ( filter != null )
			{
				filterWhere = filter.GetSQL();
			}

			if ( type != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)type);
			}

			string additionalTables = Vulnerability.GetAdditionalTables(filterWhere);
			// Platform filters join CVResults on the same computer as the detection, so a
			// detection counts only when that computer's scan result has a matching platform or
			// none.
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().Contains("platform.") )
			{
				additionalTables += ", CVResults (nolock)";
				typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cvd.Computer_Idn";
			}

			// ItemValue counts distinct detection rows per computer. Ties on the count are broken
			// alphabetically by display name, and the scope clause filters on the detection's
			// computer.
			string sql = string.Format(@"Select distinct c.DisplayName as ItemName, 
			(count (distinct (cvd.CVDetected_Idn))) as ItemValue,
			c.Computer_Idn
			from Computer c (nolock), CVDetected cvd (nolock), Vulnerability v (nolock) 
			{0}
			WHERE c.Computer_Idn = cvd.Computer_Idn AND v.Vulnerability_Idn = cvd.Vulnerability_Idn
			{1}
			{2}
			{3}
			group by c.DisplayName, c.Computer_Idn
			order by ItemValue desc, c.DisplayName", additionalTables, 
					(filterWhere == null) ? "" : filterWhere, typeClause, GetSingleScopeClause(scopeIdn, "cvd"));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			DataTable dt = DBCache.db.ExecuteDataTable(sql);

			return dt;
		}

		/// <summary>
		/// report on computer's vulnerabilities: DataTable of vulnerabilities detected on an individual computer
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public static DataTable GetDataTableOfVulnerabilitiesForComputer(NameValueList parameters)
		{
			VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);
			ViewFilter filter = CreateViewFilterFromParameters(parameters);
			// computerIdn is tried first, then id. A value of 0 is accepted; only a negative
			// value, including the -1 default when neither key is set, throws.
			int computerIdn = parameters.GetSettingInt("computerIdn", -1);
			if ( computerIdn < 0 )
			{
				computerIdn = parameters.GetSettingInt("id", -1);
			}
			if ( computerIdn < 0 )
			{
				throw new System.ApplicationException("Required parameter 'computerIdn' was not specified");
			}
			return GetDataTableOfVulnerabilitiesForComputerWithPaging(computerIdn, type, filter);
		}

		public static DataTable GetDataTableOfVulnerabilitiesForComputerWithPaging(Int32 computerIdn, VulnerabilityType vulType, ViewFilter _filter,
			string sortBy=null, int skip=0, int top=0)
		{
			// The computer number is inlined into a subquery over its detections, and the filter's
			// SQL is appended right after it, so that text must begin with its own AND, as it does
			// wherever filter SQL is appended in this class.
			string computerJoin = string.Format(" AND v.Vulnerability_Idn in (select vulnerability_Idn from CVDetected where Computer_Idn = {0})", computerIdn);
			if ( _filter != null )
			{
				computerJoin += _filter.GetSQL();
			}

			// All statuses are requested, and the sort, skip and top values pass through
			// unchanged; skip 0 and top 0 are the defaults.
			return Vulnerability.GetVulnerabilitiesDataTable( Vulnerability.Statuses.All, vulType, computerJoin,
				0, sortBy, skip, top);
		}

		/// <summary>
		/// Constructs the SQL that returns all the various computer idns that are vulnerable for a given vuln severity level
		/// </summary>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <param name="getCountOrComputerIdns"></param>
		/// <param name="whichSeverity"></param>
		/// <returns></returns>
		public static string GetVulnerableDevicesForSeveritySql(VulnerabilityType type, ViewFilter filter, int scopeIdn, VulnerableDevicesSelectWhat getCountOrComputerIdns, int whichSeverity)
		{
			string listType = null;
			// Count returns one ItemValue number. ComputerIdns, and any other value through the
			// default branch, return a distinct list of computer numbers that can serve as a
			// subquery.
			switch ( getCountOrComputerIdns )
			{
				case VulnerableDevicesSelectWhat.Count:
					listType = "count (distinct c.Computer_Idn) as ItemValue";
					break;
				case VulnerableDevicesSelectWhat.ComputerIdns:
				default:
					listType = "distinct c.Computer_Idn";
					break;
			}
			// A null filter is replaced by ViewFilter.AllItems before its SQL is read.
			if ( filter == null )
				filter = ViewFilter.AllItems;
			string typeClause = "";
			string filterWhere = "";
			if ( filter != null )
			{
				filterWhere = filter.GetSQL();
			}

			if ( type != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)type);
			}
			string additionalTables = Vulnerability.GetAdditionalTables(filterWhere);
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().Contains("platform.") )
			{
				additionalTables += ", CVResults (nolock)";
				typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cvd.Computer_Idn";
			}

			// The severity is inlined, so each severity needs its own statement. Placeholder {5}
			// is the select list chosen above and {4} is the scope clause on cvd.
			string sql = string.Format(@"select {5} from Computer c (nolock), cvdetected cvd (nolock), vulnerability v (nolock) {1} where c.Computer_Idn = cvd.Computer_Idn and v.Vulnerability_Idn = cvd.Vulnerability_Idn and v.Severity = {0} {2} {3} {4}",
				whichSeverity, additionalTables, (filterWhere == null) ? "" : filterWhere, typeClause, GetSingleScopeClause(scopeIdn, "cvd"), listType);
			return sql;
		}

		/// <summary>
		/// Gets a DataTable of vulnerable device counts, broken down by Vulnerability Severity value
		/// </summary>
		/// <param name="parameters">Available parameters: 
		/// scopeIdn or scope - (int)
		/// vulType - (int cast VulnerabilityType)
		/// severity - (string, any or all of 0-8)
		/// platform - (string, any or all of the known platform classifications)</param>
		/// <returns></returns>
		public static DataTable GetDataTableForVulnerableDeviceCountBySeverity(NameValueList parameters)
		{
			VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);
			int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
			if ( scopeIdn == 2 )
				scopeIdn = 0;
			ViewFilter filter = CreateViewFilterFromParameters(parameters);
			return GetVulnerableDeviceCountBySeverity(type, filter, scopeIdn);
		}

		/// <summary>
		/// Gets a DataTable of vulnerable device counts, broken down by Vulnerability Severity value
		/// </summary>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <returns></returns>
		public static DataTable GetVulnerableDeviceCountBySeverity(VulnerabilityType type, ViewFilter filter, int scopeIdn)
		{
			// A null filter becomes ViewFilter.AllItems so its IncludedSeverities list can be read
			// below.
			if ( filter == null )
				filter = ViewFilter.AllItems;

			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName", typeof(string));
			dt.Columns.Add("ItemValue", typeof(int));
			dt.Columns.Add("Id", typeof(int));
			dt.Columns.Add("Severity", typeof(int));
			
			// Walks the severity enum from SeverityServicePack while its number is below 7,
			// running one count query per severity. An empty severity list in the filter gives
			// every severity a row; otherwise only the listed severities get one.
			for ( Vulnerability.SeverityEnum iSev = Vulnerability.SeverityEnum.SeverityServicePack; (int)iSev < 7; iSev++ )
			{
				if ( filter.IncludedSeverities.Count <= 0  ||  filter.ContainsSeverity((int)iSev) )
				{
					string sql = GetVulnerableDevicesForSeveritySql(type, filter, scopeIdn, VulnerableDevicesSelectWhat.Count, (int)iSev);
					int deviceCountForThisSeverity = DBCache.db.ExecuteScalar(sql);
					DataRow dr = dt.NewRow();
					// Id and Severity both hold the severity number.
					dr["ItemName"] = Vulnerability.SeverityAsString((int)iSev);
					dr["ItemValue"] = deviceCountForThisSeverity;
					dr["Severity"] = (int)iSev;
					dr["Id"] = (int)iSev;
					dt.Rows.Add(dr);
				}
			}

			return dt;
		}

		/// <summary>
		/// Gets a DataTable of most detected vulnerabilities (for the email charts)
		/// </summary>
		/// <param name="parameters">Available parameters:
		/// scopeIdn or scope - (int)
		/// vulType - (int cast VulnerabilityType)
		/// severity - (string, any or all of 0-8)
		/// platform - (string, any or all of the known platform classifications)</param>
		/// <returns></returns>
		public static DataTable GetDataTableForMostDetectedVulnerabilities(NameValueList parameters)
		{
			VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);
			ViewFilter filter = CreateViewFilterFromParameters(parameters);
			int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
			if ( scopeIdn == 2 )
				scopeIdn = 0;

			DataTable dt = GetMostDetectedVulnerabilities(type, filter, scopeIdn);
			// Renames the key column to ldapi_key; the SQL always returns Vulnerability_Idn.
			int index = dt.Columns.IndexOf("Vulnerability_Idn");
			dt.Columns[index].ColumnName = "ldapi_key";
			return dt;
		}

		/// <summary>
		/// Gets a DataTable of most detected vulnerabilities (for the charts)
		/// </summary>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <returns></returns>
		public static DataTable GetMostDetectedVulnerabilities(VulnerabilityType type, ViewFilter filter, int scopeIdn)
		{
			string typeClause = "";
			string filterWhere = "";
			if ( filter != null )
			{
				filterWhere = filter.GetSQL();
			}
			if ( type != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)type);
			}

			string additionalTables = Vulnerability.GetAdditionalTables(filterWhere);
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().Contains("platform.") )
			{
				additionalTables += ", CVResults (nolock)";
				typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cvd.Computer_Idn";
			}

			// ItemValue is the number of distinct computers on which each vulnerability is
			// detected. Ties are ordered by Vul_ID.
			string sql = string.Format(@"Select distinct v.Vul_ID as ItemName, v.Vulnerability_Idn,
			(count (distinct (cvd.Computer_idn))) as ItemValue 
			from Computer c (nolock), CVDetected cvd (nolock), Vulnerability v (nolock) 
			{0}
			WHERE c.Computer_Idn = cvd.Computer_Idn AND v.Vulnerability_Idn = cvd.Vulnerability_Idn
			{1}
			{2}
			{3}
			group by v.Vul_ID, v.Vulnerability_Idn
			order by ItemValue desc, v.Vul_ID", additionalTables, (filterWhere == null) ? "" : filterWhere, typeClause, GetSingleScopeClause(scopeIdn, "cvd"));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			DataTable dt = DBCache.db.ExecuteDataTable(sql);

			return dt;
		}

		/// <summary>
		/// Gets DataTable of the counts of all detected definitions, organized by severity
		/// </summary>
		/// <param name="type"></param>
		/// <param name="currentFilter"></param>
		/// <param name="scopeIdn"></param>
		/// <returns></returns>
		public static DataTable GetDetectedDefinitionCountsBySeverity(VulnerabilityType type, ViewFilter currentFilter, int scopeIdn)
		{
			string typeClause = "";
			if ( type != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)type);
			}

			string filterWhere = (currentFilter == null) ? "" : currentFilter.GetSQL();

			string additionalTables = Vulnerability.GetAdditionalTables(filterWhere);
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().Contains("platform.") )
			{
				additionalTables += ", CVResults (nolock)";
				typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cvd.Computer_Idn";
			}

			// The severity is a bound parameter here, so this one statement is reused for each
			// severity from 0 to 6.
			string detectedCountSql = string.Format(@"select count(distinct(cvd.vulnerability_idn)) from CVDetected cvd (nolock), vulnerability v (nolock) 
				{0}
				WHERE cvd.Vulnerability_Idn = v.Vulnerability_Idn and v.Severity = ? 
				{1}
				{2}
				{3}",
				additionalTables, typeClause, (filterWhere == null) ? "" : filterWhere, GetSingleScopeClause(scopeIdn, "cvd"));
			if ( DBCache.db.IsOracle )
			{
				detectedCountSql = detectedCountSql.Replace("(nolock)", "");
			}

			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("Severity");
			for ( int i = 0; i < 7; i++ )
			{
				// A severity gets a row when there is no filter, when the filter's list is null or
				// empty, or when ContainsSeverity accepts it.
				if ( currentFilter == null || currentFilter.ContainsSeverity(i) || currentFilter.IncludedSeverities == null || currentFilter.IncludedSeverities.Count == 0 )
				{
					int severityCount = DBCache.db.ExecuteScalarP(detectedCountSql, 0, new object[] { i });
					DataRow dr = dt.NewRow();
					dr["ItemName"] = Vulnerability.SeverityAsString(i);
					dr["ItemValue"] = severityCount;
					dr["Severity"] = i;
					dt.Rows.Add(dr);
				}
			}

			return dt;
		}


		/// <summary>
		/// Gets a DataTable of computers with most Device action failures
		/// </summary>
		/// <param name="parameters">Some parameters you can use: 
		/// scopeIdn or scope - (int)
		/// vulType - (int cast VulnerabilityType)
		/// severity - (string, any or all of 0-8)
		/// platform - (string, any or all of the known platform classifications)
		/// recentThreshold (Int32, number of days) </param>
		/// <returns></returns>
		public static DataTable GetDataTableForDevicesWithMostRepairFailures(NameValueList parameters)
		{
			VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);
			int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
			if ( scopeIdn == 2 )
				scopeIdn = 0;
			// recentThreshold defaults to 30 days. Passing true to GetMostActiveComputersRecent
			// limits the counts to failure actions.
			int recentThreshold = parameters.GetSettingInt("recentThreshold", 30);
			ViewFilter filter = CreateViewFilterFromParameters(parameters);
			DataTable dt = GetMostActiveComputersRecent(type, true, filter, scopeIdn, recentThreshold);
			int index = dt.Columns.IndexOf("Computer_Idn");
			dt.Columns[index].ColumnName = "ldapi_key";
			return dt;
		}


		/// <summary>
		/// Gets a DataTable of computers with most recent actions (failures only if failuresOnly is true)
		/// </summary>
		/// <param name="type"></param>
		/// <param name="failuresOnly"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <param name="recentThreshold"></param>
		/// <returns></returns>
		public static DataTable GetMostActiveComputersRecent(VulnerabilityType type, bool failuresOnly, ViewFilter filter, int scopeIdn, int recentThreshold)
		{
			string filterWhere = "";
			string typeClause = "";
			if ( filter != null )
				filterWhere = filter.GetSQL();

			// Without a specific type, only patch history types below 10 are counted.
			if ( type != VulnerabilityType.All )
				typeClause = string.Format(" AND ph.Type = {0}", (int)(type));
			else
				typeClause = " AND ph.Type < 10";
			// Failures are the action codes in this fixed list; the same list is repeated in
			// GetMostActiveDefinitionsRecent.
			if ( failuresOnly )
				typeClause += " AND ph.ActionCode in (0,1,3,4,6,8,23)";

			string additionalTables = "";
			// Filter conditions need vulnerability columns, so history rows are joined to Patch by
			// UniqueFilename and then to vulnerability. Platform filters also bring in the
			// platform tables and CVResults for the history row's computer. Without a filter, none
			// of these tables are joined.
			if ( !string.IsNullOrEmpty(filterWhere) )
			{
				additionalTables += ", vulnerability v (nolock), Patch p (nolock)";
				typeClause += " AND ph.Patch = p.UniqueFilename and p.Vulnerability_Idn = v.Vulnerability_Idn";
				if ( filterWhere.ToLower().IndexOf("platform.") >= 0 )
				{
					additionalTables += ",platform (nolock), PatchToPlatform p2p (nolock), CVResults (nolock)";
					typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = c.Computer_Idn";
				}

			}

			// Counts distinct history rows per computer whose ActionDate is after now minus
			// recentThreshold days, the only bound parameter. The scope clause filters on the
			// computer itself.
			string sql = string.Format(@"Select distinct c.DisplayName as ItemName, c.Computer_Idn,
		(count (distinct(ph.PatchHistory_Idn))) as ItemValue 
		from Computer c (nolock), patchhistory ph (nolock)
		{0}
		WHERE c.Computer_Idn = ph.Computer_Idn
		AND ph.ActionDate > ? 
		{1}
		{2}
		{3}
		group by c.DisplayName, c.Computer_Idn
		order by ItemValue desc", additionalTables, (filterWhere == null) ? "" : filterWhere, typeClause, GetSingleScopeClause(scopeIdn, "c"));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, new object[] { DateTime.Now.AddDays(-1 * recentThreshold) });

			return dt;
		}


		/// <summary>
		/// Gets a DataTable of definitions that have the most action failures
		/// </summary>
		/// <param name="parameters">Some parameters you can use: 
		/// scopeIdn or scope - (int)
		/// vulType - (int cast VulnerabilityType)
		/// severity - (string, any or all of 0-8)
		/// platform - (string, any or all of the known platform classifications)
		/// recentThreshold (Int32, number of days) </param>
		/// <returns></returns>
		public static DataTable GetDataTableForMostFailedDefinitions(NameValueList parameters)
		{
			VulnerabilityType type = (VulnerabilityType)parameters.GetSettingInt("vulType", 0);
			int scopeIdn = parameters.GetSettingInt("scopeIdn", parameters.GetSettingInt("scope", 0));
			if ( scopeIdn == 2 )
				scopeIdn = 0;
			int recentThreshold = parameters.GetSettingInt("recentThreshold", 30);
			ViewFilter filter = CreateViewFilterFromParameters(parameters);
			// Passes false, which selects the failure action codes.
			return GetMostActiveDefinitionsRecent(type, false, filter, scopeIdn, recentThreshold);
		}

		/// <summary>
		/// Gets a DataTable of definitions that have the most action failures (if trueForSucceededFalseForFailures is true returns definitions with the most action successes)
		/// </summary>
		/// <param name="type"></param>
		/// <param name="trueForSucceededFalseForFailures"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <param name="recentThreshold"></param>
		/// <returns></returns>
		public static DataTable GetMostActiveDefinitionsRecent(VulnerabilityType type, bool trueForSucceededFalseForFailures, ViewFilter filter, int scopeIdn, int recentThreshold)
		{
			string typeClause = "";
			string filterWhere = "";
			if ( filter != null )
				filterWhere = filter.GetSQL();

			if ( type != VulnerabilityType.All )
				typeClause = string.Format(" AND v.Type = {0}", (int)(type));

			string actionCodes_Failures = "0,1,3,4,6,8,23";
			string actionCodes_Successes = "2,5,7,9,24";
			// true selects the success codes and false the failure codes. The history type is
			// always limited to values below 10.
			typeClause += " AND ph.Type < 10 AND ph.ActionCode in (" + (trueForSucceededFalseForFailures ? actionCodes_Successes : actionCodes_Failures) + ")";

			string additionalTables = "";
			// Patch and vulnerability are always joined in this query, so only the platform case
			// adds tables.
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().IndexOf("platform.") >= 0 )
			{
				additionalTables = ",platform (nolock), PatchToPlatform p2p (nolock), CVResults (nolock)";
				typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = c.Computer_Idn";
			}

			// Counts distinct history rows per vulnerability within the recent window, from most
			// to fewest.
			string sql = string.Format(@"Select distinct v.Vul_ID as ItemName, v.Vulnerability_Idn,
			(count (distinct(ph.PatchHistory_Idn))) as ItemValue 
			from Computer c (nolock), patchhistory ph (nolock), vulnerability v (nolock)
			, Patch p (nolock)
			{0}
			WHERE c.Computer_Idn = ph.Computer_Idn AND ph.Patch = p.UniqueFilename and p.Vulnerability_Idn = v.Vulnerability_Idn
			AND ph.ActionDate > ? 
			{1}
			{2}
			{3}
			group by v.Vul_ID, v.Vulnerability_Idn
			order by ItemValue desc", additionalTables, (filterWhere == null) ? "" : filterWhere, typeClause, GetSingleScopeClause(scopeIdn, "c"));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			DataTable dt = DBCache.db.ExecuteDataTableP(sql, new object[] { DateTime.Now.AddDays(-1 * recentThreshold) });

			return dt;
		}

		#region Scan & Compliance chart
		/// <summary>
		/// Returns the number of computers out of compliance
		/// </summary>
		/// <returns>The count.</returns>
		private static int GetNumberOfOutOfComplianceComputers(VulnerabilityType type, ViewFilter filter, int scopeIdn)
		{
			string filterWhere = "";
			string typeClause = "";
			if ( filter != null )
			{
				filterWhere = filter.GetSQL();
			}

			if ( type != VulnerabilityType.All )
			{
				typeClause = string.Format(" AND v.Type = {0}", (int)type);
			}

			string additionalTables = Vulnerability.GetAdditionalTables(filterWhere);
			if ( !string.IsNullOrEmpty(filterWhere) && filterWhere.ToLower().Contains("platform.") )
			{
				additionalTables += ", CVResults (nolock)";
				typeClause += " AND (CVResults.Platform_Idn = Platform.Platform_Idn OR CVResults.Platform_Idn is null) AND CVResults.Computer_Idn = cvd.Computer_Idn";
			}

			// Counts the computers with at least one detected vulnerability flagged Compliance =
			// 1, under the type, filter and scope conditions.
			string sql = string.Format(@"select count(distinct(cvd.computer_Idn)) from CVDetected cvd (nolock), vulnerability v (nolock) 
				{0}
				WHERE cvd.Vulnerability_Idn = v.Vulnerability_Idn and v.Compliance = 1
				{1}
				{2}
				{3}",
				additionalTables, typeClause, (filterWhere == null) ? "" : filterWhere, GetSingleScopeClause(scopeIdn, "cvd"));
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}
			int count = DBCache.db.ExecuteScalar(sql);
			return count;
		}

		private static int GetNumberOfRecentlyScannedComputers(VulnerabilityType type, ViewFilter filter, int scopeIdn, int recentThreshold, bool recentOrNotRecent)
		{
			// The base count joins each computer to its scan result rows and their platform.
			// Further conditions are appended to it as text.
			string sql = @"select count(distinct(c.computer_idn)) from Computer c (nolock), CVResults cvr (nolock), Platform p (nolock) WHERE 
				cvr.Computer_Idn = c.Computer_Idn AND cvr.Platform_Idn = p.Platform_Idn";

			// Platform names are quoted through PrepToString and inlined into an IN list. The
			// trailing comma is trimmed before the list is closed.
			if ( filter != null && filter.IncludedPlatforms != null && filter.IncludedPlatforms.Count > 0 )
			{
				sql += @"
AND p.FilePrefix in (";
				foreach ( string platform in filter.IncludedPlatforms )
				{
					sql += DBCache.db.PrepToString(platform) + ",";
				}
			   sql = sql.TrimEnd(',')+ ") ";

			}

			ArrayList al = new ArrayList();
			bool first = true;
			// Each date column in CVResults.dateEntryMappings whose type matches, or every column
			// for type All, adds one condition with a ? and one copy of the cutoff date to al.
			// This keeps markers and parameters in step.
			foreach ( DateDictionaryEntry item in CVResults.dateEntryMappings )
			{
				if ( item.Type == type || type == VulnerabilityType.All )
				{
					// Recently scanned means any matched column is on or after the cutoff, so the
					// conditions are ORed inside one parenthesized group. With two matched columns
					// this becomes "AND (colA >= ? OR colB >= ?)".
					if ( recentOrNotRecent )
					{
						if ( first )
						{
							sql += @"
AND (";
							first = false;
						}
						else
						{
							sql += @"
OR ";
						}
						sql += string.Format("{0} >= ?", item.DBColumnName);
					}
					else
					{
						// Not recently scanned means every matched column is before the cutoff,
						// each ANDed on its own. For type All a null column also qualifies, so a
						// computer never scanned for one type is not excluded by that column.
						sql += @"
AND ";
						if ( type == VulnerabilityType.All )
						{
							sql += string.Format("({0} < ? OR {0} is NULL)", item.DBColumnName);
						}
						else
						{
							sql += string.Format("{0} < ?", item.DBColumnName);
						}
					}
					// The same cutoff is used for every column: now minus recentThreshold days.
					al.Add(DateTime.Now.AddDays(-1 * recentThreshold));
				}
			}

			// Closes the OR group opened at the first matched column.
			if ( recentOrNotRecent )
			{
				sql += " ) ";
			}

			sql += GetSingleScopeClause(scopeIdn, "c");

			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}

			int count = DBCache.db.ExecuteScalarP(sql, al.ToArray());
			return count;
		}

		private static int GetNumberOfNeverScannedComputers(VulnerabilityType type, ViewFilter filter, int scopeIdn)
		{
			string nonNullColumnSql = "";
			// For a specific type, the first mapping of that type supplies the column, and a
			// computer counts as never scanned when it has no CVResults row with that column set.
			// For type All, any CVResults row at all counts as scanned.
			if ( type != VulnerabilityType.All )
			{
				foreach ( DateDictionaryEntry item in CVResults.dateEntryMappings )
				{
					if ( item.Type == type )
					{
						nonNullColumnSql += string.Format(" WHERE {0} is not NULL", item.DBColumnName);
						break;
					}
				}
			}

			string sql = string.Format(@"select count(distinct(c.Computer_Idn)) from Computer c (nolock) where c.Computer_idn NOT in (Select Computer_Idn from CVResults{0})", nonNullColumnSql);
			// The scope clause is appended after the subquery's closing parenthesis, so it filters
			// the outer computer alias c.
			sql += GetSingleScopeClause(scopeIdn, "c");
			if ( DBCache.db.IsOracle )
			{
				sql = sql.Replace("(nolock)", "");
			}

			int count = DBCache.db.ExecuteScalar(sql);
			return count;
		}

		/// <summary>
		/// Gets the number of computers that are patched up to date, as well as the total count
		/// </summary>
		/// <param name="type"></param>
		/// <param name="filter"></param>
		/// <param name="scopeIdn"></param>
		/// <param name="recentThreshold"></param>
		/// <returns></returns>
		public static DataTable GetScanAndComplianceSummary(VulnerabilityType type, ViewFilter filter, int scopeIdn, int recentThreshold)
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("RowType");

			// Rows come in a fixed order: recently scanned, not recently scanned, their sum, out
			// of compliance, never scanned. The first three rows carry the same RowType value.
			int totalReporting = GetNumberOfRecentlyScannedComputers(type, filter, scopeIdn, recentThreshold, true);
			DataRow dr = dt.NewRow();
			dr["ItemName"] = PatchResources.GetString("ChartCaption.RecentlyScanned");
			dr["ItemValue"] = totalReporting;
			dr["RowType"] = (int)ScanAndComplianceSummaryRowType.NotRecentlyScanned;
			dt.Rows.Add(dr);

			int totalNotReportingCompliance = GetNumberOfRecentlyScannedComputers(type, filter, scopeIdn, recentThreshold, false);
			dr = dt.NewRow();
			dr["ItemName"] = PatchResources.GetString("ChartCaption.NotRecentlyScanned");
			dr["ItemValue"] = totalNotReportingCompliance;
			dr["RowType"] = (int)ScanAndComplianceSummaryRowType.NotRecentlyScanned;
			dt.Rows.Add(dr);


			// The total reporting row is the sum of the first two counts; for example, 80 recent
			// and 15 stale give 95. Never-scanned computers are not included.
			totalReporting += totalNotReportingCompliance;
			dr = dt.NewRow();
			dr["ItemName"] = PatchResources.GetString("ChartCaption.TotalReporting");
			dr["ItemValue"] = totalReporting;
			dr["RowType"] = (int)ScanAndComplianceSummaryRowType.NotRecentlyScanned;
			dt.Rows.Add(dr);


			int totalOutOfCompliance = GetNumberOfOutOfComplianceComputers(type, filter, scopeIdn);
			dr = dt.NewRow();
			dr["ItemName"] = PatchResources.GetString("ChartCaption.OutOfCompliance");
			dr["ItemValue"] = totalOutOfCompliance;
			dr["RowType"] = (int)ScanAndComplianceSummaryRowType.Compliance;
			dt.Rows.Add(dr);

			// The same local variable is reused to hold the never-scanned count.
			totalNotReportingCompliance = GetNumberOfNeverScannedComputers(type, filter, scopeIdn);
			dr = dt.NewRow();
			dr["ItemName"] = PatchResources.GetString("ChartCaption.NeverScanned");
			dr["ItemValue"] = totalNotReportingCompliance;
			dr["RowType"] = (int)ScanAndComplianceSummaryRowType.NeverScanned;
			dt.Rows.Add(dr);

			return dt;
		}

		#endregion

		/// <summary>
		/// Gets a DataTable populated with CrowdStrike device statistics
		/// </summary>
		public static DataTable GetCrowdStrikeDevicesTable(int devicesWithActionNeededCount, int devicesOkCount)
		{
			// Builds a two-row table with index 0 and 1 from counts the caller supplies; no query
			// runs.
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName");
			dt.Columns.Add("ItemValue");
			dt.Columns.Add("index");
			dt.Rows.Add(new object[] { PatchResources.GetString("DeviceStatus.ActionNeeded"), devicesWithActionNeededCount, 0 });
			dt.Rows.Add(new object[] { PatchResources.GetString("DeviceStatus.OK"), devicesOkCount, 1 });
			return dt;
		}

		#endregion

		/// <summary>
		/// Chooses how per-vulnerability counts combine across a group: Totals adds them and
		/// Maximums keeps the largest, both in the trend query and in the status table.
		/// </summary>
		public enum GroupCalcType : int
		{
			Totals = 0,
			Maximums = 1,
		}

		/// <summary>
		/// Values written to the RowType column of the scan and compliance summary.
		/// </summary>
		public enum ScanAndComplianceSummaryRowType : int
		{
			Compliance = 0,
			NotRecentlyScanned = 1,
			NeverScanned = 2,
		}

		/// <summary>
		/// Chooses the select list built by GetVulnerableDevicesForSeveritySql: a single count or a
		/// list of computer numbers.
		/// </summary>
		public enum VulnerableDevicesSelectWhat : int
		{
			Count = 0,
			ComputerIdns = 1,
		}
	}
}

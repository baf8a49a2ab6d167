/*
 * Records and reads daily snapshots of device counts in the DeviceCounts table, either unscoped
 * (null Scope_Idn) or per scope: total devices, inventory-scanned and vulnerability-scanned
 * devices, and how many of each were scanned within a recent-scan threshold of days. TakeSnapshot
 * prunes old rows and then runs the DataStrings snapshot queries, once unscoped and once scoped.
 * GetTrendInfoAsTable calls it first when no snapshot exists from today. The other methods shape
 * live or stored counts into DataTables for charts: up-to-date against not, operating-system
 * breakdowns, trends, and percent change since each daysBack offset, each row tagged with an ARGB
 * colour.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using System.Data;
using Newtonsoft.Json;
using System.Drawing;

namespace CyviVia.ManagementSuite.Data
{
	public class DeviceCounts : DBSaveable
	{
		/// <summary>
		/// INVENTORY and Inventory alias HWLastScanDate, and VULSCAN and Vulscan alias
		/// VALastScanDate, so either spelling picks the same scan-date column.
		/// </summary>
		public enum ScanTypeEnum { HWLastScanDate, SWLastScanDate, VALastScanDate, SpywareLastScanDate, SecurityLastScanDate, UpdateLastScanDate, UserDefinedLastScanDate, BlockedLastScanDate, PatchSWLastScanDate, PatchDriversLastScanDate, PatchAVLastScanDate, ComplianceLastScanDate, SWPackageLastScanDate,
			INVENTORY = HWLastScanDate, Inventory = HWLastScanDate, VULSCAN = VALastScanDate, Vulscan = VALastScanDate };
		/// <summary>
		/// Day offsets, largest first, at which the trend and percent-change tables look for
		/// historical snapshots.
		/// </summary>
		public static readonly int[] daysBack = { 90, 60, 30, 14, 7 };
		/// <summary>
		/// Nullable so a NULL column loads; the int properties below read null as 0.
		/// </summary>
		[EColumn] protected int? totalInvUpToDate = 0;
		[EColumn] protected int? totalInv = 0;
		[EColumn] protected int? totalVulscanUpToDate = 0;
		[EColumn] protected int? totalVulscan = 0;
		[EColumn] protected int? total = 0;

		/// <summary>
		/// Null for the unscoped snapshot, otherwise the scope whose devices were counted.
		/// </summary>
		[EColumn]
		public int? Scope_Idn;
		[EColumn]
		public DateTime LogDate;

		public static int RecentScanThreshold
		{
			get
			{
				// Read from DBCache core data, with the lambda supplying the RecentScanThreshold
				// patch setting (default 30 days) as fallback.
				int ret = DBCache.GetCoreDataItem("RecentScanThreshold", () => PatchSettings.GetIntValue("RecentScanThreshold", 30));
				return ret;
			}
			set
			{
				DBCache.SetCoreDataItem("RecentScanThreshold", value);
			}
		}

		public static void PurgeAll()
		{
			DBCache.db.ExecuteNonQuery("Delete from DeviceCounts");
		}

		public static void TakeSnapshot(int daysOldToRemove)
		{
			// Prunes first: with daysOldToRemove 90, rows logged more than 90 days before now are
			// deleted.
			DBCache.db.ExecuteNonQueryP("Delete from DeviceCounts where LogDate < GetDate() - ?", daysOldToRemove);

			int thresh = DeviceCounts.RecentScanThreshold;

			ProgressEvent.Normal(DataStrings.RecordingDeviceCounts, thresh);
			string query = DataStrings.DeviceCountsQuery;
			// The threshold fills both parameters of each query; the second query is the scoped
			// variant.
			DBCache.db.ExecuteNonQueryP(query, thresh, thresh);

			ProgressEvent.Normal(DataStrings.RecordingDeviceCountsScoped, thresh);
			query = DataStrings.DeviceCountsScopedQuery;
			DBCache.db.ExecuteNonQueryP(query, thresh, thresh);
		}

		public static DeviceCounts QueryLatest()
		{
			return QueryLatest(0);
		}

		public static DeviceCounts QueryLatest(int scope_Idn)
		{
			return QueryLatest(scope_Idn, DeviceCounts.RecentScanThreshold);
		}

		/// <summary>
		/// Counts are computed from current data, not a stored snapshot; a thresh of 0 means the
		/// configured RecentScanThreshold, and no returned row throws.
		/// </summary>
		public static DeviceCounts QueryLatest(int scope_Idn, int thresh = 0)
		{
			if (thresh == 0)
			{
				thresh = DeviceCounts.RecentScanThreshold;
			}

			string query;
			System.Data.DataTable dt;
			// A scope_Idn of 0 or less selects the unscoped query.
			if (scope_Idn > 0)
			{
				query = DataStrings.GetDeviceCountsScopedNowQuery;
				dt = DBCache.db.ExecuteDataTableP(query, thresh, thresh, scope_Idn);
			}
			else
			{
				query = DataStrings.GetDeviceCountsNowQuery;
				dt = DBCache.db.ExecuteDataTableP(query, thresh, thresh);
			}
			if (dt == null || dt.Rows.Count == 0)
			{
				throw new ApplicationException("DeviceCounts.QueryLatest failed to get data");
			}

			// Only the first row is mapped into the result.
			DeviceCounts dc = DB.GetFromRow(typeof(DeviceCounts), dt.Rows[0], DBLoadSaveLevel.DerivedClass) as DeviceCounts;
			
			return dc;
		}

		public static DeviceCounts GetLatestSnapshot()
		{
			return GetLatestSnapshot(0);
		}

		public static DeviceCounts GetLatestSnapshot(int scope_Idn)
		{
			string scope;
			if(scope_Idn> 0)
				scope = String.Format("Scope_Idn = {0}", scope_Idn);
			else
				scope = "scope_idn is null";
			// Newest row for the scope, or among unscoped rows when scope_Idn is 0 or less; null
			// when none exists.
			string query = String.Format("Select Top(1) * from DeviceCounts where {0} order by LogDate DESC", scope);
			List<DeviceCounts> dc = DB.Load<DeviceCounts>(query, DBLoadSaveLevel.DerivedClass);
			if (dc == null || dc.Count == 0)
				return null;
			return dc[0];		
		}

		public static DeviceCounts GetSnapshot(int daysAgo)
		{
			return GetSnapshot(0, daysAgo);
		}

		public static DeviceCounts GetSnapshot(int scope_Idn, int daysAgo)
		{
			string scope;
			if (scope_Idn > 0)
				scope = String.Format("Scope_Idn = {0}", scope_Idn);
			else
				scope = "scope_idn is null";
			// Oldest row logged within daysAgo days plus 12 hours of now; with daysAgo 30 this is
			// the first row at or after 30.5 days ago, which can be much newer when history is
			// short.
			string query = String.Format("Select Top(1) * from DeviceCounts where LogDate >= DATEADD(hour,-12,DATEADD(day,-{0}, GetDate())) AND {1} order by LogDate ASC", daysAgo, scope);
			List<DeviceCounts> dc = DB.Load<DeviceCounts>(query, DBLoadSaveLevel.DerivedClass);
			if (dc == null || dc.Count == 0)
				return null;
			return dc[0];
		}

		/// <summary>
		/// Keeps at most one history row for each daysBack entry not beyond lastNDays, relabels
		/// each row with its age in days, then appends a Now row from the latest snapshot.
		/// </summary>
		public static DataTable GetTrendInfoAsTable_OnlyShowDaysBackEntries(int scope_Idn, int lastNDays)			
		{
			DataTable baseDT = GetTrendInfoAsTable(scope_Idn, lastNDays);
			DataTable ret = new DataTable();
			for (int i=0; i<baseDT.Columns.Count; i++)
			{
				ret.Columns.Add(new DataColumn(baseDT.Columns[i].ColumnName));
			}

			DateTime now = DateTime.Now;
			DataRow lastRow = null;
			foreach (int dayBack in daysBack)
			{
				if (dayBack <= lastNDays)
				{
					// testDate lies dayBack days and 12 hours before now; the first row at or
					// after it is taken, since the history comes ordered by date.
					DateTime testDate = now - new TimeSpan(dayBack, 12, 0, 0);
					foreach (DataRow dr in baseDT.Rows)
					{
						DateTime rowDate = dr.GetDateTime("XAxis");
						if (rowDate >= testDate)
						{
							// When two offsets land on the same earliest row, as when history is
							// shorter than both, that row is imported only once.
							if (dr == lastRow)
							{
								break;
							}
							else
							{
								lastRow = dr;
								ret.ImportRow(dr);
								break;
							}
						}
					}
				}
			}

			foreach (DataRow dr in ret.Rows)
			{
				TimeSpan span = now - dr.GetDateTime("XAxis");
				// A row logged 29.6 days ago is labelled 30; Convert.ToInt32 rounds to the nearest
				// integer, with halves going to even.
				dr["XAxis"] = String.Format(DataStrings.ChartLabelNDaysAgo, Convert.ToInt32(span.TotalDays));
			}

			// Add the current row
			string TotalInvCol = DataStrings.ColumnHeader_TotalInv;
			string TotalInvUpToDateCol = DataStrings.ColumnHeader_TotalInvUpToDate;
			string TotalVulscanCol = DataStrings.ColumnHeader_TotalVulscan;
			string TotalVulscanUpToDateCol = DataStrings.ColumnHeader_TotalVulscanUpToDate;
			string TotalDevicesCol = DataStrings.ColumnHeader_TotalDevices;

			DeviceCounts currentDC = DeviceCounts.GetLatestSnapshot(scope_Idn);
			DataRow currInfo = ret.NewRow();

			// Cells are keyed by the same DataStrings headers the history query uses as column
			// aliases, so the Now row lines up with the imported rows.
			currInfo[TotalInvCol] = currentDC.TotalInv;
			currInfo[TotalInvUpToDateCol] = currentDC.TotalInvUpToDate;
			currInfo[TotalVulscanCol] = currentDC.TotalVulscan;
			currInfo[TotalVulscanUpToDateCol] = currentDC.TotalVulscanUpToDate;
			currInfo[TotalDevicesCol] = currentDC.Total;
			currInfo["XAxis"] = DataStrings.ColumnHeader_Now;
			ret.Rows.Add(currInfo);

			return ret;
		}
		public static DataTable GetTrendInfoAsTable(int scope_Idn, int lastNDays)
		{
			string key = "";
			string query;

			DeviceCounts currentDC = DeviceCounts.GetLatestSnapshot(scope_Idn);
			// Any LogDate before local midnight today counts as stale.
			if (currentDC == null || currentDC.LogDate < new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day))
			{
				//we don't have a record from today, so create one
				//Remove snapshots older than the RemoveOldInfoAfter setting, or if never set, 90 days.
				DeviceCounts.TakeSnapshot(PatchSettings.GetIntValue("RemoveOldInfoAfter", 90));
			}

			string TotalInvCol = DataStrings.ColumnHeader_TotalInv;
			string TotalInvUpToDateCol = DataStrings.ColumnHeader_TotalInvUpToDate;
			string TotalVulscanCol = DataStrings.ColumnHeader_TotalVulscan;
			string TotalVulscanUpToDateCol = DataStrings.ColumnHeader_TotalVulscanUpToDate;
			string TotalDevicesCol = DataStrings.ColumnHeader_TotalDevices;
			if(scope_Idn > 0)
				key = string.Format("AND dc.Scope_Idn = {0}", scope_Idn);
			else
				key = "AND dc.Scope_Idn is null";

			query = string.Format("select TotalInvUpToDate as \"{0}\", TotalInv as \"{1}\", TotalVulscanUpToDate as \"{2}\", TotalVulscan as \"{3}\", Total as \"{4}\", LogDate as XAxis " +
					"from devicecounts dc (nolock) " +
					"where LogDate > GetDate() - ? {5} and LogDate <= GetDate() " +
					"order by logDate", TotalInvUpToDateCol, TotalInvCol, TotalVulscanUpToDateCol, TotalVulscanCol, TotalDevicesCol, key);
			// Adds half a day to the window: lastNDays 30 binds 30.5, so rows from the last 30.5
			// days up to now are returned.
			System.Data.DataTable historyDataTable = DBCache.db.ExecuteDataTableP(query, lastNDays + .5);
			return historyDataTable;

		}

		/// <summary>
		/// Colours are given as ARGB ints to fill the ItemColor column.
		/// </summary>
		private static int Green
		{
			get { return Color.FromArgb(107, 172, 80).ToArgb(); }
		}

		private static int Yellow
		{
			get { return Color.FromArgb(253, 207, 33).ToArgb(); }
		}

		private static int Red
		{
			get { return Color.FromArgb(207, 9, 44).ToArgb(); }
		}

		/// <summary>
		/// Two rows: recently inventoried devices and the rest of the inventoried devices; a
		/// threshold of 0 means the configured value.
		/// </summary>
		public static DataTable GetInvUpToDateTable(int scope_idn = 0, int threshold = 0)
		{
			if (threshold == 0)
			{
				threshold = DeviceCounts.RecentScanThreshold;
			}
			DeviceCounts dc = DeviceCounts.QueryLatest(scope_idn, threshold);

			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName", typeof(string));
			dt.Columns.Add("Id", typeof(int));
			dt.Columns.Add("ItemValue", typeof(int));
			dt.Columns.Add("ItemColor", typeof(int));

			DataRow dr = dt.NewRow();
			dr["ItemName"] = DataStrings.ColumnHeader_UpToDate;
			dr["Id"] = 0;
			dr["ItemValue"] = dc.TotalInvUpToDate;
			dr["ItemColor"] = Green;
			dt.Rows.Add(dr);

			dr = dt.NewRow();
			dr["ItemName"] = DataStrings.ColumnHeader_NotUpToDate;
			dr["Id"] = 1;
			dr["ItemValue"] = dc.TotalInv - dc.TotalInvUpToDate;
			dr["ItemColor"] = Yellow;
			dt.Rows.Add(dr);

			return dt;
		}

		public static DataTable GetVulscanUpToDateTable(int scope_idn = 0, int threshold = 0)
		{
			if (threshold == 0)
			{
				threshold = DeviceCounts.RecentScanThreshold;
			}
			DeviceCounts dc = DeviceCounts.QueryLatest(scope_idn, threshold);

			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName", typeof(string));
			dt.Columns.Add("Id", typeof(int));
			dt.Columns.Add("ItemValue", typeof(int));
			dt.Columns.Add("ItemColor", typeof(int));

			DataRow dr = dt.NewRow();
			dr["ItemName"] = DataStrings.ColumnHeader_UpToDate;
			dr["Id"] = 0;
			dr["ItemValue"] = dc.TotalVulscanUpToDate;
			dr["ItemColor"] = Green;
			dt.Rows.Add(dr);

			dr = dt.NewRow();
			dr["ItemName"] = DataStrings.ColumnHeader_NotUpToDate;
			dr["Id"] = 1;
			dr["ItemValue"] = dc.TotalVulscan - dc.TotalVulscanUpToDate;
			dr["ItemColor"] = Yellow;
			dt.Rows.Add(dr);

			dr = dt.NewRow();
			dr["ItemName"] = DataStrings.ColumnHeader_NotScanned;
			dr["Id"] = 2;
			// Inventoried devices without a vulnerability scan, clamped at 0; TotalInv 100 and
			// TotalVulscan 80 give 20.
			int val = dc.TotalInv - dc.TotalVulscan;
			if (val < 0)
				val = 0;
			dr["ItemValue"] = val;
			dr["ItemColor"] = Red;
			dt.Rows.Add(dr);

			return dt;
		}
		public static DataTable GetOSTypeForRecentScanTable(ScanTypeEnum scanType, int scope_Idn = 0)
		{
			string query;
			
			System.Data.DataTable dt;

			int thresh = DeviceCounts.RecentScanThreshold;
			string whereClause = "";
			if (scope_Idn > 0)
			{
				// Counts only computers that ScopeComputer lists for the scope.
				whereClause = string.Format("AND c.computer_idn in (select computer_Idn from ScopeComputer where Scope_Idn = {0})", scope_Idn);
			}
			string dateColumnName = GetScanDateColumnName(scanType);
			// Groups by OS type the computers whose chosen scan date falls within the last thresh
			// days.
			query = string.Format("select ostype as ItemName, count(*) as ItemValue from computer c, operating_system os where os.computer_idn = c.computer_idn {0} and {1} > GetDate() - {2} group by ostype order by ostype",whereClause, dateColumnName, thresh);
			dt = DBCache.db.ExecuteDataTableP(query, thresh, thresh);
			if (dt == null)
			{
				throw new ApplicationException("DeviceCounts.GetOSTypeForRecentVulscanTable failed to get data");
			}

			return dt;
		}

		/// <summary>
		/// Values outside the enum fall through to the default, HWLastScanDate.
		/// </summary>
		public static string GetScanDateColumnName(ScanTypeEnum scanType)
		{
			switch (scanType)
			{
				case ScanTypeEnum.BlockedLastScanDate:
					return "BlockedLastScanDate";
				case ScanTypeEnum.ComplianceLastScanDate:
					return "ComplianceLastScanDate";
				case ScanTypeEnum.HWLastScanDate:
				default:
					return "HWLastScanDate";
				case ScanTypeEnum.PatchAVLastScanDate:
					return "PatchAVLastScanDate";
				case ScanTypeEnum.PatchDriversLastScanDate:
					return "PatchDriversLastScanDate";
				case ScanTypeEnum.PatchSWLastScanDate:
					return "PatchSWLastScanDate";
				case ScanTypeEnum.SecurityLastScanDate:
					return "SecurityLastScanDate";
				case ScanTypeEnum.SpywareLastScanDate:
					return "SpywareLastScanDate";
				case ScanTypeEnum.SWLastScanDate:
					return "SWLastScanDate";
				case ScanTypeEnum.SWPackageLastScanDate:
					return "SWPackageLastScanDate";
				case ScanTypeEnum.UpdateLastScanDate:
					return "UpdateLastScanDate";
				case ScanTypeEnum.UserDefinedLastScanDate:
					return "UserDefinedLastScanDate";
				case ScanTypeEnum.VALastScanDate:
					return "VALastScanDate";
			}
		}

		/// <summary>
		/// One row per daysBack offset that has a stored snapshot, holding the change in up-to-date
		/// percent from that snapshot to the live counts. Only the HW and VA scan types are
		/// handled; any other type throws.
		/// </summary>
		public static DataTable GetScanPercentChangeTable(ScanTypeEnum scanType, int scope_idn = 0)		
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("ItemName", typeof(string));
			dt.Columns.Add("ItemValue", typeof(int));
			dt.Columns.Add("ItemColor", typeof(int));

			DeviceCounts mostRecentSnapshot = DeviceCounts.QueryLatest(scope_idn);
			if (mostRecentSnapshot == null)
			{
				return dt;
			}

			int lastDaysBack = -1;
			foreach (int daysBack in DeviceCounts.daysBack)
			{
				DeviceCounts dateRangeSnapshot = DeviceCounts.GetSnapshot(scope_idn, daysBack);
				if (dateRangeSnapshot == null)
				{
					continue;
				}
				DataRow dr = dt.NewRow();
				TimeSpan span = mostRecentSnapshot.LogDate - dateRangeSnapshot.LogDate;
				// Offsets whose snapshots give the same whole-day span yield one row, as when both
				// the 90 and 60 offsets find the same 40-day-old snapshot.
				if (lastDaysBack != (int)span.TotalDays) //only add one column per day's back
				{
					lastDaysBack = (int)span.TotalDays;
					dr["ItemName"] = String.Format(DataStrings.ChartLabelSinceNDaysAgo, Convert.ToInt32(span.TotalDays));
					int value = 0;
					switch (scanType)
					{
						case ScanTypeEnum.HWLastScanDate:
							value = mostRecentSnapshot.InvUpToDatePercent - dateRangeSnapshot.InvUpToDatePercent;
							break;
						case ScanTypeEnum.VALastScanDate:
							value = mostRecentSnapshot.VulscanUpToDatePercent - dateRangeSnapshot.VulscanUpToDatePercent;
							break;
						default:
							throw new NotImplementedException(String.Format("GetScanPercentChangeTable not implemented for scan type: {0}", scanType));
					}
					dr["ItemValue"] = value;
					dr["ItemColor"] = GetPercentChangeColor(value);
					dt.Rows.Add(dr);
				}
			}

			return dt;
		}

		/// <summary>
		/// A non-negative change is green, a drop of up to 10 points is yellow, and anything worse
		/// is red; -10 is yellow and -11 is red.
		/// </summary>
		private static int GetPercentChangeColor(int percentChange)
		{
			if (percentChange >= 0)
				return Green;
			if (percentChange >= -10)
				return Yellow;
			return Red;
		}

		public int TotalInvUpToDate
		{
			get
			{
				if (totalInvUpToDate == null)
				{
					return 0;
				}
				return totalInvUpToDate.Value;
			}
			set
			{
				totalInvUpToDate = value;
			}
		}

		/// <summary>
		/// Integer percent of inventoried devices scanned recently, capped at 100, and 0 when
		/// nothing is inventoried; 45 of 60 gives 75.
		/// </summary>
		public int InvUpToDatePercent
		{
			get
			{
				if (TotalInv == 0)
				{
					return 0;
				}
				if (TotalInvUpToDate >= TotalInv)
				{
					return 100;
				}
				return (100 * TotalInvUpToDate) / TotalInv;
			}
		}

		/// <summary>
		/// Divides by TotalInv, not TotalVulscan, so it is a share of all inventoried devices; 30
		/// up to date out of 60 inventoried gives 50.
		/// </summary>
		public int VulscanUpToDatePercent
		{
			get
			{
				if (TotalInv == 0)
				{
					return 0;
				}
				if (TotalVulscanUpToDate >= TotalInv)
				{
					return 100;
				}
				return (100 * TotalVulscanUpToDate) / TotalInv;
			}
		}

		public int TotalInv
		{
			get
			{ 
				if (totalInv == null)
				{
					return 0;
				}
				return totalInv.Value; 
			}
			set { totalInv = value; }
		}

		public int TotalVulscanUpToDate
		{
			get
			{
				if (totalVulscanUpToDate == null)
				{
					return 0;
				}
				return totalVulscanUpToDate.Value;
			}
			set
			{
				totalVulscanUpToDate = value;
			}
		}

		public int TotalVulscan
		{
			get
			{
				if (totalVulscan == null)
				{
					return 0;
				}
				return totalVulscan.Value;
			}
			set { totalVulscan = value; }
		}

		public int Total
		{
			get
			{
				if(total == null)
				{
					return 0;
				}
				return total.Value;
			}
			set { total = value;  }
		}

		#region DBSaveable Members

		private int _id;
		/// <summary>
		/// Holds DeviceCounts_Idn for DB load and save.
		/// </summary>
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

		public string TableName
		{
			get { return "DeviceCounts"; }
		}

		public string IDColumnName
		{
			get { return "DeviceCounts_Idn"; }
		}

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{

		}

		#endregion

	}
}

using System;
using System.Data;
using System.Collections;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Class	Dashboard
	/// </summary>
	public class Dashboard
	{
		#region definations
		// This one should match the column name of jsp file
		private const string OBJ_NAME_COLUMN = "ObjName";
		// This one should match the column name of jsp file
		private const string TOTAL_COUNT_COLUMN = "TotalCount";
		private const string AV_REALTIME_COLUMN = "MaliciousFound_AVRealtimeAndEmail";
		private const string AV_MANUAL_COLUMN = "MaliciousFound_AVManual";
		private const string AV_VIRUS_REPAIR_FAILURE_COLUMN = "MaliciousFound_AVRepairFailure";
		private const string SPYWARE_COLUMN = "MaliciousFound_Spyware";
		private const string BLOCKEDAPP_COLUMN = "MaliciousFound_BlockedApp";
		#endregion
		#region properties
		public static string ObjNameColumn
		{
			get
			{
				return OBJ_NAME_COLUMN;
			}
		}
		public static string TotalCountColumn
		{
			get
			{
				return TOTAL_COUNT_COLUMN;
			}
		}
		public static string AVRealtimeColumn
		{
			get
			{
				return AV_REALTIME_COLUMN;
			}
		}
		public static string AVManualColumn
		{
			get
			{
				return AV_MANUAL_COLUMN;
			}
		}
		public static string AVRepairFailureColumn
		{
			get
			{
				return AV_VIRUS_REPAIR_FAILURE_COLUMN;
			}
		}
		public static string SpywareColumn
		{
			get
			{
				return SPYWARE_COLUMN;
			}
		}
		public static string BlockedAppColumn
		{
			get
			{
				return BLOCKEDAPP_COLUMN;
			}
		}
		#endregion
		#region Class helpers
		/// <summary>
		/// Create the label column plus a name/value column pair for each entry of the canned layout
		/// </summary>
		/// <param name="dst">DataTable that will contain the canned layout</param>
		/// <param name="iNumColumns">How many name/value column pairs to create</param>
		private static void CreateCannedLayout1Columns(DataTable dst, int iNumColumns)
		{
			// Resulting layout: LabelName, then Name0, Val0, Name1, Val1, and so on. Callers index
			// pairs as 1 + 2*i and 2 + 2*i.
			DataColumn dc = new DataColumn("LabelName");
			dst.Columns.Add(dc);
			for(int i = 0; i < iNumColumns; i++)
			{
				dc = new DataColumn("Name" + i.ToString(), typeof(string));
				dst.Columns.Add(dc);
				dc = new DataColumn("Val" + i.ToString(), typeof(int));
				dst.Columns.Add(dc);
			}
		}
		#endregion
		#region TopN by core for vulnerability detection counts
		/// <summary>
		/// Get the test data for doing top10 graph
		/// </summary>
		/// <returns>DataTable containing data for a top10 graph</returns>
		public static DataTable GetTop10VulnerabilityDetectionCountsTest()
		{
			DataTable dtReturn = new DataTable();
			DataRow dr;
			int i = 0;
			CreateCannedLayout1Columns(dtReturn, 10);
			Random rnd = new Random();
			// Do 20 cores
			for(i = 0; i < 20; i++)
			{
				dr = dtReturn.NewRow();
				dr["LabelName"] = "Core " + i.ToString();
				// The top 10 vulnerabilities
				for(int ii = 0; ii < 10; ii++)
				{
					// Name/value pairs sit at odd/even indexes after LabelName. Pair ii is in
					// columns 1 + 2*ii and 2 + 2*ii, which matches the layout from
					// CreateCannedLayout1Columns.
					dr[1 + ii * 2] = ii.ToString() + " Vulnerability";
					int val = rnd.Next(5000);
					dr[2 + ii * 2] = val;
				}
				dtReturn.Rows.Add(dr);
			}
			return dtReturn;
		}
		/// <summary>
		/// Convert from the summary by core to the canned layout
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static DataTable ConvertTopOffenders(DataTable src)
		{
			DataTable dtReturn = new DataTable();
			DataRow drLast = null;
			int currentColumnToSet = 0;
			int iNumVuls = 0;
			Hashtable htVuls = new Hashtable();
			ArrayList alVuls = new ArrayList();
			// Figure out how many distinct vul ids there are
			foreach (DataRow drSrc in src.Rows)
			{
				string vulDesc = drSrc["vul_id"].ToString();
				if(htVuls[vulDesc] == null)
				{
					htVuls[vulDesc] = iNumVuls;
					iNumVuls++;
					alVuls.Add(vulDesc);
				}
			}
			// Now create the empty table
			CreateCannedLayout1Columns(dtReturn, iNumVuls);
			string lastCore = "";
			// Tunnel through the data again now
			foreach (DataRow drSrc in src.Rows)
			{
				string coreServer = drSrc["coreserver"].ToString();
				string vulDesc = drSrc["vul_id"].ToString();
				// A vul_id is mapped to its column slot in order of first appearance, from the
				// first pass. Example: ids seen in the order B, A, B map to B=0 and A=1.
				int iVuls = (int)htVuls[vulDesc];
				// Rows are grouped by comparing with the previous row only. The source must be
				// sorted by coreserver, or a core whose rows are not contiguous produces several
				// output rows.
				if(coreServer != lastCore)
				{
					//Add new row
					if(drLast != null)
					{
						dtReturn.Rows.Add(drLast);
					}
					// New row
					drLast = dtReturn.NewRow();
					drLast["LabelName"] = coreServer;
					lastCore = coreServer;
					currentColumnToSet = 0;
					// Every slot gets its name and a value of 0 first, so vulnerabilities with no
					// row for this core still show as 0 instead of DBNull.
					for(currentColumnToSet = 0; currentColumnToSet < alVuls.Count; currentColumnToSet++)
					{
						drLast["Name" + currentColumnToSet.ToString()] = alVuls[currentColumnToSet];
						drLast["Val" + currentColumnToSet.ToString()] = 0;
					}
				}
				drLast["Val" + iVuls.ToString()] = System.Convert.ToInt32(drSrc["DetectedCount"]);
			}
			if(drLast != null)
			{
				dtReturn.Rows.Add(drLast);
			}
			return dtReturn;
		}

		#endregion
		#region Vulnerabilities By Core
		/// <summary>
		/// Get the test data for doing the critical/high by core graph
		/// </summary>
		/// <returns>DataTable containing data for the critical/high by core graph</returns>
		public static DataTable GetVulnerabilitiesByCoreTest()
		{
			DataTable dtReturn = new DataTable();
			DataRow dr;
			int i = 0;
			CreateCannedLayout1Columns(dtReturn, 4);
			Random rnd = new Random();
			// Do 20 cores
			for(i = 0; i < 20; i++)
			{
				dr = dtReturn.NewRow();
				dr["LabelName"] = "Core " + i.ToString();
				// The top 4 counts
				for(int ii = 0; ii < 4; ii ++)
				{
					string titleVal;
					// Add the names for each column
					switch(ii)
					{
						case 0:
							titleVal = "Critical Scanned Count";
							break;
						case 1:
							titleVal = "Critical Detected Count";
							break;
						case 2:
							titleVal = "High Scanned Count";
							break;
						default:
							titleVal = "High Detected Count";
							break;
					}
					dr[1 + ii * 2] = titleVal;
					int val = rnd.Next(1000);
					dr[2 + ii * 2] = val;
				}
				dtReturn.Rows.Add(dr);
			}
			return dtReturn;
		}

		/// <summary>
		/// Convert from the summary by core to the canned layout
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static DataTable ConvertVulnerabilitiesByCore(DataTable src)
		{
			DataTable dtReturn = new DataTable();
			DataRow dr;
			// Create the table to hold the data.
			int i = 0;
			CreateCannedLayout1Columns(dtReturn, 4);
			// Loop through every non-total row
			for(i = 1; i < src.Rows.Count; i++)
			{
				DataRow drSrc = src.Rows[i];
				dr = dtReturn.NewRow();
				// Assign the core
				dr["LabelName"] = drSrc["coreserver"];
				// Loop through the four columns
				for(int ii = 0; ii < 4; ii++)
				{
					string title;
					switch(ii)
					{
						case 0:
							title = "CriticalScannedCount";
							break;
						case 1:
							title = "CriticalDetectedCount";
							break;
						case 2:
							title = "HighScannedCount";
							break;
						default:
							title = "HighDetectedCount";
							break;
					}
					// Assign the title
					dr[1 + ii * 2] = title;
					// Assign the total value
					int count = System.Convert.ToInt32(drSrc[ii + 1]);
					dr[2 + ii * 2] = count;
				}
				dtReturn.Rows.Add(dr);
			}
			return dtReturn;
		}
		#endregion

		/// <summary>
		/// Get value of a custom variable from a vulnerability.
		/// If the vulnerability is associated with multiple
		/// patches, the first value found will be returned.
		/// </summary>
		/// <param name="vulnerability">Vulnerability to search.</param>
		/// <param name="customVariableName">Name of custom variable.</param>
		/// <returns>Value of custom variable in the first patch where it is found.</returns>
		public static string GetVulnerabilityCustomVariableValue(Vulnerability vulnerability, string customVariableName)
		{
            ArrayList alPatches = vulnerability.GetAssociatedPatches();
            foreach (Patch patch in alPatches)
			{
                ArrayList customVariables = patch.CustomVariables;
                if (customVariables == null) continue;
                foreach (CustomVariableXML customVariable in customVariables)
				{
					// The name comparison is case-sensitive. Patches are searched in the order
					// GetAssociatedPatches returns them, and the first match wins. Null means no
					// patch defines the variable.
					if (customVariable.Name == customVariableName)
					{
						return customVariable.Value;
					}
				}
			}
			return null;
		}

		//
		// for DashBoardVulnerabilities Spyware
		//
		public static ArrayList GetSANSCounts(CyviViaDatabase database, string groupNameFilter)
		{
			try
			{
				// Find the "SANS Top 20" group to find the sub-"SANS" ID's
				int sansGroupId = database.ExecuteScalarP("SELECT CustomGroup_Idn from CustomGroup where Name = ?", -1, new object[]{"SANS Top 20"});
				if(sansGroupId <= 0)
				{
					RollingLog.Log("Unable to find the group 'SANS Top 20'.  Will not query for SANS sub-groups");
					return null;
				}
                string whereClause;
                // A "%" in the filter switches the query to a LIKE match. Either way the filter is
                // passed as the second bound parameter, after the parent group id, so the order of
                // the parameter array must follow the placeholders.
                if (groupNameFilter.IndexOf("%") >= 0)
                {
                    whereClause = string.Format("cg.Name LIKE ?", groupNameFilter);
                }
                else
                {
                    whereClause = string.Format("cg.Name = ?", groupNameFilter);
                }
                string iterateSQL = string.Format(@"SELECT distinct cgv.CustomGroup_Idn, cg.Name from CustomGroupVuln cgv, CustomGroup cg
															WHERE cg.CustomGroup_idn = cgv.CustomGroup_Idn AND cg.ParentCustomGroup_Idn = ? AND {0}", whereClause);
				DataTable dt = database.ExecuteDataTableP(iterateSQL, new object[]{sansGroupId, groupNameFilter});
				if(dt == null)
				{
					RollingLog.Log("GetSANSCounts, failed to get custom group ids and names");
					return null;
				}
				ArrayList returnal = new ArrayList();
				// Iterate over all the returned values, grabbing the max value of Scanned and Detected
				// for each vulnerability in the group
				foreach(DataRow dr in dt.Rows)
				{
					int idn = System.Convert.ToInt32(dr["CustomGroup_Idn"]);
					string name = dr["Name"].ToString().Trim();
					iterateSQL = string.Format(@"SELECT max(v.Scanned) as scannedCount
					from vulnerability v (nolock), customgroupvuln cgv (nolock)
					WHERE cgv.customgroup_idn = {0}
					and v.Vulnerability_Idn = cgv.Member_Idn", idn);
					// SQLBU #453797 ( Oracle support )
					if (database.IsOracle)
						iterateSQL = iterateSQL.Replace("(nolock)", "");
					int scanCount = database.ExecuteScalar(iterateSQL);
					ScanCount gc = new ScanCount();
					gc.GroupName = name;
					// SQLBU #469685 Coverage is too low
					// Added condition so that scannedCount is not going to have a value of 0
					// The problem is that ScanCounts is going to be use in the denominator which would cause an issue
					gc.ScannedCount = Math.Max(1, scanCount);

					iterateSQL = string.Format(@"SELECT max(v.Detected) as detectedCount
															from vulnerability v (nolock), customgroupvuln cgv (nolock)
															WHERE cgv.CustomGroup_Idn = {0}
															and v.Vulnerability_Idn = cgv.Member_Idn", idn);
					// SQLBU #453797 ( Oracle support )
					if (database.IsOracle)
						iterateSQL = iterateSQL.Replace("(nolock)", "");
					gc.DetectedCount = database.ExecuteScalar(iterateSQL);
					returnal.Add(gc);
				}
				// Sort by detected count, largest first
				returnal.Sort();
				return returnal;
			}
			catch( Exception e )
			{
				RollingLog.Log( e.ToString() );
				return null;
			}
		}

		//
		// PatchDefComplianceDashboard.jsp
		// 
		// DashboardSeverityLevels
		public static DataTable DashboardSeverityLevels(CyviViaDatabase database, PatchReportType type, Boolean getFresh)
		{
			string CACHE = "DashboardSeverityLevels" + type.ToString();
			// A cached read skips all database work. Only a call with getFresh true rebuilds and
			// saves the cache entry keyed by report type.
			if (getFresh == false)
				return PatchCache.Load(database, CACHE);
			
			DataTable resultTable = new DataTable("Vulnerabilities");
			resultTable.Columns.Add("Severity");
			resultTable.Columns.Add("Percentage");
			resultTable.Columns.Add("Delta");
			
			string sql = "SELECT COUNT (distinct (cv.COMPUTER_IDN)) FROM CVResults cv (nolock)";
			// SQLBU #453797 ( Oracle support )
			if (database.IsOracle)
				sql = sql.Replace("(nolock)", "");
			int totalVulDevicesCount = database.ExecuteScalar(sql);

			// With no devices in CVResults, the percentage division below would divide by zero. An
			// empty table is cached and returned instead.
			if (totalVulDevicesCount == 0)
			{
				PatchCache.Save(CACHE, resultTable);
				return resultTable;
			}
				
			sql = string.Format(@"SELECT VS.SEVERITY_ID AS SEVERITYID, VS.DISPLAYNAME AS SEVERITY, max(v.Detected) as VulnerabilityCount
					FROM
						VULNERABILITY V (nolock),
						VULSEVERITY VS
					WHERE
						VS.SEVERITY_ID = V.SEVERITY 
						AND V.TYPE = {0} 
						GROUP BY VS.SEVERITY_ID, VS.DISPLAYNAME", Convert.ToInt32(type));
			// SQLBU #453797 ( Oracle support )
			if (database.IsOracle)
				sql = sql.Replace("(nolock)", "");
  
			// Restricts the result to Critical, High and Medium only. Severities outside these
			// three are dropped, even though the comment below speaks of reporting them.
			string condition = string.Format("AND VULSEVERITY.SEVERITY_ID IN ({0},{1},{2})", Convert.ToInt32(PatchVulSeverity.Critical), Convert.ToInt32(PatchVulSeverity.High), Convert.ToInt32(PatchVulSeverity.Medium));

			string sqlstring;
			// We need to grab up to the last value of each severity level or "0"
			// We need to report any severity level not in our basic set
			if (database.IsOracle)
			{
				// The Oracle (+) outer join and the SQL Server left join both keep every severity
				// row, with NVL/Isnull turning a missing count into 0. This is what gives a steady
				// row order for the positional trend comparison.
				sqlstring = string.Format(@"SELECT VULSEVERITY.SEVERITY_ID, VULSEVERITY.DISPLAYNAME AS SEVERITY, NVL(VULNERABILITYCOUNT,0) AS VULNERABILITYCOUNT
					FROM  
						VULSEVERITY,	
						({0}) 
						WHERE VULSEVERITY.SEVERITY_ID = SEVERITYID(+)
						{1}
						ORDER BY VULSEVERITY.SEVERITY_ID", sql, condition);
			} 
			else
			{
				sqlstring = string.Format(@"select VulSeverity.Severity_Id, VulSeverity.DisplayName as Severity, Isnull(VulnerabilityCount,0) as VulnerabilityCount
						From 
							VulSeverity left join
							({0}) as Counts
						on VulSeverity.Severity_Id = Counts.SeverityId
						where 1=1 {1}
						Order by VulSeverity.Severity_Id", sql, condition);
			}

			DataTable newTable = database.ExecuteDataTable(sqlstring);
			if (newTable == null)
			{
				PatchCache.Save(CACHE, resultTable);
				return resultTable;
			}

			string dashTable;
			switch (type)
			{
				case PatchReportType.Spyware:
					dashTable = "DashboardSpywareTrending";
					break;
				case PatchReportType.Vulnerability:
					dashTable = "DashboardVulsTrending";
					break;
				case PatchReportType.SecurityThreats:
					dashTable = "DashboardThreatsTrending";
					break;
				default:
					// Unsupported report types return null rather than an empty table, and nothing
					// is cached, so callers must handle null here.
					RollingLog.Log("Informational:  DashboardSeverityLevels return null for report type {0}.  It is not yet supported.", type);
					return null;
			}
			System.Data.DataTable historyTable = database.ExecuteDataTable(String.Format("SELECT * FROM {0} ORDER BY {0}_IDN ASC", dashTable));
			IEnumerator existingTableRowEnumerator = (historyTable != null) ? historyTable.Rows.GetEnumerator() : null;
							
			foreach (DataRow row in newTable.Rows)
			{
				int count = Convert.ToInt32(row["VulnerabilityCount"]);
				// Integer division truncates toward zero, so a nonzero count below one percent of
				// the device total yields 0 here. Example: 3 of 500 devices gives 300 / 500 = 0,
				// which the branches below turn into "<1%" rather than "0%".
				int percent = ((count * 100) / totalVulDevicesCount);
				DataRow newRow = resultTable.NewRow();
				newRow["Severity"] = row["Severity"];

				if(count == 0)
				{
					newRow["Percentage"] = "0%";
				}
				else if (percent < 1)
				{
					newRow["Percentage"] = "<1%";
				}
				else 
				{
					newRow["Percentage"] = String.Format("{0}{1}", percent, "%");
				}
				
				// The stored trend rows are matched to the new rows purely by position: the Nth
				// severity row is compared with the Nth history row ordered by its _IDN. Both
				// sides must therefore list the same severities in the same order, which the ORDER
				// BY Severity_Id on the new query is meant to give.
				if (existingTableRowEnumerator != null && existingTableRowEnumerator.MoveNext())
				{
					DataRow existingRow = existingTableRowEnumerator.Current as DataRow;
					newRow["Delta"] = DeltaPercent(newRow["Percentage"].ToString(), existingRow["Percentage"].ToString());
				}
				else if (newRow["Percentage"].ToString() == "0%")
				{
					newRow["Delta"] = "0%";
				}
				else
				{
					// With no history row to compare against, any nonzero share is reported as a
					// full 100% change.
					newRow["Delta"] = "100%";
				}

				resultTable.Rows.Add(newRow);
			}
			PatchCache.Save(CACHE, resultTable);
			return resultTable;
		}


		private static int DecodePercent(String percent)
		{
			if(percent == "<1%")
			{
				// "<1%" is treated as 1 so that a delta can still be computed. Example: a move
				// from "<1%" to "5%" decodes to 5 - 1 = "4%".
				return 1;
			} else 
			{
				// Strips the trailing percent sign, so the input must be an integer followed by
				// "%" (for example "37%"). Any other shape makes Convert.ToInt32 throw.
				return Convert.ToInt32(percent.Substring(0, percent.Length - 1));
			}
		}

		private static string DeltaPercent(String nowPercent, String previousPercent)
		{
			int now = DecodePercent(nowPercent);
			int prev = DecodePercent(previousPercent);

			// The result can be negative. Example: now "12%", previous "20%" gives "-8%".
			return now - prev + "%";
		}

		/// <summary>
		/// Turn the first row of a history table into one Day/Detected row per day column
		/// </summary>
		/// <param name="table"></param>
		/// <returns></returns>
		public static DataTable ChangeOneRowTableToActiveReportsFormat(DataTable table, CyviViaDatabase database, PatchReportUnit unit)
		{
			DataTable newTable = new DataTable();
			// When no antivirus history exists in the window, an empty table with no columns is
			// returned, and the chart sees no data.
			if(!AVScanned(database, unit))
			{
				newTable.Rows.Clear();
				return newTable;
			}
			newTable.Columns.Add("Day", typeof(string));
			newTable.Columns.Add("Detected", typeof(int));
			
			// Assumes column 0 is the name and columns 1 to 10 are the ten periods. A table with
			// no rows gives zero for every period.
			for(int i = 1; i <= 10; i++)
			{
				string dayName = table.Columns[i].Caption;
				int vputCount = table.Rows.Count == 0 ? 0: (int)table.Rows[0][dayName];
				newTable.Rows.Add(new object[] {dayName, vputCount});
			}
				
			return newTable;
		}

		/// <summary>
		/// Some support table is included in histroy data table,
		/// We need to exclude that
		/// </summary>
		/// <param name="table"></param>
		/// <returns></returns>
		public static bool DropTotalCountColumn(ref DataTable table)
		{
			bool ret = false;
			// Only the first column whose caption matches is removed. The return value reports
			// whether such a column existed.
			for (int i = 0; i < table.Columns.Count; i++)
			{
				if (table.Columns[i].Caption == TOTAL_COUNT_COLUMN)
				{
					table.Columns.Remove(TOTAL_COUNT_COLUMN);
					ret = true;
					break;
				}
			}
			return ret;
		}

		
		/// <summary>
		/// Get the virus counts over the last 10 days or last 10 weeks
		/// </summary>
		/// <param name="database"></param>
		/// <param name="unit">PatchReportUnit.Day=day base, otherwise week base</param>
		///	<param name="lineGraphReport">Specific virus type</param>
		/// <param name="getFresh">if set to false, then get it from cache, otherwise get it from database</param>
		/// <returns></returns>
		public static DataTable GetVirusesOverLastXDays(CyviViaDatabase database, PatchReportUnit unit, PatchLineGraphReport lineGraphReport, Boolean getFresh)
		{
			string CACHE = "GetVirusesOverLastXDays" + unit.ToString() + lineGraphReport.ToString();
			if (getFresh == false)
				return PatchCache.Load(database, CACHE);

			Hashtable htVirus = new Hashtable();
			DataTable dt = new DataTable();
			ArrayList alParams;
			// Each of the ten columns covers one day or one week. Every query window is [start,
			// end), and the next window starts at the previous end, so no period overlaps.
			int addDay = 1;
			if (PatchReportUnit.Week == unit)
				addDay = 7;
			int iRows = GetMaxRowCounts(lineGraphReport);
			String getSQL = GetBaseSQL(lineGraphReport);
			DateTime startDate = GetVirusTop5StartDate(unit);
			DateTime endDate = new DateTime(startDate.Year, startDate.Month, startDate.Day);
			dt.Columns.Add(OBJ_NAME_COLUMN, typeof(string));
			for (int i = 0; i < 10; i++)
			{
				dt.Columns.Add(GetVirusTop5ColumnName(startDate, System.Globalization.DateTimeFormatInfo.CurrentInfo.ShortDatePattern), typeof(int));
				endDate = endDate.AddDays(addDay);
				
				// We need to use 4 params based on "getSQL"
				alParams = new ArrayList();
				alParams.Add(startDate);
				alParams.Add(endDate);
				// Only the Virus query is given the date pair twice; the other report queries have
				// two placeholders.
				if (PatchLineGraphReport.Virus == lineGraphReport)
				{
					alParams.Add(startDate);
					alParams.Add(endDate);
				}
				DataTable tt = database.ExecuteDataTableP(getSQL, alParams.ToArray());
				if (tt != null)
				{
					string name = String.Empty;
					int count = 0;
					foreach (DataRow dr in tt.Rows)
					{
						// Reports other than Virus return one count row per period, so they all
						// collect under the single empty name and give one series.
						name = (PatchLineGraphReport.Virus == lineGraphReport) ? dr["Patch"].ToString().Trim() : "";
						count = Convert.ToInt32(dr["VirusCount"]);
						VirusHitCount vhc;
						if (htVirus.ContainsKey(name))
						{
							vhc = (VirusHitCount)htVirus[name];
						}
						else
						{
							vhc = new VirusHitCount(name);
							htVirus[name] = vhc;
						}
						// Index i is the period. A period with no rows keeps the 0 set in the
						// VirusHitCount constructor.
						vhc.CountsList[i] = count;
					}
				}
				startDate = endDate;
			}

			dt.Columns.Add(TOTAL_COUNT_COLUMN, typeof(int));
			ArrayList alRet = new ArrayList(htVirus.Values);
			alRet.Sort();
			// The list is sorted by total, descending. Only the top iRows are kept: 5 for Virus, 1
			// for the other reports.
			for (int i = 0; i < iRows && i < alRet.Count; i++)
			{
				string name = ((VirusHitCount)alRet[i]).Name;
				VirusHitCount vhc = (VirusHitCount)htVirus[name];
				dt.Rows.Add(new object[]{
											name,
											vhc.CountsList[0],
											vhc.CountsList[1],
											vhc.CountsList[2],
											vhc.CountsList[3],
											vhc.CountsList[4],
											vhc.CountsList[5],
											vhc.CountsList[6],
											vhc.CountsList[7],
											vhc.CountsList[8],
											vhc.CountsList[9],
											vhc.TotalCount});
			}
			PatchCache.Save(CACHE, dt);
			return dt;
		}

		public static int GetDaysFromSunday(System.DayOfWeek dayOfWeek)
		{
			if (dayOfWeek == DayOfWeek.Sunday)
			{
				return 0;
			}
			else if (DayOfWeek.Monday == dayOfWeek)
			{
				return 1;
			}
			else if (DayOfWeek.Tuesday == dayOfWeek)
			{
				return 2;
			}
			else if (DayOfWeek.Wednesday == dayOfWeek)
			{
				return 3;
			}
			else if (DayOfWeek.Thursday == dayOfWeek)
			{
				return 4;
			}
			else if (DayOfWeek.Friday == dayOfWeek)
			{
				return 5;
			}
			else
			{
				return 6;
			}
		}

		/// <summary>
		/// Based on unit, get start date
		/// </summary>
		/// <param name="unit">unit</param>
		/// <returns></returns>
		public static DateTime GetVirusTop5StartDate(PatchReportUnit unit)
		{
			DateTime startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

			// get day based virus
			if (PatchReportUnit.Day == unit)
			{
				// The day window is the last ten days, including today. Example: if today is the
				// 20th, it starts on the 11th.
				return startDate.AddDays(-9);
			}
			// get week based virus
			int subToFirstDayOfWeek = -(GetDaysFromSunday(DateTime.Now.DayOfWeek));
			startDate = startDate.AddDays(subToFirstDayOfWeek);
			// The start is nine weeks before this week's Sunday, so the ten weekly columns end
			// with the current week. Example: for Wednesday the 17th, Sunday is the 14th, and the
			// start is 63 days earlier.
			return startDate.AddDays(-63); //don't subtract the first 7 days
		}

		/// <summary>
		/// Get the specified time's virus column name
		/// </summary>
		/// <param name="startDate">startDate</param>
		/// <param name="timeFormat">Short date pattern</param>
		/// <returns></returns>
		public static string GetVirusTop5ColumnName(DateTime startDate, String timeFormat)
		{
			String columnname = startDate.ToString(timeFormat);
			int pos = timeFormat.IndexOf("yyyy");

			// yyyy/mm/dd
			if (pos == 0)
			{
				if (timeFormat.IndexOf("/") == 4)
				{
					// For year-first patterns with a slash after the year, the first five
					// characters ("yyyy/") are dropped to leave month and day.
					columnname = columnname.Substring(5);
				}
			}
			// mm/dd/yyyy
			else if (pos > 0)
			{
				//default
				char[] ca = "/".ToCharArray();
				int startindex = (pos - 1);
				// When the year comes last and is preceded by a slash, the final five characters
				// ("/yyyy") are cut off. Other patterns keep the full date.
				if (timeFormat.IndexOfAny(ca, startindex) == startindex)
				{
					columnname = columnname.Substring(0, columnname.Length - 5);
				}
			}

			return columnname;
		}

		/// <summary>
		/// Create base SQL for all virus counts report on Dashboard and 
		/// </summary>
		/// <param name="lineGraphReport">lineGraphReport</param>
		/// <returns>Base SQL</returns>
		public static string GetBaseSQL(PatchLineGraphReport lineGraphReport)
		{
			string baseSQL = String.Empty;
			// Virus
			if (PatchLineGraphReport.Virus == lineGraphReport)
			{
				baseSQL = @"SELECT DISTINCT (ph.Patch),
	                            (SELECT COUNT (DISTINCT (ph.Computer_Idn))) as VirusCount
                            FROM 
	                            PatchHistory ph, Computer c
                            WHERE
	                            ph.Computer_Idn = c.Computer_Idn
	                            AND ph.Type = 80
	                            AND ph.ActionDate >= ? AND ph.ActionDate < ?
                            GROUP BY ph.Patch";
			}
			// Computers Infected
			else if (PatchLineGraphReport.ComputerInfected == lineGraphReport)
			{
				baseSQL = @"SELECT COUNT (DISTINCT (ph.Computer_Idn)) as VirusCount
							FROM 
								PatchHistory ph, Computer c
						    WHERE
								ph.Computer_Idn = c.Computer_Idn
                                AND ph.Type = 80
								AND ph.ActionDate >= ? AND ph.ActionDate < ?";
			}
			// AV Realtime & Email Scan
			else if (PatchLineGraphReport.AVRealtimeAndEmail == lineGraphReport)
			{
				baseSQL = @"SELECT COUNT (DISTINCT (ph.Computer_Idn)) as VirusCount
							FROM 
								PatchHistory ph,
                                Computer c
						    WHERE
								ph.Computer_Idn = c.Computer_Idn
                                AND ph.Type = 80
								AND ph.ActionCode in (18, 20, 22)
								AND ph.ActionDate >= ? AND ph.ActionDate < ?";
			}
			// AV Manual Scan
			else if (PatchLineGraphReport.AVManual == lineGraphReport)
			{
				baseSQL = @"SELECT COUNT (DISTINCT (ph.Computer_Idn)) as VirusCount
							FROM 
								PatchHistory ph,
                                Computer c
						    WHERE
								ph.Computer_Idn = c.Computer_Idn
                                AND ph.Type = 80
								AND ph.ActionCode in (11, 13, 15, 16)
								AND ph.ActionDate >= ? AND ph.ActionDate < ?";
			}
			// Spyware Scan
			else if (PatchLineGraphReport.Spyware == lineGraphReport)
			{
				baseSQL = @"SELECT COUNT (DISTINCT (ph.Computer_Idn)) as VirusCount
							FROM 
								PatchHistory ph,
                                Computer c
						    WHERE
								ph.Computer_Idn = c.Computer_Idn
                                AND ph.Type = 1
								AND ph.ActionCode in (6,7,8,9)
								AND ph.ActionDate >= ? AND ph.ActionDate < ?";
			}
			// AV Repair Filure
			else if (PatchLineGraphReport.AVRepairFailure == lineGraphReport)
			{
				baseSQL = @"SELECT COUNT (DISTINCT (ph.Computer_Idn)) as VirusCount
							FROM 
								PatchHistory ph,
                                Computer c
						    WHERE
								ph.Computer_Idn = c.Computer_Idn
                                AND ph.Type = 80
								AND ph.ActionCode in (10, 12, 14, 17, 19, 21)
								AND ph.ActionDate >= ? AND ph.ActionDate < ?";
			}
			// Blocked Application
			else if (PatchLineGraphReport.BlockedApp == lineGraphReport)
			{
				baseSQL = @"SELECT COUNT (DISTINCT (ph.Computer_Idn)) as VirusCount
							FROM 
								PatchHistory ph,
                                Computer c
						    WHERE
								ph.Computer_Idn = c.Computer_Idn
                                AND ph.Type = 5
								AND ph.ActionDate >= ? AND ph.ActionDate < ?";
			}

			return baseSQL;
		}

		/// <summary>
		/// Get Max row counts shown in the report
		/// </summary>
		/// <param name="lineGraphReport"></param>
		/// <returns></returns>
		public static int GetMaxRowCounts(PatchLineGraphReport lineGraphReport)
		{
			int iRows = 1;
			if (lineGraphReport == PatchLineGraphReport.Virus)
			{
				iRows = 5;
			}
			return iRows;
		}

		/// <summary>
		/// Check if there is any Virus Scans device in patch history
		/// </summary>
		/// <param name="database">CyviViaDatabase</param>
		/// <param name="unit">PatchReportUnit.Day=day base, otherwise week base</param>
		/// <returns>True or False</returns>
		public static bool AVScanned(CyviViaDatabase database, PatchReportUnit unit)
		{
			bool ret = false;

			DateTime startDate = GetVirusTop5StartDate(unit);
			// The window ends at the current time, inclusive, not at the end of the last period.
			DateTime endDate = DateTime.Now;				
		
			// Pass 2 parameters for the query
			string sql = @"SELECT COUNT (DISTINCT (PatchHistory_Idn)) as PatchHistoryCount
						FROM
							PatchHistory ph,
							Computer c
						WHERE
							ph.Computer_Idn = c.Computer_Idn
							AND ph.Type = 80
							AND ph.ActionDate >= ? AND ph.ActionDate <= ?";

			ArrayList alParams = new ArrayList();
			alParams.Add(startDate);
			alParams.Add(endDate);
			DataTable dt = database.ExecuteDataTableP(sql, alParams.ToArray());
			if (dt != null && dt.Rows.Count > 0)
			{
				ret = (Convert.ToInt32(dt.Rows[0]["PatchHistoryCount"]) > 0);
			}
			return ret;
		}

		/// <summary>
		/// Handle duplicate column
		/// </summary>
		/// <param name="oldTable"></param>
		/// <returns></returns>
		public static DataTable AdjustDuplicates(DataTable oldTable)
		{
			DataTable newTable = new DataTable();
		
			newTable.Columns.Add(oldTable.Columns[0].Caption);
			for(int i = 1; i < oldTable.Columns.Count; i++) 
			{
				newTable.Columns.Add(oldTable.Columns[i].Caption, typeof(decimal));
			}

			foreach(DataRow dr in oldTable.Rows)
			{
				// Assumes exactly twelve columns: name, ten periods and a total. Each source value
				// must convert to decimal.
				newTable.Rows.Add(new object[] {dr[0], dr[1], dr[2], dr[3], dr[4], dr[5], dr[6], dr[7], dr[8], dr[9], dr[10], dr[11]});
			}
		

			ArrayList list = new ArrayList();		
			
			for(int i = 1; i <= 10; i++) 
			{
				list.Clear();
			
				for(int j = oldTable.Rows.Count - 1; j >= 0; j--) 
				{
					// Each column is scanned from the last row up, so when two rows hold the same
					// value, the lower row keeps it. Later copies get +0.1, +0.2, and so on, up to
					// +0.4, so chart points do not fall on top of each other. A fifth copy of the
					// same value is left unchanged.
					decimal val = (decimal)newTable.Rows[j][i];
					if(!list.Contains(val)) 
					{
						list.Add(val);
					} 
					else 
					{
						for(int ii = 1; ii < 5; ii++) 
						{
							decimal newVal =  val + (decimal)0.1 * ii;
							if(!list.Contains(newVal)) {
								list.Add(newVal);
								newTable.Rows[j][i] =  newVal;
								break;	
							}
						}
					}
				}
			}

			return newTable;
		}

		/// <summary>
		/// Insert 
		/// </summary>
		/// <param name="srcTable"></param>
		/// <param name="destTable"></param>
		/// <param name="objName"></param>
		public static void InsertRow(DataTable srcTable, ref DataTable destTable, string objName)
		{
			int[] srcRow = new int[10];
			for (int i = 0; i < srcTable.Rows.Count; i++)
			{
				int newRow = destTable.Rows.Count;
				// The inner loop runs once for each source row, so each source row is
				// appended once.
				for(int j = newRow; j < newRow + 1; j++) 
				{
					// Get the DataTable value for column(int) 
					for (int k = 0; k < 10; k++)
					{
						string columnName = srcTable.Columns[k+1].Caption;
						srcRow[k] = Convert.ToInt32(srcTable.Rows[i][columnName]);
					}
					
					int total = Convert.ToInt32(srcTable.Rows[i][TotalCountColumn]);

					destTable.Rows.Add(new object[]{objName, srcRow[0], srcRow[1], srcRow[2], srcRow[3], srcRow[4], srcRow[5], 
													srcRow[6], srcRow[7], srcRow[8], srcRow[9], total});

				}
			}
		}

		/// <summary>
		/// Initial column and rows for the new table
		/// </summary>
		/// <param name="srcTable">Source dataTable</param>
		/// <param name="destTable">Destination dataTable</param>
		public static void InitializeTable(DataTable srcTable, ref DataTable destTable)
		{
			// Removes all rows and columns, then rebuilds the columns as untyped string columns
			// named from the source captions.
			destTable.Clear();
			destTable.Columns.Clear();

			//Add the first column of old table as the header row in the new table
			for (int i = 0; i < srcTable.Columns.Count; i++)
			{
				string objName = srcTable.Columns[i].Caption;
				destTable.Columns.Add(objName);
			}
		}


		/// <summary>
		/// VirusHitCount saved for the virus report
		/// </summary>
		private class VirusHitCount : IComparable
		{
			public string Name;
			
			// 10 periods
			public int TotalCount
			{
				get
				{
					int temp = 0;
					for (int i = 0; i < 10; i++)
					{
						temp += CountsList[i];
					}
					return temp;
				}
			}

			// 10 periods
			public int[] CountsList = new int[10];

			public VirusHitCount(string name)
			{
				Name = name;
				for (int i = 0; i < 10; i++)
				{
					CountsList[i] = 0;
				}
			}

			public int CompareTo(object obj)
			{
				// The argument is compared with this instance, the reverse of the usual order, so
				// sorting puts the largest total first.
				return ((VirusHitCount)obj).TotalCount.CompareTo(TotalCount);
			}

		}
	}
}

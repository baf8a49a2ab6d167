/*
 * Stores, reads and prunes snapshots of per-vulnerability scan and repair counts, each stamped
 * with a log date. A PatchTrend instance holds one snapshot row: it is built from counts, from a
 * DataRow via Fill, or by id, and Save inserts or updates it. The static methods work on whole
 * tables through the shared DBCache.db connection. SaveTrendInfoForVulnerabilities is the periodic
 * entry point: it runs CalculateTrendInfoForVulnerabilities, which copies the current
 * Vulnerability and VulCountsScoped counts into the trend tables under one database timestamp, and
 * then purges history older than the configured retention. DoUpgrade merges rows from the
 * PatchTrendVulCounts table into PatchTrend and then drops PatchTrendVulCounts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class PatchTrend
	{
		#region Data Members

		/// <summary>
		/// A value of zero or less marks a record not yet stored, so Save inserts it and keeps the
		/// new id from then on.
		/// </summary>
		public int PatchTrend_Idn = -1;
		public int Vulnerability_Idn = -1;
		public int Detected;
		public int Scanned;
		public int NotScannedCount;
		public int Repaired;
		public int RepairFailures;
		/// <summary>
		/// Stays MinValue until a constructor, Fill (when the row has a LogDate column) or the
		/// caller sets it.
		/// </summary>
		public DateTime LogDate = DateTime.MinValue;

        #endregion

		#region Constructors and Creation

		public PatchTrend()
		{
			Initialize();
		}

		/// <summary>
		/// PatchTrend_Idn keeps -1 here, so the first Save inserts a new row.
		/// </summary>
		public PatchTrend (int vulnerability_Idn, int scannedCount, int notScannedCount, int detectedCount, int repairedCount, int repairFailedCount, DateTime logDate)
		{
			Vulnerability_Idn = vulnerability_Idn;
			Scanned = scannedCount;
			Detected = detectedCount;
			NotScannedCount = notScannedCount;
			Repaired = repairedCount;
			RepairFailures = repairFailedCount;
			LogDate = logDate;
			Initialize();
		}

		public PatchTrend(DataRow row)
		{
			// Fill catches its own errors and returns false, so a missing or unconvertible
			// Vulnerability_Idn column surfaces here as this exception.
			if (!Fill(row))
				throw new Exception("PatchTrend constructor failed to fill from DataRow");
			Initialize();
		}

		/// <summary>
		/// Builds an unsaved snapshot from the live Vulnerability counts. The query has no
		/// PatchTrend_Idn or LogDate column, so Fill leaves the id at -1 and the date is set from
		/// the argument. Returns null when no Vulnerability row has this id.
		/// </summary>
		public static PatchTrend GetCountsForVulnerability(int vulnerability_Idn, DateTime logDate)
		{
			CyviViaDatabase theDatabase = DBCache.db;
			string sql = string.Format ("SELECT Vulnerability_Idn, Detected, Scanned, NotScannedCount, Repaired, RepairFailures from Vulnerability where Vulnerability_Idn = {0}", vulnerability_Idn);
			DataTable table = theDatabase.ExecuteDataTable (sql);
			if (table.Rows.Count < 1)
				return null;

			PatchTrend record = new PatchTrend(table.Rows[0]);
			record.LogDate = logDate;
			return record;
		}

		public PatchTrend(int id)
		{
			CyviViaDatabase theDatabase = DBCache.db;
			DataRow row = theDatabase.ExecuteRow("PatchTrend",id);
			if (!Fill(row))
				throw new Exception("PatchTrend constructor cannot find record for id " + id);
			Initialize();
		}

        //Init any non constant datamembers here
		protected void Initialize()
		{

		}

		#endregion

		#region Properties
		
		/// <summary>
		/// Columns carry the pt alias, so a query using this list must alias the PatchTrend table
		/// as pt.
		/// </summary>
		public static string ColumnsToGet
		{
			get
			{
				return "pt.PatchTrend_Idn, pt.Vulnerability_Idn, pt.Detected, pt.Scanned, pt.NotScannedCount, pt.Repaired, pt.RepairFailures, pt.LogDate";
			}
		}

		#endregion

		#region Database code
		
		/// <summary>
		/// Vulnerability_Idn is the only column that must be present; missing count columns default
		/// to 0 and a missing PatchTrend_Idn to -1. Any conversion error is logged and reported as
		/// false instead of being thrown.
		/// </summary>
		public virtual bool Fill(DataRow row)
		{
			try
			{
				PatchTrend_Idn = GlobalBiz.GetOptionalRowIntValue(row, "PatchTrend_Idn", -1);
				Vulnerability_Idn = Convert.ToInt32(row["Vulnerability_Idn"]);
				Detected = GlobalBiz.GetOptionalRowIntValue(row, "Detected", 0);
				Scanned = GlobalBiz.GetOptionalRowIntValue(row, "Scanned", 0);
				NotScannedCount = GlobalBiz.GetOptionalRowIntValue(row, "NotScannedCount", 0);
				Repaired = GlobalBiz.GetOptionalRowIntValue(row, "Repaired", 0);
				RepairFailures = GlobalBiz.GetOptionalRowIntValue(row, "RepairFailures", 0);
				if (row.Table.Columns.Contains("LogDate"))
					LogDate = Convert.ToDateTime(row["LogDate"]);
				return true;
			}
			catch(Exception error)
			{
				RollingLog.Log ("PatchTrend.Fill failed: " + error.ToString());
				return false;
			}
		}

		public bool Save (CyviViaDatabase database)
		{
			try
			{
				if (PatchTrend_Idn <= 0)
				{
					string[] names = {"Vulnerability_Idn", "Detected", "Scanned", "NotScannedCount", "Repaired", "RepairFailures", "LogDate"};
					object[] values = {Vulnerability_Idn, Detected, Scanned, NotScannedCount, Repaired, RepairFailures, LogDate};
					// The id returned by the insert is stored, so a later Save on the same
					// instance updates this row.
					PatchTrend_Idn = database.ExecuteInsertP ("PatchTrend", names, values);
					return true;
				}
				else
				{
					string[] names = {"Vulnerability_Idn", "Detected", "Scanned", "NotScannedCount", "Repaired", "RepairFailures", "LogDate"};
					object[] values = {Vulnerability_Idn, Detected, Scanned, NotScannedCount, Repaired, RepairFailures, LogDate};
					database.ExecuteUpdateP("PatchTrend", names, values, PatchTrend_Idn);
					return true;
				}
			}
			catch (Exception error)
			{
				RollingLog.Log ("PatchTrend.Save: " + error.ToString());
				return false;
			}
		}

		/// <summary>
		/// Writes one row per severity and type, taking the largest Detected, Scanned and
		/// NotScannedCount in each group, and then does the same per scope from VulCountsScoped.
		/// Both inserts are stamped with the given log date. If the first insert throws, the scoped
		/// insert is not run.
		/// </summary>
		public static bool SaveCompCounts (CyviViaDatabase database, DateTime logdate)
		{
			try
			{
				DBCache.db.ExecuteNonQueryP ("insert into PatchTrendCompCounts (Severity, Type, DetectedCount, ScannedCount, NotScannedCount, LogDate)\r\n" +
						"					SELECT severity, type, max(Detected) as d1, max(Scanned) as s1, max(NotScannedCount) as n1, ? as theDate \r\n" +
						"					FROM Vulnerability GROUP BY severity, type ORDER BY severity", logdate);
				DBCache.db.ExecuteNonQueryP ("insert into PatchTrendCompCountsScoped (Scope_Idn, Severity, Type, DetectedCount, ScannedCount, NotScannedCount, LogDate)\r\n" +
					"					SELECT vcs.Scope_Idn, v.severity, v.type, max(vcs.Detected) as d1, max(vcs.Scanned) as s1, max(vcs.NotScannedCount) as n1, ? as theDate \r\n" +
					"					FROM VulCountsScoped vcs, Vulnerability v Where v.Vulnerability_idn = vcs.Vulnerability_Idn GROUP BY vcs.Scope_Idn, v.severity, v.type ORDER BY vcs.Scope_Idn, v.severity", logdate);
				return true;
			}
			catch (Exception error)
			{
				RollingLog.Log ("PatchTrend.SaveCompCounts: " + error.ToString());
				return false;
			}
		}

		// Remove all data
		public static bool PurgeAll()
		{
			try
			{
				CyviViaDatabase database = DBCache.db;

				// The first failing delete stops the rest and makes the method return false.
				database.ExecuteNonQuery("DELETE from PatchTrend");
				database.ExecuteNonQuery("DELETE from PatchTrendScoped");
				database.ExecuteNonQuery("DELETE FROM PatchTrendCompCounts");
				database.ExecuteNonQuery("DELETE FROM PatchTrendCompCountsScoped");
				DeviceCounts.PurgeAll();

				try
				{
					// A failed truncate is swallowed, so it does not affect the result.
					database.ExecuteNonQuery("truncate table ComputerVulnerability");
				}
				catch
				{}
		
				return true;
			}
			catch (Exception error)
			{
				RollingLog.Log("PurgeAll exception: " + error.ToString());
				return false;
			}
		}

		#endregion

		#region Global Code

		// record trend information for existing vulnerabilities
		public static void SaveTrendInfoForVulnerabilities (int removeOldDataDays)
		{
            ArrayList vulnerability_Idns = new ArrayList();
			bool retVal = true;
			CyviViaDatabase db = DBCache.db;

            // Only the number of collected ids is used downstream, to size the progress message.
            string sql = "SELECT vulnerability_idn from vulnerability WHERE Status in (1,-2)";
			DataTable table = db.ExecuteDataTable (sql);
			foreach(DataRow row in table.Rows)
				vulnerability_Idns.Add(Convert.ToInt32(row["vulnerability_idn"]));

			if (!CalculateTrendInfoForVulnerabilities (vulnerability_Idns))
				retVal = false;

			// now purge old trend information
			if (removeOldDataDays > 0)
			{
				DateTime date = db.GetDate();
				DateTime oldest = date - new TimeSpan(removeOldDataDays, 0,0,0,0);
				ProgressEvent.TriggerEvent(ProgressEventTypes.Status, string.Format(PatchResources.GetString("Event.RemovingOldHistory"), removeOldDataDays));
				db.ExecuteNonQuery(string.Format("DELETE from PatchTrend where LogDate < {0}", db.PrepToString(oldest)));
				db.ExecuteNonQuery(string.Format("DELETE from PatchTrendScoped where LogDate < {0}", db.PrepToString(oldest)));
				db.ExecuteNonQuery(string.Format("DELETE from PatchTrendCompCounts where LogDate < {0}", db.PrepToString(oldest)));
				db.ExecuteNonQuery(string.Format("DELETE from PatchTrendCompCountsScoped where LogDate < {0}", db.PrepToString(oldest)));
				db.ExecuteNonQuery(string.Format("DELETE from DeviceCounts where LogDate < {0}", db.PrepToString(oldest)));
			}

            DateTime theTime = DateTime.Now;

			bool enablePurgeAVPatchHistory = PatchSettings.GetIntValue("EnableAutomaticPurgeAVPatchHistory", 0) == 1;
			if (enablePurgeAVPatchHistory)
			{
				int daysToKeepInformation = PatchSettings.GetIntValue("AutomaticPurgeAVPatchHistory", 90);
				ProgressEvent.TriggerEvent(ProgressEventTypes.Status, string.Format(PatchResources.GetString("Event_RemovingAVPatchHistory"), daysToKeepInformation));
				// Subtracting the current hour and minute moves the cutoff back to about the start
				// of that day. At 14:35 with 90 days kept, the cutoff is 90 days, 14 hours and 35
				// minutes ago, which is close to midnight 90 days earlier.
				PatchInstallRecord.Purge(VulnerabilityType.HistoryAntiVirus, DateTime.Now - new TimeSpan(daysToKeepInformation, theTime.Hour, theTime.Minute, 0));
			}

			bool enablePurgeRebootPatchHistory = PatchSettings.GetIntValue("EnableAutomaticPurgeRebootPatchHistory", 0) == 1;
			if (enablePurgeRebootPatchHistory)
			{
				int daysToKeepInformation = PatchSettings.GetIntValue("AutomaticPurgeRebootPatchHistory", 14);
				ProgressEvent.TriggerEvent(ProgressEventTypes.Status, string.Format(PatchResources.GetString("Event_RemovingRebootPatchHistory"), daysToKeepInformation));
				PatchInstallRecord.Purge(VulnerabilityType.RebootPatch, DateTime.Now - new TimeSpan(daysToKeepInformation, theTime.Hour, theTime.Minute, 0));
			}

			// purge old workflow actions too
			int purgeWfAfter = PatchSettings.GetIntValue("RemoveOldWorkflowActionHistoryAfter", 90);
			// The default of 90 days applies when the setting is absent; a value of zero or less
			// turns this purge off.
			if (purgeWfAfter > 0)
			{
				DateTime date = db.GetDate();
				DateTime oldest = date - new TimeSpan(purgeWfAfter, 0,0,0,0);
				ProgressEvent.TriggerEvent(ProgressEventTypes.Status, string.Format(PatchResources.GetString("Event.RemoveOldWorkflowActionHistoryAfter"), purgeWfAfter));
				Data.Workflow.DBWorkflowAction.PurgeActionHistory(oldest);
			}

			// Only the trend calculation decides between Finished and Warning; the purges above do
			// not change retVal.
			if (retVal)
				ProgressEvent.TriggerEvent(ProgressEventTypes.Finished, PatchResources.GetString("EventText.Finished"));
			else
				ProgressEvent.TriggerEvent(ProgressEventTypes.Warning, PatchResources.GetString("Event.Failed"));
		}

		/// <summary>
		/// Snapshots every row of Vulnerability and VulCountsScoped, not only the given ids, which
		/// are used only for the count in the progress message. Pending patch tasks must run
		/// successfully first; otherwise nothing is written and false is returned without an error
		/// event.
		/// </summary>
		public static bool CalculateTrendInfoForVulnerabilities (ICollection vulnerability_Idns)
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
				if (!PatchTask.ExecuteTasks(true))
					return false;
				// One database timestamp is taken and shared by every insert in this run, so all
				// rows of one snapshot have the same LogDate. The date purges and the duplicate
				// removal in UpgradeTrendVulCounts match rows on that value.
				DateTime datetime = db.GetDate();
				ProgressEvent.TriggerEvent(ProgressEventTypes.NumberOfWorkItems, string.Format(PatchResources.GetString("Event.CalculatingTrendInfo"), vulnerability_Idns.Count, datetime));

				DBCache.db.ExecuteNonQueryP ("insert into patchtrend (vulnerability_idn, scanned, detected, repaired, repairFailures, notscannedCount, logdate)\r\n" +
					"						select vulnerability_idn, scanned, detected, repaired, repairFailures, notscannedCount, ? as theDate from Vulnerability", datetime);

				DBCache.db.ExecuteNonQueryP ("insert into patchtrendscoped (vulnerability_idn, scope_idn, scanned, detected, repaired, repairFailures, notscannedCount, logdate)\r\n" +
					"						select vulnerability_idn, scope_idn, scanned, detected, repaired, repairFailures, notscannedCount, ? as theDate from VulCountsScoped", datetime);

				SaveCompCounts (db, datetime);
				return true;
			}
			catch (Exception error)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.Error, error.Message);
				RollingLog.Log(error.ToString());
				return false;
			}
		}

		public static void DoUpgrade (Version previousVersion)
		{
			// Runs only when the previous version is at least 8.6 and below 8.7.
			if (previousVersion.CompareToString ("8.6") >= 0 && previousVersion.CompareToString ("8.7") < 0)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.NumberOfWorkItems, PatchResources.GetString("Vulnerability.UpgradingTrendInfo"));
				// The old table is dropped only when the merge reports success, so its data stays
				// in place after a failed merge.
				if (UpgradeTrendVulCounts ())
					DropOldTables ();
				ProgressEvent.TriggerEvent(ProgressEventTypes.Finished, PatchResources.GetString("EventText.Finished"));
			}
		}
		
		public static void DropOldTables ()
		{
			try
			{
				CyviViaDatabase database = DBCache.db;
				// A failed drop, for example when the table no longer exists, is ignored.
				try
				{
					database.ExecuteNonQuery ("drop table PatchTrendVulCounts");
				}
				catch {}
			}
			catch (Exception error)
			{
				RollingLog.Log ("DropOldTables failed: " + error.ToString());
			}
		}

		/// <summary>
		/// Returns false when the old table cannot be read or the merge throws, and true when there
		/// is nothing to merge, the data is already present or the merge completes. The finally
		/// block restores LogExceptions on every path, including the early returns.
		/// </summary>
		public static bool UpgradeTrendVulCounts ()
		{
			bool retval = true;
			bool previousLogExceptions = DBCache.db.LogExceptions;
			RollingLog.Log ("Merging trend vulnerability information");
			try
			{
				CyviViaDatabase database = DBCache.db;
				// Exceptions are silenced on the shared cached database until this method
				// returns.
				database.LogExceptions = false;

				// if PatchTrendVulCounts not there, we're done
				DataTable table = database.ExecuteDataTable ("SELECT * FROM PatchTrendVulCounts ORDER BY LogDate");
				// With exception logging off, a null table is taken to mean that
				// PatchTrendVulCounts does not exist.
				if (table == null)
				{
					RollingLog.Log ("PatchTrendVulCounts table doesn't exist.  Returning false...");
					return false;
				}
				if (table.Rows.Count == 0)
				{
					RollingLog.Log ("No data to merge, but PatchTrendVulCounts table exists.");
					return retval;
				}

				// if PatchTrend has dates older than the oldest record in PatchTrendVulCounts, we are ok
				string sql = "SELECT * from PatchTrend WHERE LogDate <= ? ORDER BY LogDate";
				// The first row's LogDate is the oldest in the old table because of the ORDER BY.
				table = database.ExecuteDataTableP (sql, (DateTime)table.Rows[0]["LogDate"]);
				if (table == null)
				{
					RollingLog.Log ("Failed to get the oldest LogDate in PatchTrend.  Returning false...");
					return false;
				}
				if (table.Rows.Count > 0)
				{
					RollingLog.Log ("PatchTrend table already has PatchTrendVulCounts data.");
					return retval;
				}

				// remove duplicate data in PatchTrendVulCounts
				database.ExecuteNonQuery(@"DELETE FROM patchtrendvulcounts WHERE LogDate in 
										(SELECT DISTINCT a.LogDate FROM PatchTrendVulCounts a, PatchTrend b WHERE a.LogDate = b.LogDate)");

				// merge old data!
				table = database.ExecuteDataTable ("SELECT * FROM PatchTrendVulCounts ORDER BY LogDate");
				foreach (DataRow row in table.Rows)
				{
					string[] names = {"Vulnerability_Idn", "Detected", "Scanned", "Repaired", "RepairFailures", "LogDate"};
					// The old DetectedCount becomes Detected; Scanned, Repaired and RepairFailures
					// are written as null, and NotScannedCount is not in the column list.
					object[] values = {row["Vulnerability_Idn"], row["DetectedCount"], null, null, null, row["LogDate"]};
					database.ExecuteInsertP ("PatchTrend", names, values);
				}
			}
			catch (Exception error)
			{
				RollingLog.Log ("UpgradeTrendVulCounts failed: " + error.ToString());
				retval = false;
			}
			finally
			{
				DBCache.db.LogExceptions = previousLogExceptions;
			}
			return retval;
		}

        #endregion
    }
}

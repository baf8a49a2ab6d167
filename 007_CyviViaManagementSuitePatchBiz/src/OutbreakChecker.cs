/*
 * Watches for antivirus outbreaks on a background thread. Callers report antivirus events through
 * HadAnAVEvent and web activity through KeepAlive, and the thread polls every five seconds. A
 * check runs only when an event is pending and the VirusOutbreak bit is set in the mask from
 * SetAVAlertMask. It then fires fifteen minutes after the first event, or sooner once two minutes
 * pass without a KeepAlive. A check finds threats seen on enough distinct computers within the
 * configured hours and tries to raise an alert for each one not alerted within the interval,
 * recording the alert time in PatchAuditTrail. Start creates one shared instance and Quit stops
 * its thread.
 */
using System;
using System.Collections;
using System.Threading;
using System.Data;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{	
	public class OutbreakChecker
	{
		public const string AV_ALERT_INTERVAL = "AVAlertInterval";
		public const string AV_INCLUDE_RISKYPROGRAMS = "AVIncludeRiskyPrograms";
		public const string AV_OUTBREAK_COMP_COUNT = "AvOutbreakComputerCount";
		public const string AV_OUTBREAK_FOUND_HOURS = "AvOutbreakFoundHours";
		public const int AV_MIN_COMPUTER_COUNTS = 50;
		/// <summary>
		/// MinValue means no antivirus event is pending; HadAnAVEvent sets it and CheckForOutbreaks
		/// clears it.
		/// </summary>
		private static DateTime _firstAVEventSinceChecked;
		private static DateTime _lastKeepAlive;
		private bool ShouldQuit = false;
		private Thread fThread;
		private static PatchSources.AVAlertMask _avMask;
		/// <summary>
		/// The shared instance; the constructor also assigns it, and Quit clears it.
		/// </summary>
		private static OutbreakChecker oc;
		#region Start/Quit Members
		public static OutbreakChecker Start()
		{
			if (oc == null)
			{
				oc = new OutbreakChecker();
			}
			return oc;		
		}
		
		protected OutbreakChecker()
		{
			oc = this;
			_firstAVEventSinceChecked = DateTime.MinValue;
			_lastKeepAlive = DateTime.Now;

			// Both domain unload and process exit call Quit so the worker thread is stopped.
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_ProcessExit);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

			fThread = new Thread(new ThreadStart(OutbreakCheckerThread));
			DBCache.CopyConnectionString(fThread);
			fThread.Name = "OutbreakCheckerThread";
			fThread.Start();
		}

		private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			Quit();
		}
		
		public static void Quit() 
		{
			if ( oc != null )
			{
				OutbreakChecker checker = oc;
				// Clearing oc first lets a later Start build a fresh instance, while checker still
				// holds the old one being stopped.
				lock( oc )
				{
					oc = null;
					checker.ShouldQuit = true;
					// Gives the loop one 100 ms tick to see ShouldQuit and return before Abort is
					// used.
					Thread.Sleep(100);
					checker.fThread.Abort();
					checker.fThread.Join(500);
				}
			}
		}

		public static void KeepAlive()
		{
			_lastKeepAlive = DateTime.Now;
		}
		#endregion
		
		#region Thread routines
		private void OutbreakCheckerThread()
		{
			while (true)
			{
				//Sleep 5 seconds before doing the outbreak checking
				for (int j=0; j<AV_MIN_COMPUTER_COUNTS; j++)
				{
					// AV_MIN_COMPUTER_COUNTS (50) serves here only as a count: 50 sleeps of 100 ms
					// give the 5 seconds, with ShouldQuit checked each tick.
					if (ShouldQuit)
					{
						return;
					}
					Thread.Sleep(100);
				}

				if (_firstAVEventSinceChecked != DateTime.MinValue)
				{
					if ((_avMask & PatchSources.AVAlertMask.VirusOutbreak) != 0)
					{
						//It's been more than 15 minutes since our first AV event
						if (DateTime.Now - _firstAVEventSinceChecked > new TimeSpan(0, 0, 15, 0))
						{
							RollingLog.Log("OutbreakCheckerThread: It's been more than 15 minutes since our first AV event. Checking for outbreak...");
							CheckForOutbreaks();
						}
						else if (DateTime.Now - _lastKeepAlive > new TimeSpan(0, 2, 0))
						{
							// Example: first event at 10:00 and last KeepAlive at 10:01; a poll at
							// 10:03:05 sees a gap of over two minutes and checks well before
							// 10:15.
							RollingLog.Log("OutbreakCheckerThread: It's been more than 2 minutes since we got a web service request.");
							CheckForOutbreaks();
						}
					}
				}
			}
		}
		public System.Data.DataTable GetOutbreakInfo(int minCoumputerCounts, int foundHours)
		{
			System.Data.DataTable dtReturn = null;

			// Counts distinct computers per threat in the window [foundSince, currentTime). {0} is
			// an optional name filter and {1} the computer threshold written into the text. The ?
			// parameters are bound in order: foundSince, currentTime, then the pattern.
			string strSQL = @"	SELECT a.Patch, 
									COUNT(DISTINCT (a.Computer_Idn)) as VirusCount
							FROM PatchHistory a
							WHERE a.Type = 80 AND a.ActionCode in (10, 12, 13, 14, 15, 16, 17, 19, 20, 21, 22) 
									AND a.ActionDate >= ? AND a.ActionDate < ? {0}
							GROUP BY a.patch
							HAVING COUNT(DISTINCT (a.computer_idn)) >= {1}";
			
			CyviViaDatabase db = DBCache.db;

			// Both times come from the database clock; with foundHours 10 the window covers the
			// last ten hours.
			DateTime foundSince = db.GetDate().AddHours(-1 * foundHours);
			DateTime currentTime = db.GetDate();

			System.Collections.ArrayList parms = new System.Collections.ArrayList();
			parms.Add(foundSince);
			parms.Add(currentTime);

			string includeRiskyPrograms = string.Empty;
			// Unless the setting equals 1, names starting with "not-a-virus:" are excluded; the
			// pattern fills the third placeholder.
			if (PatchSettings.GetIntValue(AV_INCLUDE_RISKYPROGRAMS, 0) != 1)
			{
				includeRiskyPrograms = "AND a.patch NOT LIKE ?";
				parms.Add("not-a-virus:%");
			}

			strSQL = string.Format(strSQL, includeRiskyPrograms, minCoumputerCounts);

			dtReturn = db.ExecuteDataTableP(strSQL, parms.ToArray());
			
			return dtReturn;
		}

		private void CheckForOutbreaks()
		{
			// Clearing both times first means events arriving during the check start a new pending
			// period.
			_firstAVEventSinceChecked = DateTime.MinValue;
			_lastKeepAlive = DateTime.MinValue;

			// Defaults are 1800 seconds (30 minutes) between alerts per threat, 50 computers and
			// 10 hours.
			int alertInterval = PatchSettings.GetIntValue(AV_ALERT_INTERVAL, 1800);
			int minCoumputerCounts = PatchSettings.GetIntValue(AV_OUTBREAK_COMP_COUNT, AV_MIN_COMPUTER_COUNTS);
			int foundHours = PatchSettings.GetIntValue(AV_OUTBREAK_FOUND_HOURS, 10);

			RollingLog.Log(string.Format("alert interval: {0} seconds, min computer counts: {1}, found in: {2} hours", alertInterval, minCoumputerCounts, foundHours));
			
			DataTable OBinfo = GetOutbreakInfo(minCoumputerCounts, foundHours);

			if (OBinfo != null)
			{
				foreach (DataRow row in OBinfo.Rows)
				{
					int count = Convert.ToInt32(row["VirusCount"]);
					string virus = row["Patch"].ToString();

					// Example: with an interval of 1800 and a last alert 20 minutes ago the threat
					// is skipped; after 30 minutes it alerts again.
					if (AlreadySentAnAlert(virus, alertInterval))
					{
						RollingLog.Log(string.Format("CheckForOutbreaks: Already sent an alert for {0}", virus));
						continue;
					}
					//Send an alert
					SendAVOutbreakAlert(virus, count, foundHours);
				}
			}
		}
		#endregion

		#region DB routines
		public static void AddAVOutbreakData(string virus, DateTime datetime)
		{
			// Inserts an audit row when none exists for the threat name; otherwise updates the
			// EventDate of the first row returned.
			DataTable outbreakInfo = GetAVOutbreakData(virus);

			if (outbreakInfo == null || outbreakInfo.Rows.Count == 0)
			{
				RollingLog.Log(string.Format("AddAVOutbreakData: Adding a record in PatchAuditTrail: virus = {0}, datetime = {1}", virus, datetime.ToString()));
				PatchAuditTrail patch = new PatchAuditTrail(PatchAuditTrail.EventTypeEnum.AVOutbreak, true, 0, 0, datetime, virus);
				patch.Save();
			}
			else
			{
				try
				{
					int idn = Convert.ToInt32(outbreakInfo.Rows[0]["PatchAuditTrail_Idn"]);
					UpdateAVOutbreakData(idn, datetime);
					RollingLog.Log(string.Format("AddAVOutbreakData: Updated the record of PatchAuditTrail_Idn = {0}, Message = {1}, EventDate = {2}", idn, virus, datetime.ToString()));
				}
				catch (Exception ex)
				{
					RollingLog.Log(ex.ToString());
					RollingLog.Log(string.Format("AddAVOutbreakData: Failed to convert PatchAuditTrail_Idn data to integer, not updating EventDate for Message = {0}", virus));
				}
			}
		}

		public static DataTable GetAVOutbreakData(string virus)
		{
			CyviViaDatabase db = DBCache.db;
			string strSQL = @"SELECT PatchAuditTrail_Idn, Message, EventDate FROM PatchAuditTrail WHERE EventType = ? AND Message = ?";
			// Matches rows by EventType AVOutbreak and a Message equal to the threat name.
			return db.ExecuteDataTableP(strSQL, new object[]{Convert.ToInt32(PatchAuditTrail.EventTypeEnum.AVOutbreak), virus});
		}
		private static void UpdateAVOutbreakData(int patchAuditTrail_Idn, DateTime datetime)
		{
			CyviViaDatabase db = DBCache.db;
			// The date goes into the SQL text through db.PrepToString and the id as an integer.
			string strSQL = string.Format(@"
								UPDATE PatchAuditTrail
								SET EventDate = {0} 
								WHERE PatchAuditTrail_Idn = {1}", db.PrepToString(datetime), patchAuditTrail_Idn);
			db.ExecuteNonQuery(strSQL);
		}
		#endregion

		#region Alert Routines
		private bool AlreadySentAnAlert(string virus, int alertInterval)
		{
			DataTable outbreakInfo = GetAVOutbreakData(virus);

			// No recorded alert means one is due.
			if (outbreakInfo == null || outbreakInfo.Rows.Count == 0)
			{
				//Send an alert
				return false;
			}

			// EventDate is parsed from its string form and compared with local DateTime.Now.
			DateTime lastAlertDateTime = DateTime.Parse(outbreakInfo.Rows[0]["EventDate"].ToString());
			TimeSpan alertIntervalTimeSpan = TimeSpan.FromSeconds(alertInterval);

			return (DateTime.Now - lastAlertDateTime < alertIntervalTimeSpan);
		}

		private void SendAVOutbreakAlert(string virus, int virusCount, int foundHours)
		{
			try
			{
				// The time is recorded before raising, so it counts toward the interval even if
				// raising the alert throws.
				AddAVOutbreakData(virus, DateTime.Now);

				string message = string.Format(PatchResources.GetString("Alert.AVOutbreakOccurred"), virus, virusCount, foundHours);
				RollingLog.Log(string.Format("SendAVOutbreakAlert: Sending an outbreak alert: {0}", message));

				Alert alert = new Alert("internal.ldms.LDAV.VirusOutBreakDetected");
				alert.AddPair("VirusType", virus);
				alert.AddPair("VirusCount", virusCount.ToString());
				alert.AddPair("FoundHours", foundHours.ToString());
				alert.RaiseAlert();
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
			}
		}
		#endregion
	
		public static void HadAnAVEvent()
		{
			// Only the first event of a pending period sets the time, so the fifteen minutes count
			// from it; every event also refreshes the keep-alive.
			if (_firstAVEventSinceChecked == DateTime.MinValue)
			{
				_firstAVEventSinceChecked = DateTime.Now;
			}
			KeepAlive();
		}

		public static void SetAVAlertMask(PatchSources.AVAlertMask avMask)
		{
			// The thread reads only the VirusOutbreak bit; until it is set, no checks run.
			_avMask = avMask;
		}
	}
}

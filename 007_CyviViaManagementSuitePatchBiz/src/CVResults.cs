using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Xml.Serialization;
using System.Linq;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class CVResults
	{
		private Dictionary<string,CVResult> _entriesTable = new Dictionary<string, CVResult>();
		[XmlIgnore]
		public Dictionary<CyviVia.ManagementSuite.Data.VulnerabilityType, DateDictionaryEntry> Dates;
		[XmlIgnore]
		private bool datesChanged = false;
		[XmlIgnore]
		private Nullable<int> Platform_Idn = null;

		[XmlIgnore]
		public int Computer_Idn = -1;
		[XmlIgnore]
		public int CVResults_Idn = -1;
		[XmlIgnore]
		public DateTime LastScanDate = DateTime.MinValue;
		public string Platform;
		[XmlIgnore]
		public string DisplayName = "";
		private string _lang;

		public List<CVResult> _entries;
		private Dictionary<int, bool> _scopeMap = null;
		private List<int> _scopeIdns = null;

		[XmlIgnore]
		public Dictionary<string,CVResult> EntriesTable
		{
			get { return _entriesTable; }
			set
			{
				_entriesTable = value;
				// Replacing the table invalidates the by-VulID index. It is rebuilt on the next
				// lookup.
				_entriesByVulID = null;
			}
		}

		private Dictionary<string, List<CVResult>> _entriesByVulID = null;

		public DateTime __lastProcessedRequestDate = DateTime.MinValue;

		public CVResults()
		{
			Dates = new Dictionary<CyviVia.ManagementSuite.Data.VulnerabilityType,DateDictionaryEntry>();
			// Initialize the dictionary entries to the correct types, with valid DateDictionaryEntry contents for each type
			foreach (DateDictionaryEntry entry in CVResults.dateEntryMappings)
			{
				Dates[entry.Type] = new DateDictionaryEntry(entry);
			}
		}

		public CVResults(DataRow row) : this()
		{
			if (! Fill(row))
			{
				throw new Exception( "VulScanResult constructor for DataRow cannot fill record for "+row);
			}
		}

		protected CVResults(int ComputerIdn) : this()
		{
			Computer_Idn = ComputerIdn;
		}

		public string Lang
		{
			get { return this._lang; }
			set
			{
				this._lang = value;
				if ( ! String.IsNullOrEmpty(this._lang))
				{
					// Language codes are upper-cased and ESP is normalized to ESN, so both
					// spellings compare equal to cache entries.
					this._lang = this._lang.ToUpper().Replace("ESP","ESN");
				}
			}
		}

		[XmlIgnore]
		private Dictionary<int, bool> ScopeMap
		{
			get
			{
				// ScopeMap stays null when the computer has no id. ContainsResultsOrNotRelevant
				// would then throw once it reaches a scoped vulnerability.
				if (this._scopeMap == null && this.ScopeIdns != null)
				{
					this._scopeMap = new Dictionary<int, bool>();
					foreach (int scopeIdn in this.ScopeIdns)
					{
						this._scopeMap[scopeIdn] = true;
					}
				}
				return this._scopeMap;
			}
		}

		private List<int> ScopeIdns
		{
			get
			{
				// Scopes are loaded once per instance and are not refreshed when machine scope
				// membership changes.
				if (this._scopeIdns == null && this.Computer_Idn > 0)
				{
					this._scopeIdns = new List<int>();
					this._scopeIdns = Scope2.GetMachineScopes(this.Computer_Idn);
				}
				return this._scopeIdns;
			}
		}

		private void UpdateLastScanDates(string scanTypes)
		{
			if (String.IsNullOrEmpty(scanTypes))
			{
				return;
			}
			string[] typeArray = scanTypes.Split(',');
			foreach (string typeAsString in typeArray)
			{
				try
				{
					// A non-numeric type is logged and skipped, and the rest of the list is still
					// processed.
					VulnerabilityType type = (VulnerabilityType)(System.Convert.ToInt32(typeAsString));
					// Only types below 10, plus AlertCompliance, have last-scan columns. Other
					// type ids in the list are ignored without error.
					if ((int)type < 10 || type == VulnerabilityType.AlertCompliance)
					{
						this.datesChanged |= this.Dates[type].Update(this.LastScanDate);
					}
				}
				catch (Exception e)
				{
					RollingLog.Log("Error updating Last scan date for type {0}.  {1}", typeAsString, e.ToString());
				}
			}
		}

		/// <summary>
		/// Must run after deserializing. It rebuilds the keyed table from the serialized list, and
		/// a later duplicate key overwrites an earlier one.
		/// </summary>
		public void AfterDeserialize()
		{
			this.EntriesTable.Clear();
			foreach (CVResult entry in _entries)
			{
				this.EntriesTable[entry.Key] = entry;
			}
			_entries = null;
		}

		public void BeforeSerialize()
		{
			_entries = new List<CVResult>();
			_entries.AddRange(this.EntriesTable.Values);

			// Sorting gives a stable element order in the serialized bytes.
			_entries.Sort();
		}

		private bool AddEntry(CVResult e)
		{
			// Entries with no Vul_ID are dropped silently but still reported as success. Callers
			// treat true as "nothing went wrong".
			if (e.Vul_ID == null || e.Vul_ID.Length == 0)
			{
				return true; // Return true because the entry was not added, but also isn't an error
			}
			// Never have more than one record for the same vulnerability
			// if a line is added that contains the same vul id as a wildcard "All" entry (or "Dependency" entry)
			// remove the superseded line first
			this.EntriesTable.Remove(CVResult.GetKey(e.Vul_ID, "Dependency"));
			this.EntriesTable.Remove(CVResult.GetKey(e.Vul_ID, "*"));
			
			this.EntriesTable[e.Key] = e;
			return true;
		}

		// Create an entry for the specified scan result and add it to the CVResults object
		private bool AddEntry(DateTime scanDate, VulScanResult r) 
		{
			CVResult entry = new CVResult(r.Vul_ID, r.Lang, r.Patch);
			entry.Update(scanDate, r);
			return AddEntry(entry);
		}

		private bool AddEntry(DateTime scanDate, LinuxVulnerability r)
		{
			CVResult entry = null;
			// Must choose the patch key the same way as AddOrUpdateEntry, or the stored key would
			// not match later lookups.
			if (string.IsNullOrEmpty(r.Products.First().UniqueFilename))
			{
				entry = new CVResult(r.VulId, r.Lang, r.Products.First().PatchName);
			}
			else
			{
				entry = new CVResult(r.VulId, r.Lang, r.Products.First().UniqueFilename);
			}
			entry.Update(scanDate, r);
			return AddEntry(entry);
		}

		public void RemoveEntry(CVResult e)
		{
			if (this.EntriesTable.ContainsKey(e.Key))
			{
				this.EntriesTable.Remove(e.Key);
			}
			List<CVResult> list;
			// Keeps the lazy index in step so the VulID drops out once its last entry is removed.
			if (this._entriesByVulID != null && this._entriesByVulID.TryGetValue(e.Vul_ID, out list))
			{
				list.Remove(e);
				if (list.Count == 0)
				{
					this._entriesByVulID.Remove(e.Vul_ID);
				}
			}
		}

		public List<CVResult> GetEntries(string vulid)
		{
			return GetEntries(vulid, null);
		}

		public List<CVResult> GetEntries(string vulid, string patch)
		{
			if (!String.IsNullOrEmpty(patch))
			{
				List<CVResult> array = new List<CVResult>();
				CVResult entry = GetEntry(vulid, patch);
				if (entry != null)
				{
					array.Add(entry);
				}
				return array;
			}
			return this.GetEntriesByVulID(vulid);
		}

		public bool ContainsResultsForVulID(string vulid)
		{
			if (this._entriesByVulID == null)
			{
				this.LoadEntriesByVulID();
			}
			return this._entriesByVulID.ContainsKey(vulid);
		}

		/// <summary>
		/// Entries from the lazily built index are checked against EntriesTable again, since the
		/// index can hold entries removed by a path that does not update it.
		/// </summary>
		private List<CVResult> GetEntriesByVulID(string vulid) { 
			if (this._entriesByVulID == null)
			{
				LoadEntriesByVulID();
			}
			List<CVResult> list;
			List<CVResult> realList = new List<CVResult>();
			if ( this._entriesByVulID.TryGetValue(vulid, out list))
			{
				foreach (CVResult e in list)
				{
					if (GetEntry(e.Vul_ID, e.Patch) != null)
					{
						realList.Add(e);
					}
				}
			}
			return realList;
		}

		private void LoadEntriesByVulID()
		{
			this._entriesByVulID = new Dictionary<string, List<CVResult>>();
			foreach ( CVResult e in this.EntriesTable.Values )
			{
				List<CVResult> list;
				if ( !this._entriesByVulID.TryGetValue(e.Vul_ID, out list) )
				{
					list = new List<CVResult>();
					this._entriesByVulID[e.Vul_ID] = list;
				}
				list.Add(e);
			}
		}

		public CVResult GetEntry(string vulid, string patch)
		{
			return GetEntry(CVResult.GetKey(vulid,patch));
		}

		public CVResult GetEntry(string key)
		{
			if (! this.EntriesTable.ContainsKey(key))
			{
				return null;
			}
			return this.EntriesTable[key];
		}

		#region Database Methods
		public static bool Delete( System.Collections.ArrayList ids )
		{
			int[] ids2 = new int[ids.Count];
			ids.CopyTo(ids2);
			return Delete(ids2);
		}

		public bool Delete()
		{
			int[] ids = { this.CVResults_Idn };
			return Delete(ids);
		}

		public static bool Delete( int[] ids )
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
				db.ExecuteDelete("CVResults",ids);
				return true;
			}
			catch ( Exception e )
			{
				RollingLog.Log( "CVResults.Delete failed: "+ e.Message );
				return false;
			}
		}

		public static CVResults Get( int computerIdn )
		{
			CVResults results = CVResults.Find(computerIdn);
			if (results == null)
			{
				results = CVResults.New(computerIdn);
			}
			return results;
		}

		public static CVResults New( int computerIdn )
		{
			return new CVResults(computerIdn);
		}

		public static readonly DateDictionaryEntry[] dateEntryMappings = {
			new DateDictionaryEntry(VulnerabilityType.OtherVulnerabilities		, "VALastScanDate"				, "\"Computer\".\"Last Vulnerability Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Spyware					, "SpywareLastScanDate"			, "\"Computer\".\"Last Spyware Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Security					, "SecurityLastScanDate"		, "\"Computer\".\"Last Security Check Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Update					, "UpdateLastScanDate"			, "\"Computer\".\"Last Update Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.UserDefined				, "UserDefinedLastScanDate"		, "\"Computer\".\"Last Custom Definition Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Blocked					, "BlockedLastScanDate"			, "\"Computer\".\"Last Blocked Application Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Patch						, "PatchSWLastScanDate"			, "\"Computer\".\"Last Software Updates Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Driver					, "PatchDriversLastScanDate"	, "\"Computer\".\"Last Driver Updates Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.Definitions				, "PatchAVLastScanDate"			, "\"Computer\".\"Last Antivirus Updates Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.AlertCompliance			, "ComplianceLastScanDate"		, "\"Computer\".\"Last Compliance Scan Date\"" ),
			new DateDictionaryEntry(VulnerabilityType.UpdatePackageVulnerability, "SWPackageLastScanDate"		, "\"Computer\".\"Last Distribution Package Scan Date\"" )
		};

		private static string ColumnsToGetForComputer
		{
			get
			{
				// Add DisplayName, VALastScanDate
				string columns = "c.DisplayName,";
				foreach (DateDictionaryEntry mapEntry in CVResults.dateEntryMappings)
				{
					columns += String.Format("c.{0},", mapEntry.DBColumnName);
				}
				return columns.TrimEnd(',');
			}
		}

		public static CVResults Find( int computerIdn )
		{
			DataTable table = DBCache.db.ExecuteDataTableP("select cv.*, " + ColumnsToGetForComputer + " FROM CVResults cv, Computer c where cv.Computer_Idn = ? AND cv.Computer_Idn = c.Computer_Idn ORDER BY c.DisplayName",
				computerIdn);
			if (table.Rows.Count == 0)
			{
				return null;
			}
			CVResults entry = new CVResults(computerIdn);
			// Now go through the table and fill in the byte arrays for the result data	// only have one row anyway
			if (DBCache.db.IsOracle)
			{
				DataTable rows = DBCache.db.ExecuteDataTableP("select cv.results from CVResults cv WHERE cv.Computer_Idn = ?", computerIdn);
				if (rows != null && rows.Rows.Count >= 1)
				{
					table.Rows[0]["results"] = rows.Rows[0]["results"];
				}
			}
			entry.Fill(table.Rows[0]);
			return entry;
		}

		public static Hashtable FindByPatchCampaignStep(int patchCampaignStepIdn)
		{
			DataTable table = DBCache.db.ExecuteDataTableP("select cv.*, " + ColumnsToGetForComputer + " FROM CVResults cv, Computer c, PatchCampaignStepComputer where PatchCampaignStepComputer.PatchCampaignStep_Idn = ? and cv.Computer_Idn =  PatchCampaignStepComputer.Computer_Idn  AND cv.Computer_Idn = c.Computer_Idn ORDER BY c.DisplayName",
				patchCampaignStepIdn);
			if (table.Rows.Count == 0)
			{
				return null;
			}
			// Now go through the table and fill in the byte arrays for the result data
			if (DBCache.db.IsOracle)
			{
				DataTable rows = DBCache.db.ExecuteDataTableP("select cv.results  FROM CVResults cv, Computer c, PatchCampaignStepComputer where PatchCampaignStepComputer.PatchCampaignStep_Idn = ? and cv.Computer_Idn =  PatchCampaignStepComputer.Computer_Idn  AND cv.Computer_Idn = c.Computer_Idn ORDER BY c.DisplayName", patchCampaignStepIdn);
				if (rows != null && rows.Rows.Count >= 1)
				{
					int i = 0;
					// Copies by position. This relies on both queries returning rows in the same
					// DisplayName order.
					foreach (DataRow entryRow in rows.Rows)
					{
						table.Rows[i]["results"] = entryRow["results"];
						i++;
					}
				}
			}

			Hashtable returnTable = new Hashtable();
			foreach (DataRow row in table.Rows)
			{
				CVResults entry = new CVResults(System.Convert.ToInt32(row["Computer_Idn"]));
				entry.Fill(row);
				returnTable.Add(System.Convert.ToInt32(row["Computer_Idn"]), entry);	// computer idn
			}
			return returnTable;
		}

		// Find the stored scan results for a computer and apply the pending patch tasks to them
		public static CVResults FindAndUpdate(int computerIdn)
		{
			return FindAndUpdate(computerIdn, PatchTask.GetTasks(false));
		}

		public static CVResults FindAndUpdate(int computerIdn, List<PatchTask> tasks)
		{
			// With no tasks the stored record is returned as is, without being saved.
			if ( tasks == null || tasks.Count == 0 )
			{
				CVResults clearResult = Find(computerIdn);
				if (clearResult != null)
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.ProcessingComputer"), clearResult.DisplayName));
				}
				return clearResult;
			}
			CyviViaDatabase db = DBCache.db;
			try
			{
				CVResults results = CVResults.Find( computerIdn );
				if ( results == null )
				{
					return null;
				}
				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.ProcessingComputer"), results.DisplayName));

				// Save and UpdateCVDetected run only when tasks changed something. Either failure
				// returns null, and callers then fall back to Get.
				if (results.ExecuteTasks(tasks))
				{
					if ( ! results.Save() )
					{
						return null;
					}
					// Update the CVDetected table
					if ( ! results.UpdateCVDetected() )
					{
						return null;
					}
				}
				return results;
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return null;
			}
		}

		#endregion	// Database methods

		// Brings the ComputerVulnerability table for this computer in line with the scan results held here
		internal void UpdateComputerVulnerabilityTable(DateTime cutoff)
		{
			Dictionary<string, ComputerVulnerability> cvList = new Dictionary<string,ComputerVulnerability>();

			Dictionary<int, ComputerVulnerability> existingCVRecords = ComputerVulnerability.GetAllForComputer(this.Computer_Idn);
			Dictionary<string, bool> foundVulPatchIdPlusLangKeys = new Dictionary<string, bool>();

			// We need a first pass in which we only process detections, because if done in one pass there are cases where
			// a patch appears as detected (due fo v5 redetect of already installed patches) and the same patch can
			// appear as undetected and unknown from another CVResult because that CVResult has no record of such a
			// patch.
			// In pass 1, we create any new records for detected vulns
			// In pass 2, we create records for undetected vulns but only if we have not already generated a record for a detected instance of that vulnerability:
			// For example, if vul1 is present twice, and one of those instances (but not the other)
			// detects a match and one does not, we will create a ComputerVulnerability record both because it's detected
			// and that the patch for that vulnerability is not installed.  However, we don't want to create a second record
			// for the second instance of vul1 that doesn't have the patch installed.

			foreach (ComputerVulnerability vuln in existingCVRecords.Values)
			{
				cvList[vuln.Key] = vuln;
			}

			ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction,
				string.Format(PatchResources.GetString("Event.BuildingReportData"), this.DisplayName));
			VulnerabilityCacheEntry vulEntry = null;

			int added = 0;
			int deleted = 0;
			int changed = 0;

			// Pass 0 handles only detected or patch-installed entries and records their
			// VulID_Lang. Pass 1 handles the rest, skipping any vulnerability already seen in pass
			// 0. This way a detected instance is never shadowed by an undetected one.
			for (int pass = 0; pass < 2; pass++)
			{
				foreach (CVResult entry in this.EntriesTable.Values)
				{
					vulEntry = VulnerabilityCache.LookupEntry(entry.Vul_ID, entry.Lang, false);
					if (vulEntry == null || vulEntry.Type == VulnerabilityType.Spyware || vulEntry.Type == VulnerabilityType.Blocked)
					{
						continue;
					}
					if (vulEntry.PublishDate < cutoff )
					{
						vulEntry.LogSkippingMessage(cutoff);
						continue;
					}
					// Install dates before 1900 are treated as "never installed". The unset value
					// DateTime.MinValue falls into this range.
					if (!entry.Detected && entry.PatchInstallDate < new DateTime(1900, 1,1) && entry.PatchDetected != Vulnerability.PatchDetectedEnum.PDYes)
					{
						// if it's not detected and the patch install date it not set
						// the patch is also not detected (note unknown is acceptable)
						if ( pass == 0 || foundVulPatchIdPlusLangKeys.ContainsKey(entry.VulID_Lang))
						{
							// we are doing the first pass or already have a record for this vul id
							continue;
						}
						// since there's no record of this vul id & patch id combination, coalesce it.
						entry.Coalesce();
					}
					else
					{
						if ( pass == 1 )
						{
							continue;
						}
						// we're about to create or modify a computer vulnerability, so remember that we've seen this vul id.
						foundVulPatchIdPlusLangKeys[entry.VulID_Lang] = true;
					}

					ComputerVulnerability cv;
					if ( ! cvList.TryGetValue( entry.Key, out cv))
					{
						// missing record for existing vul irrespective of detected or not
						// create one for the system level or cache specific vul id
						cv = entry.ToComputerVulnerability(this.Computer_Idn);
						cv.Save();
						cvList[cv.Key] = cv;
						added++;
					}
					else
					{
						// modify cv if differ in its attributes
						if (! entry.MatchesComputerVulnerability(cv))
						{
							// treat the result as newly detected record ( all attributes are changed )
							ComputerVulnerability cvNew = entry.ToComputerVulnerability(this.Computer_Idn);
							// Reusing the existing ID makes Save update the row in place rather
							// than insert a duplicate.
							cvNew.ID = cv.ID; // Force an update instead of an add
							cvNew.Save();
							cvList[cvNew.Key] = cvNew; // clearly cvNew.Key == cv.Key, just reusing the key and value
							changed++;
						}
						// Whatever is left in existingCVRecords after both passes has no matching
						// entry and is deleted below.
						existingCVRecords.Remove(cv.ID);
					}
				}
			}

			// delete extra entry
			foreach (ComputerVulnerability cvDel in existingCVRecords.Values)
			{
				try
				{
					cvDel.Delete();
					deleted++;
				}
				catch (Exception e)
				{
					RollingLog.Log(e.ToString());
				}
			}

			ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction,
				string.Format(PatchResources.GetString("Event.RecordsChangedCounts"), new object[] {added, changed, deleted }));
		}

		internal void IncrementVulnerabilityCacheCounts()
		{
			Dictionary<string, VulnerabilityCacheEntry> scannedEntries = new Dictionary<string, VulnerabilityCacheEntry>();
			Dictionary<string, VulnerabilityCacheEntry> detectedEntries = new Dictionary<string, VulnerabilityCacheEntry>();
			Dictionary<string, VulnerabilityCacheEntry> repairedEntries = new Dictionary<string, VulnerabilityCacheEntry>();
			Dictionary<string, VulnerabilityCacheEntry> failedRepairEntries = new Dictionary<string, VulnerabilityCacheEntry>();

			ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.AddingScanCounts"), this.DisplayName));
			Data.ChartData.ComputerNotScannedCountsDict notScannedCounts = new Data.ChartData.ComputerNotScannedCountsDict(Computer_Idn);

			foreach (CVResult entry in this.EntriesTable.Values)
			{
				VulnerabilityCacheEntry vulnEntry = VulnerabilityCache.LookupEntry(entry.Vul_ID, entry.Lang, false);
				if (vulnEntry == null)
				{
					continue; // skip it
				}
				// Always increment scanned count, for each vul in this CVResults object
				scannedEntries[vulnEntry.Key] = vulnEntry;
				if (entry.Detected)
				{
					detectedEntries[vulnEntry.Key] = vulnEntry;
				}
				if (entry.PatchInstallDate > DateTime.MinValue)
				{
					// A later failed install for the same vulnerability moves it from repaired to
					// failed. After that a success cannot move it back.
					if (entry.PatchInstallSucceeded == 2 && ! failedRepairEntries.ContainsKey(vulnEntry.Key))
					{
						repairedEntries[vulnEntry.Key] = vulnEntry;
					}
					else
					{
						failedRepairEntries[vulnEntry.Key] = vulnEntry;
						repairedEntries.Remove(vulnEntry.Key);
					}
				}
			}

			foreach (VulnerabilityCacheEntry entry in scannedEntries.Values)
			{
				entry.IncrementScannedCount(this.ScopeIdns);
			}

			foreach (VulnerabilityCacheEntry entry in detectedEntries.Values)
			{
				entry.IncrementDetectedCount(this.ScopeIdns);
			}

			foreach (VulnerabilityCacheEntry entry in repairedEntries.Values)
			{
				entry.IncrementRepairedCount(this.ScopeIdns);
			}

			foreach (VulnerabilityCacheEntry entry in failedRepairEntries.Values)
			{
				entry.IncrementRepairFailureCount(this.ScopeIdns);
			}

			foreach (VulnerabilityCacheEntry entry in VulnerabilityCache.cache.Values)
			{
				if ( ! this.ContainsResultsOrNotRelevant(entry))
				{
					notScannedCounts.IncrementNotScannedCount(entry.Type, (int)entry.Severity);
					entry.AddComputerIdnToNotScannedList(this.ScopeIdns, this.Computer_Idn);
				}
			}

			notScannedCounts.Save();
		}

		public List<int> GetNotScannedVulnerabilityIdns(VulnerabilityType vulType, Vulnerability.SeverityEnum severity)
		{
			List<int> idns = new List<int>();

			VulnerabilityCache.LoadCacheIfNecessary();
			foreach (VulnerabilityCacheEntry entry in VulnerabilityCache.cache.Values)
			{
				if (vulType != VulnerabilityType.NumTypes && entry.Type != vulType)
				{
					continue;
				}
				if (severity != Vulnerability.SeverityEnum.NumSeverities && entry.Severity != severity)
				{
					continue;
				}
				if ( ! this.ContainsResultsOrNotRelevant(entry))
				{
					idns.Add(entry.Vulnerability_Idn);
				}
			}
			return idns;
		}

		public bool ContainsResultsOrNotRelevant(VulnerabilityCacheEntry ve)
		{
			// Determine whether this CVResults contains results for the cache entry that was passed in
			if ( ! ve.ContainsPlatform(this.Platform)) {
				return true;
			}
			// An INTL cache entry applies to every computer language.
			if ( ve.Lang != this.Lang && ve.Lang != "INTL")
			{
				return true;
			}

			if (this.ContainsResultsForVulID(ve.Vul_ID))
			{
				return true;
			}
			if (ve.ScanScopes != null)
			{
				foreach (int scopeIdn in ve.ScanScopes)
				{
					if (this.ScopeMap.ContainsKey(scopeIdn))
					{
						return false;
					}
				}
				return true;  // vulnerability is not scanned in any of the scopes of this machine
			}

			return false;
		}

		public bool Save()
		{
			if ( this.Computer_Idn <= 0 )
			{
				RollingLog.Log("CVResults.Save failed because Computer_Idn is not set");
				return false;
			}

			try
			{
				// A record not yet stored starts its task watermark at the database time, so tasks
				// queued before it existed are never applied to it.
				if (this.CVResults_Idn <= 0)
				{
					this.__lastProcessedRequestDate = DBCache.db.GetDate();
				}
				// Serialize the results member
				this.BeforeSerialize();
				byte[] resultBytes = GlobalBiz.CompressBytes(GlobalBiz.SerializeObjectToMemory(this));

				// Resolves the platform name to an id once. Unknown names create a new Platform
				// row. An id of 0 or less stays null so the next save tries again.
				if (Platform_Idn == null || Platform_Idn <= 0)
				{
					if (!String.IsNullOrEmpty(Platform))
					{
						Platform p = PatchBiz.Platform.Find(Platform);
						if (p == null)
						{
							p = new Platform(PatchBiz.Platform.GetSupportedLinuxPlatformName(Platform), Platform);
							p.Save();
						}
						Platform_Idn = (p.ID > 0) ? p.ID : (int?)null;
					}
				}

				// Save in the database
				if ( this.CVResults_Idn == -1 )
				{
					// Add
					this.CVResults_Idn = DBCache.db.ExecuteInsertP(
						"CVResults", new string[] {"Computer_Idn", "LastScanDate", "Platform_Idn", "results"},
						Computer_Idn,
						LastScanDate,
						Platform_Idn,
						resultBytes);
				}
				else
				{
					// Update
					string updateSQL = "update CVResults set LastScanDate = ?, Platform_Idn = ?, results = ? WHERE CVResults_Idn = ?";
					DBCache.db.ExecuteNonQueryP(updateSQL, 30,
						LastScanDate, Platform_Idn, resultBytes, this.CVResults_Idn);
				}

				// Update dates in computer record if any changes to date
				if (this.datesChanged)
				{
					ArrayList args = new ArrayList();
					string dateString = "Update computer set ";
					foreach (DateDictionaryEntry dateEntry in this.Dates.Values)
					{
						dateString += String.Format("{0}=?,", dateEntry.DBColumnName);
						if (dateEntry.ScanDate == DateTime.MinValue)
						{
							args.Add(DBNull.Value);
						}
						else
						{
							args.Add(dateEntry.ScanDate);
						}
					}
					dateString = dateString.TrimEnd(',');
					dateString += " WHERE Computer_Idn = ?";
					args.Add(Computer_Idn);
					DBCache.db.ExecuteNonQueryP(dateString, args.ToArray());
					this.datesChanged = false;
				}
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return false;
			}
		}

		public static void ClearStaticValues()
		{
		}

		private static string NoLockString(CyviViaDatabase db)
		{
			if (db.IsOracle)
			{
				return "";
			} 
			else
			{
				return " (nolock)";
			}
		}

		public bool Fill(DataRow row)
		{
			try
			{
				this.Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
				this.DisplayName = row["DisplayName"].ToString().Trim();

				this.CVResults_Idn = Convert.ToInt32(row["CVResults_Idn"]);
				this.LastScanDate = Convert.ToDateTime(row["LastScanDate"]);
				this.Platform_Idn = RowHelper.GetIntNullable(row, "Platform_Idn");

				foreach (DateDictionaryEntry entry in CVResults.dateEntryMappings)
				{
					try
					{
						DateDictionaryEntry updateEntry = new DateDictionaryEntry(entry);
						updateEntry.Set(GlobalBiz.GetOptionalRowDateValue(row, entry.DBColumnName));
						this.Dates[entry.Type] = updateEntry;
					}
					catch (Exception exc)
					{
						RollingLog.Log("CVResults.Fill failure processing date entry{0}, columnname: {1}. Message: {2}", entry.Type, entry.DBColumnName, exc.Message);
					}
				}

				// Deserialize the results member
				byte[] bytes = GlobalBiz.DecompressBytes(row["results"] as byte[]);
				CVResults temp = (CVResults)GlobalBiz.DeserializeObjectFromMemory(bytes, typeof(CVResults));
				if (temp == null)
				{
					RollingLog.Log("CVResults for computer idn {0} deserialized to null", Computer_Idn);
					return false;
				}
				temp.AfterDeserialize();
				this.EntriesTable = temp.EntriesTable;
				this.Platform = temp.Platform;
				this.Lang = temp.Lang;
				this.__lastProcessedRequestDate = temp.__lastProcessedRequestDate;
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return false;
			}
		}

		#region ProcessScan entry points

		// Process a single Windows scan result ( 1 scanner, 1 type )
		// Public entry points to potentially process scan results.
		public static bool ProcessScanResult( VulScanResult vsr )
		{
			return ProcessScanResults(vsr.Computer_Idn, null, null, vsr.LastScanDate, null, new[] { vsr });
		}

		// support selecting result based on platform
		public static bool ProcessScanResult( string platform, string language, VulScanResult vsr )
		{
			return ProcessScanResults(vsr.Computer_Idn, platform, language, vsr.LastScanDate, null, new[] { vsr });
		}	

		public static bool ProcessScanResult( string platform, string language, string types, VulScanResult vsr )
		{
			return ProcessScanResults(vsr.Computer_Idn, platform, language, vsr.LastScanDate, types, new[] { vsr });
		}

		// Process one or more Linux scan results (multiple types)
		public static bool ProcessScanResults(int computerIdn, DateTime scanDate, ICollection<LinuxVulnerability> results)
		{
			return ProcessScanResults(computerIdn, null, null, scanDate, null, results);
		}
		// Process one or more Windows scan results ( 1 scanner, 1 type )
		public static bool ProcessScanResults( int computerIdn, DateTime scanDate, ICollection<VulScanResult> results )
		{
			return ProcessScanResults(computerIdn, null, null, scanDate, null, results);
		}

		// Process one or more Windows scan results ( 1 scanner, but multiple types!!! )
		public static bool ProcessScanResults(int computerIdn, DateTime scanDate, string scanTypes, ICollection<VulScanResult> results)
		{
			return ProcessScanResults(computerIdn, null, null, scanDate, scanTypes, results);
		}
		#endregion // ProcessScan entry points

		#region Generic processing 

		// This is the one that does the real generic work.  the other ProcessScanResults methods eventually
		// call this one after making some preparation.
		
		// Public entry point to process Windows scan results for a computer
		public static bool ProcessScanResults(int computerIdn, string platform, string lang, DateTime scanDate, string scanTypes, ICollection<VulScanResult> results)
		{
			try
			{
				// A null from FindAndUpdate can mean either no stored record or a failure. Get
				// then loads the record, or creates an empty one that is not saved.
				CVResults scanResult = CVResults.FindAndUpdate( computerIdn, PatchTask.GetTasks(false));
				if (scanResult == null)
				{
					scanResult = CVResults.Get( computerIdn );
					if ( scanResult == null )
					{
						return false;
					}
				}

				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.ComputerScanResults"), scanResult.DisplayName, results.Count));
				bool foundSomething = scanResult.ProcessScanResults(platform, lang, scanDate, scanTypes, results);
				return foundSomething;
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return false;
			}
		}

		// Public entry point to process Linux scan results for a computer
		public static bool ProcessScanResults(int computerIdn, string platform, string lang, DateTime scanDate, string scanTypes, ICollection<LinuxVulnerability> results)
		{
			try
			{
				CVResults scanResult = CVResults.FindAndUpdate(computerIdn, PatchTask.GetTasks(false));
				if (scanResult == null)
				{
					scanResult = CVResults.Get(computerIdn);
					if (scanResult == null)
					{
						return false;
					}
				}

				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.ComputerScanResults"), scanResult.DisplayName, results.Count));
				bool foundSomething = scanResult.ProcessScanResults(platform, lang, scanDate, scanTypes, results);
				return foundSomething;
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return false;
			}
		}

		// Processes the scan result(s).  Do not move detected back and forth - if a patch is detected, keep it
		// Search these scan results for the specific scan type the same as the records
		//		If scan types is specified, remove any records where Updated is false from the vector
		// If we have one or more new scan results, overwrite the results in this object with the newer result
		public bool ProcessScanResults(DateTime scanDate, string scanTypes, ICollection<VulScanResult> results)
		{
			return this.ProcessScanResults(null, null, scanDate, scanTypes, results);
		}

		#endregion // Generic processing

		// Matches the DB store of CVDetected with the contents of this CVResults, storing the detected
		// results in an 'as is' manner
		public bool UpdateCVDetected()
		{
			if (this.Computer_Idn <= 0)
			{
				RollingLog.Log("UpdateCVDetected failed:  computer_idn is not specified");
				return false;
			}
			// Get all the entries for this computer and map the entries by vul_id to a CVDetected object
			Dictionary<string,CVDetected> vulData = CVDetected.GetDetectedForComputer(this.Computer_Idn);

			// UpdateCVDetected should not be storing VulScanResults in the CVDetected table that are new and have detected false.  It
			// should only be storing results that are detected.
			//   If new results are detected ( they don't exist in the CVDetected table ), create a new record
			//   If records in the CVDetected table are not validated, delete them

			foreach (CVResult update in this.EntriesTable.Values)
			{
				if (update.Detected)
				{
					CVDetected compare = null;
					vulData.TryGetValue(update.Key, out compare);

					// If either the record is new or not the same, store the record because we need to store a newer record
					if ( compare == null || compare.Compare(update) != 0)
					{
						// Cache all the new information as a new object
						CVDetected detected = new CVDetected(Computer_Idn, update.Vul_ID, update.Lang, update.Patch, update.DateDetected, update.Reason, update.Expected, update.Found, update.PatchDetected, update.PatchInstallSucceeded, update.NumInstallTries);
						if (compare != null)
						{
							// Match the pre-existing CVDetected's to make the update a valid save
							detected.DateDetected = compare.DateDetected;
							detected.CVDetected_Idn = compare.CVDetected_Idn;
						}
						// Store the new CVDetected in the collection
						vulData[update.Key] = detected;

						if (! detected.Save(DBCache.db))
						{
							RollingLog.Log("Warning: not saving CVDetected record for vul_id {0}.  It was likely disabled or removed.", update.Vul_ID);
						}
					}
				}
			}
			foreach (CVDetected record in vulData.Values)
			{
				// Existing records not touched during this pass are deleted. This relies on
				// Validated being set only for records that were just saved.
				if ( ! record.Validated)
				{
					record.Delete();
				}
			}
			return true;
		}

		// Removes the entries whose vulnerability is no longer in the cache or no longer contains the entry's patch
		private void RemoveObsoleteEntries()
		{
			Dictionary<string,CVResult> newEntries = new Dictionary<string,CVResult>();
			foreach (CVResult entry in this.EntriesTable.Values)
			{
				VulnerabilityCacheEntry ve = VulnerabilityCache.LookupEntry(entry.Vul_ID, entry.Lang, false);
				if (ve != null && ve.ContainsPatch(entry.Patch)) // Note: ContainsPatch() will return true if ve.patch = "*"
				{
					newEntries[entry.Key] = entry;
				}
			}
			this.EntriesTable = newEntries;
		}

		public bool PostProcessScanResults(string scanTypes)
		{
			// Order matters: obsolete entries are pruned before deriving platform and language,
			// and dates are updated before Save writes them.
			this.RemoveObsoleteEntries();
			this.RemoveNonUpdatedEntriesOfType(scanTypes);
			this.DerivePlatformAndLanguageIfMissing();
			this.UpdateLastScanDates(scanTypes);

			// Store the data for this computer in the DB immediately.
			if ( ! this.Save())
			{
				RollingLog.Log("Save failed");
				return false;
			}
			if ( ! this.UpdateCVDetected())
			{
				return false;
			}
			return true;
		}

		public static void RecalculateAllDetectedCounts()
		{
			// Update all detected counts in one statement each
			DBCache.db.ExecuteNonQuery("with detectedCounts(idn, cnt) as\r\n\t\t\t\t(select vulnerability_idn as idn, count(distinct computer_idn) as cnt from CVDetected group by vulnerability_idn)\r\n\t\t\t\tupdate vulnerability set detected = detectedCounts.cnt from detectedCounts where vulnerability_idn = detectedCounts.idn");
			// Runs after the first statement to zero vulnerabilities with no CVDetected rows,
			// which the grouped update does not reach.
			DBCache.db.ExecuteNonQuery("update vulnerability set detected = 0 where vulnerability_idn not in (select vulnerability_idn from CVDetected)");
		}

		// Process the scan result(s).
		// Do not move detected back and forth - if a patch is detected, keep it
		// Search these scan results for the specific scan type the same as the records
		//		If scan types is specified, remove any records where Updated is false from the vector
		// If we have one or more new scan results, overwrite the results in this object with the newer result
		public bool ProcessScanResults(string platform, string lang, DateTime scanDate, string scanTypes, ICollection<VulScanResult> results)
		{
			bool foundSomething = false;
			if (platform != null && platform.Length > 0)
			{
				this.Platform = platform.ToLower();
			}
			if (lang != null && lang.Length > 0)
			{
				this.Lang = lang;
			}
			// An Unspecified date is treated as local so ToLocalTime leaves it unchanged instead
			// of shifting it as if it were UTC.
			if (scanDate.Kind == DateTimeKind.Unspecified)
			{
				scanDate = DateTime.SpecifyKind(scanDate, DateTimeKind.Local);
			}
			this.LastScanDate = scanDate.ToLocalTime();

			// An empty result set still counts as processed, so the save and the date updates run
			// for a scan that reported nothing.
			if (results.Count == 0)
			{
				foundSomething = true;
			}

			// Get the current received VIDs before modifying the cvresult
			CVResults.ReferencedVulIdns oldIdns = CVResults.ReferencedVulIdns.Get(this);

			foreach (VulScanResult entry in results)
			{
				if (this.AddOrUpdateEntry(scanDate, entry))
				{
					foundSomething = true;
				}
			}

			// Non-short-circuit & so PostProcessScanResults always runs, even when nothing was
			// found. It saves, prunes and updates CVDetected regardless of the scan outcome.
			bool processed = this.PostProcessScanResults(scanTypes) & foundSomething;

			if (processed)
			{
				CVResults.ReferencedVulIdns newIdns = CVResults.ReferencedVulIdns.Get(this);

				// Counts are adjusted only when processing succeeded. A failed save leaves the
				// Vulnerability and vulCountsScoped counts untouched.
				newIdns.SaveScanAndDetectedCounts(this.Computer_Idn, oldIdns);
			}

			return processed;
		}

		// Process the scan result(s).
		// Do not move detected back and forth - if a patch is detected, keep it
		// Search these scan results for the specific scan type the same as the records
		//		If scan types is specified, remove any records where Updated is false from the vector
		// If we have one or more new scan results, overwrite the results in this object with the newer result
		public bool ProcessScanResults(string platform, string lang, DateTime scanDate, string scanTypes, ICollection<LinuxVulnerability> results)
		{
			bool foundSomething = false;
			if (platform != null && platform.Length > 0)
			{
				this.Platform = platform.ToLower();
			}
			if (lang != null && lang.Length > 0)
			{
				this.Lang = lang;
			}
			if (scanDate.Kind == DateTimeKind.Unspecified)
			{
				scanDate = DateTime.SpecifyKind(scanDate, DateTimeKind.Local);
			}
			this.LastScanDate = scanDate.ToLocalTime();

			if (results.Count == 0)
			{
				foundSomething = true;
			}

			// Get the current received VIDs before modifying the cvresult
			CVResults.ReferencedVulIdns oldIdns = CVResults.ReferencedVulIdns.Get(this);

			foreach (LinuxVulnerability entry in results)
			{
				if (this.AddOrUpdateEntry(scanDate, entry))
				{
					foundSomething = true;
				}
			}

			// Non-short-circuit & so PostProcessScanResults always runs, even when nothing was
			// found. It saves, prunes and updates CVDetected regardless of the scan outcome.
			bool processed = this.PostProcessScanResults(scanTypes) & foundSomething;

			if (processed)
			{
				CVResults.ReferencedVulIdns newIdns = CVResults.ReferencedVulIdns.Get(this);

				newIdns.SaveScanAndDetectedCounts(this.Computer_Idn, oldIdns);
			}

			return processed;
		}

		private void RemoveNonUpdatedEntriesOfType(string scanTypes)
		{
			if (String.IsNullOrEmpty(scanTypes))
			{
				return;
			}
			string[] typeArray = scanTypes.Split(',');
			for (int i = 0; i < typeArray.Length; i++)
			{
				try
				{
					VulnerabilityType scanType = (VulnerabilityType)(System.Convert.ToInt32(typeArray[i]));
					// Get all the records of this type, and filter for ones that are not Updated
					List<CVResult> removeThese = new List<CVResult>();
					foreach (CVResult entry in EntriesTable.Values)
					{
						// NumTypes stands for "all types" and removes nothing. Only a specific
						// type triggers removal of stale entries.
						if (scanType != VulnerabilityType.NumTypes)
						{
							try
							{
								// filter for specific type
								if (scanType != VulnerabilityCache.LookupType(entry.Vul_ID, entry.Lang))
								{
									continue;
								}
								// An entry of the scanned type that this scan did not refresh is
								// taken as no longer present and removed.
								if ( ! entry.Updated )
								{
									removeThese.Add(entry);
								}
							}
							catch (KeyNotFoundException)
							{
								// entries without a cache type are left in place
							}
						}
					}
					foreach (CVResult entry in removeThese)
					{
						this.RemoveEntry(entry);
					}
				}
				catch (Exception e)
				{
					RollingLog.Log(e.ToString());
				}
			}
		}
		
		private bool AddOrUpdateEntry(DateTime scanDate, VulScanResult r)
		{
			if (r.Vul_ID == null || r.Vul_ID.Length == 0)
			{
				return true; // Return true because the entry was not added, but also isn't an error
			}

			// What if the VulScanResult's VulID isn't in the cache
			VulnerabilityCacheEntry cve = VulnerabilityCache.LookupEntry(r.Vul_ID, r.Lang, false);
			if ( cve == null )
			{
				return false; // return false because we cannot add this entry
			}
			if ( ! cve.ContainsPatch(r.Patch) )
			{
				return false;
			}
			CVResult mergeInto = this.GetEntry(r.Vul_ID, r.Patch);
			
			// The per-type last-scan date is updated even if the entry is not merged afterwards.
			datesChanged |= Dates[cve.Type].Update(scanDate);

			// A Dependency result replaces every other patch record of this vulnerability. The
			// non-Dependency entries are removed before the add or merge.
			if (String.Compare(r.Patch, "Dependency", true) == 0)
			{
				this.RemovePossibleNonDependencyResultsForVulnerability(cve);
			}


			if (mergeInto == null)
			{
				return this.AddEntry(scanDate, r);
			}

			// Don't update the scan results if the scan date is the same, and the res
			// result is better than the last result.
			if (mergeInto.LastScanDate == scanDate)
			{
				// On an equal scan date an earlier Detected result wins over a later not-detected
				// one. This keeps detection from flipping within one scan.
				if (mergeInto.Detected && ! r.Detected)
				{
					return true;
				}
				if (mergeInto.PatchDetected == Vulnerability.PatchDetectedEnum.PDYes && r.PatchDetected != Vulnerability.PatchDetectedEnum.PDYes)
				{
					return true;
				}
			}

			// Merging must always overwrite the existing entry with the provided results
			mergeInto.Update(scanDate, r);
			return true;
		}

		private bool AddOrUpdateEntry(DateTime scanDate, LinuxVulnerability r)
		{
			if (r.VulId == null || r.VulId.Length == 0)
			{
				return true; // Return true because the entry was not added, but also isn't an error
			}

			// What if the VulScanResult's VulID isn't in the cache
			VulnerabilityCacheEntry cve = VulnerabilityCache.LookupEntry(r.VulId, r.Lang, false);
			if (cve == null)
			{
				return false; // return false because we cannot add this entry
			}

			string patchName = "";
			// Only the first product is used. UniqueFilename takes precedence over PatchName as
			// the patch key. First throws when Products is empty.
			if (string.IsNullOrEmpty(r.Products.First().UniqueFilename))
			{
				patchName = r.Products.First().PatchName;
			}
			else
			{
				patchName = r.Products.First().UniqueFilename;
			}
			CVResult mergeInto = this.GetEntry(r.VulId, patchName);

			datesChanged |= Dates[cve.Type].Update(scanDate);

			if (String.Compare(patchName, "Dependency", true) == 0)
			{
				this.RemovePossibleNonDependencyResultsForVulnerability(cve);
			}


			if (mergeInto == null)
			{
				return this.AddEntry(scanDate, r);
			}

			// Don't update the scan results if the scan date is the same, and the res
			// result is better than the last result.
			if (mergeInto.LastScanDate == scanDate)
			{
				// Unlike the Windows path, any entry already detected or patch-detected on the
				// same date is kept, whatever the new result says.
				if (mergeInto.Detected)
				{
					return true;
				}
				if (mergeInto.PatchDetected == Vulnerability.PatchDetectedEnum.PDYes)
				{
					return true;
				}
			}

			// Merging must always overwrite the existing entry with the provided results
			mergeInto.Update(scanDate, r);
			return true;
		}

		private void RemovePossibleNonDependencyResultsForVulnerability(VulnerabilityCacheEntry ve)
		{
			foreach (string patch in ve.patches)
			{
				if (String.Compare(patch, "Dependency", true) != 0)
				{
					this.EntriesTable.Remove(CVResult.GetKey(ve.Vul_ID, patch));
				}
			}
		}

		// Removes scan results of the given type for a computer
		internal static void RemoveScanResults(int id, VulnerabilityType typeToRemove)
		{
			// If the type is All, remove the CVResults row
			// Otherwise update the CVResults to remove the passed in type scanned results

			ArrayList compit = new ArrayList();

			// NumTypes means "all". Counts are first decremented against an empty set, then the
			// whole row is deleted.
			if (VulnerabilityType.NumTypes == typeToRemove)
			{
				// If the type is All, delete the entire row in CVResults
				CVResults cvOld = CVResults.Find(id);
				if (cvOld != null)
				{
					CVResults.ReferencedVulIdns oldIdns = CVResults.ReferencedVulIdns.Get(cvOld);

					CVResults.ReferencedVulIdns empty = new CVResults.ReferencedVulIdns();
					empty.SaveScanAndDetectedCounts(cvOld.Computer_Idn, oldIdns);
				}

				compit.Clear();
				compit.Add(id);
				DBCache.db.ExecuteNonQueryP("DELETE from CVResults WHERE Computer_Idn = ?", compit.ToArray());
			}
			else
			{
				try
				{
					// Find the cv results row, remove all the results that have the matching v5 type
					CVResults cvOld = CVResults.Find(id);
					if (cvOld != null)
					{
						CVResults.ReferencedVulIdns oldIdns = CVResults.ReferencedVulIdns.Get(cvOld);

						Dictionary<string, CVResult> newEntries = new Dictionary<string, CVResult>();
						foreach (CVResult entry in cvOld.EntriesTable.Values)
						{
							VulnerabilityType entryType = VulnerabilityCache.LookupType(entry.Vul_ID, entry.Lang);
							if (entryType != typeToRemove)
							{
								newEntries[entry.Key] = entry;
							}
						}

						cvOld.EntriesTable = newEntries;
						cvOld.Save();

						// update counts
						CVResults.ReferencedVulIdns newIdns = CVResults.ReferencedVulIdns.Get(cvOld);

						newIdns.SaveScanAndDetectedCounts(cvOld.Computer_Idn, oldIdns);
					}
				}
				catch (Exception e)
				{
					RollingLog.Log("ERROR: RemoveScanResults failed.  {0}", e.Message);
					// throw e resets the stack trace, so the log line keeps the only original
					// message.
					throw e;
				}
			}
		}

		// Just for patching so far, not for other areas like SWD
		internal static bool ClearPatchInstallStatus(int computerIdn, string vulid, string patch)
		{
			bool ret = false;
			CyviViaDatabase db = DBCache.db; // Don't turn on DB Transactions
			try
			{
				CVResults results = Find(computerIdn);
				if (results != null)
				{
					CVResult r = results.GetEntry(vulid, patch);
					if (r != null)
					{
						ret = r.ClearPatchInstallStatus();
						if (ret)
						{
							results.Save();
						}
					}
				}
				return ret;
			}
			catch (Exception e)
			{
				RollingLog.Log("CVResults.ClearPatchInstallStatus failed: " + e.Message);
				return false;
			}
		}

		// This function will remove any CVResults that exist which no longer correspond to existing content
		internal int RemoveResultsForNonExistantVuls()
		{
			// Create a new dictionary from scratch to copy over valid records, then use the new one
			// Then you can count how many entries do not get transferred and that's how many were removed
			int removedCount = 0;
			Dictionary<string,CVResult> temp = new Dictionary<string, CVResult>();
			foreach (CVResult entry in this.EntriesTable.Values)
			{
				VulnerabilityCacheEntry vulEntry = VulnerabilityCache.LookupEntry(entry.Vul_ID, entry.Lang, false);
				if (vulEntry != null && vulEntry.ContainsPatch(entry.Patch)) // ContainsPatch returns true also if vulEntry.patch = "*" 
				{
					temp[entry.Key] = entry;
				}
				else
				{
					removedCount++;
				}
			}
			if (removedCount > 0)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.RemovedOldScanResults"), removedCount));
			}
			this.EntriesTable = temp;
			return removedCount;
		}

		private static bool ConvertToBoolean(string p)
		{
			try
			{
				// Only "true" in any case, or "1", counts as true. Null and everything else count
				// as false.
				if (p == null)
				{
					return false;
				}
				if (String.Compare(p, "true", true) == 0)
				{
					return true;
				}
				if (String.Compare(p, "1") == 0)
				{
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		// Returns true if the platform or language was derived
		private bool DerivePlatformAndLanguageIfMissing()
		{
			bool ret = false;

			// Count the number of OSes/platforms associated with the entries
			Dictionary<string,int> foundPlatforms = new Dictionary<string, int>();

			// If the language isn't set, set it based on the entries in this object.
			if (this.Lang == null || this.Lang.Length == 0)
			{
				// lang not set 
				this.Lang = "INTL"; // default to intl, never to ENU since that's a disabled language
				foreach (CVResult e in this.EntriesTable.Values)
				{
					if (e.Lang.ToUpper() != "INTL")
					{
						this.Lang = e.Lang.ToUpper();
						ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.AssumingLang"), this.DisplayName, this.Lang));
						ret = true;
						break;
					}
				}
			}

			// If the platform isn't set, set it based on the entries in this object.  The more complex approach
			// is required because a Windows OS can contain platform=""
			
			if (this.Platform == null || this.Platform.Length == 0)
			{
				foreach (CVResult e in this.EntriesTable.Values)
				{
					VulnerabilityCacheEntry db = VulnerabilityCache.LookupEntry(e.Vul_ID, e.Lang, false);
					// LookupEntry can return null. Entries run through RemoveObsoleteEntries first
					// normally have a cache entry.
					if (db.platforms.Count == 1)
					{
						this.Platform = db.platforms[0];
						ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.AssumingPlatform"), this.DisplayName, this.Platform));
						return true;
					}
					else if (db.Type == VulnerabilityType.OtherVulnerabilities)
					{
						foreach (string p in db.platforms)
						{
							if ( ! foundPlatforms.ContainsKey(p))
							{
								foundPlatforms[p] = 0;
							}
							foundPlatforms[p] += 1;
						}
					}
				}

				// Iterate the found platforms, count on majority rule.  Hope the majority of the products are in their correct category
				// If categories matched, log a warning but take the first one that was found
				string bestPlat = null;
				int maxFound = 0;
				int counts = 0;
				foreach (string plat in foundPlatforms.Keys)
				{
					int count = foundPlatforms[plat];
					// Ties keep the first platform that reached the maximum count. For example,
					// counts {a:3, b:3} select a and log the ambiguity.
					if (count == maxFound)
					{
						counts++;
					}
					else if (count > maxFound)
					{
						bestPlat = plat;
						maxFound = count;
						counts = 1;
					}
				}
				if (counts > 1)
				{
					RollingLog.Log("Platform for {0} is ambiguous.  Selecting platform {1} until new scanner reports correct one.", 
						this.DisplayName, bestPlat);
				}
				this.Platform = bestPlat;
				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.AssumingPlatform"), this.DisplayName, this.Platform));
				ret = true;
			}

			return ret;
		}

		// Return true if the data for this CVResults has changed ( it is not the same as the database )
		public bool ExecuteTasks(List<PatchTask> tasks)
		{
			// Tasks with RequestDate at or before __lastProcessedRequestDate were applied already
			// and are skipped. Advancing this date only after the loop lets tasks with equal dates
			// within one run all apply.
			DateTime maxRequestDate = __lastProcessedRequestDate;
			bool changed = (this.RemoveResultsForNonExistantVuls() > 0);
			if (this.CVResults_Idn <= 0)
			{
				changed = true;
			}
			// A missing Platform_Idn forces a save so Save can resolve or create the platform row.
			if (! this.Platform_Idn.HasValue)
			{
				changed = true;
			}
			int numTasksProcessed = 0;
			foreach (PatchTask task in tasks)
			{
				// Skip a task that is old
				if (task.RequestDate <= __lastProcessedRequestDate)
				{
					continue;
				}
				// task dates are given in local console clock
				if (task.RequestDate > maxRequestDate)
				{
					maxRequestDate = task.RequestDate;
				}

				switch (task.TaskType)
				{
					case PatchTaskTypeEnum.RemovePatchDetectedStatus:
						changed |= ClearPatchDetectedBefore(task.Param1, task.Param2, task.RequestDate);
						break;

					case PatchTaskTypeEnum.RemoveRepairStatus:
						changed |= ClearPatchInstallStatusBefore(task.Param1, task.Param2, task.RequestDate, ConvertToBoolean(task.Param3));
						break;

					case PatchTaskTypeEnum.RemoveScanStatus:
						changed |= RemoveScanStatusBefore(task.Param1, task.Param2, task.RequestDate, ConvertToBoolean(task.Param3));
						break;
				}
				// changed is cumulative, so once any task changes data every later task is counted
				// as processed too.
				if (changed)
				{
					numTasksProcessed++;
				}
			}
			// Always check for a derived platform.  The agent will not always have a platform.
			changed |= this.DerivePlatformAndLanguageIfMissing();

			// Moving the watermark forward is itself a change that must be saved, or the same
			// tasks would run again on the next load.
			if (maxRequestDate > __lastProcessedRequestDate)
			{
				__lastProcessedRequestDate = maxRequestDate;
				changed = true;
			}
			if (changed)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, string.Format(PatchResources.GetString("Event.UpdatedCVResults"), numTasksProcessed));
			}
			return changed;
		}

		// Return true if the CVResults changed 
		internal bool ClearPatchInstallStatusBefore(string vulid, string patch, DateTime cutoff, bool onlyIfDetected)
		{
			bool ret = false;

			List<CVResult> entries = this.GetEntries(vulid, patch);
			foreach (CVResult entry in entries)
			{
				if (entry.MeetsCriteria(cutoff, CVResult.WhichDateEnum.RepairDate, onlyIfDetected))
				{
					ret |= entry.ClearPatchInstallStatus();
				}
			}
			return ret;
		}

		internal bool ClearPatchDetectedBefore(string vulid, string patch, DateTime cutoff)
		{
			List<CVResult> entries = this.GetEntries(vulid, patch);
			bool ret = false;
			foreach (CVResult entry in entries)
			{
				// If the scan is older than the cutoff, remove the patch detected field
				if (entry.LastScanDate < cutoff && entry.PatchDetected != Vulnerability.PatchDetectedEnum.PDUnknown)
				{
					entry.PatchDetected = Vulnerability.PatchDetectedEnum.PDUnknown;
					ret = true;
				}
			}
			return ret;
		}

		protected bool RemoveScanStatusBefore(string vulid, string patch, DateTime cutoff, bool onlyIfDetected)
		{
			List<CVResult> removeThese = new List<CVResult>();
			List<CVResult> Entry = this.GetEntries(vulid, patch);
			foreach (CVResult Entries in Entry)
			{				
				// The exact ordinal Vul_ID check prevents removing entries under a vulnerability
				// id that merely resembles the one requested.
				if (Entries.Vul_ID.CompareTo(vulid) == 0 && Entries.MeetsCriteria(cutoff, CVResult.WhichDateEnum.ScanDate, onlyIfDetected))
				{
					removeThese.Add(Entries);
				}
			}
			if (removeThese.Count == 0)
			{
				return false;
			}
			foreach (CVResult r in removeThese)
			{
				this.RemoveEntry(r);
			}
			// Detection data is stored elsewhere, so this change does not require an update to the computer vulnerabilities table
			return true;
		}

		internal bool RemoveScanStatusBefore(string vulid, DateTime cutoff, bool onlyIfDetected)
		{
			// Removes the scan results for all patches of the vulnerability
			return this.RemoveScanStatusBefore(vulid, null, cutoff, onlyIfDetected);
		}

		// Return a list of computers in the database
		internal static List<int> GetAllComputerIdnsFromComputer()
		{
			List<int> list = new List<int>();
			// No need to see if CVResults Exist before including the computer
			// That logic is handled in the processing
			string query = "select c.Computer_Idn from Computer c order by DisplayName";
			DataTable dt = DBCache.db.ExecuteDataTable(query);
			foreach (DataRow row in dt.Rows)
			{
				list.Add(Convert.ToInt32(row["Computer_Idn"]));
			}
			return list;
		}

		// Rebuilds CVResults from the stored scan results of every computer and then empties the ComputerVulnerability table
		public static void UpgradeComputerVulnerabilitiesToCVResults()
		{
			RollingLog.Log("Moving computer vulnerabilities to CVDetected and CVResults");
			List<int> idns = GetAllComputerIdnsFromComputer();
			ProgressEvent.TriggerEvent(ProgressEventTypes.Message, string.Format(PatchResources.GetString("Event.UpgradingToCVResults"), idns.Count));
			int i = 0;
			foreach (int Computer_Idn in idns)
			{
				// Percent is computed after incrementing, so the last computer reports 100.
				int percent = (++i*100)/idns.Count;
			    ProgressEvent.TriggerEvent(ProgressEventTypes.PercentCompleteInPhase, percent.ToString());
				List<VulScanResult> scanResults = VulScanResult.Find(Computer_Idn);
				if ( scanResults.Count > 0 )
				{
					ProcessScanResults(Computer_Idn, null, null, GetMaxLastScanDate(scanResults), null, scanResults);
				}
			}

			ProgressEvent.TriggerEvent(ProgressEventTypes.Message, PatchResources.GetString("Event.DeletingComputerVulnerabilities"));
			// Delete previous computer vulnerabilities table for now
			try
			{
				DBCache.db.ExecuteNonQuery("truncate table ComputerVulnerability");
				ProgressEvent.TriggerEvent(ProgressEventTypes.CurrentAction, PatchResources.GetString("Event.FinishedDeletingComputerVulnerabilities"));
			}
			catch (Exception e)
			{
				RollingLog.Log(e.ToString());
				ProgressEvent.TriggerEvent(ProgressEventTypes.Error, string.Format(PatchResources.GetString("Event.FailedDeletingComputerVulnerabilities"), e.Message));
			}
		}

		private static DateTime GetMaxLastScanDate(ICollection<VulScanResult> results)
		{
			DateTime maxDate = DateTime.MinValue;
			foreach (VulScanResult result in results)
			{
				if (result.LastScanDate > maxDate)
				{
					maxDate = result.LastScanDate;
				}
			}
			// Falls back to the current time when no result carries a scan date.
			if (maxDate == DateTime.MinValue)
			{
				// We want to set this date to now if it's not set.
				maxDate = DateTime.Now;
			}
			return maxDate;
		}

		public static List<int> GetAllComputerIdnsFromCVResults(string scopeFilter = null)
		{
			List<int> list = new List<int>();
			List<object> args = new List<object>();
			// Scope ids are bound only when a filter is supplied. The filter text must hold one
			// placeholder per id.
			if (scopeFilter == null || DBCache.IDAL.UserScopeIDs.Count() == 0)
			{
				args = null;
			}
			else
			{
				args.AddRange(DBCache.IDAL.UserScopeIDs.Split(','));
			}
			
			string query = String.Format("select cv.Computer_Idn from CVResults cv, Computer c where cv.Computer_Idn = c.Computer_Idn {0} order by c.DisplayName", scopeFilter ?? "");
			
			DataTable dt = DBCache.db.ExecuteDataTableP(query, args?.ToArray());
			foreach (DataRow row in dt.Rows)
			{
				list.Add(Convert.ToInt32(row["Computer_Idn"]));
			}
			return list;
		}

		internal bool GetScanInfo(string vulid, out bool detected, out bool patchDetected)
		{
			bool ret = false;
			detected = false;
			patchDetected = false;

			// For the given Vulid, pulling scan information for all platforms ( not just matching platform )
			foreach (CVResult entry in this.EntriesTable.Values)
			{
				if (String.Compare(vulid, entry.Vul_ID, true) == 0)
				{
					ret = true;
					if (entry.Detected)
					{
						detected = true;
					}
					if (entry.PatchDetected == Vulnerability.PatchDetectedEnum.PDYes)
					{
						patchDetected = true;
					}
				}
			}
			return ret;
		}

		public bool EverHadVulnerability(List<VulnerabilityCacheEntry> vulsToCheck)
		{
			// Check the stored results for the given vulnerabilities
			// They can either be detected or installed ( patch install date ), or patch detected or unknown
			foreach (VulnerabilityCacheEntry cachedVul in vulsToCheck)
			{
				foreach (string cachedPatch in cachedVul.patches)
				{
					CVResult entry = this.GetEntry(cachedVul.Vul_ID, cachedPatch);
					if (entry != null)
					{
						// exit easy - if it was detected, it was vulnerable
						if ( entry.Detected )
						{
							return true;
						}
						if ( entry.PatchInstallDate > DateTime.MinValue )
						{
							return true;
						}
						if (entry.PatchDetected == Vulnerability.PatchDetectedEnum.PDYes)
						{
							return true;
						}
						if ( entry.PatchDetected == Vulnerability.PatchDetectedEnum.PDUnknown )
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		public class ReferencedVulIdns
		{
			public static ReferencedVulIdns Get(CVResults results)
			{
				ReferencedVulIdns ret = new ReferencedVulIdns();
				foreach (CVResult cvResult in results.EntriesTable.Values)
				{
					VulnerabilityCacheEntry vulnEntry = VulnerabilityCache.LookupEntry(cvResult.Vul_ID, cvResult.Lang, false);
					if (vulnEntry != null)
					{
						ret.ScannedIdns[vulnEntry.Vulnerability_Idn] = true;
						if (cvResult.Detected)
						{
							ret.DetectedIdns[vulnEntry.Vulnerability_Idn] = true;
						}
					}
				}
				return ret;
			}

			public void SaveScanAndDetectedCounts(int computer_Idn, ReferencedVulIdns oldIdns)
			{
				// Splice into Vulnerability + VulScoped, and Scanned + Detected
				string scannedIncrementSql = "UPDATE vulnerability set {0} = {0} + 1 WHERE Vulnerability_Idn in ({1})";
				// WHERE {0} > 0 keeps counts from dropping below zero when increments and
				// decrements get out of step.
				string scannedDecrementSql = "UPDATE vulnerability set {0} = {0} - 1 WHERE {0} > 0 AND Vulnerability_Idn in ({1})";
				string vulScannedIncrementSql = "UPDATE vulCountsScoped set {0} = {0} + 1 WHERE Vulnerability_Idn in ({1}) AND Scope_Idn in (Select Scope_Idn From ScopeComputer Where Computer_Idn = " + computer_Idn.ToString() + ")";
				string vulScannedDecrementSql = "UPDATE vulCountsScoped set {0} = {0} - 1 WHERE {0} > 0 AND Vulnerability_Idn in ({1}) AND Scope_Idn in (Select Scope_Idn From ScopeComputer Where Computer_Idn = " + computer_Idn.ToString() + ")";

				// Increment counts
				List<int> addedIdns = GetAddedIdns(oldIdns.ScannedIdns, this.ScannedIdns);
				SaveCounts(scannedIncrementSql, "Scanned", addedIdns);
				SaveCounts(vulScannedIncrementSql, "Scanned", addedIdns);

				addedIdns = GetAddedIdns(oldIdns.DetectedIdns, this.DetectedIdns);
				SaveCounts(scannedIncrementSql, "Detected", addedIdns);
				SaveCounts(vulScannedIncrementSql, "Detected", addedIdns);

				// Decrement counts
				List<int> droppedIdns = GetDroppedIdns(oldIdns.ScannedIdns, this.ScannedIdns);
				SaveCounts(scannedDecrementSql, "Scanned", droppedIdns);
				SaveCounts(vulScannedDecrementSql, "Scanned", droppedIdns);

				droppedIdns = GetDroppedIdns(oldIdns.DetectedIdns, this.DetectedIdns);
				SaveCounts(scannedDecrementSql, "Detected", droppedIdns);
				SaveCounts(vulScannedDecrementSql, "Detected", droppedIdns);
			}

			private List<int> GetAddedIdns(Dictionary<int, bool> oldIdns, Dictionary<int, bool> newIdns)
			{
				List<int> addedIdns = new List<int>();

				foreach (int vulIdn in newIdns.Keys)
				{
					if (!oldIdns.ContainsKey(vulIdn))
					{
						addedIdns.Add(vulIdn);
					}
				}

				return addedIdns;
			}

			private List<int> GetDroppedIdns(Dictionary<int, bool> oldIdns, Dictionary<int, bool> newIdns)
			{
				// Dropped means present in the old set but not in the new one, which is the added
				// check with its arguments swapped.
				return GetAddedIdns(newIdns, oldIdns);
			}

			private void SaveCounts(string sqlFormatString, string columnName, List<int> vulnerabilityIdns)
			{
				if (vulnerabilityIdns != null && vulnerabilityIdns.Count > 0)
				{
					// batch them in case there is an overly large count of idns.
					for (int index = 0; index < vulnerabilityIdns.Count; index += 100)
					{
						int batchSize = Math.Min(100, vulnerabilityIdns.Count - index);

						string questionMarks = this.GetQuestionMarks(batchSize);
						string sql = String.Format(sqlFormatString, columnName, questionMarks);
						ArrayList args = new ArrayList();
						args.AddRange(vulnerabilityIdns.GetRange(index, batchSize).ToArray());
						DBCache.db.ExecuteNonQueryP(sql, args.ToArray());
					}
				}
			}

			private string GetQuestionMarks(int count)
			{
				StringBuilder b = new StringBuilder();
				for (int i = 0; i < count; ++i)
				{
					if (i > 0)
					{
						b.Append(",");
					}
					b.Append("?");
				}
				return b.ToString();
			}
			
			public Dictionary<int, bool> ScannedIdns = new Dictionary<int, bool>();
			public Dictionary<int, bool> DetectedIdns = new Dictionary<int, bool>();
		}
	}
}

/*
 * Recomputes each vulnerability's downloaded state from its patches and writes changed states back
 * to the vulnerability table. RefreshDownloadedStateInDB loads patch rows sorted by vulnerability
 * and marks whether each patch is present locally. It streams the rows through Process, which
 * keeps counters per vulnerability and writes a verdict whenever the vulnerability id changes;
 * Finish writes the last group. A machine-wide registry flag controls a one-time backfill of patch
 * Guid and family data, done during the same pass and marked complete after a full run. The
 * counters and the current id are shared state, so patches must arrive grouped by vulnerability.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Win32;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.Core.Alerting;

namespace CyviVia.ManagementSuite.PatchBiz
{
	#region DownloadedStateUpdater

	public class DownloadedStateUpdater
	{
		/// <summary>
		/// Vulnerability whose patches are being counted; -1 after construction, so the first
		/// Process call opens a group without writing one.
		/// </summary>
		private int CurrentVulIdn;
		/// <summary>
		/// Per-vulnerability counts of eligible patches: present in the patch directory, absent
		/// with at least one matching cvdetected row, and absent with none.
		/// </summary>
		private int numDownloaded;
		private int numDetectedNotDownloaded;
		private int numNonDetectedNotDownloaded;
		/// <summary>
		/// Downloaded value stored in the database for the current vulnerability; a new verdict is
		/// written only when it differs from this.
		/// </summary>
		private DownloadedStateEnum CurrentDownloadedState;

		/// <summary>
		/// Maps each vulnerability id whose state changed to its new state; Process adds entries
		/// and this class never clears them.
		/// </summary>
		public Dictionary<int,DownloadedStateEnum> UpdatedStates;

		private PatchContentHelper _contentHelper;
		/// <summary>
		/// Created on first use, then disposed and reset at the end of RefreshDownloadedStateInDB,
		/// so a later access creates a fresh helper.
		/// </summary>
		public PatchContentHelper ContentHelper { get { return _contentHelper ?? (_contentHelper = new PatchContentHelper()); } }

		/// <summary>
		/// Copy of the registry flag taken at the start of a refresh; while false, Process also
		/// backfills patch Guid and family data.
		/// </summary>
		public bool VulnerabilityDataUpdated
		{
			get;
			private set;
		}
		
		public DownloadedStateUpdater()
		{
			UpdatedStates = new Dictionary<int, DownloadedStateEnum>();
			Start(-1, DownloadedStateEnum.Unknown);
		}

		/// <summary>
		/// Resets the counters for a new vulnerability group; callers pass the group's id and its
		/// stored downloaded state.
		/// </summary>
		public void Start(int vulIdn, DownloadedStateEnum downloadedState)
		{
			CurrentVulIdn = vulIdn;
			numDownloaded = 0;
			numDetectedNotDownloaded = 0;
			numNonDetectedNotDownloaded = 0;
			CurrentDownloadedState = downloadedState;
		}

		// updates vulnerability.downloaded

		public void RefreshDownloadedStateInDB(ICollection vulnerabilitiesOrIdns)
		{
			// A null collection refreshes every vulnerability; otherwise the query is limited to
			// the given ones. Any exception is reported as an Error progress event instead of
			// propagating, and the content helper is released either way.
			try
			{
				// build the query
				string where = "";
				if (vulnerabilitiesOrIdns != null)
				{
					where = "And v.Vulnerability_Idn in (" + Vulnerability.MakeInClause(vulnerabilitiesOrIdns,200) + ")";
				}
				// Types 1 and 5 are excluded. The ordering by vulnerability id is required because
				// Process treats each change of id as the end of a group. detectedCount counts
				// cvdetected rows for the same vulnerability and patch file.
				string query = String.Format(@"select v.vulnerability_idn, v.vul_id, v.Lang, v.Type, v.Vendor, v.Downloaded as VulDownloadedState, p.InPatchDir, p.Hash, p.Sha1, p.Sha256, p.Patch_Idn, p.uniquefilename, p.Guid,
(
	select count(cvd.CVDetected_Idn) 
	from cvdetected cvd 
	where p.vulnerability_idn = cvd.vulnerability_Idn and p.UniqueFilename = cvd.patch
) as detectedCount
from vulnerability v, patch p 
where v.Vulnerability_Idn = p.vulnerability_idn
AND v.Type not in (1,5) 
{0}
order by v.Vulnerability_Idn", where);

				// execute the query
				DataTable dtPatches = Database.DBCache.db.ExecuteDataTableP(query);

				ArrayList arPatches = new ArrayList();

				// build up a array of patches
				foreach (DataRow row in dtPatches.Rows)
				{
					arPatches.Add(new Patch(row));
				}

				// trigger an event to change the status bar message
				ProgressEvent.TriggerEvent(ProgressEventTypes.StatusBarText, String.Format(PatchResources.GetString("Event.UpdatingDownloadedStatus"), arPatches.Count));
				int currentPatch = 0;

				// Read once before the loop, so the backfill decision holds for the whole run.
				VulnerabilityDataUpdated = GetVulnerabilityDataUpdated();
				// iterate through all the patches
				foreach (Patch p in arPatches)
				{
					// Integer percent after the increment; with 25 patches the 10th gives 40 and
					// the 20th gives 80. It is reported only on every tenth patch.
					int percentComplete = ((++currentPatch*100) / arPatches.Count);

					// trigger a progress event every 10
					if (currentPatch % 10 == 0)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.StatusBarProgress, percentComplete.ToString());
					}

					// check if patch is in patch dir
					p.SetInPatchDir(p.IsLocalSlowCheck);

					// process the patch
					Process(p);
				}

				// make sure the rest of the data runs through
				Finish();
				// Marks the backfill as done only after every patch went through Process without
				// an exception.
				SetVulnerabilityDataUpdated(2);

				ProgressEvent.TriggerEvent(ProgressEventTypes.StatusBarProgress, "100");
			}
			catch(Exception e)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.Error, e.Message);
			}
			finally
			{
				if(_contentHelper != null)
				{
					_contentHelper.Dispose();
					_contentHelper = null;
				}
			}
		}

		/// <summary>
		/// Splits the ids into Security and everything else. The update runs only when both groups
		/// are non-empty, and because it has no WHERE clause, every other vulnerability row is set
		/// to Unspecified.
		/// </summary>
		private void SetSeverityTypeOfVulnerabilties(Dictionary<int, Vulnerability.VulnerabilitySeverityType> VulnerabilitiesToSecurityType)
		{
		    List<int> listSecurity = new List<int>();
		    List<int> listNonSecurity = new List<int>();
		    foreach (KeyValuePair<int, Vulnerability.VulnerabilitySeverityType> pair in VulnerabilitiesToSecurityType)
            {
                if (pair.Value == Vulnerability.VulnerabilitySeverityType.Security)
                    listSecurity.Add(pair.Key);
                else
                    listNonSecurity.Add(pair.Key);
            }
            if (listSecurity.Count > 0 && listNonSecurity.Count > 0)
            {
                string sqlQuery = string.Format(@"UPDATE Vulnerability SET SeverityType = CASE
                                          WHEN Vulnerability_Idn  in ({0}) THEN {1}
                                          WHEN Vulnerability_Idn in ({2}) THEN {3}
                                          ELSE {4} END", Vulnerability.MakeInClause(listSecurity, listSecurity.Count),
                                                                (int)Vulnerability.VulnerabilitySeverityType.Security,
                                                                Vulnerability.MakeInClause(listNonSecurity, listNonSecurity.Count),
                                                                (int)Vulnerability.VulnerabilitySeverityType.Nonsecurity,
                                                                (int)Vulnerability.VulnerabilitySeverityType.Unspecified);
                DBCache.db.ExecuteNonQuery(sqlQuery);
            }
		}
		
		// after a list of patches and vulnerabilities are retrieved from the database, this needs to be called
		// for each one of them in the order they were retrieved
		public void Process(Patch p)
		{
			// A new id closes the current group; the CurrentVulIdn > 0 check skips writing for the
			// -1 start value.
			if (p.Vulnerability_Idn != CurrentVulIdn)
			{
				// finish off the one we are working on
				if (CurrentVulIdn > 0)
				{
					// determine the new state
                    DownloadedStateEnum newDownloadedState = DownloadedStateEnum.None;
                    
                    // Verdicts by counts (downloaded, detected-missing, undetected-missing):
                    // (0,2,0) gives None, (1,1,0) Some, (2,0,1) AllDetected, (2,0,0) All. A group
                    // with no eligible patches also gets All.
                    if (numDownloaded == 0 && numDetectedNotDownloaded > 0)
					{
						newDownloadedState = DownloadedStateEnum.None;
					}
					else if (numDetectedNotDownloaded > 0)
					{
						newDownloadedState = DownloadedStateEnum.Some;
					}
					else if (numNonDetectedNotDownloaded > 0)
					{
						newDownloadedState = DownloadedStateEnum.AllDetected;
					}
					else
					{
						newDownloadedState = DownloadedStateEnum.All;
					}

					// if the state changes, do the update
					if (newDownloadedState != CurrentDownloadedState)
					{
						// Only changed states are recorded and written, with one UPDATE per
						// vulnerability.
						UpdatedStates[CurrentVulIdn] = newDownloadedState;
						Database.DBCache.db.ExecuteNonQueryP("Update vulnerability set downloaded = ? where vulnerability_idn = ?", -1, new object[] { (int)newDownloadedState, CurrentVulIdn });
					}
				}

				// and start on the new one
				Start(p.Vulnerability_Idn, p.VulDownloadedState);
			}

			// Patches without a unique file name, or in the Disabled state, count toward no
			// counter.
			if (!string.IsNullOrEmpty(p.UniqueFilename) && p.State != Patch.States.Disabled)
			{
				// During a refresh, this was set from IsLocalSlowCheck just before the call.
				if (p.InPatchDir > 0)
				{
					numDownloaded++;
				}
				else if (p.DetectedCount > 0)
				{
					numDetectedNotDownloaded++;
				}
				else
				{
					numNonDetectedNotDownloaded++;
				}
			}
			
			if (!VulnerabilityDataUpdated)
			{
				UpdatePatchFamilyData(p);
			}
		}

		/// <summary>
		/// Writes the flag as a DWORD under HKLM and creates the key if it does not exist;
		/// RefreshDownloadedStateInDB stores 2.
		/// </summary>
		private void SetVulnerabilityDataUpdated(int value = 2)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CyviVia\ManagementSuite\PatchManagement", true))
			{
				if (key == null)
				{
					RegistryKey newKey = Registry.LocalMachine.CreateSubKey(@"Software\CyviVia\ManagementSuite\PatchManagement");
					newKey.SetValue("VulnerabilityDataUpdated", value, RegistryValueKind.DWord);
				}
				else
				{
					key.SetValue("VulnerabilityDataUpdated", value, RegistryValueKind.DWord);
				}
			}	
		}

		/// <summary>
		/// True only when the key exists and the value equals 2; a missing key or value reads as
		/// false.
		/// </summary>
		private bool GetVulnerabilityDataUpdated(int defaultValue = 0)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CyviVia\ManagementSuite\PatchManagement", false))
			{
				if(key != null && Convert.ToInt32(key.GetValue("VulnerabilityDataUpdated", defaultValue)) == 2)
				{
					return true;
				}
				return false;
			}
		}

		private void UpdatePatchFamilyData(Patch p)
		{
			// Only patches with neither a Guid nor a family id are backfilled; the Guid is parsed
			// from the detect script in Advanced.
			if (!p.Guid.HasValue && !p.FamilyId.HasValue)
			{
				Guid? guid;
				bool v3;
				if (Patch.TryGetPatchGuidFromDetectScript(p.Advanced, out guid, out v3))
				{
					// For v3 scripts only the Guid is stored; otherwise the family id and name are
					// looked up through ContentHelper.
					if (v3)
					{
						Database.DBCache.db.ExecuteUpdateP("Patch", new[] { "Guid" }, new object[] { guid }, p.ID, "Patch_Idn");
						p.Guid = guid;
					}
					else
					{
						uint? familyId;
						Patch.TryGetPatchFamilyId(ContentHelper, guid.Value, out familyId);
						string familyName;
						Patch.TryGetPatchFamilyName(ContentHelper, guid.Value, out familyName);
						// A row is written only for a saved patch whose parsed Guid differs from
						// the stored one. The family columns are included only when the lookup
						// found a different id or a non-blank different name.
						if (p.ID > 0 && guid != null && guid != p.Guid)
						{
							if ((familyId != null && familyId != p.FamilyId) ||
								(!string.IsNullOrWhiteSpace(familyName) && familyName != p.FamilyName))
							{
								Database.DBCache.db.ExecuteUpdateP("Patch", new[] { "Guid", "FamilyId", "FamilyName" },
									new object[] { guid, familyId, familyName }, p.ID, "Patch_Idn");
							}
							else
							{
								Database.DBCache.db.ExecuteUpdateP("Patch", new[] { "Guid" }, new object[] { guid },
									p.ID, "Patch_Idn");
							}
						}
						// The in-memory patch is updated whether or not a row was written.
						p.Guid = guid;
						p.FamilyId = (int?)familyId;
						p.FamilyName = familyName;
					}
				}
			}
		}

		// this processes the last patch and forces the final update of patch state
		public void Finish()
		{
			// Passes a blank Patch as an end marker, relying on its Vulnerability_Idn differing
			// from the last group's so that group is closed and written.
			Process(new Patch());
		}
	} // DownloadedStateUpdater

	#endregion
}

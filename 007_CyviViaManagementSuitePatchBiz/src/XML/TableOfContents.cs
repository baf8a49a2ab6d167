namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	using System;

	using System.Xml;
	using System.Xml.Serialization;
	using System.Collections;
	using System.Threading;
	using System.IO;
	using System.Data;
	using System.Collections.Generic;
	using System.Linq;
	
	using CyviVia.ManagementSuite.Data;
	using CyviVia.ManagementSuite.Database;
	using CyviVia.ManagementSuite.PatchBiz;
	using CyviVia.ManagementSuite.PatchBiz.PatchContentReferences;

	#region SupercedByXML
	public class SupercededByXML
	{
		private string _vulId = "";
		
		#region Constructors
		public SupercededByXML()
		{
		}
		#endregion

		[XmlAttribute("Vul_ID")]
		public string VulId
		{
			get { return _vulId; }
			set { _vulId = value; }
		}
	}
	#endregion





	public class TableOfContents 
	{
		protected List<Thread> _workers = new List<Thread>();
		protected int numThreads = 5;
		protected string _tocPath;
		protected int _tocEntryIndex;

		protected ArrayList _failedDownloads;
		protected bool _verifyHashes;

		

		[XmlAttribute]
		public string Lang = "ENU";

		[XmlArray("Entries"), XmlArrayItem("Entry",typeof(TOCEntry))]
		public System.Collections.ArrayList Entries = new System.Collections.ArrayList();
		
		#region Constructors
		public TableOfContents()
		{
		}
		#endregion Constructors

		protected void KillWorkerThreads()
		{
			foreach (Thread worker in _workers)
			{
				try
				{
					worker.Abort();
				}
				catch (Exception t) // Thread may be already dead if it found a local copy
				{
					RollingLog.Log(t.ToString());				
				}
			}
			WaitForWorkerThreads();
		}

		protected  void StartWorkerThreads(ThreadStart ts, string threadName)
		{

			_tocEntryIndex = 0;

			// The following want to be set differently based on what's calling this generic method..  If we
			// end up with several TOC types, we may want to move them into a base class..
			_failedDownloads = new ArrayList();
			_verifyHashes = true;

			// Any thread count outside 1 to 20, the missing-setting default of 0 included, is
			// replaced with 6 and saved back.
			numThreads = PatchSettings.GetIntValue("Download Update Threads", 0);
			if (numThreads < 1 || numThreads > 20)
			{
				numThreads = 6;
				PatchSettings.SetIntValue("Download Update Threads", numThreads);
			}

			_workers.Clear();

			for (int threadNum =0; threadNum < numThreads; threadNum++)				
			{
				Thread worker = new Thread(ts);
				_workers.Add(worker);
				// Each worker gets the connection string and progress callback of the calling
				// thread before it starts.
				DBCache.CopyConnectionString(worker);
				worker.Name = threadName + "." + threadNum.ToString();
				ProgressEvent.RegisterForProgressEvents(worker,ProgressEvent.GetCallbackForThread(Thread.CurrentThread));
				worker.Start();
			}

		}

		protected void WaitForWorkerThreads()
		{
			DateTime startTime = DateTime.Now;
			bool workersAllDone;
			
			do
			{
				workersAllDone = true;
				
				foreach (Thread worker in _workers)
				{
					// Each worker is joined for up to a second; one still running restarts the
					// whole pass, so the loop only ends once every thread has finished.
					if (!worker.Join(1000))
					{
						workersAllDone = false;
						break;
					}
				}
				//If you don't wait for worker threads to finish before moving the current entries into the Expired Content table and
				//Entries are successfully downloaded then they will not get added to the Vulnerability or VulnerabilityOS tables and
				//in turn will not exist in Patch Content.
			} while (!workersAllDone);

		}

		protected virtual void SaveToDBThread() 
		{
		} 

		public static TableOfContents Deserialize(string path, Type type)
		{
			try
			{
				XmlSerializer serializer = new XmlSerializer(type);

				using (Stream barf = StreamHelper.GetStreamForPath(path)) // because it sometimes returns null stream
				{
					if (barf != null)
					{
						// switching to byte array so it can go to the file system - may want to change that to use stream as well
						using(MemoryStream mInputStream = StreamHelper.SuckIntoSeekableMemoryStream(barf))
						{
							// An unsigned or altered index raises an alert and yields null; it is
							// not saved locally or parsed.
							if (! StreamHelper.VerifySignature(mInputStream))
							{
								SignaturesDidntMatchAlert.AddInstance(path);
								return null;
							}
							// The verified bytes are written to the local path before parsing, so
							// the local copy is always signed content.
							StreamHelper.CopyFile(path, mInputStream);
							TableOfContents toc = serializer.Deserialize(mInputStream) as TableOfContents;
							// Definition files are looked up beside the index, so later downloads
							// use this folder.
							toc._tocPath = StreamHelper.AddSlash(StreamHelper.GetParent(path).ToString());
							return toc;
						}
					}
				}
			}
			catch(Exception e)
			{
				// silently ignore killing the worker threads
				if(!(e is ThreadAbortException))
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.PE_ERROR,String.Format(PatchResources.GetString("Patch.InvalidXML"),StreamHelper.GetFilename(path),e.Message)); 
				}
			}
			return null;
		}

		public bool Serialize(string path)
		{
			_tocPath = Path.GetDirectoryName(path);
			try
			{
				// Write data to file
				using(StreamWriter writer = new StreamWriter(path))
				{
					XmlSerializer serializer = new XmlSerializer(this.GetType());
					serializer.Serialize(writer, this);
					writer.Close();
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
	}

	public class VulnerabilityTOC : TableOfContents
	{

		public PatchContentHelper ContentHelper
		{
			get { return _contentHelper ?? (_contentHelper = new PatchContentHelper()); }
		}
		PatchContentHelper _contentHelper;

		[XmlIgnore]
		public ArrayList[] NewVulnerabilitiesBySeverity = new ArrayList[7];
		[XmlIgnore]
		public ArrayList VulnerabilityIdnsReferencedOrSaved = new ArrayList();

		public VulnerabilityTOC()
		{
			for(int index=0; index < 7; index++)
			{
				NewVulnerabilitiesBySeverity[index] = new ArrayList();
			}
		}
		Dictionary<string,VulCacheEntry> _vulCache;
		Vulnerability.Statuses _autoStatus;
		PatchSources.AlertSeveritiesEnum _alertSeverities;
		List<VulnerabilityXML> _disableReplacedList;
		void LoadVulCache()
		{
			_vulCache = new Dictionary<string,VulCacheEntry>();
			DataTable dt = ((Database)DBCache.db).ExecuteDataTable("Select Vulnerability_Idn, Vul_ID, Lang, CyviviaRevision from Vulnerability");

			foreach(DataRow row in dt.Rows)
			{
				RowHelper helper = new RowHelper(row);
				VulCacheEntry vce = new VulCacheEntry {ID = helper.GetInt("Vulnerability_Idn",-1),Revision = helper.GetInt("CyviViaRevision",0) };
				string vulid = helper.GetString("Vul_ID");
				string lang = helper.GetString("Lang");
				_vulCache[VulnerabilityCacheEntry.GetKey(vulid,lang)] = vce;
			}
		}

		// The vul cache is used to check for differences between what's in the database and what's being imported..
		VulCacheEntry GetVulEntryFromCache(string vulid, string lang)
		{
			if(_vulCache == null)
			{
				LoadVulCache();
			}
			VulCacheEntry vce = null;
			_vulCache.TryGetValue(VulnerabilityCacheEntry.GetKey(vulid,lang), out vce);
			return vce;
		}


		public static VulnerabilityTOC Deserialize(string path)
		{
			return TableOfContents.Deserialize(path,typeof(VulnerabilityTOC)) as VulnerabilityTOC;
		}

		class VulCacheEntry
		{
			public int ID;
			public int Revision;
		}

		public bool RemoveEntriesAlreadyInDatabase()
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
				ArrayList NewEntries = new ArrayList(); //List of entries after removing already in DB entries

				int i = 0;
				int lastPctComplete = -1;			//Cap the update of the progress bar so we don't flood it
				foreach(TOCEntry entry in Entries)
				{
					i++;
					// Progress uses integer percent and is only raised when the value changes, so
					// at most about 101 events are sent however many entries there are.
					int curPctComplete = (100 * i) / Entries.Count;
					if(lastPctComplete != curPctComplete)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.PE_UPDATE_PROGRESS,curPctComplete.ToString());
						lastPctComplete = curPctComplete;
					}

					VulCacheEntry vce = GetVulEntryFromCache(entry.Name, entry.Lang != null ? entry.Lang : Lang);

					if(vce != null)
					{
						// A delete entry removes the stored definition and is never queued; if the
						// row is already gone, the entry falls through and is still not queued.
						if(entry.Status != null && entry.Status.ToLower() == "delete")
						{
							Vulnerability v = Vulnerability.Find(vce.ID);

							if(v != null)
							{
								string statusMessage = string.Format(PatchResources.GetString("EventText.DeletingVulnerability"), v.Lang, v.Vul_ID);
								ProgressEvent.TriggerEvent(ProgressEventTypes.PE_INFORATIONAL_MESSAGE, statusMessage);
								v.RemoveFromDB();
								continue;
							}
						}

						// Track the vulnerabilityIDNs which are referenced by the TOC, so we can delete old vulnerabilities later
						this.VulnerabilityIdnsReferencedOrSaved.Add(vce.ID);
						// A matching revision needs no download, so the entry is dropped from the
						// work list but still counted as referenced.
						if(vce.Revision == entry.Revision)
						{
							continue; // Just don't add it to new entries.. 
						}
					}

					if(entry.Status == null || entry.Status.ToLower() != "delete")
					{
						NewEntries.Add(entry);
					}
				}
				// Entries is replaced with only the entries that need work, which is what
				// SaveToDB's workers then walk.
				Entries = NewEntries; // We really want to update our own list..
				return true;
			}
			catch(Exception e)
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.PE_ERROR, e.Message);
				RollingLog.Log("RemoveEntriesAlreadyInDatabase - "+e.ToString());
				return false;
			}
		}

		protected override void SaveToDBThread() 
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
				while(true)
				{
					TOCEntry entry;
					lock(Entries)
					{
						if(_tocEntryIndex >= Entries.Count)
							return;
						// Entries is the shared work queue: each worker claims the next index
						// under this lock, so every entry is processed by exactly one thread and
						// the loop ends when the index passes the end.
						entry = (TOCEntry) Entries[_tocEntryIndex++];

						// put the download progress back in so it doesn't look stuck.  I changed it to just use
						// the entry number rather than entries not already in the DB..
						int curPctComplete = (_tocEntryIndex * 100) / Entries.Count;
						ProgressEvent.TriggerEvent(ProgressEventTypes.PE_UPDATE_PROGRESS,curPctComplete.ToString());
					}

					int existingVulIdn = -1;
					Vulnerability v = Vulnerability.Find(entry.Name, entry.Lang != null ? entry.Lang : Lang);
					VulnerabilityXML vulxml = null;
					if(v != null)
					{
						// An equal revision means the stored definition is current, so nothing is
						// downloaded; its ID is still recorded so it is treated as referenced.
						if(v.CyviviaRevision == entry.Revision)
						{
							lock(this.VulnerabilityIdnsReferencedOrSaved)
							{
								this.VulnerabilityIdnsReferencedOrSaved.Add(v.ID);
							}
							RollingLog.Log(v.Vul_ID + " Vul already in db, V != null");
							continue;  // We already have this revision in the database, no need to download!
						}
						else
						{
							existingVulIdn = v.ID;
						}
					}
					else
					{
						// A local copy is only tried for definitions not yet in the database, and
						// it must match both the hash (when hashes are verified) and the TOC
						// revision, otherwise it is dropped and the definition is downloaded.
						vulxml = VulnerabilityXML.DeserializeLocalCopyWithHash(_tocPath, entry.Name, entry.Lang != null ? entry.Lang : this.Lang, _verifyHashes ? entry.SHA256_dontReturnNull : null);
						if(vulxml != null)
						{
							if(vulxml.CyviviaRevision != entry.Revision)
							{
								ProgressEvent.TriggerEvent(ProgressEventTypes.PE_INFORATIONAL_MESSAGE, string.Format(PatchResources.GetString("ProgressEvent.LocalDefDoesntMatch"), entry.Name, vulxml.CyviviaRevision, entry.Revision));
								vulxml = null;
							}
							else
							{
								ProgressEvent.TriggerEvent(ProgressEventTypes.PE_INFORATIONAL_MESSAGE, string.Format(PatchResources.GetString("ProgressEvent.UsingLocalCopy"), entry.Name));
							}
						}
					}

					if(vulxml == null)
					{
						vulxml = VulnerabilityXML.DeserializeWithHash(_tocPath,entry.Name, entry.Lang != null ? entry.Lang : this.Lang, _verifyHashes ? entry.SHA256_dontReturnNull : null);
					}

					if(vulxml != null && vulxml.Status != Vulnerability.Statuses.Deleted)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.PE_INFORATIONAL_MESSAGE,string.Format(PatchResources.GetString("EventText.DownloadVulnerability"),entry.Name));
					}

					if(vulxml == null)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.PE_ERROR,string.Format(PatchResources.GetString("MessageText.DownloadFailed"),entry.Name));
						// Several workers may fail at once, so the shared list is only changed
						// under its lock; the continue inside the lock still releases it when the
						// block is left.
						lock(_failedDownloads)
						{
							_failedDownloads.Add(entry);
							continue;
						}
					}


					if(v != null)
					{
						RollingLog.Log(vulxml.Vul_ID + " Is not a new vulnerability, V != null");

						// An updated definition takes its status, autofix, compliance, alert,
						// retry limit, notes and any overridden severity from the stored row, so
						// administrator settings survive the import.
						vulxml.Status = v.Status;
						vulxml._v.AutoFix = v.AutoFix;
						vulxml._v.Compliance = v.Compliance;
						vulxml._v.Alert = v.Alert;
						vulxml._v.MaxAutoFixTries = v.MaxAutoFixTries;
						if(v.OverrideSeverityCode)
						{
							vulxml._v.OverrideSeverityCode = true;
							vulxml._v.SeverityCode = v.SeverityCode;
						}
						
						vulxml._v.Notes = v.Notes;

						//The AutoFix state may need changed if the scoped or aggregate patch definition has changed.
						if(GlobalBiz.GetAutofixSettings() == (int)AutofixSettingsEnum.ChangedPauseAffectedPatches && IsVulnarabilityDefinitionChanged(v, vulxml))
						{
							if(v.AutoFix || v.AutoFixScoped || v.NumAutofixScopes > 0)
							{
								vulxml._v.AutoFix = false;
								vulxml._v.AutoFixScoped = false;
								// Every autofix form is cleared together, scoped and per-user
								// included, and the change is audited and raised as an alert.
								VulCountsScoped.DisableAutofixForAllUserScopes(vulxml._v.Guid);
								AuditPatch.ToggleAutofix(v.Guid, false, 0);

								FailedPatchAlert.GetInstance().AddAutofixRemovedForVulnerabilities(vulxml.Vul_ID);
							}
						}

						try // to do get things like patch family and severity to match the database..
						{
							vulxml.SetPatchFamilyData(this.ContentHelper);
							vulxml.SetSeverity(this.ContentHelper);
						}
						catch(PatchContentFileDoesntExist pcfde)
						{
							RollingLog.Log(vulxml.Vul_ID + " PatchContentFileDoesntExist " + pcfde.ToString());
						}
					}
					else
					{
						//Set the status to the default autopublish setting and if the type is software deployment set visibility
						//to false and disable the alerts.
						if (vulxml.Type != VulnerabilityType.SoftwareDeploymentV3)
						{
							vulxml.Status = _autoStatus;
						}
						else
						{
							vulxml.Status = Vulnerability.Statuses.Unassigned;

							// We don't want alerts for Software Deployment
							vulxml._v.Alert = false;

							// We don't want it to be compliance from the xml
							vulxml._v.Compliance = false;
						}

						try // to do get things like patch family and severity to match the database..
						{
							vulxml.SetStatusAndAutofixBasedOnDefinitionFilter();
							vulxml.SetPatchFamilyData(this.ContentHelper);
							vulxml.SetSeverity(this.ContentHelper);
						}
						catch(PatchContentFileDoesntExist pcfde)
						{
							RollingLog.Log(vulxml.Vul_ID + " PatchContentFileDoesntExist " + pcfde.ToString());
						}
						// This filter pass runs before saving, with the saved flag false, so it
						// can act on a definition that has no ID yet.
						ApplyNewFilters(vulxml, false);
					}

					// Passing an existing ID updates that row; -1 marks a new definition.
					if(!vulxml.SaveToDB(existingVulIdn))
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.PE_ERROR,string.Format(PatchResources.GetString("MessageText.DownloadFailed"),entry.Name));
						lock(_failedDownloads)
						{
							_failedDownloads.Add(entry);
							continue;
						}
					}
					
					// If the vulnerability is new
					if(existingVulIdn <= 0)
					{
						//In case the Xml contains a Vendor ID then set the group and scope membership.
						//Note that this should be called before the ApplyNewFilters because it is expecting the
						//vulnerability DB loaded in LoadVulnerabilityAndOSes.
						vulxml.SetGroupsScopesTagsBasedOnDefinitionFilters();

						//Apply any add filter which could have been changed in the definition file.
						ApplyNewFilters(vulxml, true);
						//Do not disable until we have verified any replacement patches meet the disable replaced filter if applicable.
						lock(_disableReplacedList)
						{
							_disableReplacedList.Add(vulxml);
						}
					}

					// Track the vulnerabilityIDNs which are referenced by the TOC, so we can delete old vulnerabilities later
					lock(this.VulnerabilityIdnsReferencedOrSaved)
					{
						this.VulnerabilityIdnsReferencedOrSaved.Add(vulxml.ID);
					}

					// Old dependency rows are removed before the new ones are added so an updated
					// definition does not keep stale dependencies.
					if(v != null)
					{
						v.RemoveDependsOnInformation(db);
					}
					if(vulxml.DependsOn != null && vulxml.DependsOn.Count > 0)
					{
						vulxml._v.AddDependsOnInformation(db, vulxml.DependsOn);
					}

					if(v == null)
					{
						string displayName = string.Format("{0} ({1})", vulxml.Vul_ID, vulxml.Lang);
						// Only severities 0 through 6 are reported, matching the seven lists built
						// in the constructor; any other value is left out of the new-definition
						// summary.
						if(vulxml.Severity >= 0)
						{
							if(vulxml.Severity < 7)
							{
								lock(this.NewVulnerabilitiesBySeverity)
								{
									NewVulnerabilitiesBySeverity[vulxml.Severity].Add(displayName);
								}
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				RollingLog.Log("VulnerabilityTOC.SaveToDB exception: " + e.ToString());
				// Silently ignore thread kills
				if(!(e is ThreadAbortException))
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.PE_ERROR,e.Message);
				}
			}
		}

		

		public bool IsVulnarabilityDefinitionChanged(Vulnerability oldV, VulnerabilityXML newV)
		{
			VulnerabilityContentChanges newVContentChanges = GetNewVulnerabilityContentChanges(newV);
			string serializedNewVContentChanges = SerializeVulDefContentChanges(newVContentChanges);

			VulnerabilityContentChanges oldVContentChanges = GetOldVulnerabilityContentChanges(oldV);
			string serializedOldVContentChanges = SerializeVulDefContentChanges(oldVContentChanges);

			// Both sides are reduced to the same shape, with products, platforms and patches
			// sorted, so order differences do not count as changes, and the XML text is compared
			// ignoring case.
			return !string.Equals(serializedOldVContentChanges, serializedNewVContentChanges, StringComparison.OrdinalIgnoreCase);
		}

		private VulnerabilityContentChanges GetOldVulnerabilityContentChanges(Vulnerability oldV)
		{
			List<Patch> oldPatches = oldV.GetAssociatedPatches().Cast<Patch>().ToList();
			List<PatchContentChanges> patchContentChanges = new List<PatchContentChanges>();
			foreach (var p in oldPatches)
			{
				var patchChanges = new PatchContentChanges()
				{
					UniqueFileName = p.UniqueFilename,
					DetectScript = p.Advanced?.DetectScript,
					PatchFiles = GetVulPatchFiles(p.GetAssociatedFiles()),
					PatchProducts = p.AssociatedProductIDs?.Cast<string>().ToList().ConvertAll(x => x.ToLower()),
					PatchPlatforms = p.GetAssociatedPlatforms()?.Cast<Platform>().ToList().Select(o => o.FilePrefix).ToList().ConvertAll(x => x.ToLower()),
					PatchRegKeys = GetVulPatchRegKeys(p.GetAssociatedRegKeys()),
					CustomVariables = GetVulCustomVariables(p.CustomVariables),
					QueryFilter = p.QueryFilter,
				};
				patchChanges.PatchProducts?.Sort();
				patchChanges.PatchPlatforms?.Sort();
				patchContentChanges.Add(patchChanges);
			}

			var oldVChange = new VulnerabilityContentChanges()
			{
				PatchCount = oldPatches.Count,
				Patches = patchContentChanges.OrderBy(x => x.UniqueFileName).ToList(),
			};

			return oldVChange;
		}

		private VulnerabilityContentChanges GetNewVulnerabilityContentChanges(VulnerabilityXML newV)
		{
			List<PatchXML> newPatches = newV.AssociatedPatches.Cast<PatchXML>().ToList();
			List<PatchContentChanges> patchContentChanges = new List<PatchContentChanges>();
			foreach (var p in newPatches)
			{
				var patchChanges = new PatchContentChanges()
				{
					UniqueFileName = p.UniqueFilename,
					DetectScript = p.Advanced?.DetectScript,
					PatchFiles = GetVulPatchFiles(p.AssociatedFiles),
					PatchProducts = p.AssociatedProducts?.Cast<string>().ToList().ConvertAll(x => x.ToLower()),
					PatchPlatforms = p.AssociatedPlatforms?.Cast<string>().ToList().ConvertAll(x => x.ToLower()),
					PatchRegKeys = GetVulPatchRegKeys(p.AssociatedRegistryKeys),
					CustomVariables = GetVulCustomVariables(p.CustomVariables),
					QueryFilter = p.QueryFilter,
				};
				patchChanges.PatchProducts?.Sort();
				patchChanges.PatchPlatforms?.Sort();
				patchContentChanges.Add(patchChanges);
			}

			var newVChange = new VulnerabilityContentChanges()
			{
				PatchCount = newPatches.Count,
				Patches = patchContentChanges.OrderBy(x => x.UniqueFileName).ToList(),
			};

			return newVChange;
		}

		private string SerializeVulDefContentChanges(VulnerabilityContentChanges vulContentChange)
		{
			XmlSerializer ser = new XmlSerializer(typeof(VulnerabilityContentChanges));
			string newVIn = "";
			using (StringWriter textWriter = new StringWriter())
			{
				using (XmlWriter xmlWriter = XmlWriter.Create(textWriter))
				{
					// Serialize using the XmlTextWriter.
					ser.Serialize(xmlWriter, vulContentChange);
					newVIn = textWriter.ToString();
				}
			}

			return newVIn;
		}



		private List<PatchFile> GetVulPatchFiles(ArrayList oldPatchFiles)
		{
			var newPatchFiles = new List<PatchFile>();
			if (oldPatchFiles != null)
			{
				List<VA_File> vaFiles = oldPatchFiles.Cast<VA_File>().ToList();
				foreach (var f in vaFiles)
				{
					var pFile = new PatchFile()
					{
						Path = f.Path,
						FileDate = f.FileDate,
						FileSize = f.FileSize,
						CommandID = f.CommandID,
						Version = f.Version,
					};
					newPatchFiles.Add(pFile);
				}
			}
			return newPatchFiles;
		}

		private List<PatchRegKey> GetVulPatchRegKeys(ArrayList patchRegKeys)
		{
			var newPatchRegKeys = new List<PatchRegKey>();
			if (patchRegKeys != null)
			{
				List<VA_Registry> vaRegKeys = patchRegKeys.Cast<VA_Registry>().ToList();
				foreach (var rk in vaRegKeys)
				{
					var pRegKey = new PatchRegKey()
					{
						Key = rk.Key,
						Name = rk.Name,
						Value = rk.Value,
						CommandID = rk.CommandID,
					};
					newPatchRegKeys.Add(pRegKey);
				}
			}
			return newPatchRegKeys;
		}

		private List<CustomVar> GetVulCustomVariables(ArrayList customVariables)
		{
			var newcustomVars = new List<CustomVar>();
			if (customVariables != null)
			{
				var cVars = customVariables.Cast<CustomVariableXML>().ToList();
				foreach (var cVar in cVars)
				{
					var customVar = new CustomVar()
					{
						Name = cVar.Name,
						Type = cVar.Type,
						PossibleValues = cVar.PossibleValues?.Cast<string>().ToList(),
					};
					newcustomVars.Add(customVar);
				}
			}
			return newcustomVars;
		}

		// We could probably just pass vulnerability here and not bother
		// SetAutofix... for now that's a lot cleaner.
		private void ApplyNewFilters(VulnerabilityXML vulnerability, bool isVulnerabilitySaved)
		{
			// Filters that need a saved definition require a database ID; without one nothing is
			// applied and the skip is only logged.
			if(isVulnerabilitySaved && vulnerability.ID <= 0)
			{
				RollingLog.Log("TableOfContents.ApplyNewFilters: ApplyNewFilters called before ID was set (unsaved definition?) mentioning that the vulnerability is saved");
				return;
			}
			foreach(FilterDefinition filterDefinition in FilterDefinition.Definitions)
			{
				filterDefinition.ApplyFilter(vulnerability, this.ContentHelper, isVulnerabilitySaved);
			}
		}

		private void DisableReplaced()
		{

			ProgressEvent.TriggerEvent(ProgressEventTypes.PE_UPDATE_STATUS, string.Format(PatchResources.GetString("ProgressEvent.ApplyingGroupMembershipFilters"), _disableReplacedList.Count));
			int i = 0;
			foreach(VulnerabilityXML vXML in _disableReplacedList)
			{					
				vXML.DisableReplacedBasedOnDefinitionFilters();
				// Percent is taken after incrementing, so the last item reports 100; the loop
				// never runs when the list is empty, which avoids dividing by zero.
				int curPctComplete = ((++i) * 100) / _disableReplacedList.Count;
				ProgressEvent.TriggerEvent(ProgressEventTypes.PE_UPDATE_PROGRESS, curPctComplete.ToString());
			}
		}

		public bool SaveToDB(
			Vulnerability.Statuses autoStatus, 
			string vulnerabityDescription //Description for the vulnerability type i.e. Patch or Content.
		)
		{
			_autoStatus = autoStatus;

			for(int index=0; index < 7; index++)
			{
				NewVulnerabilitiesBySeverity[index].Clear();
			}

			_alertSeverities = PatchSources.Sources.AlertSeverities;
			_disableReplacedList = new List<VulnerabilityXML>();

			try
			{
				// The lock keeps a second SaveToDB on the same TOC from resetting the shared
				// index, failure list and replaced list while workers run.
				lock(this)
				{

					// Unused read-only groups are removed before the workers start adding
					// definitions.
					CustomVulnerabilityGroup.RemoveUnusedReadOnlyGroups(DBCache.db);

					StartWorkerThreads(new ThreadStart(SaveToDBThread), "VulnerabilityTOC.SaveToDBThread");
					WaitForWorkerThreads();

					DisableReplaced();

					if(_failedDownloads.Count > 0) 
					{
						// Integer division happens before the float conversion, so 1 failure in 3
						// logs 33, not 33.3.
						float pcntFail = (100 * _failedDownloads.Count) / Entries.Count;
						RollingLog.Log(string.Format("Adding {0} failed {2} definition downloads to alert queue. {1}% Failed", _failedDownloads.Count.ToString(), pcntFail.ToString(), vulnerabityDescription));
						FailedPatchAlert.GetInstance().AddFailedVulnerabilities(_failedDownloads, vulnerabityDescription);
					}

					return true;
				}
			}
			catch(Exception e)
			{
				RollingLog.Log("VulnerabilityTOC.SaveToDB exception: " + e.ToString());

				// Silently ignore killing the worker threads
				if(!(e is ThreadAbortException))
				{
					ProgressEvent.TriggerEvent(ProgressEventTypes.PE_ERROR,e.Message);
				}
				// On an error the remaining workers are aborted and joined so none outlive a
				// failed import.
				KillWorkerThreads();
				return false;
			}
			finally
			{
				// The content helper is created lazily by the workers and is disposed after every
				// run, successful or not; the next access creates a new one.
				if (_contentHelper != null)
				{
					_contentHelper.Dispose();
					_contentHelper = null;
				}
			}
		}

		public bool HasVulnerabilityListChanged(string path, ArrayList vulnerabilities)
		{
			var previousList = Deserialize(path);
			// A missing or unreadable previous list, or a different count, counts as a change;
			// otherwise entries are compared in order, so reordering is a change too.
			if (previousList == null || previousList.Entries.Count != vulnerabilities.Count)
			{
				return true;
			}

			for (int i = 0; i < previousList.Entries.Count; i++)
			{
				var previousTocEntry = previousList.Entries[i] as TOCEntry;
				var currentVuln = vulnerabilities[i] as Vulnerability;
				if (previousTocEntry.Name != currentVuln.Vul_ID)
				{
					return true;
				}
				if (previousTocEntry.Revision != currentVuln.CyviviaRevision)
				{
					return true;
				}
			}

			return false;
		}

	}
}

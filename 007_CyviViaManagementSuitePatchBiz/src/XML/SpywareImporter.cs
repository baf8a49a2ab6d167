/*
 * Imports spyware definitions from a spyware.xml dump into the vulnerability database and deletes
 * the stored definitions the dump no longer contains. Go runs the subclass steps
 * UpdateSpywareDatabase and GenerateXmls, then IterateThreats. IterateThreats walks each threat
 * node and hands it to ImportSpywareVulnerability, which builds a vulnerability with one patch for
 * a fixed platform list and records new or changed IDs in toc. Existing spyware entries are loaded
 * once into a table whose saved flags mark what the current import touched; after the walk, every
 * unflagged entry is deleted. A static purge decision, reset on each run, chooses whether matching
 * entries are updated in place or replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.IO;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	/// <summary>
	/// Pairs a vulnerability already in the database with a flag. The flag is set once the current
	/// import has updated or replaced that entry, and the final cleanup pass deletes every entry
	/// still left unflagged.
	/// </summary>
	public class VulnerabilitySaveInfo
	{
		public Vulnerability v;

		public bool saved = false;
		
		public VulnerabilitySaveInfo(Vulnerability vul)
		{
			v = vul;
		}
	}

	/// <summary>
	/// /////////////////////////////////////////////////
	/// USING VulnerabilityXML and PatchXML 
	/// ////////////////////////////////////////////////
	/// </summary>
	public abstract class SpywareImporter
	{
		public const string VERSION = "1.0";
		private Hashtable _existingVulnerabilities = null;
		private string _coreName = null;
		protected Vulnerability.Statuses _autoStatus = Vulnerability.Statuses.Unassigned;
		protected string _url = "";
		private  string _spywareFamilyCount = null;
		private  string _spywareSignatureCount = null;
		public string _spywareTypeDescription = string.Empty;
		public VulnerabilityTOC toc = new VulnerabilityTOC();
		private string _message = "";
		
		public SpywareImporter(Vulnerability.Statuses autoStatus, string url, string spywareDescription)
		{
			_autoStatus = autoStatus;
			_url = url;

			_spywareFamilyCount = null;
			_spywareSignatureCount = null;
			_spywareTypeDescription = spywareDescription;
		}
		
		private enum NeedPurge {NOT_DECIDED, NEED_PURGE, DONOT_PURGE};
		/// <summary>
		/// Static, so the value is shared by every importer instance. IterateThreats resets it at
		/// the start of each run.
		/// </summary>
		private static NeedPurge _needPurge = NeedPurge.NOT_DECIDED;
		
		/// <summary>
		/// Loaded on first use and kept for the life of the instance, keyed by Vul_ID across all
		/// statuses. A duplicate ID makes Hashtable.Add throw. That exception is logged, so the
		/// first entry for the ID stays and the later one is dropped.
		/// </summary>
		private Hashtable ExistingVulnerabilities
		{
			get
			{
				if (_existingVulnerabilities == null)
				{
					_existingVulnerabilities = new Hashtable();
					System.Collections.Generic.List<Vulnerability> vuls = Vulnerability.GetVulnerabilities(Vulnerability.Statuses.All, VulnerabilityType.Spyware, null, 0);
					if (vuls != null && vuls.Count > 0)
					{
						foreach (Vulnerability v in vuls)
						{
							try
							{
								_existingVulnerabilities.Add(v.Vul_ID, new VulnerabilitySaveInfo(v));
							}
							catch (Exception ex)
							{
								RollingLog.Log(ex.ToString());
							}
						}
					}
				}
				return _existingVulnerabilities;
			}
		}
		
		private string CoreName
		{
			get
			{
				// The core name is read from the cached database object only on first access and
				// reused afterwards.
				if (_coreName == null)
				{
					CyviViaDatabase db = DBCache.db;
					_coreName = db.CoreName;
				}
				else
				{
					return _coreName;
				}
				return _coreName;
			}
		}
		
		protected string LDLogonPath
		{
			get
			{
				return DB.LDLogonPath;
			}
		}
		
		protected string SpywarePath
		{
			get
			{
				// The core's own ldlogon folder, which its share \\<core>\ldlogon names (the hash check
				// reads these files there, under GlobalBiz.LDLogon): this platform has no UNC paths.
				return Path.Combine(LDLogonPath, "spyware") + Path.DirectorySeparatorChar;
			}
		}
		
		protected string SpyDumpFilePath
		{
			get
			{
				return Path.Combine(SpywarePath,"spyware.xml");
			}
		}
		
		protected string SignaturesDumpFilePath
		{
			get
			{
				return Path.Combine(SpywarePath,"signatures.xml");
			}
		}
		
		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
			}
		}
		
		/// <summary>
		/// The steps run in a fixed order and stop at the first one that returns false.
		/// IterateThreats expects the two abstract steps to have already produced spyware.xml and
		/// signatures.xml under SpywarePath.
		/// </summary>
		public bool Go()
		{
			RollingLog.Log("SpywareImporter.Go()...");
			RollingLog.Log("  Using SpywareImporter: [{0}]", GetType().Name);
			RollingLog.Log("  SpyDumpFile: {0}", SpyDumpFilePath);
			
			if (!this.UpdateSpywareDatabase())
				return false;

			if (!this.GenerateXmls())
				return false;

			return this.IterateThreats();
		}

		protected abstract bool UpdateSpywareDatabase();
		
		protected abstract bool GenerateXmls();
		
		private bool IterateThreats()
		{
			RollingLog.Log("SpywareImporter.IterateThreats()...");

			ProgressEvent.TriggerEvent(ProgressEventTypes.Step, PatchResources.GetString("Progress.ExtractingSpywareFromDatabase2"));
			
			try
			{
				RollingLog.Log("  Looking for spyware.xml...");

				// A missing spyware.xml fails the run before any database change, so existing
				// entries are not deleted.
				if (!File.Exists(this.SpyDumpFilePath))
				{
					Message = string.Format(PatchResources.GetString("Progress.CantFindSpywareImportFile"), SpyDumpFilePath);
					RollingLog.Log("  "+Message);
					ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, Message);
					return false;
				}

				RollingLog.Log("  Looking for signatures.xml...");

				string sSignatureInfo = GetSpywareDefinitionInfo(PatchResources.GetString("SpywareDefinitionInformation.UpdateDialog"));
				//log progress
				RollingLog.Log(sSignatureInfo);
				ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, sSignatureInfo);
                
				RollingLog.Log("  Importing spyware.xml...");

				XPathDocument doc = new XPathDocument(this.SpyDumpFilePath);
				XPathNavigator nav = doc.CreateNavigator();
				// Root, then the document element, then its first child: the loop below starts at
				// the first threat node and visits each of its siblings.
				nav.MoveToRoot();
				nav.MoveToFirstChild();
				nav.MoveToFirstChild();

				// Starting undecided makes the first existing ID met in this run choose between
				// updating in place and replacing.
				_needPurge = NeedPurge.NOT_DECIDED;
				do
				{
                    this.ProcessThreatNode(nav);
				} while (nav.MoveToNext());

				RollingLog.Log("  Removing old useless spyware content...");
				ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, PatchResources.GetString("Progress.RemovingOldSpyware"));
				// lets loop again and get rid of the older entries that are not relavant anymore
				foreach (VulnerabilitySaveInfo vsi in ExistingVulnerabilities.Values)
				{
					if (!vsi.saved)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, String.Format(PatchResources.GetString("EventText.DeletingVulnerabilityNoLang"), vsi.v.Vul_ID));
						if (!vsi.v.RemoveFromDB())
						{
							ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, String.Format(PatchResources.GetString("Progress.FailedToDelete"),  vsi.v.Vul_ID));
						}
					}
				}

				RollingLog.Log("SpywareImporter.IterateThreats()...Done.");



				// This second call reuses the counts cached by the first call, so signatures.xml
				// is read only once.
				sSignatureInfo = GetSpywareDefinitionInfo(PatchResources.GetString("SpywareDefinitionInformation.UpdateDialog.Imported"));
				ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, sSignatureInfo);

				ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, PatchResources.GetString("Progress.DoneImportingSpyware"));
			}
			catch(Exception e)
			{
				// Message carries the exception text to the caller of Go; any failure part-way
				// leaves the changes already made in place.
				Message = e.Message;
				RollingLog.Log(e.ToString());
				RollingLog.Log("SpywareImporter.IterateThreats()...Failed.");
				return false;
			}

			return true;

		}
		
		/// <summary>
		/// Fills {0} with the family count and {1} with the signature count. If the file is missing
		/// or cannot be deserialized, it returns an empty string and leaves the counts null, so the
		/// next call tries again.
		/// </summary>
		private string GetSpywareDefinitionInfo(string sMessage)
		{
			if ((_spywareFamilyCount == null) || (_spywareSignatureCount == null))
			{
				if (!File.Exists(this.SignaturesDumpFilePath))
				{
					RollingLog.Log(string.Format("GetSpywareDefinitionInfo ERROR: file {0} not found. Cannot display " +
						"spyware definition information.",this.SignaturesDumpFilePath));
					return String.Empty;
				}

                try
                {
                    SignatureXML sigs = SignatureXML.Deserialize(this.SignaturesDumpFilePath);
                    _spywareFamilyCount = sigs.family.ToString();
                    _spywareSignatureCount = sigs.SignaturesCount.ToString();
                }
                catch (Exception e)
                {
					RollingLog.Log(e.ToString());
					return String.Empty;
                }
            }
			
			return string.Format(sMessage, _spywareFamilyCount, _spywareSignatureCount);
		}
		
		/// <summary>
		/// A node without attributes is reported and skipped. The trimmed ID attribute also serves
		/// as the title, and a child element that is absent yields an empty string.
		/// </summary>
		private void ProcessThreatNode(XPathNavigator nav)
		{
			string id = "";
			if(nav.HasAttributes)
			{
				id = nav.GetAttribute("ID", "").Trim();
			}
			else
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, string.Format(PatchResources.GetString("Progress.SpywareHasNoID"),nav.LocalName));
				return;
			}

			string title = id;
			
			string tac = GetChildNodeValueAsString(nav, "TAC");
			string category = GetChildNodeValueAsString(nav, "Category");
			string description = GetChildNodeValueAsString(nav, "Description");
			ImportSpywareVulnerability
			(
				id,
				title,
				EscapeInvalidXMLChars(description),
				GetSeverityFromTAC(tac),
				category
			);
		}
		
		/// <summary>
		/// Returns the first text node of the named child; for &lt;TAC&gt;5&lt;/TAC&gt; it gives
		/// "5", and for an empty or absent child it gives "".
		/// </summary>
		private string GetChildNodeValueAsString(XPathNavigator nav, string nodeName)
		{
			XPathExpression xp = nav.Compile(string.Format("./{0}/text()",nodeName));
			XPathNodeIterator iter = (XPathNodeIterator)nav.Evaluate(xp);
			if (iter != null && iter.Count > 0)
			{
				iter.MoveNext();
				return iter.Current.Value;
			}
			return "";
		}

		/// <summary>
		/// '&amp;' is replaced first so that the entities added by the later replacements are not
		/// escaped twice; "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
		/// </summary>
		private string EscapeInvalidXMLChars(string	data)
		{
			data = data.Replace("&", "&amp;");
			data = data.Replace(">", "&gt;");
			data = data.Replace("<", "&lt;");
			return data;
		}

		/// <summary>
		/// The scale is inverted. A TAC up to 3 gives 4, 4–5 gives 3, 6–7 gives 2 and 8 or more
		/// gives 1; for example "7" gives 2. Empty or non-numeric text fails int.Parse and returns
		/// 6 unchanged.
		/// </summary>
		private int GetSeverityFromTAC(string tac)
		{
			int severity = 6;
			try
			{
				severity = int.Parse(tac);
			}
			catch (Exception)
			{
				return severity;
			}

			if (severity <= 3)
				severity = 4;
			else if (severity > 3 && severity <= 5)
				severity = 3;
			else if (severity > 5 && severity <= 7)
				severity = 2;
			else if (severity > 7)
				severity = 1;

			return severity;
		}
		
		public static string[] SupportPlatforms
		{
			get
			{
				// A new array is built on every access and holds 11 prefixes. Both the patch
				// platform list and ComparePlatforms use it.
				return new string[]{"win2k", 
									   "winxp", 
									   "win2k3", "win2k3-x64", 
									   "winvista", "winvista-x64",
									   "win2008", "win2008-x64",
									   "win2008r2-x64",
									   "win7", "win7-x64"};				
			}
		}
		
		/// <summary>
		/// Returns true only when the stored platform count equals the 11 supported prefixes and
		/// each stored FilePrefix appears among them.
		/// </summary>
		private bool ComparePlatforms(Vulnerability oldVul)
		{
			ArrayList plats = Vulnerability.GetAssociatedPlatforms(oldVul.Vul_ID);
			if (plats.Count != SupportPlatforms.Length)
				return false;


			foreach (Platform plat in plats)
			{
				bool match = false;
				foreach (string platform in SupportPlatforms)
				{
					if (plat.FilePrefix == platform)
					{
						match = true;
						break;
					}
				}
				if (!match)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Takes one of three paths. An unknown ID is saved as new. A known ID with the no-purge
		/// decision has its title, description, severity and category updated in place. A known ID
		/// with the purge decision is deleted and saved again from the new data.
		/// </summary>
		private void ImportSpywareVulnerability(string id, string title, string description, int severity, string category)
		{
			VulnerabilityXML v = new VulnerabilityXML(new Vulnerability(id, "INTL"));
			
			// add the patch to it.
			PatchXML patch = new PatchXML(new Patch(id, "", -1));

			patch.AssociatedPlatforms.AddRange(SupportPlatforms);
			patch.Download = "DManual";
			patch.Silent = "CRSYes";
			patch.Reboot = "RMaybe";
			patch.UniqueFilename = id.ToString();

			v.Title = title;
			v.Description = description;
			v.Severity = severity;
			v.AssociatedPatches.Add(patch);
			v.Type = VulnerabilityType.Spyware;
			v.Category = category;
			v.Status = this._autoStatus;
			v.SetStatusAndAutofixBasedOnDefinitionFilter();

			
			if (ExistingVulnerabilities.Contains(id))
			{
				// We have updated our spyware engine, and the engine started to support new vista platforms
				// we need to decide whether to delete all old spyware content, if yes, we need to delete the
				// spyware entries one by one.
				// if (win2kmatch) -> 
				//		if (vistamatch) -> no need to delete
				//		else -> we need to delete all old spyware content
				// else
				//		-> we need to delete the repeated signatures but keep the new ones (just for once, if for the first time)
				VulnerabilitySaveInfo vsi = (VulnerabilitySaveInfo)ExistingVulnerabilities[id];

				// The decision comes from the platforms of the first existing entry met and then
				// holds for every later ID in the run.
				if (NeedPurge.NOT_DECIDED == _needPurge)
				{
					if (ComparePlatforms(vsi.v))
					{
						_needPurge = NeedPurge.DONOT_PURGE;
					}
					else
					{
						RollingLog.Log("  ---- Engine Update: We NEED TO PURGE the old content ----");
						RollingLog.Log("  Purging old out-of-date spyware content for current engine while updating...");
						_needPurge = NeedPurge.NEED_PURGE;
					}
				}
				
				if (NeedPurge.DONOT_PURGE == _needPurge)
				{
					bool bDirty = false;
					// A second node with an already handled ID returns here, so the first
					// occurrence in the dump wins.
					if (vsi.saved)
					{
						// this is bad.. we are purging the new definitions!
						return;
					}
					vsi.saved = true;
					
					// we might need to update this guy
					if (vsi.v.Title != v.Title)
					{
						bDirty = true;
						vsi.v.Title = v.Title;
						
					}
					// The descriptions are compared trimmed, so a difference in surrounding
					// whitespace alone does not trigger a save.
					if (vsi.v.Description.Trim() != v.Description.Trim())
					{
						bDirty = true;
						vsi.v.Description = v.Description;
					}

					if (vsi.v.SeverityCode != v.Severity)
					{
						bDirty = true;
						vsi.v.SeverityCode = v.Severity;
					}

					if (vsi.v.Category != v.Category)
					{
						bDirty = true;
						vsi.v.Category = v.Category;
					}

					if (bDirty)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, string.Format(PatchResources.GetString("Progress.UpdatingEntry"), vsi.v.Vul_ID));
						// Updated entries are listed in toc like new ones. This happens before
						// Save, so an entry stays listed even when Save fails.
						toc.NewVulnerabilitiesBySeverity[severity].Add(id);
						toc.Entries.Add(id);
						if (!vsi.v.Save())
						{
							ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, string.Format(PatchResources.GetString("Progress.FailedUpdateSpywareEntry"), vsi.v.Vul_ID));
							return;
						}
						// well, in this case, we don't want to do anything
						// the group / scope /tags need to remain unchanged so that the users can change them.
					}
				}
				else
				{
					// get rid of the old entry and insert the new one
					
					ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, String.Format(PatchResources.GetString("EventText.DeletingVulnerabilityNoLang"), vsi.v.Vul_ID));
					if(!vsi.v.RemoveFromDB())
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.LogError, String.Format(PatchResources.GetString("Progress.FailedToDelete"),  vsi.v.Vul_ID));
					}
					// Marked saved whether or not the delete succeeded, so the cleanup pass does
					// not delete this ID again after the new copy is written.
					vsi.saved = true;
					
					ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, id);
					toc.NewVulnerabilitiesBySeverity[severity].Add(id);
					toc.Entries.Add(id);
					// Group, scope and tag assignment runs only if the new entry was written
					// successfully.
					if (v.SaveToDB(-1))
					{
						v.SetGroupsScopesTagsBasedOnDefinitionFilters();
						v.DisableReplacedBasedOnDefinitionFilters();
					}
				}
			}
			else
			{
				ProgressEvent.TriggerEvent(ProgressEventTypes.LogMessage, id);
				toc.NewVulnerabilitiesBySeverity[severity].Add(id);
				toc.Entries.Add(id);
				if (v.SaveToDB(-1))
				{
					v.SetGroupsScopesTagsBasedOnDefinitionFilters();
					v.DisableReplacedBasedOnDefinitionFilters();
				}
			}
		}
	}
}

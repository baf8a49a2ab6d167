/*
 * Records audit entries for rollout project workflows, their steps and approved content lists.
 * Each AuditWorkflow entry point builds an XML detail string through one of the three Audit*Data
 * holders. It then passes that string to Audit.Add, along with the current console user, the
 * machine name, an event label and before/after values. A holder serializes a wrapper holding both
 * old and new objects when both exist, or only the one object that is present. An exception while
 * auditing is caught and written to RollingLog, so a failed audit is logged rather than thrown to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data.Utils;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Database.RollingLog;

namespace CyviVia.ManagementSuite.Data.Workflow {
	/// <summary>
	/// Wraps an old and a new workflow so both serialize under one ExportableChange root; the
	/// parameterless constructor lets XmlSerializer create instances.
	/// </summary>
	[XmlRoot(ElementName = "ExportableChange")]
	public class AuditWorkflowData {
		public EWorkflow OldExportable;
		public EWorkflow NewExportable;

		public AuditWorkflowData() {
		}

		public AuditWorkflowData(EWorkflow oldWorkflow, EWorkflow newWorkflow) {
			OldExportable = oldWorkflow;
			NewExportable = newWorkflow;
		}

		/// <summary>
		/// Picks the XML shape from which sides are set: both gives the ExportableChange wrapper,
		/// one gives that workflow alone under its own root, and neither gives an empty string. A
		/// create or delete detail therefore has no old/new marker; the audit's old and new value
		/// arguments show which side it was.
		/// </summary>
		private string SerializeToXml() {
			if (OldExportable != null && NewExportable != null)
				return XMLSerializationHelper.GetBasicXML<AuditWorkflowData>(this);
			if (OldExportable != null)
				return XMLSerializationHelper.GetBasicXML<EWorkflow>(OldExportable);
			if (NewExportable != null)
				return XMLSerializationHelper.GetBasicXML<EWorkflow>(NewExportable);
			return "";
		}

		/// <summary>
		/// Pass null for the missing side, as CreateProject and DeleteProject do.
		/// </summary>
		public static string SerializeToXml(EWorkflow oldWorkflow, EWorkflow newWorkflow) {
			AuditWorkflowData data = new AuditWorkflowData(oldWorkflow, newWorkflow);
			return data.SerializeToXml();
		}

		/// <summary>
		/// Compares the full serialized text, so any difference in a serialized field counts as a
		/// change while members XmlSerializer skips do not; String.Compare here is
		/// culture-sensitive, not ordinal.
		/// </summary>
		public static bool AnythingChanged(EWorkflow oldWorkflow, EWorkflow newWorkflow) {
			string oldString = XMLSerializationHelper.GetBasicXML<EWorkflow>(oldWorkflow);
			string newString = XMLSerializationHelper.GetBasicXML<EWorkflow>(newWorkflow);
			return (String.Compare(oldString, newString) != 0);
		}
	}

	/// <summary>
	/// Same pattern as AuditWorkflowData but for workflow steps; it shares the SettingsChange root
	/// name with AuditContentListData, so the root alone does not tell the two apart.
	/// </summary>
	[XmlRoot(ElementName = "SettingsChange")]
	public class AuditStepData {
		public DBWorkflowStep oldSettings;
		public DBWorkflowStep newSettings;

		public AuditStepData() {
		}

		public AuditStepData(DBWorkflowStep oldStep, DBWorkflowStep newStep) {
			oldSettings = oldStep;
			newSettings = newStep;
		}

		private string SerializeToXml() {
			if (oldSettings != null && newSettings != null)
				return XMLSerializationHelper.GetBasicXML<AuditStepData>(this);
			if (oldSettings != null)
				return XMLSerializationHelper.GetBasicXML<DBWorkflowStep>(oldSettings);
			if (newSettings != null)
				return XMLSerializationHelper.GetBasicXML<DBWorkflowStep>(newSettings);
			return "";
		}

		public static string SerializeToXml(DBWorkflowStep oldStep, DBWorkflowStep newStep) {
			AuditStepData data = new AuditStepData(oldStep, newStep);
			return data.SerializeToXml();
		}

		public static bool AnythingChanged(DBWorkflowStep oldStep, DBWorkflowStep newStep) {
			string oldString = XMLSerializationHelper.GetBasicXML<DBWorkflowStep>(oldStep);
			string newString = XMLSerializationHelper.GetBasicXML<DBWorkflowStep>(newStep);
			return (String.Compare(oldString, newString) != 0);
		}
	}

	/// <summary>
	/// Holds old and new content lists for approval audits; their XML comes through
	/// ContentIDList.CIDList because IDList is excluded from serialization.
	/// </summary>
	[XmlRoot(ElementName = "SettingsChange")]
	public class AuditContentListData {
		public ContentIDList oldSettings;
		public ContentIDList newSettings;

		public AuditContentListData() {
		}

		public AuditContentListData(ContentIDList oldList, ContentIDList newList) {
			oldSettings = oldList;
			newSettings = newList;
		}

		private string SerializeToXml() {
			if (oldSettings != null && newSettings != null)
				return XMLSerializationHelper.GetBasicXML<AuditContentListData>(this);
			if (oldSettings != null)
				return XMLSerializationHelper.GetBasicXML<ContentIDList>(oldSettings);
			if (newSettings != null)
				return XMLSerializationHelper.GetBasicXML<ContentIDList>(newSettings);
			return "";
		}

		public static string SerializeToXml(ContentIDList oldList, ContentIDList newList) {
			AuditContentListData data = new AuditContentListData(oldList, newList);
			return data.SerializeToXml();
		}

		public static bool AnythingChanged(ContentIDList oldList, ContentIDList newList) {
			string oldString = XMLSerializationHelper.GetBasicXML<ContentIDList>(oldList);
			string newString = XMLSerializationHelper.GetBasicXML<ContentIDList>(newList);
			return (String.Compare(oldString, newString) != 0);
		}
	}

	/// <summary>
	/// One content ID wrapped as an object, so a list of them serializes as elements each carrying
	/// an ID.
	/// </summary>
	public class CID {
		public string ID { get; set; }

		public CID() {
		}

		public CID(string id) {
			ID = id;
		}
	}
	/// <summary>
	/// Keeps content IDs unique regardless of case: each is stored under its lower-case form, with
	/// the spelling most recently added as the value. IDList and CIDList both read out in sorted
	/// order of the lower-case keys.
	/// </summary>
	public class ContentIDList {
		/// <summary>
		/// Excluded from XML so the list is written once, through CIDList.
		/// </summary>
		[XmlIgnore]
		public string IDList {
			get {
				// Appends a comma after every value and then trims the last one; an empty set
				// yields an empty string. Example: Add("B"), Add("a"), Add("b") reads back as
				// "a,b".
				string returnString = "";
                foreach (string c in _contentIdDictionary.Values) {
                    returnString += c + ",";
                }

				//trim the end comma
				returnString = returnString.TrimEnd(',');
				return returnString;
			}
			set {
				// Appends to the existing entries rather than replacing them; an empty string adds
				// one empty ID, and a null value throws on Split.
				string[] temp = value.Split(',');
				foreach (string cid in temp) {
					Add(cid);
				}
			}
		}

		public List<CID> CIDList {
			get {
                // Builds a fresh list on every read, so changing the returned list does not change
                // this set.
                List<CID> retval = new List<CID>();
                foreach (string c in _contentIdDictionary.Values) {
                    retval.Add(new CID(c));
                }

				return retval;
			}
			set {
                // Like the IDList setter, this adds to what is already stored.
                foreach (CID c in value) {
                    Add(c.ID);
                }
			}
		}

		public int Count {
			get {
				return _contentIdDictionary.Count;
			}
		}

		/// <summary>
		/// The key is the lower-cased ID, and the value is the ID as last given.
		/// </summary>
		private SortedDictionary<string, string> _contentIdDictionary = new SortedDictionary<string, string>();

		public ContentIDList() {
		}

		/// <summary>
		/// Null or empty input leaves the set empty; otherwise each comma-separated piece is added
		/// as-is without trimming, so "a, b" stores "a" and " b".
		/// </summary>
		public ContentIDList(string idList) {
			if (idList == null || String.IsNullOrEmpty(idList)) {
				return;
			}
			string[] temp = idList.Split(',');
			foreach (string contentId in temp) {
				Add(contentId);
			}
		}

		public void Add(string ID) {
			// ToLower uses the current culture; a null ID throws here.
			string id = ID.ToLower();
			// Indexer assignment overwrites an existing key, so Add("Abc") followed by Add("ABC")
			// leaves Count at 1 with the value "ABC".
			_contentIdDictionary[id] = ID;
		}

	}

	/// <summary>
	/// Static entry points that turn workflow changes into audit records under the "Rollout
	/// project" feature.
	/// </summary>
	public class AuditWorkflow {
		public const string WFFeature = "Rollout project";

		public const string WFFeatureEvent_CreateProject = "Create project";
		public const string WFFeatureEvent_EditProject = "Edit project";
		public const string WFFeatureEvent_DeleteProject = "Delete project";
		public const string WFFeatureEvent_CreateStep = "Create step";
		public const string WFFeatureEvent_EditStep = "Edit step";
		public const string WFFeatureEvent_DeleteStep = "Delete step";
		public const string WFFeatureEvent_ChangeStepOrder = "Change step order";
		public const string WFFeatureEvent_ApproveStep = "Approve step";
		public const string WFFeatureEvent_UndoApprovalStep = "Undo approval step";
		public const string WFFeatureEvent_ApproveContent = "Approve content";
		public const string WFFeatureEvent_UndoApprovalContent = "Undo approval content";
		
		/// <summary>
		/// Read on every call, so each record names whoever DBConsoleUser reports as current at
		/// that moment.
		/// </summary>
		private static string AuditUsername {
			get {
				return DBConsoleUser.CurrentUser.UserName;
			}
		}

		/// <summary>
		/// The old value is empty and the new value is the name; the detail holds only the new
		/// workflow's XML.
		/// </summary>
		public static void CreateProject(EWorkflow workflow) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_CreateProject, workflow.Name, "", workflow.Name, AuditWorkflowData.SerializeToXml(null, workflow), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for create project for {0}.  {1}", workflow.Name, e.Message);
			}
		}
		
		/// <summary>
		/// Mirror of CreateProject: the old value is the name, the new value is empty, and the
		/// detail holds only the deleted workflow.
		/// </summary>
		public static void DeleteProject(EWorkflow workflow) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_DeleteProject, workflow.Name, workflow.Name, "", AuditWorkflowData.SerializeToXml(workflow, null), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for delete project for {0}.  {1}", workflow.Name, e.Message);
			}
		}
		
		/// <summary>
		/// Writes nothing when both workflows serialize identically; otherwise it records the old
		/// and new names and the wrapper holding both.
		/// </summary>
		public static void EditProject(EWorkflow oldWorkflow, EWorkflow newWorkflow) {
			try {
				if (AuditWorkflowData.AnythingChanged(oldWorkflow, newWorkflow)) {
					//PROJECT, EDIT: CHANGE DETAILS
					Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_EditProject, newWorkflow.Name, oldWorkflow.Name, newWorkflow.Name, AuditWorkflowData.SerializeToXml(oldWorkflow, newWorkflow), DBCache.db.CoreName);
				}
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for edit project for {0}.  {1}", newWorkflow.Name, e.Message);
			}
		}

		/// <summary>
		/// Same shape as CreateProject, applied to a single step.
		/// </summary>
		public static void CreateStep(DBWorkflowStep step) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_CreateStep, step.Name, "", step.Name, AuditStepData.SerializeToXml(null, step), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for create step for {0}.  {1}", step.Name, e.Message);
			}
		}
		
		public static void DeleteStep(DBWorkflowStep step) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_DeleteStep, step.Name, step.Name, "", AuditStepData.SerializeToXml(step, null), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for delete step for {0}.  {1}", step.Name, e.Message);
			}
		}
		
		/// <summary>
		/// Skips steps that serialize identically, as EditProject does.
		/// </summary>
		public static void EditStep(DBWorkflowStep oldStep, DBWorkflowStep newStep) {
			try {
				if (AuditStepData.AnythingChanged(oldStep, newStep)) {
					Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_EditStep, newStep.Name, oldStep.Name, newStep.Name, AuditStepData.SerializeToXml(oldStep, newStep), DBCache.db.CoreName);
				}
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for edit step for {0}.  {1}", newStep.Name, e.Message);
			}
		}
		
		/// <summary>
		/// Always records, with no change check; the old and new values are the RunOrder numbers,
		/// so a step moved from 3 to 1 records "3" and "1".
		/// </summary>
		public static void ChangeStepOrder(DBWorkflowStep oldStep, DBWorkflowStep newStep) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_ChangeStepOrder, newStep.Name, oldStep.RunOrder.ToString(), newStep.RunOrder.ToString(), AuditStepData.SerializeToXml(oldStep, newStep), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for change step order for {0}.  {1}", newStep.Name, e.Message);
			}
		}

		/// <summary>
		/// The old and new values are the list sizes, with a null list counted as "0". The detail
		/// comes from AuditContentListData, which falls back to a lone list or an empty string when
		/// a side is null.
		/// </summary>
		public static void ApproveStep(string steppath, ContentIDList oldContentList, ContentIDList newContentList) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_ApproveStep, steppath, (oldContentList == null ? "0" : oldContentList.Count.ToString()), (newContentList == null ? "0" : newContentList.Count.ToString()), AuditContentListData.SerializeToXml(oldContentList, newContentList), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for approve step for {0}.  {1}", steppath, e.Message);
			}
		}

		/// <summary>
		/// Null lists are replaced with empty ones first, so the detail always holds the wrapper
		/// with both lists and a missing side records a count of "0".
		/// </summary>
		public static void UndoApprovalStep(string steppath, ContentIDList oldContentList, ContentIDList newContentList) {
			try {
				if (oldContentList == null) {
					oldContentList = new ContentIDList();
				}
				if (newContentList == null) {
					newContentList = new ContentIDList();
				}
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_UndoApprovalStep, steppath, (oldContentList == null ? "0" : oldContentList.Count.ToString()), (newContentList == null ? "0" : newContentList.Count.ToString()), AuditContentListData.SerializeToXml(oldContentList, newContentList), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit request for undo approval step for {0}.  {1}", steppath, e.Message);
			}
		}

		/// <summary>
		/// Same as ApproveStep: null lists stay null, giving "0" counts and a one-sided or empty
		/// detail.
		/// </summary>
		public static void ApproveContent(string steppath, ContentIDList oldContentList, ContentIDList newContentList) {
			try {
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_ApproveContent, steppath, (oldContentList == null ? "0" : oldContentList.Count.ToString()), (newContentList == null ? "0" : newContentList.Count.ToString()), AuditContentListData.SerializeToXml(oldContentList, newContentList), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit aproval request for selected contents (step: {0}):  {1}", steppath, e.Message);
			}
		}

		/// <summary>
		/// Like UndoApprovalStep, empty lists take the place of null ones so the detail always
		/// carries both sides.
		/// </summary>
		public static void UndoApprovalContent(string steppath, ContentIDList oldContentList, ContentIDList newContentList) {
			try {
				if (oldContentList == null) {
					oldContentList = new ContentIDList();
				}
				if (newContentList == null) {
					newContentList = new ContentIDList();
				}
				Audit.Add(AuditUsername, Environment.MachineName, WFFeature, WFFeatureEvent_UndoApprovalContent, steppath, (oldContentList == null ? "0" : oldContentList.Count.ToString()), (newContentList == null ? "0" : newContentList.Count.ToString()), AuditContentListData.SerializeToXml(oldContentList, newContentList), DBCache.db.CoreName);
			} catch (Exception e) {
				RollingLog.Log("ERROR: Failed to submit audit undo aproval request for selected contents (step: {0}):  {1}", steppath, e.Message);
			}
		}
	}

	/// <summary>
	/// Three optional timestamps, each null until assigned; [Serializable] lets the runtime
	/// serializer handle the class.
	/// </summary>
	[Serializable]
	public class ContentBaggage {
		public DateTime? LastSentTakingLongEmail;
		public DateTime? LastSentApprovalEmail;
		public DateTime? DeferToDateTime;
		
		public ContentBaggage() {
		}
	}
}

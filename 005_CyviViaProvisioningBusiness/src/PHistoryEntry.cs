/*
 * Wraps one history entry row as an editable business object. An entry is a single action or
 * condition step recorded inside a running history task. Refresh loads the row, related
 * definitions and captured-output blob are fetched lazily on first read, setters raise
 * needsToCommit, and Commit writes only what changed. ImportXml and ExportXml convert between an
 * entry and an <xmlsnippet> element, and export recurses into a condition's child entries. The
 * static Read assembles entry lists for a task, and WriteActionStatus records an action's outcome,
 * advances the task, may inject an action from XML, applies user variables and stops the task when
 * required.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Security.Principal;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using CyviVia.Provisioning.Data;
using CyviVia.DataServices;

namespace CyviVia.Provisioning.Business
{
	using global::ProvisioningInterfaces;
    /// <summary>
    /// Uses inherited state such as nId, parent, child and Child, name, description, err and
    /// needsToCommit. Every mutating setter here raises needsToCommit so that Commit knows there is
    /// something to write. Identity-style setters only take effect while Id is 0, so they shape an
    /// entry before its first insert and are silently ignored afterwards.
    /// </summary>
    public class PHistoryEntry : PTree, IParameters
    {
        /// <summary>
        /// Element names shared by the XML routines. ImportXml expects a root &lt;xmlsnippet&gt;
        /// and rebuilds a &lt;parameters&gt; element. ExportXml emits &lt;xmlsnippet&gt; and
        /// &lt;variable&gt; elements. SetupHIILocation appends under the root &lt;parameters&gt;
        /// element of the action's parameter document.
        /// </summary>
        public const string parameters_tagstr = "parameters";
        public const string xmlsnippet_tagstr = "xmlsnippet";
        public const string variable_tagstr = "variable";

        /// <summary>
        /// Created by each constructor and used only by SetupHIILocation; the static
        /// WriteActionStatus builds its own local logger under the same name.
        /// </summary>
        PRollingLog                 _log = null;

        /// <summary>
        /// Written to the "actionCount" attribute on export. When a condition is exported, its
        /// counter is incremented before every child except the first and copied into that child
        /// first, so a condition at 5 with three children hands them 5, 6 and 7 and ends at 7.
        /// </summary>
        public int                  ActionCount = 0;

        protected int historyTaskId = 0;    // history task the entry belongs to
        protected int sectionId = 0;        // business environment the entry belongs to
        protected int sectionOrder = 0;     // order of the history entry within the section
        protected int actionId = 0;         // protected ActionDef.Idn() value of the entry
        protected int conditionId = 0;      // protected Condition.Idn() value of the entry
        /// <summary>
        /// Zero means no blob row; Commit deletes the stored blob and resets this to 0 when the
        /// byte array is empty.
        /// </summary>
        protected int blobId = 0;           // protected BlobDef.Idn() value of the BLOB
        /// <summary>
        /// Null both before the first load and when there is no content; the Blob getter turns null
        /// into an empty array for callers.
        /// </summary>
        protected byte[] blob = null;                // caches the BLOB
        protected HistoryEntryStateType state; // state of the action as of the last time it was touched
        protected int intReturnValue = 0;   // return code from Action Object as of the last time it was touched
        protected int extReturnValue = 0;   // return code from spawned process as of the last time it was touched
        protected DateTime timestampUTC; // GMT timestamp as of the last time the action was touched

        protected ActionDef action = null;

        /// <summary>
        /// Read by ActionType only while Action cannot be loaded, and passed to ActionFactory when
        /// Commit creates a new action definition for an unsaved entry.
        /// </summary>
        protected int actionType = 0; // may be set if action == null
        /// <summary>
        /// Filled on the first ActionTypeName read that finds an Action and reused after that; it
        /// stays null while no Action is available.
        /// </summary>
        protected string actionTypeName = null;

        protected Condition condition = null;
        /// <summary>
        /// Cache for the pCondition getter; Refresh does not clear it.
        /// </summary>
        PCondition _pCondition = null;

        /// <summary>
        /// _hashtable is only ever cleared within this class, and HDParameters refuses to run while
        /// it is non-null. _parameters holds the raw parameter XML for an entry without an action
        /// definition, and the Parameters getter overwrites it with the definition's ParamString
        /// when one exists.
        /// </summary>
        protected Hashtable _hashtable = null;
        protected HybridDictionary hybridDictionaryParameters = null;
        protected string _parameters;

        /// <summary>
        /// Once Id is non-zero the setter silently drops new values, so the owning task must be
        /// assigned before the first Commit inserts the row.
        /// </summary>
        public int HistoryTaskId
        {
            get { return historyTaskId; }
            // cant change once set
            set { if (Id == 0) { historyTaskId = value; this.needsToCommit = true; } }
        }
        /// <summary>
        /// The template IDN that started the History Task.
        /// </summary>
        public int TemplateId
        {
            get
            {
                // Every read constructs a PHistoryTask, which loads the task again. A task id of 0
                // or below short-circuits to 0.
                if (historyTaskId <= 0)
                    return 0;

                PHistoryTask t = new PHistoryTask(historyTaskId);
                // The loaded task reports a different Id when the record was not found, and that
                // case also yields 0 instead of a template id.
                if (t.Id == historyTaskId)
                    return t.TemplateId;

                return 0;
            }
        }

        /// <summary>
        /// Unlike TemplateId, the loaded task's Id is not checked here, so whatever LDTaskId the
        /// constructed task reports is returned.
        /// </summary>
        public int LDTaskId
        {
            get
            {
                if (historyTaskId <= 0)
                    return 0;

                PHistoryTask t = new PHistoryTask(historyTaskId);

                return t.LDTaskId;
            }
        }

        public int SectionId
        {
            get { return sectionId; }
            // cant change once set
            set { if (Id == 0) { sectionId = value; this.needsToCommit = true; } }
        }
        /// <summary>
        /// Unlike the other identity setters, this stays writable after insert. Commit compares it
        /// with the stored Order and calls ChangeOrder, which is how WriteActionStatus shifts later
        /// entries down to make room for an injected action.
        /// </summary>
        public override int SectionOrder
        {
            get { return sectionOrder; }
            set { sectionOrder = value; this.needsToCommit = true; }
        }
        public int ActionId
        {
            get { return actionId; }
            // cant change once set
            set { if (Id == 0) { actionId = value; action = null; this.needsToCommit = true; } }
        }
        public int CondtionId
        {
            get { return conditionId; }
            // cant change once set
            set { if (Id == 0) { conditionId = value; this.needsToCommit = true; } }
        }
        /// <summary>
        /// Read-only from outside; only Refresh and Commit change it, Commit doing so as it inserts
        /// or deletes blob rows to match the Blob bytes.
        /// </summary>
        public int BlobId
        {
            get { return blobId; }
        }
        public string CapturedText
        {
            // WriteActionStatus stores the captured text as ASCII bytes, which decode to the same
            // characters under UTF8. Any non-ASCII characters were already replaced during that
            // ASCII encoding.
            get { /* use encoding from DLL import */ return System.Text.Encoding.UTF8.GetString(Blob); }
        }
        public byte[] Blob
        {
            get
            {
                // Lazy load: it fetches from BlobFactory only when nothing is cached and an id
                // exists. If the fetch yields nothing, the cache stays null and the next read
                // tries again.
                if (this.blob == null && blobId > 0)
                {
                    BlobDef   blobDef = BlobFactory.getInstance().fetch(blobId) as BlobDef;
                    if (blobDef != null)
                    {
                        this.blob = blobDef.BlobData;
                    }
                }

                // Never returns null, so Commit can test Length directly; zero length means there
                // is no blob.
                if (this.blob == null)
                    return new byte[0];
                return this.blob;
            }
            set
            {
                // Normalises an empty array to null so that Commit's Length == 0 test takes the
                // delete path. Assigning marks the entry dirty even when the bytes are unchanged,
                // but Commit then compares bytes before inserting a new blob row.
                if (value == null || value.Length == 0)
                    this.blob = null;
                else
                    this.blob = value;
                this.needsToCommit = true;
            }
        }
        public HistoryEntryStateType State
        {
            get { return state; }
            set { state = value; this.needsToCommit = true; }
        }
        /// <summary>
        /// String value of state
        /// </summary>
        public string sState
		{
			// Builds a localisation key from the enum member name, for example state FAILED looks
			// up "HistoryEntry.State.FAILED".
			get { return L10n.GetString("HistoryEntry.State." + state.ToString()); }
		}
        public int IntReturnValue
        {
            get { return intReturnValue; }
            set { intReturnValue = value; this.needsToCommit = true; }
        }
        public int ExtReturnValue
        {
            get { return extReturnValue; }
            set { extReturnValue = value; this.needsToCommit = true; }
        }
        /// <summary>
        /// UTC as per internal representation
        /// </summary>
        public DateTime TimestampUTC
        {
            get
            {
                return this.timestampUTC;
            }
            set
            {
                this.timestampUTC = value;
                this.needsToCommit = true;
            }
        }
        /// <summary>
        /// Local time as per internal representation
        /// </summary>
        public DateTime TimestampLocal
        {
            get
            {
                // Storage stays in UTC; conversion to local time happens only when this is read.
                return OleDbHelper.LocalTime(this.timestampUTC);
            }
            set
            {
                // ToUniversalTime treats a DateTime of Unspecified kind as local time, so callers
                // passing UTC values should use TimestampUTC instead.
                this.timestampUTC = value.ToUniversalTime();
                this.needsToCommit = true;
            }
        }
		/// <summary>
		/// UI wants it this way
		/// </summary>
		public DateTime Timestamp
		{
			get
			{
				return this.TimestampLocal;
			}
			set
			{
                // Identical to the TimestampLocal setter: the value is converted from local time
                // to UTC before being stored.
                this.timestampUTC = value.ToUniversalTime();
                this.needsToCommit = true;
			}
		}

        /// <summary>
        /// Reports ElementType.Action for every entry, including entries that wrap a condition.
        /// </summary>
        public override ElementType Type { get { return ElementType.Action; } }

        protected ActionDef Action
        {
            get
            {
                // Loads the definition only once per cache clear, and only when an action id is
                // present; condition entries keep this null.
                if (this.action == null && this.actionId > 0)
                {
                    try
                    {
                        // A NullReaderException propagates to the caller. Any other failure leaves
                        // the cache null, so every later read retries the load, and Name,
                        // Description and MustSucceed then fall back to their non-action
                        // behaviour.
                        this.action = PAction.ActionDef_Get(this.actionId);
                    }
                    catch (NullReaderException e)
                    {
                        throw e;
                    }
                    catch
                    {
                        this.action = null;
                    }
                }

                return this.action;
            }
        }

        /// <summary>
        /// Int identifier of the action type for this HistoryEntry. While this could be retreived from the XML 
        /// output from ParameterString it already requires a load of that data, and furthermore if a HistoryEntry
        /// is being inserted its Action field already may be non-empty and the HistoryTag then wont be initialized.
        /// </summary>
        public int ActionType 
        {
            get
            {
                // A loaded definition's type wins over the locally stored actionType, which
                // matters only for entries that are not yet saved or whose definition failed to
                // load.
                if(this.Action!= null)
                    return Action.ActionType;
                return this.actionType;
            }
            set
            {
                // Only unsaved entries accept a type; ImportXml relies on this when it sets the
                // type parsed from the snippet.
                if (Id == 0)            // cant change once written
                {
                    this.actionType = value;
                    this.needsToCommit = true;
                }
            }
        }
        /// <summary>
        /// String description of actiontype
        /// </summary>
        public string ActionTypeName
        {
            get
            {
                // Computed once from the definition's type and cached. An entry without a loadable
                // Action returns whatever the field holds, possibly null.
                if (this.actionTypeName == null || this.actionTypeName.Length <= 0)
                {
                    if (this.Action != null)    //can be null if deserialized from XML and not yet written to DB
                    {
                        this.actionTypeName = PAction.GetActionTypeString(this.Action.ActionType);
                    }
                }
                return this.actionTypeName;
            }
        }

        public string ActionTypeLocedName
        {
           get
           {
               if (this.Action != null)
               {
                   // Prefers the localised name from the action type list and falls back to the
                   // internal type string when the type is unknown or no Action exists.
                   PAction.ActionListItem item = PAction.GetActionType(this.Action.ActionType);
                   if (item != null)
                       return item.Name;
               }
               return this.ActionTypeName;
           }
        }

        protected Condition Condition
        {
            get
            {
                // Any exception from Condition.Get leaves the cache null, so the load is retried
                // on the next read.
                if (this.condition == null && conditionId > 0)
                {
                    try
                    {
                        this.condition = Condition.Get(conditionId);
                    }
                    catch
                    {
                        this.condition = null;
                    }
                }

                return this.condition;
            }
        }

        public override string Name
        {
            get
            {
                // Resolution order is the action definition's name, then the condition's name,
                // then the locally stored name, then the empty string. The setter only feeds the
                // local name used when Commit creates a new action definition.
                if (this.Action != null)
                    return Action.Name;
                if (this.Condition != null)
                    return this.pCondition.Name;
                if (name == null)
                    return string.Empty;
                return name;
            }
            set { if (this.Id == 0) { this.name = value; this.needsToCommit = true; } }
        }

        public PCondition pCondition
        {
            get
            {
                // Maps the condition id to an action-order id within the task's template. Reading
                // TemplateId here reloads the history task, but only on the first call, because
                // the result is cached.
                if (_pCondition == null && Condition != null)
                {
                    int actionOrderIdn = ActionOrder.GetActionOrderIdnFromEntryIdn(TemplateId, conditionId, FlowEntryType.CONDITION);
                    _pCondition = new PCondition(actionOrderIdn);
                }
                return _pCondition;
            }
        }

        public override string Description
        {
            get
            {
                // Mirrors Name: the definition's description wins, and the stored description is
                // used only for entries without a loadable Action.
                if (this.Action != null)
                    return Action.Description;
                if (description == null)
                    return string.Empty;
                return description;
            }
            set { if (this.Id == 0) { this.description = value; this.needsToCommit = true; } }
        }

        /// <summary>
        /// HybridDictionary of the parameters as named key values. Adding values will have no effect.
        /// </summary>
        public HybridDictionary HDParameters
        {
            get
            {
                // Guards against mixing the two parameter caches: requesting the dictionary fails
                // while a hashtable is cached.
                if (_hashtable != null)
                     throw new System.InvalidOperationException("HybridDictionary requested but HashTable already initialized");
                
                // Reading Parameters clears hybridDictionaryParameters as a side effect, but the
                // assignment completes after that call returns, so the freshly built dictionary is
                // what gets cached. Any later Parameters read discards it again.
                if (hybridDictionaryParameters == null)
                     hybridDictionaryParameters = PAction.BuildHybridDictionary(this.Parameters, (Action_Types)ActionType);

                // Falls back to an empty dictionary so callers can enumerate without a null check
                // even when building from the parameter XML returns nothing.
                if (hybridDictionaryParameters == null)
                     hybridDictionaryParameters = new HybridDictionary();
                
                return hybridDictionaryParameters;
            }
            set { hybridDictionaryParameters = value; this.needsToCommit = true; }
        }

        /// <summary>
        /// If the task stops because it fails to complete correctly, this attribute determines if the entire task should fail when false, or should the task continue when true on the next action. 
        /// </summary>
        public bool MustSucceed
        {
            get
            {
                // True whenever no definition is loaded, which covers unsaved entries and
                // condition entries; otherwise it reflects whether StatusAction is Success.
                // WriteActionStatus stops the task when an entry in this state reports FAILED.
                return Action == null || Action.StatusAction == ActionStatusType.Success;
            }
            set
            {
                // Without a loaded definition the setter does nothing and does not mark the entry
                // dirty, so an unsaved entry is inserted with Success status through the getter's
                // default.
                if (Action != null)
                {
                    Action.StatusAction = value ? ActionStatusType.Success : ActionStatusType.Failed;
                    this.needsToCommit = true;
                }
            }
        }

        public string Parameters
        {
            get
            {
                // Every read drops both parameter caches, so the next HDParameters call rebuilds
                // from the returned XML.
                hybridDictionaryParameters = null;  // force hashtable to rebuild
                _hashtable = null;

                // The definition's ParamString overrides any locally set value and is copied into
                // _parameters, so the local string only survives for entries without a definition.
                if (Action != null)
                    this._parameters = Action.ParamString;

                // An entry without parameters reports an empty <parameters /> element, although
                // Commit still passes the null field to ActionFactory.
                if (this._parameters == null)
                    this._parameters = "<parameters />";

                return this._parameters;
            }
            set
            {
                if (Id == 0)            // cant change once written
                {
                    hybridDictionaryParameters = null;  // force hashtable to rebuild
                    _hashtable = null;

                    // Null and empty input both clear the stored string, which makes the getter
                    // fall back to the empty element.
                    if (value == null || value == string.Empty)
                        _parameters = null;
                    else
                        _parameters = value;
                    this.needsToCommit = true;
                }
            }
        }


        /// <summary>
        /// Each of these properties constructs a new typed wrapper around this entry on every read;
        /// nothing is cached here.
        /// </summary>
        public PAction_Capture_image aCapture_image { get { return new PAction_Capture_image(this); } }
        public PAction_Configure_agent aConfigure_agent { get { return new PAction_Configure_agent(this); } }
        public PAction_Control_service aControl_service { get { return new PAction_Control_service(this); } }
        public PAction_Copy_file aCopy_file { get { return new PAction_Copy_file(this); } }
        public PAction_Delete_file aDelete_file { get { return new PAction_Delete_file(this); } }
        public PAction_Deploy_image aDeploy_image { get { return new PAction_Deploy_image(this); } }
        public PAction_Distribute_software aDistribute_software { get { return new PAction_Distribute_software(this); } }
        public PAction_Download_file aDownload_file { get { return new PAction_Download_file(this); } }
        public PAction_DownloadFromPreferred aDownloadFromPreferred { get { return new PAction_DownloadFromPreferred(this); } }
        public PAction_MaptoPreferred aMaptoPreferred { get { return new PAction_MaptoPreferred(this); } }
        public PAction_Capture_profile aCaptureProfile { get { return new PAction_Capture_profile(this); } }
        public PAction_Deploy_profile aDeployProfile { get { return new PAction_Deploy_profile(this); } }
        public PAction_Execute_file aExecute_file { get { return new PAction_Execute_file(this); } }
        public PAction_Inject_driver aInject_driver { get { return new PAction_Inject_driver(this); } }
        public PAction_Inject_script aInject_script { get { return new PAction_Inject_script(this); } }
        public PAction_Install_service aInstall_service { get { return new PAction_Install_service(this); } }
        public PAction_Join_Domain aJoinDomain { get { return new PAction_Join_Domain(this); } }
        public PAction_Patch_system aPatch_system { get { return new PAction_Patch_system(this); } }
        public PAction_Reboot_shutdown aReboot_shutdown { get { return new PAction_Reboot_shutdown(this); } }
        public PAction_Replace_text aReplace_text { get { return new PAction_Replace_text(this); } }
        public PAction_Scripted_install aScripted_install { get { return new PAction_Scripted_install(this); } }
        public PAction_Uninstall_service aUninstall_service { get { return new PAction_Uninstall_service(this); } }
        public PAction_Unzip_file aUnzip_file { get { return new PAction_Unzip_file(this); } }
        public PAction_Update_registry aUpdate_registry { get { return new PAction_Update_registry(this); } }
        public PAction_Map_drive aMap_drive { get { return new PAction_Map_drive(this); } }
        public PAction_Partition aPartition { get { return new PAction_Partition(this); } }
        public PAction_WindowsRefresh aWindowsRefresh { get { return new PAction_WindowsRefresh(this); } }
        public PAction_HII aHII { get { return new PAction_HII(this); } }
        public PAction_CTOS aCTOS { get { return new PAction_CTOS(this); } }
        public PAction_DeviceNamePrompt aDeviceNamePrompt { get { return new PAction_DeviceNamePrompt(this); } }
        public PAction_MappedSoftwareInstaller aMappedSoftwareInstaller { get { return new PAction_MappedSoftwareInstaller(this); } }
        public PAction_StartTemplate aStartTemplate { get { return new PAction_StartTemplate(this); } }
        public PAction_MountIso aMountIso { get { return new PAction_MountIso(this); } }
        public PAction_Change_Agent_Settings aChangeAgentSettings { get { return new PAction_Change_Agent_Settings(this); } }
        public PAction_CustomizeMappedSoftware aCustomizeMappedSoftware { get { return new PAction_CustomizeMappedSoftware(this); } }
        public PAction_CompareVariable aCompareVariable { get { return new PAction_CompareVariable(this); } }
        public PAction_Windows10_Update aSourceIso { get { return new PAction_Windows10_Update(this); } }
        public PAction_Install_OS_Mac aInstallOSMac { get { return new PAction_Install_OS_Mac(this); } }
		public PAction_Enroll_In_MDM aEnrollInMDM { get { return new PAction_Enroll_In_MDM(this); } }
		public PAction_bootixDeployImage abootixDeployImage { get { return new PAction_bootixDeployImage(this); } }
        public PAction_BootixExecuteScript aBootixExecuteScript { get { return new PAction_BootixExecuteScript(this); } }

		#region constructors

		/// <summary>
		/// virgin instance
		/// </summary>
		public PHistoryEntry()
        {
            // Id 0 makes Refresh reset all persisted fields: state UNKNOWN, timestamp
            // OleDbHelper.Epoch and every id 0. This gives a blank entry that Commit will insert.
            this.nId = 0;
            _log = new PRollingLog("PHistoryEntry");
            this.Refresh();
        }

        /// <summary>
        /// from database
        /// </summary>
        /// <param name="historyEntryId"></param>
        public PHistoryEntry(int historyEntryId)
        {
            // If the row cannot be read, Refresh resets Id to 0 and records err, so callers must
            // check Id after construction; WriteActionStatus does so with IsValidIdnRange. A
            // NullReaderException from the load escapes the constructor.
            this.nId = historyEntryId;
            _log = new PRollingLog("PHistoryEntry");
            Refresh();
        }

		#endregion

		#region override methods

		/// <summary>
		/// Save any changes to database
		/// </summary>
		/// <returns>Success</returns>
		public override bool Commit()
        {
            // Clearing err first means that after a false return, Error only describes this
            // attempt.
            this.err = null;

            // no changes needed to db
            if (!this.NeedsToCommit)
                return true;

            bool bSuccess = true;

            try
            {
                // CommitTransaction in the finally block runs on every path out of the try,
                // whether or not the steps below succeeded.
                OleDbHelper.BeginTransaction();

                if (!bSuccess)
                    this.err = new PError(null, null, PBL.DEBUGLOC, err);

                // write to database
                if (this.needsToCommit)
                {
                    // insert into database
                    if (bSuccess && this.Id == 0)
                    {
                        // optionally create the parent actiondef if not existing
                        if (bSuccess && this.actionId == 0 && this.CondtionId == 0)
                        {

                            // could be an Action, or a condition
                            this.actionId = (ActionFactory.getInstance().create(this.name, this.description,
                                                                                this.actionType, XMLFactory_ActionConverter.getCurrentXMLVersion(PAction.GetActionTypeString(this.actionType)),
                                                                                this._parameters, this.MustSucceed ? ActionStatusType.Success : ActionStatusType.Failed) as ActionDef).Insert();

                            bSuccess = OleDbHelper.IsGoodInsertReturnValue(this.actionId);
                        }

                        // create the child historyentry
                        int nReturn = 0;
                        if (bSuccess)
                        {
                            // Only the identifying columns are written on insert. Because nId is
                            // set from the returned id just below, the update block that follows
                            // runs in the same call and writes the blob, status and order against
                            // the freshly inserted row.
                            nReturn = HistoryEntry.InsertRow(this.historyTaskId, this.sectionId, this.sectionOrder, this.actionId, this.CondtionId);

                            bSuccess = OleDbHelper.IsGoodInsertReturnValue(nReturn);
                        }

                        if (!bSuccess)
                        {
                            this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                        }
                        else
                        {
                            this.nId = (int)nReturn;
                        }
                    }

                    // update database
                    if (bSuccess && this.Id > 0)
                    {
                        // original terminology:  oldVals is in db, newVals is this object
                        HistoryEntry old = HistoryEntry.Get(this.Id);

                        if (old == null)
                        {
                            this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                            bSuccess = false;
                        }
                        else
                        {
                            // update the BLOB -- note that IDs are added and deleted when byte arrays are null, not id
                            if (bSuccess)
                            {
                                // Reading Blob may load the stored bytes first. An empty result
                                // deletes any existing blob row and zeroes blobId, which SetStatus
                                // then persists because the id differs from the stored one.
                                if (this.Blob.Length == 0)
                                {
                                    if (this.blobId != 0)
                                        (BlobFactory.getInstance().fetch(this.blobId) as IProvTable).Delete();
                                    this.blobId = 0;
                                }
                                else
                                {
                                    BlobDef blob = null;
                                    if (this.blobId != 0)
                                    {
                                        blob = BlobFactory.getInstance().fetch(this.blobId) as BlobDef;
                                        if (blob != null && blob.BlobData != null)
                                        {
                                            // The cached bytes are compared with the stored blob,
                                            // first by length and then byte by byte. For example,
                                            // 12 cached bytes against 10 stored bytes, or any
                                            // single differing byte, set blob to null so a new
                                            // blob row is inserted below.
                                            if (this.Blob.Length != blob.BlobData.Length)
                                                blob = null;
                                            else
                                            {
                                                for (int i = 0; i < blob.BlobData.Length; i++)
                                                {
                                                    if (this.Blob[i] != blob.BlobData[i])
                                                    {
                                                        blob = null;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // blob in db doesnt exist or is changed?
                                    if (blob == null)
                                    {
                                        // insert new blob
                                        int blobId = (new BlobDef(this.Blob) as IProvTable).Insert();
                                        // The new blob's id is kept only if the insert id is
                                        // valid; otherwise blobId still points at the previous
                                        // row.
                                        bSuccess = OleDbHelper.IsGoodInsertReturnValue(blobId);

                                        if (!bSuccess)
                                        {
                                            this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                        }
                                        else
                                        {
                                            this.blobId = blobId;
                                        }
                                    }
                                }
                            }

                            // update the status
                            if (bSuccess)
                            {
                                // Status is written only if at least one of blob id, state, either
                                // return value or timestamp differs from the stored row, so a
                                // dirty entry with unchanged status costs no update.
                                if (this.blobId != old.BlobDefIdn ||
                                     (int)this.state != old.ActionState ||
                                     this.intReturnValue != old.InternalRetval ||
                                     this.extReturnValue != old.ExternalRetval ||
                                     this.timestampUTC != old.ExecutionTimestampUTC)
                                {
                                    bSuccess = HistoryEntry.SetStatus(this.Id, this.blobId, (int)this.state, this.intReturnValue,
                                                    this.extReturnValue, this.timestampUTC);
                                    if (!bSuccess)
                                    {
                                        this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                    }
                                }
                            }

                            // update order
                            if (bSuccess)
                            {
                                // Order has its own update call, so an order-only change, as made
                                // by WriteActionStatus when it shifts entries, touches just that
                                // column.
                                if (this.sectionOrder != old.Order)
                                {
                                    bSuccess = HistoryEntry.ChangeOrder(this.Id, this.sectionOrder);
                                    if (!bSuccess)
                                    {
                                        this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                    }
                                }
                            }
                        }
                    }

                    if (bSuccess)
                    {
                        // The dirty flag survives any failure, so a later Commit retries the whole
                        // sequence.
                        this.needsToCommit = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are turned into a database error chained onto any error already
                // recorded, and the method returns false instead of throwing.
                this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, this.err);
                bSuccess = false;
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            return bSuccess;
        }

        /// <summary>
        /// overwrite with DB
        /// </summary>
        public override void Refresh()
        {
            // Clearing the dirty flag here means values loaded from the database, or reset to
            // defaults, are never written back unless they are edited afterwards.
            this.nodeType = ElementNodeType.HistoryEntry;
            this.needsToCommit = false;

            bool bSuccess = true;

            // get history entry record
            if (this.Id > 0)
            {
                try
                {
                    HistoryEntry entry = HistoryEntry.Get(this.Id);

                    if (entry == null)
                    {
                        this.err = new PError("L10n.Provisioning.Error.InvalidHistoryEntry", null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                    else
                    {
                        // Child entries are dropped, and the cached action and blob are cleared so
                        // their getters reload them for the new ids. Cached condition, pCondition
                        // and actionTypeName are kept.
                        this.child = null;
                        this.historyTaskId = entry.HistoryTaskIdn;
                        this.sectionId = entry.SectionDefIdn;
                        this.sectionOrder = entry.Order;
                        this.actionId = entry.ActionDefIdn;
                        this.action = null;
                        this.blobId = entry.BlobDefIdn;
                        this.blob = null;
                        this.state = (HistoryEntryStateType)entry.ActionState;
                        this.intReturnValue = entry.InternalRetval;
                        this.extReturnValue = entry.ExternalRetval;
                        this.timestampUTC = entry.ExecutionTimestampUTC;
                        // A zero condition id marks a plain action entry; Name, Description and
                        // ExportXml branch on whether a condition loads.
                        this.conditionId = entry.ConditionDefIdn;   // maybe be 0;
                    }
                }
                catch (NullReaderException execp)
                {
                    // A NullReaderException is recorded and then rethrown. Every other exception
                    // is only recorded, and the entry falls through to the reset below.
                    this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + execp.Message, this.err);
                    throw execp;
                }
                catch (System.Exception e)
                {
                    this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, this.err);
                    bSuccess = false;
                }
            }

            // set to invalid
            if (this.Id <= 0 || !bSuccess)
            {
                // Unsaved entries, missing rows and failed loads all end up here with Id 0 and
                // neutral values, so an object whose load failed looks like a new, unsaved entry.
                this.nId = 0;
                this.child = null;
                this.historyTaskId = 0;
                this.sectionId = 0;
                this.sectionOrder = 0;
                this.actionId = 0;
                this.action = null;
                this.blobId = 0;
                this.state = HistoryEntryStateType.UNKNOWN;
                this.intReturnValue = 0;
                this.extReturnValue = 0;
                this.timestampUTC = OleDbHelper.Epoch;
            }

            if (!bSuccess)
                this.err = new PError("L10n.Provisioning.Error.InvalidHistoryEntry", null, PBL.DEBUGLOC, err);
        }

        protected internal bool ImportXml(string actionXml)
        {
            bool bSuccess = true;
            try
            {
                // Requires the provisioning create right before parsing; PUser fills err when the
                // check fails.
                if (bSuccess)
                    bSuccess = PUser.ValidateProvisioningCreateRight(ref this.err);

                XmlDocument xdoc = null;
                XmlNode xnodActionChild = null;
                if (bSuccess && actionXml != null && actionXml.Length > 0)
                {
                    xdoc = new XmlDocument();
                    // With no resolver, external DTDs and entities referenced by the snippet are
                    // not fetched while parsing.
                    xdoc.XmlResolver = null;
                    xdoc.LoadXml(actionXml);
                    // The path matches only a root element named xmlsnippet. Its first child is
                    // the action element, unless that child is <variables>, which ExportXml writes
                    // first and which is skipped here.
                    xnodActionChild = xdoc.SelectSingleNode(xmlsnippet_tagstr);

                    // now get the child of <xmlsnippet>
                    if (xnodActionChild != null)
                        xnodActionChild = xnodActionChild.FirstChild;

                    // variables node
                    if (xnodActionChild != null && xnodActionChild.Name == "variables")
                        xnodActionChild = xnodActionChild.NextSibling;
                }

                if (bSuccess && xnodActionChild == null)
                {
                    this.err = new PError(string.Format(L10n.GetString("Provisioning.Error.XmlTag"), "<xmlsnippet>"), null, PBL.DEBUGLOC, err);
                    bSuccess = false;
                }

                // get the action type for the action now before we load the data
                if (bSuccess) 
                {
                    // Resetting to 0 first means an unknown tag leaves the type at 0 instead of a
                    // stale value; the setter only takes effect on unsaved entries.
                    this.ActionType = 0;    // ActionType 0 is invalid always, enforce it anyway

                    Hashtable hash = CyviVia.Provisioning.Data.ActionType.GetInternalNameHashtable();
                    // The action element's name is looked up in ActionType's internal-name table,
                    // and its enum value becomes the entry's type.
                    CyviVia.Provisioning.Data.ActionType actionType = (CyviVia.Provisioning.Data.ActionType)hash[xnodActionChild.Name];
                    if (actionType != null)
                    {
                        this.ActionType = (int)actionType.EnumValue;
                    }
                    else
                    {
                        this.err = new PError(string.Format(L10n.GetString("Provisioning.Error.XmlTag"), "<Download_file>, <Execute_file>, ..."), null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                }

                if (bSuccess)
                {
                    // The action element's content is moved under a fresh <parameters> root. For
                    // example, <Copy_file><a>1</a></Copy_file> becomes
                    // <parameters><a>1</a></parameters>. Attributes on the action element itself
                    // are not carried over, because only InnerXml is copied.
                    XmlNode parameters = xdoc.CreateElement(parameters_tagstr);
                    parameters.InnerXml = xnodActionChild.InnerXml;
                    this.Parameters = parameters.OuterXml;
                }
            }
            catch(System.Exception e)
            {
                 // Parse errors and other exceptions are caught, so the method reports false with
                 // a chained InvalidXml error instead of throwing.
                 this.err = new PError(null, null, PBL.DEBUGLOC + e.Message, this.err);
                 bSuccess = false;
            }

            if (!bSuccess)
                this.err = new PError("L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);

            return bSuccess;
        }

        protected internal bool ExportXml(out string actionXml)
        {
            // The out value is the empty string whenever the element form returns null, and a
            // fresh document supplies the node factory.
            actionXml = string.Empty;

            XmlDocument xmldoc = new XmlDocument();
            XmlElement xmlEle = ExportXml(xmldoc);
            if (xmlEle != null)
            {
                actionXml = xmlEle.OuterXml;
                return true;
            }
            return false;
        }

        protected internal XmlElement ExportXml(XmlDocument xmldoc)
        {
           	this.err = null;
			bool bGood = true;

			// Export requires the visibility right; without it, null is returned and err carries
			// the reason.
			bGood = PUser.ValidateProvisioningIsVisibleRight(ref err);
			if (!bGood)
				return null;

            if (Action == null && Condition == null)
            {
                this.err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                return null;
            }

            bool bMightReboot = false;
            bool bIsInPE = false;  
            bool isBeginOfTemplate;
            bool isBeginOfNewOs;

            // ===========================================================
            // Get environment information
            // ===========================================================

            if (Action != null)
            {
                if (bGood)
                {
                    // Resolves the entry's type to its ActionType metadata. An unknown type sets
                    // an error, and a type marked MightReboot adds the might-reboot attribute
                    // below.
                    CyviVia.Provisioning.Data.ActionType actionType = CyviVia.Provisioning.Data.ActionType.GetByEnum(this.ActionType);

                    if (actionType == null)
                    {
                        this.err = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, err);
                        bGood = false;
                    }
                    else if (actionType.MightReboot)
                        bMightReboot = true;
                }
            }

            if (bGood)
            {
                // Entries nested under a condition have the condition entry as parent, so the
                // section is looked for one level higher. The section's environment flag decides
                // whether the ExecutesInPE attribute is added.
                PSection tPSection = null;
                if (this.parent is PSection)
                    tPSection = (PSection)this.parent;
                else if (this.parent.parent != null && this.parent.parent is PSection)
                    tPSection = (PSection)this.parent.parent;


                if (tPSection != null)
                {
                    // An Id of 0 on the parent section means its section record is missing; export
                    // stops with a database error naming the entry's SectionId.
                    if (tPSection.Id == 0)
                    {
                        string msg = string.Format("{0} Missing PROV_SECTION_DEF record with index={1}.", PBL.DEBUGLOC, this.SectionId);
                        this.err = new PError("L10n.Provisioning.Error.Database", null, msg, null);
                        bGood = false;
                    }
                    else
                    {
                        if (tPSection.RequiredEnvironmentFlag == (int)SectionEnvironmentType.PE)
                            bIsInPE = true;
                    }
                }
            }

            // ===========================================================
            // begin snippet
            // ===========================================================

            isBeginOfTemplate = this.IsBeginOfTemplate(ref bGood);
            isBeginOfNewOs = this.IsBeginOfNewOs(ref bGood);

            // get variable set for action
            XmlElement varXrf = null;
            if (this.Action != null)
            {
                varXrf = xmldoc.CreateElement("variables");
                if (bGood && varXrf != null)
                {
                    ArrayList variables = null;
                    // Reads this task's variables for this entry. Each one becomes <variable
                    // name=".." type="..">value</variable> inside a <variables> element, and that
                    // element is later placed before the action element.
                    bGood = PHistoryVariable.ReadOnly(this.HistoryTaskId, this.Id, out variables, ref this.err);

                    if (bGood)
                    {
                        foreach (PHistoryVariable item in variables)
                        {
                            XmlElement variableEle = XmlHelper.CreateXmlElement(xmldoc, variable_tagstr, item.Value);
                            XmlHelper.AddXmlAttribute(variableEle, "name", item.Name);
                            XmlHelper.AddXmlAttribute(variableEle, "type", item.TransformName);

                            varXrf.AppendChild(variableEle);
                        }
                    }
                }
            }

            // get parameters
            if (this.Action != null)
            {
                if (bGood)
                {
                    string actionName = this.Action.Name;
                    string description = this.Action.Description;
                    string actionTypeName = PAction.GetActionTypeString(this.Action.ActionType);
                    XmlElement actions = xmldoc.CreateElement(xmlsnippet_tagstr);
                    // The snippet root carries type, name, description, counter, state and id. The
                    // optional flags are added only when true, so consumers must treat a missing
                    // flag as false.
                    XmlHelper.AddXmlAttribute(actions, "type", actionTypeName);
                    XmlHelper.AddXmlAttribute(actions, "name", actionName);
                    XmlHelper.AddXmlAttribute(actions, "description", description);
                    XmlHelper.AddXmlAttribute(actions, "actionCount", this.ActionCount.ToString());
                    XmlHelper.AddXmlAttribute(actions, "state", State.ToString());
                    XmlHelper.AddXmlAttribute(actions, "idn", this.Id.ToString());

                    if (bMightReboot)
                        XmlHelper.AddXmlAttribute(actions, "might-reboot", "true");

                    if (bIsInPE)
                        XmlHelper.AddXmlAttribute(actions, "environment", "ExecutesInPE");

                    if (bGood && this.MustSucceed)
                        XmlHelper.AddXmlAttribute(actions, "must-succeed", "true");

                    if (isBeginOfTemplate)
                        XmlHelper.AddXmlAttribute(actions, "begin_of_template", "true");

                    if (isBeginOfNewOs)
                        XmlHelper.AddXmlAttribute(actions, "begin_of_new_os", "true");

                    // <variables> is appended before the action element because ImportXml skips a
                    // leading <variables> child to find the action element.
                    actions.AppendChild(varXrf);

                    string strParam = this.Action.ParamString;
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strParam);

                    CyviVia.Provisioning.Data.ActionType actionType = CyviVia.Provisioning.Data.ActionType.GetByEnum(this.Action.ActionType);
                    // Only HII actions get a location element added to their parameters before
                    // export.
                    if (actionType.InternalName.Equals("HII"))
                    {
                        SetupHIILocation(doc);
                    }

                    // The parameters root is dropped and its content is re-wrapped in an element
                    // named after the action type. For example, <parameters><x/></parameters>
                    // becomes <TYPENAME><x/></TYPENAME>, which is the shape ImportXml reads back.
                    XmlNode imported = xmldoc.ImportNode(doc.DocumentElement, true);

                    //i am putting it as a child to distinguish it from real variables
                    XmlElement actionOuter = xmldoc.CreateElement(actionTypeName);
                    actionOuter.InnerXml = imported.InnerXml;
                    actions.AppendChild(actionOuter);

                    // When bGood is false but an Action exists, neither branch returns here, and
                    // execution reaches the final return of null.
                    return actions;
                }
            }
            else if (this.Condition != null)
            {
                XmlElement conditionNode = xmldoc.CreateElement(xmlsnippet_tagstr);

                XmlHelper.AddXmlAttribute(conditionNode, "type", "Condition");

                int actionOrderIdn = ActionOrder.GetActionOrderIdnFromEntryIdn(this.TemplateId, this.CondtionId, FlowEntryType.CONDITION);
                // A new PCondition is resolved through the template's action order for every
                // export; the cached pCondition is not used here.
                PCondition tPCondition = new PCondition(actionOrderIdn);

                XmlHelper.AddXmlAttribute(conditionNode, "name", tPCondition.Name); 
                XmlHelper.AddXmlAttribute(conditionNode, "Condition-Type", tPCondition.ConditionType.ToString());
                XmlHelper.AddXmlAttribute(conditionNode, "state", State.ToString());
                XmlHelper.AddXmlAttribute(conditionNode, "idn", this.Id.ToString());

                int loop = 0;
                // Child entries are exported recursively with the shared running counter, and
                // their snippets become children of the condition's snippet.
                foreach (PHistoryEntry kid in this.Child)
                {
                    //the first action node of a condition contains the condition variable
                    if (loop != 0)
                        this.ActionCount++;

                    kid.ActionCount = this.ActionCount;

                    conditionNode.AppendChild(kid.ExportXml(xmldoc));
                    loop++;
                }
                return conditionNode;
            }
            return null;
        }

        protected internal void SetupHIILocation(XmlDocument paramsDoc)
        {
            _log.Log(PRollingLog.logLevel.INFO, "Setting HII location for xml export");
            string location = string.Empty;

            string coreServerName = DbConnection.GetCoreName();
            string getDriverFilesMethodXpath = "//parameters/GetDriverFilesMethod";

            // The driver delivery method is read from the action's parameters. The value "copy"
            // selects a UNC share on the core server, and anything else selects an https address
            // on it.
            XmlNode getDriverFilesNode = paramsDoc.SelectSingleNode(getDriverFilesMethodXpath);

            IKeyValue kv = DBProvider.GetKeyValueInstance();

            if (getDriverFilesNode.InnerText.Equals("copy"))
            {
                string uncDriverLocation = string.Format(@"\\{0}\ldmain\cyvivia\files\drivers", coreServerName);

                try
                {
                    // A non-empty configured root replaces the default built from the core server
                    // name. A failed lookup is logged and the default kept, so export continues
                    // either way.
                    string locationKeyValue = kv.GetStringValue(HIILocationConfig.HII_APP, HIILocationConfig.HII_UNC_ROOT_KEY);
                    if (!string.IsNullOrEmpty(locationKeyValue))
                    {
                        uncDriverLocation = locationKeyValue;
                    }
                }
                catch (Exception ex)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not get key value for HII unc driver location. {0}", ex);
                }

                location = uncDriverLocation;
                _log.Log(PRollingLog.logLevel.DEBUGGING, "HII using unc path: {0}", location);
            }
            else
            {
                string webDriverLocation = string.Format(@"https://{0}/cyvivia/files/drivers", coreServerName);

                try
                {
                    // Same override rule as the UNC branch, but using the URL root key.
                    string locationKeyValue = kv.GetStringValue(HIILocationConfig.HII_APP, HIILocationConfig.HII_URL_ROOT_KEY);
                    if (!string.IsNullOrEmpty(locationKeyValue))
                    {
                        webDriverLocation = locationKeyValue;
                    }
                }
                catch (Exception ex)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not get key value for HII web driver location. {0}", ex);
                }

                location = webDriverLocation;
                _log.Log(PRollingLog.logLevel.DEBUGGING, "HII using web path: {0}", location);
            }

            XmlNode location_node = paramsDoc.CreateNode(XmlNodeType.Element, "location", null);
            location_node.AppendChild(paramsDoc.CreateTextNode(location));

            // The path matches only a root element named parameters, so the location is appended
            // as the last child of the parameter document's root.
            XmlNode parameterNode = paramsDoc.SelectSingleNode(parameters_tagstr);
            parameterNode.AppendChild(location_node);
        }

        protected internal string ReplaceTaskIDFromSWDSnippet(string snippet, int taskId)
        {
            string snippet_outstr = snippet;

            // Null or empty input is returned unchanged.
            if (!string.IsNullOrEmpty(snippet))
            {
                // this will swap out task id with runtime instance
                string taskid_pattern = @"\s/taskid=\d+\s";

                // Every /taskid=<digits> token with whitespace on both sides has its number
                // replaced, and the surrounding whitespace is normalised to single spaces. For
                // example, "run /taskid=12 /q" with 57 becomes "run /taskid=57 /q". A token at the
                // very start or end of the string has no surrounding whitespace and is not
                // matched.
                snippet_outstr = Regex.Replace(snippet, taskid_pattern, string.Format(" /taskid={0} ", taskId), RegexOptions.IgnoreCase);
            }
            return snippet_outstr;
        }

        // Determines if this is the first section entry
        protected internal bool IsBeginOfTemplate(ref bool bSuccess)
        {
            // An earlier failure short-circuits with bSuccess left false. Otherwise bSuccess
            // starts false and is set true on each exit that finds a section, so it stays false
            // only when no section is found.
            if (!bSuccess)
                return false;

            bSuccess = false;

            // get the section parent
            PSection section = null;
            if (this.parent is PSection)
                section = (PSection)this.parent;
            else if (this.parent.parent != null && this.parent.parent is PSection)
                section = (PSection)this.parent.parent;

            if (section == null)
                return false;

            // check if its first in this section
            foreach (PHistoryEntry child in section.Child)
                if (this.SectionOrder > child.SectionOrder)
                {
                    bSuccess = true;
                    return false;
                }

            // check if the sections prior all have no entries
            foreach (PSection prevSection in section.parent.Child)
            {
                if (prevSection.Id == section.Id)
                    break;

                if (prevSection.Child.Count != 0)
                {
                    bSuccess = true;
                    return false;
                }
            }

            bSuccess = true;
            return true;
        }

        // Determines if this is the first section entry of the "new OS"
        protected internal bool IsBeginOfNewOs(ref bool bSuccess)
        {
            // Same reference-flag contract as IsBeginOfTemplate.
            if (!bSuccess)
                return false;

            bSuccess = false;

            // get the section parent
            PSection section = null;
            if (this.parent is PSection)
                section = (PSection)this.parent;
            else if (this.parent.parent != null && this.parent.parent is PSection)
                section = (PSection)this.parent.parent;

            if (section == null)
                return false;

            // check this is not the "new OS" section
            if (section.BusinessEnum != (int)ApplianceType.NEW_OS)
            {
                bSuccess = true;
                return false;
            }

            // check if its first in this section
            foreach (PHistoryEntry child in section.Child)
                if (this.SectionOrder > child.SectionOrder)
                {
                    bSuccess = true;
                    return false;
                }

            bSuccess = true;
            return true;
        }

		#endregion

		#region static methods (odd one right, the parents have no implementation as such and static methods cannot be overridden in C#...)

        /// <summary>
		/// Reads all instances from Db
		/// </summary>
		/// <param name="templateIdn">If 0 then ignored</param>
		/// <param name="historyTaskId">If 0 then ignored</param>
		/// <param name="phistoryentryList">Giant list of returned actions</param>
		/// <param name="err">Human readable outputs</param>
		/// <returns>Success</returns>
		public static bool Read(int templateIdn, int historyTaskId, out ArrayList phistoryentryList, ref PError err)
        {
            // Convenience overload that applies no section filter.
            return Read(templateIdn, historyTaskId, 0, out phistoryentryList, ref err);
        }

        /// <summary>
        /// Reads all instances from Db
        /// </summary>
        /// <param name="templateIdn">If 0 then ignored</param>
        /// <param name="historyTaskId">If 0 then ignored</param>
        /// <param name="sectionId">If 0 then ignored</param>
        /// <param name="phistoryentryList">Giant list of returned actions</param>
        /// <param name="err">Human readable outputs</param>
        /// <returns>Success</returns>
        public static bool Read(int templateIdn, int historyTaskId, int sectionId, out ArrayList phistoryentryList, ref PError err)
        {
            // The list is created before any work, so callers always receive a non-null list.
            // bSuccess is never cleared in this method, so it returns true unless an exception
            // escapes.
            phistoryentryList = new ArrayList();

            bool bSuccess = true;

            if (!bSuccess)
                return false;

            // read database
            if (bSuccess)
            {
                // Rows are fetched by task, then filtered by section, with 0 meaning all sections.
                // Each kept row is reloaded through the PHistoryEntry constructor, which costs one
                // further query per entry.
                HistoryEntry[] entries = HistoryEntry.GetAll(historyTaskId);
                if(entries != null)
                {
                    foreach (HistoryEntry item in entries)
                    {
                        if (sectionId == item.SectionDefIdn || sectionId == 0)
                        {
                            PHistoryEntry tPHistoryEntry = new PHistoryEntry(item.HistoryEntryIdn);
                            if (tPHistoryEntry != null)
                            {
                                if (item.ConditionDefIdn > 0)
                                {
                                    PCondition tPCondition = null;
                                    // templateIdn is used only here, to map a condition id to its
                                    // action-order id. If PCondition.Read fails, the condition
                                    // entry is still returned but without children, and err may
                                    // carry the reason.
                                    int actionOrderIdn = ActionOrder.GetActionOrderIdnFromEntryIdn(templateIdn, item.ConditionDefIdn, FlowEntryType.CONDITION);
                                    if (PCondition.Read(actionOrderIdn, out tPCondition, ref err))//command is a condition
                                    {
                                        //get all the child actions of a condition
                                        HistoryEntry[] childrenEntries = HistoryEntry.Get(historyTaskId, tPCondition.Id);

                                        foreach (HistoryEntry childItem in childrenEntries)
                                        {
                                            PHistoryEntry tPHistoryEntryChild = new PHistoryEntry(childItem.HistoryEntryIdn);
                                            if (tPHistoryEntryChild != null)
                                            {
                                                // Each child gets both links, parent and Child,
                                                // which ExportXml needs to find the section and to
                                                // recurse.
                                                tPHistoryEntryChild.parent = tPHistoryEntry;
                                                tPHistoryEntry.Child.Add(tPHistoryEntryChild);
                                            }
                                        }
                                    }
                                }
                                phistoryentryList.Add(tPHistoryEntry);
                            }
                        }
                    }
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Stores the state of the action as passed to it when it ends -- could be pass or fail. Optionally
        /// the local variables stored in a bin file can also be passed. In addition, the process id of the
        /// application under action also accompanies this call. Stored in the bin file.
        /// This would be called during (for modeling implementations) or after an actual task (for other
        /// implementations possibly).
        /// If the success code is not Success or Fail a database assertion will be called.
        /// If stop is called, cancel is ignored. if cancel is called, then the task that started this is
        /// not stopped either. It is up to the caller to call this with stop or cancel with appropriate reasons.
        /// </summary>
        /// <param name="historyTaskIDN">Provisioning instance of this particular task</param>
        /// <param name="historyEntryIDN">Provisioning index of the action within the history of this particular task</param>
        /// <param name="nextHistoryEntryIDN">Provisioning index of the next action within the history of this particular task</param>
        /// <param name="actionState">Success or Failed</param>
        /// <param name="internalRetval">Return value from Action call (0 for success, >= 1 for failures)</param>
        /// <param name="externalRetval">Return code of spawned process (0 for success, >= 1 for failures)</param>
        /// <param name="strCapturedText">Text that was shown to the STDERR device when this was executing</param>
        /// <param name="UserVariables">runtime variables that modify db state</param>
        /// <param name="actionXml">If not nothing, and nextHistoryEntryIDN < 0, then replace the next entry with this history entry (an injected action)</param>
        /// <param name="err">Human readable outputs</param>
        /// <returns>Success</returns>
        public static bool WriteActionStatus(int historyTaskIDN,
                                             int historyEntryIDN,
                                             int nextHistoryEntryIDN,
                                             string actionState,
                                             int internalRetval,
                                             int externalRetval,
                                             string strCapturedText,
                                             UserVariable[] UserVariables,
                                             string actionXml,
                                             ref PError err)
        {
            PRollingLog _log = new PRollingLog("PHistoryEntry");

            PHistoryTask tPHt = null;
            PHistoryEntry tPHe = null;
            PHistoryEntry tPHeNew = null;
            // One timestamp is captured so the entry's status and the task's update carry the same
            // instant.
            DateTime now = DateTime.UtcNow;
            HistoryEntryStateType newState = HistoryEntryStateType.UNKNOWN;

            bool bStopTaskAsWell = false;
            bool bSuccess = true;

            if (!bSuccess)
                return false;

            try
            {
                // parameter validation

                if (bSuccess)
                {
                    // Out-of-range ids such as -1 produce objects with Id 0, which the checks
                    // below treat as "not supplied".
                    tPHe = new PHistoryEntry(historyEntryIDN);
                    tPHeNew = new PHistoryEntry(nextHistoryEntryIDN);
                    tPHt = new PHistoryTask(historyTaskIDN);

                    // If the declared task id does not resolve, the task is taken from the current
                    // entry, and failing that from the next entry. For example, a task id of -1
                    // with entry 40 belonging to task 7 uses task 7.
                    if (! OleDbHelper.IsValidIdnRange( tPHt.Id) && OleDbHelper.IsValidIdnRange(tPHe.Id))
                    {
                        tPHt = new PHistoryTask(tPHe.HistoryTaskId);
                    }
                    if (!OleDbHelper.IsValidIdnRange(tPHt.Id) && OleDbHelper.IsValidIdnRange(tPHeNew.Id))
                    {
                        tPHt = new PHistoryTask(tPHeNew.HistoryTaskId);
                    }
                    // An id that is in range but has no record is an error, whereas an
                    // out-of-range id simply means that entry is absent.
                    if (OleDbHelper.IsValidIdnRange(historyEntryIDN) && !OleDbHelper.IsValidIdnRange(tPHe.Id))
                    {
                        _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. History entry record Idn='{0}' does not exist.", historyEntryIDN));
                        err = new PError("L10n.Provisioning.Error.InvalidHistoryEntry", null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                    if (OleDbHelper.IsValidIdnRange(nextHistoryEntryIDN) && !OleDbHelper.IsValidIdnRange(tPHeNew.Id))
                    {
                        _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. Next history entry record Idn='{0}' does not exist.", nextHistoryEntryIDN));
                        err = new PError("L10n.Provisioning.Error.InvalidHistoryEntry", null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                    // The resolved task must exist, and each supplied entry must belong to it, so
                    // an entry id from another task is rejected.
                    if (!OleDbHelper.IsValidIdnRange(tPHt.Id) ||
                        (OleDbHelper.IsValidIdnRange(tPHe.Id) && tPHt.Id != tPHe.HistoryTaskId) ||
                        (OleDbHelper.IsValidIdnRange(tPHeNew.Id) && tPHt.Id != tPHeNew.HistoryTaskId))
                    {
                        _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. Problem with history task record Idn, Declared history task Idn='{0}'. History entry's task Idn='{1}. Next history entry's task Idn='{2}",
                            historyTaskIDN, tPHe.HistoryTaskId, tPHeNew.HistoryTaskId));
                        err = new PError("L10n.Provisioning.Error.InvalidHistoryTask", null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                }

                if (bSuccess && tPHt.Template == null)
                {
                    _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. Unable to locate template Idn='{0}' for history task Idn='{1}'.", tPHt.TemplateId, tPHt.Id));
                    err = new PError("L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
                    bSuccess = false;
                }

                // start task must call StartTask first
                if (bSuccess && !OleDbHelper.IsValidIdnRange(tPHt.LDTaskId))
                {
                    _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. The scheduler LDTask is missing for history task Idn {0}.", tPHt.Id));
                    err = new PError("L10n.Provisioning.Error.InvalidScheduledTask", null, PBL.DEBUGLOC, err);
                    bSuccess = false;
                    bStopTaskAsWell = true;
                }

                // check the task state is consistent with the entry state
                if (bSuccess && tPHt.State != HistoryTaskStateType.Running && tPHt.State != HistoryTaskStateType.Waiting && tPHt.State != HistoryTaskStateType.Canceled)
                {
                    _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. Altering history task Idn {0} state is not allowed. {1}.", tPHt.Id, tPHt.State));
                    err = new PError("L10n.Provisioning.Error.HistoryTaskNotRunning", null, PBL.DEBUGLOC, err);
                    bSuccess = false;
                }

                // check the entry state is not yet recorded
                if (bSuccess)
                {
                    // A result that is already final, SUCCESS or FAILED, cannot be overwritten. An
                    // absent entry loads as UNKNOWN and passes this check.
                    if (tPHe.State == HistoryEntryStateType.SUCCESS ||
                        tPHe.State == HistoryEntryStateType.FAILED)
                    {
                        _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. Altering history entry Idn {0} state is not allowed. {1}.", tPHe.Id, tPHe.State));
                        err = new PError("L10n.Provisioning.Error.UnableToModifyHistoryEntry", null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                }

                // parse action state

                // emulate a switch
                if (bSuccess)
                {
                    // Matching is exact and case-sensitive against the enum member names, and
                    // Enum.Parse is reached only after a match. An unmatched string leaves
                    // newState at its initial UNKNOWN.
                    foreach (string szState in System.Enum.GetNames(typeof(HistoryEntryStateType)))
                    {
                        if (szState == actionState)
                        {
                            newState = (HistoryEntryStateType)System.Enum.Parse(typeof(HistoryEntryStateType), actionState);
                            break;
                        }
                    }

                    // Any state whose underlying value is 0 is rejected here as not mapping to a
                    // business enum value.
                    if ((int)newState == 0)
                    {
                        _log.Log(PRollingLog.logLevel.VERBOSE, string.Format("Unable to write to database. Action state does not map to a business layer enum value, '{0}'.", actionState));
                        err = new PError("L10n.Provisioning.Error.UnableToModifyHistoryEntry", null, PBL.DEBUGLOC, err);
                        bSuccess = false;
                    }
                    else if (newState == HistoryEntryStateType.NEED_REBOOT)
                    {
                        // NEED_REBOOT is stored as REBOOTING, so later checks only have to
                        // consider REBOOTING and MIGHT_REBOOT.
                        newState = HistoryEntryStateType.REBOOTING;     // allows us to not require a unique set of return values for each case
                    }
                }

                bool bPHeWrite = false;     // write out PHe object
                bool bPHtHeWrite = false;   // is PHt.HistoryEntryIDN to be written
                bool bRollover = false;     // write out PHnew objects as well and perform a rollover
                bool bNewEntry = false;     // is a new entry
                if (bSuccess)
                {
                    // if action fails to succeed and MustSucceed is true, the task must also end
                    if (newState == HistoryEntryStateType.FAILED && tPHe.MustSucceed == true)
                        bStopTaskAsWell = true;

                    // check for extraordinary circumstances (ie: no history entry provided, user requested end)
                    if (historyEntryIDN == -1 && nextHistoryEntryIDN == -1)
                    {
                        bStopTaskAsWell = true;
                    }
                    else if (OleDbHelper.IsValidIdnRange(tPHe.Id))
                    {
                        bPHeWrite = true;   // always write this
                        bPHtHeWrite = true; // always write this (given current entry)

                        // A valid next entry means a normal rollover. Without one, only
                        // MIGHT_REBOOT, REBOOTING and WAITINGONSWD keep the task alive, and in
                        // those states a non-empty actionXml asks for an action to be injected.
                        if (OleDbHelper.IsValidIdnRange(tPHeNew.Id))
                        {
                            bRollover = true;   // anything thats valid in tPHeNew should be written out
                        }
                        else if (newState != HistoryEntryStateType.MIGHT_REBOOT &&
                                 newState != HistoryEntryStateType.REBOOTING &&
                                 newState != HistoryEntryStateType.WAITINGONSWD)
                        {
                            // no tPHeNew and not a reboot -- this code path should not be executed
                            // since the user calls StopTask to finish
                            // it would occur if the user stopped reporting the entry information 
                            // prematurely (like not checking the state of the DLL before restarting a session
                            // or non taskagent misconfiguration)
                            //
                            // if there are pending entries in the CDATA column of the history task,
                            // its possible that we are being asked after a restart to report state for an
                            // entry that doesnt exist, in this case just stop the task and let the CDATA
                            // be processed to completion.
                            bStopTaskAsWell = true;
                        }
                        // action xml, should be written
                        else if (actionXml != null && actionXml.Length > 0)
                        {
                            bRollover = true;
                            bNewEntry = true;   // anything in the actionXml should be written out
                        }
                    }
                }

                // bAlwaysWrite tracks the write steps below, and several later steps check it
                // before running. It is separate from bSuccess, which alone decides the return
                // value.
                bool bAlwaysWrite = true;
                // update current entry
                if (bPHeWrite)
                {
                    // Timestamp and state are always updated. In MIGHT_REBOOT or REBOOTING the
                    // return codes and captured text are left as they are, so values reported
                    // before a reboot are not overwritten by the interim report.
                    tPHe.TimestampUTC = now;
                    tPHe.State = newState;

                    // cannot overwrite these values if in a rebooting state 
                    if (tPHe.State != HistoryEntryStateType.MIGHT_REBOOT && tPHe.State != HistoryEntryStateType.REBOOTING)
                    {
                        tPHe.IntReturnValue = internalRetval;
                        tPHe.ExtReturnValue = externalRetval;

                        // intentional encoding because the DB hasnt existed for long.  Encoding should more generally be UTF8
                        Encoding tEncoding = System.Text.Encoding.ASCII;	// default is UTF8
                        tPHe.Blob = tEncoding.GetBytes(strCapturedText);
                    }

                    // Commit writes only the changed status columns, plus a new blob row when the
                    // captured text differs from the stored bytes.
                    bAlwaysWrite = tPHe.Commit();
                    if (!bAlwaysWrite)
                        err = new PError(null, null, PBL.DEBUGLOC, tPHe.Error);
                }

                // update current task id
                if (bPHtHeWrite)
                {
                    // The task's current-entry pointer moves to the next entry when one is valid
                    // and otherwise keeps its present value. UpdateRow also stamps the task with
                    // the same UTC instant.
                    int nextId = tPHt.HistoryEntryId;
                    if (OleDbHelper.IsValidIdnRange(tPHeNew.Id))
                        nextId = tPHeNew.Id;

                    try
                    {
                        OleDbHelper.BeginTransaction();
                        int rows = HistoryTask.UpdateRow(tPHt.Id, nextId, now);
                        if (!OleDbHelper.IsGoodUpdateReturnValue(rows))
                        {
                            err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                            bAlwaysWrite = false;
                        }
                    }
                    finally
                    {
                        OleDbHelper.CommitTransaction();
                    }
                }

                // inject new action
                if (bNewEntry && actionXml != null && actionXml.Length > 0)
                {
                    // The injected entry starts blank, so ImportXml's type and parameter setters,
                    // which only work before insert, take effect.
                    PHistoryEntry tPHeInjector = new PHistoryEntry();

                    bAlwaysWrite = tPHeInjector.ImportXml(actionXml);
                    if (!bAlwaysWrite)
                        err = new PError(null, null, PBL.DEBUGLOC, tPHeInjector.Error);

                    ArrayList phistoryentryList = null;
                    // can only be done between actions, or we deadlock
                    if (bAlwaysWrite)
                        bAlwaysWrite = PHistoryEntry.Read(tPHt.Template.Id, tPHe.HistoryTaskId, out phistoryentryList, ref err);
                    if (bAlwaysWrite)
                    {
                        tPHeInjector.Name = L10n.GetString("HistoryEntry.InjectedActionName");
                        tPHeInjector.HistoryTaskId = tPHt.Id;
                        tPHeInjector.SectionId = tPHe.SectionId;

                        foreach (CyviVia.Provisioning.Business.PHistoryEntry newtPHe in phistoryentryList)
                        {
                            if (newtPHe.SectionId == tPHe.SectionId) // must be in the same section
                            {
                                // Within the current section, entries after the current one are
                                // moved down one place, and the injected entry takes the slot
                                // right after it. For example, with orders 3, 4, 5 and 6 and
                                // current entry 4, entries 5 and 6 become 6 and 7, and the
                                // injected action is inserted at 5.
                                if (newtPHe.SectionOrder > tPHe.SectionOrder)
                                {
                                    newtPHe.SectionOrder++;
                                    bAlwaysWrite = newtPHe.Commit();
                                    if (!bAlwaysWrite)
                                        err = new PError(null, null, PBL.DEBUGLOC, newtPHe.Error);
                                }
                                else if (newtPHe.SectionOrder == tPHe.SectionOrder)
                                {
                                    tPHeInjector.SectionOrder = newtPHe.SectionOrder + 1;
                                    bAlwaysWrite = tPHeInjector.Commit();
                                    if (!bAlwaysWrite)
                                        err = new PError(null, null, PBL.DEBUGLOC, tPHeInjector.Error);
                                }
                            }
                        }
                    }
                }

                // user history task variables
                if (bRollover && UserVariables != null)
                {
                    foreach (UserVariable item in UserVariables)
                    {
                        // Variables are applied in array order, with null items skipped. After the
                        // first failed write, the remaining items are skipped too.
                        if (bAlwaysWrite && item != null) 
                        {
                            // Delete removes the variable for the next entry; any other operation
                            // adds it with Transform.None.
                            if (item.VariableOperation == UserVariable.OperationMode.delete)
                            {
                                bAlwaysWrite = PHistoryVariable.Remove(tPHt.Id, tPHeNew.Id, item.Name, ref err);
                            }
                            else
                            {
                                bAlwaysWrite = PHistoryVariable.Add(tPHt.Id, tPHeNew.Id, item.Name, item.Value, PVariable.Transform.None, ref err);
                            }
                        }
                    }
                }

                // stop task
                if (bStopTaskAsWell)
                {
                    // The task ends as Failed only when the reported state is FAILED and the entry
                    // must succeed; otherwise it ends as Completed. For example, a user-requested
                    // end with both ids at -1 and state SUCCESS marks the task Completed.
                    bSuccess = PHistoryTask.StopTask(tPHt.Id, (newState == HistoryEntryStateType.FAILED && tPHe.MustSucceed == true) ? HistoryTaskStateType.Failed : HistoryTaskStateType.Completed, ref err);
                }
            }
            catch (System.Exception e)
            {
                // Any exception, including one from StopTask or the injection steps, is turned
                // into a chained database error with a false result instead of reaching the
                // caller.
                bSuccess = false;
                err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
            }

            return bSuccess;
		}
		#endregion
	}
}

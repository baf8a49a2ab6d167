/*
 * Represents a workflow record that is saved, loaded and exported through the Exportable base. The
 * workflow's steps and targeted templates are not read with the row; each is loaded from the
 * database the first time it is read. Baggage lives in memory as an object and is converted to or
 * from the BaggageXML column on each load and save. A save at DerivedClass level first saves the
 * exportables and scopes collected by BeforeExport, then the row, then an audit entry, then
 * rewrites the steps in list order and deletes step rows no longer listed. Static helpers create,
 * find and list workflows, while Start, Stop and SetLastProcessedDate update one column directly
 * without a full save.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    public class EWorkflow : Exportable
    {
        /// <summary>
        /// Excluded from XML export; only SetLastProcessedDate writes it, using the database clock.
        /// </summary>
        [EColumn]
        [XmlIgnore]
        public DateTime? LastProcessedDate;

        [EColumn]
        public WorkflowTypeEnum Type;

        /// <summary>
        /// A new workflow starts stopped until Start clears the flag in the database.
        /// </summary>
        [EColumn]
        public bool Stopped = true;

        [EColumn]
        public Int32? ScopeUser_Idn;

        /// <summary>
        /// Backing list for Steps; after a database load it is replaced by the stored steps on
        /// first read.
        /// </summary>
        private List<DBWorkflowStep> _steps = new List<DBWorkflowStep>();
        public WorkflowBaggage Baggage = new WorkflowBaggage();

        /// <summary>
        /// BeforeExport recreates this list; OnSaveToDB saves every entry and then clears it.
        /// </summary>
        [NonSerialized]
        public List<Exportable> referencedExportables;
        [NonSerialized]
        public List<DBScope> referencedScopes;

        /// <summary>
        /// Column form of Baggage, rebuilt by BaggageToXml before each save and parsed by
        /// XmlToBaggage after each load.
        /// </summary>
        [NonSerialized]
        [EColumn]
        [XmlIgnore]
        public string BaggageXML;
        /// <summary>
        /// True from OnLoadFromDB until Steps is first read or assigned.
        /// </summary>
        private bool _delayLoad = false;
        private bool _delayLoadTemplates = false;
 
        // custom xml deserializer
        private void XmlToBaggage()
        {
            // A null or empty column gives a fresh empty Baggage rather than a parse attempt.
            if (!string.IsNullOrEmpty(BaggageXML))
            {

                try
                {
                    Baggage = ObjectCopier.DeserializeObjectFromString<WorkflowBaggage>(BaggageXML);
                }
                catch (Exception e)
                {
                    // On a parse failure the error is logged with the workflow ID and Baggage
                    // keeps whatever value it held before the load.
                    RollingLog.Log("ERROR: Failed to extract WorkflowBaggage from XML , id: {1}. {0}", e.Message,ID);
                }
            }
            else
            {
                // most of the time GP2 will not use db Baggage xml. Optimize load when not needed, create empty Baggage
                Baggage = new WorkflowBaggage();
            }
            
        }

        // custom xml serializer
        private void BaggageToXml()
        {
            // Overwrites the column value on every save, so edits made to BaggageXML directly are
            // lost.
            BaggageXML = ObjectCopier.SerializeObjectToString(Baggage);
        }

        public override string TableName
        {
            get { return "Workflow"; }
        }

        public List<DBWorkflowStep> Steps
        {
            get
            {
                LoadStepsIfNecessary();
                return _steps;
            }
            set
            {
                // Clearing the flag stops a pending database load from replacing the list just
                // assigned.
                _delayLoad = false;
                _steps = value;
            }
        }


        private void LoadStepsIfNecessary()
        {
            if (!_delayLoad)
                return;

            _delayLoad = false;
            // Loads the stored steps only once, because the flag is cleared first.
            _steps = DBWorkflowStep.LoadSteps(this);
        }

        private List<string> _targetedTemplates = new List<string>();
        public List<string> TargetedTemplates
        {
            get
            {
                LoadTargetedTemplatesIfNecessary();
                return _targetedTemplates; 
            }

            set
            {
                _delayLoadTemplates = false;
                _targetedTemplates = value; 
            }
        }


        /// <summary>
        /// Adds each distinct non-null TaskTemplateCloneGuid from the steps to any templates
        /// already in the list; reading Steps here can trigger the step load.
        /// </summary>
        private void LoadTargetedTemplatesIfNecessary()
        {
            if (!_delayLoadTemplates)
                return;

            // force load of steps
            foreach (DBWorkflowStep step in Steps)
            {
                if (step.Actions.TaskTemplateCloneGuid != null)
                {
                    if (!_targetedTemplates.Contains(step.Actions.TaskTemplateCloneGuid))
                        _targetedTemplates.Add(step.Actions.TaskTemplateCloneGuid);
                }
            }
            _delayLoadTemplates = false;
        }

        // appends specified step as last step
        public int AddStep(DBWorkflowStep step)
        {
            // The new step's RunOrder is the list count after the add; for example, adding to two
            // existing steps gives it 3.
            Steps.Add(step);
            step.Workflow_Idn = ID;
            step.RunOrder = Steps.Count;
            // While the workflow is unsaved this returns -1, and SaveSteps later saves the step
            // with the real Workflow_Idn.
            if (ID > 0) // save now only if other workflow settings have already been saved
                return step.Save(true);
            return -1;
        }

        private void SaveSteps()
        {
            // If the steps were never loaded, the in-memory list does not reflect the database,
            // and proceeding would delete every stored step.
            if (_delayLoad)
                return;

            if (_steps == null)
                return;

            // Holds the IDs of the step rows now in the database; any ID still present after the
            // loop below is deleted.
            Dictionary<int, bool> stepMap= new Dictionary<int, bool>();

            DataTable t = DBCache.db.ExecuteDataTableP("Select WorkflowStep_Idn from WorkflowStep where Workflow_Idn = ?", ID);
            foreach (DataRow r in t.Rows)
            {
                stepMap[r.GetInt("WorkflowStep_Idn")] = true;
            }

            // RunOrder is renumbered from the list position, so three steps get 1, 2 and 3
            // whatever values they held before.
            var count = 1; // first runOrder is one
            foreach (var step in _steps)
            {
                step.RunOrder = count++;
                step.Workflow_Idn = this.ID;
                // Removing an ID that is not in the map has no effect.
                stepMap.Remove(step.ID); // mark as handled
                step.Save(false); // save steps and their actionschildobjects
            }

            // delete steps not applicable anymore
            foreach (int stepID in stepMap.Keys)
            {
                DBWorkflowStep.Delete(stepID);
            }
        }

        /// <summary>
        /// Only the baggage is read here; the two flags below defer the step and template queries.
        /// </summary>
        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            XmlToBaggage();
            // Steps and targeted templates are not read with the row. Separate flags defer each
            // until Steps or TargetedTemplates is first read.
            _delayLoad = true;
            _delayLoadTemplates = true;
        }

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // Baggage is serialized before the base save so that the row written includes the
            // current baggage.
            BaggageToXml();

            if (whatToSave >= DBLoadSaveLevel.DerivedClass)
            {
                if (referencedExportables != null)
                {
                    // save all of these objects as well, specifically we are trying to catch lightexport objects and dynamic query objects
                    foreach (Exportable ex in referencedExportables)
                    {
                        ex.SaveToDB();
                    }
                    // Cleared so that a later save does not save the same objects again.
                    referencedExportables.Clear();
                }

                if (referencedScopes != null)
                {
                    // save all referenced scopes as well
                    foreach (DBScope ex in referencedScopes)
                    {
                        ex.SaveUsingNameAsGuid();
                    }
                    referencedScopes.Clear();
                }
            }

            // The steps are saved after this row save and are stamped with this.ID as it stands at
            // that point.
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            // A null previous copy is audited as a creation; otherwise the old and new workflows
            // are passed for an edit audit.
            if (_previousExportable == null)
            {
                AuditWorkflow.CreateProject(this);
            }
            else
            {
                AuditWorkflow.EditProject(_previousExportable as EWorkflow, this);
            }
            // Save any results of an _indepth load. _indepth load implies hierarchical data was loaded
            // and because there was no need to resave any indepth data ( when operation == load ) we only save
            // when requested 
     
            if (whatToSave >= DBLoadSaveLevel.DerivedClass)
            {
                SaveSteps();
            }

        }

        public override GroupMemberType GroupMemberType
        {
            get { return GroupMemberType.Workflow; }
        }

        /// <summary>
        /// Workflows created without an explicit type are Patch workflows.
        /// </summary>
        public static EWorkflow Add(string name, int? ownerID = null)
        {
            return Add(name, WorkflowTypeEnum.Patch, ownerID);
        }

        /// <summary>
        /// Builds the workflow, falls back to the current console user as owner, and saves it at
        /// once at DerivedClass level.
        /// </summary>
        public static EWorkflow Add(string name, WorkflowTypeEnum workflowType, int? ownerID = null)
        {
            EWorkflow workflow = new EWorkflow();
            workflow.Name = name;
            workflow.Type = workflowType;
            //use currentuser as owner default
            if (ownerID != null)
            {
                workflow.OwnerID = ownerID;
            }
            else
            {
                workflow.OwnerID = CyviVia.ManagementSuite.Data.DBConsoleUser.CurrentUser.ID;
            }
            
            workflow.SaveToDB(DBLoadSaveLevel.DerivedClass);
            return workflow;
        }

        /// <summary>
        /// Instance form of Add: sets the owner the same way and saves this object.
        /// </summary>
        public void Add(int? ownerID = null)
        {
            //use currentuser as owner default
            if (ownerID != null)
            {
                OwnerID = ownerID;
            }
            else
            {
                OwnerID = CyviVia.ManagementSuite.Data.DBConsoleUser.CurrentUser.ID;
            }
            SaveToDB(DBLoadSaveLevel.DerivedClass);
        }

        /// <summary>
        /// Reading Steps first loads the steps if they are still deferred.
        /// </summary>
        protected override void OnHandleRemappedChildGuids()
        {
            foreach (DBWorkflowStep step in Steps)
            {
                step.HandleRemappedChildGuids();
            }
        }

        /// <summary>
        /// Deletes in dependency order: action rows, then content links, then steps, then the
        /// workflow row, and finally an audit entry.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            // first delete actions
            foreach (Type action in DBWorkflowAction.ContentTypes)
            {
                // An instance is created only to read its table name for the delete.
                DBSaveable instance = (DBSaveable)Activator.CreateInstance(action);
                string sql = String.Format("Delete from {0} where Workflow_Idn = ?", instance.TableName);
                DBCache.db.ExecuteNonQueryP(sql, ID);
            }

            // then delete ContentToWorkflow
            foreach (Type type in DBContentToWorkflow.ContentTypes)
            {
                DBSaveable instance = (DBSaveable)Activator.CreateInstance(type);
                // The subquery finds the links through WorkflowStep rows, so it must run before
                // the steps are deleted below.
                string sql = String.Format("Delete from {0} where WorkflowStep_Idn in (select WorkflowStep_Idn from WorkflowStep where Workflow_IDn = ?)", instance.TableName);
                DBCache.db.ExecuteNonQueryP(sql, ID);
            }
 
            // then steps 
            DBCache.db.ExecuteNonQueryP("Delete from WorkflowStep where Workflow_Idn = ?", ID);

            // ok now we can delte this guy
            base.OnDeleteFromDB();
            AuditWorkflow.DeleteProject(this);
        }
            
        
        /// <summary>
        /// Ignores null and any item whose Guid is already in the list, so each object is saved
        /// once.
        /// </summary>
        internal void AddReferencedExportable(Exportable item)
        {   
            if (item == null)
                return;
            
            foreach (Exportable obj in referencedExportables)
            {
                if (obj.Guid == item.Guid)
                    return;
            }
            
            referencedExportables.Add(item);
        }

        /// <summary>
        /// Loads a scope by name only if no scope with that name is already listed.
        /// </summary>
        internal void AddScopeToReferencedScopeList(string scopeName)
        {   
            if (!ScopeAlreadyInList(scopeName))
            {
                DBScope ScopeToAdd = DB.LoadWithColumnValue<DBScope>(DBLoadSaveLevel.Everything, "Name", scopeName);
                referencedScopes.Add(ScopeToAdd);
            }
        }

        /// <summary>
        /// Also creates the scope list when it is null, so AddScopeToReferencedScopeList can add to
        /// it.
        /// </summary>
        private bool ScopeAlreadyInList(string scopeName)
        {
            if (referencedScopes == null)
            {
                referencedScopes = new List<DBScope>();
            }
            foreach (DBScope obj in referencedScopes)
            {
                if (obj.Name == scopeName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resets both reference lists; the steps fill them through step.BeforeExport unless the
        /// export is part of a database save.
        /// </summary>
        public override void BeforeExport()
        {
            referencedExportables = new List<Exportable>();
            referencedScopes = new List<DBScope>();
            if (!ExportableSaveState.SavingToDB)
            {
                foreach (DBWorkflowStep step in Steps)
                {
                    step.BeforeExport(this);
                }
            }
            base.BeforeExport();
        }

        // Finds all projects available to current console user
        public static List<EWorkflow> LoadAll()
        {
            // start by loading all projects
            List<Exportable> exportableList = LoadFromDBByFilter(typeof(EWorkflow), DBLoadSaveLevel.Everything, "e.Guid is not null");
                        //now filter the list to objects that the current user has rights to manage:
            //1) objects owned by this user
            //2) unowned objects -- legacy GP objects from before mult-user rights
            //or 3) current user is an admin and skip filter
            if (!PatchHelper.UserHasAdminRight())
            {
                // Without the admin right, only the current user's own workflows and unowned ones
                // are kept.
                exportableList = DBConsoleUser.GetMineAndPublic(exportableList);
            }
            // cast to List<EWorkflow>
            List<EWorkflow> result = new List<EWorkflow>(from EWorkflow p in exportableList select p);
            return result;
        }
        
        //find workflow using ID
        public static EWorkflow Find(int id)
        {            
            // Loads at Everything level; the steps still load lazily through Steps.
            return DB.LoadWithID<EWorkflow>(DBLoadSaveLevel.Everything, id);
        }

        /// <summary>
        /// Returns false for a workflow without a positive ID; otherwise writes the column and sets
        /// the field.
        /// </summary>
        public bool Stop()
        {
            if (ID <= 0)
            {
                return false;
            }

            DBCache.db.ExecuteUpdate("Workflow", "Stopped", 1, ID);
            Stopped = true;
            return true;
        }

        /// <summary>
        /// Same rules as Stop, but writes 0 and clears the field.
        /// </summary>
        public bool Start()
        {
            if (ID <= 0)
            {
                return false;
            }
            DBCache.db.ExecuteUpdate("Workflow", "Stopped", 0, ID);
            Stopped = false;
            return true;
        }

        public bool SetLastProcessedDate()
        {
            if (ID <= 0)
            {
                return false;
            }

            // Taking the time from the database keeps the stored value and the field equal.
            DateTime now = DBCache.db.GetDate();
            string sql = String.Format("Update {0} set LastProcessedDate = ? where {1} = ?", TableName, IDColumnName);
            DBCache.db.ExecuteNonQueryP(sql, now, ID);
            LastProcessedDate = now;
            return true;        
        }


        /// <summary>
        /// Maps 1, 2 and 3 to their names, and any other value, such as 7, to the Patch name.
        /// </summary>
        public static string WorkflowTypeEnumAsString(int type)
        {
            switch (type)
            {
                case 1: return DataStrings.WorkflowTypeEnum_Patch;
                case 2: return DataStrings.WorkflowTypeEnum_SWD;
                case 3: return DataStrings.WorkflowTypeEnum_Provisioning;
                default: return DataStrings.WorkflowTypeEnum_Patch;
            }
        }

        /// <summary>
        /// A stopped workflow is shown as Exclude and a running one as Include.
        /// </summary>
        public static string WorkflowProcessStoppedAsString(bool bStopped)
        {
            if (bStopped)
                return DataStrings.WorkflowProcessState_Exclude;
            return DataStrings.WorkflowProcessState_Include;
        }
    }
}

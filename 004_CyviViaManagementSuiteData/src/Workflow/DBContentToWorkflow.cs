/*
 * Stores and moves rows that place one content item into one workflow step, for the two subclasses
 * listed in ContentTypes. Static loaders build a throwaway instance of each subclass only to read
 * its table and column names, then let DB.Load create objects of that type from the table's view
 * ("V" suffix) joined to WorkflowStep; OnLoadFromDB then rebuilds Baggage from BaggageXML.
 * Instance operations change fields, call Save (which serializes Baggage into BaggageXML first)
 * and usually Reload so joined columns such as Workflow_Idn and RunOrder are current. Entering,
 * leaving and deleting are recorded through LogAction using the subclass's own action row type.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    /// <summary>
    /// Subclasses supply the table, key column, content column and action type; the base holds the
    /// step-tracking columns and all load, move and approval logic that works on them.
    /// </summary>
    [Serializable]
    public abstract class DBContentToWorkflow : DBSaveable
    {
        #region Constructors

        public DBContentToWorkflow() { }

        /// <summary>
        /// ContentIdn is abstract, so the value is stored in the subclass's own content key field
        /// (for example Package_Idn in the package subclass).
        /// </summary>
        public DBContentToWorkflow(int contentIdn)
            : this()
        {
            ContentIdn = contentIdn;
        }

        #endregion

        #region public member variables and properties

        //Load content types and create reference implementations to them

        public static readonly Type[] ContentTypes = { typeof(DBVulToWorkflow), typeof(DBPackageToWorkflow) };

        /// <summary>
        /// Primary key of this row in TableName; a value of 0 or below counts as unsaved, and
        /// Reload, Delete, Pause, Play and NextStep then do nothing or return false.
        /// </summary>
        private int _id;

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }


        //Info about this task
        [EColumn]
        public int WorkflowStep_Idn;

        [EColumn]
        public int PercentComplete = 0;

        [EColumn]
        public int DeviceCountTotal = 0;

        [EColumn]
        public int SampleSize = 0;

        /// <summary>
        /// A null AppliedDate marks the row as unapplied; GetExistingUnappliedContentInStep and
        /// NextStep rely on this to avoid two unapplied rows for the same content in one step.
        /// </summary>
        [EColumn]
        public DateTime? AppliedDate;

        [EColumn]
        public DateTime? LastProcessedDate;

        [EColumn]
        public DateTime? MinimumAdvanceDate;

        [EColumn]
        public DateTime? MetMinimumDuration;

        [EColumn]
        public DateTime? MetSuccessCriteria;

        [EColumn]
        public DateTime? MetPostDuration;

        [EColumn]
        public DateTime? ApprovedDate;

        [EColumn]
        public DateTime? MetDateTimeWindow;

        [EColumn]
        public string ReasonDidntExit = null;

        /// <summary>
        /// Pause and Play write this directly to the table as 1 or 0; NextStep refuses to advance
        /// while it is true, and ClearStepSpecificData leaves it unchanged.
        /// </summary>
        [EColumn]
        public bool Stopped = false;

        /// <summary>
        /// Persisted text form of Baggage; Save overwrites it from Baggage and OnLoadFromDB parses
        /// it back, so code should read and change Baggage rather than this string.
        /// </summary>
        [EColumn]
        public string BaggageXML;


        /// <summary>
        /// Has no EColumn attribute, so it reaches the database only through BaggageXML during
        /// Save.
        /// </summary>
        public ContentBaggage Baggage = new ContentBaggage();


        //Info from parent workflow/step
        [EColumn(true)]
        public int Workflow_Idn;

        [EColumn(true)]
        public int RunOrder;

        //Content info
        [EColumn]
        public int? TaskIdn;

        [EColumn(true)]
        public string Name;

        [EColumn(true)]
        public string Guid;

        [EColumn(true)]
        public string ContentType;



        //Fields for query/action logging
        [NonSerialized]
        [EColumn("StepName", true)]
        [XmlIgnore]
        public string StepName;
        [NonSerialized]
        [EColumn("WorkflowName", true)]
        [XmlIgnore]
        public string WorkflowName;
        /// <summary>
        /// Owner and OwnerID are filled only by LoadContentByIds and LoadContentByInClause, whose
        /// queries join ConsoleUser on the workflow's owner and use the same aliases as these
        /// column expressions.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        [EColumn("cu.UserName as Owner", true)]
        public string Owner;
        [NonSerialized]
        [XmlIgnore]
        [EColumn("cu.ConsoleUser_Idn as OwnerID", true)]
        public int OwnerID;





        #endregion

        #region Abstract member variables and properties

        /// <summary>
        /// Loaders read from the view named TableName plus "V", while Pause, Play and
        /// StopContentFromReferencingTask write to TableName itself.
        /// </summary>
        public abstract string TableName { get; }
        public abstract string IDColumnName { get; }
        public abstract int ContentIdn { get; set; }
        /// <summary>
        /// Column holding the content key, used in WHERE clauses to find every placement of one
        /// content item, as opposed to IDColumnName which selects a single placement row.
        /// </summary>
        public abstract string ContentColumnName { get; }

        /// <summary>
        /// Gives LogAction a fresh action row of the matching subclass so each content type logs to
        /// its own action table.
        /// </summary>
        public abstract DBWorkflowAction GetNewDBWorkflowActionInstance();


        public abstract string SuccessRateDescription { get; }
        #endregion


        #region Virtual Methods

        /// <summary>
        /// Overrides must call this base version, otherwise Baggage keeps its initializer value
        /// instead of the stored XML.
        /// </summary>
        public virtual void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            XmlToBaggage();
        }

        #endregion


        #region Real Methods

        /// <summary>
        /// An empty string yields a fresh ContentBaggage; a parse failure is logged and not thrown,
        /// leaving Baggage as it was before the call.
        /// </summary>
        private void XmlToBaggage()
        {
            if (!String.IsNullOrEmpty(BaggageXML))
            {
                try
                {
                    Baggage = ObjectCopier.DeserializeObjectFromString<ContentBaggage>(BaggageXML);

                }
                catch (Exception ex)
                {
                    CyviVia.ManagementSuite.Database.RollingLog.Log("ERROR: Failed to extract ContentBaggage from XML in table {1}, id: {2}. {0}", ex.Message, TableName, ID);
                }

            }
            else
            {
                Baggage = new ContentBaggage();
            }
        }

        private void BaggageToXml()
        {
            BaggageXML = ObjectCopier.SerializeObjectToString(Baggage);
        }

        /// <summary>
        /// Runs one query per entry in ContentTypes and concatenates the results in that order; the
        /// Owner and name fields are not selected here and stay unset.
        /// </summary>
        public static List<DBContentToWorkflow> LoadContentForStep(int stepID)
        {
            List<DBContentToWorkflow> outlist = new List<DBContentToWorkflow>();

            foreach (Type t in ContentTypes)
            {
                // Each type in ContentTypes needs a public parameterless constructor; the instance
                // exists only to read its TableName.
                var instance = (DBContentToWorkflow)t.GetConstructor(Type.EmptyTypes).Invoke(null);
                var loadedwftolist = DB.Load(String.Format("Select c.*, ws.Workflow_Idn, ws.RunOrder from {0}V c, WorkflowStep ws where ws.WorkflowStep_Idn = c.WorkflowStep_Idn AND c.WorkflowStep_Idn = ?", instance.TableName), DBLoadSaveLevel.Everything, t, stepID);
                outlist.AddRange(loadedwftolist.Cast<DBContentToWorkflow>());
            }
            return outlist;
        }


        public static List<DBContentToWorkflow> LoadContentById<T>(int contentIdn) where T : DBContentToWorkflow
        {
            return LoadContentById(typeof(T), contentIdn);
        }

        /// <summary>
        /// Wraps the single key in a list so it goes through the same path as LoadContentByIds.
        /// </summary>
        public static List<DBContentToWorkflow> LoadContentById(Type t, int contentIdn)
        {
            List<int> contentIdns = new List<int>() { contentIdn };

            return LoadContentByIds(t, contentIdns);
        }

        public static List<DBContentToWorkflow> LoadContentByIds<T>(List<int> contentIdns) where T : DBContentToWorkflow
        {
            return LoadContentByIds(typeof(T), contentIdns);
        }

        /// <summary>
        /// Filters on IDColumnName, the placement key, and inserts the given text verbatim inside
        /// IN (...), so it can be a comma-separated list of keys or a subquery returning them.
        /// </summary>
        public static List<DBContentToWorkflow> LoadContentByInClause(Type t, string inClauseReturningContentToWorkflowIdns)
        {
            var instance = (DBContentToWorkflow)t.GetConstructor(Type.EmptyTypes).Invoke(null);

            string query = "Select c.*, w.Name as WorkflowName, ws.Name as StepName, ws.Workflow_Idn, ws.RunOrder, cu.Username as Owner, cu.ConsoleUser_Idn as OwnerID "
            + "from {0}V c, WorkflowStep ws, Workflow w, ConsoleUser cu where w.ConsoleUser_Idn = cu.ConsoleUser_Idn and w.Workflow_Idn = ws.Workflow_Idn AND ws.WorkflowStep_Idn = c.WorkflowStep_Idn "
            + "AND c.{1} in ({2})";
            query = String.Format(query, instance.TableName, instance.IDColumnName, inClauseReturningContentToWorkflowIdns);
            var outlist = new List<DBContentToWorkflow>();
            var loadedwftolist = DB.Load(String.Format(query, instance.TableName), DBLoadSaveLevel.Everything, t);
            outlist.AddRange(loadedwftolist.Cast<DBContentToWorkflow>());
            return outlist;
        }

        /// <summary>
        /// Looks up one placement row by its own key and returns the first match, or null when the
        /// query finds nothing.
        /// </summary>
        public static DBContentToWorkflow Load<T>(int contentToWorkflowIdn) where T : DBContentToWorkflow
        {
            var list = LoadContentByInClause(typeof(T), contentToWorkflowIdn.ToString());
            if (list.Count == 0)
                return null;
            return list[0];
        }

        /// <summary>
        /// Lists longer than MaxBlockSize are split and each part is loaded recursively; for
        /// example 250 keys become ranges starting at 0, 100 and 200 with sizes 100, 100 and 50,
        /// and each part then takes the single-query path.
        /// </summary>
        public static List<DBContentToWorkflow> LoadContentByIds(Type t, List<int> contentIdns)
        {
            //check to see if we're low enough to handle the query
            if (contentIdns.Count > MaxBlockSize)
            {
                List<DBContentToWorkflow> outlist = new List<DBContentToWorkflow>();
                //split the list into smaller lists and recurse
                for (int i = 0; i < contentIdns.Count; i += MaxBlockSize)
                {
                    List<int> idns = contentIdns.GetRange(i, Math.Min(MaxBlockSize, contentIdns.Count - i));
                    outlist.AddRange(LoadContentByIds(t, idns));
                }
                return outlist;
            }
            var instance = (DBContentToWorkflow)t.GetConstructor(Type.EmptyTypes).Invoke(null);
            var items = GenericListTools.ListToCSV(contentIdns);
            string query = "Select c.*, w.Name as WorkflowName, ws.Name as StepName, ws.Workflow_Idn, ws.RunOrder, cu.Username as Owner, cu.ConsoleUser_Idn as OwnerID "
            + "from {0}V c, WorkflowStep ws, Workflow w, ConsoleUser cu where w.ConsoleUser_Idn = cu.ConsoleUser_Idn and w.Workflow_Idn = ws.Workflow_Idn AND ws.WorkflowStep_Idn = c.WorkflowStep_Idn "
            + "AND c.{1} in ({2})";
            // Filters on ContentColumnName, so the result holds every workflow placement of the
            // given content items, not placement rows with those keys.
            query = String.Format(query, instance.TableName, instance.ContentColumnName, items);
            var resultList = new List<DBContentToWorkflow>();
            var loadedwftolist = DB.Load(String.Format(query, instance.TableName), DBLoadSaveLevel.Everything, t);
            resultList.AddRange(loadedwftolist.Cast<DBContentToWorkflow>());
            return resultList;
        }


        /// <summary>
        /// Clears TaskIdn in the table of each content type, so no placement row of either kind
        /// keeps pointing at the given task.
        /// </summary>
        public static void StopContentFromReferencingTask(int idn)
        {
            foreach (Type t in ContentTypes)
            {
                var instance = (DBContentToWorkflow)t.GetConstructor(Type.EmptyTypes).Invoke(null);

                string stopWFs = String.Format("Update {0} set TaskIdn = NULL where TaskIdn = ?", instance.TableName);
                DBCache.db.ExecuteNonQueryP(stopWFs, idn);
            }
        }

        /// <summary>
        /// Adds up the matching row counts from all content tables; true when at least one row in
        /// any of them references the task.
        /// </summary>
        public static bool DoesContentReferenceTask(int idn)
        {
            int result = 0;
            foreach (Type t in ContentTypes)
            {
                var instance = (DBContentToWorkflow)t.GetConstructor(Type.EmptyTypes).Invoke(null);
                string query = String.Format("Select count(*) from {0} where TaskIdn = ?", instance.TableName);
                result += DBCache.db.ExecuteScalarP(query, 0, idn);
            }
            return result > 0;
        }


        /// <summary>
        /// With contentToWorkflowIdn above 0 the extra filter narrows each type's query to that
        /// placement key, so at most the matching rows of each table are returned; with 0 every row
        /// in the workflow's steps is loaded.
        /// </summary>
        public static List<DBContentToWorkflow> LoadContentForWorkflow(int workflowIdn, int contentToWorkflowIdn = 0)
        {
            List<DBContentToWorkflow> outlist = new List<DBContentToWorkflow>();
            var query = "";
            foreach (Type t in ContentTypes)
            {
                var instance = (DBContentToWorkflow)t.GetConstructor(Type.EmptyTypes).Invoke(null);
                if (contentToWorkflowIdn > 0)
                    query = String.Format(" AND c.{0} = {1} ",instance.IDColumnName, contentToWorkflowIdn);
                var loadedwftolist = DB.Load(String.Format("Select c.*, ws.Workflow_Idn, ws.RunOrder from {0}V c, WorkflowStep ws where ws.WorkflowStep_Idn = c.WorkflowStep_Idn AND ws.Workflow_Idn = ?{1}", instance.TableName, query), DBLoadSaveLevel.Everything, t, workflowIdn);
                outlist.AddRange(loadedwftolist.Cast<DBContentToWorkflow>());
            }
            return outlist;
        }


        /// <summary>
        /// Places this content into a workflow step and returns false when ContentIdn is unset, no
        /// step exists, or a save fails.
        /// </summary>
        public bool AddToWorkflow(int workflow_idn, int step_idn = 0)
        {
            if (this.ContentIdn <= 0)
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, String.Format("Cannot add content to workflow without content idn.  Table: {0}", TableName));
                return false;
            }
            if (step_idn < 1)
            {
                // With no step given, the step with the lowest RunOrder in the workflow is used; a
                // result of 0 or below is treated as the workflow having no steps.
                step_idn = DBCache.db.ExecuteScalarP("Select top(1) WorkflowStep_Idn from WorkflowStep where workflow_idn = ? Order by RunOrder", 0, workflow_idn);
                if (step_idn <= 0)
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, String.Format("Failed to find any steps for workflow id {0}", workflow_idn));
                    return false;
                }
            }

            this.WorkflowStep_Idn = step_idn;
            this.Workflow_Idn = workflow_idn;

            // If the same content already sits unapplied in that step, no second row is created;
            // at most the existing row's defer date is updated.
            var existingWFTO = this.GetExistingUnappliedContentInStep(step_idn);
            if (existingWFTO != null)
            {
                // Equal defer dates mean nothing is saved; a different one is copied onto the
                // existing row, which is then saved.
                if (this.Baggage.DeferToDateTime == existingWFTO.Baggage.DeferToDateTime)
                {
                    RollingLog.Log("Unapplied content '{0}' (id {1}) is already in workflow {2}, step {3}.  Not re-adding.", this.Name, this.ContentIdn, workflow_idn, step_idn);
                }
                else
                {
                    existingWFTO.Baggage.DeferToDateTime = this.Baggage.DeferToDateTime;
                    RollingLog.Log("Updating defer date for content '{0}' (id {1}) in workflow {2}, step {3}.", this.Name, existingWFTO.ContentIdn, workflow_idn, step_idn);
                    int newid = existingWFTO.Save();
                    if (newid < 0)
                    {
                        return false;
                    }
                }
                // This object is switched to the existing row's key and reloaded, so the caller
                // ends up holding the surviving row.
                this.ID = existingWFTO.ID;
                return this.Reload();
            }

            // Passing false keeps the caller's Baggage, such as a DeferToDateTime set before the
            // call, while dates, counts and TaskIdn are reset.
            this.ClearStepSpecificData(false);
            int id = this.Save();
            if (id <= 0)
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, String.Format("Failed to save content into workflow step: {0}, content table: {1} content id: {2}", WorkflowStep_Idn, TableName, ContentIdn));
                return false;
            }
            this.LogAction(WFActionEnum.ContentEnterStep, DataStrings.ManuallyAddedToStep);
            return this.Reload();
        }
        /// <summary>
        /// Writes one action row for the current console user with this row's workflow, step,
        /// placement and content keys, and returns what LogContentAction returns.
        /// </summary>
        public int LogAction(WFActionEnum actionType, string details = "")
        {
            DBWorkflowAction action = GetNewDBWorkflowActionInstance();

            return action.LogContentAction(DBConsoleUser.CurrentUser.ID, Workflow_Idn, WorkflowStep_Idn, ID, ContentIdn, actionType, details);
        }

        /// <summary>
        /// Returns the first row for this content in the step whose AppliedDate is null, or null;
        /// the match can be this row itself when it is already saved there.
        /// </summary>
        public DBContentToWorkflow GetExistingUnappliedContentInStep(int step_idn)
        {
            var contentInStep = this.FindInStep(step_idn);
            foreach (var existingWFTO in contentInStep)
            {
                if (!existingWFTO.AppliedDate.HasValue)
                    return existingWFTO;
            }
            return null;
        }

        /// <summary>
        /// Moves the row to the next step of its workflow, deletes it after the last step, or
        /// merges it into an unapplied row already waiting in the next step.
        /// </summary>
        public bool NextStep()
        {
            if (this.ID <= 0)
                return false;

            if (this.WorkflowStep_Idn <= 0)
                return false;

            if (this.Stopped)
            {
                RollingLog.Log("Content is PAUSED in table '{0}', step id: {1} Content ID: {2}.  Not proceeding to next step.", TableName, WorkflowStep_Idn, ContentIdn);
                return false;
            }

            RollingLog.Log("Advancing '{0}' to the next step", this.Name);
            // Picks the step of the same workflow with the lowest RunOrder strictly above the
            // current one; with RunOrders 1, 2 and 3 and the current step at 2 it returns step 3,
            // and from step 3 no row comes back.
            string query = @"select top(1) workflowstep_idn from workflowstep " +
                            " where workflow_idn in (select w.workflow_idn from workflow w, workflowstep ws where w.workflow_idn = ws.workflow_idn and ws.WorkflowStep_Idn = ?) " +
                            " and workflowstep_idn != ? " +
                            " and runOrder > (select runorder from workflowstep where workflowstep_idn = ?) order by runOrder";

            DataTable dt = DBCache.db.ExecuteDataTableP(query, WorkflowStep_Idn, WorkflowStep_Idn, WorkflowStep_Idn);
            if (dt.Rows.Count == 0)
            {
                RollingLog.Log("No remaining steps for content in table '{0}', previous step id: {1} Content ID: {2}.  Deleting", TableName, WorkflowStep_Idn, ContentIdn);
                this.LogAction(WFActionEnum.ContentExitStep, DataStrings.NextStep_NoMoreSteps);
                this.Delete();
                return true;
            }

            int nextStepIdn = dt.Rows[0].GetInt("WorkflowStep_Idn");
            RollingLog.Log("Advancing content in table '{0}', contentID: {1}, from step id: {2} to step id: {3}", TableName, ContentIdn, WorkflowStep_Idn, nextStepIdn);

            // Another unapplied row for this content in the target step wins: this row is deleted
            // and this object is reloaded as that row.
            var contentInStep = this.FindInStep(nextStepIdn);
            foreach (var existingWFTO in contentInStep)
            {
                if (!existingWFTO.AppliedDate.HasValue && existingWFTO.ID != this.ID)
                {
                    RollingLog.Log("Content '{0}' already in workflow step in un-applied state.  Deleting this instance rather than advancing.", this.Name);
                    this.LogAction(WFActionEnum.ContentExitStep, DataStrings.NextStep_MergingExistingContent);
                    this.Delete();
                    this.ID = existingWFTO.ID;
                    return this.Reload();
                }
            }

            // The exit is logged while WorkflowStep_Idn still holds the old step and the entry
            // after it changes, so each action row carries the right step; Baggage is cleared too
            // before the save.
            this.LogAction(WFActionEnum.ContentExitStep, DataStrings.NextStep_LeavingLastStep);
            ClearStepSpecificData(true);
            this.WorkflowStep_Idn = nextStepIdn;
            this.LogAction(WFActionEnum.ContentEnterStep, DataStrings.NextStep_EnteringNewStep);
            return (0 < this.Save());
        }

        /// <summary>
        /// Resets per-step progress, dates, TaskIdn and ReasonDidntExit, but leaves ID,
        /// WorkflowStep_Idn, Workflow_Idn and Stopped alone.
        /// </summary>
        public void ClearStepSpecificData(bool includeBaggage = true)
        {
            this.AppliedDate = null;
            this.LastProcessedDate = null;
            this.MinimumAdvanceDate = null;
            this.MetMinimumDuration = null;
            this.MetSuccessCriteria = null;
            this.MetPostDuration = null;
            this.ApprovedDate = null;
            this.MetDateTimeWindow = null;
            if (includeBaggage)
                this.Baggage = new ContentBaggage();
            this.PercentComplete = 0;
            this.DeviceCountTotal = 0;
            this.SampleSize = 0;
            this.TaskIdn = null;

            this.ReasonDidntExit = null;

        }

        /// <summary>
        /// Returns every row for this content in any step of the given workflow, ordered by the
        /// steps' RunOrder, loaded as this object's runtime type.
        /// </summary>
        public List<DBContentToWorkflow> FindInWorkflow(int workflow_idn)
        {
            string query = String.Format("Select c.*, ws.Workflow_Idn, ws.RunOrder from {0}V c, WorkflowStep ws where {1} = ? and ws.WorkflowStep_idn = c.WorkflowStep_Idn AND "
                                            + "c.WorkflowStep_Idn in (select WorkflowStep_Idn from WorkflowStep where Workflow_Idn = ?) order by ws.RunOrder", this.TableName, this.ContentColumnName);
            var result = DB.Load(query, DBLoadSaveLevel.Everything, this.GetType(), this.ContentIdn, workflow_idn);
            return DB.ConvertResultsToType<DBContentToWorkflow>(result);
        }

        /// <summary>
        /// Same as FindInWorkflow but limited to one step; Owner and the name fields are not
        /// selected.
        /// </summary>
        public List<DBContentToWorkflow> FindInStep(int step_idn)
        {
            string query = String.Format("Select c.*, ws.Workflow_Idn, ws.RunOrder from {0}V c, WorkflowStep ws where {1} = ? and ws.WorkflowStep_idn = c.WorkflowStep_Idn AND "
                                + "c.WorkflowStep_Idn in (select WorkflowStep_Idn from WorkflowStep where WorkflowStep_Idn = ?) order by ws.RunOrder", this.TableName, this.ContentColumnName);
            var result = DB.Load(query, DBLoadSaveLevel.Everything, this.GetType(), this.ContentIdn, step_idn);
            return DB.ConvertResultsToType<DBContentToWorkflow>(result);
        }



        /// <summary>
        /// Refills all fields from the view row with this ID, refreshing joined values such as
        /// Workflow_Idn and RunOrder; returns false if unsaved or the row is gone.
        /// </summary>
        public bool Reload()
        {
            if (this.ID <= 0)
                return false;
            string query = String.Format("Select c.*, ws.Workflow_Idn, ws.RunOrder from {0}V c, WorkflowStep ws where {1} = ? and ws.WorkflowStep_idn = c.WorkflowStep_Idn", this.TableName, this.IDColumnName);
            DataTable dt = DBCache.db.ExecuteDataTableP(query, this.ID);
            if (dt.Rows.Count > 0)
            {
                DB.FillFromRow(this, dt.Rows[0], DBLoadSaveLevel.Everything);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Baggage must be serialized first, otherwise changes made to it since loading would not
        /// be stored.
        /// </summary>
        public int Save()
        {
            this.BaggageToXml();
            return DB.Save(this);
        }

        /// <summary>
        /// The exit action is logged before the row is deleted, so the log entry still carries this
        /// row's ID.
        /// </summary>
        public void Delete()
        {
            if (this.ID <= 0)
                return;
            this.LogAction(WFActionEnum.ContentExitStep, DataStrings.DeletingWorkflowContent);
            DB.Delete(this);
        }

        /// <summary>
        /// Writes only the Stopped column straight to the table; other unsaved field changes are
        /// not persisted by this call.
        /// </summary>
        public bool Pause()
        {
            if (this.ID <= 0)
                return false;
            DBCache.db.ExecuteUpdate(TableName, "Stopped", 1, this.ID);
            this.Stopped = true;
            return true;
        }

        public bool Play()
        {
            if (this.ID <= 0)
                return false;
            DBCache.db.ExecuteUpdate(TableName, "Stopped", 0, this.ID);
            this.Stopped = false;
            return true;
        }

        /// <summary>
        /// Only the first approval is kept; returns false when already approved or when the save
        /// fails.
        /// </summary>
        public bool Approve(DateTime now)
        {
            if (!this.ApprovedDate.HasValue)
            {
                this.ApprovedDate = now;
                return (this.Save() > 0);
            }
            return false;
        }

        /// <summary>
        /// Returns false when there is no approval to remove or when the save fails.
        /// </summary>
        public bool UndoApproval()
        {
            if (this.ApprovedDate.HasValue)
            {
                this.ApprovedDate = null;
                return (this.Save() > 0);
            }
            return false;
        }

        #endregion


        /// <summary>
        /// Largest number of keys placed in one IN list by LoadContentByIds before it splits the
        /// list.
        /// </summary>
        private static readonly int MaxBlockSize = 100;
    }
}

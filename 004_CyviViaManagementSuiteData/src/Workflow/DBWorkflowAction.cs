/*
 * Records and queries actions taken on workflows, their steps and the content attached to them.
 * Each concrete subclass listed in ContentTypes names its own table, ID column, content column and
 * workflow type. The static helpers create a throwaway instance of each subclass just to read
 * those names, either to pick the subclass for a workflow type or to query its view. The Log
 * methods reset an instance, fill in the level-specific IDs and save it with a timestamp. The load
 * methods return rows from the first subclass whose view has any matches. Delete and Reload act
 * only on rows that have a positive ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    [Serializable]
    public abstract class DBWorkflowAction : DBSaveable
    {
        /// <summary>
        /// Every static helper iterates this list in order, and each type must have a public
        /// parameterless constructor, because it is created through reflection.
        /// </summary>
        public static readonly Type[] ContentTypes =
                            {
                                typeof(DBVulWorkflowAction),
                                typeof(DBPackageWorkflowAction)
                            };

        private int _id;

        #region variables
        [EColumn]
        public int? Workflow_Idn;
        [EColumn]
        public int? WorkflowStep_Idn;
        [EColumn]
        public int? ContentToWorkflow_Idn;
        [EColumn]
        public DateTime? StartDate;
        /// <summary>
        /// This stored integer is kept in step with ActionEnum: Save copies ActionEnum into it, and
        /// OnLoadFromDB converts it back.
        /// </summary>
        [EColumn]
        public int Action;
        /// <summary>
        /// This field is excluded from binary and XML serialization, so only the integer Action
        /// survives a round trip.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public WFActionEnum ActionEnum;
        [EColumn("ConsoleUser_Idn")]
        public int? OwnerID;
        [EColumn]
        public int? TaskIdn;
        [EColumn]
        public string Detail;
        [NonSerialized]
        [EColumn(true)]
        [XmlIgnore]
        public string WorkflowName;
        [NonSerialized]
        [EColumn(true)]
        [XmlIgnore]
        public string StepName;
        [NonSerialized]
        [EColumn(true)]
        [XmlIgnore]
        public string ActionName;
        [NonSerialized]
        [EColumn(true)]
        [XmlIgnore]
        public string Owner;
        [NonSerialized]
        [EColumn(true)]
        [XmlIgnore]
        public string TaskName;
        [EColumn(true)]
        public string Guid;
        [EColumn(true)]
        public string ContentType;
        #endregion

        #region constants
        const int WARNING_ACTION_MIN_VALUE = 3000;
        const int CONTENT_ACTION_MIN_VALUE = 2000;
        const int STEP_ACTION_MIN_VALUE = 1000;
        #endregion

        #region properties

        public int ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// An action sits at exactly one level. A workflow action has a workflow but no step and no
        /// content. A step action has a step but content 0. A content action has a step and
        /// positive content.
        /// </summary>
        public bool IsWorkflowAction
        {
            get { return this.Workflow_Idn.HasValue && !this.WorkflowStep_Idn.HasValue && this.ContentIdn == 0; }
        }

        public bool IsStepAction
        {
            get { return this.WorkflowStep_Idn.HasValue && this.ContentIdn == 0; }
        }

        public bool IsContentAction
        {
            get { return this.WorkflowStep_Idn.HasValue && this.ContentIdn > 0; }
        }

        public abstract string TableName { get; }
        public abstract string IDColumnName{ get;}

        public abstract int ContentIdn{ get; set; }
        public abstract string ContentColumnName {get;}
        public abstract string ContentName { get; }

        public abstract WorkflowTypeEnum WorkflowType { get; }

        #endregion

        public DBWorkflowAction()
        {
        }

        /// <summary>
        /// This constructor builds a workflow-level action. It leaves the step and content unset,
        /// so IsWorkflowAction holds once a workflow ID is given.
        /// </summary>
        public DBWorkflowAction(int ownerID, int workflow_idn, WFActionEnum actionEnum, string detail = "")
            : this()
        {
            this.OwnerID = ownerID;
            this.Workflow_Idn = workflow_idn;
            this.ActionEnum = actionEnum;
            this.Detail = detail;
        }

        public DBWorkflowAction(int ownerID, int workflow_idn, int workflowstep_idn, WFActionEnum actionEnum, string detail = "")
            : this()
        {
            this.OwnerID = ownerID;
            this.Workflow_Idn = workflow_idn;
            this.WorkflowStep_Idn = workflowstep_idn;
            this.ActionEnum = actionEnum;
            this.Detail = detail;
        }

        public DBWorkflowAction(int ownerID, int workflow_idn, int workflowstep_idn, int content_idn, WFActionEnum actionEnum, string detail = "")
            : this()
        {
            this.OwnerID = ownerID;
            this.Workflow_Idn = workflow_idn;
            this.WorkflowStep_Idn = workflowstep_idn;
            // ContentIdn is abstract, so this call goes to the subclass's setter while the object
            // is still being constructed.
            this.ContentIdn = content_idn;
            this.ActionEnum = actionEnum;
            this.Detail = detail;
        }

        public virtual void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // This rebuilds the enum from the raw Action column. Subclasses that override this
            // method call it first and then derive their own fields.
            ActionEnum = ConvertToActionEnum(rh.GetInt("Action"));
        }

        public static WFActionEnum ConvertToActionEnum(int action)
        {
            try
            {
                return (WFActionEnum) action;
            }
            catch
            {
                return WFActionEnum.Unknown;
            }
        }

        /// <summary>
        /// This resets every field, so an instance that is reused for logging carries no step,
        /// content, task or name values from an earlier action. ID -1 marks it as unsaved, so Save
        /// creates a new row.
        /// </summary>
        private void ClearAction()
        {
            ID = -1;
            Workflow_Idn = null;
            WorkflowStep_Idn = null;
            ContentToWorkflow_Idn = null;
            ContentIdn = 0;
            StartDate = null;
            Action = -1;
            ActionEnum = WFActionEnum.Unknown;
            OwnerID = null;
            TaskIdn = null;
            Detail = "";
            WorkflowName = "";
            StepName = "";
            ActionName = "";
            Owner = "";
            TaskName = "";
            Guid = "";
            ContentType = "";
        }

        public int LogWorkflowAction(int ownerID, int workflow_idn, WFActionEnum actionEnum, string detail = "")
        {
            int id = -1;
            // Only a positive workflow ID is logged. Otherwise an error message is raised, and -1
            // is returned without saving.
            if (workflow_idn > 0)
            {
                this.ClearAction();
                this.OwnerID = ownerID;
                this.Workflow_Idn = workflow_idn;
                this.ActionEnum = actionEnum;
                this.Detail = detail;
                id = LogAction();
            }
            else
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.TextWorkflowActionAddFailed, this.TableName, workflow_idn, (int)actionEnum));
            }
            return id;
        }

        /// <summary>
        /// This finds the subclass whose WorkflowType matches, then logs through a fresh instance
        /// of it. It returns -1 when no subclass in ContentTypes matches.
        /// </summary>
        public static int LogWorkflowAction(int ownerID, int workflow_idn, WFActionEnum actionEnum, WorkflowTypeEnum wfTypeEnum, string detail = "")
        {
            foreach (Type type in ContentTypes)
            {
                DBWorkflowAction a = (DBWorkflowAction)type.GetConstructor(new System.Type[] { }).Invoke(null);
                if (a.WorkflowType == wfTypeEnum)
                {
                    return a.LogWorkflowAction( ownerID, workflow_idn, actionEnum, detail);
                }
            }
            return -1;
        }

        public int LogStepAction(int ownerID, int workflow_idn, int step_idn, WFActionEnum actionEnum, string detail = "")
        {
            int id = -1;
            // Both the workflow ID and the step ID must be positive. If either is 0 or negative,
            // nothing is saved and -1 comes back.
            if (workflow_idn > 0 && step_idn > 0)
            {
                this.ClearAction();
                this.OwnerID = ownerID;
                this.Workflow_Idn = workflow_idn;
                this.WorkflowStep_Idn = step_idn;
                this.ActionEnum = actionEnum;
                this.Detail = detail;
                id = LogAction();
            }
            else
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.TextStepActionAddFailed, this.TableName, workflow_idn, step_idn, (int)actionEnum));
            }
            return id;
        }

        public static int LogStepAction(int ownerID, int workflow_idn, int step_idn, WFActionEnum actionEnum, WorkflowTypeEnum wfTypeEnum, string detail = "")
        {
            foreach (Type type in ContentTypes)
            {
                DBWorkflowAction a = (DBWorkflowAction)type.GetConstructor(new System.Type[] { }).Invoke(null);
                if (a.WorkflowType == wfTypeEnum)
                {
                    return a.LogStepAction(ownerID, workflow_idn, step_idn, actionEnum, detail);
                }
            }
            return -1;
        }

        public int LogContentAction(int ownerID, int workflow_idn, int step_idn, int contentToWorkflow_Idn, int content_idn, WFActionEnum actionEnum, string detail = "")
        {
            int id = -1;
            // All four IDs must be positive. ContentToWorkflow_Idn links the action to one content
            // entry of the workflow, and ContentIdn stores the content itself through the
            // subclass's column.
            if (workflow_idn > 0 && step_idn > 0 && contentToWorkflow_Idn > 0 && content_idn > 0)
            {
                this.ClearAction();
                this.OwnerID = ownerID;
                this.Workflow_Idn = workflow_idn;
                this.WorkflowStep_Idn = step_idn;
                this.ContentToWorkflow_Idn = contentToWorkflow_Idn;
                this.ContentIdn = content_idn;
                this.ActionEnum = actionEnum;
                this.Detail = detail;
                id = LogAction();
            }
            else
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.TextContentActionAddFailed, this.TableName, workflow_idn, step_idn, content_idn, (int)actionEnum));
            }

            return id;
        }

        /// <summary>
        /// The start time is stamped just before saving. Any result of 0 or below is treated as a
        /// failed save, reported with the workflow, step and content IDs, and still returned to the
        /// caller.
        /// </summary>
        internal int LogAction()
        {
            int id;
            this.StartDate = DateTime.Now;
            id = this.Save();
            if (id <= 0)
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.TextContentActionSaveFailed, this.TableName, this.Workflow_Idn, this.WorkflowStep_Idn, this.ContentIdn, (int)ActionEnum));
            }

            return id;
        }

        public static List<DBWorkflowAction> LoadActionsForWorkflow(int workflow_idn, bool bShowAll = true)
        {
            List<DBWorkflowAction> list = new List<DBWorkflowAction>();
            foreach (Type type in ContentTypes)
            {
                DBWorkflowAction a = (DBWorkflowAction)type.GetConstructor(new System.Type[] { }).Invoke(null);

                // Queries go to the "V" view of each table, ordered by StartDate. With bShowAll
                // false, only workflow-level rows are kept, meaning rows where both the step and
                // the subclass's content column are null.
                string sql = string.Format("Select * from {0}V where Workflow_Idn = ? order by StartDate", a.TableName);
                if (!bShowAll)
                {
                    sql = string.Format("Select * from {0}V where Workflow_Idn = ? AND WorkflowStep_Idn is Null AND {1} is Null order by StartDate", a.TableName, a.ContentColumnName);
                }
                var bases = DB.Load(sql, DBLoadSaveLevel.Everything, type, workflow_idn);
                if (bases.Count > 0)
                {
                    list.AddRange(bases.Cast<DBWorkflowAction>());
                    // The search stops at the first subclass with matches, so the result never
                    // mixes rows from two subclass tables.
                    break;
                }
            }
            return list;
        }

        public static List<DBWorkflowAction> LoadActionsForStep(int step_idn, bool bShowAll = true)
        {
            List<DBWorkflowAction> list = new List<DBWorkflowAction>();
            foreach (Type type in ContentTypes)
            {
                DBWorkflowAction a = (DBWorkflowAction)type.GetConstructor(new System.Type[] { }).Invoke(null);

                string sql = string.Format("Select * from {0}V where WorkflowStep_Idn = ? order by StartDate", a.TableName);
                if (!bShowAll)
                {
                    // With bShowAll false, rows that name content are dropped, leaving the step's
                    // own actions.
                    sql = string.Format("Select * from {0}V where WorkflowStep_Idn = ? AND {1} is Null order by StartDate", a.TableName, a.ContentColumnName);
                }
                var bases = DB.Load(sql, DBLoadSaveLevel.Everything, type, step_idn);
                if (bases.Count > 0)
                {
                    list.AddRange(bases.Cast<DBWorkflowAction>());
                    break;
                }
            }
            return list;
        }

        public static List<DBWorkflowAction> LoadActionsForContent(int workflow_idn,int workflowContent_idn, bool bShowAll = true)
        {
            List<DBWorkflowAction> list = new List<DBWorkflowAction>();
            foreach (Type type in ContentTypes)
            {
                DBWorkflowAction a = (DBWorkflowAction)type.GetConstructor(new System.Type[] { }).Invoke(null);

                string sql = string.Format("Select * from {0}V where ContentToWorkflow_Idn = ? order by StartDate", a.TableName);
                if (bShowAll) // get the workflow stuff too
                {
                    // In this mode the query also returns the workflow's rows that have no content
                    // link, such as workflow and step actions. It then needs two parameters, which
                    // is why parms is built separately below.
                    sql = string.Format("Select * from {0}V where Workflow_Idn = ? AND (ContentToWorkflow_Idn = ? OR ContentToWorkflow_Idn is NULL) order by StartDate", a.TableName);
                }

                // The parameter order must follow the placeholders. For example, with bShowAll
                // true, workflow 5 and content link 9 pass {5, 9}. Otherwise only {9} is passed.
                object[] parms = bShowAll ? new object[] { workflow_idn, workflowContent_idn } : new object[] { workflowContent_idn };
                var bases = DB.Load(sql, DBLoadSaveLevel.Everything, type, parms);
                if (bases.Count > 0)
                {
                    list.AddRange(bases.Cast<DBWorkflowAction>());
                    break;
                }
            }
            return list;
        }

        public int Save()
        {
            // The enum is copied into the stored column before every save, so any direct change to
            // Action is overwritten.
            Action = (int) ActionEnum;
            return DB.Save(this);
        }

        public void Delete()
        {
            // An ID of 0 or below means the row was never saved or was cleared, so there is
            // nothing to delete.
            if (ID <= 0)
                return;

            DB.Delete(this);
        }

        public bool Reload()
        {
            if (ID <= 0)
                return false;

            // This reads back from the table's view by its own ID column, for example
            // VulWorkflowActionV filtered on VulWorkflowAction_Idn. It returns false when no row
            // matches, leaving the fields unchanged.
            string sql = string.Format("Select * from {0}V where {1} = ?", TableName, IDColumnName);
            DataTable dt = ((Database.Database)DBCache.db).ExecuteDataTableP(sql, ID);
            if (dt.Rows.Count > 0)
            {
                DB.FillFromRow(this, dt.Rows[0], DBLoadSaveLevel.Everything);
                return true;
            }
            return false;
        }

        public static void DeleteAllActionsForWorkflow(int workflow_idn)
        {

            // load workflow and get the step list
            EWorkflow wf = EWorkflow.Find(workflow_idn);
            // The dictionary serves as a set of this workflow's step IDs, and duplicates are
            // skipped.
            var steps = new Dictionary<int?, bool>();
            foreach (DBWorkflowStep step in wf.Steps)
            {
                if (!steps.ContainsKey(step.ID))
                {
                    steps.Add(step.ID, true);
                }  
            }

            // This loads every action of the workflow, with bShowAll defaulting to true, including
            // step and content rows.
            var actions = DBWorkflowAction.LoadActionsForWorkflow(workflow_idn);
            foreach (DBWorkflowAction action in actions)
            {
                if (!action.WorkflowStep_Idn.HasValue)
                {
                    // workflow action...delete it
                    action.Delete();
                    continue;
                }

                // A step or content action whose step still belongs to this workflow is deleted
                // outright.
                if (steps.ContainsKey(action.WorkflowStep_Idn))
                {
                    // this is a step or content action for this workflow
                    action.Delete();
                    continue;
                }

                // set the workflow_idn to null so it won't be returned for this workflow anymore
                action.Workflow_Idn = null;
                action.Save();
            }
        }

        public static void DeleteAllActionsForStep(int step_idn)
        {
             // Because bShowAll defaults to true, this deletes both the step's own actions and the
             // content actions recorded under that step.
             var actions = DBWorkflowAction.LoadActionsForStep(step_idn);
             foreach (DBWorkflowAction action in actions)
             {
                 action.Delete();
             }
        }

        public static List<T> LoadActionsByContentId<T>(int contentId) where T : DBWorkflowAction
        {
            // The instance is used only to read T's table and content-column names for the query.
            DBWorkflowAction a = (DBWorkflowAction)typeof(T).GetConstructor(new System.Type[] { }).Invoke(null);

            string sql = string.Format("Select * from {0}v where {1} = {2}", a.TableName, a.ContentColumnName, contentId);

            List<T> list = DB.Load<T>(string.Format(sql, a.TableName), DBLoadSaveLevel.Everything, new object[] { });
            return list;
        }

        public static List<T> LoadActionsByContentToWFId<T>(int contentToWFId) where T : DBWorkflowAction
        {
            DBWorkflowAction a = (DBWorkflowAction)typeof(T).GetConstructor(new System.Type[] { }).Invoke(null);

            // This filters T's view on the content link alone, so it returns content-level actions
            // for that one entry from T's table only.
            string sql = string.Format("Select * from {0}v where ContentToWorkflow_Idn = {1}", a.TableName, contentToWFId);

            List<T> list = DB.Load<T>(string.Format(sql, a.TableName), DBLoadSaveLevel.Everything, new object[] { });
            return list;
        }

        public static void PurgeActionHistory(DateTime? cutOffDate = null)
        {
            foreach (Type type in DBWorkflowAction.ContentTypes)
            {
                DBWorkflowAction a = (DBWorkflowAction)type.GetConstructor(new System.Type[] { }).Invoke(null);
                // This deletes from the base table of every subclass, not from the view. Without a
                // cutoff date, every row is removed; with one, only rows that started before it
                // are removed.
                string sql = string.Format("Delete from {0}", a.TableName);
                if (cutOffDate != null)
                {
                    sql += " where StartDate < ?";
                }
                ((Database.Database)DBCache.db).ExecuteNonQueryP(sql, cutOffDate);
            }
        }


    }
}

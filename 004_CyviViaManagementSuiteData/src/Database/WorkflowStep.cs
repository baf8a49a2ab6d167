using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.Workflow;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>What a workflow keeps beside its columns (the Workflow.BaggageXML column).</summary>
    [Serializable]
    public class WorkflowBaggage
    {
    }

    /// <summary>When content passes a patch step: how success is checked, on which devices, and how much of them.</summary>
    [Serializable]
    public class PatchSuccessCriteria
    {
        public enum VerifyByEnum
        {
            NotDetected = 0,
            PatchInstalledAndNotDetected = 1,
        }

        public enum TargetListTypeEnum
        {
            DALQuery = 0,
            Scope = 1,
            DeviceGroup = 2,
            TaskTargets = 3,
        }

        public VerifyByEnum VerifyBy;
        public TargetListTypeEnum TargetListType;
        /// <summary>The guid of the query, device group or task template, or the scope's name.</summary>
        public string TargetListGuid;
        public int MinimumSuccessRatePercent;
        public bool LimitSampleSize;
        public int SampleSize;
    }

    /// <summary>What a step does with the content that reaches it.</summary>
    [Serializable]
    public class WorkflowStepActions
    {
        /// <summary>The task template a task for the content is cloned from.</summary>
        public string TaskTemplateCloneGuid;
    }

    /// <summary>When content leaves a step.</summary>
    [Serializable]
    public class WorkflowStepExitCriteria
    {
        public PatchSuccessCriteria SuccessCriteria;
    }

    /// <summary>A step of a workflow (WorkflowStep), run in RunOrder; its actions and exit criteria are kept as XML.</summary>
    [Serializable]
    public class DBWorkflowStep : DBSaveable
    {
        [EColumn]
        public int Workflow_Idn;
        [EColumn]
        public string Name;
        [EColumn]
        public int RunOrder;

        public WorkflowStepActions Actions = new WorkflowStepActions();
        public WorkflowStepExitCriteria ExitCriteria = new WorkflowStepExitCriteria();

        [XmlIgnore]
        [EColumn("Actions")]
        protected string ActionsXML
        {
            get { return ObjectCopier.SerializeObjectToString(Actions); }
            set { Actions = string.IsNullOrEmpty(value) ? new WorkflowStepActions() : ObjectCopier.DeserializeObjectFromString<WorkflowStepActions>(value); }
        }

        [XmlIgnore]
        [EColumn("ExitCriteria")]
        protected string ExitCriteriaXML
        {
            get { return ObjectCopier.SerializeObjectToString(ExitCriteria); }
            set { ExitCriteria = string.IsNullOrEmpty(value) ? new WorkflowStepExitCriteria() : ObjectCopier.DeserializeObjectFromString<WorkflowStepExitCriteria>(value); }
        }

        [XmlIgnore]
        public int ID { get; set; } = -1;

        public string TableName
        {
            get { return "WorkflowStep"; }
        }

        public string IDColumnName
        {
            get { return "WorkflowStep_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        public static DBWorkflowStep Find(int id)
        {
            return id > 0 ? DB.LoadWithID<DBWorkflowStep>(DBLoadSaveLevel.Everything, id) : null;
        }

        public static List<DBWorkflowStep> LoadSteps(EWorkflow workflow)
        {
            return DB.Load<DBWorkflowStep>("SELECT * FROM WorkflowStep WHERE Workflow_Idn = ? ORDER BY RunOrder", DBLoadSaveLevel.Everything, workflow.ID);
        }

        /// <summary>Saves the step; audit writes the creation or change to the audit trail. Returns the step's ID.</summary>
        public int Save(bool audit)
        {
            DBWorkflowStep before = Find(ID);
            DB.Save(this);
            if (audit)
            {
                if (before == null)
                    AuditWorkflow.CreateStep(this);
                else if (before.RunOrder != RunOrder)
                    AuditWorkflow.ChangeStepOrder(before, this);
                else
                    AuditWorkflow.EditStep(before, this);
            }
            return ID;
        }

        public static void Delete(int id)
        {
            DBWorkflowStep step = Find(id);
            if (step == null)
                return;
            DB.Delete(step);
            AuditWorkflow.DeleteStep(step);
        }

        /// <summary>Points the step at the template that an import saved under another guid.</summary>
        public void HandleRemappedChildGuids()
        {
            if (!string.IsNullOrEmpty(Actions.TaskTemplateCloneGuid))
                Actions.TaskTemplateCloneGuid = GuidMapper.Lookup(typeof(ETaskTemplate).Name, Actions.TaskTemplateCloneGuid);
        }

        /// <summary>Adds what the step refers to (its task template, the query or scope of its success criteria) to the export.</summary>
        public void BeforeExport(EWorkflow workflow)
        {
            if (!string.IsNullOrEmpty(Actions.TaskTemplateCloneGuid))
                workflow.AddReferencedExportable(Exportable.LoadFromDB(typeof(ETaskTemplate), Actions.TaskTemplateCloneGuid));
            PatchSuccessCriteria c = ExitCriteria.SuccessCriteria;
            if (c == null || string.IsNullOrEmpty(c.TargetListGuid))
                return;
            if (c.TargetListType == PatchSuccessCriteria.TargetListTypeEnum.DALQuery)
                workflow.AddReferencedExportable(Exportable.LoadFromDB(typeof(EQuery), c.TargetListGuid));
            else if (c.TargetListType == PatchSuccessCriteria.TargetListTypeEnum.Scope)
                workflow.AddScopeToReferencedScopeList(c.TargetListGuid);
        }
    }
}

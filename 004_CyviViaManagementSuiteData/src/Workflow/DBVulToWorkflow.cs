/*
 * Binds the workflow content base to the VulToWorkflow table keyed by Vulnerability_Idn, logs
 * through vulnerability action rows, builds a display Name after each load, and renders the
 * current step's success criteria as several lines of labelled text. The description reads the
 * step fresh on each access and resolves the criteria's target list guid to a name through the
 * matching exportable type or the scope list.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    [Serializable]
    public class DBVulToWorkflow : DBContentToWorkflow
    {
        #region Constructors

        public DBVulToWorkflow() : base() { }

        public DBVulToWorkflow(int contentIdn) : base(contentIdn) { }

        #endregion

        #region public member variables and properties

        public override DBWorkflowAction GetNewDBWorkflowActionInstance()
        {
            return new DBVulWorkflowAction();
        }

        [EColumn]
        public int Vulnerability_Idn;

        [EColumn(true)]
        public string Vul_ID;

        [EColumn(true)]
        public string Title;

        [EColumn(true)]
        public string Lang;

        [EColumn(true)]
        public int Type;

        [EColumn(true)]
        public int Status;




        #endregion

        #region Implementation of abstract members from DBContentToWorkflow

        public override string TableName
        {
            get { return "VulToWorkflow"; }
        }

        public override string IDColumnName
        {
            get { return "VulToWorkflow_Idn"; }
        }

        public override int ContentIdn
        {
            get { return this.Vulnerability_Idn; }
            set { this.Vulnerability_Idn = value; }
        }

        /// <summary>
        /// Runs after the base has rebuilt Baggage, so Name is adjusted only once all columns are
        /// filled.
        /// </summary>
        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);

            // With no stored Name, Vul_ID "V1" and Lang "EN" give "V1 (EN)"; a Title "T" then
            // makes it "V1 (EN)- T".
            if (String.IsNullOrEmpty(Name))
                Name = String.Format("{0} ({1})", this.Vul_ID, this.Lang);
            // The title is appended on every load, whether Name came from the row or was just
            // built above.
            if (!String.IsNullOrEmpty(Title))
                Name += String.Format("- {0}", this.Title);
        }



        public override string ContentColumnName
        {
            get { return "Vulnerability_Idn"; }
        }


        /// <summary>
        /// Loads the step on each read; without a step or without SuccessCriteria the labels are
        /// still printed, with empty values and a lone "%" after the minimum rate label.
        /// </summary>
        public override string SuccessRateDescription
        {
            get
            {
                DBWorkflowStep step = DBWorkflowStep.Find(this.WorkflowStep_Idn);
                string targetListInfo = "";
                string targetListType = "";
                string verifyBy = "";
                string minSuccessRate = "";
                bool limitSampleSize = false;
                string wantedSampleSize = "";
                if (step != null && step.ExitCriteria.SuccessCriteria != null)
                {
                    targetListType = this.GetTargetListType(step.ExitCriteria.SuccessCriteria);
                    targetListInfo = this.GetTargetListInfo(step.ExitCriteria.SuccessCriteria);
                    verifyBy = this.GetVerifyBy(step.ExitCriteria.SuccessCriteria);
                    minSuccessRate = step.ExitCriteria.SuccessCriteria.MinimumSuccessRatePercent.ToString();
                    limitSampleSize = step.ExitCriteria.SuccessCriteria.LimitSampleSize;
                    wantedSampleSize = step.ExitCriteria.SuccessCriteria.SampleSize.ToString();
                }

                // Four label-value lines separated by CRLF, the last followed by "%"; a fifth
                // sample size line is added only when LimitSampleSize is set.
                string result = String.Format("{0} {1}\r\n{2} {3}\r\n{4} {5}\r\n{6} {7}%", DataStrings.TextStepSuccessRateTargetListType, targetListType, DataStrings.TextStepSuccessRateTargetList, targetListInfo, DataStrings.TextStepSuccessRateVerifyBy, verifyBy, DataStrings.TextStepSuccessRateMinSuccessRate, minSuccessRate);
                if (limitSampleSize)
                {
                    result += "\r\n" + String.Format("{0} {1}", DataStrings.TextStepSuccessRateTargetSampleSize, wantedSampleSize);
                }

                return result;

            }
        }

        /// <summary>
        /// VerifyBy values other than the two handled ones produce an empty string.
        /// </summary>
        private string GetVerifyBy(PatchSuccessCriteria criteria)
        {
            switch (criteria.VerifyBy)
            {
                case PatchSuccessCriteria.VerifyByEnum.NotDetected:
                    return DataStrings.TextStepSuccessRateVerifyByNotVul;
                case PatchSuccessCriteria.VerifyByEnum.PatchInstalledAndNotDetected:
                    return DataStrings.TextStepSuccessrateVerifyByNotVulPatchInstalled;
            }
            return "";
        }

        private string GetTargetListType(PatchSuccessCriteria criteria)
        {
            switch (criteria.TargetListType)
            {
                case PatchSuccessCriteria.TargetListTypeEnum.DALQuery:
                    return DataStrings.TextStepSuccessRateQuery;
                case PatchSuccessCriteria.TargetListTypeEnum.Scope:
                    return DataStrings.TextStepSuccessRateScope;
                case PatchSuccessCriteria.TargetListTypeEnum.DeviceGroup:
                    return DataStrings.TextStepSuccessRateDeviceGroup;
                case PatchSuccessCriteria.TargetListTypeEnum.TaskTargets:
                    return DataStrings.TextStepSuccessRateTask;
            }
            return "";
        }
        /// <summary>
        /// TargetListGuid is looked up in a different store depending on TargetListType; unhandled
        /// types give an empty string.
        /// </summary>
        private string GetTargetListInfo(PatchSuccessCriteria criteria)
        {
            switch (criteria.TargetListType)
            {
                case PatchSuccessCriteria.TargetListTypeEnum.DALQuery:
                    return GetDALQueryInfo(criteria.TargetListGuid);
                case PatchSuccessCriteria.TargetListTypeEnum.Scope:
                    return GetScopeInfo(criteria.TargetListGuid);
                case PatchSuccessCriteria.TargetListTypeEnum.DeviceGroup:
                    return GetDeviceGroupInfo(criteria.TargetListGuid);
                case PatchSuccessCriteria.TargetListTypeEnum.TaskTargets:
                    return GetTaskTargetInfo(criteria.TargetListGuid);
            }
            return "";
        }


        /// <summary>
        /// Returns the query's name, or an empty string when no item matches the guid.
        /// </summary>
        private string GetDALQueryInfo(string guid)
        {
            EQuery item = (EQuery)Exportable.LoadFromDB(typeof(EQuery), DBLoadSaveLevel.ExportableOnly, guid);
            if (item == null)
                return "";
            return item.Name;
        }
        private string GetDeviceGroupInfo(string guid)
        {
            ECustomGroup item = (ECustomGroup)Exportable.LoadFromDB(typeof(ECustomGroup), DBLoadSaveLevel.ExportableOnly, guid);
            if (item == null)
                return "";
            return item.Name;
        }
        private string GetTaskTargetInfo(string guid)
        {
            ETask item = (ETask)Exportable.LoadFromDB(typeof(ETask), DBLoadSaveLevel.ExportableOnly, guid);
            if (item == null)
                return "";
            return item.Name;
        }
        /// <summary>
        /// Returns the first non-default scope whose Name equals the given string ignoring case,
        /// using the stored casing, or an empty string when none matches.
        /// </summary>
        private string GetScopeInfo(string guid)
        {
            // Fetches the full non-default scope list on every call.
            List<Scope2> scopes = Scope2.GetAllNonDefaultScopes();
            foreach (Scope2 s in scopes)
            {
                if (String.Compare(s.Name, guid, true) == 0)
                    return s.Name;
            }
            return "";
        }


        #endregion



    }
}

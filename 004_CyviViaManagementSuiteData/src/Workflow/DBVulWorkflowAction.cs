/*
 * Represents a workflow action tied to a vulnerability. It gives the base workflow-action class
 * the VulWorkflowAction table, its ID column and the Vulnerability_Idn content column, and it
 * reports its workflow type as Patch. After a row is loaded, it builds a display Name from Vul_ID,
 * Lang and Title.
 */
using System;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    [Serializable]
    public class DBVulWorkflowAction : DBWorkflowAction
    {
        [EColumn]
        public Int32? Vulnerability_Idn;
        public string Name;
        [EColumn(true)]
        public string Vul_ID;
        [EColumn(true)]
        public string Lang;
        [EColumn(true)]
        public string Title;
        [EColumn(true)]
        public Int32 Status;
        [EColumn(true)]
        public Int32 Type;

        public DBVulWorkflowAction():base()
        {
        
        }

        public DBVulWorkflowAction(int ownerID, int workflow_idn, WFActionEnum actionEnum,string detail = "")
            : base(ownerID, workflow_idn, actionEnum, detail)
        {

        }

        public DBVulWorkflowAction(int ownerID, int workflow_idn, int workflowstep_idn, WFActionEnum actionEnum, string detail = "")
            : base(ownerID, workflow_idn, workflowstep_idn, actionEnum, detail)
        {

        }

        /// <summary>
        /// Unlike the base constructor of the same shape, the fourth number is kept as the record
        /// ID rather than as a content ID, so the object starts out tied to an existing row.
        /// </summary>
        public DBVulWorkflowAction(int ownerID, int workflow_idn, int workflowstep_idn, int workflowaction_idn,  WFActionEnum actionEnum, string detail = "")
            : base(ownerID, workflow_idn, workflowstep_idn, actionEnum, detail)
        {
            ID = workflowaction_idn;
        }

        public override string TableName
        {
            get { return "VulWorkflowAction"; }
        }


        public override string IDColumnName
        {
            get { return "VulWorkflowAction_Idn"; }
        }

        public override int ContentIdn
        {
            // A null Vulnerability_Idn reads as 0, which the base class treats as "no content"
            // when it classifies workflow and step actions.
            get
            {
                if (!Vulnerability_Idn.HasValue)
                {
                    return 0; 
                }
                return Vulnerability_Idn.Value;
            }
            set
            {
                Vulnerability_Idn = value;
            }
        }

        public override string ContentColumnName
        {
            get { return "Vulnerability_Idn"; }
        }

        public override string ContentName
        {
            get { return Vul_ID; }
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            // Name is built only when the row supplied none. For example, Vul_ID "V1" and Lang
            // "EN" give "V1 (EN)", and a Title of "Crash" then makes it "V1 (EN)- Crash". With no
            // Vul_ID or Lang, the Title alone becomes the Name.
            if (string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Vul_ID) && !string.IsNullOrEmpty(Lang))
            {
                Name = string.Format("{0} ({1})",Vul_ID,Lang);
            }

            if (!string.IsNullOrEmpty(Title))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    Name = Title;
                }
                else
                {
                    Name += string.Format("- {0}", Title);
                }
            }

        }

        public override WorkflowTypeEnum WorkflowType
        {
            get { return WorkflowTypeEnum.Patch; }
        }

        public static DBVulWorkflowAction Find(int workflowaction_idn)
        {
            return DB.LoadWithID< DBVulWorkflowAction>(DBLoadSaveLevel.Everything, workflowaction_idn);
        }


    }

}

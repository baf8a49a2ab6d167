/*
 * Shows the properties of one RAID controller, read from a provider job that the serverWaitingPage
 * helpers start and check. The first pass sets the title and starts a /DRAC/controllers job for
 * the controller named by the id query parameter. A postback carrying _operation
 * "checkproviderdata", while a job exists, fetches the result through CheckJob. When a document
 * comes back, loadTable appends one HTML row per known child of its first controller element to
 * sbElements. RenderList writes the rows to the response, and it writes nothing when no document
 * has been loaded.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Security.Cryptography;

using CyviVia.WebConsole.Controls;
using CyviVia.ServerInfo.Business;


namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverMS_RaidController.
	/// </summary>
	public class serverMS_RaidController : serverWaitingPage
	{
		#region Declarations
        /// <summary>
        /// setPageTitle assigns this control's title and helpTip from the raid_controller resource
        /// keys.
        /// </summary>
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
        /// <summary>
        /// Row buffer that loadTable fills and RenderList emits. It starts empty for each page
        /// instance.
        /// </summary>
        private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
        private string m_controllerName = string.Empty;
        /// <summary>
        /// Result document from CheckJob. It is only assigned in CheckLocalJob and is read by
        /// loadTable.
        /// </summary>
        System.Xml.XmlDocument m_ProviderDoc;

        protected System.Web.UI.HtmlControls.HtmlInputHidden   _operation;

        #endregion

        #region Properties
        /// <summary>
        /// Controller id from the query string, or an empty string when it is absent. startJob
        /// passes this value as the controllerId parameter of the job URL.
        /// </summary>
        public string id
        {
            get
            {
                if (Request.QueryString["id"] != null)
                {
                    return Request.QueryString["id"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string cidn
        {
            get
            {
                if (Request.QueryString["cidn"] != null)
                {
                    return Request.QueryString["cidn"].ToString();

                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string m
        {
            get
            {
                if (Request.QueryString["m"] != null)
                {
                    return Request.QueryString["m"].ToString();

                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Value of the posted _operation field, or an empty string. Only "checkproviderdata" makes
        /// OnPostBack look for the job result.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                {
                    return Request.Form["_operation"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        #endregion

        protected override int NumberOfCSRFTokensNeeded()
        {
            // Multiple FORM-based submissions on page load: 
            // [1] The progress form
            return 1;
        }

        /// <summary>
        /// Only the first controller element is used; with none, the table stays empty. Each child
        /// below is optional and adds its row only when present, in the order of these checks.
        /// </summary>
        private void loadTable()
        {

            System.Xml.XmlNodeList nodeList=m_ProviderDoc.GetElementsByTagName("controller");

            if (nodeList.Count >0)
            {
                System.Xml.XmlNode node = nodeList[0];
                System.Xml.XmlNode childNode = null;
                             
                // The value goes through HtmlEncode, so a controller name such as a<b is written
                // as a&lt;b and cannot inject markup into the row.
                if((childNode=node.SelectSingleNode("Name"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.Name"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Status"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.Status"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("State"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.State"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                // From here on the labels use raid.controller.* keys, which are camel-case
                // resource names and not the XML element names, for example Slot_ID maps to
                // raid.controller.slotId.
                if((childNode=node.SelectSingleNode("Slot_ID"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.slotId"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Number_of_Channels"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.numOfChannels"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Rebuild_Rate"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.rebuildRate"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Alarm_State"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.alarmState"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Cluster_Mode"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.clusterMode"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("SCSI_Initiator_ID"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.scsiInitiatorId"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Driver_Version"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.driverVer"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Firmware_Version"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.firmwareVer"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                // The minimum required driver and firmware versions are separate rows next to the
                // installed versions above, so the reader can compare them side by side.
                if((childNode=node.SelectSingleNode("Minimum_Required_Driver_Version"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.minDriverVer"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Minimum_Required_Firmware_Version"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.controller.minFirmwareVer"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

            }
        }

        public void RenderList()
		{
            // Writes the accumulated rows to the output at the point of the call instead of
            // returning them.
            Response.Write(sbElements.ToString());
		}

        protected void startJob()
        {
            // The interval is assigned before the job starts so the base has it when the job
            // begins.
            Waiting_RefreshInterval = 2000;
            // Only the id parameter is escaped into the URL. For example, id "1" with language
            // "en" gives /DRAC/controllers?controllerId=1&lang=en, and a missing id gives an empty
            // controllerId value.
            Waiting_StartJob("/DRAC/controllers?controllerId=" + Uri.EscapeDataString(id) + "&lang=" + this.Language);
        }

        protected void CheckLocalJob()
        {
            // A null result means nothing is loaded yet, so the page renders without table rows in
            // this response.
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc!=null)
            {
                // pageInit runs only after m_ProviderDoc is known to be non-null, which loadTable
                // needs.
                this.pageInit();
            }
        }
		#region Methods
        protected override void OnRequest()
        {
            base.OnRequest();
            setPageTitle();
            // Each call of this hook starts a fresh job through startJob after the title is set.
            this.startJob();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            // The poll happens only when the base reports an existing job and the form asked for
            // this operation. Any other posted value does nothing beyond the base handling.
            if (this.Waiting_JobExists == true && (this.Operation=="checkproviderdata"))
            {
                this.CheckLocalJob();
            }
        }

		public void pageInit()
		{
            // The title is set again alongside the table, so the response that carries the data
            // also has the localized heading.
            setPageTitle();
            loadTable();
        }

        public void setPageTitle()
        {
            pagetitle.title = SecurePage.GetString("pagetitle.raid_controller");
            pagetitle.helpTip = SecurePage.GetString("pagetitle.raid_controller.tip");
        }
		#endregion

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{

		}

		#endregion

    }
}

/*
 * Shows the details of one physical RAID disk, loaded from a provider job run through
 * serverWaitingPage. The first pass sets the title and starts a /DRAC/arraydisks job that
 * identifies the disk by controller, channel, enclosure and disk id taken from the query string. A
 * postback with _operation "checkproviderdata", while a job exists, calls CheckJob. A returned
 * XmlDocument is read by loadTable, which turns the first disk element into label/value rows in
 * sbElements. RenderList writes those rows to the response and writes nothing when no result was
 * loaded.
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
	/// Summary description for serverMS_RaidDisk.
	/// </summary>
    public class serverMS_RaidDisk : serverWaitingPage
	{
		#region Declarations
        /// <summary>
        /// The title and helpTip of this control are set from the raid_disk resource keys in
        /// setPageTitle.
        /// </summary>
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
        /// <summary>
        /// Collects the HTML rows for the disk table; loadTable appends to it and RenderList writes
        /// it out.
        /// </summary>
        private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
        private string m_controllerName = string.Empty;
        /// <summary>
        /// Set only from CheckJob in CheckLocalJob. loadTable relies on it being non-null.
        /// </summary>
        System.Xml.XmlDocument m_ProviderDoc;

        protected System.Web.UI.HtmlControls.HtmlInputHidden   _operation;

        #endregion

        #region Properties
        /// <summary>
        /// Disk id from the query string, sent as diskId in the job URL. An absent parameter gives
        /// an empty string, not null.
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

        /// <summary>
        /// Enclosure id for the job URL. Like the other id properties, it falls back to an empty
        /// string.
        /// </summary>
        public string enclosureId
        {
            get
            {
                if (Request.QueryString["enclosureId"] != null)
                {
                    return Request.QueryString["enclosureId"].ToString();

                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Channel id for the job URL, or an empty string when the parameter is absent.
        /// </summary>
        public string channelId
        {
            get
            {
                if (Request.QueryString["channelId"] != null)
                {
                    return Request.QueryString["channelId"].ToString();

                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Controller id for the job URL, or an empty string when the parameter is absent.
        /// </summary>
        public string controllerId
        {
            get
            {
                if (Request.QueryString["controllerId"] != null)
                {
                    return Request.QueryString["controllerId"].ToString();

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
        /// Posted _operation value. It must equal "checkproviderdata" for OnPostBack to fetch the
        /// job result, and a missing field gives an empty string.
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
        /// Reads the first disk element only; if there is none, no rows are produced. Each known
        /// child adds one row in the order of the checks below, and a child missing from the XML
        /// adds nothing.
        /// </summary>
        private void loadTable()
        {

            System.Xml.XmlNodeList nodeList=m_ProviderDoc.GetElementsByTagName("disk");

            if (nodeList.Count >0)
            {
                System.Xml.XmlNode node = nodeList[0];
                System.Xml.XmlNode childNode = null;
                             
                // Name, Status and State use the shared raid.* label keys. The remaining rows use
                // raid.disk.* keys named after the XML elements.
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

                if((childNode=node.SelectSingleNode("Progress"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Progress"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Capacity"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Capacity"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                // Used and available RAID space are separate elements, and each row shows the
                // provider's text as-is without any arithmetic.
                if((childNode=node.SelectSingleNode("Used_RAID_Disk_Space"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Used_RAID_Disk_Space"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Available_RAID_Disk_Space"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Available_RAID_Disk_Space"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                // Hot_Spare is shown as the provider sent it. No flag is interpreted here.
                if((childNode=node.SelectSingleNode("Hot_Spare"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Hot_Spare"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Product_ID"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Product_ID"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Revision"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Revision"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Vendor_ID"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.disk.Vendor_ID"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }
            }
        }

        public void RenderList()
		{
            // Emits the rows directly into the response at the point where it is called.
            Response.Write(sbElements.ToString());
		}

        protected void startJob()
        {
            // Assigned before the job starts so the base has the interval when the job begins.
            Waiting_RefreshInterval = 2000;
            // All four ids are escaped before they are joined. For example, controllerId "0",
            // channelId "1", enclosureId absent, id "3" and language "en" give
            // /DRAC/arraydisks?controllerId=0&channelId=1&enclosureId=&diskId=3&lang=en.
            Waiting_StartJob("/DRAC/arraydisks?controllerId=" + Uri.EscapeDataString(controllerId) + "&channelId=" + Uri.EscapeDataString(channelId) + "&enclosureId=" + Uri.EscapeDataString(enclosureId) + "&diskId=" + Uri.EscapeDataString(id) + "&lang=" + this.Language);
        }

        protected void CheckLocalJob()
        {
            // A null result skips pageInit, so the table stays empty for this response.
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc!=null)
            {
                this.pageInit();
            }
        }
		#region Methods
        protected override void OnRequest()
        {
            base.OnRequest();
            setPageTitle();
            // The job starts after the title is set, and each call of this hook issues a new job
            // request.
            this.startJob();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            // Fetching happens only when both a job exists and the posted operation asks for it.
            if (this.Waiting_JobExists == true && (this.Operation=="checkproviderdata"))
            {
                this.CheckLocalJob();
            }
        }

		/// <summary>
		/// Needs m_ProviderDoc to be set, because loadTable calls GetElementsByTagName on it
		/// without a null check.
		/// </summary>
		public void pageInit()
		{
            setPageTitle();
            loadTable();
        }

        public void setPageTitle()
        {
            pagetitle.title = SecurePage.GetString("pagetitle.raid_disk");
            pagetitle.helpTip = SecurePage.GetString("pagetitle.raid_disk.tip");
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

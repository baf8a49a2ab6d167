/*
 * Shows the properties of one RAID virtual array as two-column HTML rows, using the job helpers of
 * serverWaitingPage. OnRequest sets the title and starts a provider job whose URL carries the
 * controller id, the array id and the page language. A later postback whose _operation field is
 * "checkproviderdata", while the base reports that a job exists, calls CheckJob. A non-null
 * XmlDocument is stored in m_ProviderDoc, and pageInit turns its first array element into rows in
 * sbElements. RenderList then writes those rows to the response, so until a result has been loaded
 * it writes nothing.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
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
	/// Summary description for serverMS_RaidArrays.
	/// </summary>
	public class serverMS_RaidArrays : serverWaitingPage
	{
		#region Declarations
        /// <summary>
        /// setPageTitle fills the title and helpTip of this control from localized resource
        /// strings.
        /// </summary>
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
        /// <summary>
        /// Holds the table rows built by loadTable; RenderList writes its contents unchanged.
        /// </summary>
        private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
        private string m_controllerName = string.Empty;
        /// <summary>
        /// Provider result returned by CheckJob. loadTable reads it without a null check, so it
        /// must be set first, which CheckLocalJob makes sure of before it calls pageInit.
        /// </summary>
        System.Xml.XmlDocument m_ProviderDoc;

        protected System.Web.UI.HtmlControls.HtmlInputHidden   _operation;

        #endregion

        #region Properties
        /// <summary>
        /// Array id from the query string, or an empty string when the parameter is absent, so
        /// callers never get null. startJob sends it as arrayId.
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
        /// Controller id used in the job URL. A missing parameter gives an empty string, which
        /// escapes to an empty controllerId value.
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
        /// Posted value of the _operation hidden field. OnPostBack compares it with
        /// "checkproviderdata" to decide whether to poll. An absent field gives an empty string,
        /// which never matches.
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
        /// Reads only the first element named array, even if the document holds several; with none,
        /// no rows are added. Rows come out in the fixed order of the checks below, not in the
        /// order of the children in the XML, and a missing child skips its row.
        /// </summary>
        private void loadTable()
        {

            System.Xml.XmlNodeList nodeList=m_ProviderDoc.GetElementsByTagName("array");

            if (nodeList.Count >0)
            {
                System.Xml.XmlNode node = nodeList[0];
                System.Xml.XmlNode childNode = null;
                             
                // SelectSingleNode with a bare name matches a direct child element. So
                // <array><Size>10</Size><Name>vd0</Name></array> gives a Name row followed by a
                // Size row.
                if((childNode=node.SelectSingleNode("Name"))!=null)
                {
                    // Values go into the HTML as HTML-encoded InnerText.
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
                    // From Progress onward the labels use raid.array.* keys, while Name, Status
                    // and State use the shared raid.* keys that the controller and disk pages also
                    // use.
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Progress"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Layout"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Layout"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Size"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Size"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Device_Name"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Device_Name"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Read_Policy"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Read_Policy"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Write_Policy"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Write_Policy"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Cache_Policy"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Cache_Policy"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }

                if((childNode=node.SelectSingleNode("Stripe_Size"))!=null)
                {
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n",SecurePage.GetString("raid.array.Stripe_Size"),HttpUtility.HtmlEncode(childNode.InnerText));                    
                }
            }
        }

        public void RenderList()
		{
            // Writes straight to Response instead of returning a string, so the rows appear
            // wherever this call sits in the rendered output.
            Response.Write(sbElements.ToString());
		}

        protected void startJob()
        {
            // Set before Waiting_StartJob so the base has the interval when the job begins.
            Waiting_RefreshInterval = 2000;
            // Each id is escaped with Uri.EscapeDataString. For example, controllerId "0", id "1"
            // and language "en" give /DRAC/virtualdisks?controllerId=0&arrayId=1&lang=en, and an
            // id that contains & becomes %26 instead of splitting the query.
            Waiting_StartJob("/DRAC/virtualdisks?controllerId=" + Uri.EscapeDataString(controllerId) + "&arrayId=" + Uri.EscapeDataString(id) + "&lang=" + this.Language);
        }

        protected void CheckLocalJob()
        {
            // When CheckJob returns null, pageInit is skipped and sbElements stays empty, so
            // RenderList writes nothing for this response.
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc!=null)
            {
                this.pageInit();
            }
        }
		#region Methods
        protected override void OnRequest()
        {
            // The base hook runs before the title is set and the job is started.
            base.OnRequest();
            setPageTitle();
            // Each run of this hook starts a new job request through startJob.
            this.startJob();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            // Both conditions must hold. Without a job there is nothing to check, and any other
            // posted operation leaves the table empty.
            if (this.Waiting_JobExists == true && (this.Operation=="checkproviderdata"))
            {
                this.CheckLocalJob();
            }
        }

		/// <summary>
		/// Precondition: m_ProviderDoc must be non-null, because loadTable dereferences it
		/// directly.
		/// </summary>
		public void pageInit()
		{
            setPageTitle();
            loadTable();
        }

        public void setPageTitle()
        {
            // The title and tip come from the pagetitle.raid_array keys through
            // SecurePage.GetString.
            pagetitle.title = SecurePage.GetString("pagetitle.raid_array");
            pagetitle.helpTip = SecurePage.GetString("pagetitle.raid_array.tip");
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

/*
 * Shows the details of one RAID enclosure as two-column HTML table rows, filled from the result of
 * a background provider job. On the first request, OnRequest sets the page title and starts a job
 * for "/DRAC/enclosures", passing the controllerId, id and Language values as query parameters.
 * Later postbacks with the operation "checkproviderdata" poll that job through CheckLocalJob. When
 * a result document arrives, pageInit resets the title and loadTable appends the rows to
 * sbElements. RenderList writes sbElements to the response, so the table stays empty until the job
 * result has been loaded during the same request.
 */
namespace CyviVia.ServerInfo.UI
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
    using System.Xml;
    using System.Text;
	using CyviVia.WebConsole.Controls;

	/// <summary>
	/// Summary description for serverMS_RaidEnclosure.
	/// </summary>
	public class serverMS_RaidEnclosure : serverWaitingPage
	{
        /// <summary>
        /// The title control is created here rather than declared only; setPageTitle fills its
        /// title and help tip from resource strings.
        /// </summary>
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
		/// <summary>
		/// The hidden field carries the operation name that the client posts back; the Operation
		/// property reads it from the form.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputHidden _operation;
        
        /// <summary>
        /// Collects the table rows built by loadTable for RenderList. The page object is created
        /// per request, so the builder starts empty on each request.
        /// </summary>
        StringBuilder sbElements = new StringBuilder();
        string m_controllerName = string.Empty;
		
        //Member
        private XmlDocument m_ProviderDoc;

		/// <summary>
		/// Enclosure identifier from the query string, or an empty string when absent; startJob
		/// sends it as the enclosureId parameter.
		/// </summary>
		public string id
		{
			get
			{
				if (Request.QueryString["id"] != null)
					return Request.QueryString["id"].ToString();
				return string.Empty;
			}
		}
		
		/// <summary>
		/// Controller identifier from the query string, or an empty string when absent; startJob
		/// sends it as the controllerId parameter.
		/// </summary>
		public string controllerId
		{
			get
			{
				if (Request.QueryString["controllerId"] != null)
					return Request.QueryString["controllerId"].ToString();
				return string.Empty;
			}
		}
		public string cidn
		{
			get
			{
				if (Request.QueryString["cidn"] != null)
					return Request.QueryString["cidn"].ToString();
				return string.Empty;
			}
		}
		public string m
		{
			get
			{
				if (Request.QueryString["m"] != null)
					return Request.QueryString["m"].ToString();
				return string.Empty;
			}
		}

        /// <summary>
        /// Posted value of the "_operation" field, or an empty string when it is not in the form;
        /// OnPostBack compares it with "checkproviderdata".
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                    return Request.Form["_operation"].ToString();
                return string.Empty;
            }
        }

        /// <summary>
        /// Overrides the base page's count of CSRF tokens for this page, asking for one.
        /// </summary>
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        /// <summary>
        /// Uses only the first "enclosure" element in the document. Each known child element (Name,
        /// Status, State, Channel and so on) adds one row: a localized label cell and the
        /// HTML-encoded text. A missing child adds no row, so an enclosure with only Name and
        /// Status gives exactly two rows, in the fixed order below. No enclosure element means no
        /// rows at all.
        /// </summary>
        private void loadTable()
        {
            // GetElementsByTagName matches at any depth, so the enclosure element does not have to
            // be the document root.
            XmlNodeList enclosures = m_ProviderDoc.GetElementsByTagName("enclosure");
            
            if (enclosures.Count > 0)
            {
                XmlNode enclosure = enclosures[0];
                XmlNode node = null;
                // The assignment inside the condition reuses one variable for every field and
                // skips the row when SelectSingleNode finds no such child.
                if ((node = enclosure.SelectSingleNode("Name")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.Name"), HttpUtility.HtmlEncode(node.InnerText));
                if ((node = enclosure.SelectSingleNode("Status")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.Status"), HttpUtility.HtmlEncode(node.InnerText));
                if ((node = enclosure.SelectSingleNode("State")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.State"), HttpUtility.HtmlEncode(node.InnerText));
                // CR7126
                // Channel
                if ((node = enclosure.SelectSingleNode("Channel")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Channel"), HttpUtility.HtmlEncode(node.InnerText));
                // Target ID
                if ((node = enclosure.SelectSingleNode("Target_ID")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Target_ID"), HttpUtility.HtmlEncode(node.InnerText));
                // Configuration
                if ((node = enclosure.SelectSingleNode("Configuration")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Configuration"), HttpUtility.HtmlEncode(node.InnerText));
                // Firmware_Version
                if ((node = enclosure.SelectSingleNode("Firmware_Version")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Firmware_Version"), HttpUtility.HtmlEncode(node.InnerText));
                // Service_Tag
                if ((node = enclosure.SelectSingleNode("Service_Tag")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Service_Tag"), HttpUtility.HtmlEncode(node.InnerText));
                // Asset_Tag
                if ((node = enclosure.SelectSingleNode("Asset_Tag")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Asset_Tag"), HttpUtility.HtmlEncode(node.InnerText));
                // Asset_Name
                if ((node = enclosure.SelectSingleNode("Asset_Name")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Asset_Name"), HttpUtility.HtmlEncode(node.InnerText));
                // Backplane_Part_Number
                if ((node = enclosure.SelectSingleNode("Backplane_Part_Number")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Backplane_Part_Number"), HttpUtility.HtmlEncode(node.InnerText));
                // Split_Bus_Part_Number
                if ((node = enclosure.SelectSingleNode("Split_Bus_Part_Number")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Split_Bus_Part_Number"), HttpUtility.HtmlEncode(node.InnerText));
                // SCSI_Rate
                if ((node = enclosure.SelectSingleNode("SCSI_Rate")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.SCSI_Rate"), HttpUtility.HtmlEncode(node.InnerText));
                // Enclosure_Alarm
                if ((node = enclosure.SelectSingleNode("Enclosure_Alarm")) != null)
                    sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", SecurePage.GetString("raid.enclosure.Enclosure_Alarm"), HttpUtility.HtmlEncode(node.InnerText));
               
            }
        }

        /// <summary>
        /// Writes directly to the response instead of returning a string. It must run after
        /// loadTable in the same request, or it writes nothing.
        /// </summary>
        public void RenderList()
		{
			Response.Write(sbElements.ToString());
		}

        protected void startJob()
        {
            Waiting_RefreshInterval = 2000;
            // Each value is URL-encoded, so characters such as & or = in an id cannot split the
            // query. For example, an id of "0:1" is sent as "0%3a1".
            Waiting_StartJob("/DRAC/enclosures?controllerId=" + HttpUtility.UrlEncode(controllerId) + "&enclosureId=" + HttpUtility.UrlEncode(id) + "&lang=" + HttpUtility.UrlEncode(Language));
        }

        protected void CheckLocalJob()
        {
            // A null result means the job is not finished. In that case neither the title nor the
            // table is built for this postback.
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc != null)
            {
                pageInit();
            }
        }

		/// <summary>
		/// The first load only starts the job. No rows exist yet, because the table is built later
		/// on a "checkproviderdata" postback.
		/// </summary>
		protected override void OnRequest()
		{
			base.OnRequest();
			setPageTitle();
			startJob();
		}

        protected override void OnPostBack()
        {
            base.OnPostBack();
            // Both conditions must hold. Any other postback, or one without a running job, leaves
            // the table empty.
            if (Waiting_JobExists && Operation == "checkproviderdata")
            {
                CheckLocalJob();
            }
        }

        /// <summary>
        /// Sets the title again, because postbacks do not pass through OnRequest, where the title
        /// was first set.
        /// </summary>
        public void pageInit()
        {
            setPageTitle();
			loadTable();
        }

		public void setPageTitle()
		{
			pagetitle.title = SecurePage.GetString("pagetitle.raid_enclosure");
			pagetitle.helpTip = SecurePage.GetString("pagetitle.raid_enclosure.tip");

		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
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

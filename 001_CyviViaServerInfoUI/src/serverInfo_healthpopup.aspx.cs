/*
 * Shows a popup that lists the health alerts for one server as rows of an HTML table. Localize
 * reads the server name, the server ID and the health button from the query string, and it writes
 * the header row into the shared sbElements buffer before any data row is added. An initial
 * request that carries a button value starts an alert-log job. Later postbacks either poll that
 * job or start a health job. Only postbacks call RenderPage, which turns the job's XML into rows,
 * and the page markup reads the result through RenderList and the public properties.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Text;
using System.Resources;
using System.Data;

using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.ClientComm;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ServerInfo.UI
{
	public class serverInfo_healthpopup : serverWaitingPage
	{
        /// <summary>
        /// Holds the XML that CheckJob returned on a poll. It stays null on the initial request and
        /// on any postback where no job result was read, and in that case RenderPage adds no data
        /// rows.
        /// </summary>
        private XmlDocument m_ProviderDoc = null;
        protected CyviVia.WebConsole.Controls.DialogHelp dh1;

        private string sTitle = string.Empty;
        private string sHealthButton = string.Empty;
		private string sServerName = string.Empty;
		private string sServerID = string.Empty;
        /// <summary>
        /// Collects the table markup for RenderList: first the header row from Localize, then one
        /// row per alert from RenderPage.
        /// </summary>
        private StringBuilder sbElements = new StringBuilder();

        public string DialogTitle
        {
            get
            {
                return sTitle;
            }
        }

        /// <summary>
        /// Reads the posted hidden field _operation. When the field is absent the result is an
        /// empty string, so neither operation branch in OnPostBack runs.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                {
                    return Request.Form["_operation"].ToString();
                }

                return string.Empty;
            }
        }

		public string DeviceName
		{
			get
			{
                return sServerName;
			}
		}

		public string CIDN
		{
			get
			{
                return sServerID;
			}
		}

		/// <summary>
		/// Asks the base page for a single CSRF token for this dialog's postbacks.
		/// </summary>
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		protected override void OnRequest()
		{
			base.OnRequest();

			// Localize has to run before the test below, because it is what fills sHealthButton
			// from the query string.
			Localize();

			if (sHealthButton != string.Empty)
			{
                // The job path carries the page language, the trimmed button name and a fixed
                // window of ten entries starting at index 1.
                string strJobOperation = string.Format("/alerts/log?lang={0}&index=1&count=10&button={1}", this.Language, sHealthButton);

                this.Waiting_StartJob(strJobOperation);
			}
		}

		protected override void OnPostBack()
		{                       
			base.OnPostBack();

			Localize();

			// checkproviderdata only polls a job that already exists; it never starts one.
			if (Operation == "checkproviderdata")
            {
                if(Waiting_JobExists == true)
                {
                    CheckLocalJob();
                }                
			}

			// refresh starts the health job when no job exists and otherwise polls the running
			// one.
			if (Operation == "refresh") 
			{
				if(Waiting_JobExists == false) 
				{
					StartJob();
				} 
				else 
				{
                    CheckLocalJob();
				}				
			}

			// Runs on every postback, whatever the operation. When no job result was read, it
			// appends nothing after the header row.
			RenderPage();
		}

        private void Localize()
        {
            sTitle = SecurePage.GetString("serverInfo_healthpopup.title");

            sHealthButton = Request.QueryString["button"] != null ? Request.QueryString["button"] : string.Empty;
            // Removes every occurrence of icon_, so a value such as icon_X becomes X before it
            // goes into the job path.
            sHealthButton = sHealthButton.Replace("icon_", "");

            sServerName = Request.QueryString["m"] != null ? Request.QueryString["m"].ToString() : string.Empty;
            sServerID = Request.QueryString["cidn"] != null ? Request.QueryString["cidn"].ToString() : string.Empty;

            // The header row is appended here, so it always comes before the data rows that
            // RenderPage adds later in the same request.
            sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td class=tblHdr>{1}</td><td class=tblHdr>{2}</td></tr>\n", new object[] {
                                                                                                                                   SecurePage.GetString("serverInfo_healthpopup.col1"),
                                                                                                                                   SecurePage.GetString("serverInfo_healthpopup.col2"),
                                                                                                                                   SecurePage.GetString("serverInfo_healthpopup.col3"),
                                                                                                                                   });

            // The localized base URL is a format string, and its placeholder receives the help
            // topic name.
            dh1.HelpTopic = string.Format(GetL10nString("HelpCenter.BaseURL"), "hlp_server_system_information");
        }

        protected void StartJob()
        {
            Waiting_RefreshInterval = 1000; /* 1 second */

            this.Waiting_StartJob("/health");
        }

        protected void CheckLocalJob()
        {
            // The result of CheckJob replaces any earlier document, and RenderPage then reads
            // whatever this field holds.
            m_ProviderDoc = CheckJob();
        }

		private bool RenderPage()
		{
			// Returns true only when the document has an LDPROV/alerts node and every alert was
			// written without an XmlException; in every other case it returns false.
			if (m_ProviderDoc != null)
			{	
				// Render the data		 
				string xpQuery = "//LDPROV/alerts";
                
				XmlNode xn = m_ProviderDoc.SelectSingleNode(xpQuery);
				if (xn != null)
				{  
					// Create the alerts Xml doc
					XmlDocument reportsDoc = new XmlDocument();
					// The alerts node is copied into its own document, so the //alert search below
					// covers only that subtree and not the whole provider reply.
					reportsDoc.LoadXml(xn.OuterXml);

					try
					{
						foreach(XmlNode node in reportsDoc.SelectNodes("//alert"))
						{
                            // The render text and the name are HTML-encoded. A missing element
                            // becomes the &nbsp; placeholder.
                            string sAlertRender = node.SelectSingleNode("alert_render") != null ? HttpUtility.HtmlEncode(node.SelectSingleNode("alert_render").InnerText) : "&nbsp;";
							string sName = node.SelectSingleNode("alert_name") != null ? HttpUtility.HtmlEncode(node.SelectSingleNode("alert_name").InnerText) : "&nbsp;";
                            // A missing state counts as 0. The number is then replaced by whatever
                            // m_Info.getStatusIcon returns for it, and that value fills the first
                            // cell.
                            string sState = node.SelectSingleNode("alert_state") != null ? node.SelectSingleNode("alert_state").InnerText : "0";
                            sState = m_Info.getStatusIcon(Convert.ToInt32(sState));
                            string sTime = node.SelectSingleNode("alert_localTime") != null ? node.SelectSingleNode("alert_localTime").InnerText : "&nbsp;";

                            string sDesc = sAlertRender;
                            // The name is used only when alert_render is missing. An alert_render
                            // element with empty text encodes to an empty string, so the
                            // description stays blank.
                            if (sDesc == "&nbsp;")
                            {
                                sDesc = sName;
                            }

							sbElements.AppendFormat("<tr><td class=itemNot>{0}</td><td class=listItem>{1}</td><td class=listItem>{2}</td></tr>\n", new object[] {
                                                                                                                                                      sState,
                                                                                                                                                      sDesc,
																													                          sTime,
                                                                                                                                                        }
                                                                                                                                                        );															
						}
					}
					catch(XmlException ex)
					{
						// The exception message goes to debugMessage and the method stops. Any
						// rows already appended stay in the buffer.
						debugMessage(ex.Message);
						return false;
					}

					return true;
				}
			}

			return false;
		}

        public string RenderList()
        {
            return sbElements.ToString();
        }


        #region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{			
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
	}
}

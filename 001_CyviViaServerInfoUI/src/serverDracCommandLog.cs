/*
 * Lists a command log from the /DRAC/cmdlog provider, one page at a time. Every request and
 * postback adds the five localized list columns, sets the title, sets the provider query string to
 * the current language, and switches pShell to that provider to read its document. A "status"
 * element in the document turns into a localized error message and no rows are built. Otherwise
 * renderLogData writes HTML rows for the current page into sbElements, which WriteListRows sends
 * to the response. The Paginate2 control supplies the start index and page size and receives the
 * total and the number of rows shown.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using CyviVia.WebConsole.Controls;
using System.Xml;


namespace CyviVia.ServerInfo.UI
{
	public class serverDracCommandLog : MonitorPage
	{
        #region Controls
        protected CyviVia.WebConsole.Controls.PageTitle pt1 = new PageTitle();
        protected CyviVia.WebConsole.Controls.LDListHeader	_ListHdr;
        protected CyviVia.WebConsole.Controls.Paginate2 pg1;
        #endregion

        /// <summary>
        /// Collects the row HTML built by renderLogData for this request. It stays empty when there
        /// is an error or no document, so WriteListRows then writes nothing.
        /// </summary>
        private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
        protected XmlDocument m_providerDoc;
        /// <summary>
        /// Empty unless displayErrorsInLogIfAny found a status element in the provider document.
        /// </summary>
        protected string m_strError = string.Empty;

        public string action 
        {
	        get
	        {
		        if(Request.Form["action"] !=null)
			        return Request.Form["action"].ToString();
		        
		        return String.Empty;
	        }
        }
        public string ErrorMessage
        {
            get { return m_strError; }
            set { m_strError = value; }
        }
        #region Overrides
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        /// <summary>
        /// Sorting is turned off, so rows appear in the order the provider's LogEntry elements are
        /// listed.
        /// </summary>
        protected override void SetPageProperties()
        {
            base.SetPageProperties();
	        _ListHdr.Sortable = false;
        }

        protected override void OnRequest()
        {
            base.OnRequest();
            Localization();
            GetListItems();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            Localization();
            GetListItems();
        }
        #endregion
        /// <summary>
        /// Only the first status element counts, and its text completes the resource key: a status
        /// of "3" looks up drac.log.status.3. Returning true tells GetListItems to skip rendering.
        /// </summary>
        private bool displayErrorsInLogIfAny()
        {
            XmlNodeList list = m_providerDoc.GetElementsByTagName("status");
            m_strError = string.Empty;
            if (list != null && list.Count > 0)
            {
                m_strError = SecurePage.GetString("drac.log.status." + list[0].InnerText);
                return true;
            }
            return false;
        }

        private bool GetListItems()
        {
            // The language query string is set before the provider switch and the ProviderData
            // read that follow.
            m_Info.ProviderInterface.queryString = "language=" + m_Info.Language_;
            pShell.ChangeProvider("/DRAC/cmdlog");
            m_providerDoc = pShell.ProviderData;
            if (m_providerDoc != null)
            {
                if(!displayErrorsInLogIfAny())
                {
                    renderLogData ();
                    return true;
                }
            }
            else
            {
                // With no document the paginator total is set to 0. With an error status the total
                // is left unchanged.
                pg1.total = 0;
            }
            return false;
        }

        protected void renderLogData()
        {
            XmlNodeList nl;
            nl = m_providerDoc.GetElementsByTagName("LogEntry");
            string sTime;
            string sComputerName;
            string sUser;
            string sSource;
            string sDescription;

            XmlNode node;

            int iRowsDisplayed = 0;

            // The total counts all entries, while the loop covers only the window starting at
            // TOPIndex. With 45 entries, 20 per page and TOPIndex 40, it emits entries 40 to 44,
            // and DisplayCount becomes 5.
            pg1.total = nl.Count;
            
            for (int i = pg1.TOPIndex; i < pg1.ItemsPerPage + pg1.TOPIndex; i++)
            {
                if (i >= nl.Count)
                    break;
                
                node = nl[i];
                // Each LogEntry must contain DateTime, ComputerName, UserInfo, Source and
                // Description children. SelectSingleNode returns null for a missing one, and the
                // InnerText access then throws.
                sTime = node.SelectSingleNode("DateTime").InnerText;
                sComputerName = node.SelectSingleNode("ComputerName").InnerText;
                sUser = node.SelectSingleNode("UserInfo").InnerText;
                sSource = node.SelectSingleNode("Source").InnerText;
                sDescription = "";
               
                XmlNodeList nlDes;
                XmlNode ndeDes;
                nlDes =node.SelectSingleNode("Description").ChildNodes;
                // Only Parameter children contribute, each as name=value. A ";" follows whenever
                // another child comes after it, so parameters a=1 and b=2 give "a=1;b=2".
                for (int j = 0; j < nlDes.Count;j++)
                {
                    ndeDes=nlDes.Item(j);
                    if (ndeDes.Name == "Parameter")
                    {
                        sDescription+= ndeDes.Attributes["name"].Value + "=" + ndeDes.Attributes["value"].Value;
                        if (nlDes.Count > j + 1)
                            sDescription += ";";
                    }
                }
                sbElements.Append("<tr>");

                // Every value is HTML-encoded once and used both as the value attribute and as the
                // cell text.
                sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(sTime));
                sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(sComputerName));
                sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(sUser));
                sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(sSource));
                sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(sDescription));

                sbElements.Append("</tr>\n");

                iRowsDisplayed++;
            }
            pg1.DisplayCount = iRowsDisplayed;
        }
        protected void localizeTables()
        {
            // The column order here must match the cell order written in renderLogData.
            _ListHdr.AddColumn("date", SecurePage.GetString("drac.log.command.date"));
            _ListHdr.AddColumn("computer", SecurePage.GetString("drac.log.command.computerName"));
            _ListHdr.AddColumn("user", SecurePage.GetString("drac.log.command.user"));
            _ListHdr.AddColumn("source", SecurePage.GetString("drac.log.command.source"));
            _ListHdr.AddColumn("description", SecurePage.GetString("drac.log.command.description"));

        }
        protected void Localization()
        {
	        localizeTables();
            if (pt1 != null)
                setPageTitleHelp();
        }
        public void setPageTitleHelp()
        {
            pt1.title = SecurePage.GetString("pagetitle.commandLog.drac");
            pt1.helpTip = SecurePage.GetString("pagetitle.commandLog.drac.tip");
        }
        /// <summary>
        /// Writes the accumulated row HTML as is. The cells were already encoded while the rows
        /// were built.
        /// </summary>
        public void WriteListRows()
        {
	        Response.Write(sbElements.ToString());
        }
		#region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            base.OnInit(e);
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

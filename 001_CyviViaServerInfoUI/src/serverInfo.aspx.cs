/*
 * Server information page that adds log links to the m_logTable popdown just before rendering.
 * pageInit gives m_logIcon a default localized icon path when none is set. addLogOptions then
 * picks four UNIX logs or three Windows event logs by ServerType and calls addOptionRow for each.
 * addOptionRow builds an icon cell from logIcon and a link cell that opens serverLogs.aspx in the
 * servercore frame.
 */
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CyviVia.ServerInfo.UI 
{
	public class serverInfo : MonitorPage 
	{
		protected PopdownTable m_otherTable;
        protected PopdownTable m_logTable;
		/// <summary>
		/// Per page instance, so each request has its own icon path.
		/// </summary>
		public string m_logIcon;


        public void pageInit()
        {
            // Keeps any icon that is already assigned; only a null field gets the default.
            if (m_logIcon == null)
            {
                m_logIcon = SecurePage.GetString(@"img.menu.logs");
            }
        }

		protected override void OnRequest()
		{
			debugMessage("serverMemory() OnRequest()");

			base.OnRequest();

			pageInit();
		}

		protected override void OnPostBack()
		{
			debugMessage("serverMemory() OnPostBack()");

			base.OnPostBack();

			pageInit();
		}

       
		/// <summary>
		/// The setter lets addLogOptions swap the icon between rows.
		/// </summary>
		public string logIcon
		{
			get { return m_logIcon; }
			set { m_logIcon = value; }
		}

        protected void addLogOptions()
        {
            // Only the exact value UNIX takes this branch, and its four rows all reuse the icon
            // that pageInit set.
            if (this.ServerType == "UNIX")
            {
                this.addOptionRow(SecurePage.GetString(@"info.other.systemlogs"), "messages", SecurePage.GetString(@"info.other.systemlogsdesc"));
                this.addOptionRow(SecurePage.GetString(@"info.other.maillogs"), "maillog", SecurePage.GetString(@"info.other.maillogsdesc"));
                this.addOptionRow(SecurePage.GetString(@"info.other.securelogs"), "secure", SecurePage.GetString(@"info.other.securelogsdesc"));
                this.addOptionRow(SecurePage.GetString(@"info.other.xferlogs"), "xfer", SecurePage.GetString(@"info.other.xferlogsdesc"));
            }
            else
            {
                // logIcon is assigned before each addOptionRow because the row reads the field
                // when it builds its icon cell.
                logIcon = SecurePage.GetString(@"img.menu.logs.application");
                this.addOptionRow(SecurePage.GetString(@"info.other.applicationlogs"), "Application", SecurePage.GetString(@"info.other.applicationlogsdesc"));

                logIcon = SecurePage.GetString(@"img.menu.logs.security");
                this.addOptionRow(SecurePage.GetString(@"info.other.securitywlogs"), "Security", SecurePage.GetString(@"info.other.securitywlogsdesc"));

                logIcon = SecurePage.GetString(@"img.menu.logs.system");
                this.addOptionRow(SecurePage.GetString(@"info.other.systemwlogs"), "System", SecurePage.GetString(@"info.other.systemwlogsdesc"));
            }
        }

        protected void addOptionRow(string name, string option, string tip)
        {
            // If the popdown table is not bound, the row is skipped without notice.
            if (this.m_logTable == null)
                return;

            TableRow row = new TableRow();

            TableCell iconCell;
            TableCell cell = new TableCell();
            iconCell = new TableCell();
            iconCell.Text = "<img src=\"" + logIcon + "\">";

            cell.VerticalAlign = VerticalAlign.Top;
            // The link carries the server id, the URL-encoded server name and the log option; the
            // name and tip text go into the markup as given.
            cell.Text = "<a href=serverLogs.aspx?cidn=" + this.ServerId +
                "&amp;m=" + HttpUtility.UrlEncode(this.ServerName) +
                "&log=" + option +
                " target=\"servercore\" class=rptLink title=\"" + tip + "\">" + name + "</a>&nbsp;";

            row.Cells.Add(iconCell);
            row.Cells.Add(cell);

            this.m_logTable.innerTable.Rows.Add(row);
        }
		
		public string createPageTitleHelp()
		{
            string sToolTip = SecurePage.GetString(@"pagetitle.info.tip");
            return pageTitleHelp("info", sToolTip);
		}

        #region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		// <summary>
		// Required method for Designer support - do not modify
		// the contents of this method with the code editor.
		// </summary>
		private void InitializeComponent()
		{

		}
		#endregion

        /// <summary>
        /// Runs after the base pre-render step, so the log rows are added once per request, after
        /// any postback handling.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            this.addLogOptions();
        }
    }
}

/*
 * Shows one page of entries from a remote access controller log returned by the "/DRAC/raclog"
 * provider job. A first request starts the job. A postback either sends a clear action to the
 * provider, polls the job with operation "checkproviderdata", or restarts the job when there is
 * neither a job nor a result. When CheckJob yields a document, pageInit adds the header columns
 * and then renders the rows into sbElements. Both steps read the version attribute of the
 * DRAC_RAC_LOG element and must agree: version "5" gives three columns (date, source,
 * description), and any other value gives five (date, user, severity, description, corrective
 * action).
 */
using System;
using System.Data;
using System.Text;
using System.Web;

namespace CyviVia.ServerInfo.UI
{
	using CyviVia.WebConsole;

	using System.Xml;
	using CyviVia.ManagementSuite;
	using CyviVia.WebConsole.ClientComm;
	using CyviVia.WebConsole.Common;
	using CyviVia.WebConsole.Utils;


	/// <summary>
	/// Summary description for serverDracLog.
	/// </summary>
	public class serverDracLog : serverWaitingPage
	{
		#region Decendents of the Page object
		protected CyviVia.WebConsole.Controls.PageTitle pt1 = new CyviVia.WebConsole.Controls.PageTitle();
		protected CyviVia.WebConsole.Controls.LDListHeader _ListHdr;
		protected CyviVia.WebConsole.Controls.Paginate2 pg1;
		#endregion

		#region Declaration Section
		/// <summary>
		/// Holds the rendered table rows. Only renderLogData fills it, so it stays empty until a
		/// provider result arrives.
		/// </summary>
		public StringBuilder sbElements = new StringBuilder();
		protected string m_strError = String.Empty;
		/// <summary>
		/// Set only by CheckLocalJob, so it is null on any request or postback that did not collect
		/// a finished job.
		/// </summary>
		protected XmlDocument m_providerDoc;

		#endregion

		#region Page Properties

		public string cidn
		{
			get
			{
				if( Request.QueryString["cidn"] != null )
				{
					return Request.QueryString["cidn"].ToString();
				}
				return String.Empty;
			}
		}

		public string m
		{
			get
			{
				if( Request.QueryString["m"] != null )
				{
					return Request.QueryString["m"].ToString();
				}
				return String.Empty;
			}
		}

		public string Operation
		{
			get
			{
				if( Request.Form["_operation"] != null )
				{
					return Request.Form["_operation"].ToString();
				}
				return String.Empty;
			}
		}

		// NOTE: Used because ServerInfo.Business doesn't have ErrorMessage property wrapper
		// NOTE: Provider used because functionality is not committed to the database
		public string ErrorMessage
		{
			get
			{
				return m_strError;
			}
			set
			{
				m_strError = value;
			}
		}
		#endregion

		#region Support funcs
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}
		#endregion

		#region Html generation Funcs
		// Sets ServerInfo.Business Page Properties -- Page Titles, Headers, Footers

		// NOTE: caching is not allowed because performace would be greatly effected.
		// This is because paging is controlled via the console for which caching is not possible

		// NOTE: Override necessary because serverWaitingPage is a charlie foxtrot type of page
		protected override void SetPageProperties()
		{
			base.SetPageProperties();
			// Turns off sorting on the header, so rows are shown in the provider's order.
			_ListHdr.Sortable = false;
		}
		#endregion

		#region Logging Funcs

		// NOTE: This is the main log generation.
		// NOTE: Only has the purpose to update values from provider.
		// NOTE: Loads boilerplate table structure and fills in text data.
		protected void renderLogData()
		{
			// All LogEntry elements in document order; their count is the total handed to the
			// paginator.
			XmlNodeList logs = m_providerDoc.GetElementsByTagName("LogEntry");
			XmlNode rootNode = m_providerDoc.SelectSingleNode("//DRAC_RAC_LOG");

			string version = "";

			// A missing root element or attribute leaves version empty, which selects the
			// five-column layout.
			if ( rootNode != null && rootNode.Attributes["version"] != null )
				version = rootNode.Attributes["version"].InnerText;

			XmlNode logEntry;
			string dateTime, user, severity, description, correctiveAction, source;

			int rowCount = 0;

			pg1.total = logs.Count;
			// Renders at most ItemsPerPage rows starting at TOPIndex. With 45 entries, TOPIndex 40
			// and ItemsPerPage 20, the loop breaks at index 45 after emitting 5 rows.
			for( int i = pg1.TOPIndex; i < (pg1.ItemsPerPage + pg1.TOPIndex) ; i++ )
			{
				if( i >= logs.Count )
					break;

				logEntry = logs[i];

				sbElements.Append("<tr>");

				if ( version == "5" )
				{
					dateTime = logEntry.SelectSingleNode("dateTime") != null ? logEntry.SelectSingleNode("dateTime").InnerText : "";
					source = logEntry.SelectSingleNode("source") != null ? logEntry.SelectSingleNode("source").InnerText : "";
					description = logEntry.SelectSingleNode("description") != null ? logEntry.SelectSingleNode("description").InnerText : "";

					// Each value is HTML-encoded once and used for both the value attribute and
					// the cell text.
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(dateTime));
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(source));
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(description) );
				}
				else
				{
					dateTime = logEntry.SelectSingleNode("dateTime") != null ? logEntry.SelectSingleNode("dateTime").InnerText : "";
					user = logEntry.SelectSingleNode("user") != null ? logEntry.SelectSingleNode("user").InnerText : "";
					severity = logEntry.SelectSingleNode("severity") != null ? logEntry.SelectSingleNode("severity").InnerText : "";
					description = logEntry.SelectSingleNode("description") != null ? logEntry.SelectSingleNode("description").InnerText :"";
					correctiveAction = logEntry.SelectSingleNode("correctiveAction") != null ? logEntry.SelectSingleNode("correctiveAction").InnerText : "";
				
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(dateTime));
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(user));
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(severity));
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(description) );
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(correctiveAction) );
				}

				sbElements.Append("</tr>\n");
				rowCount++;
			}
			// Reports how many rows this page actually shows, which is fewer than ItemsPerPage on
			// a short last page.
			pg1.DisplayCount = rowCount;
		}
		#endregion

		#region Localization Funcs

		protected void localizeTables()
		{
			XmlNode rootNode = m_providerDoc.SelectSingleNode("//DRAC_RAC_LOG");
			string version = "";

			if ( rootNode != null && rootNode.Attributes["version"] != null )
				version = rootNode.Attributes["version"].InnerText;

			// This must pick the same column set as renderLogData, or the header and the row cells
			// fall out of step.
			if ( version == "5" )
			{
				_ListHdr.AddColumn( "dateTime", SecurePage.GetString("drac.log.dateTime") );
				_ListHdr.AddColumn( "source", SecurePage.GetString("drac.log.command.source") );
				_ListHdr.AddColumn( "description", SecurePage.GetString("drac.log.description") );
			}
			else
			{
				_ListHdr.AddColumn( "dateTime", SecurePage.GetString("drac.log.dateTime") );
				_ListHdr.AddColumn( "user", SecurePage.GetString("drac.log.user") );
				_ListHdr.AddColumn( "severity", SecurePage.GetString("drac.log.severity") );
				_ListHdr.AddColumn( "description", SecurePage.GetString("drac.log.description") );
				_ListHdr.AddColumn( "correctiveAction", SecurePage.GetString("drac.log.correctiveAction") );
			}
		}

		protected void Localization()
		{
			localizeTables();
			// The title and help tip are only set when the title control exists.
			if( pt1 != null )
				setPageTitleHelp();
		}

		public void setPageTitleHelp()
		{
			pt1.title = SecurePage.GetString("pagetitle.logs.drac");
			pt1.helpTip = SecurePage.GetString("pagetitle.logs.drac.tip");
		}
		#endregion

		#region Provider Start 

		protected void startJob()
		{
			Waiting_RefreshInterval = 2000;	//2 seconds
			Waiting_StartJob("/DRAC/raclog");
		}
		#endregion

		#region Page Overrides

		protected override void OnRequest()
		{
			base.OnRequest();
			startJob();
		}

		protected void CheckLocalJob()
		{
			m_providerDoc = CheckJob();
			if(m_providerDoc != null)
				pageInit();
			else setPageTitleHelp();
		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			// The clear request points the shell at the same provider path as the log job and
			// sends "action=clear". The listing itself is only refreshed through the job checks
			// below.
			if ( Operation == "clear" )
			{
				pShell.ChangeProvider("/DRAC/raclog", false);
				pShell.setProviderValues( "action=clear", true );
			}
			if((Waiting_JobExists) && (Operation == "checkproviderdata"))
			{
				CheckLocalJob();
			}

			// Starts a new log job when the base reports no waiting job and this postback loaded
			// no document.
			if ( Waiting_JobExists == false && m_providerDoc == null )
				startJob();
		}

		#endregion

		#region Init Page Method
		/// <summary>
		/// Headers go in first, then rows, and both need m_providerDoc to be set.
		/// </summary>
		public void pageInit() 
		{
			Localization();
			renderLogData();
		}
	  #endregion
	}
}

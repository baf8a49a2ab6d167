/*
 * Shows one page of the remote access controller trace log returned by the "/DRAC/tracelog"
 * provider job. A first request starts the job, and a "checkproviderdata" postback collects it. A
 * postback with neither a waiting job nor a document starts the job again. The table always has
 * three columns: date, then a middle column, then description. The middle column is source when
 * the DRAC_TRACE_LOG element's version attribute is "5" and severity otherwise, and localizeTables
 * and renderLogData must make the same choice.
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
	/// Summary description for serverDracTraceLog.
	/// </summary>
	public class serverDracTraceLog : serverWaitingPage
	{
		#region Decendents of the Page object
		protected CyviVia.WebConsole.Controls.PageTitle pt1 = new CyviVia.WebConsole.Controls.PageTitle();
		protected CyviVia.WebConsole.Controls.LDListHeader _ListHdr;
		protected CyviVia.WebConsole.Controls.Paginate2 pg1;
		#endregion

		#region Declaration Section
		public StringBuilder sbElements = new StringBuilder();
		protected string m_strError = String.Empty;
		/// <summary>
		/// Set only by CheckLocalJob, so it is null on any postback that did not collect a finished
		/// job.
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
			// Sorting is off, so rows keep the provider's order.
			_ListHdr.Sortable = false;
		}
		#endregion

		#region Logging Funcs

		// NOTE: This is the main log generation.
		// NOTE: Only has the purpose to update values from provider.
		// NOTE: Loads boilerplate table structure and fills in text data.
		protected void renderLogData()
		{
			XmlNodeList logs = m_providerDoc.GetElementsByTagName("LogEntry");
			XmlNode rootNode = m_providerDoc.SelectSingleNode("//DRAC_TRACE_LOG");

			string version = "";

			if ( rootNode != null && rootNode.Attributes["version"] != null )
				version = rootNode.Attributes["version"].InnerText;

			XmlNode logEntry;
			string dateTime, severity, description, source;

			int rowCount = 0;

			// The paginator gets the full entry count, while only the current page is rendered.
			pg1.total = logs.Count;
			// Emits entries from TOPIndex up to TOPIndex+ItemsPerPage-1 and stops early at the end
			// of the list. With 12 entries, TOPIndex 10 and 25 per page, only 2 rows are written.
			for( int i = pg1.TOPIndex; i < (pg1.ItemsPerPage + pg1.TOPIndex) ; i++ )
			{
				if( i >= logs.Count )
					break;

				logEntry = logs[i];

				// Date and description are read for every entry; a missing child gives an empty
				// cell.
				dateTime = logEntry.SelectSingleNode("dateTime") != null ? logEntry.SelectSingleNode("dateTime").InnerText : "";
				description = logEntry.SelectSingleNode("description") != null ? logEntry.SelectSingleNode("description").InnerText : "";
				
				sbElements.Append("<tr>");
				sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(dateTime));
				
				// The middle cell depends on the version, and the row keeps three cells either
				// way.
				if ( version == "5" )
				{
					source = logEntry.SelectSingleNode("source") != null ? logEntry.SelectSingleNode("source").InnerText : "";

					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(source));
				}
				else
				{
					severity = logEntry.SelectSingleNode("severity") != null ? logEntry.SelectSingleNode("severity").InnerText : "";
				
					sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(severity));
				}

				sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", HttpUtility.HtmlEncode(description) );
				sbElements.Append("</tr>\n");
				rowCount++;
			}
			pg1.DisplayCount = rowCount;
		}
		#endregion

		#region Localization Funcs

		protected void localizeTables()
		{
			XmlNode rootNode = m_providerDoc.SelectSingleNode("//DRAC_TRACE_LOG");
			string version = "";

			if ( rootNode != null && rootNode.Attributes["version"] != null )
				version = rootNode.Attributes["version"].InnerText;

			// The timestamp header goes first and description last, around the version-dependent
			// middle column, matching the cell order in renderLogData.
			_ListHdr.AddColumn( "dateTime", SecurePage.GetString("SELog.column.timestamp") );

			if ( version == "5" )
			{
				_ListHdr.AddColumn( "source", SecurePage.GetString("drac.log.command.source") );
			}
			else
			{
				_ListHdr.AddColumn( "severity", SecurePage.GetString("drac.log.severity") );
			}

			_ListHdr.AddColumn( "description", SecurePage.GetString("drac.log.description") );
		}

		protected void Localization()
		{
			localizeTables();
			if( pt1 != null )
				setPageTitleHelp();
		}

		public void setPageTitleHelp()
		{
			pt1.title = SecurePage.GetString("pagetitle.traceLog.drac");
			pt1.helpTip = SecurePage.GetString("pagetitle.traceLog.drac.tip");
		}
		#endregion

		#region Provider Start 

		protected void startJob()
		{
			Waiting_RefreshInterval = 2000;	//2 seconds
			Waiting_StartJob("/DRAC/tracelog");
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
			// With no document yet, only the title and help tip are set.
			if(m_providerDoc != null)
				pageInit();
			else setPageTitleHelp();
		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			if((Waiting_JobExists) && (Operation == "checkproviderdata"))
			{
				CheckLocalJob();
			}

			// Starts a new job when none is waiting and this postback loaded no result.
			if ( Waiting_JobExists == false && m_providerDoc == null )
				startJob();
		}

		#endregion

		#region Init Page Method
		public void pageInit() 
		{
			Localization();
			renderLogData();
		}
	  #endregion
	}
}

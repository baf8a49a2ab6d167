/*
 * Shows one page of a server log chosen by the "log" query value. It first asks the "/logs/list"
 * provider how many records each log holds, then points the provider at a page of that log sized
 * by the pager, and turns each returned "entry" node into an HTML table row. Rows build up in a
 * shared StringBuilder that the page template writes out through WriteListRows. On postback, a
 * "clear" command is sent to the "/logs" provider before the list is rebuilt. Windows servers get
 * status-icon and type columns; UNIX servers show only the date, source and message cells.
 */
using System;
using System.Data; 
using System.Xml;
using System.Text; 
using System.Web;
using System.Web.UI.HtmlControls; 
using CyviVia.WebConsole.Controls; 
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	public class serverlog_listentries : MonitorPage
	{
		// HTML Page controls
		protected Paginate2			pg1; 
		protected PageTitle			pt1; 
		protected LDListHeader		_ListHdr;
 
		/// <summary>
		/// Record count of the selected log, set by configureProviderPage and passed to the pager
		/// as its total.
		/// </summary>
		private int			m_rowsTotal	= 0; 
		/// <summary>
		/// Holds the rendered table rows until WriteListRows sends them to the response.
		/// </summary>
		private StringBuilder	sbElements = new StringBuilder();

		protected HtmlGenericControl	_body = new HtmlGenericControl();
		protected DataTable				dtLogList = new DataTable();
		private string					m_logFile = string.Empty;	
		protected string				m_strErr = string.Empty;	

		public string ErrorMessage
		{
			get {return this.m_strErr;}
		}
		
		public string LogType     
		{     
			get {return m_logFile;}     
			set {m_logFile = value;}     
		}     

		#region Initialization Methods
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		/// <summary>
		/// Turns sorting off, since rows come back from the provider already in order. A missing or
		/// empty "log" value leaves LogType empty, which later falls to the default branch of
		/// configureProviderPage and gives an error.
		/// </summary>
		protected override void SetPageProperties()
		{
			base.SetPageProperties();
			this._ListHdr.Sortable = false;
			if (Request.QueryString["log"] != null && Request.QueryString["log"].Length > 0)
			{
				this.LogType = Request.QueryString["log"];
			}
		}

		protected override void OnRequest()
		{
			base.OnRequest();
			Localization();
			GetListItems();
		}

		/// <summary>
		/// The clear command runs before Localization and GetListItems, so the record counts and
		/// rows shown afterwards are fetched after the clear request.
		/// </summary>
		protected override void OnPostBack()
		{
			base.OnPostBack();
			if ( (Request.Form["cmd"] != null) && (Request.Form["cmd"] == "clear"))
			{
				pShell.ChangeProvider("/logs");
				pShell.setProviderValues(
					"cmd=clear&target=" + Request.Form["target"],
					true);
			}
			Localization();
			GetListItems();
		}

		/// <summary>
		/// configureProviderPage must switch the provider to the target page before loadLogData
		/// reads ProviderData; a return of 0 means the log type is unsupported, and no rows are
		/// loaded.
		/// </summary>
		private void GetListItems()
		{
			if(configureProviderPage() != 0)
				loadLogData();
		}

		/// <summary>
		/// Returns record counts indexed 0 = Application, 1 = Security, 2 = System. On UNIX only
		/// the "messages" log is counted, and it goes into slot 2. If fewer than three log nodes
		/// come back, the thrown XmlException is caught before the loop starts, so every count
		/// stays 0. Nodes with an empty or non-positive "records" value are skipped.
		/// </summary>
		protected int[] calcLogEntries()
		{
			int i;
			int[] M6_Logs = new int[3]{0,0,0};
			XmlDocument doc=null;

			if(ServerType != "UNIX")
			{
				if(MonitoringInstalled == false)
				{
					m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
					return M6_Logs;
				}
				pShell.ChangeProvider("/logs/list");
				doc = pShell.ProviderData;
				if(doc == null)
					return M6_Logs;
				try
				{
					XmlNodeList	tableListNodes = doc.GetElementsByTagName("log");	
					if(tableListNodes.Count < 3)
						throw new XmlException("Windows log provider returned too few tables");
					for (i=0; i<tableListNodes.Count; i++)
					{
						XmlNode			tableNode	= tableListNodes[i];
						string			nodeVal		= base.GetAttribute(tableNode, "records");
						string			AttribVal	= tableNode.InnerText;
						int				iLogVal;
						if(nodeVal != string.Empty)
							iLogVal = Convert.ToInt32(nodeVal);
						else
							iLogVal = 0;
						if(iLogVal > 0)
						{
							switch(AttribVal)
							{
								case "Application":
									M6_Logs[0] = iLogVal;
									debugMessage("Application log("+iLogVal.ToString()+") entries");
									break;
								case "Security":
									M6_Logs[1] = iLogVal;
									debugMessage("Security log("+iLogVal.ToString()+") entries");
									break;
								case "System":
									M6_Logs[2] = iLogVal;
									debugMessage("System log("+iLogVal.ToString()+") entries");
									break;
								default:
									break;
							}
						}
					}
				}
				catch(XmlException xe)
				{
					debugMessage(xe.Message);
				}
			}
			else
			{
				if(MonitoringInstalled == false)
				{
					m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
					return M6_Logs;
				}
				pShell.ChangeProvider("/logs/list");
				doc = pShell.ProviderData;
				if (doc == null)
					return M6_Logs;
				try
				{
					XmlNodeList	tableListNodes = doc.GetElementsByTagName("log");	
					if(tableListNodes.Count < 3)
						throw new XmlException("Windows log provider returned too few tables");
					for (i=0; i<tableListNodes.Count; i++)
					{
						XmlNode			tableNode	= tableListNodes[i];
						string			nodeVal		= base.GetAttribute(tableNode, "records");
						string			AttribVal	= tableNode.InnerText;
						int				iLogVal;
						if(nodeVal != string.Empty)
							iLogVal = Convert.ToInt32(nodeVal);
						else
							iLogVal = 0;
						if(iLogVal > 0)
						{
							if(AttribVal == "messages")
							{
								M6_Logs[2] = iLogVal;
								debugMessage("System log(" + iLogVal.ToString() + ") entries");
							}
						}
					}
				}
				catch(XmlException xe)
				{
					debugMessage(xe.Message);
				}
			}

			return M6_Logs;
		}
		#endregion

		#region Navigation
		/// <summary>
		/// Maps LogType to a provider path and a row total, then appends the row range shown by the
		/// pager. For example, TOPIndex 20, 10 items per page and 25 records give begin=21 and
		/// end=30, and end is clipped to 25. UNIX-only logs get a total of 0, so with TOPIndex 0
		/// the range becomes begin=1 and end=0.
		/// </summary>
		protected int configureProviderPage()
		{
			int[]	M6_Logs = new int[3];
			int iRetVal = 1;
			string targetPage="";
			M6_Logs = calcLogEntries();
			debugMessage("Type (" + m_logFile + ") specified ");
			switch (m_logFile)
		    {
				case "maillog":
					targetPage = "/logs?log=mail";
					m_rowsTotal = 0;
					break;
				case "messages":
					targetPage = "/logs?log=messages";
					m_rowsTotal = 0;
					break;
				case "secure":
					targetPage = "/logs?log=secure";
					m_rowsTotal = 0;
					break;
				case "xfer":
					targetPage = "/logs?log=xfr";
					m_rowsTotal = 0;
					break;
				case "Application":
					m_rowsTotal = M6_Logs[0];
					targetPage = "/logs?log=Application";
					break;
				case "Security":
					m_rowsTotal = M6_Logs[1];
					targetPage = "/logs?log=Security";
					break;
				case "System":
					m_rowsTotal = M6_Logs[2];
					// On UNIX, "System" reads the messages log, matching the slot that
					// calcLogEntries fills from "messages".
					if(ServerType != "UNIX")
						targetPage = "/logs?log=System";
					else
						targetPage = "/logs?log=messages";
					break;
				default:
					m_rowsTotal = 0;
					errorMessage(SecurePage.GetString("error.nologspecified"), 4);
					debugMessage("unsupported log file: " + m_logFile);
					iRetVal = 0;
					break;
			}
			pg1.total = m_rowsTotal;
			int iTop = pg1.TOPIndex+1;
			int iBottom = pg1.TOPIndex + pg1.ItemsPerPage;
			if(iBottom > m_rowsTotal)
			{
				iBottom = m_rowsTotal;
			}
			targetPage = targetPage + "&begin=" + iTop.ToString() + "&end=" + iBottom.ToString();
			debugMessage("Selected log contains " + m_rowsTotal.ToString() + " entries");
			debugMessage("Provider page: " + targetPage);
			pShell.ChangeProvider(targetPage);
			return iRetVal;
		}

		/// <summary>
		/// Appends one table row for a record. The type starts at 3, may be replaced by the
		/// "eventType" child, and is then replaced by the first child node's text whenever the
		/// record has any children. A FormatException keeps the earlier value. Any value outside 1
		/// to 4 becomes 4. All field text is HTML-encoded. When the message is empty, the
		/// insertions text is used instead, and a non-breaking space fills it if both are empty. A
		/// record with no child nodes adds no row.
		/// </summary>
		public void RenderWindozeLogEntry(XmlNode record)
		{
			XmlNodeList eventRecord = record.ChildNodes;
			int	iEventType = 3;
			if (record.SelectSingleNode("eventType") != null)
			{
				if(!record.SelectSingleNode("eventType").InnerText.Equals(string.Empty))
					iEventType = Convert.ToInt16(record.SelectSingleNode("eventType").InnerText);
			}
			string evtRecordNumber = (record.SelectSingleNode("recordNumber") == null) ? "&nbsp" : HttpUtility.HtmlEncode(record.SelectSingleNode("recordNumber").InnerText);
			string evtTimeGenerated = (record.SelectSingleNode("timeGenerated") == null) ? "&nbsp;" : HttpUtility.HtmlEncode(record.SelectSingleNode("timeGenerated").InnerText);
			string evtSourceName = (record.SelectSingleNode("sourceName") == null) ? "&nbsp;" : HttpUtility.HtmlEncode(record.SelectSingleNode("sourceName").InnerText);
			string evtMessage = (record.SelectSingleNode("message") == null) ? string.Empty : HttpUtility.HtmlEncode(record.SelectSingleNode("message").InnerText);
			string evtInsertions = 	(record.SelectSingleNode("insertions") == null) ? string.Empty : HttpUtility.HtmlEncode(record.SelectSingleNode("insertions").InnerText);
			if(evtMessage == string.Empty)
				evtMessage = evtInsertions;
			if(evtMessage == string.Empty)
				evtMessage = "&nbsp;";
			if(eventRecord.Count > 0)
			{
				try
				{
					iEventType = Convert.ToInt32(eventRecord[0].InnerText);
				}
				catch(FormatException fe)
				{
					debugMessage("determineLogProviderPage() :" + fe.Message);
				}
				if( (iEventType != 1) 
					&& (iEventType != 2)
					&& (iEventType != 3)
					&& (iEventType != 4) )
				{
					iEventType = 4;
				}
				string strIcon = getLogStatusIcon(iEventType);
				string strType = getLogStatusType(iEventType);
				sbElements.Append("<tr>");
				// The two extra cells match the status and type headers that localizeWindowsTable
				// adds only on non-UNIX servers.
				if(ServerType != "UNIX")	
				{
					sbElements.AppendFormat("<td class=\"listItem\" nowrap value=\"{0}\">{1}</td>", evtRecordNumber, strIcon);
					sbElements.AppendFormat("<td class=\"listItem\" nowrap>{0}</td>", strType);
				}
				sbElements.AppendFormat("<td class=\"listItem\" nowrap>{0}</td>", evtTimeGenerated);
				sbElements.AppendFormat("<td class=\"listItem\" nowrap>{0}</td>", evtSourceName);
				sbElements.AppendFormat("<td class=\"listItem\" nowrap>{0}</td>", evtMessage);
				sbElements.Append("</tr>\n");
			}
		}

		/// <summary>
		/// Renders the smaller of ItemsPerPage and records.Count; for example, 10 per page with 4
		/// records gives DisplayCount 4.
		/// </summary>
		public void RenderWindozeLog(XmlNodeList records)
		{
			int count = 0;
			for (int i=0;i< pg1.ItemsPerPage;i++)
			{
				if(i>=records.Count) break;
				RenderWindozeLogEntry(records[i]);
				count = count + 1;
			}
			pg1.DisplayCount = count;
		}

		/// <summary>
		/// If monitoring is not installed, doc stays null and the method returns before parsing.
		/// ProviderData is read from whatever page configureProviderPage last selected.
		/// </summary>
		protected void loadLogData()
		{
			System.Xml.XmlDocument doc = null;
			try
			{
				dtLogList.Clear();
				debugMessage("Querying provider...");
			}
			catch(Exception e)
			{
				debugMessage("loadLogData() general exception: " + e.Message);
			}
			try
			{	
				if(MonitoringInstalled == true)
					doc = pShell.ProviderData;
				if (doc == null)
				{
					debugMessage("queryProvider() failed");
					return;
				}
			}
			catch(Exception ex)
			{
				debugMessage("loadLogData() choked: " + ex.Message);
			}

			try 
			{
				XmlNodeList	records = doc.GetElementsByTagName("entry");
				if (records != null)
				{
					RenderWindozeLog(records);
				}
			}
			catch(XmlException xe)
			{
				debugMessage(xe.Message);
			}
			catch(Exception e)
			{
				debugMessage("loadLogData() General exception: " + e.Message);
			}
			debugMessage("loadLogData() added " + dtLogList.Rows.Count.ToString() + " rows of data");

		}
		#endregion

		#region Display Methods

		/// <summary>
		/// Maps 1 to Critical, 2 to Warning, 3 to Unknown, 4 to Healthy and 8 to Security; any
		/// other value shows the Unknown icon.
		/// </summary>
		public string getLogStatusIcon(int status)
		{
			string strIconHtml = "&nbsp;";
			switch(status)
			{
				case 1:
					strIconHtml = m_Info.getStatusIcon(Business.CompStatus.Critical);
					break;
				case 2:
					strIconHtml = m_Info.getStatusIcon(Business.CompStatus.Warning);
					break;
				case 3:
					strIconHtml = m_Info.getStatusIcon(Business.CompStatus.Unknown);
					break;
				case 4:
					strIconHtml = m_Info.getStatusIcon(Business.CompStatus.Healthy);
					break;
				case 8:
					strIconHtml = m_Info.getStatusIcon(Business.CompStatus.Security);
					break;
				default:
					strIconHtml = m_Info.getStatusIcon(Business.CompStatus.Unknown);
					break;
			}
			return strIconHtml;
		}

		/// <summary>
		/// Value 4 shows as informational; any value without a case keeps the unknown label set
		/// before the switch.
		/// </summary>
		public string getLogStatusType(int status)
		{
			string strLogStatus = SecurePage.GetString("logs.status.unknown");
			switch(status)
			{
				case 1:
					strLogStatus = SecurePage.GetString("logs.status.critical");
					break;
				case 2:
					strLogStatus = SecurePage.GetString("logs.status.warning");
					break;
				case 3:
					strLogStatus = SecurePage.GetString("logs.status.unknown");
					break;
				case 4:
					strLogStatus = SecurePage.GetString("logs.status.informational");
					break;
			}
			return strLogStatus;
		}

		protected void RenderRule()
		{
			RenderMonitorRule();
		}

		protected string BuildDurationString(int seconds)
		{
			return(string.Empty);
		}

		protected void RenderMonitorRule()
		{

		}

		#endregion

		#region Localization

		protected void localizeWindowsTable()
		{
			if(ServerType != "UNIX")
			{
				_ListHdr.AddColumn("status", "&nbsp;");
				_ListHdr.AddColumn("type", SecurePage.GetString("logs.cols.type"));
			}
			_ListHdr.AddColumn("timestamp", SecurePage.GetString("logs.cols.date"));
			_ListHdr.AddColumn("source", SecurePage.GetString("logs.cols.service"));
			_ListHdr.AddColumn("message", SecurePage.GetString("logs.cols.message"));
		}

		protected void localizeUnixTable()
		{
			_ListHdr.AddColumn("index", SecurePage.GetString("logs.cols.index"));
			_ListHdr.AddColumn("date", SecurePage.GetString("logs.cols.date"));
			_ListHdr.AddColumn("source", SecurePage.GetString("logs.cols.service"));
			_ListHdr.AddColumn("service", SecurePage.GetString("services.cols.service"));
			_ListHdr.AddColumn("message", SecurePage.GetString("logs.cols.message"));
		}

		protected void localizeDefaultTable()
		{
			_ListHdr.AddColumn("index", SecurePage.GetString("logs.cols.index"));
			_ListHdr.AddColumn("date", SecurePage.GetString("logs.cols.date"));
			_ListHdr.AddColumn("source", SecurePage.GetString("logs.cols.service"));
			_ListHdr.AddColumn("service", SecurePage.GetString("services.cols.service"));
			_ListHdr.AddColumn("message", SecurePage.GetString("logs.cols.message"));
		}

		/// <summary>
		/// Application, Security and System use the Windows headers; maillog, messages and secure
		/// use the UNIX headers; "xfer" adds no columns; anything else, including an empty LogType,
		/// gets the default set.
		/// </summary>
		protected void localizeTables()
		{
			switch (m_logFile)
			{
				case "maillog":
					localizeUnixTable();
					break;
				case "messages":
					localizeUnixTable();
					break;
				case "secure":
					localizeUnixTable();
					break;
				case "Application":
					localizeWindowsTable();
					break;
				case "Security":
					localizeWindowsTable();
					break;
				case "System":
					localizeWindowsTable();
					break;
				case "xfer":
					break;
				default:
					localizeDefaultTable();
					break;
			}
		}
		/// <summary>
		/// The title key uses the lower-cased log type and the tip key uses it as given. For
		/// example, "System" gives "pagetitle.logs.system" and "pagetitle.logs.tip.System".
		/// </summary>
		protected void Localization()
		{
			localizeTables();
			pt1.title		= SecurePage.GetString(string.Format("pagetitle.logs.{0}", LogType.ToLower()));
			pt1.helpTip		= SecurePage.GetString(string.Format("pagetitle.logs.tip.{0}", LogType));

		}
		#endregion
		/// <summary>
		/// Call this only after GetListItems has run in the same request; otherwise the buffer is
		/// empty and no rows are written.
		/// </summary>
		public void WriteListRows()
		{
			Response.Write(sbElements.ToString());
		}
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			// Designer setup runs before base.OnInit, so the base page initializes after the
			// components are wired.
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

	}
}

/*
 * Builds HTML table rows for a server's BIOS event log, read from the '/bios/data' provider, and
 * can clear that log on postback. A first request reads the Supported flag from the '/bios/clear'
 * provider. A postback takes Supported from the form and, when it is above zero, sends 'cmd=clear'
 * to that provider. Both paths then set the column headers and page title and call GetListItems,
 * which writes either error rows or log rows into sbElements. WriteListRows sends those rows to
 * the response, so it yields output only after OnRequest or OnPostBack has run.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Diagnostics;
using System.Text;
using System.IO;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;

namespace CyviVia.ServerInfo.UI
{
	public class serverSMBIOSEventLog_listentries : MonitorPage
	{
		/// <summary>
		/// Paging control: renderLogData sets its total and DisplayCount and reads TOPIndex and
		/// ItemsPerPage to pick the slice of entries to render.
		/// </summary>
		protected CyviVia.WebConsole.Controls.Paginate2 pg1;
		
		protected PageTitle pt1;
		protected LDListHeader _ListHdr;

		protected HtmlGenericControl _body = new HtmlGenericControl();
		protected DataTable				dtLogList = new DataTable();
		
		protected XmlDocument			m_providerDoc;
		protected XmlDocument			m_translatedDoc;

		/// <summary>
		/// Set from the provider node 'LDPROV/Supported' on a first request, or from the form field
		/// 'Supported' on postback; a value above zero makes OnPostBack send the clear command.
		/// </summary>
		protected int m_Supported;

		protected string				m_strError = String.Empty;
		
		public int Supported { get { return m_Supported; } set { m_Supported = value; } }

		public string ErrorMessage { get { return m_strError; } set { m_strError = value; } }
        

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 2;
        }

		/// <summary>
		/// Created on first read with an empty 'EventLog' root, so callers can append to
		/// DocumentElement without checking for null.
		/// </summary>
		public XmlDocument TranslatedDoc
		{
			get
			{
				if (m_translatedDoc == null)
				{
					m_translatedDoc = new XmlDocument();
					XmlElement eventLogElement;
					eventLogElement = m_translatedDoc.CreateElement("EventLog");
					m_translatedDoc.AppendChild(eventLogElement);
				}

				return m_translatedDoc;
			}
		}

		protected override void SetPageProperties()
		{
			base.SetPageProperties();
			// Rows are emitted in provider order and no sort column is read, so header sorting
			// would have no effect.
			_ListHdr.Sortable = false;
		}

		protected void DoAction(string strAction)
		{

		}


		/// <summary>
		/// Accumulates row HTML for this request from displayErrorsInLogIfAny or renderLogData;
		/// WriteListRows outputs it.
		/// </summary>
		private StringBuilder sbElements = new StringBuilder();
	
		
		protected override void OnRequest()
		{
			base.OnRequest();
			
			// Check for post back call (like a refresh), 
			// then do the action and move on
			if (Request.Form != null)
			{
				if (Request.Form["action"] != null)
				{
					DoAction(Request.Form["action"].ToString());
				}
			}

			// The Supported node is read from the current provider's data, so the shell is pointed
			// at the clear provider first; GetListItems later switches to '/bios/data'.
			this.pShell.ChangeProvider("/bios/clear");
			if( this.pShell.getNode("LDPROV/Supported") != null)
			{
				// int.Parse throws if the node text is not an integer.
				m_Supported = int.Parse(this.pShell.getNode("LDPROV/Supported").InnerText);
			}

			Localization();

			GetListItems();

		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			if(Request.Form != null)
			{
				if (Request.Form["Supported"] != null)
				{
					Supported = int.Parse(Request.Form["Supported"].ToString());
				}

			}

			// The clear runs before GetListItems, so the list rendered after postback is read
			// after the clear command was sent.
			if(this.Supported > 0)
			{
				//clear the log
				pShell.ChangeProvider("/bios/clear", false);
				pShell.setProviderValues("cmd=clear");
			}

			Localization();

			GetListItems();
		}

		/// <summary>
		/// Only the first Error element is examined. Id "1" or "2" adds one message row and returns
		/// true. Any other id sets m_strError and returns false, so GetListItems renders the log
		/// data anyway. An Error element with no id attribute returns true without adding a row.
		/// </summary>
		private bool displayErrorsInLogIfAny()
		{
			bool aErrorsFound;
			
			XmlNodeList errList = m_providerDoc.GetElementsByTagName("Error");

			m_strError = String.Empty;
			if (errList != null && errList.Count > 0)
			{

				if (errList[0].Attributes["id"] != null)
				{
					string errorString;

					if(errList[0].Attributes["id"].InnerText == "1")
					{
						errorString = SecurePage.GetString("smbioslog.noSupport");
					}
					else if (errList[0].Attributes["id"].InnerText == "2")
					{
						errorString = SecurePage.GetString("bioslog.driverNotLoaded");
					}
					else
					{
						m_strError = SecurePage.GetString("bioslog.unknown");
						return false;
					}

					sbElements.Append("<tr>");
					// The message fills the first column and two blank cells keep the row at the
					// header's three columns.
					sbElements.AppendFormat("<td class=\"listItem\" nowrap value=\"{0}\">{0}</td>", errorString);
					sbElements.AppendFormat("<td class=\"listItem\" nowrap>&nbsp;</td>");
					sbElements.AppendFormat("<td class=\"listItem\" nowrap>&nbsp;</td>");
					sbElements.Append("</tr>\n");				
				}

			
				aErrorsFound = true;
			}
			else
			{
				aErrorsFound = false;
			}
			
			return aErrorsFound;
		}
		
		/// <summary>
		/// Returns true only when log rows were rendered; it returns false when monitoring is not
		/// installed, when provider data is null, or when error rows were shown instead.
		/// </summary>
		private bool GetListItems()
		{
			if (!MonitoringInstalled)
			{
				m_strError = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), ErrorIcon.Warning);
				pg1.total = 0;
			}
			else
			{
				//language passed as query str override
				m_Info.ProviderInterface.queryString = "language=" + m_Info.Language_;

				// Change the provider path to 'data' data element to get list items to be translated
				pShell.ChangeProvider("/bios/data");
		
				// m_providerDoc is the shared input for displayErrorsInLogIfAny, renderLogData and
				// translateLogData, so it must be set before any of them runs.
				m_providerDoc = pShell.ProviderData;

				if (m_providerDoc != null)
				{
					//If there is an error found then display the error message
					//otherwise build the event and display it
					if (!displayErrorsInLogIfAny())
					{
						renderLogData();
						return true;
					}					
				}
				else
				{
					pg1.total = 0;
				}

				return false;
			}

			return false;
		}

		/// <summary>
		/// Runs the external translator once per Entry and copies the inner XML of each output's
		/// 'EventLog' element into a new 'Event' under TranslatedDoc. If the output fails to parse,
		/// that entry adds nothing. If it parses but has no 'EventLog' root, an empty 'Event'
		/// element stays appended.
		/// </summary>
		protected void translateLogData()
		{

            string ldmainPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ServerManager\\Setup").GetValue("LdmainPath").ToString();
			// The registry value is concatenated directly, so it must end with a path separator.
			string translatorPath = ldmainPath + "BiosEventLogTranslator.exe";

			XmlNodeList eventList = m_providerDoc.GetElementsByTagName("Entry");
			XmlNode eventNode;
			XmlElement eventElement = null;
			string processArgs;
			string eventData;
			XmlDocument tXML = new XmlDocument();

			for(int i=0; i<eventList.Count; i++)
			{
				eventNode = eventList[i];

				// Translate each eventNode inner text and append a 'localization' node to the eventNode
				processArgs = String.Format("/bios={0} /dataFormat={1} /lang={2}",
					eventNode.InnerText, GetAttribute(eventNode, "variableDataFormatType"), Language_);

				if(GetAttribute(eventNode, "structureData") != String.Empty )
				{
					processArgs = processArgs + " /structureData=" + GetAttribute(eventNode, "structureData");
				}

                System.Diagnostics.Process p = new System.Diagnostics.Process()
                {
                    StartInfo = {
                        UseShellExecute = false, RedirectStandardOutput = true, FileName = translatorPath, Arguments = processArgs, WorkingDirectory = ldmainPath
                    }
                };
                p.Start();
				// Standard output is read to the end before WaitForExit, so the child cannot block
				// on a full output pipe while this thread waits for it.
				eventData = new StreamReader(p.StandardOutput.BaseStream, System.Text.Encoding.UTF8, false, 1024).ReadToEnd();
				p.WaitForExit();

				try
				{
					tXML.LoadXml(eventData);

					// Append the translated event to m_translatedDoc
					eventElement = TranslatedDoc.CreateElement("Event");
					(TranslatedDoc.DocumentElement).AppendChild(eventElement);
					eventElement.InnerXml = tXML.SelectSingleNode("EventLog").InnerXml;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Renders at most ItemsPerPage entries starting at TOPIndex. For example, with 25 entries,
		/// TOPIndex 20 and ItemsPerPage 10, i runs 20 to 24 and breaks at 25, giving total 25 and
		/// DisplayCount 5.
		/// </summary>
		protected void renderLogData()
		{
			// Query all EventLog/Entry nodes
			XmlNodeList eventList = m_providerDoc.SelectNodes("//EventLog/Entry");
			XmlNode entryNode, typeNode, dateNode, vdResultNode;
			string strResult = String.Empty;
			int rowsDisplayed = 0;

			pg1.total = eventList.Count;
			for(int i = pg1.TOPIndex; i<pg1.ItemsPerPage+pg1.TOPIndex; i++) 
			{
				if (i >= eventList.Count) break;
				XmlNode eventNode = eventList[i];
				//get log type
				typeNode = eventNode.SelectSingleNode("localization/EventLog/EventLogType");
				// get log date
				dateNode = eventNode.SelectSingleNode("localization/EventLog/EventLogDateTime");
				// get log description
				vdResultNode = eventNode.SelectSingleNode("localization/EventLog/VariableData/Result");
				strResult = String.Empty;
				if (vdResultNode != null)
				{
					strResult = vdResultNode.InnerText;
				}
				
				sbElements.Append("<tr>");
				sbElements.AppendFormat("<td class=itemNot nowrap value=\"{0}\">{0}</td>", System.Web.HttpUtility.HtmlEncode(dateNode.InnerText));
				sbElements.AppendFormat("<td class=\"listItem\" nowrap>{0}</td>", System.Web.HttpUtility.HtmlEncode(typeNode.InnerText));
				sbElements.AppendFormat("<td class=\"listItem\" nowrap>{0}</td>", System.Web.HttpUtility.HtmlEncode(strResult));
				sbElements.Append("</tr>\n");

				rowsDisplayed++;
			}

			pg1.DisplayCount = rowsDisplayed;
		}

		/// <summary>
		/// Column keys date, type and description line up with the three cells renderLogData writes
		/// per row.
		/// </summary>
		protected void localizeTables()
		{
					
			_ListHdr.AddColumn("date", SecurePage.GetString("smbioslog.colheader.date"));
			_ListHdr.AddColumn("type", SecurePage.GetString("smbioslog.colheader.type"));
			_ListHdr.AddColumn("description", SecurePage.GetString("smbioslog.colheader.description"));

		}

		protected void Localization()
		{
			localizeTables();

			pt1.title = SecurePage.GetString("pagetitle.logs.bios");
			pt1.helpTip = SecurePage.GetString("pagetitle.logs.tip.bios");
		}

		public void WriteListRows()
		{
			Response.Write(sbElements.ToString());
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

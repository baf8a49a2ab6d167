/*
 * Shows power supply and redundancy status from provider data in one of two modes carried in the
 * _ui hidden field. The powersupply mode reads the /PowerSupplies and /Redundancy_Power pages, and
 * the IPEpowersupply mode reads /IA_PowerSupply and /IA_PowerSupplyDevice. The first request
 * starts a background job for the mode's pages, postbacks poll it through CheckLocalJob, and
 * pageInit renders once the XML has arrived. Rendering appends HTML rows to the inherited
 * sbElements and column headers to lh1, and the mapping methods at the end turn numeric IPE codes
 * into localized text.
 */
using System;
using System.Text;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.ClientComm;
using System.Xml;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using Microsoft.Win32;
using CyviVia.WebConsole.Controls;
using CyviVia.ServerInfo.Business;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using CBA8Interface;

namespace CyviVia.ServerInfo.UI
{
	public class serverPower : thresholdBasePage
	{
		public string Operation
		{
			get
			{
				if(Request.Form["_operation"] != null) {return Request.Form["_operation"].ToString();}
				return string.Empty;
			}
		}
		/// <summary>
		/// Query-string values m, cidn and ip, empty when absent; they are passed on when
		/// redirecting to the plain power supply view.
		/// </summary>
		public string m
		{
			get {
				if (Request.QueryString["m"] == null) return string.Empty;
				return Request.QueryString["m"];
			}
		}
		public string cidn
		{
			get {
				if (Request.QueryString["cidn"] == null) return string.Empty;
				return Request.QueryString["cidn"];
			}
		}
		public string ip
		{
			get {
				if (Request.QueryString["ip"] == null) return string.Empty;
				return Request.QueryString["ip"];
			}
		}
		protected System.Web.UI.WebControls.Literal	m_statusMsg;
		protected System.Web.UI.HtmlControls.HtmlGenericControl listDiv1;
		protected System.Xml.XmlDocument m_ProviderDoc;
		private bool m_bShowErrMsg;
		protected PageTitle pt1;
		protected CyviVia.WebConsole.Controls.LDListHeader lh1;
		protected HtmlGenericControl pagediv = new HtmlGenericControl();
		protected HtmlInputHidden _ui;

		protected override int NumberOfCSRFTokensNeeded()
		{
			// Need one, because there are only hyperlinks on this page, and we want these all to be used once
			return 1;
		}
		#region Event Handlers
		/// <summary>
		/// _ui is read from the query string first because Localize and the choice of job depend on
		/// it. powersupply starts one job for two provider pages. IPEpowersupply asks for the IA
		/// pages and, if that job cannot be started, falls back to powersupply with /PowerSupplies
		/// only.
		/// </summary>
		protected override void OnRequest()
		{
			_ui.Value = Request.QueryString["ui"] != null ? Request.QueryString["ui"] : string.Empty;
			Localize();
			debugMessage("serverPower() OnRequest()");
			base.OnRequest();
			Waiting_RefreshInterval = 2000;
			m_Info.ProviderInterface.queryString = "language=" + m_Info.Language_;
			if (_ui.Value == "powersupply") 
				Waiting_StartJob("/PowerSupplies,/Redundancy_Power");
			else if (_ui.Value == "IPEpowersupply")
			{
				if (!Waiting_StartJob("/IA_PowerSupply,/IA_PowerSupplyDevice"))
				{
					_ui.Value = "powersupply";
					Waiting_StartJob("/PowerSupplies");
				}
			}
			pageInit();
		}
		/// <summary>
		/// Every postback polls a pending job, whatever the operation, and then re-renders.
		/// </summary>
		protected override void OnPostBack()
		{
			Localize();
			debugMessage("serverPower() OnPostBack()");
			base.OnPostBack();
			if (Operation == "checkproviderdata")
			{
				if (Waiting_JobExists)
				{
					CheckLocalJob();
				}
			}
			else
			{
				if (Waiting_JobExists)
				{
					CheckLocalJob();
				}
			}
			pageInit();
		}
		#endregion
		#region Methods
		/// <summary>
		/// Stores the job result, or null if it has not arrived, for pageInit to render.
		/// </summary>
		protected void CheckLocalJob()
		{
			m_ProviderDoc = CheckJob();
		}

		/// <summary>
		/// Hides the page and renders nothing until the provider XML has a root element. Otherwise
		/// it hands the XML to pShell, fills the tables for the current mode and updates the health
		/// state. The IPE branch returns early because LoadIPEPowerTable adds its own six columns
		/// instead of those from LoadTableHeaders.
		/// </summary>
		public void pageInit()
		{
			if (!m_bShowErrMsg)
			{
				StatusMessage = "";
				m_bShowErrMsg = false;
			}
			
			if (m_ProviderDoc == null || m_ProviderDoc.DocumentElement == null)
			{
				pagediv.Visible = false;
				return;
			}
			
			if (Waiting_ErrorMessage != string.Empty)
			{
				listDiv1.Attributes["yOffset"] = "55";
			}
			
			pagediv.Visible = true;
			
			pShell.ProviderData = m_ProviderDoc;
			if (_ui.Value == "powersupply")
			{
				LoadPowerTable();
				LoadRedundancyTable();
			}
			else if(_ui.Value == "IPEpowersupply")
			{
				LoadIPEPowerTable();
				m_Info.updateSystemHealthState();
				return;
			}

			m_Info.updateSystemHealthState();
			LoadTableHeaders();
		}
		/// <summary>
		/// Both provider pages come from one document, each LDPROV element selected by its PAGE
		/// child. The first page supplies the redundancy summary, and the second supplies one row
		/// per power supply device.
		/// </summary>
		private void LoadIPEPowerTable()
		{
			if (m_ProviderDoc != null)
			{
				string xPath1 = string.Format("//LDPROV[PAGE='{0}']", "/IA_PowerSupply");
				XmlNode xNode1 = m_ProviderDoc.SelectSingleNode(xPath1);

				string xPath2 = string.Format("//LDPROV[PAGE='{0}']", "/IA_PowerSupplyDevice");
				XmlNode xNode2 = m_ProviderDoc.SelectSingleNode(xPath2);

				string instancePath = @"cim/class/instance";
				XmlNode xPreferences				= xNode1.SelectSingleNode(instancePath);

				XmlNodeList xNodeList2				= xNode2.SelectNodes(instancePath);
				// With no device instances the page redirects to the powersupply view;
				// Response.Redirect ends the request by default.
				if (xNodeList2.Count == 0)
				{
					string backUrl = @"serverPower.aspx?cidn=" + this.cidn + "&m=" + this.m + "&ip=" + this.ip + "&ui=powersupply&tb=serverInfo.tb";
					Response.Redirect(backUrl);
					return;
				}
			
				lh1.AddColumn("col1", SecurePage.GetString("serverInfo_ipe.table2Col1"));
				lh1.AddColumn("col2", SecurePage.GetString("serverInfo_ipe.table2Col2"));
				lh1.AddColumn("col3", SecurePage.GetString("serverInfo_ipe.table2Col3"));
				lh1.AddColumn("col4", SecurePage.GetString("serverInfo_ipe.table2Col4"));
				lh1.AddColumn("col5", SecurePage.GetString("serverInfo_ipe.table2Col5"));
				lh1.AddColumn("col6", SecurePage.GetString("serverInfo_ipe.table2Col6"));
				lh1.Sortable = false;

				foreach (XmlNode node in xNodeList2)
				{
					// If a conversion below fails, the status keeps the localized unknown text and
					// the fan blank text stays empty.
					string sStatus = SecurePage.GetString("unknown");
					string sFanBlankStatus = "";
					string sDesc = node.SelectSingleNode("instanceid") == null ? "" : node.SelectSingleNode("instanceid").InnerXml;
					sDesc = SecurePage.GetString("serverpower.powersupply") + " " + sDesc;
					try
					{
						// A missing devicestatus maps through 0 to the not-applicable text;
						// devicestatus 2, for example, shows ipe.strPSInputLost. A fanblankstatus
						// of 0 or empty adds nothing; any other value adds its text after a line
						// break below the status.
						sStatus = node.SelectSingleNode("devicestatus") == null ? this.getPowerDeviceStatus(0) : this.getPowerDeviceStatus(Convert.ToInt16(node.SelectSingleNode("devicestatus").InnerText));
						sFanBlankStatus = node.SelectSingleNode("fanblankstatus") == null ? "" : node.SelectSingleNode("fanblankstatus").InnerText;
						if (sFanBlankStatus != "0" && sFanBlankStatus != "")
							sFanBlankStatus = this.getFanBlankStatus(Convert.ToInt16(sFanBlankStatus));
						else
							sFanBlankStatus = "";
					}
					catch 
					{ 
					}
					// Missing values render as a non-breaking space so the cell keeps its shape;
					// present values go into the HTML as stored in the XML.
					string sReading	= node.SelectSingleNode("currentreading") == null ? "&nbsp;" : node.SelectSingleNode("currentreading").InnerXml;
					string sThreshold = node.SelectSingleNode("uppercriticalthreshold") == null ? "&nbsp;" : node.SelectSingleNode("uppercriticalthreshold").InnerXml;
					string sMaxPower	= node.SelectSingleNode("maxpower") == null ? "&nbsp;" : node.SelectSingleNode("maxpower").InnerXml;
					string sPowerUsagePercent	= node.SelectSingleNode("powerusagepercent") == null ? "&nbsp;" : node.SelectSingleNode("powerusagepercent").InnerXml;
					sbElements.AppendFormat("<tr><td class=listItem>{0}</td><td nowrap class=listItem>{1}</td><td class=listItem>{2}</td><td class=listItem>{3}</td><td class=listItem>{4}</td><td class=listItem>{5}</td></td>\n", sDesc, sStatus + "<br>" + sFanBlankStatus, sReading, sThreshold, sMaxPower, sPowerUsagePercent);
				}

				// Spacer row between the device rows and the summary rows.
				sbElements.Append("<tr><td class=listItem nowrap>&nbsp;</td></tr>");
				
				if (xPreferences != null)
				{
					string sRedundancyState = SecurePage.GetString("unknown");

					try
					{
						sRedundancyState = xPreferences.SelectSingleNode("redundancystate") == null ? GetPowerRedundancyStatus(0) : this.GetPowerRedundancyStatus(Convert.ToInt16(xPreferences.SelectSingleNode("redundancystate").InnerXml));
					}
					catch 
					{ 
					}

					// A missing total usage value shows the text GetPowerRedundancyStatus gives
					// for 0.
					string sTotalPowerUsagePercent = xPreferences.SelectSingleNode("totalpowerusagepercent") == null ? GetPowerRedundancyStatus(0) : xPreferences.SelectSingleNode("totalpowerusagepercent").InnerXml;
					sbElements.AppendFormat("<tr><td class=tblHdr nowrap>{0}</td><td nowrap>{1}</td></tr>\n", SecurePage.GetString("serverInfo_ipe.table1Col1"), sRedundancyState);
					sbElements.AppendFormat("<tr><td class=tblHdr nowrap>{0}</td><td nowrap>{1}</td></tr>\n", SecurePage.GetString("serverInfo_ipe.table1Col2"), sTotalPowerUsagePercent);


				}
			}
			else
			{
				// Without provider data this branch restarts a /PowerSupplies job and switches the
				// mode to powersupply.
				m_Info.ProviderInterface.queryString = "language=" + m_Info.Language_;
				Waiting_RefreshInterval = 2000;
				Waiting_StartJob("/PowerSupplies");
				_ui.Value = "powersupply";
			}
		}
		/// <summary>
		/// Adds one row per PowerSupplies/PowerSupply node through AddRow, with Name as the label
		/// and Type and status as extra data. A supply whose Unavailable attribute is 1 gets a
		/// blank status; otherwise the texts of its EventInfo children are joined with &lt;br&gt;,
		/// so OK and Redundant give OK&lt;br&gt;Redundant. userData is reused, each entry being
		/// overwritten per row.
		/// </summary>
		protected void LoadPowerTable()
		{
			String[] userData = new String[3];	// Name, Type, and Status

			XmlNodeList xNodeList				= pShell.getNodeList(@"PowerSupplies/PowerSupply");

			if (xNodeList != null)
			{
				foreach (XmlNode node in xNodeList)
				{
					userData[0]					= node.Attributes["Name"] == null ? "" : node.Attributes["Name"].InnerText;

					string sAvailable			= node.Attributes["Unavailable"] != null ? node.Attributes["Unavailable"].InnerText : "0";

					userData[1]					= node.Attributes["Type"] == null ? "" : node.Attributes["Type"].InnerText;
					if (sAvailable != "1")
					{
						XmlNodeList xnlEvent	= node.SelectNodes(@"EventInfo");
						userData[2]				= "";
						foreach (XmlNode nodeEvent in xnlEvent)
						{
							userData[2]			= userData[2].Trim();
							if (userData[2] != "")
								userData[2]		+= "<br>";
							userData[2]			+= nodeEvent.InnerText;
						}
					}
					else
					{
						userData[2] = "&nbsp;";
					}

					ArrayList thresholdData = new ArrayList();
					thresholdData.Add(userData[1]);	// Type
					thresholdData.Add(userData[2]);	// Status
					AddRow(userData[0], "", thresholdData, "", false);
				}
				// A spacer row follows only when at least one supply was listed.
				if (xNodeList.Count > 0)
				{
					sbElements.Append("<tr><td nowrap>&nbsp;</td></tr>");
				}
			}
		}
		/// <summary>
		/// Appends a bold heading, a header row and one name/status row per
		/// Redundancy_Power/PowerSupply node, using the same Unavailable and EventInfo rules as
		/// LoadPowerTable. Nothing is appended when there are no such nodes.
		/// </summary>
		protected void LoadRedundancyTable()
		{
			XmlNodeList xNodeList				= pShell.getNodeList(@"Redundancy_Power/PowerSupply");

			if (xNodeList != null && xNodeList.Count > 0)
			{
				sbElements.AppendFormat("<tr><td class=listItem nowrap align='left'><b>{0}</b></td></tr>", SecurePage.GetString("redundancy.redundancy"));
				try
				{
					String[] userData = new String[2];	// Name, and Status
					sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td class=tblHdr>{1}</td></tr>\n", SecurePage.GetString("redundancy.name"), SecurePage.GetString("redundancy.status"));
					foreach (XmlNode instance in xNodeList)
					{
						userData[0] = instance.Attributes["Name"] != null ? instance.Attributes["Name"].InnerText : "";	// name
						string sAvailable			= instance.Attributes["Unavailable"] != null ? instance.Attributes["Unavailable"].InnerText : "0";
						if (sAvailable != "1")
						{
							XmlNodeList xnlEvent	= instance.SelectNodes("EventInfo");
							userData[1] = "";
							foreach (XmlNode nodeEvent in xnlEvent)
							{
								userData[1]			= userData[1].Trim();
								if (userData[1] != "")
									userData[1]		+= "<br>";
								userData[1]			+= nodeEvent.InnerText;
							}
						}
						else
						{
							userData[1] = "&nbsp;";
						}
						sbElements.AppendFormat("<tr><td class=listItem>{0}</td><td class=listItem>{1}</td></tr>\n", userData[0], userData[1]);
					}
				}
				catch (XmlException xex)
				{
					debugMessage("LoadRedundancyTable() XmlException: " + xex.Message);
				}
			}
		}
		/// <summary>
		/// The lh1 column headers depend on the mode; any other mode adds none.
		/// </summary>
		private void LoadTableHeaders()
		{
			if (_ui.Value == "powersupply")
			{
				lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col1", SecurePage.GetString("sensors.type")));
				lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col2", SecurePage.GetString("sensors.description")));
				lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col3", SecurePage.GetString("sensors.status")));
			}
			else if (_ui.Value == "redundancy")
			{
				lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col1", SecurePage.GetString("redundancy.name")));
				lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col2", SecurePage.GetString("redundancy.status")));
			}
		}
		/// <summary>
		/// Sets the title and help tip by mode; the IPE view shares the power supply texts.
		/// </summary>
		private void Localize()
		{
			if (_ui.Value == "powersupply" || _ui.Value == "IPEpowersupply")
			{
				pt1.title = SecurePage.GetString("power.power");
				pt1.helpTip = SecurePage.GetString("serverPower.tipPowerSupplies");
			}
			else if (_ui.Value == "redundancy")
			{
				pt1.title = SecurePage.GetString("redundancy.redundancy");
				pt1.helpTip = SecurePage.GetString("serverPower.tipRedundancy");
			}
		}
		#endregion
		#region IPEPowerSupplyFunctions
		/// <summary>
		/// Maps codes 1 to 4 to localized texts; every other value, including 0, gives the
		/// not-applicable text.
		/// </summary>
		public string GetPowerRedundancyStatus(int rstate)
		{
			if (rstate == 1)
			{
				return L10n.GetString("ipe.strPSFullyRedundant");
			}
			else if (rstate == 2)
			{
				return L10n.GetString("ipe.strPSRedundancyLost");
			}
			else if (rstate == 3)
			{
				return L10n.GetString("ipe.strPSNonRedundant");
			}
			else if (rstate == 4)
			{
				return L10n.GetString("ipe.strStatusUnknown");
			}
	
			return L10n.GetString("ipe.NA");
		}
		/// <summary>
		/// Maps device status codes 1 to 4 to localized texts; any other value gives the
		/// not-applicable text.
		/// </summary>
		public string getPowerDeviceStatus(int ds) 
		{ 
			if (ds == 1)
			{
				return L10n.GetString("ipe.strPresenceDetected");
			}
			else if (ds == 2)
			{
				return L10n.GetString("ipe.strPSInputLost");
			}
			else if (ds == 3)
			{
				return L10n.GetString("ipe.strPresenceNotDetected");
			}
			else if (ds == 4)
			{
				return L10n.GetString("ipe.strStatusUnknown");
			}

			return L10n.GetString("ipe.NA"); 
		} 
		/// <summary>
		/// Maps fan blank codes 1 to 3 to localized texts; any other value gives an empty string.
		/// </summary>
		public string getFanBlankStatus(int FbStatus)
		{
			if (FbStatus == 1)
				return L10n.GetString("ipe.strFBPresent");
			else if (FbStatus == 2)
				return L10n.GetString("ipe.strFBAbsent");
			else if (FbStatus == 3)
				return L10n.GetString("strFBUnknown");
			return "";
		}
		#endregion
	}
}

/*
 * Renders one of four network tables, chosen by the UI value: "devices", "config", "stats" or
 * "mounts". Devices and config rows come synchronously from m_Info. Stats and mounts come from
 * background provider jobs on "/network/stats" and "/network/mounts", which CheckLocalJob polls on
 * postback. On each request, pageInit has localizeTables append a header row and set the title,
 * then the matching loader appends data rows to sbElements, which RenderList returns as HTML. The
 * view is stored in the hidden _UI field, so a postback without a UI query parameter keeps the
 * same table. An unknown or empty UI gives no header, no rows and no title.
 */
namespace CyviVia.ServerInfo.UI
{
	using System;
	using System.Data;
	using System.Drawing;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using CyviVia.WebConsole.Controls;
	using System.Xml;
	using CyviVia.ServerInfo;
    using System.Text;

	/// <summary>
	/// Summary description for serverNetwork.
	/// </summary>
	public class serverNetwork : serverWaitingPage
	{
		//Child Controls
        protected CyviVia.WebConsole.Controls.PageTitle pt1;
        /// <summary>
        /// Round-trips the current view: pageInit writes it, and the UI property reads it back on
        /// postback.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden _UI;
        /// <summary>
        /// Header row first, then data rows. That order depends on localizeTables running before
        /// the loaders in pageInit.
        /// </summary>
        StringBuilder sbElements = new StringBuilder();

        /// <summary>
        /// Snapshot of UI taken at the start of OnRequest and OnPostBack, so every later step sees
        /// the same view.
        /// </summary>
        string sUI = string.Empty;
		protected System.Xml.XmlDocument m_ProviderDoc;
		/// <summary>
		/// Set only by CheckLocalJob once the stats job has finished. While it is null,
		/// loadNetStatsTable adds no rows and only the header shows.
		/// </summary>
		protected System.Xml.XmlNode m_ndeNetStats;
		/// <summary>
		/// Set only by CheckLocalJob once the mounts job has finished. While it is null,
		/// loadNetMountsTable adds no rows.
		/// </summary>
		protected System.Xml.XmlNode m_ndeNetMounts;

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
		/// The query string takes precedence over the posted hidden field, so a UI parameter in the
		/// URL overrides the stored view on postback. The result is an empty string when neither is
		/// present.
		/// </summary>
		public string UI
		{
			get
			{
				string strUI = string.Empty;
				if (Request.QueryString["UI"] != null)
				{
					strUI = Request.QueryString["UI"];
					
				}
				else if (Request.Form["_UI"] != null)
				{
					strUI = Request.Form["_UI"];
				}
				return strUI;
			}
		}
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }
		/// <summary>
		/// A first load starts a job only for stats or mounts. Their data is not ready yet, so
		/// pageInit renders just the header and title for those views.
		/// </summary>
		protected override void OnRequest()
		{
            this.sUI = this.UI;
			base.OnRequest();
			if (sUI=="stats" || sUI=="mounts")
				startJob();
			pageInit();
		}

        /// <summary>
        /// "checkproviderdata" only polls an existing job. "refresh" polls an existing job or
        /// starts a new one when none exists. Other operations do neither. pageInit runs in every
        /// case, so the header is always rebuilt.
        /// </summary>
        protected override void OnPostBack()
        {
            this.sUI = this.UI;
			base.OnPostBack();
			if (Operation == "checkproviderdata")
			{
				if (Waiting_JobExists)
				{
					CheckLocalJob();
				}
			}
			else if (Operation == "refresh")
			{
				if (Waiting_JobExists)
				{
					CheckLocalJob();
				}
				else
				{
					startJob();
				}
			}
			pageInit();
        }

		/// <summary>
		/// The view values are distinct, so at most one loader runs. Each loader appends after the
		/// header that localizeTables has just written.
		/// </summary>
		public void pageInit()
		{
			localizeTables();
			if (sUI == "devices")
				loadNetDevicesTable();
			if (sUI == "mounts")
				loadNetMountsTable();
			if (sUI == "config")
				loadNetConfigTable();
			if (sUI == "stats")
				loadNetStatsTable();
			
			_UI.Value = sUI;
		}

		/// <summary>
		/// Only stats and mounts start a job. For other views, this sets the refresh interval and
		/// does nothing else.
		/// </summary>
		protected void startJob()
		{
			Waiting_RefreshInterval = 1000;

			if (sUI == "stats")
			{
                Waiting_StartJob("/network/stats");
				return;
			}
			if (sUI == "mounts")
			{
                Waiting_StartJob("/network/mounts");
				return;
			}
		}

		/// <summary>
		/// A null result means the job is not finished, so nothing is set. Otherwise it picks the
		/// LDPROV element whose PAGE child equals the job path; for stats, the XPath becomes
		/// "//LDPROV[PAGE='/network/stats']". This path must match the one given to
		/// Waiting_StartJob, or the node stays null.
		/// </summary>
		protected void CheckLocalJob()
		{
			m_ProviderDoc = CheckJob();
			if (m_ProviderDoc == null)
				return;
			//if i am here that means the job is done. set the provider dataobjects
			if ( sUI=="stats")
			{
				string strXPath = string.Format("//LDPROV[PAGE='{0}']", "/network/stats");
				m_ndeNetStats = m_ProviderDoc.SelectSingleNode(strXPath);
				return;
			}
			if ( sUI=="mounts")
			{
				string strXPath = string.Format("//LDPROV[PAGE='{0}']", "/network/mounts");
				m_ndeNetMounts = m_ProviderDoc.SelectSingleNode(strXPath);
				return;
			}
		}
		
		/// <summary>
		/// The number of headings must match the row arrays built by the loaders. Stats has 8
		/// columns, or 7 when ServerType is "UNIX" (speed is dropped). Mounts has 3 in both cases,
		/// but with different meanings. Config has 8 and devices has 6.
		/// </summary>
		protected void localizeTables()
		{
			if (sUI == "stats")
			{
                string[] strHeadings;
                // An exact, case-sensitive comparison: only "UNIX" selects the shorter layout.
                if (ServerType != "UNIX")
                    strHeadings = new string[] { 
					    SecurePage.GetString("network.cols.device"), 
					    SecurePage.GetString("network.cols.speed"),
					    SecurePage.GetString("network.cols.bytesreceived"),
					    SecurePage.GetString("network.cols.bytessent"),			
					    SecurePage.GetString("network.cols.packetsreceived"),
					    SecurePage.GetString("network.cols.packetssent"),
					    SecurePage.GetString("network.cols.receiveerrors"),
					    SecurePage.GetString("network.cols.senderrors")
				    };
                else
					strHeadings = new string[] { 
					    SecurePage.GetString("network.cols.device"), 
					    SecurePage.GetString("network.cols.bytesreceived"),
					    SecurePage.GetString("network.cols.bytessent"),
					    SecurePage.GetString("network.cols.packetsreceived"),
					    SecurePage.GetString("network.cols.packetssent"),
					    SecurePage.GetString("network.cols.receiveerrors"),
					    SecurePage.GetString("network.cols.senderrors")
				    };
				sbElements.Append(GetHeader(strHeadings));
				pt1.title = SecurePage.GetString( "network.statistics");
				pt1.helpTip = SecurePage.GetString("pagetitle.network.tipStats");
				return;
			}
			if (sUI == "mounts")
			{
                string[] strHeadings;
                if (ServerType != "UNIX")
                    strHeadings = new string[] { 
					SecurePage.GetString("network.cols.user"),
					SecurePage.GetString("network.cols.drive"),
					SecurePage.GetString("network.cols.mountpoint") };
                else
					strHeadings = new string[] { 
					SecurePage.GetString("network.cols.mountpoint"),
					SecurePage.GetString( "storage.cols.type"),
					SecurePage.GetString( "storage.cols.size") };
				sbElements.Append(GetHeader(strHeadings));
				pt1.title = SecurePage.GetString("network.mounts");
				pt1.helpTip = SecurePage.GetString("pagetitle.network.tipMounts");
				return;
			}
			if(sUI == "config")
			{
				string[] strHeadings = new string[] { 
					SecurePage.GetString("network.cols.ipaddress"), 
					SecurePage.GetString("network.cols.subnetmask"),
					SecurePage.GetString("network.cols.gateway"),
					SecurePage.GetString("network.cols.dhcpserver"),
					SecurePage.GetString("network.cols.dhcpleaseobtained"),
					SecurePage.GetString("network.cols.dhcpleaseexpires"),
					SecurePage.GetString("network.cols.dnsserver"),
					SecurePage.GetString("network.cols.winsserver") };

				sbElements.Append(GetHeader(strHeadings));
				pt1.title = SecurePage.GetString("network.config");
				pt1.helpTip = SecurePage.GetString("pagetitle.network.tipConfig");
				return;
			}
			if (sUI == "devices")
			{
				string[] strHeadings = new string[] { 
					SecurePage.GetString("network.cols.vendor"),
					SecurePage.GetString("network.cols.description"),
					SecurePage.GetString("network.cols.type"),
					SecurePage.GetString("network.cols.speed"),
					SecurePage.GetString("network.cols.status"),
					SecurePage.GetString("network.cols.active") };

				sbElements.Append(GetHeader(strHeadings));
				pt1.title = SecurePage.GetString("network.devices");
				pt1.helpTip = SecurePage.GetString("pagetitle.network.tipDevices");
				return;
			}
		}

		protected string RenderList()
		{
            return sbElements.ToString();

		}

		/// <summary>
		/// The XPath "//networkStats" starts at the document root, so it matches every networkStats
		/// element in the whole provider document, not only those under m_ndeNetStats. A missing
		/// child element gives an empty cell.
		/// </summary>
		protected void loadNetStatsTable()
		{
			string sSpeed, sInBytes, sOutBytes, sInPkts, sOutPkts, sInErrs, sOutErrs, sNicName;

			int resultRows = 0;

			if (m_ndeNetStats == null)
				return;
			
			try
			{
                XmlNodeList nodes = m_ndeNetStats.SelectNodes("//networkStats");
				foreach (XmlNode node in nodes)
				{
					sNicName = "";
					sSpeed = "";
					sInBytes = "";
					sOutBytes = "";
					sInPkts = "";
					sOutPkts = "";
					sInErrs = "";
					sOutErrs = "";

					sNicName = (node.SelectSingleNode("name") == null) ? "" : node.SelectSingleNode("name").InnerXml;
					// Case-sensitive substring test. For example, a device named "Software
					// Loopback Interface 1" is skipped and gets no row.
					if (sNicName.IndexOf("Loopback") > -1 || sNicName.IndexOf("Aggregate") > -1)
						continue;

					sSpeed = (node.SelectSingleNode("curBandWidth") == null) ? "" : node.SelectSingleNode("curBandWidth").InnerXml;
					sInBytes = (node.SelectSingleNode("bytesReceived") == null) ? "" : node.SelectSingleNode("bytesReceived").InnerXml;
					sOutBytes = (node.SelectSingleNode("bytesSent") == null) ? "" : node.SelectSingleNode("bytesSent").InnerXml;
					sInPkts = (node.SelectSingleNode("pktsReceived") == null) ? "" : node.SelectSingleNode("pktsReceived").InnerXml;
					sOutPkts = (node.SelectSingleNode("pktsSent") == null) ? "" : node.SelectSingleNode("pktsSent").InnerXml;
					sInErrs = (node.SelectSingleNode("pktsReceivedErrors") == null) ? "" : node.SelectSingleNode("pktsReceivedErrors").InnerXml;
					sOutErrs = (node.SelectSingleNode("pktsSentErrors") == null) ? "" : node.SelectSingleNode("pktsSentErrors").InnerXml;

                    if (ServerType != "UNIX")
                    {
                        // The column order here must stay in step with the headings chosen in
                        // localizeTables for the same ServerType.
                        string[] netRow = { sNicName, sSpeed, sInBytes, sOutBytes, sInPkts, sOutPkts, sInErrs, sOutErrs };
                        sbElements.Append(GetDataRow(netRow, false));
                    }
                    else
                    {
                        string[] netRow = { sNicName, sInBytes, sOutBytes, sInPkts, sOutPkts, sInErrs, sOutErrs };
                        sbElements.Append(GetDataRow(netRow, false));
                    }

					resultRows++;
				}

			}
			catch (System.Xml.XmlException exc)
			{
				// Only XmlException is caught. Rows appended before the failure stay in the table.
				debugMessage(exc.Message);
			}
		}
		/// <summary>
		/// Like the stats loader, this searches from the document root for networkMount elements.
		/// Non-UNIX rows show AuthName, RemoteName and MountPoint; UNIX rows show MountPoint, Type
		/// and a formatted Size.
		/// </summary>
		protected void loadNetMountsTable()
		{
			if (m_ndeNetMounts == null)
				return;

			try
			{
                XmlNodeList nodes = m_ndeNetMounts.SelectNodes("//networkMount");
				foreach (XmlNode node in nodes)
				{
					string[] netRow = { "", "", "" };

                    if (ServerType != "UNIX")
                    {
                        netRow[0] = (node.SelectSingleNode("AuthName") == null) ? "" : node.SelectSingleNode("AuthName").InnerXml;
                        netRow[1] = (node.SelectSingleNode("RemoteName") == null) ? "" : node.SelectSingleNode("RemoteName").InnerXml;
                        netRow[2] = (node.SelectSingleNode("MountPoint") == null) ? "" : node.SelectSingleNode("MountPoint").InnerXml;
                    }
                    else
                    {
                        // formatBlocksize is set before FormatInteger is called for Size, so the
                        // helper sees 1024 for this value.
                        formatBlocksize = 1024;	// because it's df -k
                        netRow[0] = (node.SelectSingleNode("MountPoint") == null) ? "" : node.SelectSingleNode("MountPoint").InnerXml;
                        netRow[1] = (node.SelectSingleNode("Type") == null) ? "" : node.SelectSingleNode("Type").InnerXml;
                        netRow[2] = FormatInteger((node.SelectSingleNode("Size") == null) ? "" : node.SelectSingleNode("Size").InnerXml, "bytes");
                    }

					sbElements.Append(GetDataRow( netRow, false ));
				}
			}
			catch (System.Xml.XmlException xe)
			{
				debugMessage(xe.Message);
			}
		}
		/// <summary>
		/// One row per DataRow from m_Info, with six columns read by name. Convert.ToString turns
		/// DBNull into an empty string. A null array adds no rows, leaving only the header.
		/// </summary>
		protected void loadNetDevicesTable()
		{
			string strVendor = "";
			string strDescription = "";
			string strConnector = "";
			string strRate = "";
			string strLink = "";
			string strActive = "";

			DataRow[] netdevices = m_Info.getNetworkDevices();
			
			if (netdevices != null)
			{
				debugMessage(netdevices.Length.ToString() + " nics found");
				for (int i = 0; i < netdevices.Length; i++) 
				{
					string[] networkRow = { "", "", "", "", "", "" };
					string strAdapter = System.Convert.ToString(netdevices[i]["AdapterNo"]);

					strVendor = System.Convert.ToString(netdevices[i]["Vendor"]);
					strDescription = System.Convert.ToString(netdevices[i]["Description"]);
					strConnector = System.Convert.ToString(netdevices[i]["ConnectorType"]);
					strRate = System.Convert.ToString(netdevices[i]["DataRate"]);
					strLink = System.Convert.ToString(netdevices[i]["LinkStatus"]);
					strActive = System.Convert.ToString(netdevices[i]["Active"]);

					networkRow[0] = strVendor;
					networkRow[1] = strDescription;
					networkRow[2] = strConnector;
					networkRow[3] = strRate;
					networkRow[4] = strLink;
					networkRow[5] = strActive;

					sbElements.Append(GetDataRow(networkRow, false));
				}
			}
			else
			{
				debugMessage("No memory module data available");
			}
		}

		/// <summary>
		/// Adapters with an empty IPAddress are skipped. DHCP server and lease times are filled
		/// only when DHCPEnabled is exactly "Yes"; otherwise the server cell shows the static-IP
		/// resource string and the lease cells stay empty. All fields are reset each pass, so
		/// values never carry over from the previous adapter.
		/// </summary>
		protected void loadNetConfigTable()
		{
			string strIP = "";
			string strMask = "";
			string strGateway = "";
			string strDHCPServer = "";
			string strObtained = "";
			string strExpires = "";
			string strDNS = "";
			string strSec = "";
			string strWINS = "";
			string strSecW = "";

			DataRow[] netconfig = m_Info.getNetworkConfig();
			
			if (netconfig != null)
			{
				debugMessage("loadNetConfigTable(): " + netconfig.Length.ToString() + " rows found");
				for (int i = 0; i < netconfig.Length; i++) 
				{
					strIP = "";
					strMask = "";
					strGateway = "";
					strDHCPServer = "";
					strObtained = "";
					strExpires = "";
					strDNS = "";
					strSec = "";
					strWINS = "";
					strSecW = "";

					string[] networkRow = { "", "", "", "", "", "", "", "" };
					string strAdapter = System.Convert.ToString(netconfig[i]["AdapterNo"]);

					strIP = System.Convert.ToString(netconfig[i]["IPAddress"]);
					// An adapter without an IP address gets no row at all, not a blank one.
					if (strIP == "")
						continue;

					strMask = System.Convert.ToString(netconfig[i]["SubnetMask"]);
					strGateway = System.Convert.ToString(netconfig[i]["DefaultGateway"]);
					if (System.Convert.ToString(netconfig[i]["DHCPEnabled"]) == "Yes")
					{
						strDHCPServer = System.Convert.ToString(netconfig[i]["DHCPServer"]);
						strObtained = System.Convert.ToString(netconfig[i]["LeaseObtained"]);
						strExpires = System.Convert.ToString(netconfig[i]["LeaseExpires"]);
					}
					else
					{
						strDHCPServer = SecurePage.GetString("network.staticip");
					}
					strDNS = System.Convert.ToString(netconfig[i]["PrimaryDNS"]);
					strSec = System.Convert.ToString(netconfig[i]["SecondaryDNS"]);
					strWINS = System.Convert.ToString(netconfig[i]["PrimaryWINS"]);
					strSecW = System.Convert.ToString(netconfig[i]["SecondaryWINS"]);
					// Trimmed before the length checks below, so whitespace-only values count as
					// empty.
					strDNS = strDNS.Trim();
					strSec = strSec.Trim();
					strWINS = strWINS.Trim();
					strSecW = strSecW.Trim();

					networkRow[0] = strIP;
					networkRow[1] = strMask;
					networkRow[2] = strGateway;
					networkRow[3] = strDHCPServer;
					networkRow[4] = strObtained;
					networkRow[5] = strExpires;
					networkRow[6] = strDNS;
					// The secondary DNS is appended after a line break only when both values are
					// present. For primary "A" and secondary "B", the cell is "A<br>B"; with an
					// empty primary, the cell stays empty even if a secondary exists.
					if (strSec.Length > 0 && networkRow[6].Length > 0)
					{
						networkRow[6] += "<br>";
						networkRow[6] += strSec;
					}
					networkRow[7] = strWINS;
					if (strSecW.Length > 0 && strSecW.IndexOf("000.000.000.000") == -1 && networkRow[7].Length > 0)
					{
						networkRow[7] += "<br>";
						networkRow[7] += strSecW;
					}
					sbElements.Append(GetDataRow(networkRow, false));
				}
			}
			else
			{
				debugMessage("No memory module data available");
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			// InitializeComponent runs before the base OnInit.
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
		}
		#endregion
	}
}

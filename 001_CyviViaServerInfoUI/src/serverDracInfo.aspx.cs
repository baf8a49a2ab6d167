/*
 * Shows the network settings of a server's remote access controller as an 11-column table with a
 * heading row and one data row. A first request starts a provider job on "/DRAC/network". Later
 * postbacks with operation "checkproviderdata" poll that job, and once CheckJob returns a
 * document, pageInit builds the table. Values come from the first RAC_network element of that
 * document or, when there is none, from database rows for the computer id in the cidn query value.
 * The controller address and version found there also set the login link returned by ipAddress,
 * which stays on the older path until a version is read.
 */
using System;
using System.Web.UI;
using System.Data;

namespace CyviVia.ServerInfo.UI
{
	using CyviVia.WebConsole;

	using System.Xml;
	using CyviVia.ManagementSuite;
	using CyviVia.WebConsole.ClientComm;
	using CyviVia.WebConsole.Common;
	using System.ComponentModel;
	using CyviVia.WebConsole.Utils;


	/// <summary>
	/// Summary description for serverDracInfo.
	/// </summary>
	public class serverDracInfo : serverWaitingPage
	{
		#region Decendents of the Page object
		protected System.Web.UI.HtmlControls.HtmlInputHidden _operation;
		protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
		protected CyviVia.WebConsole.Controls.LDListHeader _ListHdr;
		#endregion

		#region Decendents of the Div object
		protected System.Web.UI.HtmlControls.HtmlGenericControl dracDiv = new System.Web.UI.HtmlControls.HtmlGenericControl();
		#endregion

		#region Decendents of the Table Object
		protected System.Web.UI.WebControls.Table m_dracTable;
		#endregion

		#region Declaration Section
		string m_serverIP;
		string m_ipAddress;
		string m_errorMessage;
		/// <summary>
		/// Provider result for this request, null until CheckLocalJob gets a document.
		/// loadDracTable reads it without a null check, so pageInit must only run after it is set.
		/// </summary>
		XmlDocument m_ProviderDoc = null;
		/// <summary>
		/// Version number that picks the login path. It stays 0, and so on the older path, when
		/// neither the document nor the database supplies one.
		/// </summary>
		int omVersion = 0;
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
				if( Request.Form["_operation"] != null)
				{
					return Request.Form["_operation"].ToString();
				}
				return String.Empty;
			}
		}

		public string ipAddress
		{
			get
			{
				// A version above 500 takes the newer path. A version read as "5.1.0" becomes 510
				// and gives ".../cgi-bin/webcgi/login", while 0 or 450 give ".../cgi/login".
				// m_ipAddress is only filled by loadDracTable, so before that the host part is
				// empty.
				if ( omVersion > 500)
					return "https://" + m_ipAddress + "/cgi-bin/webcgi/login";
				else
					return "https://" + m_ipAddress + "/cgi/login";
			}
		}

		public string serverIP
		{
			get
			{
				return m_serverIP;
			}
		}
		
		public string errorMessage
		{
			get
			{
				return m_errorMessage;
			}
		}
		#endregion

		#region PageInit
		protected void localizeTables()
		{
			// The slot order here is the column order, and loadDracTable fills its 11-slot data
			// row in the same order, so the two arrays must change together.
			string [] row = new string[11];

			row[0] = SecurePage.GetString("drac.info.cols.ipAddress");
			row[1] = SecurePage.GetString("drac.info.cols.subnet");
			row[2] = SecurePage.GetString("drac.info.cols.gateway");
			row[3] = SecurePage.GetString("drac.info.cols.version");
			row[4] = SecurePage.GetString("drac.info.cols.DHCP_Enabled");
			row[5] = SecurePage.GetString("drac.info.cols.MAC_Address");
			row[6] = SecurePage.GetString("drac.info.cols.DNS_Server1");
			row[7] = SecurePage.GetString("drac.info.cols.DNS_Server2");
			row[8] = SecurePage.GetString("drac.info.cols.Register_DNS");
			row[9] = SecurePage.GetString("drac.info.cols.RAC_Name");
			row[10] = SecurePage.GetString("drac.info.cols.DNS_Domain");
			
			// pageInit calls this first, so the heading row lands above the data row; the true
			// flag is what differs from the data row's call.
			addTableRow( m_dracTable, row, true, false, "" );
		}
		#endregion

		#region Support funcs
		protected override int NumberOfCSRFTokensNeeded()
		{
			// Reports that this page needs one CSRF token.
			return 1;
		}
		#endregion

		#region Page loading

		private string formatIP( string ipAddress )
		{
			string[] octets = ipAddress.Split(".".ToCharArray());

			if ( octets.Length == 4 )
			{
				for ( int i = 0; i < octets.Length; i++ )
				{
					while ( octets[i].StartsWith("0"))
					{
						octets[i] = octets[i].Remove(0,1);
					}
				}
				return octets[0] + "." + octets[1] + "." + octets[2] + "." + octets[3];
			}
			else
			{
				return ipAddress;
			}
		}

		/// <summary>
		/// Reads the Address column of the first TCP row for this computer into m_serverIP; with no
		/// rows it stays null.
		/// </summary>
		private void loadServerIP()
		{
			try
			{
				// An empty or non-numeric cidn makes Convert.ToInt32 throw FormatException, which
				// is caught below and only logged, leaving m_serverIP unset.
				DataTable table = m_Info.ExecDataTable("select * from TCP where Computer_Idn = " + Convert.ToInt32( cidn ));

				if ( table.Rows.Count > 0 )
					m_serverIP = formatIP(m_Info.GetValue( table.Rows[0], "Address" ) );
			}
			catch ( FormatException e )
			{
				debugMessage( "loadServerIP() error getting server ip: " + e.Message);
			}
		}

		private void loadDracTable()
		{
			// Only the first RAC_network element is used; any others are ignored.
			XmlNodeList nodes = m_ProviderDoc.GetElementsByTagName("RAC_network");
			string[] row = new string[11];

			if ( nodes.Count > 0 )
			{
				XmlNode node = nodes[0];
				
				// Every field in this branch falls back to an empty string when its child element
				// is missing.
				m_errorMessage = ( node.SelectSingleNode("errorMessage") == null ) ? "" : node.SelectSingleNode("errorMessage").InnerText;

				omVersion = ( node.SelectSingleNode("omVersion") == null ) ? 0 : Convert.ToInt32(node.SelectSingleNode("omVersion").InnerText);

				// The formatted address goes into the table and also into m_ipAddress, from which
				// ipAddress builds the login link.
				row[0] = m_ipAddress = ( node.SelectSingleNode("IP_Address") == null ) ? "" : formatIP(node.SelectSingleNode("IP_Address").InnerText);
				row[1] = ( node.SelectSingleNode("netmask") == null ) ? "" : node.SelectSingleNode("netmask").InnerText;
				row[2] = ( node.SelectSingleNode("gateway") == null ) ? "" : node.SelectSingleNode("gateway").InnerText;
				row[3] = ( node.SelectSingleNode("dhcp_enabled/hostname/version") == null ) ? "" : node.SelectSingleNode("dhcp_enabled/hostname/version").InnerText;
				row[4] = ( node.SelectSingleNode("dhcp_enabled") == null ) ? "" : node.SelectSingleNode("dhcp_enabled").InnerText;
				row[5] = ( node.SelectSingleNode("MAC_Address") == null ) ? "" : node.SelectSingleNode("MAC_Address").InnerText;
				row[6] = ( node.SelectSingleNode("primary_dns_server") == null ) ? "" : node.SelectSingleNode("primary_dns_server").InnerText;
				row[7] = ( node.SelectSingleNode("secondary_dns_server") == null ) ? "" : node.SelectSingleNode("secondary_dns_server").InnerText;
				row[8] = ( node.SelectSingleNode("dhcp_enabled/dns_registered") == null ) ? "" : node.SelectSingleNode("dhcp_enabled/dns_registered").InnerText;
				row[9] = ( node.SelectSingleNode("dhcp_enabled/rac_name") == null ) ? "" : node.SelectSingleNode("dhcp_enabled/rac_name").InnerText;
				row[10] = ( node.SelectSingleNode("dhcp_enabled/dns_domain") == null ) ? "" : node.SelectSingleNode("dhcp_enabled/dns_domain").InnerText;

				addTableRow( m_dracTable, row, false, false, "" );
			}
			else
			{
				try
				{
					// This branch runs when the provider returned no RAC_network element, so the
					// version and settings come from the database instead. A cidn that is not a
					// number throws FormatException before either query runs.
					DataTable table = m_Info.ExecDataTable("select Version from AppSoftwareSuites where Computer_Idn = " + Convert.ToInt32( cidn ) + " and SuiteName = 'Dell OpenManage Server Administrator' ");

					// omVersion taken from the installed suite version decides which login path
					// ipAddress returns; the dots of a dotted version string are dropped before
					// it is converted.
					if ( table.Rows.Count > 0 )
						omVersion = Convert.ToInt32( m_Info.GetValue( table.Rows[0], "Version" ).Replace( ".", "" ) );


					table = m_Info.ExecDataTable("select * from RemoteAccessController where Computer_Idn = " + Convert.ToInt32( cidn ) );

					// With no controller row for this computer, no data row is added, so only the
					// heading row shows.
					if( table.Rows.Count > 0)
					{
						row[0] = m_ipAddress = formatIP( m_Info.GetValue( table.Rows[0], "IPAddress") );
						row[1] = m_Info.GetValue( table.Rows[0], "SubnetMask" );
						row[2] = m_Info.GetValue( table.Rows[0], "DefaultGateway" );
						row[3] = m_Info.GetValue( table.Rows[0], "Version" );
						row[4] = m_Info.GetValue( table.Rows[0], "DHCP_Enabled" );
						row[5] = m_Info.GetValue( table.Rows[0], "MAC_Address" );
						row[6] = m_Info.GetValue( table.Rows[0], "DNS_Server1" );
						row[7] = m_Info.GetValue( table.Rows[0], "DNS_Server2" );
						row[8] = m_Info.GetValue( table.Rows[0], "Register_DNS" );
						row[9] = m_Info.GetValue( table.Rows[0], "RAC_Name" );
						row[10] = m_Info.GetValue( table.Rows[0], "DNS_Domain" );

						addTableRow( m_dracTable, row, false, false, "" );
					}
				}
				catch ( FormatException e)
				{
					debugMessage( "loadDracTable() error creating table: " + e.Message);
				}
				
			}
		}
		#endregion

		#region Localization Funcs

		public string createPageTitleHelp()
		{
			string tip = SecurePage.GetString("pagetitle.drac.info.tip");
			return pageTitleHelp( "DRAC", tip );
		}
		#endregion

		#region Provider Start 

		/// <summary>
		/// Starts the "/DRAC/network" provider job. OnRequest calls this on the first request, and
		/// CheckLocalJob collects the result on a later postback.
		/// </summary>
		protected void startJob()
		{
			Waiting_RefreshInterval = 2000;	//2 seconds
			Waiting_StartJob("/DRAC/network");
		}

		protected void CheckLocalJob()
		{
			// CheckJob gives null while the job has no result yet, and then nothing is built on
			// this postback.
			m_ProviderDoc = CheckJob();
			if(m_ProviderDoc != null)
				pageInit();
			
		}
		#endregion

		#region Page Overrides

		protected override void OnRequest()
		{
			base.OnRequest();
			startJob();
		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			// A postback with any other operation, or with no waiting job, leaves the table
			// unbuilt.
			if((Waiting_JobExists) && (Operation == "checkproviderdata"))
			{
				CheckLocalJob();
			}
		}

		#endregion

		#region Init Page Method
		/// <summary>
		/// The order matters. The heading row must be added before loadDracTable adds the data row,
		/// and loadDracTable also sets the values that ipAddress depends on.
		/// </summary>
		public void pageInit()
		{
			pagetitle.title = SecurePage.GetString("pagetitle.drac");
			pagetitle.helpTip = SecurePage.GetString("pagetitle.drac.info.tip");

			localizeTables();
			loadDracTable();
			loadServerIP();
		}
		#endregion

		/// <summary>
		/// Empty override with no call to base.OnInit, so no base-class initialisation runs through
		/// this method for this page.
		/// </summary>
		protected override void OnInit( EventArgs e )
		{
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
	}
}

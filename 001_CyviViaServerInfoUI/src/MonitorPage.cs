/*
 * Implements the base page for the server monitoring screens, which keeps one Info object per
 * request as the home of nearly all page state. SetPageProperties creates that Info, and OnRequest
 * or OnPostBack then runs initializePage and initializePageData. Those read the target server or
 * ruleset from the query string, copy session values and reset Info when the target or path
 * changes. The many properties forward to Info, and the debug flags and message list are static on
 * Info, so every request in the process shares them. Helpers then build title HTML, table rows and
 * unit-formatted numbers for the derived pages.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Text;
using System.Net.Sockets;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Web;
using System.Data.SqlClient;
using Microsoft.Win32;

using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.ClientComm;

using CyviVia.DataServices;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Base class for the monitoring pages. Derived pages read server data through the forwarding
	/// properties and render HTML through the title, table and format helpers.
	/// </summary>
	public class MonitorPage : CyviVia.WebConsole.Common.SecurePage
	{



	//------ protected members --------------------------------
	public CyviVia.WebConsole.ClientComm.Info m_Info;
	/// <summary>
	/// Shared provider shell, built from m_Info in SetPageProperties and exposed as pShell.
	/// ProviderIsInstalled switches it to the inventory provider as a side effect.
	/// </summary>
	protected CyviVia.WebConsole.ClientComm.ProviderShell m_waiting_pShell;
	/// <summary>
	/// Passed to m_Info.querySystemInfo at the end of initializePageData.
	/// </summary>
	protected int m_QueryDevice = 0;
	/// <summary>
	/// commonJavaScript emits the health reload script only while this is 1.
	/// </summary>
	protected int m_UpdateHealth = 1;
	protected XmlDocument m_InventoryPageDoc = null;
	/// <summary>
	/// Default precision for the two-argument FormatInteger overloads. A value of 0 selects the
	/// rounding rules described there.
	/// </summary>
	private int m_formatPrecision = 0;
	/// <summary>
	/// Default divisor for the two-argument FormatInteger overloads, so values scale by thousands
	/// rather than by 1024.
	/// </summary>
	private int m_formatBlocksize = 1000;

	protected Literal m_StatusMsg;
	protected HyperLink m_ConfigureAlertsLink; //CR20458
	protected HyperLink m_ConfigureThresholdsLink;
	protected Table m_debugMsg;
	protected System.Web.UI.WebControls.Image m_LoadingImage;
	private string m_topic = string.Empty;
	/// <summary>
	/// When false, initializePage skips initializePageData and the missing-target check, and only
	/// sets up the controls.
	/// </summary>
	protected bool m_isFromFrame=true;

	public MonitorPage () : base()
	{
		debugMessageT ("MonitorPage::MonitorPage() start ");
		
		// Protect against the first call (event ordering issue)
		m_StatusMsg = new Literal();
		DEBUG = false;
		VerboseDEBUG = false;
		
		try
		{
			// The DEBUG registry value sets the static debug level. A value of 1 turns on DEBUG
			// only, and 2 or more also turns on VerboseDEBUG. A missing value converts to 0 and
			// leaves both off.
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ServerManager\\Setup\\Version");
			if (key != null)
			{
				if (0 < System.Convert.ToInt32(key.GetValue("DEBUG"))) DEBUG = true;
				if (1 < System.Convert.ToInt32(key.GetValue("DEBUG"))) VerboseDEBUG = true;
			}
		}
		catch (Exception e)
		{
			debugMessage("Exception getting debug flag from registry: " + e.Message);
		}
	}

	/**
	 * This method needs to be called sometime before OnInit
	 */
	protected void initializePageData()
	{
		debugMessageT("MonitorPage::initializePageData() start");
		// All four start empty, so a request without these query keys resolves to an empty server
		// or ruleset id.
		string serverID = "";
		string serverName="";
		string rulesetID = "";
		string rulesetName = "";

		//
		// Get id of server in question
		//
		if ((Request.QueryString["cidn"] != null) && (Request.QueryString["cidn"].Length > 0))
			serverID = Request.QueryString["cidn"];
		else if ((Request.QueryString["serverid"] != null) && (Request.QueryString["serverid"].Length > 0))
			serverID = Request.QueryString["serverid"];

		//
		// get the ruleset id (if any)
		//
		if (( Request.QueryString["rulesetidn"] != null ) && (Request.QueryString["rulesetidn"].Length > 0))
		{
			// The ruleset name is taken only together with a non-empty rulesetidn, and it may
			// still be null if rulesetname is absent.
			rulesetID = Request.QueryString["rulesetidn"];
			rulesetName = Request.QueryString["rulesetname"];
		}

		// page_reload=true is posted by the hidden refresh_page form that pageTitleHelp emits. It
		// clears the debug log and resets the provider connection before anything else is read.
		if ((Request.Form["page_reload"] != null) && (Request.Form["page_reload"] == "true"))
		{
			debugReset();
			ProviderInterface.connectionReset(null);
		}
		
		if (DEBUG)
		{
			// In debug mode the log is cleared whenever the server or path changes, so it only
			// shows messages for the current view.
			if ((ServerId != serverID)
			|| (PreviousPath == null) || (PreviousPath != Request.Path) || (PreviousPath.Length == 0))
			{
				debugReset();
			}
			foreach (string k in Request.QueryString)
				debugMessage("QS VALUE: " + k + " = " + Request.QueryString[k]);
		}
		
		//
		// Update any session variables
		//
		updateSessionData();
		
		//
		// Update Page variables
		//
		if ((Request.QueryString["m"] != null) && (Request.QueryString["m"].Length > 0))
			serverName = Request.QueryString["m"];
			
		// A pending RefreshServerData request forces a full reset even when the server has not
		// changed. pageReset then clears the flag.
		if (m_Info.RefreshServerData)
		{
			pageReset(serverID, serverName, rulesetID,rulesetName);
		}
		else
		{
			// A non-empty RulesetId forces a reset on every request, not just when the server id
			// differs.
			if ((ServerId != serverID) || (RulesetId != ""))
			{
				debugMessage("MonitorPage.initializePageData() Loading new server: (" + serverName + ")" + ServerId + " => " + serverID);
				pageReset(serverID, serverName,rulesetID,rulesetName);
			}

			// A new path clears the status text and marks the data NOTLOADED, so the page reloads
			// its data but keeps the server identity.
			if ((PreviousPath == null) || (PreviousPath != Request.Path) || (PreviousPath.Length == 0))
			{
				StatusMessage = "";
				debugMessage("PATH: " + Request.Path);
				PreviousPath = Request.Path;
				LoadState = Info.LoadStates.NOTLOADED;
			}

		}



		/*
		 * setup controls
		 */
		if (m_ConfigureAlertsLink != null)
		{
			// The link targets _parent so the alert configuration page replaces the enclosing
			// frame instead of loading inside this one.
			m_ConfigureAlertsLink.NavigateUrl = "./serverAlertConf.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			m_ConfigureAlertsLink.Text = GetString("Links.ConfigureAlerts");
			m_ConfigureAlertsLink.CssClass = "bb";
			m_ConfigureAlertsLink.Target = "_parent";
		}
			
		if (m_debugMsg != null)
		  m_debugMsg.CssClass = "debug";

		if (m_LoadingImage != null)
		{
			m_LoadingImage.ImageUrl = pageLoadingImage;
			m_LoadingImage.CssClass = "loading";
		}


		// The version is read only when it is empty but not null. A failed registry read stores an
		// empty string, so the read is tried again on the next request.
		if ((ProductVersion != null) && (ProductVersion.Length < 1))
		{
			try 
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ManagementSuite\\Setup\\Version");
				if(key != null)
				{
					ProductVersion = key.GetValue("ProductVersion").ToString ();
				}
			}
			catch
			{
				ProductVersion = "";
			}
		}

		// Runs last, after any pageReset, so the system query uses the final server id.
		m_Info.querySystemInfo(QueryDevice);

		debugMessageT("MonitorPage::initializePageData() end");
	}

	protected void updateSessionData()
	{
		debugMessageT("MonitorPage::updateSessionData() start");
		//SPECIAL CASE!!! serverAlerts (Alert pages especially) may or may not be frawmed but we need a UID
		//otherwise, we are shooting ourselves in the foot, but if the debug option is on, then yes the session value
		//should probably be set.  Unfortunately, this means that for now, any non framed page now needs a UID even if
		//it doesn't require DEBUG to be on.
		updateSessionValue("UID");


		// An empty language, from session, query string and form alike, falls back to the
		// three-letter code of the current culture.
		Language_ = updateSessionValue("Language");
		if (Language_ == "")
		{
			Language_ = L10n.GetBrowserLanguageThreeLetterCode(L10n.GetCurrentCulture().ToString());
		}
		
		debugMessage("lang: " + Language_);

		updateSessionValue("connectstring");
		updateSessionValue("dbID");
		updateSessionValue("Core");

		// Set the admin flag
		try
		{
			// Only a stored value that parses as true sets CanModify. False leaves the previous
			// value, and text that does not parse is logged and ignored.
			if (Convert.ToBoolean(updateSessionValue("isAdmin")))
				CanModify = true;
			debugMessage("updateSessionData() Set ADMin: " + CanModify);
		}
		catch (FormatException e)
		{
			debugMessage("updateSessionData() cant convert 'isAdmin' [" + updateSessionValue("isAdmin") + "] to boolean: " + e.Message);
		}

		// This only logs when the session holds no connectstring. ToString on the missing value
		// throws, and the handler records the message.
		try { System.Web.HttpContext.Current.Session["connectstring"].ToString(); }
		catch (Exception e) { debugMessage("updateSessionData() Current.Session[\"connectstring\"] :" + e.Message); }

		debugMessageT("MonitorPage::updateSessionData() end");
	}

	protected virtual void initializePage()
	{
		debugMessageT("MonitorPage::initializePage() start");
		if (m_isFromFrame)
		{
			string serverName = "";
			initializePageData();
		
			// With neither a server nor a ruleset there is nothing to show, so an error with
			// status 4 is recorded and control setup is skipped.
			if ((ServerId == "")&&(RulesetId == ""))
			{
				errorMessage(GetString("error.notarget"), 4);
				return;
			}

			debugMessage("MonitorPage.initializePage() server id: " + ServerId + "(" + serverName + ") ln=" + Language_);
		}
		debugMessage("RUNNING AS USER: " + System.Environment.UserName);


		/*
		 * setup controls
		 */
		if (m_ConfigureAlertsLink != null)
		{
			m_ConfigureAlertsLink.NavigateUrl = "./serverAlertConf.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			m_ConfigureAlertsLink.Text = GetString("Links.ConfigureAlerts");
			m_ConfigureAlertsLink.CssClass = "bb";
		}
			
		if (m_debugMsg != null)
		  m_debugMsg.CssClass = "debug";

		if (m_LoadingImage != null)
		{
			m_LoadingImage.ImageUrl = pageLoadingImage;
			m_LoadingImage.CssClass = "loading";
		}

		debugMessageT("MonitorPage::initializePage() end");
	}

	protected virtual  void pageReset(string id, string name, string rulesetId,string rulesetName)
	{
		// The status is cleared first so the loading image chosen from PageUpdateStatus shows the
		// idle state after a reset.
		PageUpdateStatus = 0;

		m_Info.Reset(id, name, rulesetId,rulesetName);
		m_Info.updateSystemHealthState();

		errorMessageReset();

		m_Info.RefreshTables();
		// Clearing the flag stops the next initializePageData from resetting again unless the
		// server or ruleset changes.
		m_Info.RefreshServerData = false;

		// NOTE: dont clear session values.  Some values are site wide, not
		// page or frame spefic and setting them is expensive(db queries).
	}

	/*
	 * used to recreate a refresh META tag for pages which define a refresh timeout
	 */

	protected virtual string pageRefresh()
	{
		string ret = "";
		string tmpRefresh = "";
		string page = Request.Path;
		// norefresh=true is appended to the refresh URL so the reloaded page can tell an automatic
		// refresh from a user navigation.
		string qs = "cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName) + "&amp;ln=" + Language_ + "&amp;norefresh=true";
		
		// A RefreshTimeout of 0 or less yields an empty string, so no meta tag is written. For
		// example, a timeout of 30 gives content "30; url=<path>?cidn=...&norefresh=true".
		if (RefreshTimeout > 0)
		{
			if (page.IndexOf("?") > 0)
				tmpRefresh = page + "&amp;" + qs;
			else
				tmpRefresh = page + "?" + qs;

			ret = "<meta http-equiv=\"refresh\" content=\"" + RefreshTimeout.ToString() +
				 "; url=" + tmpRefresh + "\">";

			debugMessage("pageRefresh() refreshing: " + tmpRefresh);
		}

		return ret;
	}

	/*
	 * Updates session.Value with value found in QueryString.  If none found, return existing value
	 * otherwise, return empty string.
	 */
	protected string updateSessionValue(string name)
	{
		debugMessageT("MonitorPage::updateSessionValue() start");
		
		// The session value takes precedence over the query string, which takes precedence over
		// the form. Once a value is stored, later query values do not replace it for the rest of
		// the session.
		string ret = "";
		debugMessage("updateSessionValue( " + name + ")");

		if (System.Web.HttpContext.Current.Session[name] == null)
		{
			if (Request.QueryString[name] != null)
			{
				ret = Request.QueryString[name];
				// An empty query value is stored as well, and it then blocks later non-empty
				// values in the same way.
				System.Web.HttpContext.Current.Session[name] = ret;
				debugMessage("updateSessionValue() Setting Session value " + name + " to: " + ret);
			}
			else if (Request.Form[name] != null)
			{
				debugMessage(" found it in the formdata ");
				ret = Request.Form[name];
				System.Web.HttpContext.Current.Session[name] = ret;
				debugMessage("updateSessionValue() Setting Session value " + name + " to: " + ret);
			}
			else
			{
				debugMessage("updateSessionValue() value: [" + name + "] doesn't seem to be set anywhere");
			}
		}
		else
		{
			ret = System.Web.HttpContext.Current.Session[name].ToString();
			debugMessage("updateSessionValue() Session value: " + name + " is already set to: " + ret);
		}

		debugMessageT("MonitorPage::updateSessionValue() end");
		return ret;
	}

	//
	// Compute the Server ID
	//
	public string ComputerIDn
	{
		get
		{
			// Uses the same precedence as initializePageData: cidn when present and non-empty,
			// otherwise serverid, which may be null.
			if (!string.IsNullOrEmpty(Request.QueryString["cidn"]))
				return Request.QueryString["cidn"];
			else
				return Request.QueryString["serverid"];
		}
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		debugMessage("MonitorPage:OnLoad() called");
	}

	protected override void SetPageProperties()
	{
		base.SetPageProperties();
		
		// Every property that forwards to m_Info needs this line to have run first, or it throws a
		// null reference.
		m_Info = new CyviVia.WebConsole.ClientComm.Info(HttpContext.Current.Session, ComputerIDn);
		m_Info.updateSystemHealthState();
		m_waiting_pShell = new CyviVia.WebConsole.ClientComm.ProviderShell(m_Info);
		// IsOracle comes from the base page's Dictionary. A missing entry converts to false.
		m_Info.IsOracle = Convert.ToBoolean(base.Dictionary["IsOracle"]);
		RBARole = "BASIC WEB CONSOLE";
	}

	protected override void OnRequest()
	{
		base.OnRequest();
		initializePage();

		debugMessage("MonitorUtil.OnRequest() called");
		debugMessage("RUNNING AS USER: " + System.Environment.UserName);
		// A LOG query value turns on provider shell logging and is saved to the session, so later
		// requests without LOG keep the same setting.
		if (Request.QueryString["LOG"] != null)
		{
			pShell.Log = Request.QueryString["LOG"];
			pShell.LogPath = Server.MapPath("xml") + "PSHELL.log";

			Session["LOG"] = Request.QueryString["LOG"];
			Session["LOGPATH"] = Server.MapPath("PSHELL.log");
		} 
		else if (Session["LOG"] != null)
		{
			pShell.Log = Session["LOG"].ToString();
			pShell.LogPath = Session["LOGPATH"].ToString();
		}
	}

	protected override void OnPostBack()
	{
		base.OnPostBack ();
		// Postbacks run the same page initialization and log setup as first requests.
		initializePage();
		if (Request.QueryString["LOG"] != null)
		{
			pShell.Log = Request.QueryString["LOG"];
			pShell.LogPath = Server.MapPath("xml") + "PSHELL.log";

			Session["LOG"] = Request.QueryString["LOG"];
			Session["LOGPATH"] = Server.MapPath("PSHELL.log");
		}
		else if (Session["LOG"] != null)
		{
			pShell.Log = Session["LOG"].ToString();
			pShell.LogPath = Session["LOGPATH"].ToString();
		}
	}

	//========================
	// Public access properties & methods for the MonitorPage Class
	//========================
	public int QueryDevice
	{
		get
		{
			return m_QueryDevice;
		}
		set
		{
			m_QueryDevice = value;
		}
	}
	
	public int UpdateHealth
	{
		get
		{
			return m_UpdateHealth;
		}
		set
		{
			m_UpdateHealth = value;
		}
	}

	public int PageUpdateStatus
	{
		// Stored on m_Info, not on the page. Use the lower-case pageUpdateStatus setter when the
		// loading image must change with it.
		get {return m_Info.PageUpdateStatus;}
		set {m_Info.PageUpdateStatus = value;}
	}
	
	public int Status
	{
		get {return m_Info.Status;}
		set {m_Info.Status = value;}
	}

	public string StatusMessage
	{
		get {return m_Info.StatusMessage;}
		set {m_Info.StatusMessage = value;}
	}

	public ArrayList DebugMessages
	{
		// Static on Info, so the list is shared by every page and request in the process.
		get {return CyviVia.WebConsole.ClientComm.Info.DebugMessages;}
		set {CyviVia.WebConsole.ClientComm.Info.DebugMessages = value;}
	}

	public string Language_
	{
		get {return m_Info.Language_;}
		set {m_Info.Language_ = value;}
	}

	public string ServerAttrType
	{
		get {return m_Info.ServerAttrType;}
		set {m_Info.ServerAttrType = value;}
	}

	public int cpuCnt
	{
		get {return m_Info.cpuCnt;}
	}

	public string cpuFamily
	{
		get {return m_Info.cpuFamily;}
	}

	public bool CanConnect
	{
		get {return m_Info.CanConnect;}
		set {m_Info.CanConnect = value;}
	}

	public int currentDeviceHealth
	{
		get
		{
			// Without a connection the result is 0 and no provider call is made.
			int health = 0;
			if (CanConnect)
			{
				// A fresh shell is built on each read so the shared pShell keeps its current
				// provider. An empty health value maps to 0.
				CyviVia.WebConsole.ClientComm.ProviderShell healthShell = new CyviVia.WebConsole.ClientComm.ProviderShell(m_Info);
				healthShell.ChangeProvider("/health");
				string current = healthShell.getNodeValue("health_info/health/current");
				health = (current == "") ? 0 : Convert.ToInt32(current);
			}
			return health;
		}
	}

	public string RulesetName
	{
		get {return m_Info.RulesetName;}
		set {m_Info.RulesetName = value;}
	}

	public CyviVia.WebConsole.ClientComm.Info.LoadStates LoadState
	{
		get {return m_Info.LoadState;}
		set {m_Info.LoadState = value;}
	}

	public CyviVia.WebConsole.ClientComm.Client ProviderInterface
	{
		get {return m_Info.ProviderInterface;}
		set {m_Info.ProviderInterface = value;}
	}

	public string PreviousPath
	{
		get {return m_Info.PreviousPath;}
		set {m_Info.PreviousPath = value;}
	}

	public string ProductVersion
	{
		get {return m_Info.ProductVersion;}
		set {m_Info.ProductVersion = value;}
	}

	public string ServerId
	{
		get {return m_Info.ServerId;}
		set {m_Info.ServerId = value;}
	}

	public string ServerName
	{
		get {return m_Info.ServerName;}
		set {m_Info.ServerName = value;}
	}

	public string IPAddr
	{
		get {return m_Info.ipAddr;}
		set {m_Info.ipAddr = value;}
	}

	public string DeviceID
	{
		get {return m_Info.DeviceID;}
		set {m_Info.DeviceID = value;}
	}

	public string HWMonitoringType
	{
		get {return m_Info.HWMonitoringType;}
		set {m_Info.HWMonitoringType = value;}
	}

	public bool IsServer
	{
		get
		{
			bool mServer = false;
			// Exactly one row is required. It counts as a server when either the LDSMManaged or
			// the LSMOEM column is 1, and any other row count gives false.
			DataTable dt = (DataTable)m_Info.getTable(SqlQueries.GetIsManagedByProduct, ComputerIDn);
			if (dt.Rows.Count == 1)
			{
				if ( dt.Rows[0]["LDSMManaged"]!=DBNull.Value && Convert.ToInt32(dt.Rows[0]["LDSMManaged"])==1 )
					mServer = true;
				else if ( dt.Rows[0]["LSMOEM"]!=DBNull.Value && Convert.ToInt32(dt.Rows[0]["LSMOEM"])==1 )
					mServer = true;
			}
 
			return mServer;
		}
	}

	public bool IsAMT
	{
		get
		{
			// Case-insensitive substring match, so any monitoring type containing AMT qualifies.
			// IsASIC and IsDRAC work the same way.
			return HWMonitoringType.ToUpper().IndexOf("AMT") >= 0;
		}
	}

	public bool IsASIC
	{
		get
		{
			return HWMonitoringType.ToUpper().IndexOf("ASIC") >= 0;
		}
	}

	public bool IsDRAC
	{
		get
		{
			return HWMonitoringType.ToUpper().IndexOf("DRAC") >= 0;
		}
	}

	public string HWServerType
	{
		get {return m_Info.HWServerType;}
		set {m_Info.HWServerType = value;}
	}

	public string OSType
	{
		get {return m_Info.ServerType;}
		set {m_Info.ServerType = value;}
	}
	
	public string RTInvMon
	{
		get {return m_Info.RTInvMon;}
		set {m_Info.RTInvMon = value;}
	}

	public string OSName
	{
		get {return m_Info.OSName;}
		set {m_Info.OSName = value;}
	}

	public string OSVersion
	{
		get {return m_Info.OSVersion;}
		set {m_Info.OSVersion = value;}
	}

	public string ServerType
	{
		get {return m_Info.ServerType;}
		set {m_Info.ServerType = value;}
	}

	public int ServerPort
	{
		get {return m_Info.ServerPort;}
		set {m_Info.ServerPort = value;}
	}

	public bool RefreshServerData
	{
		get {return m_Info.RefreshServerData;}
		set {m_Info.RefreshServerData = value;}
	}

	//
	// getter and setter for the debug flag
	//
	public bool DEBUG
	{
		// DEBUG and debugOn are two names for the same static flag on Info, and the same holds for
		// VerboseDEBUG and verboseDebugOn.
		get {return CyviVia.WebConsole.ClientComm.Info.DEBUG;}
		set {CyviVia.WebConsole.ClientComm.Info.DEBUG = value;}
	}
	public bool debugOn
	{
		get {return CyviVia.WebConsole.ClientComm.Info.DEBUG;}
		set {CyviVia.WebConsole.ClientComm.Info.DEBUG = value;}
	}

	public bool VerboseDEBUG
	{
		get {return CyviVia.WebConsole.ClientComm.Info.VerboseDEBUG;}
		set {CyviVia.WebConsole.ClientComm.Info.VerboseDEBUG = value;}
	}
	public bool verboseDebugOn
	{
		get {return CyviVia.WebConsole.ClientComm.Info.VerboseDEBUG;}
		set {CyviVia.WebConsole.ClientComm.Info.VerboseDEBUG = value;}
	}

	protected int DebugMsgCnt
	{
		get {return CyviVia.WebConsole.ClientComm.Info.DebugMsgCnt;}
		set {CyviVia.WebConsole.ClientComm.Info.DebugMsgCnt = value;}
	}

	public int pageUpdateStatus
	{
		get {return PageUpdateStatus;}
		set {
			// Unlike PageUpdateStatus, this setter also refreshes the loading image so it matches
			// the new status.
			PageUpdateStatus = value;
			if (m_LoadingImage != null)
				m_LoadingImage.ImageUrl = pageLoadingImage;
		}
	}

	private string pageLoadingImage
	{
		get
		{
			// Status 1 selects the busy image, and every other value selects the idle image.
			if (PageUpdateStatus == 1)
				return GetString("img.updateimage1");
			else
				return GetString("img.updateimage0");
		}
	}

	public string RulesetId
	{
		get {return m_Info.RulesetId;}
		set {m_Info.m_RulesetId = value;}
	}

	public bool CanModify
	{
		get {return m_Info.CanModify;}
		set {m_Info.CanModify = value;}
	}

	public int ServerHealth
	{
		get {return m_Info.ServerHealth;}
		set {m_Info.ServerHealth = value;}
	}

	public string ServerHealthHTML
	{
		get {return m_Info.ServerHealthHTML;}
	}
	public string ServerHealthString
	{
		get {return m_Info.ServerHealthString;}
	}

	public bool MonitoringInstalled
	{
		get {return m_Info.MonitoringInstalled;}
		set {m_Info.MonitoringInstalled = value;}
	}

	public void setProviderPage(string page)
	{
		m_Info.setProviderPage(page);
	}


	public int formatBlocksize
	{
		get {return m_formatBlocksize;}
		set {m_formatBlocksize = value;}
	}
	
	public int formatPrecision
	{
		get {return m_formatPrecision;}
		set {m_formatPrecision = value;}
	}
	public bool ProviderSuccess
	{
		get {return m_Info.ProviderSuccess;}
		set {m_Info.ProviderSuccess = value;}
	}
	
	public int RefreshTimeout
	{
		get {return m_Info.RefreshTimeout;}
		set {m_Info.RefreshTimeout = value;}
	}

	public ArrayList InstalledComponents
	{
		get { return m_Info.InstalledComponents; }
		set { m_Info.InstalledComponents = value; }
	}

	public CyviVia.WebConsole.ClientComm.ProviderShell pShell
	{
		get { return m_waiting_pShell; }
	}

	// Convenience function to quickly determine if a particular
	// agent is installed.
	public bool ProviderIsInstalled(string exeName)
	{
       bool   ValidInventory = false;
       XmlDocument inventory_doc = null;

       // Returns false without querying when monitoring is not installed or the inventory provider
       // returns no document.
       if (m_Info.MonitoringInstalled)
       {
          m_waiting_pShell.ChangeProvider("/inventory");
          inventory_doc = m_waiting_pShell.ProviderData;

          if (inventory_doc != null)
          {
             string ucaseExeName = exeName.ToLower();
             XmlNodeList xnl            = inventory_doc.SelectNodes("//LDPROV/collector-config/providers/provider");

             if (xnl != null)
             {
                foreach (XmlNode node  in  xnl)
                {
                   // Matching is case-insensitive and requires the provider name to start with
                   // exeName. The first match decides, and a "file not found" response on it means
                   // not installed.
                   if (XmlUtil.GetAttribute(node, "name").Trim().ToLower().IndexOf(ucaseExeName) == 0)
                   {
                      if (XmlUtil.GetAttribute(node, "response").Trim().ToLower() == "file not found")
                         break;
                      else
                      {
                         ValidInventory = true;
                         break;
                      }
                   }
                }
             }
          }
       }
       return ValidInventory;
	}

    public string xmlEncode(string data)
    {
       UTF8Encoding  enc = new UTF8Encoding();
       byte[]   bytes  = enc.GetBytes(data);
       char[]   chars  = enc.GetChars(bytes);

       string   result = "";
       for (int i = 0;  i < chars.Length;  ++i)
       {
          switch(chars[i])
          {
             case '<':
                result += "&lt;";
                break;
             case '>':
                result += "&gt;";
                break;
             case '&':
                // An ampersand is escaped only at the end of the text or before a space, so entity
                // references already present, such as &times;, pass through unchanged.
                if (i + 1 >= chars.Length || chars[i+1] == ' ')  // don't convert things like &times;
                   result += "&amp;";
                else
                   result += chars[i];
                break;
             case '\'':
                result += "&apos;";
                break;
             case '"':
                result += "&quot;";
                break;
             case '\n':
                result += "&#13;";
                break;
             case '\r':
                result += "&#10;";
                break;
             default:
                result += chars[i];
                break;
          }
       }
       return(result);
    }

	//
	// Return the shared common client side java script
	//
	public string commonJavaScript()
	{
		string ret = "";
		// The script is only emitted when the device is reachable and UpdateHealth is 1. It pushes
		// the current health value into the serverHealth frame if that frame and its reloadHealth
		// function exist.
		if (CanConnect && (UpdateHealth == 1))
		{
			ret = "\n<script language=\"javascript\" >\n<!--\n";
			
			ret += "if(top.findWindow)\n";
			ret += "{\n";
			ret += "\tvar healthWindow = top.findWindow( top, \"serverHealth\" );\n";
			ret += "\tif(healthWindow != null)\n";
			ret += "\t\tif(healthWindow.reloadHealth)\n";
			ret += "\t\t\thealthWindow.reloadHealth(" + currentDeviceHealth + ");\n";
			ret += "}\n";
			
			ret += "\n-->\n</script>\n";
		}

		return ret;
	}

	//==================
	//
	// Public access methods for the MonitorPage Class
	//
	//==================
	public string pageTitle(string context, string title)
	{
		return pageTitle(context);
	}
	public string pageTitle(string context)
	{
		string title = GetString("pagetitle." + context);
		string buf;
		string serverName = ServerName;

		debugMessage("Server health: " + ServerHealth);
		// When a ruleset is shown, its name replaces ServerName on m_Info, and the change persists
		// for later reads of ServerName in the same request.
		if (RulesetId != "")
			ServerName = RulesetName;

		buf = "\r\n";
		buf += "<div id=header class=\"pageHeader\">";
		buf += "<table class=\"pageTitle\" width=\"100%\">\n";
		buf += "<tr>";
		buf += "<td nowrap>" + title + "</td>";
		if (DEBUG && ProductVersion != null)
			buf += "<td>build: " + ProductVersion + "</td>";
		buf += "</tr>\n";
		buf += "</table>\n</div>\n";

		// build help div
		buf += "<div id=helpTopic class=helpDiv0 onclick=\"closeHelp();\">\n";
		buf += "<table border=0 cellpadding=3 cellspacing=0>\n";
		buf += "<tr valign=top>\n";
		buf += "<td width=100% colspan=2>" + HttpUtility.HtmlEncode(ServerName) + " - " + title + "</td>\n";
		buf += "<td align=right><img src=\"img/close.gif\" border=0 width=12 height=12 onclick=\"closeHelp();\"></td>";
		buf += "</tr>\n</table>\n</div>\n<br>\n";

		return buf;
	}

	/*
	 * returns a title string.  The context[1] corresponds to the key used to 
	 * get the string and context[0] is used to get the string for the help.  This
	 * is translated in SecurePage.cs
	 *
	 * This differs from the above since the title is a link which spawns a popup window.
	 */
	public string pageTitleHelp(string context1, string content)
	{
		string helpContext = string.Empty;
		string title;
		string buf;
		string serverName = ServerName;

		// A context such as "perf#topic" splits at the first #. The left part selects the title
		// and help key, and the right part is stored in m_topic for the More Help link.
		if (context1.IndexOf("#") != -1)
		{
			Char[] cArr = new Char[] {'#'};
			helpContext = context1.Split(cArr, 2)[0];
			m_topic = context1.Split(cArr, 2)[1];
		}
		else
			helpContext = context1;

		title = GetString("pagetitle." + helpContext);
		buf = "";

		debugMessage("Server health: " + ServerHealth);
		if (RulesetId != "")
			ServerName = RulesetName;

		// This fallback only affects the local serverName copy, which the HTML built below does
		// not use.
		if (serverName == string.Empty)
		{
			if (RulesetName.Length > 0)
				serverName = RulesetName;
		}

		// Emits the popup, underline and refreshPage scripts plus the refresh_page form. Posting
		// that form sends page_reload=true back to the current URL, which initializePageData
		// treats as a full reset.
		buf = "\r\n<script language=\"javascript\" >\r\n<!--\r\nfunction showPopupWindow( url )\r\n{ \r\n\tpopup = window.open( url, \"openClient\", \"titlebar=1,directories=0,fullscreen=0,location=0,menubar=0,resizable=1,scrollbars=1,status=1,toolbar=0,width=620,height=420,left=100,top=100\", true );\r\n}\r\n\r\nfunction underline( ctl, show )\r\n{\r\n\tif ( null != ctl )\r\n\t{\r\n\t\tif ( show )\r\n\t\t\tctl.style.textDecoration = \"underline\";\r\n\t\telse\r\n\t\t\tctl.style.textDecoration = \"none\";\r\n\t}\r\n}\r\n\r\nfunction refreshPage( )\r\n{\r\n\tif (window.custom_refreshPage)\r\n\t{\r\n\t\tcustom_refreshPage();\r\n\t}\r\n\telse\r\n\t{\r\n\t\tdlg = document.refresh_page;\r\n\t\tif ( null != dlg )\r\n\t\t\tdlg.submit();\r\n\t}\r\n}\r\n\r\n\r\n-->\r\n</script>\r\n<form name=\"refresh_page\" method=post action=\"" + HttpUtility.HtmlEncode(Request.RawUrl) + "\" >\r\n<input type=\"hidden\" name=page_reload value=\"true\" >\r\n<input type=\"hidden\" name=reload_vars>\r\n</form>\r\n";
		buf += "<div id=header class=\"pageHeader\">";
		buf += "<table class=\"pageTitle\" width=\"100%\">\n";
		buf += "<tr><td width=\"15px\" ><img src=\"img/help.gif\" border=0 width=12 height=15 hspace=2 vspace=2 align=absmiddle onclick=\"showHelp();\"></td>\n";
		buf += "<td nowrap><a onMouseOver=\"underline(this,true)\" onMouseOut=\"underline(this,false)\" onClick=\"showPopupWindow( '" + Request.ApplicationPath.TrimEnd('/') + "/serverHealthAlerts.aspx?cidn=" + ServerId + "&m=" + HttpUtility.UrlEncode(ServerName) + "&ln=" + Language_ + "' );\" >" + title + "</a></td>";
		if (DEBUG && ProductVersion != null)
			buf += "<td>build: " + ProductVersion + "</td>\n";
		buf += "<td align=right>&nbsp;</td>\n";
		buf += "</tr>\n";
		buf += "</table>\n</div>\n";

		// build help div
		buf += "<div id=helpTopic class=helpDiv0 onclick=\"closeHelp();\">\n";
		buf += "<table border=0 cellpadding=3 cellspacing=0>\n";
		buf += "<tr valign=top>\n";
		buf += "<td width=100% colspan=2>" + content + "</td>\n";
		buf += "<td align=right><img src=\"img/close.gif\" border=0 width=12 height=12 onclick=\"closeHelp();\"></td>";
		buf += "</tr>\n";
		// m_topic is a field, so without a # in the context the link uses any topic set by an
		// earlier call on this page instance.
		if (m_topic != string.Empty)
			buf += "<tr><td colspan=2><a href=\"javascript:top.ShowHelp('" + m_topic + "');\" class=tree><img src=\"img/help.gif\" border=0 width=12 height=12 vspace=5 align=absmiddle>&nbsp;" + GetString("pagetitle.moreHelp") + "</a></td></tr>";
		buf += "</table>\n</div>\n<br>\n";

		return buf;
	}

	public string GetHealthIcon(int status)
	{
		return m_Info.GetHealthIcon(status);
	}

	public string GetHealthString(int status)
	{
		return m_Info.GetHealthString(status);
	}

	//
	// format human readable database info for easy display on the web page.
	//
	public void errorMessage(string message, int status)
	{
		m_Info.errorMessage(message, status);
	}

	//
	// reset the error message to null
	//
	public void errorMessageReset()
	{
		m_Info.errorMessageReset();
	}

	public void debugReset()
	{
		CyviVia.WebConsole.ClientComm.Info.debugReset();
	}

	public void debugMessageT(string message)
	{
		CyviVia.WebConsole.ClientComm.Info.debugMessageT(message);
	}

	public void debugMessage(string message)
	{
		CyviVia.WebConsole.ClientComm.Info.debugMessage(message);
	}

	//
	// retrieve the XML doc from the Provider service.
	//
	public XmlDocument queryProvider()
	{
		// The parameterless form never logs.
		return queryProvider(false);
	}

	public string queryProviderEx(bool log)
	{
		if (MonitoringInstalled)
		{
			return ProviderInterface.queryProviderEx(true);
		}
		else
			return null;
	}

	public XmlDocument queryProvider(bool Log)
	{
		// Callers must handle null. Without monitoring installed, an error with status 3 is
		// recorded and the provider's cached data is reset.
		if (MonitoringInstalled)
		{
			debugMessage("MONITORING INSTALLED");
			return m_Info.ProviderInterface.queryProvider(Log);
		}
		else
		{
			debugMessage("AGENTS NOT INSTALLED");
			errorMessage(GetString("product.agents.notinstalled"), 3);
			m_Info.ProviderInterface.dataReset();
			return null;
		}
	}

	public XmlDocument postProvider(string page)
	{
		return m_Info.ProviderInterface.postProvider(page);
	}

	//
	// Add a header row an xmllist or xmllistex object.
	// note: you must define your columns in xml (see collector_def_xml for proper format)
	//
	public void localizeTable(Table tb, string cssClass, string[] columns)
	{
		if (tb != null)
		{
			// Builds one header row of TableHeaderCell cells, one per column string, and appends
			// it after any rows the table already has.
			TableRow tbl = new TableRow();
			tb.CssClass = cssClass;

			foreach (string str in columns)
			{
				TableHeaderCell hdr = new TableHeaderCell();
				hdr.Text = str;
				tbl.Cells.Add(hdr);
			}
			tb.Rows.Add(tbl);
		}
	}

	//
	// add a row to one of the display tables on the page.
	// 'vals' is an array if strings in the order you want to display them.
	//
	// NOTE: header row css is "tblHdr" content row css is "listItem"
	//
	protected void addTableRow(Table tb, string[] vals, bool isheader = false, bool hasstatus = false, string statuscol = "")
	{
		if (tb != null)
		{
			TableRow tbl = new TableRow();
			TableCell cll;
			
			// The optional status cell always comes first, before the value cells, and gets the
			// statusIcon class.
			if (hasstatus)
			{
				cll = new TableCell();
				cll.Text = statuscol;
				cll.Wrap = false;
				cll.CssClass = "statusIcon";
				tbl.Cells.Add(cll);
			}		

			foreach (string v in vals)
			{
				cll = new TableCell();
				if (isheader)
				{
					cll.CssClass = "tblHdr";
					cll.Wrap = false;
				}
				else
					cll.CssClass = "listItem";

				cll.Text = v;
				tbl.Cells.Add(cll);
			}
			tb.Rows.Add(tbl);
		}
	}
	
	protected void addRow(Table tb, string strVal)
	{
		if (tb != null)
		{
			TableRow tbl;
			TableCell cll = new TableCell();
			tbl = new TableRow();
			cll.Wrap = false;
			tbl.Cells.Add(cll);
			tb.Rows.Add(tbl);
			cll.Text = strVal;
		}
	}

	public DataRow[] getTableRows(string qs, params object[] parameters)
	{
		return m_Info.getTableRows(qs, parameters);
	}
	

	public string FormatInteger(string strVal, string sUnits)
	{
		return FormatInteger(strVal, sUnits, m_formatBlocksize, m_formatPrecision);
	}

	public string FormatInteger(string strVal, string sUnits, int blockSize, int precision)
	{
		long data = 0;

		try 
		{
			// An empty string counts as 0. Text that is not numeric is rethrown as a plain
			// Exception carrying the original message, and other conversion errors such as
			// overflow propagate unchanged.
			if (strVal == "")
				strVal = "0";
			data = Convert.ToInt64(strVal);
		}
		catch (FormatException e)
		{
			throw new Exception("FormatInteger() exception: " + e.Message);
		}

		return FormatInteger(data, sUnits, blockSize, precision);
	}

	public string FormatInteger(long val, string sUnits)
	{
		return FormatInteger(val, sUnits, m_formatBlocksize, m_formatPrecision);
	}

	public string FormatInteger(long val, string sUnits, int blockSize, int precision)
	{
		string ret = "";
		long i = 0;
		decimal fval = (decimal)val;
		
		i = 0;
		// The loop divides while the value is strictly greater than blockSize, so exactly 1000
		// stays at 1000 with i at 0. Negative values are never scaled.
		while (fval > blockSize) 
		{
			fval /= blockSize;
			// not 1024, that would mean bytes to bits(bit = 1/8 byte)
			// so 1000 * 8(bits) = 8000.
			i++;
		}
		
		// i is counted in the scale of the input unit. For example, 2400 "mhz" with blockSize 1000
		// scales once to 2.4 with i at 1, and adding 2 for mhz gives i of 3, which selects GHz. An
		// "mv" input starts one step lower, at -1.
		if ((sUnits == "kb") || (sUnits == "khz") || (sUnits == "kv"))
			i++;
		else if ((sUnits == "mb") || (sUnits == "mhz"))
			i += 2;
		else if (sUnits == "mv")
			i--;

		
		// With precision 0, values at the third step or higher keep two decimals. Smaller steps
		// get 0.5 added and are then rounded to a whole number, so 2,500,000 bytes becomes 2.5 and
		// then 3 MB.
		if (i >= 3 && precision == 0)
			fval = Decimal.Round(fval, 2);
		else if (precision == 0)
		{
			fval = fval + (decimal)0.5;
			fval = Decimal.Round(fval, 0);
		}
		else
			fval = Decimal.Round(fval, precision);
		
		ret = fval.ToString() + "&nbsp;";
		// Byte units add a second &nbsp; before the unit label. A scale step outside 0 to 4
		// returns the number with no unit.
		if ((sUnits == "mb") || (sUnits == "bytes") || (sUnits == "kb") || (sUnits == "gb") || (sUnits == "tb"))
		{
			switch (i)
			{
				case 0:
					ret = ret + "&nbsp;" + GetString("units.bytes");
					break;
				case 1:
					ret = ret + "&nbsp;" + GetString("units.kb");
					break;
				case 2:
					ret = ret + "&nbsp;" + GetString("units.mb");
					break;
				case 3:
					ret = ret + "&nbsp;" + GetString("units.gb");
					break;
				case 4:
					ret = ret + "&nbsp;" + GetString("units.tb");
					break;
				default:
					break;
			}
			return ret;
		}

		if ((sUnits == "mhz") || (sUnits == "hz") || (sUnits == "khz") || (sUnits == "ghz"))
		{
			switch (i)
			{
				case 0:
					ret += GetString("units.hz"); //"&nbsp;Hz";
					break;
				case 1:
					ret += GetString("units.khz");
					break;
				case 2:
					ret += GetString("units.mhz");
					break;
				case 3:
					ret += GetString("units.ghz"); //"&nbsp;GHz";
					break;
				default:
					break;
			}
			return ret;
		}

		if ((sUnits == "v") || (sUnits == "mv"))
		{
			// Shifting by one maps -1 to millivolts, 0 to volts and 1 to kilovolts. For example,
			// 500 "mv" is never scaled, i is -1, and the label is mV.
			switch (i + 1) // + 1 because i may be -1
			{
				case 0:
					ret += GetString("units.mv");
					break;
				case 1:
					ret += GetString("units.v"); //"&nbsp;Volts";
					break;
				case 2:
					ret += GetString("units.kv");
					break;
				default:
					break;
			}
			return ret;
		}

		// An unrecognised unit string falls through and returns just the formatted number and its
		// trailing &nbsp;.
		if (sUnits == "c")
		{
			ret += "&deg; ";
			ret += GetString("units.c"); // "Celsius";
		}
		
		return ret;
	}

	protected override void OnPreRender(EventArgs e)
	{
		base.OnPreRender (e);
		// Debug messages are rendered here, late in the lifecycle, so the messages logged during
		// initialization and data loading appear in the debug table.
		if (DEBUG && m_debugMsg != null && DebugMessages != null)
		{
			// add any debug msgs
			foreach (string str in DebugMessages)
			{
				addRow(m_debugMsg, str);
			}
		}
		// This writes into the Literal created in the constructor, so a page without that control
		// in its markup still has a target.
		if (m_StatusMsg != null)
			m_StatusMsg.Text = StatusMessage;
	}

	public string GetL10nString(string key)
	{
		return L10n.GetString(key);
	}

	protected string GetHeader(string[] arrCols)
	{
		return GetDataRow(arrCols, true);
	}

	protected string GetDataRow(string[] arrCols, bool bHeader)
	{
		StringBuilder sb = new StringBuilder();
		sb.Append( "<tr valign=top>" );
		for (int i = 0; i < arrCols.Length; i++)
		{
			// Empty column strings become &nbsp;, so empty cells still render with their borders
			// and height.
			sb.AppendFormat("<td class={0} {1}>{2}</td>",
				bHeader ? "tblHdr" : "listItem",
				"nowrap",
				arrCols[i] != string.Empty ? arrCols[i] : "&nbsp;" );
		}
		sb.Append("</tr>\n");
		return sb.ToString();
	}
	}
}

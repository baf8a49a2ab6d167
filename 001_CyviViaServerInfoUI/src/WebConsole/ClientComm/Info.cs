/*
 * Keeps, per browser session, what the console knows of the device it shows, and fetches it on
 * demand. querySystemInfo reads the device record once and probes the agent, and
 * updateSystemHealthState reads the stored health. The Store methods turn agent XML replies into
 * the Cpu, Memory and Drives lists. All values sit in one Hashtable in the session, so every Info
 * built in that session shares them, while the agent Client is cached per object. Reset switches
 * the device and clears almost everything, while RefreshTables drops only the agent figures and
 * the loaded flag.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using CyviVia.ServerInfo.Business;
using CyviVia.ServerInfo.Data;

namespace CyviVia.WebConsole.ClientComm
{
	/// <summary>
	/// What the console knows of the device it shows: its record in the core database (name,
	/// address, agent port, OS, hardware monitoring type, health), its agent (ProviderInterface)
	/// and the figures last read from the agent. The values are kept in the session, so the frames
	/// and pages of one device share them; they are read again when another device is asked for.
	/// </summary>
	public class Info : CyviVia.ServerInfo.Data.Data
	{
		/// <summary>
		/// RefreshTables sets NOTLOADED; otherwise LoadState holds whatever was last assigned in
		/// the session.
		/// </summary>
		public enum LoadStates
		{
			NOTLOADED,
			loadFromDB,
			loadFromProvider,
			loadFromBoth,
		}

		/// <summary>
		/// load and status stay -1 until StoreCPUUsageProviderData reads them.
		/// </summary>
		public class cpuInfo
		{
			public string name = string.Empty;
			public double load = -1;
			public int status = -1;
		}

		/// <summary>
		/// StoreMemoryProviderData builds four entries in order: physical, virtual and swap, then a
		/// cache entry whose size is cached and whose used is buffered memory.
		/// </summary>
		public class memoryInfo
		{
			/// <summary>Total, as the agent gives it.</summary>
			public long size;
			public long used;
			/// <summary>Free share in percent.</summary>
			public int percentage;
			/// <summary>
			/// -1 until set; physical memory is always Healthy, and the cache entry keeps -1.
			/// </summary>
			public int status = -1;
		}

		/// <summary>
		/// One entry per diskusage device of the agent's reply.
		/// </summary>
		public class driveInfo
		{
			public string vol = string.Empty;
			public long size;
			public long used;
			/// <summary>Free share in percent.</summary>
			public int percentage;
			/// <summary>
			/// -1 for a drive reported with zero capacity, which getStatusIcon shows as blank.
			/// </summary>
			public int status = -1;
		}

		/// <summary>
		/// One Hashtable per session under this key holds all per-device values.
		/// </summary>
		const string SessionKey = "ClientComm.Info";

		#region debug (shared by all pages)

		/// <summary>
		/// Static, so the switches and the log are shared by every session and page.
		/// </summary>
		public static bool DEBUG;
		public static bool VerboseDEBUG;
		/// <summary>
		/// debugReset replaces the list rather than clearing it. At most 500 messages are kept
		/// while DebugMsgCnt counts every call, e.g. 600 calls keep 500 messages and count 600.
		/// </summary>
		public static ArrayList DebugMessages = new ArrayList();
		public static int DebugMsgCnt;
		const int MaxDebugMessages = 500;

		public static void debugReset()
		{
			lock (DebugMessages.SyncRoot)
				DebugMessages = new ArrayList();
			DebugMsgCnt = 0;
		}

		/// <summary>
		/// Does nothing unless DEBUG is on. Messages are HTML-encoded so they can be written into a
		/// page as text.
		/// </summary>
		public static void debugMessage(string message)
		{
			if (!DEBUG)
				return;
			lock (DebugMessages.SyncRoot)
			{
				if (DebugMessages.Count < MaxDebugMessages)
					DebugMessages.Add(HttpUtility.HtmlEncode(message));
				DebugMsgCnt++;
			}
		}

		/// <summary>
		/// Needs both VerboseDEBUG and DEBUG, since debugMessage still checks DEBUG; adds a
		/// millisecond time stamp.
		/// </summary>
		public static void debugMessageT(string message)
		{
			if (VerboseDEBUG)
				debugMessage(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
		}

		#endregion

		private readonly Hashtable m_state;
		private Client m_client;

		/// <summary>
		/// Reuses the session's Hashtable when one is there, so every Info made in that session
		/// sees the same values. With no session, the values live only in this object.
		/// </summary>
		public Info(HttpSessionState session, string cidn)
		{
			m_state = session == null ? null : session[SessionKey] as Hashtable;
			if (m_state == null)
			{
				m_state = new Hashtable();
				if (session != null)
					session[SessionKey] = m_state;
			}
		}

		/// <summary>
		/// A missing value or one of another type gives dflt, e.g. a stored int read as bool
		/// returns false.
		/// </summary>
		T Get<T>(string name, T dflt)
		{
			object o = m_state[name];
			return o is T ? (T)o : dflt;
		}

		void Set(string name, object value)
		{
			m_state[name] = value;
		}

		#region state

		public int PageUpdateStatus { get { return Get("PageUpdateStatus", 0); } set { Set("PageUpdateStatus", value); } }
		public int Status { get { return Get("Status", 0); } set { Set("Status", value); } }
		public string StatusMessage { get { return Get("StatusMessage", string.Empty); } set { Set("StatusMessage", value); } }
		public string Language_ { get { return Get("Language", string.Empty); } set { Set("Language", value); } }
		public string ServerAttrType { get { return Get("ServerAttrType", string.Empty); } set { Set("ServerAttrType", value); } }
		public bool CanConnect { get { return Get("CanConnect", false); } set { Set("CanConnect", value); } }
		public string RulesetName { get { return Get("RulesetName", string.Empty); } set { Set("RulesetName", value); } }
		/// <summary>
		/// Read-only view of m_RulesetId; both use the RulesetId entry.
		/// </summary>
		public string RulesetId { get { return m_RulesetId; } }
		public string m_RulesetId { get { return Get("RulesetId", string.Empty); } set { Set("RulesetId", value); } }
		public LoadStates LoadState { get { return Get("LoadState", LoadStates.NOTLOADED); } set { Set("LoadState", value); } }
		/// <summary>
		/// Defaults to null, not an empty string.
		/// </summary>
		public string PreviousPath { get { return Get<string>("PreviousPath", null); } set { Set("PreviousPath", value); } }
		public string ProductVersion { get { return Get("ProductVersion", string.Empty); } set { Set("ProductVersion", value); } }
		public string ServerId { get { return Get("ServerId", string.Empty); } set { Set("ServerId", value); } }
		public string ServerName { get { return Get("ServerName", string.Empty); } set { Set("ServerName", value); } }
		/// <summary>
		/// Changing the address or port drops the cached Client, so the next ProviderInterface use
		/// targets the new values.
		/// </summary>
		public string ipAddr { get { return Get("ipAddr", string.Empty); } set { Set("ipAddr", value); m_client = null; } }
		public int ServerPort { get { return Get("ServerPort", 0); } set { Set("ServerPort", value); m_client = null; } }
		public string DeviceID { get { return Get("DeviceID", string.Empty); } set { Set("DeviceID", value); } }
		public string HWMonitoringType { get { return m_HWMonitoringType; } set { m_HWMonitoringType = value; } }
		/// <summary>
		/// null is stored as an empty string.
		/// </summary>
		public string m_HWMonitoringType { get { return Get("HWMonitoringType", string.Empty); } set { Set("HWMonitoringType", value ?? string.Empty); } }
		public string HWServerType { get { return Get("HWServerType", string.Empty); } set { Set("HWServerType", value ?? string.Empty); } }
		/// <summary>UNIX for a device that runs no Windows, else WIN32 (the names Remote offers its sessions by).</summary>
		public string ServerType { get { return Get("ServerType", string.Empty); } set { Set("ServerType", value); } }
		public string RTInvMon { get { return Get("RTInvMon", string.Empty); } set { Set("RTInvMon", value); } }
		public string OSName { get { return Get("OSName", string.Empty); } set { Set("OSName", value); } }
		public string OSVersion { get { return Get("OSVersion", string.Empty); } set { Set("OSVersion", value); } }
		public bool RefreshServerData { get { return Get("RefreshServerData", false); } set { Set("RefreshServerData", value); } }
		public bool CanModify { get { return Get("CanModify", false); } set { Set("CanModify", value); } }
		public int ServerHealth { get { return Get("ServerHealth", 0); } set { Set("ServerHealth", value); } }
		public bool MonitoringInstalled { get { return Get("MonitoringInstalled", false); } set { Set("MonitoringInstalled", value); } }
		public bool ProviderSuccess { get { return Get("ProviderSuccess", false); } set { Set("ProviderSuccess", value); } }
		public int RefreshTimeout { get { return Get("RefreshTimeout", 0); } set { Set("RefreshTimeout", value); } }
		public bool IsOracle { get { return Get("IsOracle", false); } set { Set("IsOracle", value); } }
		/// <summary>
		/// When nothing is stored, an empty list is created and stored, so the getter does not
		/// return null.
		/// </summary>
		public ArrayList InstalledComponents { get { return Get<ArrayList>("InstalledComponents", null) ?? List("InstalledComponents"); } set { Set("InstalledComponents", value); } }
		public ArrayList Cpu { get { return List("Cpu"); } }
		public ArrayList Memory { get { return List("Memory"); } }
		public ArrayList Drives { get { return List("Drives"); } }
		/// <summary>
		/// Set only by StoreCPUProviderData and RefreshTables.
		/// </summary>
		public int cpuCnt { get { return Get("cpuCnt", 0); } }
		public string cpuFamily { get { return Get("cpuFamily", string.Empty); } }

		/// <summary>
		/// Creates and stores an empty list on first use, so Cpu, Memory and Drives return the same
		/// list object across calls and pages of the session, and clearing it clears the stored
		/// data.
		/// </summary>
		ArrayList List(string name)
		{
			ArrayList l = Get<ArrayList>(name, null);
			if (l == null)
				Set(name, l = new ArrayList());
			return l;
		}

		public string ServerHealthString
		{
			get { return GetHealthString(ServerHealth); }
		}

		public string ServerHealthHTML
		{
			get { return GetHealthIcon(ServerHealth) + "&nbsp;" + ServerHealthString; }
		}

		/// <summary>The device's agent, at the address and port of its record.</summary>
		public Client ProviderInterface
		{
			// Built lazily from ipAddr and ServerPort; a Client set through the setter stays until
			// the address, port or Reset drops it.
			get { return m_client ?? (m_client = new Client(ipAddr, ServerPort)); }
			set { m_client = value; }
		}

		#endregion

		/// <summary>Forgets the device shown so far and takes this one.</summary>
		public void Reset(string id, string name, string rulesetId, string rulesetName)
		{
			// Only language, CanModify and IsOracle survive the Clear. Everything else, including
			// DeviceLoaded and CanConnect, is gone, so querySystemInfo reads the new device's
			// record and probes its agent again.
			string language = Language_;
			bool canModify = CanModify;
			bool isOracle = IsOracle;
			m_state.Clear();
			Language_ = language;
			CanModify = canModify;
			IsOracle = isOracle;
			ServerId = id ?? string.Empty;
			ServerName = name ?? string.Empty;
			m_RulesetId = rulesetId ?? string.Empty;
			RulesetName = rulesetName ?? string.Empty;
			// The cached Client points at the previous device's address and port.
			m_client = null;
		}

		/// <summary>Drops the figures read so far, so that they are read again.</summary>
		public void RefreshTables()
		{
			// The stored lists are emptied in place, so lists a page already holds are emptied
			// too.
			Cpu.Clear();
			Memory.Clear();
			Drives.Clear();
			Set("cpuCnt", 0);
			LoadState = LoadStates.NOTLOADED;
			// Makes the next querySystemInfo read the device record again.
			Set("DeviceLoaded", false);
		}

		/// <summary>The device's record: {0} is replaced by nothing; the one value is the device's id.</summary>
		const string DeviceQuery =
			"SELECT c.DeviceName, c.DeviceID, t.Address, t.HostName, o.OSType, o.Version, s.Installed, s.Port, m.HWMonitoringType, m.HWServerType, m.RTInvMon " +
			"FROM Computer c LEFT JOIN TCP t ON t.Computer_Idn = c.Computer_Idn " +
			"LEFT JOIN Operating_System o ON o.Computer_Idn = c.Computer_Idn " +
			"LEFT JOIN LDSystemManager s ON s.Computer_Idn = c.Computer_Idn " +
			"LEFT JOIN LDServerManager m ON m.Computer_Idn = c.Computer_Idn " +
			"WHERE c.Computer_Idn = ?";

		/// <summary>
		/// -1 when ServerId is empty or not a number. querySystemInfo and updateSystemHealthState
		/// then do nothing, while the ByDevice reads pass -1.
		/// </summary>
		int Idn
		{
			get
			{
				int id;
				return int.TryParse(ServerId, out id) ? id : -1;
			}
		}

		/// <summary>
		/// Reads the device's record once per device; with queryDevice 1 (or when not known yet)
		/// also asks its agent whether it answers.
		/// </summary>
		public void querySystemInfo(int queryDevice)
		{
			if (Idn < 0)
				return;
			// The record is read once per device. A device with no Computer row is still marked
			// loaded, so its fields keep their defaults until Reset or RefreshTables.
			if (!Get("DeviceLoaded", false))
			{
				DataRow[] rows = getTableRows(DeviceQuery, new object[] { Idn });
				if (rows.Length > 0)
				{
					DataRow r = rows[0];
					// A name given to Reset takes precedence over DeviceName.
					if (ServerName == string.Empty)
						ServerName = GetValue(r, "DeviceName");
					DeviceID = GetValue(r, "DeviceID");
					ipAddr = GetValue(r, "Address");
					OSName = GetValue(r, "OSType");
					OSVersion = GetValue(r, "Version");
					// Any OS type containing Windows counts as WIN32; everything else, including
					// an empty OS type, is UNIX.
					ServerType = OSName.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0 ? "WIN32" : "UNIX";
					HWMonitoringType = GetValue(r, "HWMonitoringType");
					HWServerType = GetValue(r, "HWServerType");
					RTInvMon = GetValue(r, "RTInvMon");
					int port;
					// A missing or non-numeric port gives 0; the setter also drops the cached
					// Client.
					ServerPort = int.TryParse(GetValue(r, "Port"), out port) ? port : 0;
					// Monitoring counts as installed only with Installed 1, a positive port and an
					// address, e.g. Installed 1 with a NULL port gives false.
					MonitoringInstalled = GetValue(r, "Installed") == "1" && ServerPort > 0 && ipAddr != string.Empty;
				}
				Set("DeviceLoaded", true);
				// Forces the first load of a device to probe the agent.
				queryDevice = 1;
			}
			// m_state is checked directly because the CanConnect getter returns false both when
			// not yet probed and when the probe failed.
			if (queryDevice == 1 || m_state["CanConnect"] == null)
			{
				bool answers = false;
				if (MonitoringInstalled)
				{
					// A separate Client keeps ProviderInterface's page, query and last reply as
					// they were.
					Client probe = new Client(ipAddr, ServerPort);
					probe.providerPage = "/health";
					// Only an HTTP 200 whose body parses as XML counts as answering; a 200 with
					// non-XML text counts as not connected.
					answers = probe.queryProvider(false) != null && probe.httpstatusCode == Client.HTTP_STATUS.OK;
				}
				CanConnect = answers;
			}
		}

		/// <summary>The device's health as the core holds it (AlertHealth.State; 0 when unknown).</summary>
		public void updateSystemHealthState()
		{
			if (Idn < 0)
				return;
			DataRow[] rows = getTableRows("SELECT State FROM AlertHealth WHERE Computer_Idn = ?", new object[] { Idn });
			int state;
			// No AlertHealth row, or a non-numeric State, gives 0, which StateName shows as
			// unknown.
			ServerHealth = rows.Length > 0 && int.TryParse(GetValue(rows[0], "State"), out state) ? state : 0;
		}

		/// <summary>
		/// Clears the query string so values from an earlier page are not sent with the new one.
		/// </summary>
		public void setProviderPage(string page)
		{
			ProviderInterface.providerPage = page;
			ProviderInterface.queryString = string.Empty;
		}

		#region messages and icons

		/// <summary>
		/// 1 is info, the value formatErrorMessage uses for states above Security. 0 and any value
		/// not listed map to unknown, e.g. 6 gives unknown here.
		/// </summary>
		static string StateName(int status)
		{
			switch (status)
			{
				case 1: return "info";
				case CompStatus.Healthy: return "normal";
				case CompStatus.Warning: return "warning";
				case CompStatus.Critical: return "critical";
				case CompStatus.Security: return "security";
				default: return "unknown";
			}
		}

		public string GetHealthIcon(int status)
		{
			// The file name comes from the state name, e.g. 4 gives img/health_critical.gif.
			return "<img src=\"img/health_" + StateName(status) + ".gif\" border=0 width=16 height=16 align=absmiddle>";
		}

		public string GetHealthString(int status)
		{
			// The key uses the same name, e.g. 3 looks up health.warning.
			return L10n.GetString("health." + StateName(status));
		}

		/// <summary>The icon of a state (0..5); -1 or another value gives a blank.</summary>
		public string getStatusIcon(int status)
		{
			// Values outside 0..5 get the blank image rather than the unknown icon.
			if (status < 0 || status > CompStatus.Security)
				return "<img src=\"img/blank.gif\" border=0 width=16 height=16 align=absmiddle>";
			return GetHealthIcon(status);
		}

		/// <summary>The message with the icon of its state, as shown at the top of a page.</summary>
		public string formatErrorMessage(string message, int status)
		{
			if (string.IsNullOrEmpty(message))
				return string.Empty;
			// States above Security get the info icon, e.g. 6 shows health_info, and negative
			// states get the blank image. message is inserted as it is, so it must already be
			// HTML.
			return "<div class=\"statusMsg\">" + getStatusIcon(status > CompStatus.Security ? 1 : status) + "&nbsp;" + message + "</div>";
		}

		/// <summary>Sets the page's message; a negative status keeps the message from being shown.</summary>
		public void errorMessage(string message, int status)
		{
			// Status is stored even when negative; only the message is emptied, e.g. -1
			// (Info_NotDisplayed) keeps the status and shows nothing.
			Status = status;
			StatusMessage = status < 0 ? string.Empty : formatErrorMessage(message, status);
		}

		public void errorMessageReset()
		{
			Status = 0;
			StatusMessage = string.Empty;
		}

		/// <summary>Shows why a post to the agent was not taken.</summary>
		public void showPostError(Client.HTTP_STATUS status)
		{
			switch (status)
			{
				case Client.HTTP_STATUS.UNAUTHORIZED:
				// 402 is shown with 401 and 403 as an authorization failure, as critical (4).
				case Client.HTTP_STATUS.PaymentRequired:
				case Client.HTTP_STATUS.FORBIDDEN:
					errorMessage(L10n.GetString("error.unauthorized"), 4);
					break;
				// No HTTP reply at all is shown as a warning (3).
				case Client.HTTP_STATUS.NO_RESPONSE:
					errorMessage(L10n.GetString("error.clientagent.noresponse"), 3);
					break;
				default:
					// Any other status is appended as its number, e.g. 500 gives "... (500)".
					errorMessage(L10n.GetString("product.agents.returningerrors") + " (" + (int)status + ")", 3);
					break;
			}
		}

		#endregion

		#region database

		public string GetValue(DataRow row, string column)
		{
			// A missing row, missing column or NULL all read as empty. Values are formatted with
			// the invariant culture so the text does not depend on the server's culture.
			if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
				return string.Empty;
			return Convert.ToString(row[column], CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The id is bound as a string, unlike ByDevice, which binds the parsed number.
		/// </summary>
		public DataTable getTable(string queryString, string id)
		{
			return getTable(queryString, new object[] { id });
		}

		public DataRow[] getTableRows(string queryString, string id)
		{
			return getTableRows(queryString, new object[] { id });
		}

		/// <summary>
		/// Every device read below binds the parsed id as its one value, so each query must have
		/// exactly one ? marker.
		/// </summary>
		DataRow[] ByDevice(string sql)
		{
			return getTableRows(sql, new object[] { Idn });
		}

		public DataRow[] getBiosInfo() { return ByDevice(SqlQueries.FullRecordByServerId("BIOS")); }
		public DataRow[] getSystemInfo() { return ByDevice(SqlQueries.SystemInfo); }
		public DataRow[] getMemoryInfo() { return ByDevice(SqlQueries.MemoryInfo); }
		public DataRow[] getOSInfo() { return ByDevice(SqlQueries.FullRecordByServerId("Operating_System")); }
		public DataRow[] getOSLinuxInfo() { return ByDevice(SqlQueries.FullRecordByServerId("LinuxOS")); }
		public DataRow[] getMBCacheInfo() { return ByDevice(SqlQueries.FullRecordByServerId("MBCache")); }
		public DataRow[] getHardDrives() { return ByDevice(SqlQueries.HardDrives); }
		public DataRow[] getTapeDrives() { return ByDevice(SqlQueries.FullRecordByServerId("TapeDrives")); }
		public DataRow[] getNetworkDevices() { return ByDevice(SqlQueries.FullRecordByServerId("NetworkAdapter")); }
		public DataRow[] getNetworkConfig() { return ByDevice(SqlQueries.FullRecordByServerId("NetworkConfig")); }
		public DataRow[] getServerAssetInfo() { return ByDevice(SqlQueries.FullRecordByServerId("SMAssetInfo")); }

		/// <summary>Windows software suites, or the packages of a UNIX device.</summary>
		public DataRow[] getSoftwarePackages()
		{
			// The table follows ServerType, which querySystemInfo sets; before that it is empty
			// and AppSoftwareSuites is read.
			return ByDevice(SqlQueries.FullRecordByServerId(ServerType == "UNIX" ? "Packages" : "AppSoftwareSuites"));
		}

		/// <summary>
		/// The device's alerts that are not purged, newest first: state, time, the alert's text in
		/// the console language (a column named by the language), ruleset and instance.
		/// </summary>
		public DataRow[] getHealthAlerts()
		{
			// Only exactly three letters A–Z after upper-casing are kept, anything else becomes
			// ENU, e.g. deu gives DEU and en-US gives ENU. The check matters because the language
			// is written into the SQL as a column alias, not bound.
			string lang = Language_.Length == 3 ? Language_.ToUpperInvariant() : "ENU";
			foreach (char c in lang)
				if (c < 'A' || c > 'Z')
					lang = "ENU";
			// RulesetName is selected as NULL so the result still has that column. The values bind
			// in marker order: language, then device id.
			return getTableRows(
				"SELECT a.AlertLog_Idn, a.EffectiveState, a.GMTTime AS LocalTime, coalesce(d.StringValue, a.AlertId) AS " + lang + ", NULL AS RulesetName, a.Instance " +
				"FROM AlertLog a LEFT JOIN AlertStrings d ON d.StringId = a.AlertId AND d.Lang = ? " +
				"WHERE a.Computer_Idn = ? AND a.Purge = 0 ORDER BY a.GMTTime DESC",
				new object[] { lang, Idn });
		}

		public DataRow[] getHealthAlertParams(string alertLogIdn)
		{
			int id;
			// A non-numeric id returns no rows without querying.
			return int.TryParse(alertLogIdn, out id) ? getTableRows(SqlQueries.GetAlertParameters, new object[] { id }) : new DataRow[0];
		}

		/// <summary>Uptime and last start from Operating_System.LastStartUpTime; both empty when it is not known.</summary>
		public void getUptimeInfo(string osName, ref string uptime, ref string lastReboot)
		{
			DataRow[] rows = ByDevice("SELECT LastStartUpTime FROM Operating_System WHERE Computer_Idn = ?");
			// When the time is unknown, both ref values keep what the caller passed in.
			if (rows.Length == 0 || rows[0]["LastStartUpTime"] == DBNull.Value)
				return;
			DateTime boot = Convert.ToDateTime(rows[0]["LastStartUpTime"]);
			// Measured against the web server's clock and shown as days then hours:minutes, e.g. 3
			// days 4 hours 5 minutes gives "3 04:05".
			TimeSpan up = DateTime.Now - boot;
			lastReboot = boot.ToString("g", CultureInfo.CurrentCulture);
			uptime = string.Format("{0} {1:00}:{2:00}", up.Days, up.Hours, up.Minutes);
		}

		/// <summary>True when the agent at the address is the current one (its monitoring pages are under /CommonMonitor/).</summary>
		public static bool IsEBAAgent(string address)
		{
			// Looks at the first row for that address; true only when its Installed value reads as
			// 1, so NULL gives false.
			DataTable t = new CyviVia.ServerInfo.Data.Data().getTable(
				"SELECT s.Installed FROM TCP t JOIN LDSystemManager s ON s.Computer_Idn = t.Computer_Idn WHERE t.Address = ?", new object[] { address });
			return t != null && t.Rows.Count > 0 && Convert.ToString(t.Rows[0][0]) == "1";
		}

		#endregion

		#region figures from the agent

		/// <summary>
		/// A missing node or unparsable text reads as 0.
		/// </summary>
		static long Long(XmlNode parent, string path)
		{
			XmlNode n = parent.SelectSingleNode(path);
			long v;
			return n != null && long.TryParse(n.InnerText.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
		}

		/// <summary>
		/// dflt covers a missing parent, a missing node or unparsable text; callers use it to pass
		/// a computed fallback.
		/// </summary>
		static double Number(XmlNode parent, string path, double dflt)
		{
			XmlNode n = parent == null ? null : parent.SelectSingleNode(path);
			double v;
			return n != null && double.TryParse(n.InnerText.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : dflt;
		}

		static XmlNode Page(XmlDocument doc, string page)
		{
			// Matches the LDPROV element whose PAGE child equals page. page is placed in the XPath
			// as a literal, so it must not contain a single quote.
			return doc == null ? null : doc.SelectSingleNode("//LDPROV[PAGE='" + page + "']");
		}

		/// <summary>Healthy, Warning or Critical from the used share against the alert's warning (severity 3) and critical (4) thresholds.</summary>
		static int StateOf(XmlNode alertConfig, double usedPercent)
		{
			// A missing threshold reads as 0 and counts as not set. Critical is tested first, e.g.
			// with warning 80 and critical 90, a share of 95 gives Critical, 85 gives Warning and
			// 70 gives Healthy.
			double warn = Number(alertConfig, "thresholds/threshold[severity='3']/set", 0);
			double crit = Number(alertConfig, "thresholds/threshold[severity='4']/set", 0);
			if (crit != 0 && usedPercent >= crit)
				return CompStatus.Critical;
			if (warn != 0 && usedPercent >= warn)
				return CompStatus.Warning;
			return CompStatus.Healthy;
		}

		/// <summary>Physical, virtual, swap and cache memory from the /vmemory/monitor reply (else /memory).</summary>
		public int StoreMemoryProviderData(XmlDocument doc)
		{
			// /vmemory/monitor is preferred when both are present; with neither, the stored list
			// is left unchanged and 0 is returned.
			XmlNode p = Page(doc, "/vmemory/monitor") ?? Page(doc, "/memory");
			if (p == null)
				return 0;
			Memory.Clear();
			XmlNode cfg = p.SelectSingleNode(".//alert_config");
			foreach (string kind in new[] { "Physical", "Virtual", "Swap" })
			{
				memoryInfo m = new memoryInfo();
				m.size = Long(p, ".//Total" + kind + "Memory");
				m.used = Long(p, ".//Used" + kind + "Memory");
				// The agent's used percentage is used when given, else it is computed, e.g. size
				// 8000 and used 6000 give 75; a size of 0 gives 0.
				double used = Number(p, ".//Used" + kind + "MemoryPercent", m.size > 0 ? 100.0 * m.used / m.size : 0);
				// Stores the free share, e.g. 75 used gives 25.
				m.percentage = 100 - (int)Math.Round(used);
				// Physical memory, and any reply without alert_config, counts as Healthy; virtual
				// and swap are checked against the used share.
				m.status = kind == "Physical" || cfg == null ? CompStatus.Healthy : StateOf(cfg, used);
				Memory.Add(m);
			}
			// The cache entry keeps percentage 0 and status -1.
			memoryInfo cache = new memoryInfo();
			cache.size = Long(p, ".//MemoryCached");
			cache.used = Long(p, ".//MemoryBuffered");
			Memory.Add(cache);
			return 1;
		}

		/// <summary>The drives of the /drives/usage (or /drives/usage/monitor) reply.</summary>
		public int StoreDriveProviderData(XmlDocument doc)
		{
			// /drives/usage is preferred when both are present; with neither, the stored list is
			// left unchanged and 0 is returned.
			XmlNode p = Page(doc, "/drives/usage") ?? Page(doc, "/drives/usage/monitor");
			if (p == null)
				return 0;
			Drives.Clear();
			XmlNode cfg = p.SelectSingleNode(".//alert_config");
			foreach (XmlNode d in p.SelectNodes(".//diskusage/device"))
			{
				driveInfo di = new driveInfo();
				XmlNode mount = d.SelectSingleNode("mountName");
				di.vol = mount == null ? string.Empty : mount.InnerText;
				di.size = Long(d, "capacity");
				di.used = Long(d, "bytesUsed");
				// Free share from percentAvailable, else from capacity and bytesUsed, e.g. 500 of
				// 2000 used gives 75.
				di.percentage = (int)Math.Round(Number(d, "percentAvailable", di.size > 0 ? 100.0 * (di.size - di.used) / di.size : 0));
				// Zero capacity gives -1; otherwise the used share is checked, e.g. 100 - 75 = 25.
				di.status = di.size == 0 ? -1 : cfg == null ? CompStatus.Healthy : StateOf(cfg, 100 - di.percentage);
				Drives.Add(di);
			}
			return 1;
		}

		/// <summary>The processors of the /CPUInfo reply: their count, family and names.</summary>
		public int StoreCPUProviderData(XmlDocument doc)
		{
			XmlNode p = Page(doc, "/CPUInfo");
			if (p == null)
				return 0;
			XmlNodeList cpus = p.SelectNodes(".//CPUInfo/CPU");
			// Rebuilding the list drops loads read earlier, so usage must be stored after this.
			Cpu.Clear();
			foreach (XmlNode c in cpus)
			{
				cpuInfo ci = new cpuInfo();
				XmlNode model = c.SelectSingleNode("modelname");
				ci.name = model == null ? string.Empty : model.InnerText;
				Cpu.Add(ci);
			}
			// The count is the number of CPU elements; the family comes from the first one's
			// vendor.
			Set("cpuCnt", cpus.Count);
			XmlNode vendor = cpus.Count > 0 ? cpus[0].SelectSingleNode("vendor") : null;
			Set("cpuFamily", vendor == null ? string.Empty : vendor.InnerText);
			return 1;
		}

		/// <summary>Each processor's load from the /CPUUsage reply (CPU[@index]/percentProcessorTime).</summary>
		public int StoreCPUUsageProviderData(XmlDocument doc)
		{
			XmlNode p = Page(doc, "/CPUUsage");
			if (p == null)
				return 0;
			XmlNodeList usage = p.SelectNodes(".//CPUUsage/CPU");
			// Entries are matched by position, not by the index attribute. Extra usage entries add
			// unnamed processors, e.g. 2 known CPUs and 4 usage entries give 4, the last two with
			// empty names.
			for (int i = 0; i < usage.Count; i++)
			{
				if (i >= Cpu.Count)
					Cpu.Add(new cpuInfo());
				cpuInfo ci = (cpuInfo)Cpu[i];
				ci.load = Number(usage[i], "percentProcessorTime", -1);
				// A missing load stays -1 with status -1; any load read is marked Healthy (2),
				// whatever its value.
				ci.status = ci.load < 0 ? -1 : 2;
			}
			return 1;
		}

		#endregion
	}
}

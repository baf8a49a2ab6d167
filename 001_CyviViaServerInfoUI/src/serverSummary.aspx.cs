/*
 * Shows a summary of one monitored server, filled from a background provider job and from stored
 * data. OnRequest starts a job for CPU, memory and drive paths. Each postback polls the job, or
 * starts a new one when none exists, and every pass ends in pageInit. pageInit keeps the page
 * hidden until the job completes, hands the job's XML to m_Info, resets the displayed values,
 * reads BIOS, system and OS rows, and fills the health or platform PopdownTable through init. The
 * markup reads the results through the public properties, most of which HTML-encode the stored
 * strings.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;

namespace CyviVia.ServerInfo.UI
{
	public class serverSummary : serverWaitingPage
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl pagediv = new HtmlGenericControl() ;

		public serverSummary()
		{
		}

		/// <summary>
		/// Reads the posted "_operation" field and gives an empty string when it is absent.
		/// </summary>
		public string Operation { get{ if (Request.Form["_operation"] != null) return Request.Form["_operation"].ToString(); return String.Empty; } }

		public string cpuLoad { get{return m_cpuLoad; } }
		public string uptime { get {return m_uptime;} }
		public string lastReboot { get {return m_lastReboot;} }
		public string percentUptime { get {return m_percentUptime;} }
		/// <summary>
		/// These fields hold the values for the server shown by this page instance, so each
		/// request keeps its own values.
		/// </summary>
		string m_BiosVer="";
		string m_Mfg="";
		string m_Model="";

		string m_ChassisType="";
		string m_OS="";
		string m_OSVer="";

		string m_cpuLoad="";
		string m_uptime="";
		string m_lastReboot="";
		string m_percentUptime="";
		int m_cpuStatus=0;
		int m_memoryStatus=0;
		string m_KernelVersion = null;
		/// <summary>
		/// This is static, so one value is shared by every instance of this page in the
		/// application; HealthTable reads it to pick a table.
		/// </summary>
		static public bool m_isWrapOn = false;

		static public bool IsWrapOn
		{
			get {return m_isWrapOn;}
			set {m_isWrapOn = value;}
		}

		string m_lsmLocalConsole = "";

		public string mfg { get {return HttpUtility.HtmlEncode(m_Mfg);} }
		public string model { get {return HttpUtility.HtmlEncode(m_Model);} }
		public string biosVer { get {return HttpUtility.HtmlEncode(m_BiosVer);} }

		public string OS { get {return HttpUtility.HtmlEncode(m_OS);} }
		public string OSversion { get {return HttpUtility.HtmlEncode(m_OSVer);} }

		public string cpuHealthIcon { get {return GetHealthIcon(m_cpuStatus);} }
		public string memoryHealthIcon { get {return GetHealthIcon(m_memoryStatus);} }

		public string chassisType { get { return HttpUtility.HtmlEncode(m_ChassisType); } }

		public string localConsole { get { return m_lsmLocalConsole; } }

		/// <summary>
		/// Builds an anchor that opens serverHealthAlerts.aspx in a popup, passing the URL-encoded
		/// server id, name and language. The trailing slash is trimmed from ApplicationPath, so a
		/// root application "/" yields "/serverHealthAlerts.aspx" rather than a doubled slash.
		/// </summary>
		public string serverHealthLink
		{
			get
			{
				string callString  = "<a style=\"cursor: hand;\" OnClick=\"showPopupWindow( '" + Request.ApplicationPath.TrimEnd('/') + "/serverHealthAlerts.aspx?cidn=" + urlArg(ServerId) + "&m=" + urlArg(ServerName) + "&ln=" + urlArg(Language_) + "' );\">";
				callString = callString + ServerHealthString + "</a>";
				return callString;
			}
		}

		private static string urlArg(object value)
		{
			return HttpUtility.UrlEncode(Convert.ToString(value));
		}

		private bool m_bShowErrMsg = false;
		private XmlDocument m_ProviderDoc = null;

		protected PopdownTable m_healthTable;
		protected PopdownTable m_platformTable;



		/// <summary>
		/// With wrapping on, health rows go to m_healthTable; otherwise they share m_platformTable
		/// with the platform rows.
		/// </summary>
		protected PopdownTable HealthTable
		{
			get
			{
				if (IsWrapOn == true)
					return m_healthTable;
				else
					return m_platformTable;
			}
		}

		/// <summary>
		/// Stores the Product Name and port number
		/// </summary>
		private m_clientProdInfo getProdInfo()
		{
			// Reads Port and VRootDirectory from the first row of the ProdInfo query for this
			// server. Any exception is swallowed, including the one raised when the query returns
			// no rows, and leaves both fields empty.
			m_clientProdInfo prodInfo = new m_clientProdInfo();

			DataRow[] tempdata = null;

			try 
			{
				tempdata = getTableRows(SqlQueries.ProdInfo,
					new Object[] {ServerId});
			
				if (tempdata != null)
				{
					prodInfo.prodName = Convert.ToString(tempdata[0]["VRootDirectory"]);
					prodInfo.prodPort = Convert.ToString(tempdata[0]["Port"]);
				}

			} 
			catch{}
			
			return prodInfo;
		}

		/// <summary>
		/// Holds the port and virtual root used to build the local console link; both default to
		/// empty strings.
		/// </summary>
		protected class m_clientProdInfo {
			public string prodName = "";
			public string prodPort = "";
		}

		public void pageInit()
		{
			// Unless an error message is flagged to stay, the status message is cleared on each
			// pass.
			if (m_bShowErrMsg == false)
			{
				StatusMessage = "";
				m_bShowErrMsg = false;
			}
			// While there is no provider XML, the content div stays hidden, and the method returns
			// while the job is still running. Once the job has completed without a document and
			// the server can't be reached, one error message is chosen. For AMT, an existing
			// message is kept or the out-of-band text is used. Otherwise the missing-agent text is
			// used, or the agent-error text when no message is set. Processing then continues with
			// the page shown.
			if (m_ProviderDoc == null)
			{
				pagediv.Visible = false;

				if (Waiting_JobComplete == true)
				{
					if (!CanConnect)
					{
						if (IsAMT)
						{
							if (Waiting_ErrorMessage == null || Waiting_ErrorMessage.Length == 0)
								Waiting_ErrorMessage = m_Info.formatErrorMessage(SecurePage.GetString("device.OOBMessage"), 3);

						}
						else if (MonitoringInstalled == false)
						{
							Waiting_ErrorMessage = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
						}
						else if (Waiting_ErrorMessage == "")
						{
							Waiting_ErrorMessage = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.returningerrors"), 3);
						}

					}
				}
				else
					return;
			}

				//show the content page..
			pagediv.Visible = true;

			// The four stores run only for a non-empty document, so a finished job without data
			// gives m_Info nothing new.
			if (m_ProviderDoc != null && m_ProviderDoc.InnerXml != "")
			{
				m_Info.StoreMemoryProviderData(m_ProviderDoc);
				m_Info.StoreDriveProviderData(m_ProviderDoc);
				m_Info.StoreCPUProviderData(m_ProviderDoc);
				m_Info.StoreCPUUsageProviderData(m_ProviderDoc);			
			}

				// Reset everything to "unknown" before gathering, so that a query returning no
				// rows shows no earlier value.
				m_BiosVer = SecurePage.GetString("unknown");
				m_ChassisType = "";
				m_KernelVersion = null;
				m_Mfg = SecurePage.GetString("unknown");
				m_Model = SecurePage.GetString("unknown");
				m_OS = SecurePage.GetString("unknown");
				m_OSVer = SecurePage.GetString("unknown");

				m_cpuLoad = SecurePage.GetString("unknown");
				m_uptime = "";
				m_lastReboot = "";
				m_percentUptime = SecurePage.GetString("unknown");
				m_cpuStatus = -1;
				m_memoryStatus = 0;
				// gatherStaticData must run before init, because init reads m_KernelVersion,
				// uptime and lastReboot, which gatherStaticData sets.
				gatherStaticData();
				init();

			m_Info.updateSystemHealthState();

			if (CanConnect == false)
				errorMessage(SecurePage.GetString("error.clientagent.noresponse"),3);

			if (MonitoringInstalled == true)
			{
				//Storing the Product Name created required to form link to local winmgmt console.				
				m_clientProdInfo cpInfo = getProdInfo();
				string sStart = "https://" + ProviderInterface.networkName + ":";
				
				string sVirRoot = cpInfo.prodPort + cpInfo.prodName;

				string lsmLocalConsole = sStart + sVirRoot;
				if(m_OS.ToUpper().IndexOf("WINDOWS")>=0)
				{
					m_lsmLocalConsole = lsmLocalConsole + "/index2.tpc";
				}
					// robustify for unix boxes.
				else if (base.ServerType != "UNIX")
				{	
					m_lsmLocalConsole = lsmLocalConsole + "/index2.tpc";
				}
				else
				{
					m_lsmLocalConsole = lsmLocalConsole + "/index2.cgi";
				}
			}
		}

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{

		}
		#endregion

		protected override void SetPageProperties ()
		{
			base.SetPageProperties ();
		}

		/// <summary>
		/// On first landing this clears the shell error in session and sets QueryDevice to 1. It
		/// then starts the provider job for the five paths with a 2000 refresh interval, before
		/// pageInit reads whatever the job has returned.
		/// </summary>
		protected override void OnRequest()
		{
			Session["ShellError"] = null; // Reset this on first landing.
			QueryDevice = 1;
			debugMessage("serverSummary() OnRequest()");

			base.OnRequest();
			Waiting_RefreshInterval = 2000;
			Waiting_StartJob("/CPUInfo,/CPUUsage,/memory,/vmemory/monitor,/drives/usage");
			pageInit();
		}

		/// <summary>
		/// Postbacks set QueryDevice to 0. An existing job is polled whatever the posted operation
		/// is, and a new job with the same paths is started only when none exists.
		/// </summary>
		protected override void OnPostBack()
		{
			QueryDevice  = 0;
			debugMessage("serverSummary() OnPostBack()");
			base.OnPostBack();

			if (Operation == "checkproviderdata" && Waiting_JobExists)
			{
				CheckLocalJob();
			}
			else if (Waiting_JobExists)
			{
				CheckLocalJob();
			}
			else
			{
				Waiting_RefreshInterval = 2000;
				Waiting_StartJob("/CPUInfo,/CPUUsage,/memory,/vmemory/monitor,/drives/usage");
			}

			pageInit();
		}

		protected void CheckLocalJob()
		{
			// Keeps the job's XML for pageInit; while it stays null, the page stays hidden.
			m_ProviderDoc = this.CheckJob();
		}

		public string createPageTitleHelp()
		{
			string tipStr = SecurePage.GetString("server.summary.tip");
			return pageTitleHelp("summary",tipStr);
		}

		public void gatherStaticData()
		{
			LoadState = CyviVia.WebConsole.ClientComm.Info.LoadStates.loadFromBoth;
			System.Data.DataRow[] rowBiosData = m_Info.getBiosInfo();

			System.Data.DataRow[] rowSystemData = m_Info.getSystemInfo();

			System.Data.DataRow[] rowMemData = m_Info.getMemoryInfo();

			// Only the first row of each result is used, with its values trimmed; a null or empty
			// result leaves the "unknown" defaults set in pageInit.
			if ((rowBiosData != null) && (rowBiosData.Length > 0))
			{
				m_BiosVer= Convert.ToString(rowBiosData[0]["RomVersion"]);
				m_BiosVer = m_BiosVer.Trim();
			}

			if ((rowSystemData != null) && (rowSystemData.Length > 0))
			{
				m_Mfg= Convert.ToString(rowSystemData[0]["Manufacturer"]);
				m_Mfg = m_Mfg.Trim();
				m_Model= Convert.ToString(rowSystemData[0]["Model"]);
				m_Model = m_Model.Trim();

				m_ChassisType= Convert.ToString(rowSystemData[0]["ChassisType"]);
				m_ChassisType.Trim();
				// A chassis type containing "UNKNOWN" in any letter case is blanked, so the page
				// shows nothing rather than that word.
				if (m_ChassisType.ToUpper().IndexOf("UNKNOWN")>=0)
					m_ChassisType  = "";
			}

			System.Data.DataRow[] rowOSData = m_Info.getOSInfo();
			if ((rowOSData != null) && (rowOSData.Length > 0))
			{
				m_OS= Convert.ToString(rowOSData[0]["OSType"]);
				debugMessage(" OS: " + m_OS);
				m_OSVer= Convert.ToString(rowOSData[0]["Version"]);
				m_OS= m_OS.Trim();
				m_OSVer= m_OSVer.Trim();
				// On UNIX, the OS Version column is kept as the kernel version, and m_OSVer is
				// then replaced by CurrentVersion from the Linux query when that query returns a
				// row.
				if (ServerType == "UNIX")
				{
					m_KernelVersion = m_OSVer;
				}
			}
			if (ServerType == "UNIX")
			{
				System.Data.DataRow[] rowOSLinuxData = m_Info.getOSLinuxInfo();
				if ((rowOSLinuxData != null) && (rowOSLinuxData.Length > 0))
				{
					m_OSVer= Convert.ToString(rowOSLinuxData[0]["CurrentVersion"]);
					m_OSVer= m_OSVer.Trim();
				}
			}

			// Fills m_uptime and m_lastReboot by reference, using the OS type just read.
			m_Info.getUptimeInfo(m_OS, ref m_uptime, ref m_lastReboot);
		}

		public void gatherRealtimeInfo()
		{
		}

		/// <summary>
		/// Adds a row of three cells: a 12-wide health icon for status, the title followed by a
		/// non-breaking space, and the value. Title and value are written as HTML, so callers
		/// encode any text that comes from the server. A null table adds nothing.
		/// </summary>
		protected void addSummaryRow( Table tb, int status, string title, string strVal)
		{
			if (tb != null)
			{
				TableRow tr;
				TableCell tc;
				TableCell tc1 = new TableCell();
				TableCell tc2 = new TableCell();
				tr = new TableRow();

				tc1.CssClass= "title";
				tc1.Wrap = false;
				tc1.Text = title + "&nbsp;";
				tc2.Wrap = false;

				tc = new TableCell();
				tc.Text = GetHealthIcon(status);
				tc.Width = 12;
				tr.Cells.Add(tc);
				tr.Cells.Add(tc1);
				tr.Cells.Add(tc2);
				tb.Rows.Add(tr);
				tc2.Text= strVal;
			}
		}

		private void init()
		{			
			if(m_platformTable != null)
			{
				// The kernel row is added only for UNIX servers whose OS query returned a row.
				if(ServerType == "UNIX" && m_KernelVersion != null)
				{
					addSummaryRow(m_platformTable.innerTable, -1, "Kernel: ",HttpUtility.HtmlEncode(m_KernelVersion));
				}
			}

			if (InstalledComponents!= null && InstalledComponents.Count > 0)
			{
				// Each installed component gives one platform row, with row[0] as the title and
				// row[1] as the value.
				foreach (string [] row in InstalledComponents)
				{
					addSummaryRow(m_platformTable.innerTable, -1, row[0], row[1]);
				}
			}

			if (HealthTable != null)
			{
				formatBlocksize = 1000;

				// The last reboot time is shown when it is known; uptime is shown only when there
				// is no reboot time.
				if (lastReboot.Length > 0)
				{
					addSummaryRow( HealthTable.innerTable, -1, SecurePage.GetString("summary.reboot.last"), HttpUtility.HtmlEncode(lastReboot) + " ");
				}
				else if (uptime.Length > 0)
				{
					addSummaryRow( HealthTable.innerTable, -1, SecurePage.GetString("summary.reboot.uptime"), HttpUtility.HtmlEncode(uptime) + " ");
				}

				// The CPU row uses the last entry of m_Info.Cpu. A negative load shows the
				// not-available text; otherwise the load is formatted with no decimals, followed
				// by the percent-usage text.
				if (m_Info.cpuCnt > 0 && m_Info.Cpu.Count > 0)
				{
					CyviVia.WebConsole.ClientComm.Info.cpuInfo m_cpuUsage = (CyviVia.WebConsole.ClientComm.Info.cpuInfo) m_Info.Cpu[m_Info.Cpu.Count-1];

                    string cpuName = m_cpuUsage.name;
					debugMessage("Processor: " + m_cpuUsage.name);

					string cpuLoad = ((m_cpuUsage.load < 0) ? SecurePage.GetString("notavailable") : m_cpuUsage.load.ToString("0") + SecurePage.GetString("cpu.percentusage"));
					addSummaryRow( HealthTable.innerTable, m_cpuUsage.status, "<a href=\"serverCPU.aspx?UI=processor&amp;cidn=" + urlArg(ServerId) + "&amp;m=" + urlArg(ServerName) + "\">" + SecurePage.GetString("summary.cpu.usage") + "</a>", cpuLoad);
				}

				// This runs only when there are more than three memory entries; entry 0 is
				// physical memory and entry 1 virtual. The shown figure is 100 minus the entry's
				// percentage, so 30 gives 70. A status icon shows only for a status above 2;
				// otherwise -1 is passed.
				if (m_Info.Memory.Count > 3)
				{
					int mphysStatus = -1, mvirtStatus = -1;
					formatBlocksize = 1024;
					CyviVia.WebConsole.ClientComm.Info.memoryInfo m_mphys = (CyviVia.WebConsole.ClientComm.Info.memoryInfo) m_Info.Memory[0];
					CyviVia.WebConsole.ClientComm.Info.memoryInfo m_mvirt = (CyviVia.WebConsole.ClientComm.Info.memoryInfo) m_Info.Memory[1];

					formatPrecision = 0;
					int mvpct = 100 - m_mvirt.percentage;
					int mppct = 100 - m_mphys.percentage;

					debugMessage("Virtual mem: " + m_mvirt.size);

					if (m_mphys.status > 2)
						mphysStatus = m_mphys.status;

					string memUsed = SecurePage.GetString("summary.memory.physical.used");
					string percentOfUse = String.Format(SecurePage.GetString("summary.percentofused"), mppct, FormatInteger(m_mphys.size, "bytes"));
					addSummaryRow( HealthTable.innerTable, mphysStatus, "<a href=\"serverMemory.aspx?UI=usage&amp;cidn=" + urlArg(ServerId) + "&amp;m=" + urlArg(ServerName) + "\">" + memUsed + "</a>", percentOfUse);

					if (m_mvirt.status > 2)
						mvirtStatus = m_mvirt.status;

					memUsed = SecurePage.GetString("summary.memory.virtual.used");
					percentOfUse = String.Format(SecurePage.GetString("summary.percentofused"), mvpct, FormatInteger(m_mvirt.size, "bytes"));
					addSummaryRow( HealthTable.innerTable, mvirtStatus, "<a href=\"serverMemory.aspx?UI=usage&amp;cidn=" + urlArg(ServerId) + "&amp;m=" + urlArg(ServerName) + "\">" + memUsed + "</a>", percentOfUse);
				}

				foreach (CyviVia.WebConsole.ClientComm.Info.driveInfo drive in m_Info.Drives)
				{
					//turn off blocksize - drivespace already has a size
					int blockSize = 0;
					int blockPrecision = 1024;

					string drivespaceUsed	= SecurePage.GetString("summary.drive.drive");
					string vol = HttpUtility.HtmlEncode(drive.vol);

					// A zero-size drive shows the no-media text instead of a percentage.
					if (drive.size == 0)
					{
						int driveStatus = -1;
						if (drive.status > 2)
							driveStatus = drive.status;

						drivespaceUsed	= drivespaceUsed + " " + vol;
						string percentOfDrivespaceUsed = SecurePage.GetString("nomedia");
						addSummaryRow( HealthTable.innerTable, driveStatus, "<a href=\"serverStorage.aspx?UI=logical&amp;cidn=" + urlArg(ServerId) + "&amp;m=" + urlArg(ServerName) + "\">" + drivespaceUsed + "</a>", percentOfDrivespaceUsed);
					}
					else
					{
						//if drive is less than 10 Gigs
						if (drive.size > Math.Pow(2, 20) * 10)
						{
							// Drives larger than 10 × 2^20 (10,485,760) pass block size 0 to
							// FormatInteger and smaller ones pass 2, with 1024 as the precision
							// argument in both cases.
							blockSize = 0;
						}
						else
						{
							blockSize = 2;
						}

                        // As with memory, the figure is 100 minus the drive's percentage, and a
                        // status icon shows only for a status above 2.
                        int pct = 100 - drive.percentage;

						int driveStatus = -1;
						debugMessage("used space: " + drive.used);
						if (drive.status > 2)
							driveStatus = drive.status;

						drivespaceUsed	= drivespaceUsed + " " + vol;
						string percentOfDrivespaceUsed = String.Format(SecurePage.GetString("summary.percentofdrivespaceused"), pct, FormatInteger(drive.size.ToString(), "bytes",blockPrecision,blockSize));
						addSummaryRow( HealthTable.innerTable, driveStatus, "<a href=\"serverStorage.aspx?UI=logical&amp;cidn=" + urlArg(ServerId) + "&amp;m=" + urlArg(ServerName) + "\">" + drivespaceUsed + "</a>", percentOfDrivespaceUsed);
					}
				}
			}
		}
	}
}

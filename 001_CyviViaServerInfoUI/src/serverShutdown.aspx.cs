using System;
using System.Text;
using System.Collections;
using System.Data;
using System.ServiceProcess;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;
using CBA8Interface;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Page that sends a reboot, power-off or power-on command for the server in the request, then
	/// shows a result message.
	/// </summary>
	public class serverShutdown : MonitorPage
	{
		protected System.Web.UI.WebControls.RadioButton	m_rbPowerOff;
		protected System.Web.UI.WebControls.RadioButton	m_rbPowerOn;
		protected System.Web.UI.WebControls.RadioButton	m_rbPowerReboot;
		protected System.Web.UI.WebControls.CheckBox m_cbShowRedirAMT;

		//contains a list of js redirect strings. only one will be run if AMT redirection is supported
		protected System.Collections.ArrayList m_redirStrings;

		protected string m_showRedir = "";


		//pageTitle Control
		protected PageTitle pt1;

		[System.Runtime.InteropServices.DllImport("kernel32", EntryPoint="LoadLibrary")]
		public static extern IntPtr LoadLibrary(string lpLibFileName);

		[System.Runtime.InteropServices.DllImport("kernel32", EntryPoint="FreeLibrary")]
		public static extern int FreeLibrary(IntPtr hModule);

		[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint="GetDriveType")]
		public static extern int GetDriveType(string path);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="CreateEvent", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern uint fnCreateEvent(string SecurityAttributes, bool ManualReset, bool InitialState, string EventName);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="WaitForSingleObject", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern uint fnWaitForSingleObject(uint Handle, uint Timeout);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern bool fnCloseHandle(uint Handle);

		/// <summary>
		/// Returns the raw "cidn" query value, or an empty string when it is absent.
		/// </summary>
		public string computerIDN
		{
			get
			{
				if(Request.QueryString["cidn"] != null)
				{
					return Request.QueryString["cidn"].ToString();
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// Queries the database on every read. Returns an empty string when there is no row or
		/// AMTGuid is null.
		/// </summary>
		public string Guid
		{			
			get
			{
				string computerIdn = Request.QueryString["cidn"] == null ? String.Empty : Request.QueryString["cidn"].ToString();
				string computerGuid = String.Empty;

				DataRow dr = DBProvider.GetDatabaseInstance().ExecuteRow(
					"SELECT AMTGuid FROM Computer WHERE Computer_Idn = ?"
					, computerIdn);

				if(dr != null && dr["AMTGuid"] != DBNull.Value) 
				{
					string tempGuid = Convert.ToString(dr["AMTGuid"]);
					
					// Because the AMT Guid is saved in the DB with its braces, we need to strip those off for the SSB calls
					computerGuid = tempGuid.Substring(1, tempGuid.Length-2);
				}
				else
				{
					debugMessage("AMTGuid not available");
				}

				return computerGuid;
			}
		}

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

		public string ComputerName
		{
			get
			{
				if(Request.QueryString["m"] != null)
				{
					return Request.QueryString["m"].ToString();
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// True only when the user agent contains "MSIE", matched case-sensitively.
		/// </summary>
		public bool bIsIE
		{
			get
			{
				if(Request.ServerVariables["HTTP_USER_AGENT"].ToString().IndexOf("MSIE") >= 0) 
                {
					return true;
                }
				return false;
			}
		}

		public void pageInit()
		{
			//add in RedirAMT string to checkbox
			if (HWMonitoringType.IndexOf("IPMI")>=0)
			{
				// The checkbox text is set only for IPMI monitoring, and only when the control
				// exists in the markup.
				if(m_cbShowRedirAMT != null)
				{
					m_cbShowRedirAMT.Text = SecurePage.GetString("power.amt.showRedir");
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
		}

		protected override void SetPageProperties()
		{
			base.SetPageProperties();
		}
	
		protected override void OnRequest()
		{
			base.OnRequest();

			// setup page title.
			createPageTitleHelp();
			pageInit();
		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			
			// setup page title.
			createPageTitleHelp();

			// Create a new Power instance that generates redirect strings
			Power pwr = new Power(this.Dictionary);
			// Must be set before any command runs so that RedirectStrings is filled for the page.
			pwr.GenerateRedirectStrings = true;

			string operation = "";

			// Pull off which operation was requested from form hidden 'operation'
			if (HttpContext.Current.Request.Form["operation"] != null)
			{
				// Lower-cased so that a posted "Reboot" or "PowerOn" still matches the cases
				// below.
				operation = HttpContext.Current.Request.Form["operation"].ToString().ToLower();
			}

			bool bSuccess = false;
			try
			{
				switch (operation)
				{
					case "reboot":
						// A non-numeric ServerId throws here. The catch below swallows it, so
						// bSuccess stays false and a warning is shown.
						bSuccess = pwr.RebootServer(Convert.ToInt32(ServerId), "");
						// Audit the Action
						AuditAdd("General", "Reboot", pwr.LastDeviceName);
						break;

					case "poweroff":
						bSuccess = pwr.PowerOffServer(Convert.ToInt32(ServerId));
						// Audit the Action
						AuditAdd("General", "Shutdown", pwr.LastDeviceName);
						break;

					case "poweron":
						bSuccess = pwr.PowerOnServer(Convert.ToInt32(ServerId), "");
						break;
				}

				// Assigned only when no exception occurred; otherwise it keeps its previous value.
				m_redirStrings = pwr.RedirectStrings;
			}
			catch (Exception)
			{
				// If there is an exception do nothing
			}
			// Check for Validate Operation was set
			if(!(operation.Equals(string.Empty) || operation.Length < 1))
			{
				// Return message, Command message sent or power command failed!
				// If the CBA returns nothing, meaning no error to display then set to "Threshold updated."
				if (!bSuccess)
				{
					string tempString = pwr.LastErrorString.Trim();
					// An empty CBA error string falls back to the localized "threshold updated"
					// text.
					if (tempString == String.Empty)
					{
						tempString = SecurePage.GetString("error.thresholdupdated");
					}
					errorMessage(tempString, ErrorIcon.Warning);
				}
				else 
				{
					errorMessage(SecurePage.GetString("success.commandsent"), ErrorIcon.Info);
				}
			}			
		}

		public void createPageTitleHelp()
		{	
			pt1.title = SecurePage.GetString("pagetitle.shutdown");
			pt1.helpTip = SecurePage.GetString("pagetitle.shutdown.tip");
		}

		private bool IsWindows()
		{
			if (this.Page.Request.ServerVariables["HTTP_USER_AGENT"].ToUpper().IndexOf("WINDOWS") >= 0)
			{
				return true;
			}
			return false;
		}
	
		private void m_btnApply_OnClick(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Convert dotted-quad format to standard
		/// </summary>
		private static string Unpad( string paddedAddress )
		{
			if (paddedAddress.Length == 0)
			{
				return "";
			}
			string paddedHigh = "";
			string[] tokens = paddedAddress.Split('.');
			foreach ( string token in tokens)
			{
				// Get the digits from the right
				string strippedToken = token.TrimStart( new char[]{'0'} );
				if ( strippedToken.Length == 0 )
				{
					strippedToken = "0";
				}
				paddedHigh += strippedToken + ".";
			}
			return paddedHigh.TrimEnd( new char[]{'.'} );
		}

		private string LDMAINPath
		{
			get
			{
				string ldmainPath = "c:\\program files\\cyvivia\\managementsuite\\";

				// check registry
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ManagementSuite\\Setup");
				if (regKey != null)
				{
					// If the key exists but has no LdmainPath value, this returns null rather than
					// the default.
					ldmainPath = regKey.GetValue("LdmainPath") as string;
					regKey.Close();
				}

				return ldmainPath;
			}
		}

		private void CheckIPMIRedirectionService()
		{
			try
			{
				// Starts the service only if it is stopped, then pauses 400 ms. Any failure, such
				// as a missing service or missing rights, is ignored.
				ServiceController sc = new ServiceController("IPMI_Redirection");
				if (sc.Status == ServiceControllerStatus.Stopped)
				{
					sc.Start();
					System.Threading.Thread.Sleep(400);
				}
			}
			catch (Exception)
			{
			}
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

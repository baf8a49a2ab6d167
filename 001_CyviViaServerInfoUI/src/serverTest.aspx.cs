/*
 * Sends a test alert to the monitored server through a remote "alert" command. A postback with the
 * first property name and value filled builds the command line from the form and cleans each piece
 * so it stays one argument. It then runs the command through ProviderInterface.remoteExecute and
 * logs the result. A missing first pair shows an error and ends the request early.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Services.Protocols;
using System.Data.SqlClient;

namespace CyviVia.ServerInfo.UI
{
	public class serverTest : MonitorPage
	{

		/// <summary>
		/// This is static, so it is shared by every instance; providerResponse exposes it to the
		/// markup.
		/// </summary>
		protected static string m_providerResponse ="";

		protected System.Web.UI.WebControls.DropDownList m_alertId = null;
		protected System.Web.UI.WebControls.DropDownList m_state = null;
		protected System.Web.UI.WebControls.TextBox m_instance = null;
		protected System.Web.UI.WebControls.TextBox m_pName1 = null;
		protected System.Web.UI.WebControls.TextBox m_pValue1 = null;
		protected System.Web.UI.WebControls.TextBox m_pName2 = null;
		protected System.Web.UI.WebControls.TextBox m_pValue2 = null;
		protected System.Web.UI.WebControls.Button m_submit = null;
		

		public serverTest()
		{
			debugReset();
		}

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		public void pageInit()
		{
			debugReset();

			setupForm();
		}

		protected override void OnRequest()
		{
			debugMessage("serverMemory() OnRequest()");

			base.OnRequest();
			pageInit();
		}

		protected override void OnPostBack()
		{
			debugMessage("serverMemory() OnPostBack()");
			base.OnPostBack();

			string resp = "";
			// For example, state "2", pair x=y, alert id "5" and instance "disk 1" give -r -q -n
			// -s 2 -p"x=y" 5 "disk 1". The second pair is added only when both of its fields are
			// filled.
			if( ( Request.Form["m_pName1"].Length > 0 ) && ( Request.Form["m_pValue1"].Length > 0 ) )
			{
				string cmd = "-r -q -n -s " + cleanToken(m_state.SelectedValue) + " -p\"" + cleanQuoted(m_pName1.Text) + "=" + cleanQuoted(m_pValue1.Text) + "\"";
				if( ( Request.Form["m_pName2"].Length > 0 ) && ( Request.Form["m_pValue2"].Length > 0 ) )
				{
					cmd += " -p\"" + cleanQuoted(m_pName2.Text) + "=" + cleanQuoted(m_pValue2.Text) + "\"";
				}

				cmd += " " + cleanToken(Request.Form["m_alertId"]) + " \"" + cleanQuoted(Request.Form["m_instance"]) + "\"";

				debugMessage("m_submit_Click() executing command: alert " + cmd );

				// A return value above zero is treated as a failure and turned into a status
				// string for the debug log; resp receives the command's output.
				int retVal = ProviderInterface.remoteExecute( "alert", cmd, true, 10, out resp );

				debugMessage("remoteExecute() returned: " + retVal + " [" + resp + "]");

				if( retVal > 0 )
				{
					string str = CBA8Interface.CBA8InterfaceClient.getRAXferStatusString( retVal );
					debugMessage("remoteExecute() failed: " + str );
				}
			}
			else
			{
				// The early return skips pageInit on this path.
				errorMessage(SecurePage.GetString("error.alert.badvalue"),4);
				return;
			}

			pageInit();
		}

		// a value placed inside quotes must not be able to close them
		private static string cleanQuoted(string value)
		{
			if (value == null)
				return "";
			// Every double quote and all trailing backslashes are removed, because a final
			// backslash could escape the closing quote. For example, a"b\ becomes ab.
			return value.Replace("\"", "").TrimEnd('\\');
		}

		// a bare value must stay a single argument
		private static string cleanToken(string value)
		{
			if (value == null)
				return "";
			// Drops whitespace and double quotes, so "5 6" becomes "56"; null gives an empty
			// string.
			StringBuilder sb = new StringBuilder();
			foreach (char c in value)
			{
				if (!char.IsWhiteSpace(c) && c != '"')
					sb.Append(c);
			}
			return sb.ToString();
		}

		public void setupForm()
		{
		}

		public string createPageTitleHelp()
		{
			string tipStr = SecurePage.GetString("pagetitle.alerttest.tip");
			return pageTitleHelp("alerttest",tipStr);
		}
        public string providerResponse { get { return m_providerResponse; } }

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
		{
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

		private void m_submit_Click(object sender, System.EventArgs e)
		{
		}

	}
}

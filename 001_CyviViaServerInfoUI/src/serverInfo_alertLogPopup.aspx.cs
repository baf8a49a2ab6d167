/*
 * Produces the text of one alert for a popup by running the alertrender.exe tool. OnRequest reads
 * the alert log id, alert id, ruleset name and instance from the query string. It loads the
 * alert's parameters through AlertLogBiz, builds a command line, and stores the tool's standard
 * output, which RenderAlert returns to the page. If any query value is missing or the id is
 * negative, the description stays empty.
 */
using CyviVia.ServerInfo.Business;
using AlertLogBiz = CyviVia.AlertManager.Business.AlertLogBiz;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Utils;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace CyviVia.ServerInfo.UI 
{
	public class serverInfo_alertLogPopup : WebConsolePage
	{
        private string m_sAlertDescription = string.Empty;

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        protected override void OnRequest()
        {
            // A non-numeric id makes Convert.ToInt32 throw FormatException; a missing id becomes
            // -1 and fails the check below.
            int iAlertLogID = Request.QueryString["id"] != null ? Convert.ToInt32(Request.QueryString["id"]) : -1;
            string sAlertID = Request.QueryString["aid"] != null ? Request.QueryString["aid"].ToString() : string.Empty;
            string sRuleSet = Request.QueryString["name"] != null ? Request.QueryString["name"].ToString() : string.Empty;
            string sInstance = Request.QueryString["instance"] != null ? Request.QueryString["instance"].ToString() : string.Empty;

            if (iAlertLogID >= 0 && sAlertID != string.Empty && sRuleSet != string.Empty && sInstance != string.Empty)
            {
                AlertLogBiz biz = new AlertLogBiz(this.Dictionary);

                DataTable alertParameterTable = biz.GetAlertParameters(iAlertLogID);
                
                if (null != alertParameterTable)
                {
                    StringBuilder sAlertParameterString = new StringBuilder();
                    StringBuilder sAlertRenderArguments = new StringBuilder();
                    // The install folder comes from the LdmainPath registry value and is joined to
                    // the exe name with no separator added.
                    string sLDMPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ServerManager\Setup").GetValue("LdmainPath").ToString();

                    if (null != alertParameterTable)
                    {
                        foreach (DataRow dr in alertParameterTable.Rows)
                        {
                            // Each parameter becomes -p "name=value", and the whole pair is
                            // escaped so a quote or a trailing backslash in a value cannot end the
                            // quoted argument early.
                            sAlertParameterString.AppendFormat(" -p \"{0}\"", EscapeArgument(string.Format("{0}={1}", dr["ParamName"], dr["ParamValue"])));
                        }
                    }

                    Process process = new Process();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.FileName = sLDMPath + "alertrender.exe";

                    // Argument order is -g with the language, then -d pointing at the alertstrings
                    // folder, then alert_id, alert_name and alert_instance, then the stored
                    // parameters.
                    sAlertRenderArguments.AppendFormat(" -g {0} -d \"{1}\\alertstrings\"", Dictionary[@"Language"], sLDMPath);
                    sAlertRenderArguments.AppendFormat(" -p \"alert_id={0}\"", EscapeArgument(sAlertID));
                    sAlertRenderArguments.AppendFormat(" -p \"alert_name={0}\"", EscapeArgument(sRuleSet));
                    sAlertRenderArguments.AppendFormat(" -p \"alert_instance={0}\"", EscapeArgument(sInstance));
                    sAlertRenderArguments.Append(sAlertParameterString.ToString());

                    process.StartInfo.Arguments = sAlertRenderArguments.ToString();
                    process.Start();
                    // Output is read to its end before waiting for the exit, so a render larger
                    // than the pipe holds does not block the process.
                    StreamReader renderReader = new StreamReader(process.StandardOutput.BaseStream, System.Text.Encoding.UTF8, false, 1024);
                    this.m_sAlertDescription = renderReader.ReadToEnd();
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted command line argument.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Null or empty input gives an empty string, which the caller still wraps in quotes.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            // Follows the Windows command-line rule that backslashes only count before a quote or
            // at the end of the argument. A run before a quote is doubled plus one, so a\"b
            // becomes a\\\"b. A run before any other character is kept as is. A trailing run is
            // doubled, so c:\dir\ becomes c:\dir\\ and the caller's closing quote stays a
            // delimiter.
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when OnRequest did not run the tool.
        /// </summary>
        public string RenderAlert()
        {
            return this.m_sAlertDescription;
        }

        public string GetString( string sID )
        {
            return L10n.GetString( sID );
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
		
		// <summary>
		// Required method for Designer support - do not modify
		// the contents of this method with the code editor.
		// </summary>
		private void InitializeComponent()
		{

		}
		#endregion
	}
}

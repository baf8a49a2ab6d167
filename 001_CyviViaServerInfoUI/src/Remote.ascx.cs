/*
 * Builds the table-row markup for the remote-control page's launch buttons. InitializePage runs on
 * both the first request and postback. It checks the User-Agent for Windows or Mac, reads the
 * WUserAgent row for ServerId to see whether the agent is running and whether HTML access is on,
 * then appends button rows to sbElements based on the server's OSType. RenderPage writes that
 * buffer out, so it only has content after OnRequest or OnPostBack has run.
 */
using System;
using System.Text;
using System.Data;
using Microsoft.Win32;
using System.Configuration;
using System.Resources;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.ClientComm;

namespace CyviVia.ServerInfo.UI 
{
    public class Remote : MonitorPage
    {
        protected string sCoreIPAddress;
        protected string sArscIPAddress;
        protected string sCliIPAddress;
        protected string m_htmlAccess = "0";
        protected string m_rccShow;
        protected string m_solShow;
        protected string m_arscShow;
        protected string m_dpccliShow;
        protected System.Web.HttpBrowserCapabilities bc;
        /// <summary>
        /// Buffer of row markup that InitializePage and GetCommonInstructions append to and
        /// RenderPage writes; nothing here clears it.
        /// </summary>
        StringBuilder sbElements = new StringBuilder();
        protected PageTitle pt1 = new PageTitle();

        protected string rccShow
        {
            get { return m_rccShow; }
            set { m_rccShow = value; }
        }

        protected string solShow
        {
            get { return m_solShow; }
            set { m_solShow = value; }
        }

        protected string arscShow
        {
            get { return m_arscShow; }
            set { m_arscShow = value; }
        }

        protected string dpccliShow
        {
            get { return m_dpccliShow; }
            set { m_dpccliShow = value; }
        }

        /// <summary>
        /// Returns the "machine" query-string value, or an empty string when the parameter is
        /// absent, so callers never get null.
        /// </summary>
        public string _ServerName
        {
            get
            {
                if (Request.QueryString["machine"] == null)
                    return string.Empty;
                else
                    return Request.QueryString["machine"];
            }
        }

        /// <summary>
        /// Same pattern for the "cidn" query-string parameter.
        /// </summary>
        public string _ComputerIDN
        {
            get
            {
                if (Request.QueryString["cidn"] == null)
                    return string.Empty;
                else
                    return Request.QueryString["cidn"];
            }
        }

		protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }


        protected override void OnRequest()
        {
            base.OnRequest();
            InitializePage();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            InitializePage();
        }


        /// <summary>
        /// Worked case: a Windows browser, a WUserAgent row with Status "Running" and HTMLAccess 1,
        /// and a WIN32 server give two rows, the 'rc' launcher and the 'html5' launcher.
        /// </summary>
        private void InitializePage()
        {
            bool bWindowsClient = ClientIsWindows();
            bool bMacClient = ClientIsMac();
            pt1.title = SecurePage.GetString("pagetitle.remote");
            pt1.helpTip = SecurePage.GetString("pagetitle.remote.tip");
            RegistryKey lkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ServerManager");
            string sServerMgrProductName = ConfigurationManager.AppSettings["ProductName"].ToString();

            // Every show flag starts at "0", so a button appears only when a later check sets it
            // to "1".
            rccShow = "0";
            solShow = "0";
            dpccliShow = "0";
            arscShow = "0";

            sCoreIPAddress = Request.ServerVariables["LOCAL_ADDR"];
            bc = Request.Browser;

            if (bWindowsClient || bMacClient)
            {
                // The single ? placeholder is paired with ServerId, so only the agent row for the
                // monitored computer is fetched.
                string sSQL = "SELECT Status, HTMLAccess FROM WUserAgent WHERE Computer_Idn=?";
                DataRow[] p_dataRows = m_Info.getTableRows(sSQL, ServerId);
                // If no row comes back, rccShow and m_htmlAccess keep "0" and no agent buttons are
                // added.
                if (p_dataRows != null && p_dataRows.Length != 0)
                {
                    // Only the first row is consulted, and the comparison with "Running" is exact
                    // and case-sensitive.
                    if (p_dataRows[0]["Status"].ToString() == "Running")   // RCCAgent installed & running
                        rccShow = "1";

                    // The DBNull test must come first because Convert.ToInt32 throws on DBNull;
                    // any nonzero value, not just 1, turns HTML access on.
                    if (p_dataRows[0]["HTMLAccess"] != System.DBNull.Value && Convert.ToInt32(p_dataRows[0]["HTMLAccess"]) != 0)
                        m_htmlAccess = "1";
                }
            }

            // Both a running agent and a Windows or Mac browser are required. WIN32 servers get
            // one 'rc' launcher, UNIX servers get separate 'ssh' and 'sftp' launchers, and any
            // other OSType gets no agent button.
            if (rccShow == "1" && (bWindowsClient || bMacClient))   // RCCAgent installed & running
            {
                if (OSType == "WIN32" || OSType == "UNIX")
                {
                    if (OSType == "WIN32" || OSType == "NONE")
                    {
                        // Each row pairs a localized description with a button whose onclick calls
                        // the client-side rccLaunch with a mode string.
                        sbElements.AppendFormat("<tr><td>{0}</td><td><input type=button onclick=\"rccLaunch('rc')\" value=\"{1}\" class=queryItem></td></tr>\n",
                            SecurePage.GetString("rcc.description"),
                            SecurePage.GetString("remote.launch"));
                    }
                    else if (OSType == "UNIX")
                    {
                        sbElements.AppendFormat("<tr><td>{0}</td><td><input type=button onclick=\"rccLaunch('ssh')\" value=\"{1}\" class=queryItem></td></tr>\n",
                            SecurePage.GetString("rcc.ssh"),
                            SecurePage.GetString("remote.launch"));
                        sbElements.AppendFormat("<tr><td>{0}</td><td><input type=button onclick=\"rccLaunch('sftp')\" value=\"{1}\" class=queryItem></td></tr>\n",
                            SecurePage.GetString("rcc.sftp"),
                            SecurePage.GetString("remote.launch"));
                    }
                }
            }

            // Mac browsers never get this row; it needs a Windows browser as well as solShow equal
            // to "1".
            if ((solShow == "1") && (bWindowsClient))   // SOL Applet Support Present
            {
                sbElements.AppendFormat("<tr><td>{0}</td><td><input type=button onclick=\"rccLaunch('sol')\" value=\"{1}\" class=queryItem></td></tr>\n", SecurePage.GetString("sol.description"), SecurePage.GetString("remote.launch"));
            }

            // m_htmlAccess can only become "1" inside the Windows-or-Mac block above, so other
            // browsers never get the HTML5 button either.
            if (m_htmlAccess == "1")
            {
                sbElements.AppendFormat("<tr><td>{0}</td><td><input type=button onclick=\"rccLaunch('html5')\" value=\"{1}\" class=queryItem></td></tr>\n", SecurePage.GetString("rcc.html5_description"), SecurePage.GetString("remote.launch"));
            }
        }


        /// <summary>
        /// Writes the buffered rows straight into the response; before InitializePage has run, it
        /// writes nothing.
        /// </summary>
        public void RenderPage()
        {
            Response.Write(sbElements.ToString());
        }

        /// <summary>
        /// Case-sensitive substring test on the raw User-Agent header; a header containing both
        /// "Windows" and "Macintosh" makes both checks true.
        /// </summary>
        private bool ClientIsWindows()
        {
            bool bWindowsClient = true;
            if (Request.ServerVariables["HTTP_USER_AGENT"].IndexOf("Windows") < 0)
                bWindowsClient = false;
            return bWindowsClient;
        }

        private bool ClientIsMac()
        {
            bool bMacClient = true;
            if (Request.ServerVariables["HTTP_USER_AGENT"].IndexOf("Macintosh") < 0)
                bMacClient = false;
            return bMacClient;
        }


        /// <summary>
        /// Appends a block of instruction rows: an optional Linux intro, three numbered steps with
        /// sClientIP as step 1, a separator, a help link and a final warning row. bDpccli adds the
        /// prompt description and picks the help target; bLinux drops the launch button, leaving
        /// only the help icon. For example, bDpccli true with Language "DEU" links to
        /// "help/CLI_UG_de.pdf", and bDpccli false with "JPN" links to "ARSC/help/ja/kvm.htm".
        /// </summary>
        private void GetCommonInstructions(string sClientIP, string sOnclickFunc, bool bDpccli, bool bLinux, string sCoreIPAddress)
        {
            string sPDFFile;

            if (bLinux && bDpccli)  // messages specially for SuSE DPC feature
            {
                sbElements.AppendFormat("<tr><td>{0}</td></tr>\n", SecurePage.GetString("dpccli.instr_linux1"));
                // The parameter sCoreIPAddress, not the field of the same name, fills the {0} slot
                // of the localized text.
                string sInstruc = string.Format(SecurePage.GetString("dpccli.instr_linux2"), sCoreIPAddress);
                sbElements.AppendFormat("<tr><td>{0}</td></tr>\n", sInstruc);
            }

            sbElements.AppendFormat("<tr><td>{0}</td></tr>\n", SecurePage.GetString("dpccli.please_enter"));
            sbElements.Append("<tr><td><table border=0 cellpadding=3 cellspacing=1>\n");
            sbElements.AppendFormat("<tr><td></td><td>1) {0}</td></tr>\n", sClientIP);
            sbElements.AppendFormat("<tr><td></td><td>2) {0}</td></tr>\n", SecurePage.GetString("dpccli.instr_2")); // no extra spaces here
            sbElements.AppendFormat("<tr><td>&nbsp;&nbsp;&nbsp;</td><td>3) {0}</td></tr>\n", SecurePage.GetString("dpccli.instr_3"));
            sbElements.Append("</table></td></tr>\n");

            if (bDpccli)
            {
                sbElements.Append("<tr><td>&nbsp;</td></tr>\n");
                sbElements.AppendFormat("<tr><td>{0}</td></tr>\n", SecurePage.GetString("dpccli.prompt_desc"));
                sbElements.Append("<tr><td>&nbsp;</td></tr>\n");
                sPDFFile = string.Format("help/CLI_UG_{0}.pdf", GetLanguageString(Language));
            }
            else
            {
                sPDFFile = string.Format("ARSC/help/{0}/kvm.htm", GetLanguageString(Language));
            }

            sbElements.Append("<tr><td><img src=\"img/dialog_sep.gif\" border=0 width=100% height=2></td></tr>\n");
            sbElements.Append("<tr><td align=right>");
            if (!bLinux)
            {
                // sOnclickFunc is inserted verbatim as the button's onclick handler.
                sbElements.AppendFormat("<input type=button value=\"{0}\" onclick=\"{1}\" class=queryItem>",
                    SecurePage.GetString("remote.launch"),
                    sOnclickFunc);
            }
            sbElements.AppendFormat("&nbsp;<a href=\"javascript:showOEMHelp('{0}');\"><img src=\"img/help_book.gif\" border=0 width=18 height=18 align=absmiddle></a></td></tr>\n",
                sPDFFile);

            sbElements.Append("<tr><td>&nbsp;</td></tr>\n");
            sbElements.AppendFormat("<tr><td class=fail>{0}</td></tr>\n", SecurePage.GetString("dpccli.clear_text_warning"));
        }


        /// <summary>
        /// Maps a three-letter language code to the two-letter folder code used in help paths. Only
        /// CHS, DEU, JPN and RUS get their own codes. Every other listed code, any unlisted code
        /// and null fall back to "en", since a switch on null matches no case.
        /// </summary>
        private string GetLanguageString(string sLang)
        {
            string sLanguageString = "en";
            switch (sLang)
            {
                case "ENU":
                    sLanguageString = "en";
                    break;

                case "CHS":
                    sLanguageString = "zh";
                    break;

                case "CHT":
                    sLanguageString = "en";
                    break;

                case "FRA":
                    sLanguageString = "en";
                    break;

                case "DEU":
                    sLanguageString = "de";
                    break;

                case "ITA":
                    sLanguageString = "en";
                    break;

                case "JPN":
                    sLanguageString = "ja";
                    break;

                case "PTB":
                    sLanguageString = "en";
                    break;

                case "ESP":
                    sLanguageString = "en";
                    break;

                case "RUS":
                    sLanguageString = "ru";
                    break;
            }

            return sLanguageString;
        }
    }
}

/*
 * Shows power-supply details for one server as table markup built in a shared buffer. The UI
 * value, taken from the query string or from the posted _UI hidden field, selects one of two
 * modes: ps summarises a single instance and psd lists every power-supply device. Each mode starts
 * a background job on its own provider path and polls that job on postbacks. BuildPage turns the
 * cim/class/instance XML the job returns into rows, and the markup fetches them through
 * RenderList. Localize runs first on every request, so sUI is set before any job or rendering step
 * reads it.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Text;
using System.Web.UI.WebControls;
using System.Resources;
using System.Data;

using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.ClientComm;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ServerInfo.UI
{
    public partial class serverInfo_ipe : serverWaitingPage
    {
        protected CyviVia.WebConsole.Controls.PageTitle pt1;
        /// <summary>
        /// Column header control. It is filled only in psd mode, and only when at least one
        /// instance comes back.
        /// </summary>
        protected CyviVia.WebConsole.Controls.LDListHeader listHdr;
        
        /// <summary>
        /// Set only by CheckLocalJob. While it is null, BuildPage appends nothing, which is the
        /// case on the first request because the job has only just been started.
        /// </summary>
        protected XmlDocument m_ProviderDoc = null;

        /// <summary>
        /// Copy of the UI property taken in Localize. Every mode test below reads this field rather
        /// than the request.
        /// </summary>
        private string sUI = string.Empty;
        private StringBuilder sbElements = new StringBuilder();

        /// <summary>
        /// Hidden field that carries the mode across postbacks. Localize writes the current UI
        /// value into it.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden _UI;

        public string UI
        {
            get
            {
                // The query string takes priority over the posted field. When neither is present
                // the mode is empty, and no job, title or data rows are produced.
                string sUI = string.Empty;
                if (Request.QueryString["UI"] != null)
                {
                    sUI = Request.QueryString["UI"];
                }
                else if (Request.Form["_UI"] != null)
                {
                    sUI = Request.Form["_UI"];
                }
                return sUI;
            }
        }

        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                {
                    return Request.Form["_operation"].ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Asks the base page for a single CSRF token.
        /// </summary>
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        protected override void OnRequest()
        {
            // In both OnRequest and OnPostBack, Localize runs before the base handler, so sUI and
            // the hidden field are already set when the base handler runs.
            Localize();
            base.OnRequest();
            // Both ps and psd start a job, and startJob chooses the provider path for the mode.
            // Any other mode starts nothing.
            if (sUI == "ps")
            {
                startJob();
            }
            else if (sUI == "psd")
            {
                startJob();
            }
            // On the first request m_ProviderDoc is still null, so this call adds no rows. Data
            // appears only after a postback has polled the job.
            BuildPage();
        }

        protected override void OnPostBack()
        {
            Localize();
            base.OnPostBack();
            // checkproviderdata only polls a job that already exists; it never starts one.
            if (Operation == "checkproviderdata")
            {
                if (Waiting_JobExists == true)
                {
                    CheckLocalJob();
                }

            }

            // refresh starts a job when none exists and otherwise polls the current one.
            if (Operation == "refresh")
            {
                if (Waiting_JobExists == false)
                {
                    startJob();
                }
                else
                {
                    CheckLocalJob();
                }
            }

            BuildPage();
        }

        private void Localize()
        {
            // The UI value is written to the hidden field, so the next postback sends it back even
            // if the query string no longer has it.
            _UI.Value = this.UI;
            sUI = this.UI;
            if (sUI == "ps")
            {
                pt1.title = SecurePage.GetString("serverInfo_ipe.pageTitle1");
            }
            else if (sUI == "psd")
            {
                pt1.title = SecurePage.GetString("serverInfo_ipe.pageTitle2");
            }
            // The help tip is set for every mode, while the title is set only for ps or psd.
            pt1.helpTip = SecurePage.GetString("serverInfo_ipe.pageTip");
        }

        protected void startJob()
        {
            Waiting_RefreshInterval = 1000; /* 1 second */
            // Each mode maps to its own provider path. An empty or unknown mode sets the refresh
            // interval but starts no job.
            if (sUI == "ps")
            {
                this.Waiting_StartJob("/IA_PowerSupply");
            }
            else if (sUI == "psd")
            {
                this.Waiting_StartJob("/IA_PowerSupplyDevice");
            }
        }

        protected void CheckLocalJob()
        {
            m_ProviderDoc = CheckJob();
        }

        private void BuildPage()
        {
            if (m_ProviderDoc != null)
            {
                // Both modes query the same instance path: ps reads only the first match and psd
                // reads all of them.
                string xpQuery = "//cim/class/instance";
                if (sUI == "ps")
                {
                    XmlNode xn = m_ProviderDoc.SelectSingleNode(xpQuery);
                    if (xn != null)
                    {
                        // Missing elements become empty strings, and the InnerXml of each element
                        // goes into its cell as it stands.
                        string sRedundancyState = xn.SelectSingleNode("redundancystate") == null ? "" : xn.SelectSingleNode("redundancystate").InnerXml;
                        string sTotalPowerUsage = xn.SelectSingleNode("totalpowerusagepercent") == null ? "" : xn.SelectSingleNode("totalpowerusagepercent").InnerXml;
                        // In ps mode the output is a two-row key/value table, with the localized
                        // label in the header cell and the provider value beside it.
                        sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", new object[] { SecurePage.GetString("serverInfo_ipe.table1Col1"), sRedundancyState });
                        sbElements.AppendFormat("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", new object[] { SecurePage.GetString("serverInfo_ipe.table1Col2"), sTotalPowerUsage });
                    }
                    else
                    {
                        // Shown when the reply holds no instance at all.
                        sbElements.AppendFormat("<tr><td class=listItem nowrap>{0}</td></tr>", SecurePage.GetString("notavailable"));
                    }
                }
                else if (sUI == "psd")
                {
                    XmlNodeList xnl = m_ProviderDoc.SelectNodes(xpQuery);
                    if (xnl.Count == 0)
                    {
                        sbElements.AppendFormat("<tr><td class=listItem nowrap>{0}</td></tr>", SecurePage.GetString("notavailable"));
                    }
                    else
                    {
                        // Column headers are added only when there is data, so an empty reply
                        // shows just the not-available row and no column header.
                        listHdr.AddColumn("col1", SecurePage.GetString("serverInfo_ipe.table2Col1"));
                        listHdr.AddColumn("col2", SecurePage.GetString("serverInfo_ipe.table2Col2"));
                        listHdr.AddColumn("col3", SecurePage.GetString("serverInfo_ipe.table2Col3"));
                        listHdr.AddColumn("col4", SecurePage.GetString("serverInfo_ipe.table2Col4"));
                        listHdr.AddColumn("col5", SecurePage.GetString("serverInfo_ipe.table2Col5"));
                        listHdr.AddColumn("col6", SecurePage.GetString("serverInfo_ipe.table2Col6"));
                        listHdr.Sortable = false;

                        foreach (XmlNode xn in xnl)
                        {
                            string sInstanceId = xn.SelectSingleNode("instanceid") == null ? "" : xn.SelectSingleNode("instanceid").InnerXml;
                            string sDeviceStatus = xn.SelectSingleNode("devicestatus") == null ? "" : xn.SelectSingleNode("devicestatus").InnerXml;
                            string sCurrentReading = xn.SelectSingleNode("currentreading") == null ? "" : xn.SelectSingleNode("currentreading").InnerXml;
                            string sUpperCriticalThreshold = xn.SelectSingleNode("uppercriticalthreshold") == null ? "" : xn.SelectSingleNode("uppercriticalthreshold").InnerXml;
                            string sMaxPower = xn.SelectSingleNode("maxpower") == null ? "" : xn.SelectSingleNode("maxpower").InnerXml;
                            string sPowerUsagePercent = xn.SelectSingleNode("powerusagepercent") == null ? "" : xn.SelectSingleNode("powerusagepercent").InnerXml;

                            // Writes one row per instance, with the six values in the same order
                            // as the col1 to col6 headers above.
                            sbElements.AppendFormat("<tr><td class=listItem>{0}</td><td class=listItem>{1}</td><td class=listItem>{2}</td><td class=listItem>{3}</td><td class=listItem>{4}</td><td class=listItem>{5}</td></tr>\n",
                                                    new object[] { sInstanceId, sDeviceStatus, sCurrentReading, sUpperCriticalThreshold, sMaxPower, sPowerUsagePercent });
                        }
                    }
                }
            }
        }

        protected string RenderList()
        {
            return sbElements.ToString();
        }
        #region Web Form Designer generated code
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion
    }
}

/*
 * Builds the monitoring menu for one server as two popdown tables of icon links. pageInit fills
 * the performance table with two links and the threshold table with two links, plus two more for
 * sensors and fans when HWMonitoringType is "ASIC". Every link targets the servercore frame and
 * carries the server id and the URL-encoded server name. pageInit runs on both OnRequest and
 * OnPostBack, each time after the base handler.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using CyviVia.WebConsole.Controls;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
    /// <summary>
    /// Summary description for serverMonitoring.
    /// </summary>
    public class serverMonitoring : MonitorPage
    {
		#region Declarations
        protected PopdownTable m_PD_Perfmon;
        protected PopdownTable m_PD_Threshold;
        #endregion

        #region Public Methods
		/// <summary>
		/// Adds one row to pdt: an image cell from img/ plus the given file, and a link cell. Both
		/// the tip and the link text are resource keys that are resolved through
		/// SecurePage.GetString.
		/// </summary>
		public void AddRow(PopdownTable pdt, string page, string tip, string title, string image)
		{
            // The query separator is written as &amp; because it sits inside an HTML attribute.
            // For example, ServerId 5 and ServerName "web 01" give href
            // serverMemory.aspx?cidn=5&amp;m=web+01, since UrlEncode turns the space into +.
            string s2 = String.Format("<a href=\"{0}?cidn={1}&amp;m={2}\" target=\"servercore\" class=rptLink title=\"{3}\">{4}</a>", page, this.ServerId, System.Web.HttpUtility.UrlEncode(this.ServerName), SecurePage.GetString(tip), SecurePage.GetString(title));
            string s1 = String.Format("<img src=\"img/{0}\">", image);
            pdt.addDataRow(s1, new string[] { s2 });
		}

        public void AddThresholdRow(string page, string tip, string title, string image)
        {
            AddRow(m_PD_Threshold, page, tip, title, image);
        }

        public void AddPerfmonRow( string page, string tip, string title, string image)
        {
            AddRow(m_PD_Perfmon, page, tip, title, image);
        }

        #endregion

        #region Methods

        public void pageInit()
        {
            AddPerfmonRow("serverPerformance.aspx", "info.other.performance.activecountersdesc", "monitoring.performance.activecounters", "perfmon.gif");
            AddPerfmonRow("serverPerformanceCounter.aspx", "info.other.performance.countersdesc", "monitoring.performance.more", "perfcnt.gif");

            AddThresholdRow("serverMemory.aspx", "info.hardware.memorydesc", "info.hardware.memory", "memory.gif");
            AddThresholdRow("serverStorage.aspx", "info.hardware.storagedesc", "info.hardware.storage", "storage.gif");
            // The sensors and fans entries are added only for the exact, case-sensitive value
            // "ASIC". Any other monitoring type shows memory and storage only.
            if (HWMonitoringType == "ASIC")
            {
                AddThresholdRow("serverSensors.aspx", "info.hardware.sensorsdesc", "info.hardware.sensors", "tempvolt.gif");
                AddThresholdRow("serverFans.aspx", "info.hardware.fansdesc", "info.hardware.fans", "fans.gif");
            }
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
            // The tables are rebuilt on postback too, so the rows are present in every response.
            pageInit();
        }

        public string createPageTitleHelp()
        {
            // The help tip is resolved here and passed with the "monitoring" key to pageTitleHelp,
            // which builds the returned markup.
            string helpTip = SecurePage.GetString("pagetitle.monitoring.tip");
            return pageTitleHelp ("monitoring", helpTip );
        }
        #endregion

        #region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
        #endregion

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }
}

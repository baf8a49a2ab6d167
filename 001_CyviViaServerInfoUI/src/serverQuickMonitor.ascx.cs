/*
 * Supplies graph settings for a live counter page, chosen by the "counter" query-string value.
 * pageInit runs on both the first request and postback and fills the m_ fields. The properties in
 * the params region expose those fields as URL-encoded strings, except counterId, which is
 * returned as stored. For "processor", "memory", "network" and "processes" the settings are
 * identical, including the counter ID. Any other or missing value leaves the field defaults.
 */
using System;
using System.Data;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.ClientComm;

namespace CyviVia.ServerInfo.UI
{
    public class serverQuickMonitor : MonitorPage
    {
        #region params
        /// <summary>
        /// Returned without UrlEncode; the stored value already contains percent escapes, and
        /// encoding it again would turn each % into %25.
        /// </summary>
        protected string counterId
        {
            get { return m_counterId; }
        }

        protected string interval
        {
            // UrlEncode leaves digits and '-' unchanged, so 2000 reads "2000" and -1 reads "-1".
            get { return Server.UrlEncode(m_interval.ToString()); }
        }

        protected string intervalpermc
        {
            get {return Server.UrlEncode(m_intervalpermc.ToString()); }
        }

        protected string maxthreshold
        {
            get {return Server.UrlEncode(m_maxthreshold.ToString()); }
        }

        protected string maxwarnthreshold
        {
            get {return Server.UrlEncode(m_maxwarnthreshold.ToString());}
        }

        protected int m_min_value = 0;

        protected string min_value
        {
            get {return Server.UrlEncode(m_min_value.ToString()); }
        }

        protected string minthreshold
        {
            get {return Server.UrlEncode(m_minthreshold.ToString()); }
        }

        protected string maxuptonow
        {
            get {return Server.UrlEncode(m_maxuptonow.ToString()); }
        }

        protected string minwarnthreshold
        {
            get {return Server.UrlEncode(m_minwarnthreshold.ToString()); }
        }

        protected string scroll_rate
        {
            get { return Server.UrlEncode(m_scroll_rate.ToString()); }
        }

        #endregion

        /// <summary>
        /// Defaults kept when the counter parameter is missing or unrecognized: an empty counter
        /// ID, interval 2000, intervalpermc 30, scroll rate 250, minimum value 0, and -1 for all
        /// four thresholds and for maxuptonow.
        /// </summary>
        protected string m_counter = "";
        protected string m_counterId = "";
        protected int m_interval = 2000;
        protected int m_intervalpermc = 30;
        protected int m_maxthreshold = -1;
        protected int m_maxwarnthreshold = -1;
        protected int m_minthreshold = -1;
        protected int m_maxuptonow = -1;
        protected int m_minwarnthreshold = -1;
        protected int m_scroll_rate = 250;

		protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        public void pageInit()
        {
            // An empty "counter" value is treated like a missing one, so the defaults stay.
            if (Request.QueryString["counter"] != null && Request.QueryString["counter"].Length > 0)
            {
                m_counter = Request.QueryString["counter"];
                if (m_counter != null && m_counter.Length > 0)
                {
                    // Every listed case sets the same values: 95 and 80 for the maximum and
                    // maximum-warning thresholds, 100 for maxuptonow, -1 for both minimum
                    // thresholds, and 0 for the minimum value. Matching is exact and
                    // case-sensitive, so "Processor" matches no case and leaves the defaults,
                    // including the empty counter ID.
                    switch (m_counter)
                    {
                        case "processor":  // CPU
                            m_interval = 2000;
                            m_intervalpermc = 30;
                            m_counterId = "Processor__Total_%25%20Processor%20Time";
                            m_maxthreshold = 95;
                            m_maxwarnthreshold = 80;
                            m_min_value = 0;
                            m_minthreshold = -1;
                            m_maxuptonow = 100;
                            m_minwarnthreshold = -1;
                            m_scroll_rate = 250;
                            break;

                        case "memory":  // Memory
                            m_interval = 2000;
                            m_intervalpermc = 30;
                            m_counterId = "Processor__Total_%25%20Processor%20Time";
                            m_maxthreshold = 95;
                            m_maxwarnthreshold = 80;
                            m_min_value = 0;
                            m_minthreshold = -1;
                            m_maxuptonow = 100;
                            m_minwarnthreshold = -1;
                            m_scroll_rate = 250;
                            break;

                        case "network":  // Network
                            m_interval = 2000;
                            m_intervalpermc = 30;
                            m_counterId = "Processor__Total_%25%20Processor%20Time";
                            m_maxthreshold = 95;
                            m_maxwarnthreshold = 80;
                            m_min_value = 0;
                            m_minthreshold = -1;
                            m_maxuptonow = 100;
                            m_minwarnthreshold = -1;
                            m_scroll_rate = 250;
                            break;

                        case "processes":  // Processes
                            m_interval = 2000;
                            m_intervalpermc = 30;
                            m_counterId = "Processor__Total_%25%20Processor%20Time";
                            m_maxthreshold = 95;
                            m_maxwarnthreshold = 80;
                            m_min_value = 0;
                            m_minthreshold = -1;
                            m_maxuptonow = 100;
                            m_minwarnthreshold = -1;
                            m_scroll_rate = 250;
                            break;
                    }
                }
            }
        }

        protected override void OnRequest()
        {
            debugMessage("serverMemory() OnRequest()");
            base.OnRequest();
            // pageInit runs after the base class has processed the request, and it runs again on
            // postback below.
            pageInit();
        }

        protected override void OnPostBack()
        {
            debugMessage("serverMemory() OnPostBack()");
            base.OnPostBack();
            pageInit();
        }

        public void showGraph()
        {
        }


        /// <summary>
        /// Always uses the CPU help text and the "cpu" key, whatever counter was requested, and
        /// returns what pageTitleHelp builds from them.
        /// </summary>
        public string createPageTitleHelp()
        {
            string helpstr = SecurePage.GetString("pagetitle.cpu.tip");
            return pageTitleHelp("cpu", helpstr);
        }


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
    }
}

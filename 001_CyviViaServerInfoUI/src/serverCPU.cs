/*
 * Renders either a processor table or a processor cache table, chosen by the UI query-string
 * value. For the "processor" view, the first request starts a background provider job for /CPUInfo
 * and /CPUUsage. Postbacks whose _operation is "checkproviderdata" or "refresh" poll that job
 * through CheckJob. Once a document arrives it is handed to pShell, and loadCPUTable reads CPU
 * nodes from it by XPath. Any other UI value shows the cache table, built from the rows returned
 * by m_Info.getMBCacheInfo with no job. pageInit runs last on every request and postback and
 * decides which section is visible.
 */
using System;
using System.Xml;
using System.Text;
using System.Resources;
using System.Web;
using System.ServiceProcess;
using System.Web.UI.WebControls;
using System.Data;
using System.Web.UI.HtmlControls;
using CyviVia.WebConsole.Controls;
using Microsoft.Win32;


namespace CyviVia.ServerInfo.UI
{
    //***************************************************************************
    /// <summary>
    /// Processor Info Page 
    /// </summary>
    /// 
    public class serverCPU : serverWaitingPage
    {
        #region Controls
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
        protected System.Web.UI.HtmlControls.HtmlGenericControl processordiv = new HtmlGenericControl();
        protected System.Web.UI.HtmlControls.HtmlGenericControl cachediv = new HtmlGenericControl();
        #endregion

        public int m_cpuCnt;
        protected System.Web.UI.WebControls.Table m_proctable;
        protected System.Web.UI.WebControls.Table m_cachetable;
        /// <summary>
        /// Set only by CheckLocalJob when the job has returned a document. It is still null on the
        /// first request, so the processor section stays hidden until a later postback delivers
        /// data.
        /// </summary>
        private XmlDocument m_ProviderDoc;

        /// <summary>
        /// Returns the raw UI query-string value, or an empty string when it is absent. Callers
        /// lower-case it before comparing, so "Processor" and "processor" both select the processor
        /// view.
        /// </summary>
        public string UIType
        {
            get
            {
                if (Request.QueryString["UI"] != null)
                    return Request.QueryString["UI"].ToString();
                else return string.Empty;
            }
        }

        /// <summary>
        /// The _operation form field posted back by the page. When it is missing the result is
        /// empty, and OnPostBack then does no job handling and only reruns pageInit.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                    return Request.Form["_operation"].ToString();
                else return string.Empty;
            }
        }
        #region Overrides
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        protected override void OnRequest()
        {
            base.OnRequest();
            startJob();
            pageInit();
        }

        /// <summary>
        /// "checkproviderdata" only polls a job that already exists. "refresh" polls an existing
        /// job or starts a new one when none exists.
        /// </summary>
        protected override void OnPostBack()
        {
            base.OnPostBack();
            if (Operation == "checkproviderdata")
            {
                if (Waiting_JobExists)
                    CheckLocalJob();
            }
            else if (Operation == "refresh")
            {
                if (Waiting_JobExists)
                    CheckLocalJob();
                else startJob();
            }
            pageInit();
        }
        
        public void pageInit()
        {
            setPageTitleHelp();
            processordiv.Visible = false;
            cachediv.Visible = false;
            // Both sections were hidden just above, so only the chosen one ends up visible. The
            // processor branch builds no table while no provider document has arrived.
            if (UIType.ToLower() == "processor")
            {
                if (m_ProviderDoc == null)
                {
                    processordiv.Visible = false;
                    return;
                }
                
                processordiv.Visible = true;
                loadCPUTable();
            }
            else
            {
                cachediv.Visible = true;
                loadCacheTable();
            }
        }
        #endregion
      
        /// <summary>
        /// Only the processor view uses a provider job. For any other UI value nothing is started,
        /// and the cache table is read from m_Info instead.
        /// </summary>
        protected void startJob()
        {
            if (UIType.ToLower() == "processor")
            {
                Waiting_RefreshInterval = 1000;
                Waiting_StartJob("/CPUInfo,/CPUUsage");
            }
        }

        /// <summary>
        /// CheckJob returns null while no result is ready. The document is passed to pShell only
        /// when it is non-null, because the getNode and getNodeList calls in loadCPUTable read from
        /// pShell.
        /// </summary>
        protected void CheckLocalJob()
        {
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc != null)
            {
                pShell.ProviderData = m_ProviderDoc;
            }
        }

        /***************************************************************************/
        public void localizeTables()
        {
            // Adds the localized header row to the table the view shows. The processor header has
            // six columns, matching strRow in loadCPUTable, and the cache header has five,
            // matching loadCacheTable.
            string[] hdrs;
            if (UIType.ToLower() == "processor")
            {
                hdrs = new string[] { SecurePage.GetString("cpu.cols.id"), 
								  SecurePage.GetString("cpu.cols.desc"),
								  SecurePage.GetString("cpu.cols.vendor"), 
                                  SecurePage.GetString("cpu.cols.load"),
								  SecurePage.GetString("cpu.cols.curspeed"),
								  SecurePage.GetString("cpu.cols.maxspeed")};

                addTableRow(m_proctable, hdrs, true, true);
            }
            else
            {
                hdrs = new string[] { SecurePage.GetString("cpu.cols.id"), 
                                  SecurePage.GetString("cpu.cols.type"),
                                  SecurePage.GetString("cpu.cols.size"), 
                                  SecurePage.GetString("cpu.cols.writepolicy"),
                                  SecurePage.GetString("cpu.cols.errorcorrect")};

                addTableRow(m_cachetable, hdrs, true, true);

            }
        }
        // **************************************************************************
        // loads cpu table
        // adds a row to data grid for each cpu.
        // **************************************************************************
        public void loadCPUTable()
        {
            if (UIType.ToLower() != "processor") return;
            string[] strRow;
            int iIdx=0;
            string strDescription, strManufacturer, iSpeed, iMaxSpeed, strCPULoad;
            XmlNode ndeVal;

            localizeTables();

            iIdx = 0;
            // When getNodeList yields null, the method returns with only the header row added by
            // localizeTables.
            XmlNodeList nodes= pShell.getNodeList("CPUInfo/CPU");
            if(nodes == null) return;

            //get logical and physical
            int iLogical = 0;
            int iPhysical = 0;

            // A missing node or non-numeric text leaves the counts at 0. If the logical value
            // converts but the physical one fails, logical keeps its converted value and physical
            // stays 0.
            try
            {
                iLogical = Convert.ToInt32(pShell.getNode(@"CPUData/processor/logical").InnerText);
                iPhysical = Convert.ToInt32(pShell.getNode(@"CPUData/processor/physical").InnerText);	            
            }
            catch(Exception)
            {}

            // Replaces the title set by setPageTitleHelp. With 8 logical and 4 physical processors
            // it reads the localized title followed by " ( ", the logical label, ":8/", the
            // physical label and ":4 )".
            pagetitle.title = SecurePage.GetString("pagetitle.cpuprocessors") + " ( " +
                SecurePage.GetString("cpu.logical") + ":" + iLogical.ToString() + "/" +
                SecurePage.GetString("cpu.physical") + ":" + iPhysical.ToString() + " )";
                
            foreach (XmlNode node in nodes)
            {
                // iIdx counts CPU nodes in document order from 0 and is matched against the index
                // attribute of CPUUsage/CPU. This pairs usage data with the CPU at the same
                // position.
                XmlNode ndeUsage = pShell.getNode("CPUUsage/CPU[@index='"+iIdx+"']");

                strRow = new string[6];
                strDescription = node.SelectSingleNode("modelname") == null ? "" : node.SelectSingleNode("modelname").InnerText;
                // Model name and description are joined by an HTML line break. When only a
                // description exists, the text starts with <br>.
                strDescription += node.SelectSingleNode("description") == null ? "" : "<br>" + node.SelectSingleNode("description").InnerText;
            
                strCPULoad = "";

                if (ndeUsage != null)
                {
                    strCPULoad = (ndeUsage.SelectSingleNode("percentProcessorTime") == null) ? SecurePage.GetString("notavailable") : ndeUsage.SelectSingleNode("percentProcessorTime").InnerText;
                }
                else
                {
                    strCPULoad = SecurePage.GetString("notavailable");
                }
            
                iSpeed = node.SelectSingleNode("cpuMHz") == null ? "" : node.SelectSingleNode("cpuMHz").InnerText;
                iMaxSpeed = node.SelectSingleNode("maxMHz") == null ? "" : node.SelectSingleNode("maxMHz").InnerText;

                // The fractional part is cut off, not rounded: "2394.998" becomes "2394".
                if (iSpeed.IndexOf(".") >= 0)
                    iSpeed = iSpeed.Substring(0, iSpeed.IndexOf("."));

                if (iMaxSpeed.IndexOf(".") >= 0)
                    iMaxSpeed	= iMaxSpeed.Substring(0, iMaxSpeed.IndexOf("."));
            
                // An empty or non-integer value makes Convert throw, and the raw text is kept. The
                // current speed is converted first, so a bad maximum still leaves the current
                // speed formatted.
                try
                {
                    iSpeed = FormatInteger(Convert.ToInt32(iSpeed), "mhz");
                    iMaxSpeed = FormatInteger(Convert.ToInt32(iMaxSpeed), "mhz");
                }
                catch(Exception)
                {	}

                // The percent suffix is added only to a real reading. The test compares against
                // the same localized not-available text assigned above.
                if (strCPULoad != SecurePage.GetString("notavailable"))
                    strCPULoad += SecurePage.GetString("cpu.percentusage");

                // Post-increment: the first CPU row shows ID 0, and iIdx then moves on to the next
                // usage lookup.
                strRow[0] = Convert.ToString(iIdx++);
                strRow[1] = strDescription;
                strRow[2] = node.SelectSingleNode("vendor") == null ? "" : node.SelectSingleNode("vendor").InnerText;                    
                strRow[3] = strCPULoad;
                strRow[4] = iSpeed; 
                strRow[5] = iMaxSpeed;

                addTableRow(m_proctable, strRow, false, true);
            }
        }
        /***************************************************************************/
        public void loadCacheTable()
        {
            if (UIType.ToLower() == "processor") return;

            localizeTables();

            int iC;
            // A null or empty result leaves only the header row. Each DataRow fills one row:
            // CacheNo, then CLevel under the type column, then the size with the KB unit appended
            // (512 becomes "512 " plus the localized unit), then write policy and error
            // correction.
            DataRow[] aRows = m_Info.getMBCacheInfo();

            if( aRows != null &&  aRows.Length > 0)
            {
                for(iC=0; iC < aRows.Length; iC++) 
                {
                    string[] strRow = new string[5];
                    strRow[0] = Convert.ToString(aRows[iC]["CacheNo"]);
                    strRow[1] = Convert.ToString(aRows[iC]["CLevel"]);
                    strRow[2] = Convert.ToString(aRows[iC]["CacheSize"]) + " " + SecurePage.GetString("units.kb");
                    strRow[3] = Convert.ToString(aRows[iC]["WritePolicy"]);
                    strRow[4] = Convert.ToString(aRows[iC]["ErrorCorrection"]);

                    addTableRow(m_cachetable, strRow, false, true);
                }
            }
        }

        /// <summary>
        /// "processor" maps to the pagetitle.cpuprocessors keys and "cache" to the
        /// pagetitle.cpucache keys. Any other UI value looks up "pagetitle." and "pagetitle..tip"
        /// with an empty middle part.
        /// </summary>
        public void setPageTitleHelp()
        {
            string sTitle="";
            if (UIType.ToLower() == "processor")
                sTitle = "cpuprocessors";
            if (UIType.ToLower() == "cache")
                sTitle = "cpucache";
            pagetitle.title = SecurePage.GetString("pagetitle." + sTitle);
            pagetitle.helpTip = SecurePage.GetString("pagetitle." + sTitle + ".tip");
        }
    }
}

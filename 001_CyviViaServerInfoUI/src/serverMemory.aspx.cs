/*
 * Renders a server's memory information page in one of four views chosen by the UI query-string
 * value: usage, modules, system or array. For usage, system and array, the first request starts a
 * background provider job, and later postbacks poll it through CheckLocalJob. When the job's XML
 * arrives, CheckLocalJob keeps it in m_ProviderDoc and rebuilds m_memory through
 * StoreMemoryProviderData, then StoreMemoryThresholdProviderData. The modules view reads rows from
 * a SQL query instead and needs no job. pageInit ends every request and postback: it hides all
 * sections, writes header rows, and fills and shows only the current view's section when its data
 * is present. Threshold changes are posted back to the /vmemory/monitor provider page as the
 * contents of the m_inputData hidden field.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Xml;
using System.Data;
using System.Collections;
using System.Text.RegularExpressions;

using CyviVia.WebConsole.ClientComm;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.Common;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
    /// <summary>
    /// Page class for the memory views. Members used without qualification, such as
    /// Waiting_StartJob, Waiting_JobExists, CheckJob, pShell, m_Info, addTableRow and
    /// FormatInteger, are not declared in this class.
    /// </summary>
    public class serverMemory : serverWaitingPage
    {
        /// <summary>
        /// Controls bound from the page markup. m_inputData carries the threshold settings that the
        /// apply operation sends to the provider.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputButton m_btnApply;
        protected System.Net.HttpWebRequest m_httpRequest;
        protected System.Web.UI.HtmlControls.HtmlInputHidden m_inputData;
        /// <summary>
        /// Rule set dropdown. Its posted value picks which alert_config supplies thresholds, and
        /// StoreMemoryThresholdProviderData refills it whenever thresholds are loaded.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlSelect alertConfigSelect;
        protected System.Web.UI.HtmlControls.HtmlInputHidden m_usr;
        protected System.Web.UI.HtmlControls.HtmlInputHidden m_pwd;
        protected System.Web.UI.HtmlControls.HtmlInputHidden m_flag;
        protected System.Web.UI.WebControls.Literal m_statusMsg;
        /// <summary>
        /// One table per view; m_dimmtable belongs to the array view and lists one row per memory
        /// device under a header row.
        /// </summary>
        protected System.Web.UI.WebControls.Table m_usagetable;
        protected System.Web.UI.WebControls.Table m_moduletable;
        protected System.Web.UI.WebControls.Table m_systemtable;
        protected System.Web.UI.WebControls.Table m_arraytable;
        protected System.Web.UI.WebControls.Table m_dimmtable;
        /// <summary>
        /// Section containers; pageInit hides every one of them and then shows at most one view
        /// section, plus the rule set section for usage.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl usagediv;
        protected System.Web.UI.HtmlControls.HtmlGenericControl modulesdiv;
        protected System.Web.UI.HtmlControls.HtmlGenericControl systemdiv;
        protected System.Web.UI.HtmlControls.HtmlGenericControl arraydiv;
        protected System.Web.UI.HtmlControls.HtmlGenericControl m_ruleSetDiv;
        /// <summary>
        /// Provider XML from the finished job, or restored from session for updateThresholds. It
        /// stays null until one of those sets it, and pageInit shows the usage, system and array
        /// sections only when it is non-null.
        /// </summary>
        private XmlDocument m_ProviderDoc;
        /// <summary>
        /// Checked at the end of pageInit; while it is false the status message is cleared on every
        /// pass.
        /// </summary>
        private bool m_bShowErrMsg;
        /// <summary>
        /// Caption for the rule set selector. pageInit sets it to the localized alert configuration
        /// title, and StoreMemoryThresholdProviderData blanks it when the XML holds no
        /// alert_config.
        /// </summary>
        private string m_RulesetLabel;

        /// <summary>
        /// Title control whose title and helpTip are set by setPageTitleHelp during every pageInit.
        /// </summary>
        protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new PageTitle();
        /// <summary>
        /// Filled by StoreMemoryProviderData in a fixed order: index 0 physical, 1 virtual, 2 swap,
        /// 3 the cached holder. Other methods read entries by these positions, so the order must
        /// not change and the list must be cleared before each refill.
        /// </summary>
        protected System.Collections.ArrayList m_memory = new ArrayList( );
        /// <summary>
        /// Numbers for one memory row: sizes as read from the provider XML and formatted later with
        /// the unit "bytes", percentages as whole numbers. status -1 means not evaluated;
        /// StoreMemoryThresholdProviderData sets 2, 3 or 4 on the virtual entry only.
        /// </summary>
        protected class m_memoryInfo
        {
            public long size;
            public long used;
            public long available;
            public int	percentageused;
            public int	thresholdWarn;
            public int	thresholdCrit;
            public string name = "";
            public int status = -1;
        }
        /// <summary>
        /// Exposes m_RulesetLabel, presumably for binding in the page markup.
        /// </summary>
        public string RulesetLabel { get { return m_RulesetLabel; } set { m_RulesetLabel = value; } }

        /// <summary>
        /// Reads the hidden _operation form field that tells OnPostBack which action to take. It
        /// returns an empty string when the field is absent, so comparisons never see null.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                    return Request.Form["_operation"].ToString();
                else
                    return System.String.Empty;
            }
        }

        /// <summary>
        /// The UI query-string value selects the view. Every caller lowercases it, so "Usage" and
        /// "usage" behave alike; any other value leaves all view sections hidden.
        /// </summary>
        public string UIType
        {
            get
            {
                if (Request.QueryString["UI"] != null)
                    return Request.QueryString["UI"].ToString();
                else
                    return System.String.Empty;
            }
        }
        /// <summary>
        /// The base page is asked for exactly one CSRF token for this page.
        /// </summary>
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        /// <summary>
        /// The apply button is hidden here. When the user may modify, its caption is set to the
        /// localized apply text padded with three spaces on each side.
        /// </summary>
        protected override void SetPageProperties()
        {
            base.SetPageProperties();
            m_btnApply.Visible = false;
            if (m_btnApply != null)
            {
                if (!CanModify)
                {
                    m_btnApply.Visible = false;
                }
                else
                {
                    m_btnApply.Value = "   " + SecurePage.GetString("button.apply") + "   ";
                }
            }
        }
        /// <summary>
        /// Handles the first, non-postback load. It starts the provider job for the chosen view,
        /// disables the apply button, builds the page, then refreshes the system health state.
        /// </summary>
        protected override void OnRequest()
        {
            base.OnRequest();			// needed to check serverID access

            // setup the job parameters
            Waiting_RefreshInterval = 1000;
            // Each view maps to a provider path, and the array view requests two classes in one
            // comma-separated job string. The modules view starts no job because its data comes
            // from SQL.
            if (UIType.ToLower() == "usage")
            {
                Waiting_StartJob( "/vmemory/monitor");
            }
            else if (UIType.ToLower() == "system")
            {
                Waiting_StartJob( "/IA_MemorySystem");
            }
            else if (UIType.ToLower() == "array")
            {
                Waiting_StartJob( "/IA_MemoryArray,/IA_MemoryDevice");
            }

            // show appropriate state and buttons
            m_btnApply.Visible = false;
            m_btnApply.Disabled = true;

            // On this first pass m_ProviderDoc is still null, so pageInit can fill and show only
            // the modules section; the other views wait for a later poll.
            pageInit();

            // calculate system health for system memory
            m_Info.updateSystemHealthState();
        } // OnRequest()


        /// <summary>
        /// Dispatches on the _operation field. checkproviderdata polls the job; refresh polls it or
        /// starts a new one. apply, or any other operation except updateThresholds when no job
        /// exists, posts thresholds and reloads. pageInit runs last in every case.
        /// </summary>
        protected override void OnPostBack()
        {
            base.OnPostBack();

            // Polling: once the job has finished, CheckLocalJob loads its XML. The apply button's
            // disabled state then follows Waiting_JobExists as read after the poll.
            if (Operation == "checkproviderdata")
            {
                if (Waiting_JobExists)
                {
                    CheckLocalJob();
                }
                // disable detect button and show
                // must be disabled to make it look correct
                m_btnApply.Disabled = Waiting_JobExists;
            }
            else if (Operation == "refresh")
            {
                // A refresh while a job exists only polls it; with no job, a new one is started
                // for the view exactly as in OnRequest.
                if (Waiting_JobExists)
                {
                    CheckLocalJob();
                }
                else
                {
                    // setup the job parameters
                    Waiting_RefreshInterval = 1000;
                    if (UIType.ToLower() == "usage")
                    {
                        Waiting_StartJob( "/vmemory/monitor");
                    }
                    else if (UIType.ToLower() == "system")
                    {
                        Waiting_StartJob( "/IA_MemorySystem");
                    }
                    else if (UIType.ToLower() == "array")
                    {
                        Waiting_StartJob( "/IA_MemoryArray,/IA_MemoryDevice");
                    }
                    // The modules view has no job to wait for, so its button is left as it was.
                    if (UIType.ToLower() != "modules")
                        m_btnApply.Disabled = true;
                }
            }
            else if (Operation == "apply" || (!Waiting_JobExists && Operation != "updateThresholds"))
            {
                // Apply path. The posted m_inputData text is used unchanged twice: appended after
                // "?" to the provider page address, and as the POST body.
                string set = Request.Form["m_inputData"].ToString();
                string page = "/vmemory/monitor?" + set;
                string post = set;
                if (post.Length > 0)
                {
                    // providerPage is assigned before postProvider so that the post goes to
                    // /vmemory/monitor with the settings attached.
                    ProviderInterface.providerPage = page;
                    // A non-null reply counts as success. On a null reply, only the two
                    // trust-agent authorization status codes produce a message; other failures
                    // show nothing.
                    if (postProvider(post) != null)
                    {
                        errorMessage(SecurePage.GetString("success.thresholdupdated"), -1);
                    }
                    else
                    {
                        // The HTTP status is read only after a failed post, to tell authorization
                        // refusals from other failures.
                        Client.HTTP_STATUS code = ProviderInterface.httpstatusCode;
                        if (code == Client.HTTP_STATUS.MANAGEMENT_SV_TRUST_AGENT_CONFIG_UNAUTHORIZED ||
                            code == Client.HTTP_STATUS.MANAGEMENT_SV_TRUST_AGENT_CONFIG_DENIED)
                        {
                            errorMessage(SecurePage.GetString("error.unauthorized"), 4);
                        }
                    }
                }
                else
                {
                    debugMessage("OnPostBack() nothing in post");
                }

                // Builds usage rows from whatever m_memory currently holds, plus the SQL module
                // rows, before the job is polled or restarted below.
                loadMemoryTable();
                loadModuleTable( );
                m_Info.updateSystemHealthState();
                // The job is then polled or restarted exactly as for refresh.
                if (Waiting_JobExists)
                {
                    CheckLocalJob();
                }
                else
                {
                    // setup the job parameters
                    Waiting_RefreshInterval = 1000;
                    if (UIType.ToLower() == "usage")
                    {
                        Waiting_StartJob( "/vmemory/monitor");
                    }
                    else if (UIType.ToLower() == "system")
                    {
                        Waiting_StartJob( "/IA_MemorySystem");
                    }
                    else if (UIType.ToLower() == "array")
                    {
                        Waiting_StartJob( "/IA_MemoryArray,/IA_MemoryDevice");
                    }
                    if (UIType.ToLower() != "modules")
                        m_btnApply.Disabled = true;
                }
            }

            // Runs for every postback, including operations that matched no branch above.
            pageInit();
        } // OnPostBack()

        /// <summary>
        /// Builds the visible page for the current view. It sets the title and help text, hides
        /// every section, and writes header rows. It then fills and shows only the section whose
        /// data is available.
        /// </summary>
        protected void pageInit()
        {
            m_RulesetLabel = SecurePage.GetString( "pagetitle.alertconf" );
            setPageTitleHelp();

            // Every section starts hidden, so a view without data shows nothing rather than a
            // stale table.
            usagediv.Visible = false;
            modulesdiv.Visible = false;
            systemdiv.Visible = false;
            arraydiv.Visible = false;
            m_ruleSetDiv.Visible = false;

            // Header rows are added before any data rows so they appear first in each table.
            localizeTables();

            switch (UIType.ToLower())
            {
                // usage
                case "usage":
                    // For updateThresholds, the provider XML saved in the session on an earlier
                    // request is reused instead of polling. m_memory is rebuilt from it, so the
                    // threshold columns follow the rule set just chosen in alertConfigSelect.
                    if (Operation == "updateThresholds" && Session["MEMUSAGEDOC"] != null)
                    {
                        m_ProviderDoc = (XmlDocument)Session["MEMUSAGEDOC"];
                        if (m_ProviderDoc != null)
                        {
                            // The restored document also becomes the shell's provider data, as
                            // after a fresh poll.
                            pShell.ProviderData = m_ProviderDoc;
                            m_memory.Clear();
                            StoreMemoryProviderData(m_ProviderDoc);
                            StoreMemoryThresholdProviderData(m_ProviderDoc);
                        }
                    }
                    if ( m_ProviderDoc != null )
                    {
                        // Storing the document lets a later updateThresholds postback rebuild the
                        // table without a new job.
                        Session[ "MEMUSAGEDOC" ] = m_ProviderDoc;
                        loadMemoryTable( );
                        m_ruleSetDiv.Visible = true;
                        usagediv.Visible = true;
                    }
                    break;

                // modules
                case "modules":
                    // The modules section is shown even when the query returns no rows; the table
                    // then holds only its header.
                    loadModuleTable( );
                    modulesdiv.Visible = true;
                    break;

                // system
                case "system":
                    // System and array tables read from pShell's provider data, which was set from
                    // this same m_ProviderDoc, so they appear only when this request received
                    // provider XML.
                    if ( m_ProviderDoc != null )
                    {
                        loadSystemTable( );
                        systemdiv.Visible = true;
                    }
                    break;

                // array
                case "array":
                    if ( m_ProviderDoc != null )
                    {
                        loadArrayTable( );
                        arraydiv.Visible = true;
                    }
                    break;
            } // switch

            // reset error from previous operation if an error message is not supplied
            if ( !m_bShowErrMsg )	{
                StatusMessage = "";
                m_bShowErrMsg = false;
            }
        } // pageInit()

        /// <summary>
        /// Builds resource keys from the view name. For example, UI=array gives
        /// "pagetitle.memoryarray" and "pagetitle.memoryarray.tip"; any other view leaves m_Title
        /// empty, so the keys become "pagetitle." and "pagetitle..tip".
        /// </summary>
        public void setPageTitleHelp()
        {
            string m_Title = "";
            if (UIType.ToLower() == "usage")
            {
                m_Title = "memoryusage";
            }
            if (UIType.ToLower() == "modules")
            {
                m_Title = "memorymodules";
            }
            if (UIType.ToLower() == "system")
            {
                m_Title = "systemmemory";
            }
            if (UIType.ToLower() == "array")
            {
                m_Title = "memoryarray";
            }
            pagetitle.title = SecurePage.GetString("pagetitle." + m_Title);
            pagetitle.helpTip = SecurePage.GetString("pagetitle." + m_Title + ".tip");
        }

        /// <summary>
        /// Returns the Waiting_GatheringRealtimeDataMessage value unchanged.
        /// </summary>
        protected string Waiting_GatheringRealtimeDataMessage_()
        {
            return Waiting_GatheringRealtimeDataMessage;
        }
        /// <summary>
        /// Collects the job result through CheckJob. When XML has arrived, it becomes the shell's
        /// provider data and m_memory is rebuilt from scratch. Clearing first matters because
        /// StoreMemoryProviderData appends four entries and readers index them by position.
        /// </summary>
        protected void CheckLocalJob()
        {
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc != null)
            {
                pShell.ProviderData = m_ProviderDoc;
                m_memory.Clear( );
                StoreMemoryProviderData(m_ProviderDoc);
                StoreMemoryThresholdProviderData(m_ProviderDoc);
            }
        } // CheckLocalJob()

        /// <summary>
        /// Adds a localized header row to the current view's table. For modules, non-UNIX servers
        /// get a fifth form factor column, matching the five-cell rows loadModuleTable builds for
        /// them.
        /// </summary>
        protected void localizeTables()
        {
            if (UIType.ToLower() == "usage")
            {
                string[] colUsageLabels = new string[] {
                                      SecurePage.GetString("memory.cols.type"),
                                      SecurePage.GetString("memory.cols.total"),
                                      SecurePage.GetString("memory.cols.used"),
                                      SecurePage.GetString("memory.cols.free"),
                                      SecurePage.GetString("memory.cols.warningthreshold"),
                                      SecurePage.GetString("memory.cols.criticalthreshold"),
                                  };
                // Six header cells, matching the six cells addMemoryRow fills for each data row.
                addTableRow(m_usagetable, colUsageLabels, true, true, "");
            }

            if (UIType.ToLower() == "modules")
            {
                string[] colModuleLabels = null;
                if (ServerType != "UNIX")
                {
                    colModuleLabels = new string[] {
                                                       SecurePage.GetString("memory.cols.slot"),
                                                       SecurePage.GetString("memory.cols.socketid"),
                                                       SecurePage.GetString("memory.cols.currentspeed"),
                                                       SecurePage.GetString("memory.cols.currentsize"),
                                                       SecurePage.GetString("memory.cols.formfactor")
                                                   };
                }
                else
                {
                    colModuleLabels = new string[] {
                                                       SecurePage.GetString("memory.cols.slot"),
                                                       SecurePage.GetString("memory.cols.socketid"),
                                                       SecurePage.GetString("memory.cols.currentspeed"),
                                                       SecurePage.GetString("memory.cols.currentsize"),
                                                   };
                }
                addTableRow(m_moduletable, colModuleLabels, true, false, "");

            }

            if (UIType.ToLower() == "system")
            {
                string[] colSystemLabels = new string[] {
                                      SecurePage.GetString("memory.cols.type"),
                                      SecurePage.GetString("memory.cols.total"),
                                      SecurePage.GetString("memory.cols.used"),
                                      SecurePage.GetString("memory.cols.free"),
                                      SecurePage.GetString("memory.cols.warningthreshold"),
                                      SecurePage.GetString("memory.cols.criticalthreshold")
                                  };
            }

            if (UIType.ToLower() == "array")
            {
                string[] colArrayLabels = new string[] {
                                      SecurePage.GetString("memory.cols.type"),
                                      SecurePage.GetString("memory.cols.total"),
                                      SecurePage.GetString("memory.cols.used"),
                                      SecurePage.GetString("memory.cols.free"),
                                      SecurePage.GetString("memory.cols.warningthreshold"),
                                      SecurePage.GetString("memory.cols.criticalthreshold")
                                  };
            }
        } // localizeTables()

        /// <summary>
        /// Finds the LDPROV node whose PAGE is /vmemory/monitor and appends four m_memoryInfo
        /// entries to m_memory: physical, virtual, swap, cached. It returns 1 when that node exists
        /// and m_memory then holds at least two entries, otherwise 0. Parse errors are logged, not
        /// thrown.
        /// </summary>
        public int StoreMemoryProviderData(XmlDocument provData)
        {
            int updated = 0;
			string query = String.Format(@"//LDPROV[PAGE='{0}']", "/vmemory/monitor");

            XmlNode ldprov = provData.SelectSingleNode(query);

            if (ldprov != null)
            {
                try
                {

                    updated = 1;

                    m_memoryInfo minfo_phys = new m_memoryInfo();
                    m_memoryInfo minfo_virt = new m_memoryInfo();
                    m_memoryInfo minfo_swap = new m_memoryInfo();
                    m_memoryInfo minfo_cache = new m_memoryInfo(); // holder for cached values

                    // Missing or empty values are treated as 0
                    XmlNode total_phys    = ldprov.SelectSingleNode( "//TotalPhysicalMemory" );
                    // These paths begin with //, so XPath searches the whole document rather than
                    // only below ldprov and takes the first match anywhere.
                    XmlNode total_virt   = ldprov.SelectSingleNode( "//TotalVirtualMemory" );
                    XmlNode total_swap   = ldprov.SelectSingleNode( "//TotalSwapMemory" );
                    // The cached holder takes its size from MemoryCached and its used value from
                    // MemoryBuffered. It has no percentage or free node, so those stay 0.
                    XmlNode total_cache  = ldprov.SelectSingleNode( "//MemoryCached" );

                    XmlNode used_phys = ldprov.SelectSingleNode( "//UsedPhysicalMemory" );
                    XmlNode used_virt = ldprov.SelectSingleNode( "//UsedVirtualMemory" );
                    XmlNode used_swap = ldprov.SelectSingleNode( "//UsedSwapMemory" );
                    XmlNode used_cache= ldprov.SelectSingleNode( "//MemoryBuffered" );
                    XmlNode usedpct_phys = ldprov.SelectSingleNode( "//UsedPhysicalMemoryPercent" );
                    XmlNode usedpct_virt = ldprov.SelectSingleNode( "//UsedVirtualMemoryPercent" );
                    XmlNode usedpct_swap = ldprov.SelectSingleNode( "//UsedSwapMemoryPercent" );


                    XmlNode free_phys = ldprov.SelectSingleNode( "//FreePhysicalMemory" );
                    XmlNode free_virt = ldprov.SelectSingleNode( "//FreeVirtualMemory" );
                    XmlNode free_swap = ldprov.SelectSingleNode( "//FreeSwapMemory" );

                    // Physical Memory
                    minfo_phys.size = total_phys == null ? Convert.ToInt64( 0 ) : (total_phys.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(total_phys.InnerText);
                    // A missing node or empty text gives 0. Any other non-numeric text makes
                    // Convert throw a FormatException; the general catch below logs it, and none
                    // of the four entries is added, since the adds come last.
                    minfo_virt.size = total_virt == null ? Convert.ToInt64( 0 ) : (total_virt.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(total_virt.InnerText);
                    minfo_swap.size = total_swap == null ? Convert.ToInt64( 0 ) : (total_swap.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(total_swap.InnerText);
                    minfo_cache.size= total_cache== null ? Convert.ToInt64( 0 ) : (total_cache.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(total_cache.InnerText);

                    minfo_phys.used = used_phys == null ? Convert.ToInt64( 0 ) : (used_phys.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(used_phys.InnerText);
                    minfo_virt.used = used_virt == null ? Convert.ToInt64( 0 ) : (used_virt.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(used_virt.InnerText);
                    minfo_swap.used = used_swap == null ? Convert.ToInt64( 0 ) : (used_swap.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(used_swap.InnerText);
                    minfo_cache.used= used_cache== null ? Convert.ToInt64( 0 ) : (used_cache.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(used_cache.InnerText);
                    minfo_phys.percentageused = usedpct_phys == null ? Convert.ToInt32( 0 ) : (usedpct_phys.InnerText == "") ? Convert.ToInt32(0) : Convert.ToInt32(usedpct_phys.InnerText);
                    minfo_virt.percentageused = usedpct_virt == null ? Convert.ToInt32( 0 ) : (usedpct_virt.InnerText == "") ? Convert.ToInt32(0) : Convert.ToInt32(usedpct_virt.InnerText);
                    minfo_swap.percentageused = usedpct_swap == null ? Convert.ToInt32( 0 ) : (usedpct_swap.InnerText == "") ? Convert.ToInt32(0) : Convert.ToInt32(usedpct_swap.InnerText);

                    minfo_phys.available = free_phys == null ? Convert.ToInt64( 0 ) : (free_phys.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(free_phys.InnerText);
                    minfo_virt.available = free_virt == null ? Convert.ToInt64( 0 ) : (free_virt.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(free_virt.InnerText);
                    minfo_swap.available = free_swap == null ? Convert.ToInt64( 0 ) : (free_swap.InnerText == "") ? Convert.ToInt64(0) : Convert.ToInt64(free_swap.InnerText);

                    // Index 1, the virtual entry, is where thresholds are stored and the only row
                    // shown as editable.
                    m_memory.Add(minfo_phys);
                    m_memory.Add(minfo_virt);
                    m_memory.Add(minfo_swap);
                    m_memory.Add(minfo_cache); // add holder node
                } catch(XmlException xe)
                {
                    debugMessage(xe.Message);
                } catch(Exception e)
                {
                    debugMessage("gatherMemoryInfo() " + e.Message);
                }

                // With fewer than two entries there is no virtual-memory entry, so the result is
                // reported as 0.
                if(m_memory == null || m_memory.Count < 2)
                {
                    updated = 0;
                }

            }

            return updated;
        } // StoreMemoryProviderData()

        /// <summary>
        /// Reads warning and critical thresholds from the selected alert_config under the same
        /// LDPROV node. It stores them, with a computed status, on m_memory[1], and refills the
        /// rule set dropdown. It must run after StoreMemoryProviderData, or there is no entry 1 and
        /// it returns at once. Every return path gives 0.
        /// </summary>
        public int StoreMemoryThresholdProviderData(XmlDocument provData)
        {
            int updated = 0;
			string query = String.Format(@"//LDPROV[PAGE='{0}']", "/vmemory/monitor");

            XmlNode ldprov = provData.SelectSingleNode(query);

            if (ldprov != null)
            {
                /*
                 * <LDPROV>
                 * <alert_config_collection>
                 *      <alert_config_collection_item>
                 *          <alert_config name="shared">
                 *              <passive_monitor_type_id>34</passive_monitor_type_id>
                 *              <thresholds>
                 *                  <threshold>
                 *                      <dtModified>2004-08-21T08:42:15</dtModified>
                 *                      <severity>3</severity>
                 *                      <set>80</set>
                 *                      <clear>0</clear>
                 *                      <upIndicator>0</upIndicator>
                 *                  </threshold>
                 *                  <threshold>
                 *                      <dtModified>2004-08-21T08:42:15</dtModified>
                 *                      <severity>4</severity>
                 *                      <set>90</set>
                 *                      <clear>0</clear>
                 *                      <upIndicator>0</upIndicator>
                 *                  </threshold>
                 *              </thresholds>
                 *              <name>ACPI PC Compatible</name>
                 *              <description />
                 *              <link_data />
                 *              <email_address />
                 *              <tune_up_percent>5</tune_up_percent>
                 *          </alert_config>
                 *      </alert_config_collection_item>
                 * </alert_config_collection>
                 * </LDPROV>
                 */

                try
                {
                    m_memoryInfo minfo = null;
                    if (m_memory.Count > 1)
                    {
                        minfo = (m_memoryInfo)m_memory[1]; // we save the threshold values only to virtual memory
                    }

                    if(null == minfo)
                    {
                        return updated;
                    }

                    try
                    {
						query = "//alert_config";
                        // Both this query and the named lookup below start with //, so they match
                        // alert_config elements anywhere in the document.
                        XmlNodeList ndlstAlertConfig = ldprov.SelectNodes( query );

                        string lqry = "";
                        XmlNode ndRuleConfig = null;
                        // The rule set select (alertConfigSelect) picks which rule set's thresholds to use. With
                        // no selection the first alert_config in document order is used, which is
                        // also the first item added to the dropdown.
                        string cfgName = Request.Form[alertConfigSelect.Name] == null ? "" : Request.Form[alertConfigSelect.Name].ToString();
                        // Example: a posted rule set "shared" selects the alert_config whose name
                        // attribute is "shared". If none matches, ndRuleConfig stays null and no
                        // thresholds are read, although the dropdown is still refilled.
                        if ( cfgName == "" )
                        {
                            if(ndlstAlertConfig.Count > 0)
                                ndRuleConfig = ndlstAlertConfig[0];
                        }
                        else
                        {
                            lqry = "//alert_config_collection/alert_config_collection_item/alert_config";
                            foreach (XmlNode cfg in ldprov.SelectNodes( lqry ))
                            {
                                XmlAttribute cfgAttr = cfg.Attributes[ "name" ];
                                if ( cfgAttr != null && cfgAttr.Value == cfgName )
                                {
                                    ndRuleConfig = cfg;
                                    break;
                                }
                            }
                        }
                        // The dropdown is rebuilt on each call from the names in document order,
                        // and the posted name is reselected so the choice survives the round trip.
                        // An alert_config without a name attribute causes a
                        // NullReferenceException, which the outer general handler logs.
                        alertConfigSelect.Items.Clear();
                        foreach (XmlNode rc in ndlstAlertConfig)
                        {
                            string fileName = rc.Attributes[ "name" ].InnerText;
                            alertConfigSelect.Items.Add( fileName );
                            if ( fileName == cfgName )
                                alertConfigSelect.SelectedIndex = alertConfigSelect.Items.Count - 1;
                        }
                        // With no rule sets, the selector, its caption and its section are all
                        // hidden.
                        if ( ndlstAlertConfig.Count == 0 )
                        {
                            RulesetLabel = "";
                            alertConfigSelect.Visible = false;
                            m_ruleSetDiv.Visible = false;
                        }

                        if(ndRuleConfig == null)
                        {
                             return updated;
                        }

                        // Severity 3 supplies the warning threshold and severity 4 the critical
                        // one; only the set value is read. A missing node leaves the field as it
                        // was, which is 0 on a freshly built entry; empty text gives 0.
                        XmlNode thWarn = ndRuleConfig.SelectSingleNode("thresholds/threshold[severity='3']/set");
                        if (thWarn != null)
                            minfo.thresholdWarn = thWarn.InnerText == "" ? Convert.ToInt32(0) : Convert.ToInt32(thWarn.InnerText);
                        XmlNode thCrit = ndRuleConfig.SelectSingleNode("thresholds/threshold[severity='4']/set");
                        if (thCrit != null)
                            minfo.thresholdCrit = thCrit.InnerText == "" ? Convert.ToInt32(0) : Convert.ToInt32(thCrit.InnerText);

                        debugMessage(" memory thresholds updated...");

                        // Critical is checked before warning, and a threshold of 0 counts as
                        // unset. Example: with warn 80 and crit 90, 85% used gives 3 and 92% gives
                        // 4; with both thresholds at 0 the status is 2.
                        if ( minfo.thresholdCrit != 0 && minfo.percentageused >= minfo.thresholdCrit )
                            minfo.status = 4; //critical
                        else if(minfo.thresholdWarn != 0 && minfo.percentageused >= minfo.thresholdWarn )
                            minfo.status = 3; //warning
                        else
                            minfo.status = 2; //normal
                    }
                    catch (FormatException fe)
                    {
                        debugMessage( "gatherMemoryInfo() memoryInfo error: " + fe.Message);
                    }
                } catch(XmlException xe)
                {
                    debugMessage("gatherMemoryInfo( ) XmlException: " + xe.Message);
                } catch(Exception e)
                {
                    debugMessage("gatherMemoryInfo( ) General Exception: " + e.Message);
                }
            }

            return updated;
        } // StoreMemoryThresholdProviderData()


        /// <summary>
        /// Formats one usage row of six cells: name, total, used with percentage, free with 100
        /// minus the used percentage, and the two thresholds. Example: percentageused 70 shows
        /// "(70%)" after used and "(30%)" after free. Only a status above 2 gets its own icon;
        /// everything else passes -1 to getStatusIcon.
        /// </summary>
        protected void addMemoryRow(string title, m_memoryInfo mi, bool isEditable)
        {
            string[] strMemInfo = new String[6];
            int freeMem = 100 - mi.percentageused;

            int status = -1;

            strMemInfo[0] = title;

            strMemInfo[1] = FormatInteger(mi.size, "bytes");

            if (mi.used >= 0)
            {
                strMemInfo[2] = FormatInteger(mi.used, "bytes") + " (" + mi.percentageused.ToString() + "%)";
            }

            if (mi.available >= 0)
            {
                strMemInfo[3] = FormatInteger(mi.available, "bytes") + " (" + freeMem.ToString() + "%)";
            }

            // Threshold cells are filled only on the editable row; other rows get &nbsp;. On the
            // editable row, a threshold of 0 leaves its cell null.
            if (mi.thresholdWarn >= 0 & isEditable)
            {
                if (mi.thresholdWarn > 0)
                {
                    strMemInfo[4] = mi.thresholdWarn.ToString() + "%";
                }
            }
            else
            {
                strMemInfo[4] = "&nbsp;";
            }

            if (mi.thresholdCrit >= 0 & isEditable)
            {
                if (mi.thresholdCrit > 0)
                {
                    strMemInfo[5] = mi.thresholdCrit.ToString() + "%";
                }
            }
            else
            {
                strMemInfo[5] = "&nbsp;";
            }

            if (mi.status > 2)
            {
                status = mi.status;
            }
            addTableRow(m_usagetable, strMemInfo, false, true, m_Info.getStatusIcon(status));
        }

        /// <summary>
        /// Adds the physical and virtual rows only when all four entries are present; the swap and
        /// cached entries are stored but never shown. The block size is set to 1024 before any size
        /// is formatted, and m_memory's SyncRoot is held while reading.
        /// </summary>
        protected void loadMemoryTable()
        {
            lock(m_memory.SyncRoot)
            {
                if(m_memory.Count > 3)
                {
                    formatBlocksize = 1024;
                    addMemoryRow(SecurePage.GetString("serverMemory.physical"), (m_memoryInfo)m_memory[0], false);
                    addMemoryRow(SecurePage.GetString("serverMemory.virtual"), (m_memoryInfo)m_memory[1], true);  // Virtual memory only editable for level
                }
            }
        }

        /// <summary>
        /// Adds one row per memory module from the MemoryModules SQL query for this server. An
        /// empty or zero speed shows "--". A size that is zero or cannot be converted shows "--"
        /// for both size and form factor.
        /// </summary>
        protected void loadModuleTable()
        {
            string  strSlotNo = "";
            string  strSlotDesignation = "";
            string  strCurrentSpeed = "";
            string  strInstalledSize = "";
            string  strFormfactor = "";

            // A null result means no data; the method returns and leaves only the header row.
            DataRow[] rows = getTableRows( SqlQueries.MemoryModules, new String[] { ServerId } );
            if(rows == null)
            {
                debugMessage("No memory module data available");
                return;
            }

            for(int i = 0; i < rows.Length; i++)
            {
                string[] rowData = null;
                // Process each row...
                if(rows[i]["SlotNo"] != null)
                {
                    strSlotNo = Convert.ToString(rows[i]["SlotNo"]);
                }
                if(rows[i]["SocketDesignation"] != null)
                {
                    strSlotDesignation = Convert.ToString(rows[i]["SocketDesignation"]);
                }
                if(rows[i]["CurrentSpeed"] != null)
                {
                    strCurrentSpeed = Convert.ToString(rows[i]["CurrentSpeed"]);
                }
                try
                {
                    // Convert.ToInt64 throws for DBNull or non-numeric text; the catch below turns
                    // that into "--" for size and form factor.
                    if (Convert.ToInt64(rows[i]["InstalledSize"]) != 0)
                    {
                        if (rows[i]["InstalledSize"] != null)
                        {
                            strInstalledSize = Convert.ToString(rows[i]["InstalledSize"]);
                        }
                        if (rows[i]["FormFactor"] != null)
                        {
                            strFormfactor = Convert.ToString(rows[i]["FormFactor"]);
                        }

                        if(strInstalledSize.Length > 0 && strInstalledSize != "0")
                        {
                            strInstalledSize = FormatInteger(strInstalledSize, "mb");
                        }
                        else
                        {
                            strInstalledSize = "--";
                            strFormfactor = "--";
                        }
                    }
                    else
                    {
                        strInstalledSize = "--";
                        strFormfactor = "--";
                    }
                }
                catch
                {
                    strInstalledSize = "--";
                    strFormfactor = "--";
                }

                // Example: speed "667" becomes "667" plus a space and the localized MHz unit.
                if(strCurrentSpeed.Length > 0 && strCurrentSpeed != "0")
                {
                    strCurrentSpeed = strCurrentSpeed + " " + SecurePage.GetString("units.mhz");
                }
                else
                {
                    strCurrentSpeed = "--";
                }



                // Non-UNIX rows have five cells and UNIX rows four, matching the header built in
                // localizeTables.
                if (ServerType != "UNIX")
                {
                    rowData = new String[] {
                                               strSlotNo,
                                               strSlotDesignation,
                                               strCurrentSpeed,
                                               strInstalledSize,
                                               ((strFormfactor != "") ? strFormfactor : "&nbsp;")  /* need this to show cell border when no value */
                                           };
                }
                else
                {
                    rowData = new String[] {
                                               strSlotNo,
                                               strSlotDesignation,
                                               strCurrentSpeed,
                                               strInstalledSize
                                           };
                }
                addTableRow(m_moduletable, rowData, false, false, "");
            }
        }

        /// <summary>
        /// Reads the IA_MemorySystem instance from the shell's provider data and writes six
        /// label/value rows: sparing, mirroring and RAID configuration, then the three redundancy
        /// states. A missing instance or field reaches the status helpers as null, and they return
        /// the localized unknown text.
        /// </summary>
        private void loadSystemTable()
        {
            XmlNode xmlSystem = pShell.getNode( "//class[@name='IA_MemorySystem']/instance" );
            XmlNode ndSysFlag = null;
            XmlNode ndSysMem1 = null;
            XmlNode ndSysMem2 = null;
            XmlNode ndSysCh1 = null;
            XmlNode ndSysCh2 = null;
            XmlNode ndSysCh = null;

            if (xmlSystem != null)
            {
                // Variables and fields pair up unevenly, for example the RAID enabled flag sits in
                // ndSysMem2 and sparing redundancy in ndSysMem1; follow the calls below when
                // changing a field.
                ndSysFlag = xmlSystem.SelectSingleNode( "enumsystemsparingenabled" );
                ndSysMem1 = xmlSystem.SelectSingleNode( "enumsparingredundancystatus" );
                ndSysCh1  = xmlSystem.SelectSingleNode( "enumsystemmirroringenabled" );
                ndSysCh2  = xmlSystem.SelectSingleNode( "enummirroringredundancystatus" );
                ndSysMem2 = xmlSystem.SelectSingleNode( "enumsystemraidenabled" );
                ndSysCh   = xmlSystem.SelectSingleNode( "enumraidredundancystatus" );
            }

            string[] rowData = new String[2];
            try
            {
                rowData[0] = "<b>" + SecurePage.GetString("systemmemory.sparingconfig") + "</b>";
                rowData[1] = getSystemSparingEnabledStatus(ndSysFlag);
                addTableRow(m_systemtable, rowData, false, false, "");

                rowData[0] = "<b>" + SecurePage.GetString("systemmemory.mirroringconfig") + "</b>";
                rowData[1] = getSystemMirroringEnabledStatus(ndSysCh1);
                addTableRow(m_systemtable, rowData, false, false, "");

                rowData[0] = "<b>" + SecurePage.GetString("systemmemory.raidconfig") + "</b>";
                rowData[1] = getSystemRAIDEnabledStatus(ndSysMem2);
                addTableRow(m_systemtable, rowData, false, false, "");


                rowData[0] = "<b>" + SecurePage.GetString("systemmemory.sparingredundancy") + "</b>";
                rowData[1] = getSparingRedStatus(ndSysMem1);
                addTableRow(m_systemtable, rowData, false, false, "");

                rowData[0] = "<b>" + SecurePage.GetString("systemmemory.mirroringredundancy") + "</b>";
                rowData[1] = getMirroringRedStatus(ndSysCh2);
                addTableRow(m_systemtable, rowData, false, false, "");

                rowData[0] = "<b>" + SecurePage.GetString("systemmemory.raidredundancy") + "</b>";
                rowData[1] = getRAIDRedStatus(ndSysCh);
                addTableRow(m_systemtable, rowData, false, false, "");
            }
            catch (Exception ex)
            {
                string test = ex.Message;
            }
        }

        /// <summary>
        /// Writes the same six configuration rows as loadSystemTable, read from IA_MemoryArray,
        /// plus hot plug status. It then adds a DIMM header and one row per IA_MemoryDevice, with
        /// device locator and status, grouped by array id.
        /// </summary>
        private void loadArrayTable()
        {
            XmlNode xmlarray = pShell.getNode( "//class[@name='IA_MemoryArray']/instance" );
            XmlNode ndSysFlag = null;
            XmlNode ndSysMem1 = null;
            XmlNode ndSysMem2 = null;
            XmlNode ndSysCh1 = null;
            XmlNode ndSysCh2 = null;
            XmlNode ndSysCh = null;
            XmlNode ndHotPlug = null;

            if (xmlarray != null)
            {
                ndSysFlag = xmlarray.SelectSingleNode( "enumissparingenabled" );
                ndSysMem1 = xmlarray.SelectSingleNode( "enumsparingstatus" );
                ndSysCh1 = xmlarray.SelectSingleNode( "enumismirroringenabled" );
                ndSysCh2 = xmlarray.SelectSingleNode( "enummirroringstatus" );
                ndSysMem2 = xmlarray.SelectSingleNode( "enumisraidenabled" );
                ndSysCh = xmlarray.SelectSingleNode( "enumraidstatus" );
                ndHotPlug = xmlarray.SelectSingleNode( "enumhotplugstatus" );
            }

            string[] rowData = new String[2];

            rowData[0] = "<b>" + SecurePage.GetString("systemmemory.sparingconfig") + "</b>";
            rowData[1] = getSystemSparingEnabledStatus(ndSysFlag);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = "<b>" + SecurePage.GetString("systemmemory.mirroringconfig") + "</b>";
            rowData[1] = getSystemMirroringEnabledStatus(ndSysCh1);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = "<b>" + SecurePage.GetString("systemmemory.raidconfig") + "</b>";
            rowData[1] = getSystemRAIDEnabledStatus(ndSysMem2);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = "<b>" + SecurePage.GetString("systemmemory.sparingredundancy") + "</b>";
            rowData[1] = getSparingRedStatus(ndSysMem1);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = "<b>" + SecurePage.GetString("systemmemory.mirroringredundancy") + "</b>";
            rowData[1] = getMirroringRedStatus(ndSysCh2);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = "<b>" + SecurePage.GetString("systemmemory.raidredundancy") + "</b>";
            rowData[1] = getRAIDRedStatus(ndSysCh);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = "<b>" + SecurePage.GetString("memoryarray.hotplugstatus") + "</b>";
            rowData[1] = getHotPlugStatus(ndHotPlug);
            addTableRow(m_arraytable, rowData, false, false, "");

            rowData[0] = SecurePage.GetString("memoryarray.devicename");
            rowData[1] = SecurePage.GetString("memoryarray.dimmstatus");

            addTableRow(m_dimmtable, rowData, true, false, "");

            int i = 1;
            ArrayList list = new ArrayList();
            System.Collections.Specialized.NameValueCollection nList = new System.Collections.Specialized.NameValueCollection();

            // Walks array ids 1, 2, 3 and so on, stopping at the first id with no IA_MemoryDevice
            // instances, so a gap in the numbering ends the listing.
            while (true) {
                list.Clear();
                nList.Clear();
                XmlNodeList xmlArray = pShell.getNodeList( "//class[@name='IA_MemoryDevice']/instance[arrayid='" + i++ + "']" );
                if (xmlArray == null || xmlArray.Count == 0) {
                    break;
                }

                foreach (XmlNode xmlNode in xmlArray) {
                    // A device without a devicelocator is listed under an empty name.
                    string dLocation = ((xmlNode.SelectSingleNode("devicelocator") != null) ? xmlNode.SelectSingleNode("devicelocator").InnerText : "");
                    string dEnum = SecurePage.GetString("unknown");
                    // The status text starts as the localized unknown string. A missing
                    // deviceenumstatus gives an empty string; text that Convert.ToInt16 cannot
                    // parse is swallowed and keeps the unknown text.
                    try {
                        dEnum = ((xmlNode.SelectSingleNode("deviceenumstatus") != null) ? getDeviceEnumStatus(Convert.ToInt16(xmlNode.SelectSingleNode("deviceenumstatus").InnerText)) : "");
                    } catch (Exception) { }

                    // nList maps locator to status. If two devices share a locator,
                    // NameValueCollection joins their values with commas, and both sorted entries
                    // show that joined text.
                    nList.Add(dLocation, dEnum);
                    list.Add(dLocation);
                }

                // Locators are sorted within each array by Array.Sort's default string ordering,
                // so "DIMM10" comes before "DIMM2".
                string[] s = (string[])list.ToArray(typeof(string));
                Array.Sort( s );
                foreach (string mEntry in s)
                {
                    rowData[0] = mEntry;
                    rowData[1] = nList[mEntry];
                    addTableRow(m_dimmtable, rowData, false, false, "");
                }

            }
        }

        /// <summary>
        /// Accepts an optional sign followed by digits: "-3" and "+12" pass; "1.5", "" and " 7"
        /// fail.
        /// </summary>
        private bool IsInteger(string test)
        {
            // regex to check for an optionally signed integer
            Regex regexInt = new Regex(@"^[-+]?[0-9]\d*$");
            return regexInt.Match(test).Success;
        }

        /// <summary>
        /// A status node is usable only if it is present, non-empty and integer-shaped. Values
        /// outside Int16 range still pass here, and the Convert.ToInt16 in each caller then throws
        /// OverflowException.
        /// </summary>
        public bool ValidateStatusNode(XmlNode ndStat)
        {
            bool valid = false;
            if (ndStat != null && (ndStat.InnerText != string.Empty) && IsInteger(ndStat.InnerText))
                valid = true;

            return valid;
        }

        /// <summary>
        /// Maps the sparing code to text. Codes 1 to 15 form a mask of ranks 1 to 4, with bit 0 for
        /// rank 1 through bit 3 for rank 4. Example: 5 is binary 0101, ranks 1 and 3, giving
        /// ipe.strEnabled_1_3. Negative codes and codes above 15 give ipe.strNA.
        /// </summary>
        public string getSystemSparingEnabledStatus(XmlNode ndStat)
        {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

            int status = Convert.ToInt16(ndStat.InnerText);

            //	  0 = Sparing is Disabled
            //	  1 = Enabled for Rank (Group) 1
            //	  2 = Enabled for Rank (Group) 2
            //	  3 = Enabled for Ranks (Groups) 1 and 2
            //	  4 = Enabled for Rank (Group) 3
            //	  5 = Enabled for Ranks (Groups) 1 and 3
            //	  6 = Enabled for Ranks (Groups) 2 and 3
            //	  7 = Enabled for Ranks (Groups) 1,2 and 3
            //	  8 = Enabled for Rank (Group) 4
            //	  9 = Enabled for Ranks (Groups) 1 and 4
            //	  10 = Enabled for Ranks (Groups) 2 and 4
            //	  11 = Enabled for Ranks (Groups) 1,2 and 4
            //	  12 = Enabled for Ranks (Groups) 3 and 4
            //	  13 = Enabled for Ranks (Groups) 1,3 and 4
            //	  14 = Enabled for Ranks (Groups) 2,3 and 4
            //	  15 = Enabled for Ranks (Groups) 1,2,3 and 4

            if ( status == 0 )
            {
                return L10n.GetString("ipe.strSysSparDisb");
            }
            if (status == 1)
            {
                    return L10n.GetString("ipe.strEnabled_1");
            }
            if (status == 2)
            {
                    return L10n.GetString("ipe.strEnabled_2");
            }
            if (status == 3)
            {
                    return L10n.GetString("ipe.strEnabled_1_2");
            }
            if (status == 4)
            {
                    return L10n.GetString("ipe.strEnabled_3");
            }
            if (status == 5)
            {
                    return L10n.GetString("ipe.strEnabled_1_3");
            }
            if (status == 6)
            {
                    return L10n.GetString("ipe.strEnabled_2_3");
            }
            if (status == 7)
            {
                    return L10n.GetString("ipe.strEnabled_1_2_3");
            }
            if (status == 8)
            {
                    return L10n.GetString("ipe.strEnabled_4");
            }
            if (status == 9)
            {
                    return L10n.GetString("ipe.strEnabled_1_4");
            }
            if (status == 10)
            {
                    return L10n.GetString("ipe.strEnabled_2_4");
            }
            if (status == 11)
            {
                    return L10n.GetString("ipe.strEnabled_1_2_4");
            }
            if (status == 12)
            {
                    return L10n.GetString("ipe.strEnabled_3_4");
            }
            if (status == 13)
            {
                    return L10n.GetString("ipe.strEnabled_1_3_4");
            }
            if (status == 14)
            {
                    return L10n.GetString("ipe.strEnabled_2_3_4");
            }
            if (status == 15)
            {
                    return L10n.GetString("ipe.strEnabled_1_2_3_4");
            }

            return L10n.GetString("ipe.strNA");

        }

        /// <summary>
        /// Code 0 gives the disabled text; codes 1 to 3 use the same rank mask as sparing, limited
        /// to ranks 1 and 2. Code 4 returns ipe.strUnknown, and any other integer returns
        /// ipe.strNA.
        /// </summary>
        public string getSystemMirroringEnabledStatus(XmlNode ndStat)
        {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

            int status = Convert.ToInt16(ndStat.InnerText);

            //	  0 = Mirroring Is Disabled
            //	  1 = Enabled for Rank (Group) 1
            //	  2 = Enabled for Rank (Group) 2
            //	  3 = Enabled for Ranks (Groups) 1 and 2
            //	  4 = N/A

            if (status == 0)
            {
                return L10n.GetString("ipe.strSysMirrDisb");
            }
            if (status == 1)
            {
                    return L10n.GetString("ipe.strMirrEnabled_1");
            }
            if (status == 2)
            {
                    return L10n.GetString("ipe.strMirrEnabled_2");
            }
            if (status == 3)
            {
                    return L10n.GetString("ipe.strMirrEnabled_1_2");
            }
            if (status == 4)
            {
                    return L10n.GetString("ipe.strUnknown");
            }

            return L10n.GetString("ipe.strNA");

        }

        /// <summary>
        /// Code 0 gives ipe.strSysRAIDDisb, 1 gives ipe.strSysRAIDEnb, 2 gives ipe.strUnknown, and
        /// any other integer gives ipe.strNA.
        /// </summary>
        public string getSystemRAIDEnabledStatus(System.Xml.XmlNode ndStat)
        {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

            int status = System.Convert.ToInt16(ndStat.InnerText);

            if (status== 0)
                {
                        return L10n.GetString("ipe.strSysRAIDDisb");
                }
                else if (status== 1)
                {
                        return L10n.GetString("ipe.strSysRAIDEnb");
                }
                else if (status == 2)
                {
                        return L10n.GetString("ipe.strUnknown");
                }
            return L10n.GetString("ipe.strNA");
        }

        /// <summary>
        /// Code 0 gives ipe.strPSFullyRedundant, 1 ipe.strNonRed_Sufficient, 2
        /// ipe.strNonRed_Insufficient, 3 ipe.strUnknown; any other integer gives ipe.strNA.
        /// getMirroringRedStatus and getRAIDRedStatus use the same codes and keys.
        /// </summary>
        public string getSparingRedStatus(System.Xml.XmlNode ndStat)
        {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

            int status = System.Convert.ToInt16(ndStat.InnerText);

            if (status == 0)
                {
                        return L10n.GetString("ipe.strPSFullyRedundant");
                }
                else if (status== 1)
                {
                        return L10n.GetString("ipe.strNonRed_Sufficient");
                }
                else if (status== 2)
                {
                        return L10n.GetString("ipe.strNonRed_Insufficient");
                }
                else if (status== 3)
                {
                        return L10n.GetString("ipe.strUnknown");
                }
            return L10n.GetString("ipe.strNA");

        }

        /// <summary>
        /// Same code-to-key mapping as getSparingRedStatus, applied to the mirroring redundancy
        /// field.
        /// </summary>
        public string getMirroringRedStatus(System.Xml.XmlNode ndStat)
        {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

            int status = System.Convert.ToInt16(ndStat.InnerText);

            if (status == 0)
                {
                        return L10n.GetString("ipe.strPSFullyRedundant");
                }
                else if (status== 1)
                {
                        return L10n.GetString("ipe.strNonRed_Sufficient");
                }
                else if (status== 2)
                {
                        return L10n.GetString("ipe.strNonRed_Insufficient");
                }
                else if (status== 3)
                {
                        return L10n.GetString("ipe.strUnknown");
                }
            return L10n.GetString("ipe.strNA");
        }


                /// <summary>
                /// Same code-to-key mapping as getSparingRedStatus, applied to the RAID redundancy
                /// field.
                /// </summary>
                public string getRAIDRedStatus(System.Xml.XmlNode ndStat)
                {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

                        int status = System.Convert.ToInt16(ndStat.InnerText);

                        if (status == 0)
                        {
                                return L10n.GetString("ipe.strPSFullyRedundant");
                        }
                        else if (status== 1)
                        {
                                return L10n.GetString("ipe.strNonRed_Sufficient");
                        }
                        else if (status== 2)
                        {
                                return L10n.GetString("ipe.strNonRed_Insufficient");
                        }
                        else if (status== 3)
                        {
                                return L10n.GetString("ipe.strUnknown");
                        }
                    return L10n.GetString("ipe.strNA");
                }

                /// <summary>
                /// Code 0 gives ipe.strFaultStatusAsserted, 1 ipe.strDeviceInstalled, 2
                /// ipe.strReadyForRemoval, 3 ipe.strDeviceDisb, 4 ipe.strUnknown; any other integer
                /// gives ipe.strNA.
                /// </summary>
                public string getHotPlugStatus(System.Xml.XmlNode ndStat)
                {
            if (!ValidateStatusNode(ndStat))
                return SecurePage.GetString("unknown");

                        int status = System.Convert.ToInt16(ndStat.InnerText);

                        if (status == 0)
                        {
                                return L10n.GetString("ipe.strFaultStatusAsserted");
                        }
                        else if (status== 1)
                        {
                                return L10n.GetString("ipe.strDeviceInstalled");
                        }
                        else if (status== 2)
                        {
                                return L10n.GetString("ipe.strReadyForRemoval");
                        }
                        else if (status== 3)
                        {
                                return L10n.GetString("ipe.strDeviceDisb");
                        }
                        else if (status== 4)
                        {
                                return L10n.GetString("ipe.strUnknown");
                        }
                    return L10n.GetString("ipe.strNA");
                }


        /// <summary>
        /// Unlike the other helpers, this takes an already-parsed number, so its caller does the
        /// conversion and catches failures. Codes 0 to 5 map to their keys, and anything else gives
        /// ipe.strNA. It shares keys with getHotPlugStatus under different codes: ipe.strDeviceDisb
        /// is 1 here but 3 there.
        /// </summary>
        public string getDeviceEnumStatus(int DeviceEnumStatus)
        {
                        if (DeviceEnumStatus == 0)
                        {
                                return L10n.GetString("ipe.strFaultStatusAsserted");
                        }
                        else if (DeviceEnumStatus == 1)
                        {
                                return L10n.GetString("ipe.strDeviceDisb");
                        }
                        else if (DeviceEnumStatus == 2)
                        {
                                return L10n.GetString("ipe.strSlotHoldsSpareDevice");
                        }
                        else if (DeviceEnumStatus == 3)
                        {
                                return L10n.GetString("ipe.strDeviceInstalled");
                        }
                        else if (DeviceEnumStatus == 4)
                        {
                                return L10n.GetString("ipe.strNotInstalled");
                        }
                        else if (DeviceEnumStatus == 5)
                        {
                                return L10n.GetString("ipe.strUnknown");
                        }

            return L10n.GetString("ipe.strNA");
        }



    }
}

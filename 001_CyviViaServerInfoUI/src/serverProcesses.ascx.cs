/*
 * Shows a server's processes in sortable columns and ends selected ones on request. OnRequest
 * first handles a POSTed "kill" operation. pageInit then switches the shell to the "/process"
 * provider, builds a DataTable whose columns depend on whether ServerType is "UNIX", fills it from
 * the provider's XML through serverProcessInfo, and renders it sorted into sbElements for
 * RenderList. localizeTables and buildOutputTable both branch on ServerType and must agree,
 * because the Windows output branch reads handles and threads columns that only the Windows table
 * has. Five Windows system processes are flagged critical when rendered and skipped when killing.
 */
using System;
using System.Data;
using System.Xml;
using System.Text;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.ClientComm;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ServerInfo.UI
{
    public class serverProcesses : MonitorPage
    {
        /// <summary>
        /// Replaced by pageInit on each call; its column names match those FillInDataRow writes and
        /// _ListHdr sorts on.
        /// </summary>
        protected DataTable m_processes;
        protected string m_strErr = string.Empty;
        protected ldItemList m_processList;
        StringBuilder sbElements = new StringBuilder();
        protected LDListHeader _ListHdr;
        protected PageTitle pt1;

        public string ErrorMessage
        {
            get
            {
                return m_strErr;
            }
        }

        /// <summary>
        /// Direction of sorting column
        /// </summary>
        public string SortDirection
        {
            get
            {
                return _ListHdr.SortDirection;
            }
        }

        /// <summary>
        /// Column to sort
        /// </summary>
        public string SortColumn
        {
            get
            {
                return _ListHdr.SortColumn;
            }
        }

        /// <summary>
        /// Value of the posted "op" field, or an empty string when it is absent.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["op"] != null)
                {
                    return Request.Form["op"].ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 1 for every ServerType except "UNIX", which gets 0.
        /// </summary>
        public int EnableKillProcessMenu
        {
            get
            {
                if (ServerType != "UNIX")
                    return 1;
                else
                    return 0;
            }
        }

		protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;    // POST "Kill" needs 1 token
        }

        /// <summary>
        /// Pairs the comma-separated pName and pID form values by position and sends one provider
        /// request per pair. Pairing stops at the shorter list, and pairs whose pid is not an
        /// integer are skipped. On non-UNIX servers, protected system processes are skipped too.
        /// For example, pName "a.exe,lsass.exe,b.exe" with pID "12,600,x" sends only
        /// pName=a.exe&amp;pID=12.
        /// </summary>
        public void ProcessKill()
        {
            string sPName = (Request.Form["pName"] == null) ? string.Empty : Request.Form["pName"].ToString();
            string sPID = (Request.Form["pID"] == null) ? string.Empty : Request.Form["pID"].ToString();

            if (sPName != string.Empty && sPID != string.Empty)
            {
                string[] procs = sPName.Split(',');
                string[] pids = sPID.Split(',');
                for (int pCtr = 0; pCtr < procs.Length && pCtr < pids.Length; pCtr++)
                {
                    int pid;
                    if (!int.TryParse(pids[pCtr], out pid))
                        continue;

                    // do not allow you to kill these processes
                    if (ServerType != "UNIX" && IsCriticalProcess(procs[pCtr]))
                        continue;

                    // The name is URL-encoded because it is embedded in a query-string-style
                    // value; the pid is the parsed integer, not the raw text.
                    pShell.setProviderValues(string.Format("pName={0}&pID={1}", Server.UrlEncode(procs[pCtr]), pid));
                }
            }
        }

        /// <summary>
        /// Trim and ToUpper make the check ignore surrounding spaces and case, so " Lsass.exe"
        /// matches.
        /// </summary>
        private static bool IsCriticalProcess(string processName)
        {
            string name = processName.Trim().ToUpper();
            return name == "CSRSS.EXE" ||
                name == "LSASS.EXE" ||
                name == "SMSS.EXE" ||
                name == "WINLOGON.EXE" ||
                name == "SERVICES.EXE";
        }

        /// <summary>
        /// Page init and data request
        /// </summary>
        public void pageInit()
        {
            // A fresh table each call keeps columns and rows from accumulating across calls.
            m_processes = new DataTable();

            // Order matters: the provider must be selected before loadProcessTable reads its data,
            // and the columns must exist before rows are filled or sorted.
            pShell.ChangeProvider("/process");
            localizeTables();
            loadProcessTable();
            buildOutputTable();
        }

        protected override void OnRequest()
        {
            base.OnRequest();

            // Without monitoring installed, only the error message is set; no kill, provider call
            // or table build happens.
            if(!MonitoringInstalled)
            {
                m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
            }
            else
            {
                // A kill needs both a POST and op equal to "kill"; pageInit still runs afterwards,
                // so the list is reloaded after the kill requests are sent.
                if (Request.RequestType == "POST" && Operation == "kill")
                {
                    // reload process list & start kill, don't want list to be stale when killing process
                    pShell.ChangeProvider("/process", false);

                    ProcessKill();
                }

                pageInit();
            }
        }

        protected override void OnPostBack()
        {
            debugMessage("serverMemory() OnPostBack()");
            base.OnPostBack();
            pageInit();
        }

        protected void localizeTables()
        {
            pt1.title = SecurePage.GetString("pagetitle.processes");
            pt1.helpTip = SecurePage.GetString("pagetitle.processes.tip");

            // Windows tables get handles and threads columns, while UNIX tables get a user column
            // and store memory as Decimal. Each data column is paired with a header column of the
            // same name, which is what SortColumn refers to.
            if (ServerType != "UNIX")
            {
                m_processes.Columns.Add(new DataColumn("program", typeof(String)));
                m_processes.Columns.Add(new DataColumn("pid", typeof(Int32)));
                m_processes.Columns.Add(new DataColumn("cputime", typeof(String)));
                m_processes.Columns.Add(new DataColumn("memoryusage", typeof(Int32)));
                m_processes.Columns.Add(new DataColumn("virtualsize", typeof(Int32)));
                m_processes.Columns.Add(new DataColumn("handles", typeof(Int32)));
                m_processes.Columns.Add(new DataColumn("threads", typeof(Int32)));

                _ListHdr.AddColumn("program", SecurePage.GetString("processes.cols.program"));
                _ListHdr.AddColumn("pid", SecurePage.GetString("ProcessId"));
                _ListHdr.AddColumn("cputime", SecurePage.GetString("processes.cols.cputime"));
                _ListHdr.AddColumn("memoryusage", SecurePage.GetString("processes.cols.memoryusage"));
                _ListHdr.AddColumn("virtualsize", SecurePage.GetString("processes.cols.virtualsize"));
                _ListHdr.AddColumn("handles", SecurePage.GetString("processes.cols.handles"));
                _ListHdr.AddColumn("threads", SecurePage.GetString("processes.cols.threads"));
            }
            else
            {
                m_processes.Columns.Add(new DataColumn("program", typeof(String)));
                m_processes.Columns.Add(new DataColumn("user", typeof(String)));
                m_processes.Columns.Add(new DataColumn("pid", typeof(Int32)));
                m_processes.Columns.Add(new DataColumn("cputime", typeof(String)));
                m_processes.Columns.Add(new DataColumn("memoryusage", typeof(Decimal)));
                m_processes.Columns.Add(new DataColumn("virtualsize", typeof(Int32)));

                _ListHdr.AddColumn("program", SecurePage.GetString("processes.cols.program"));
                _ListHdr.AddColumn("user", SecurePage.GetString("processes.cols.owner"));
                _ListHdr.AddColumn("pid", SecurePage.GetString("processes.cols.pid"));
                _ListHdr.AddColumn("cputime", SecurePage.GetString("processes.cols.cputime"));
                _ListHdr.AddColumn("memoryusage", SecurePage.GetString("processes.cols.memorypercent"));
                _ListHdr.AddColumn("virtualsize", SecurePage.GetString("processes.cols.virtualsize"));
            }
        }

        /// <summary>
        /// Loads the process list, and puts it into a datatable.
        /// We do this in two parts so we can sort by memoryusage in the OutputTable as an Int.
        /// </summary>
        protected void loadProcessTable()
        {
            int cCount = 0;
            int i;
            DataRow dr;
            XmlDocument xdoc = null;

            xdoc = pShell.ProviderData;
            if (xdoc != null)
            {
                try
                {
                    // Each "process" element's child nodes become one row; the single
                    // serverProcessInfo instance is reused, relying on Set to clear it.
                    XmlNodeList ndList = xdoc.GetElementsByTagName("process");
                    serverProcessInfo info = new serverProcessInfo();

                    for (i = 0; i < ndList.Count; i++)
                    {
                        info.Set(ndList[i].ChildNodes);
                        cCount++;

                        dr = m_processes.NewRow();

                        info.FillInDataRow(dr);

                        m_processes.Rows.Add(dr);
                    }
                }
                catch (XmlException e)
                {
                    debugMessage(e.Message);
                }
            }
            else
            {
                // A null document produces a message only when the shell reports the agent is not
                // installed; any other shell error leaves the list empty with no message.
                if (pShell.ShellError == ProviderShell.shell_Error_enum.shell_NotInstalled)
                    m_strErr = m_Info.formatErrorMessage(SecurePage.GetString("product.agents.notinstalled"), 3);
            }
        }

        /// <summary>
        /// This sorts the table and prints the whole table out.
        /// </summary>
        protected void buildOutputTable()
        {
            DataView dv = new DataView(m_processes);
            // The sort expression is column then direction, for example "memoryusage" and "DESC"
            // give "memoryusage DESC". Because memoryusage is numeric, 100 sorts above 20 rather
            // than by text.
            dv.Sort = _ListHdr.SortColumn + " " + _ListHdr.SortDirection;

            for (int i = 0; i < dv.Count; ++i)
            {
                if (ServerType != "UNIX")
                {
                    string processname = dv[i]["program"].ToString().ToUpper();
                    int critical = 0;
                    // IsCriticalProcess upper-cases again, so the name comparison ignores case.
                    if (IsCriticalProcess(processname))
                    {
                        // do not allow you to kill these processes
                        critical = 1;
                    }
                    sbElements.AppendFormat("<tr>");
                    // The first cell carries the HTML-encoded name, the pid as its value and the
                    // critical flag (1 for a protected process, 0 otherwise) as attributes.
                    sbElements.AppendFormat("<td class=itemNot name=\"{0}\" value=\"{1}\" critical=\"{2}\">{0}</td>", Server.HtmlEncode(dv[i]["program"].ToString()), dv[i]["pid"].ToString(), critical);
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["pid"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["cputime"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["memoryusage"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["virtualsize"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["handles"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["threads"].ToString());
                    sbElements.AppendFormat("</tr>\n");
                }
                else
                {
                    sbElements.AppendFormat("<tr>");
                    // On UNIX, the name doubles as the value attribute and no critical flag is
                    // emitted.
                    sbElements.AppendFormat("<td class=itemNot name=\"{0}\" value=\"{0}\">{0}</td>", Server.HtmlEncode(dv[i]["program"].ToString()));
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["user"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["pid"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["cputime"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["memoryusage"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["virtualsize"].ToString());
                    sbElements.AppendFormat("</tr>\n");
                }
            }
        }

        public void RenderList()
        {
            // Writes the rows built by buildOutputTable; nothing appears unless pageInit has run.
            Response.Write(sbElements.ToString());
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
        /// 	Required method for Designer support - do not modify
        /// 	the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
    }
}

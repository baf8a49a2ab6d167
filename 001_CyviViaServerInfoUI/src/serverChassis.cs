/*
 * Shows the state of the chassis identify LED and of the chassis intrusion sensors, with buttons
 * to switch the LED or acknowledge an intrusion warning. Each request, and each postback with no
 * job, starts a background provider job whose page depends on m_Info.HWMonitoringType:
 * /chassisIdentify for ASIC2 and /chassis otherwise. When a job returns a document, CheckLocalJob
 * picks out the LDPROV node for each page. pageInit then turns those nodes into the LED status
 * (ASIC2 only) and the intrusion table (all other types). LED and acknowledge operations post
 * values through pShell and make sure a job exists to read the resulting state.
 */
using System;
using System.Web;
using System.Xml;

namespace CyviVia.ServerInfo.UI
{
	// chassis page
    //***************************************************************************
    public class serverChassis : serverWaitingPage
    {
        //-----------------------------------------------------------------------
        // controls
        protected System.Xml.XmlNode m_ndeChassisIdentify = null;
        /// <summary>
        /// Both provider nodes stay null until CheckLocalJob finds an LDPROV element with the
        /// matching PAGE. The loaders treat null as no data.
        /// </summary>
        protected System.Xml.XmlNode m_ndeChassisIntrusion = null;
        protected CyviVia.WebConsole.Controls.PageTitle _pagetitle;
        protected PopdownTable m_chassisIntrusion;
        protected PopdownTable m_chassisIdentify;
        protected System.Web.UI.HtmlControls.HtmlInputButton		m_hSubmit;
        protected System.Web.UI.WebControls.Literal					m_statusMsg;

        protected System.Web.UI.HtmlControls.HtmlInputHidden		m_hSensorId;
        protected System.Web.UI.HtmlControls.HtmlInputButton _btnturnon;
        protected System.Web.UI.HtmlControls.HtmlInputButton _btnturnoff;
        protected System.Web.UI.HtmlControls.HtmlGenericControl _divIdentifycontrols;
        protected System.Web.UI.HtmlControls.HtmlInputHidden _operation;

        /// <summary>
        /// Set by loadIdentifyStatus. It is "unsupported" unless the type is ASIC2; for ASIC2 it is
        /// the ChassisState text, or empty when that is missing. Only "on" and "off" enable a
        /// button and show a clickable LED image.
        /// </summary>
        protected string m_identifyLEDStatus  = String.Empty;
        private XmlDocument m_ProviderDoc;
        private string      m_sIdentifyHtml = string.Empty;

        public string IdentifyHtml
        {
            get { return m_sIdentifyHtml;  }
            set { m_sIdentifyHtml = value; }
        }

        /// <summary>
        /// The tip is shown only for a known LED state. Unsupported, empty and any other text all
        /// give the not-available message.
        /// </summary>
        public string Identify_Message
        {
            get
            {
                if ((m_identifyLEDStatus == "on") || (m_identifyLEDStatus == "off"))
                    return SecurePage.GetString("chassis.identify.tip");
                return SecurePage.GetString("featurenotavailable");
            }
        }

        public string Operation
        {
            get
            {
                string _op = string.Empty;
                if (Request.Form["_operation"] != null)
                    _op = Request.Form["_operation"];
                return _op;
            }
        }

        /// <summary>
        /// Known states render an image whose double-click calls doWork with 'mesw', the operation
        /// name OnPostBack turns into mesw=10. Every other state gets a plain unknown image with no
        /// handler.
        /// </summary>
        public string strIdentifyStatus
        {
            get
            {
                string strStatus = String.Empty;
                if (m_identifyLEDStatus == "on")
                    strStatus = "<img ondblclick=\"javascript:doWork('mesw')\" align=absmiddle src=\"img/identify_led_on.gif\" />&nbsp;" + SecurePage.GetString("chassis.identify.ison");
                else if (m_identifyLEDStatus == "off")
                    strStatus = "<img ondblclick=\"javascript:doWork('mesw')\" align=absmiddle src=\"img/identify_led_off.gif\" />&nbsp;" + SecurePage.GetString("chassis.identify.isoff");
                else
                    strStatus = "<img align=absmiddle src=\"img/identify_led_unknown.gif\" />&nbsp;" + SecurePage.GetString("chassis.identify.isunknown");
                return strStatus;
            }
        }
        #region Member Vars
        /// <summary>
        /// Each property in this region returns the named Request value, which ASP.NET searches
        /// across query string, form, cookies and server variables, or an empty string when the key
        /// is absent.
        /// </summary>
        public string op
        {
            get
            {
                if (Request["op"] == null) return "";
                return Request["op"].ToString();
            }
        }

        public string ip
        {
            get
            {
                if (Request["ip"] == null) return "";
                return Request["ip"].ToString();
            }
        }

        public string cidn
        {
            get
            {
                if (Request["cidn"] == null) return "";
                return Request["cidn"].ToString();
            }
        }

        public string m
        {
            get
            {
                if (Request["m"] == null) return "";
                return Request["m"].ToString();
            }
        }
        #endregion

        public serverChassis()
        {
            debugReset();
        }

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
        /// The refresh interval is 1000. ASIC2 jobs fetch only /chassisIdentify, while ASIC3 and
        /// every other type fetch /chassis. A single job therefore never supplies both the identify
        /// and the intrusion data.
        /// </summary>
        protected void startJob()
        {
            Waiting_RefreshInterval = 1000;
            if (m_Info.HWMonitoringType == "ASIC2")
                Waiting_StartJob("/chassisIdentify");
            else if (m_Info.HWMonitoringType == "ASIC3")
                Waiting_StartJob("/chassis");
            else Waiting_StartJob("/chassis");
        }

        protected void CheckLocalJob()
        {
            m_ProviderDoc = CheckJob();
            if (m_ProviderDoc != null)
            {
                pShell.ProviderData = m_ProviderDoc;
                
                // Each node is selected by its PAGE child. A page that is absent from the returned
                // document leaves its node null.
                string sXPath = String.Format("//LDPROV[PAGE='{0}']", "/chassisIdentify");
                m_ndeChassisIdentify = m_ProviderDoc.SelectSingleNode(sXPath);
                sXPath = String.Format("//LDPROV[PAGE='{0}']", "/chassis");
                m_ndeChassisIntrusion = m_ProviderDoc.SelectSingleNode(sXPath);
            }
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();

            // ok, what are we doing? If it's refresh, restart.
            if(Operation == "checkproviderdata")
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
            else if (Operation == "turnonled" || Operation == "turnoffled" || Operation == "mesw")
            {
                // Maps the operation to the provider post body: turnonled sends cmd=on, turnoffled
                // sends cmd=off, and mesw sends mesw=10.
                string sPost="";
                if (Operation == "turnonled")
                    sPost += "cmd=on";
                else if (Operation == "turnoffled")
                    sPost += "cmd=off";
                else if (Operation == "mesw")
                    sPost += "mesw=10";
                // Switches pShell to the identify provider before posting. A failed post is
                // reported through showPostError with the provider's HTTP status code.
                pShell.ChangeProvider("/chassisIdentify",false);
                if (!pShell.setProviderValues(sPost, true))
                    this.m_Info.showPostError(ProviderInterface.httpstatusCode);
                // Starts a job only when none is running, so the following checkproviderdata or
                // refresh postback can read the changed LED state.
                if (!Waiting_JobExists) startJob();
            } 
            else if(Operation == "acknowledge")
            {
                debugMessage("IsPostBack() - Trying to acknowledge chassis warning.");
                // The sensor ID comes from the hidden m_hSensorId form field and is URL-encoded
                // into TARGET, so a value such as "A&B" is sent as A%26B and cannot split the post
                // body.
                if (CanConnect)
                {
                    pShell.ChangeProvider("/chassis", false);
                    pShell.setProviderValues("COMMAND=RESET&TARGET=" + HttpUtility.UrlEncode(Request.Form["m_hSensorId"]), true);
                }
                if (!Waiting_JobExists)
                  startJob();
            }
            
            // Runs after every operation, including unrecognized ones, so the controls are
            // refreshed from whatever provider nodes are currently held.
            pageInit();
        }        

        // initializes the page.
        public void pageInit()
        {
            _pagetitle.title = SecurePage.GetString("pagetitle.chassis");
            _pagetitle.helpTip = SecurePage.GetString("pagetitle.chassis.tip");
            _btnturnon.Value = SecurePage.GetString("button.turnon");
            _btnturnoff.Value = SecurePage.GetString("button.turnoff");

            
            // The LED status is loaded before the ASIC2 early return, so the identify controls are
            // set for every monitoring type.
            loadIdentifyStatus();

            localizeTables();
            ProviderInterface.queryString = "";
            // ASIC2 jobs return no intrusion data, so the intrusion table is hidden and not built.
            if (m_Info.HWMonitoringType == "ASIC2")
            {
                m_chassisIntrusion.Visible = false;
                return;
            }
            loadIntrusionTable();
        }

        protected void localizeTables()
        {
        }
        
        // loads intrusion table
        public void loadIntrusionTable()
        {
            System.Web.UI.WebControls.HorizontalAlign[] aligns = new System.Web.UI.WebControls.HorizontalAlign[] {
																							  System.Web.UI.WebControls.HorizontalAlign.Left,
																							  System.Web.UI.WebControls.HorizontalAlign.Left,
																							  System.Web.UI.WebControls.HorizontalAlign.Right,
								                                                              System.Web.UI.WebControls.HorizontalAlign.Right,
								                                                              System.Web.UI.WebControls.HorizontalAlign.Right,
																							  System.Web.UI.WebControls.HorizontalAlign.Right,
																							  System.Web.UI.WebControls.HorizontalAlign.Right
																							  };

            // intrustion
            string[] sCols = new string[] { SecurePage.GetString("chassis.intrusion.currentstate") };
            m_chassisIntrusion.setDataColumns(sCols);

            // One slot for the single column. iC restarts at 0 for every sensor node, so each row
            // writes only vals[0].
            string[] vals = new String[ 1 ];
            int iParamsReqrd = 1, iRow = 1, i;
            XmlNode ndeProperty;
            string sCurState;
            int iC;

            XmlNodeList nodes = null;

            // The descendant axis finds ChassisIntrusion elements at any depth under the LDPROV
            // node. SelectNodes gives an empty list rather than null when nothing matches, so the
            // table then has no data rows. The unknown row appears only when no intrusion node was
            // found at all.
            if (m_ndeChassisIntrusion != null)
                nodes = m_ndeChassisIntrusion.SelectNodes("descendant::ChassisIntrusions/ChassisIntrusion");
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    for (i = 0; i < iParamsReqrd; i++) vals[i] = "";
                    sCurState = "";
                    iC = 0;
                    string sSensorID = "";
                    // SensorID
                    ndeProperty = node.SelectSingleNode("SensorID");
                    if (ndeProperty != null)
                    {
                        sSensorID = ndeProperty.InnerText;
                    }
                    ndeProperty = node.SelectSingleNode("CurrentState");
                    if (ndeProperty != null)
                    {
                        sCurState = ndeProperty.InnerText;
                        // A "Warning" state gets the warning icon and any other state a blank one.
                        // The state text itself is HTML-encoded.
                        if (sCurState == "Warning")
                            vals[iC] = "<div nowrap><img src=\"img/default_warning.gif\" align=\"absmiddle\"> ";
                        else
                            vals[iC] = "<div nowrap><img src=\"img/blank.gif\" align=\"absmiddle\"> ";

                        vals[iC] += HttpUtility.HtmlEncode(sCurState);
                    }
                    // The acknowledge button appears only when the monitoring type contains
                    // "ASIC", ServerType has no "X", a sensor ID is present, and the state is
                    // anything but "OK" (including empty when CurrentState is missing). The ID is
                    // JavaScript-string-encoded and then attribute-encoded, because it sits inside
                    // a script string inside an HTML attribute.
                    if (m_Info.m_HWMonitoringType.IndexOf("ASIC") >= 0 && ServerType.IndexOf("X") < 0 && sCurState != "OK" && sSensorID != "")
                    {
                        vals[iC] += "&nbsp;<input type='button' class='queryItem' onClick=\"return Acknowledge_OnClick('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(sSensorID)) + "')\"";
                        vals[iC] += " value='" + SecurePage.GetString("chassis.intrusion.acknowledge") + "'>";

                    }
                    vals[iC] += "</div>";
                    iC++;
                    
                    m_chassisIntrusion.addDataRow("", vals, aligns); 
                    iRow++;
                }
            }
            else
            {
                // Fallback row: a blank icon and the localized unknown text, shown when no
                // intrusion data is available.
                vals[0] = "<div nowrap><img src=\"img/blank.gif\" align=\"absmiddle\"> ";
                vals[0] += SecurePage.GetString("unknown");
                vals[0] += "</div>";
                m_chassisIntrusion.addDataRow("", vals, aligns);
            }
        }
        
        // loads indentify table        
        protected void loadIdentifyStatus()
        {
            // Every type except ASIC2 stays "unsupported". ASIC2 starts empty and takes the
            // ChassisState text when the identify node and that child both exist.
            m_identifyLEDStatus = "unsupported";
            
            if (m_Info.HWMonitoringType == "ASIC2")
            {
                m_identifyLEDStatus = string.Empty;
                
                XmlNode ndeProperty = null;

                if (m_ndeChassisIdentify != null)
                {
                    ndeProperty = m_ndeChassisIdentify.SelectSingleNode("descendant::ChassisIdentifies/ChassisIdentify/ChassisState");
                  	if (ndeProperty != null)
                    	m_identifyLEDStatus = ndeProperty.InnerText;
                }    
            }
                                                          
            // enable/disable the buttons and hide if don't have a capability
            _btnturnoff.Disabled = false;
            _btnturnon.Disabled  = false;
            // "on" disables only the turn-on button and "off" only the turn-off button. Any other
            // state disables both. The control block is hidden only for "unsupported" or empty, so
            // any other ChassisState text leaves both buttons visible but disabled.
            if(m_identifyLEDStatus == "on")
                _btnturnon.Disabled = true;
            else if(m_identifyLEDStatus == "off")
                _btnturnoff.Disabled = true;                
            else
            {
                _btnturnon.Disabled = true;
                _btnturnoff.Disabled = true;
                if(m_identifyLEDStatus == "unsupported" || m_identifyLEDStatus == String.Empty)
                    _divIdentifycontrols.Attributes["style"]  = "visibility: hidden; display: none";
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

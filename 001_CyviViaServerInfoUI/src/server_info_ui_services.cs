/*
 * Two ASP.NET pages render hardware monitoring data fetched through the provider shell (pShell).
 * serverSensors starts a timed job for "/temperatures,/voltages". On postbacks it polls that job,
 * or, when no job exists, sends pipe-separated threshold edits to a thresholds provider and starts
 * a new job. pageInit then turns the returned XML into two popdown tables, with editable threshold
 * inputs when the user can modify and the monitoring type is "ASIC". serverServices points the
 * provider at "/services" and may first send start, stop or restart commands for comma-separated
 * posted names. It then loads a DataTable whose columns depend on whether the server type is
 * "UNIX", sorts it through a DataView using the list header, and buffers HTML rows that RenderList
 * writes to the response.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;

using CyviVia.WebConsole.ClientComm;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Utils;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Class for Device Sensors page.  Extends serverWaitingPage to
	/// use local agent timed data collection for provider values.
	/// </summary>
	public class serverSensors : serverWaitingPage
	{
        //communication methods
        protected PopdownTable m_TempsTable;
        protected PopdownTable m_VoltsTable;

        // HTML controls
        protected System.Web.UI.WebControls.Button  m_btnApplyTemp;
        protected System.Web.UI.WebControls.Button  m_btnApplyVolt;
        protected System.Net.HttpWebRequest         m_httpRequest;

        /// <summary>
        /// Hidden fields for submitted threshold data; OnPostBack reads the same names from
        /// Request.Form, and pageInit hides them along with their Apply buttons when editing is not
        /// allowed.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden    m_inputDataTemp;
        protected System.Web.UI.HtmlControls.HtmlInputHidden    m_inputDataVolt;
        protected System.Web.UI.HtmlControls.HtmlInputHidden    m_usr;
		protected System.Web.UI.HtmlControls.HtmlInputHidden    m_pwd;
		
        protected System.Web.UI.HtmlControls.HtmlInputHidden    m_flag;
        /// <summary>
        /// Wrapper for the sensor content; pageInit shows it only once provider XML is available
        /// and hides it while m_ProviderDoc is null.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlGenericControl pagediv = new HtmlGenericControl();

        protected System.Web.UI.WebControls.Literal             m_statusMsg;

        /// <summary>
        /// pageInit clears StatusMessage whenever this flag is false.
        /// </summary>
        private bool m_bShowErrMsg;

        /// <summary>
        /// Posted "_operation" value, or an empty string when the form has no such field, so
        /// callers can compare without a null check.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["_operation"] != null)
                    return Request.Form["_operation"].ToString();
                else
                    return String.Empty;
            }
        }

		public serverSensors()
		{
			debugReset();
		}

		#region WebForms Designer generated code

        /// <summary>
        /// Raised at the end of Page initialization.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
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

        /// <summary>
        /// XML taken from the waiting job by CheckLocalJob; pageInit treats null as "no data yet",
        /// hides the content and builds no tables.
        /// </summary>
        private XmlDocument m_ProviderDoc;

        /// <summary>
        /// Tells the base page that this page needs one CSRF token.
        /// </summary>
        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        /// <summary>
        /// Runs base processing, starts the collection job for both temperatures and voltages, then
        /// builds the page. m_ProviderDoc is not assigned here, so pageInit hides the content until
        /// a later postback fetches the job result.
        /// </summary>
        protected override void OnRequest()
        {
            debugMessage("serverSensors() OnRequest()");
            base.OnRequest();

			// The same interval and job selector are set again in OnPostBack after thresholds are
			// sent, so both paths poll alike.
			Waiting_RefreshInterval = 2000;
            Waiting_StartJob("/temperatures,/voltages");
            

            pageInit();
		}

        /// <summary>
        /// Only whether a job exists decides the path: both of the first two branches call
        /// CheckLocalJob, whatever Operation holds. With no job, any submitted thresholds are sent
        /// and a fresh job is started. pageInit runs last in every case.
        /// </summary>
        protected override void OnPostBack()
        {
            debugMessage("serverSensors() OnPostBack()");
            base.OnPostBack();

            if (Operation == "checkproviderdata" && Waiting_JobExists)
            {
                CheckLocalJob();
            }
            else if (Waiting_JobExists)
            {
                CheckLocalJob();
            }
            else
            {
                string[] tempArray;
                string data = "";
                string providerSelector = "";

                // The temperature field wins. If both hidden fields are filled, only the
                // temperature data is applied on this postback.
                if (!string.IsNullOrEmpty(Request.Form["m_inputDataTemp"]))
                {
                    data = Request.Form["m_inputDataTemp"].ToString();
                    providerSelector = "/temperatures/thresholds";
                }
                else if (!string.IsNullOrEmpty(Request.Form["m_inputDataVolt"]))
                {
                    data = Request.Form["m_inputDataVolt"].ToString();
                    providerSelector = "/voltages/thresholds";
                }

                if (data != "")
                {
                    // Each '|' piece is sent on its own. For example, "a|b|" splits into "a", "b"
                    // and "", and only the two non-empty pieces reach the provider.
                    tempArray = data.Split('|');

                    if (CanConnect)
                    {
                        // Selects the thresholds provider chosen above before any value is set, so
                        // every tag goes to the matching sensor group.
                        pShell.ChangeProvider(providerSelector, false);

                        foreach (String tag in tempArray)
                        {
                            // The value is lowercased before sending, while the emptiness test
                            // below uses the original piece.
                            String tagValue = tag.ToLower();
                            if ((tag.Length > 0))
                            {
                                debugMessage("m_providerInterface - Sending [" + tagValue + "] to provider");

                                // With a true return, the HTTP status is checked: 401 and 402 both
                                // report the unauthorized string as an error, and other codes add
                                // no message. A false return records the threshold-updated string
                                // with the Info_NotDisplayed type.
                                if (pShell.setProviderValues(tagValue) == true)
                                {
                                    debugMessage("OnPostBack(): ");
                                    switch (ProviderInterface.httpstatusCode)
                                    {
                                        case CyviVia.WebConsole.ClientComm.Client.HTTP_STATUS.Unauthorized:
                                        case CyviVia.WebConsole.ClientComm.Client.HTTP_STATUS.PaymentRequired:
                                            // authentication error
                                            errorMessage(GetString("error.unauthorized"), (int)StatusMessage_type_enum.Error);
                                            break;
                                    }
                                }
                                else
                                {
                                    errorMessage(GetString("success.thresholdupdated"), (int)StatusMessage_type_enum.Info_NotDisplayed);
                                    debugMessage("OnPostBack(): ");
                                }
                            }
                        }
                    }
                }

		        // Restarts collection after the thresholds are written, so the next poll returns
		        // values read after the change.
		        Waiting_RefreshInterval = 2000;
                Waiting_StartJob("/temperatures,/voltages");
            }

            pageInit();
        }

        /// <summary>
        /// Replaces m_ProviderDoc with whatever CheckJob returns, which pageInit then reads.
        /// </summary>
        protected void CheckLocalJob()
        {
            m_ProviderDoc = CheckJob();
        }

        /// <summary>
        /// initializes HTML controls after checking for new data
        /// </summary>
        public void pageInit()
        {
            if (!m_bShowErrMsg)
            {
                StatusMessage = "";
                m_bShowErrMsg = false;
            }

            // Returns before the tables and buttons are touched, so the Apply buttons keep their
            // markup visibility while no data exists.
            if (m_ProviderDoc == null)
            {
                pagediv.Visible = false;
                
                return;
            }

            pagediv.Visible = true;
            // Hands the job's XML to the shell, so the getNodeList queries in loadTempsTable and
            // loadVoltsTable read this document.
            pShell.ProviderData = m_ProviderDoc;

            // Column headers are set before the load methods add rows, so each row's cell count
            // matches the header: five for temperatures, six for voltages.
            localizeTables();
            loadTempsTable();
            loadVoltsTable();

            if (m_btnApplyTemp != null)
            {
                // The Apply button is hidden when the user cannot modify, when the inner table
                // holds one row or fewer, or when the monitoring type is anything but "ASIC".
                // These are the same conditions under which the rows render plain text instead of
                // inputs.
                if (!CanModify || m_TempsTable.innerTable.Rows.Count <= 1 || (HWMonitoringType != "ASIC"))
                {
                    m_btnApplyTemp.Visible = false;
                    m_inputDataTemp.Visible = false;
                }
                else
                {
                    // Pads the localized caption with three spaces on each side.
                    m_btnApplyTemp.Text = "   " + GetString("button.apply") + "   ";
                    // The client handler gets 'temp' here and 'volt' below, telling it which
                    // table's inputs to process.
                    m_btnApplyTemp.Attributes.Add("OnClick", "checkSensor('temp');");
                }
            }

            if (m_btnApplyVolt != null)
            {
                if (!CanModify || m_VoltsTable.innerTable.Rows.Count <= 1 || (HWMonitoringType != "ASIC"))
                {
                    m_btnApplyVolt.Visible = false;
                    m_inputDataVolt.Visible = false;
                }
                else
                {
                    m_btnApplyVolt.Text = "   " + GetString("button.apply") + "   ";
                    m_btnApplyVolt.Attributes.Add("OnClick", "checkSensor('volt');");
                }
            }

            // Refreshes the overall health state after both tables are loaded.
            m_Info.updateSystemHealthState();

        }

        /// <summary>
        /// Builds the localized headers for both tables. Every value header gets ", " plus the unit
        /// string; only the voltage table has a lower-threshold column.
        /// </summary>
        protected void localizeTables()
        {
            //strings
            string str_temp = GetString("units.c");

            string[] temp_dataCols = 
                { 
                    GetString("sensors.cols.temperaturesensor"), 
                    GetString("sensors.cols.currentvalue") + ", " + str_temp, 
                    GetString("sensors.cols.nominal") + ", " + str_temp, 
                    GetString("sensors.cols.lastvalue") + ", " + str_temp, 
                    GetString("sensors.cols.upperthreshold") + ", " + str_temp 
                };

            m_TempsTable.setDataColumns(temp_dataCols);


            string str_volt = GetString("units.v");

            string[] volt_dataCols = 
                { 
                    GetString("sensors.cols.voltagesensor"), 
                    GetString("sensors.cols.currentvalue") + ", " + str_volt, 
                    GetString("sensors.cols.nominal") + ", " + str_volt, 
                    GetString("sensors.cols.lastvalue") + ", " + str_volt, 
                    GetString("sensors.cols.lowerthreshold") + ", " + str_volt,
                    GetString("sensors.cols.upperthreshold") + ", " + str_volt 
                };

            m_VoltsTable.setDataColumns(volt_dataCols);
        }

        /// <summary>
        /// loads temperatures table HTML from provider data
        /// </summary>
        protected void loadTempsTable()
        {
            // Adds one row per Temperatures/Temperature node. Each row pairs a status icon with
            // five cells in header order.
            int status = 0;
            string Unavailable = "";
            String unavailableString = GetString("notavailable");

            XmlNodeList temperatureList = pShell.getNodeList("Temperatures/Temperature");
            // A missing or empty node list adds no rows and leaves the table with headers only.
            if (temperatureList != null && temperatureList.Count > 0)
            {
                try
                {
                    debugMessage("creating " + temperatureList.Count.ToString() + " rows of temperature data.");
                    
                    for (int tCount = 0; tCount < temperatureList.Count; tCount++)
                    {
                        string []rowStr = new string[5];
                        
                        string SensorID = "";
                        string Description = "";
                        string LastValue = "";
                        string CurrentReading = "";
                        string NominalReading = "";
                        string NormalMax = "";
                        string CurrentState = "";

                        string statusImgPath = "";
                        
                        // -1 is the neutral state, also used as the icon for unavailable sensors.
                        status = -1;
                        
                        //assign dynamic variables to sensor values
                        XmlNode tempNode = temperatureList[tCount];
                        
                        // A missing Unavailable element counts as "0", so the sensor is treated as
                        // available.
                        Unavailable = (tempNode.SelectSingleNode("Unavailable") != null)
                                    ? tempNode.SelectSingleNode("Unavailable").InnerText : "0";

                        SensorID = (tempNode.SelectSingleNode("SensorID") != null)
                                    ? tempNode.SelectSingleNode("SensorID").InnerText : "";

                        // The label falls back from Description to SensorName, and then to an
                        // empty string.
                        Description = (tempNode.SelectSingleNode("Description") != null)
                                        ? tempNode.SelectSingleNode("Description").InnerText
                                        : ((tempNode.SelectSingleNode("SensorName") != null)
                                        ? tempNode.SelectSingleNode("SensorName").InnerText : "");

                        if (tempNode.SelectSingleNode("CurrentReading") != null)
                            CurrentReading = tempNode.SelectSingleNode("CurrentReading").InnerText;

                        if (tempNode.SelectSingleNode("LastValue") != null)
                            LastValue = tempNode.SelectSingleNode("LastValue").InnerText;
                        
                        NominalReading = (tempNode.SelectSingleNode("NominalReading") != null)
                                        ? tempNode.SelectSingleNode("NominalReading").InnerText : "";

                        NormalMax = (tempNode.SelectSingleNode("NormalMax") != null)
                                    ? tempNode.SelectSingleNode("NormalMax").InnerText : "";

                        //CurrentState is a CIM value. "Warning" = medium severity, "Critical" and "Fatal" = high severity
                        if (tempNode.SelectSingleNode("CurrentState") != null)
                            CurrentState = tempNode.SelectSingleNode("CurrentState").InnerText;

                        // Warning maps to 3, Critical and Fatal to 4. OK, Unknown, a missing state
                        // or any other text stays at -1.
                        switch (CurrentState)
                        {
                            case "Warning":
                                status = 3;
                                break;
                            case "Critical":
                            case "Fatal":
                                status = 4;
                                break;
                            case "OK":
                            case "Unknown":
                            default:
                                status = -1;
                                break;
                        }

                        // The unit is empty, so each value cell ends in a trailing space; for
                        // example, "45" becomes "45 ".
                        string temperatureUnit = "";

                        // Only the exact text "1" marks a sensor unavailable. Its row shows the
                        // localized not-available text and leaves the other cells blank.
                        if (Unavailable == "1")
                        {
                            //no data row status image
                            statusImgPath = m_Info.getStatusIcon(-1);

                            rowStr[0] = HttpUtility.HtmlEncode(Description);		// Description
                            rowStr[1] = unavailableString;	// CurrentReading
                            rowStr[2] = "";					// NominalReading
                            rowStr[3] = "";					// LastValue
                            rowStr[4] = "";					// NormalMax
                        }
                        else
                        {
                            //temp data row status image
                            statusImgPath = m_Info.getStatusIcon(status);

                            rowStr[0] = HttpUtility.HtmlEncode(Description);							    // Description
                            rowStr[1] = HttpUtility.HtmlEncode(CurrentReading + " " + temperatureUnit);	// CurrentReading
                            rowStr[2] = HttpUtility.HtmlEncode(NominalReading + " " + temperatureUnit);	// NominalReading
                            rowStr[3] = HttpUtility.HtmlEncode(LastValue + " " + temperatureUnit);		// LastValue

                            // Editable rows put an input in the threshold cell. Its id carries the
                            // HTML-encoded tag
                            // SensorID|LastValue|CurrentReading|NominalReading|NormalMax, and its
                            // value is capped at six characters.
                            if (CanModify && HWMonitoringType == "ASIC")
                            {
                                string tempTag = SensorID + "|" + LastValue + "|" + CurrentReading + "|" +
                                                 NominalReading + "|" + NormalMax;
                                rowStr[4] = "<input name=\"inputThresholdTempHi\"" + 
                                            " id='" + HttpUtility.HtmlEncode(tempTag) + "'" +
                                            " type=text size=\"5\" maxlength=\"6\" class=text value='" + HttpUtility.HtmlEncode(NormalMax) + "'>&nbsp;" + 
                                            temperatureUnit + "</input>";
                            }
                            else
                            {
                                // Any row that cannot be edited hides the Apply button for the
                                // whole table, not just for that row.
                                m_btnApplyTemp.Visible = false; //can't check threshold value, so remove apply button
                                rowStr[4] = HttpUtility.HtmlEncode(NormalMax + " " + temperatureUnit); // NormalMax
                            }
                        }

                        debugMessage("loadTempsTable() Adding temp: " + Description);

                        // The icon path and the five cells are added together as one table row.
                        m_TempsTable.addDataRow(statusImgPath, rowStr);
                    } //end for each temp loop
                }
                catch (XmlException Ex)
                {
                    debugMessage("loadTempsTable() XmlException: " + Ex.Message);
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// loads voltage table HTML from provider data
        /// </summary>
        protected void loadVoltsTable()
        {
            // Same flow as loadTempsTable for Voltages/Voltage nodes. Here raw readings are scaled
            // and the row has separate lower and upper threshold cells.
            string Unavailable = "";
            String unavailableString = GetString("notavailable");

            XmlNodeList voltageList = pShell.getNodeList("Voltages/Voltage");
            if (voltageList != null && voltageList.Count > 0)
            {
                try
                {
                    debugMessage("creating " + voltageList.Count.ToString() + " rows of temperature data.");
                    
                    for (int tCount = 0; tCount < voltageList.Count; tCount++)
                    {
                        // Six cells, matching the six voltage headers set in localizeTables.
                        string []rowStr = new string[6];

                        string SensorID = "";
                        string Description = "";
                        string LastValue = "";
                        string CurrentReading = "";
                        string NominalReading = "";
                        string NormalMin = "";
                        string NormalMax = "";
                        string CurrentState = "";

                        string statusImgPath = "";
                        int status = 0;
                        status = -1;

                        XmlNode tempNode = voltageList[tCount];

                        Unavailable = (tempNode.SelectSingleNode("Unavailable") != null)
                            ? tempNode.SelectSingleNode("Unavailable").InnerText : "0";

                        // Raw integer readings are divided by 1000; for example, "12000" becomes
                        // "12".
                        double dScale = 1.0 / 1000.0;

                        SensorID = (tempNode.SelectSingleNode("SensorID") != null)
                            ? tempNode.SelectSingleNode("SensorID").InnerText : "";

                        Description = (tempNode.SelectSingleNode("Description") != null)
                                        ? tempNode.SelectSingleNode("Description").InnerText
                                        : ((tempNode.SelectSingleNode("SensorName") != null)
                                        ? tempNode.SelectSingleNode("SensorName").InnerText : "");

                        if (tempNode.SelectSingleNode("CurrentReading") != null)
                            CurrentReading = GetNumericValue(tempNode.SelectSingleNode("CurrentReading").InnerText, dScale);

                        if (tempNode.SelectSingleNode("LastValue") != null)
                            LastValue = GetNumericValue(tempNode.SelectSingleNode("LastValue").InnerText, dScale);

                        if (tempNode.SelectSingleNode("NominalReading") != null)
                            NominalReading = GetNumericValue(tempNode.SelectSingleNode("NominalReading").InnerText, dScale);

                        if (tempNode.SelectSingleNode("NormalMin") != null)
                            NormalMin = GetNumericValue(tempNode.SelectSingleNode("NormalMin").InnerText, dScale);

                        if (tempNode.SelectSingleNode("NormalMax") != null)
                            NormalMax = GetNumericValue(tempNode.SelectSingleNode("NormalMax").InnerText, dScale);

                        //CurrentState is a CIM value. "Warning" = medium severity, "Critical" and "Fatal" = high severity
                        if (tempNode.SelectSingleNode("CurrentState") != null)
                        {
                            // Unlike the temperature loop, the status mapping runs only when a
                            // CurrentState element exists; otherwise the status stays -1.
                            CurrentState = tempNode.SelectSingleNode("CurrentState").InnerText;

                            switch (CurrentState)
                            {
                                case "Warning":
                                    status = 3;
                                    break;
                                case "Critical":
                                case "Fatal":
                                    status = 4;
                                    break;
                                case "OK":
                                case "Unknown":
                                default:
                                    status = -1;
                                    break;
                            }
                        }

                        string voltageUnit = "";

                        // Unavailable sensors get the neutral icon, the not-available text and
                        // blanks in the other five cells.
                        if (Unavailable == "1")
                        {
                            // No Data row status image
                            statusImgPath = m_Info.getStatusIcon(-1);

                            rowStr[0] = HttpUtility.HtmlEncode(Description);		// Description
                            rowStr[1] = unavailableString;	// CurrentReading
                            rowStr[2] = "";					// NominalReading
                            rowStr[3] = "";					// LastValue
                            rowStr[4] = "";					// NormalMin
                            rowStr[5] = "";					// NormalMax
                        }
                        else
                        {
                            // Volt data row status image
                            statusImgPath = m_Info.getStatusIcon(status);

                            rowStr[0] = HttpUtility.HtmlEncode(Description);						                        // Description
                            // These values come from GetNumericValue, so each is a formatted
                            // number or empty; they are not passed through HtmlEncode here.
                            rowStr[1] = CurrentReading + " " + voltageUnit;	// CurrentReading
                            rowStr[2] = NominalReading + " " + voltageUnit;	// NominalReading
                            rowStr[3] = LastValue + " " + voltageUnit;		// LastValue

                            if (CanModify && HWMonitoringType == "ASIC")
                            {
                                string temperatureUnit = "";
                                // The voltage tag has six fields, with NormalMin added before
                                // NormalMax.
                                string tempTag = SensorID + "|" + LastValue + "|" + CurrentReading + "|" +
                                                 NominalReading + "|" + NormalMin + "|" + NormalMax;

                                // The low and high inputs share the same id and differ only in
                                // their name.
                                rowStr[4] = "<input name=\"inputThresholdVoltLo\"" + 
                                            " id='" + HttpUtility.HtmlEncode(tempTag) + "'" +
                                            " type=text size=\"5\" maxlength=\"6\" class=text value='" + NormalMin + "'>&nbsp;" + 
                                            temperatureUnit + "</input>";
                                
                                rowStr[5] = "<input name=\"inputThresholdVoltHi\"" + 
                                            " id='" + HttpUtility.HtmlEncode(tempTag) + "'" +
                                            " type=text size=\"5\" maxlength=\"6\" class=text value='" + NormalMax + "'>&nbsp;" + 
                                            temperatureUnit + "</input>";
                            }
                            else
                            {
                                // As with temperatures, one non-editable row hides the voltage
                                // Apply button for the whole table.
                                m_btnApplyVolt.Visible = false; //can't check threshold value, so remove apply button
                                rowStr[4] = NormalMin + " " + voltageUnit; // NormalMin
                                rowStr[5] = NormalMax + " " + voltageUnit; // NormalMax
                            }
                        }

                        debugMessage("loadVoltsTable() Adding temp: " + Description);

                        m_VoltsTable.addDataRow(statusImgPath, rowStr);
                    } //end for each volt loop
                }
                catch (XmlException Ex)
                {
                    debugMessage("loadVoltsTable() XmlException: " + Ex.Message);
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Parses sValue as Int32 and multiplies it by dScale. For example, "5000" with 0.001 gives
        /// "5". Decimal text such as "12.5", values outside the Int32 range, null or non-numeric
        /// text all return an empty string. The result is formatted with the current culture.
        /// </summary>
        private string GetNumericValue(string sValue, double dScale)
        {
            string res = String.Empty;
            try
            {
                res = ((Int32.Parse(sValue)) * dScale).ToString();
            }
            catch (System.Exception) { }
            
            return res;
        }

        /// <summary>
        /// has the title tip created after checking provider data is localized
        /// </summary>
        public string createPageTitleHelp()
        {
            // Builds the title help from the localized sensors tip and the "sensors" key.
            string tip = GetString("pagetitle.sensors.tip");

            return pageTitleHelp("sensors", tip);
        }
	}

    /// <summary>
    /// Lists services with status and start mode on non-UNIX servers, or run levels 1-6 on UNIX
    /// servers. Optional start, stop and restart commands come from plain form POSTs.
    /// </summary>
    public class serverServices : MonitorPage
    {
        #region members

        #region html controls
        protected CyviVia.WebConsole.Controls.Menu Menu1;
        /// <summary>
        /// Created lazily by ServicesTable; read it through that property so the columns exist.
        /// </summary>
        protected System.Data.DataTable m_ServicesTable;

        // HTML controls
        protected LDListHeader _ListHdr;
        /// <summary>
        /// Page title control; localizeTables sets its text and help tip.
        /// </summary>
        protected PageTitle pt1;

        protected System.Web.UI.WebControls.Literal m_statusMsg;

        /// <summary>
        /// Collects the &lt;tr&gt; markup built by buildOutputTable until RenderList writes it out.
        /// </summary>
        private System.Text.StringBuilder sbElements = new StringBuilder();

        protected ldItemList m_ServicesList = new ldItemList();
        /// <summary>
        /// Set when monitoring is not installed or the services provider is not found; exposed
        /// through ErrorMessage.
        /// </summary>
        protected string m_strErr = String.Empty;
        #endregion

        #region properties


        public string ErrorMessage
        {
            get
            {
                return (m_strErr);
            }
        }

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}
        
        /// <summary>
        /// Creates the table on first access. Columns are fixed from ServerType at that moment:
        /// "UNIX" gets displayname, status, statusdisplaytext and rl1 to rl6, and any other type
        /// gets startmode and startmodedisplaytext instead. loadTableRow and buildOutputTable
        /// branch on the same test, so they write and read matching columns.
        /// </summary>
        public System.Data.DataTable ServicesTable
        {
            get
            {
                if (m_ServicesTable == null)
                {
                    m_ServicesTable = new System.Data.DataTable();

                    m_ServicesTable.Columns.Add(new DataColumn("displayname", typeof(String)));
                    m_ServicesTable.Columns.Add(new DataColumn("status", typeof(String)));
                    m_ServicesTable.Columns.Add(new DataColumn("statusdisplaytext", typeof(String)));

                    if (ServerType == "UNIX")
                    {
                        m_ServicesTable.Columns.Add(new DataColumn("rl1", typeof(String)));
                        m_ServicesTable.Columns.Add(new DataColumn("rl2", typeof(String)));
                        m_ServicesTable.Columns.Add(new DataColumn("rl3", typeof(String)));
                        m_ServicesTable.Columns.Add(new DataColumn("rl4", typeof(String)));
                        m_ServicesTable.Columns.Add(new DataColumn("rl5", typeof(String)));
                        m_ServicesTable.Columns.Add(new DataColumn("rl6", typeof(String)));
                    }
                    else
                    {
                        m_ServicesTable.Columns.Add(new DataColumn("startmode", typeof(String)));
                        m_ServicesTable.Columns.Add(new DataColumn("startmodedisplaytext", typeof(String)));
                    }
                }

                return m_ServicesTable;
            }
        }

        /// <summary>
        /// Sort order and column come from the list header; buildOutputTable combines them into the
        /// DataView sort.
        /// </summary>
        public string SortDirection
        {
            get
            {
                return _ListHdr.SortDirection;
            }
        }

        public string SortColumn
        {
            get
            {
                return _ListHdr.SortColumn;
            }
        }

        /// <summary>
        /// The posted "op" field, or an empty string when it is absent; OnRequest dispatches on it
        /// for POST requests.
        /// </summary>
        public string Operation
        {
            get
            {
                if (Request.Form["op"] != null)
                    return Request.Form["op"].ToString();
                else
                    return String.Empty;
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Lookup from raw Windows status to display text. It is parsed once per page instance from
        /// a localized query-string-style resource.
        /// </summary>
        protected NameValueCollection m_winStatusStringTable;

        /// <summary>
        /// Parses the resource on first use, then looks up the key. NameValueCollection.Get returns
        /// null for a missing key, so the result can be null as well as empty. If parsing yields
        /// null, parsing is tried again on each call.
        /// </summary>
        public string WinStatusString(string key)
        {
            string str = String.Empty;

            if (m_winStatusStringTable == null)
            {
                string qryString = GetString("services.windowsStatusStrings");
                m_winStatusStringTable = SIUtils.QStoNVC(qryString);
            }

            if (m_winStatusStringTable != null)
            {
                str = m_winStatusStringTable.Get(key);
            }

            return str;
        }

        /// <summary>
        /// Sends one start command per comma-separated name, each name URL-encoded. For example, "a
        /// b,c" sends "name=a+b&amp;command=start&amp;" and then "name=c&amp;command=start&amp;".
        /// Empty pieces from ",," are still sent, and the provider's return values are not checked.
        /// </summary>
        public void ServiceStart()
        {
           
            //parse the parameters, and for each one, send the appropriate command to the provider
            String serviceNames = (Request.Form["name"] == null)  ? String.Empty : Request.Form["name"].ToString();
           
            if (serviceNames != String.Empty)
            {
                string[] servicelist = serviceNames.Split(new Char[]{','});
                for (int i=0; i<servicelist.Length; i++)
                {
                    String loopCommand = "";
                    String loopServiceEncode = Server.UrlEncode(servicelist[i]);
                    loopCommand += "name=" + loopServiceEncode + "&command=start&";
                    pShell.setProviderValues(loopCommand);
                }
                
            }  
        }
        
        /// <summary>
        /// Same flow as ServiceStart, with command=stop for each name.
        /// </summary>
        public void ServiceStop()
        {
            //parse the parameters, and for each one, send the appropriate command to the provider
            String serviceNames = (Request.Form["name"] == null)  ? String.Empty : Request.Form["name"].ToString();
           
            if (serviceNames != String.Empty)
            {
                string[] servicelist = serviceNames.Split(new Char[]{','});
                for (int i=0; i<servicelist.Length; i++)
                {
                    String loopCommand = "";
                    String loopServiceEncode = Server.UrlEncode(servicelist[i]);
                    loopCommand += "name=" + loopServiceEncode + "&command=stop&";
                    pShell.setProviderValues(loopCommand);
                }
            }  
            
        }
        
        /// <summary>
        /// Each service is stopped and then started before the next name is handled. These command
        /// strings carry no trailing '&amp;'.
        /// </summary>
        public void ServiceRestart()
        {
            //parse the parameters, stop each service and then start it
            String serviceNames = (Request.Form["name"] == null) ? String.Empty : Request.Form["name"].ToString();
            if (serviceNames != String.Empty)
            {
                string[] servicelist = serviceNames.Split(new Char[]{','});
                for (int i=0; i<servicelist.Length; i++)
                {
                    pShell.setProviderValues(String.Format("name={0}&command=stop", Server.UrlEncode(servicelist[i])));
                    pShell.setProviderValues(String.Format("name={0}&command=start", Server.UrlEncode(servicelist[i])));
                }
            }
        }
        
        /// <summary>
        /// The "cfgalert" operation reaches this method and has no effect.
        /// </summary>
        public void ServiceConfigAlert()
        {
            return;
        }

        /// <summary>
        /// The provider is set to "/services" before loadTable reads pShell.ProviderData. Headers
        /// are added before buildOutputTable reads the sort column from the list header.
        /// </summary>
        public void pageInit()
        {
            pShell.ChangeProvider("/services");
            localizeTables();
            loadTable();
            buildOutputTable();
        }

        /// <summary>
        /// Without monitoring installed, only the error text is set and pageInit is skipped, so no
        /// list is built. POST commands run before pageInit, so the list is loaded after they are
        /// sent.
        /// </summary>
        protected override void OnRequest()
        {
            base.OnRequest();

            if (!MonitoringInstalled)
            {
                m_strErr = m_Info.formatErrorMessage(GetString("product.agents.notinstalled"), (int)StatusMessage_type_enum.Info);
                return;
            }

            if (Request.RequestType == "POST")
            {
                //non-javascript support for control functions
                pShell.ChangeProvider("/services", false);
                // Operation values other than the four listed send nothing, and the page is simply
                // rebuilt.
                if (Operation == "start")
                    ServiceStart();
                else if (Operation == "restart")
                    ServiceRestart();
                else if (Operation == "stop")
                    ServiceStop();
                else if (Operation == "cfgalert")
                    ServiceConfigAlert();
            }

            pageInit();
		}

        /// <summary>
        /// Postbacks only rebuild the list; commands are handled in OnRequest for POST requests.
        /// </summary>
        protected override void OnPostBack()
        {
            debugMessage("serverServices() OnPostBack()");
            base.OnPostBack();

            pageInit();
        }

        /// <summary>
        /// Header keys are the DataTable column names, so a sort chosen in the header is valid for
        /// DataView.Sort. The status column sorts by its display text, not the raw status.
        /// </summary>
        protected void localizeTables()
        {
            pt1.title= GetString("pagetitle.services");
            pt1.helpTip = GetString("pagetitle.services.tip");

            _ListHdr.AddColumn("displayname", GetString("services.cols.service"));

            if (ServerType == "UNIX")
            {
                _ListHdr.AddColumn("rl1", GetString("services.cols.rl1"));
                _ListHdr.AddColumn("rl2", GetString("services.cols.rl2"));
                _ListHdr.AddColumn("rl3", GetString("services.cols.rl3"));
                _ListHdr.AddColumn("rl4", GetString("services.cols.rl4"));
                _ListHdr.AddColumn("rl5", GetString("services.cols.rl5"));
                _ListHdr.AddColumn("rl6", GetString("services.cols.rl6"));
            }
            else
            {
                _ListHdr.AddColumn("startmodedisplaytext", GetString("services.cols.startup"));
            }
            
            _ListHdr.AddColumn("statusdisplaytext", GetString("services.cols.status"));
        }

        /// <summary>
        /// Only the exact values "Auto", "Demand" and "Disabled" are localized; anything else,
        /// including "&amp;nbsp;" from a missing node, yields a non-breaking space so the cell
        /// still renders.
        /// </summary>
        protected string GetLocalizedStartModeString(string strStartMode)
        {
            string str = String.Empty;

            if (strStartMode == "Auto")
            {
                str = GetString("services.auto");
            }
            else if (strStartMode == "Demand"){
                str = GetString("services.demand");
            }
            else if (strStartMode == "Disabled"){
                str = GetString("services.disabled");
            }
            else
                str = "&nbsp;";
            
            return str;
        }
       
        /// <summary>
        /// Returns the HTML-encoded text of the first matching child, or "&amp;nbsp;" when there is
        /// none. Table values are therefore already encoded, which is why buildOutputTable writes
        /// them without encoding.
        /// </summary>
        protected string getNodeXML(XmlNode nde, string childNodeName)
        {
            string str = String.Empty;

            XmlNode fieldNode = nde.SelectSingleNode(childNodeName);
            if (fieldNode != null)
            {
                str = HttpUtility.HtmlEncode(fieldNode.InnerText);
            }
            else
                str = "&nbsp;";

            return str;
        }
            
        /// <summary>
        /// Fills one row from a service node and adds it to ServicesTable.
        /// </summary>
        protected void loadTableRow(XmlNode serviceNode)
        {
            DataRow nRow = ServicesTable.NewRow();
			
            if (nRow != null)
            {
                if (ServerType == "UNIX")
                {
					// UNIX nodes with more than two children are read as full run-level entries;
					// smaller nodes take the Xinetd layout below.
					if (serviceNode.ChildNodes.Count > 2)
					{
						nRow["displayname"] = getNodeXML(serviceNode, "name");
						nRow["rl1"] = getNodeXML(serviceNode, "level1");
						nRow["rl2"] = getNodeXML(serviceNode, "level2");
						nRow["rl3"] = getNodeXML(serviceNode, "level3");
						nRow["rl4"] = getNodeXML(serviceNode, "level4");
						nRow["rl5"] = getNodeXML(serviceNode, "level5");
						nRow["rl6"] = getNodeXML(serviceNode, "level6");
						nRow["status"] = getNodeXML(serviceNode, "status");
						// On UNIX the display text is the encoded status itself.
						nRow["statusdisplaytext"] = nRow["status"];
					}
					else //this is a Solaris 8OS agent with Xinetd service
					{
						// The prefix is part of displayname, so it also shows up in sorting and in
						// the cell's name attribute. level0 goes into the first run-level column
						// and the other cells are blank.
						nRow["displayname"] = "Xinetd :" + getNodeXML(serviceNode, "name");
						nRow["rl1"] = getNodeXML(serviceNode, "level0");
						nRow["rl2"] = "&nbsp;";
						nRow["rl3"] = "&nbsp;";
						nRow["rl4"] = "&nbsp;";
						nRow["rl5"] = "&nbsp;";
						nRow["rl6"] = "&nbsp;";
						nRow["status"] = "&nbsp;";
						nRow["statusdisplaytext"] = "&nbsp;";
					}
                }
				else
				{
					// On other servers, status comes from the "started" node and is translated
					// through WinStatusString. The lookup key is the HTML-encoded text from
					// getNodeXML.
					nRow["displayname"] = getNodeXML(serviceNode, "displayName");
					nRow["startmode"] = getNodeXML(serviceNode, "startmode");
					nRow["startmodedisplaytext"] = GetLocalizedStartModeString(nRow["startmode"].ToString());
					nRow["status"] = getNodeXML(serviceNode, "started");
					nRow["statusdisplaytext"] = WinStatusString(nRow["status"].ToString());
				}
            }
            //add row to table
            ServicesTable.Rows.Add(nRow);
        }

        /// <summary>
        /// Without provider XML, no rows are added; the error text is set only when the shell
        /// reports Provider_Not_Found. Other shell errors leave the list silently empty.
        /// </summary>
        protected void loadTable()
        {
            XmlDocument providerDoc = pShell.ProviderData;
            if (providerDoc == null)
            {
                if (pShell.ShellError == CyviVia.WebConsole.ClientComm.ProviderShell.shell_Error_enum.Provider_Not_Found)
                {
                    m_strErr = m_Info.formatErrorMessage(GetString("product.agents.notinstalled"), (int)StatusMessage_type_enum.Info);
                }
                return;
            }
            // GetElementsByTagName finds "service" elements at any depth. An XmlException is
            // logged, and rows added before it stay in the table.
            try
            {
                //get the service node list
                XmlNodeList serviceList = providerDoc.GetElementsByTagName("service");
                for (int i=0; i<serviceList.Count; i++)
                {
                    loadTableRow(serviceList[i]);
                }
            }
            catch (XmlException xe)
            {
                debugMessage(xe.Message);
            }
        }
        
        /// <summary>
        /// A blank sort column keeps document order. Otherwise the sort string is the column name
        /// plus the direction; for example, "displayname" and "DESC" give "displayname DESC".
        /// </summary>
        protected void buildOutputTable()
        {
            DataView dv = new DataView(ServicesTable);

            if (_ListHdr.SortColumn.Trim() != "")
                dv.Sort = _ListHdr.SortColumn + " " + _ListHdr.SortDirection;

            for (int i = 0; i < dv.Count; i++)
            {
                // Each call appends to sbElements, so calling it twice in one request would
                // duplicate the rows.
                sbElements.AppendFormat("<tr>");

                if (ServerType == "UNIX")
                {
					// The encoded display name fills both the name attribute and the cell text.
					sbElements.AppendFormat("<td class=itemNot name=\"{0}\" value=\"1\">{0}</td>", dv[i]["displayname"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["rl1"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["rl2"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["rl3"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["rl4"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["rl5"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["rl6"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["statusdisplaytext"].ToString());
                }
                else
                {
                    // Windows rows also carry the raw status and start mode as attributes on the
                    // name cell, next to the localized text cells.
                    sbElements.AppendFormat("<td class=itemNot name=\"{0}\" status=\"{1}\" startmode=\"{2}\" value=\"1\">{0}</td>", dv[i]["displayname"].ToString(), dv[i]["status"].ToString(), dv[i]["startmode"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["startmodedisplaytext"].ToString());
                    sbElements.AppendFormat("<td class=listItem>{0}</td>", dv[i]["statusdisplaytext"].ToString());
                }

                sbElements.AppendFormat("</tr>\n");
            }
        }
            
        /// <summary>
        /// Outputs nothing until buildOutputTable has filled sbElements.
        /// </summary>
        public void RenderList()
        {
            Response.Write(sbElements.ToString());
        }

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
    }
}

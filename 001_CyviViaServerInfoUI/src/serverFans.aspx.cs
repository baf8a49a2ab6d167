/*
 * Shows one of three sensor views, fans, fan redundancy or temperatures, chosen by the ui query
 * value that the hidden field _ui carries across postbacks. A first request at most starts a
 * waiting job for the provider data and shows no table. Postbacks call CheckLocalJob to collect
 * the job's XML into m_ProviderDoc. pageInit then hands that document to pShell, fills rows for
 * the chosen view through AddRow or sbElements, and builds the header last. The header comes last
 * because the row loaders set the m_bShow flags that decide which threshold columns exist.
 */
using CyviVia.WebConsole.Common;
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Xml;

namespace CyviVia.ServerInfo.UI 
{
	using CyviVia.ServerInfo.Business;

	public class serverFans : thresholdBasePage
	{
        /// <summary>
        /// Reads the _operation form field posted by the page, and returns an empty string when it
        /// is absent so comparisons against operation names never see null.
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

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

		protected override void OnRequest()
		{
            // _ui has to be set before Localize and pageInit, because both branch on its value; a
            // request without the ui parameter leaves it empty, which matches none of the three
            // views.
            _ui.Value = (Request.QueryString["ui"] != null) ? Request.QueryString["ui"] : string.Empty;

            Localize();

			debugMessage("serverFan() OnRequest()");

			base.OnRequest();

			// Poll interval for the waiting job, set before the job is started below.
			this.Waiting_RefreshInterval = 2000;

            // Contains matches any monitoring type that has ASIC2 in it, while LoadTableHeaders
            // compares for exact equality. For such types one provider per view is fetched, and an
            // unknown ui value starts no job at all. Every other type requests temperatures and
            // fans together in one job, whichever view is shown.
            if (m_Info.HWMonitoringType.Contains("ASIC2"))
            {
                if (_ui.Value == "fans")
                {
                    Waiting_StartJob("/fans");
                }
                else if(_ui.Value == "redundancy")
                {
                    Waiting_StartJob("/Redundancy_Fans");
                }
                else if (_ui.Value == "temps")
                {
                    Waiting_StartJob("/temperatures");
                }
            }
            else
                Waiting_StartJob("/temperatures,/fans");

		
			// m_ProviderDoc is private and is not assigned on this path, so pageInit hides the
			// content div and returns without building rows.
			pageInit();
		}

		protected override void OnPostBack()
		{
            Localize();

			debugMessage("serverFans() OnPostBack()");

			base.OnPostBack();

			// Both branches do the same thing, so a job that exists is checked on any postback
			// whether or not the operation is checkproviderdata. With no job, m_ProviderDoc stays
			// null and the content is hidden.
			if(this.Operation == "checkproviderdata")
			{
				if(Waiting_JobExists)
				{
					// update data
					this.CheckLocalJob();
				}
			}
			else if(Waiting_JobExists)
			{
				// update data
				this.CheckLocalJob();
			}
		
			pageInit();
		}

        private void Localize()
        {
            // Sets the page title and help tip for the current view; an unrecognized ui value
            // leaves pt1 untouched.
            if (_ui.Value == "fans")
            {
                pt1.title = SecurePage.GetString(@"serverFans.titleFans");
                pt1.helpTip = SecurePage.GetString(@"serverFans.titleFans.tip");
            }
            else if (_ui.Value == "redundancy")
            {
                pt1.title = SecurePage.GetString(@"serverFans.titleRedundancy");
                pt1.helpTip = SecurePage.GetString(@"serverFans.titleRedundancy.tip");
            }
            else if (_ui.Value == "temps")
            {
                pt1.title = SecurePage.GetString(@"serverFans.titleTemperatures");
                pt1.helpTip = SecurePage.GetString(@"serverFans.titleTemperatures.tip");
                // Only the temperatures view gets a help topic: the localized HelpCenter.BaseURL
                // string serves as a format pattern, and hlp_ipe_therm fills its {0} slot.
                pt1.helpTopic = string.Format(GetL10nString("HelpCenter.BaseURL"), "hlp_ipe_therm");
            }
        }

		protected void CheckLocalJob()
		{
			// Stores whatever CheckJob returns; pageInit treats a null result, or one without a
			// root element, as no data yet.
			m_ProviderDoc = CheckJob();
		}

        protected System.Web.UI.HtmlControls.HtmlGenericControl pagediv = new HtmlGenericControl();
        /// <summary>
        /// Provider result for this request; it stays null unless CheckLocalJob runs during a
        /// postback that has a job.
        /// </summary>
        private XmlDocument m_ProviderDoc;
        private bool m_bShowErrMsg;

        public void pageInit()
        {
            // When no error message is flagged, the status line is cleared on every pass.
            if (!this.m_bShowErrMsg)
            {
                this.StatusMessage = "";
                this.m_bShowErrMsg = false;
            }

            // Returning here skips both the row loaders and LoadTableHeaders, so no header columns
            // are added while there is no data.
            if ((m_ProviderDoc == null) || (m_ProviderDoc.DocumentElement == null))
            {
                pagediv.Visible = false;
                return;
            }

            // A non-empty waiting error pushes the list down by setting its yOffset attribute to
            // 55.
            if(Waiting_ErrorMessage != string.Empty)
                listDiv1.Attributes["yOffset"] = "55";

            pagediv.Visible = true;
            // The fan and temperature loaders read pShell.ProviderData, so it has to be assigned
            // before any of them runs.
            pShell.ProviderData = m_ProviderDoc;
            
            if (_ui.Value == "fans")
            {
                LoadFansTable();

                // Needed for popdown info
                m_sProvider = "/fans";
                m_sXPath = "//Fan";
            }
            else if (_ui.Value == "redundancy")
            {
                // The redundancy view sets no popdown provider or XPath.
                LoadRedundancyTable();
            }
            else if (_ui.Value == "temps")
            {
                LoadTemperaturesTable();

                // Needed for popdown info
                m_sProvider = "/temperatures";
                m_sXPath = "//Temperature";
            }

            // Must follow the loaders, which set m_bShowLowerCritical and the other show flags
            // that this call reads.
            LoadTableHeaders();

            m_Info.updateSystemHealthState();
        }

        /// <summary>
        /// Adds header columns in the order the loaders fill cells. Example: an ASIC2 fans view
        /// gets only sensor and current. A temperatures view on a non-ASIC2 system whose sensors
        /// have only lower critical thresholds gets sensor, current, nominal and lowerCritical. An
        /// unknown ui value adds no columns.
        /// </summary>
        protected void LoadTableHeaders()
        {
            if (_ui.Value == "redundancy")
            {
                lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col1", SecurePage.GetString("redundancy.name")));
                lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("col2", SecurePage.GetString("redundancy.status")));
            }
            else if ((_ui.Value == "temps") || (_ui.Value == "fans"))
            {
                lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("sensor", SecurePage.GetString("sensors.cols.sensor")));
                lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("current", SecurePage.GetString("sensors.cols.currentvalue")));

                // For fans on a system whose type is exactly ASIC2, the whole threshold block is
                // skipped. The nominal column only needs a type other than exactly ASIC2, so a
                // type that merely contains ASIC2 still shows it.
                if ((_ui.Value == "temps") || (m_Info.HWMonitoringType != "ASIC2"))
                {
                    if (m_Info.HWMonitoringType != "ASIC2")
                        lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("nominal", SecurePage.GetString("sensors.cols.nominal")));
                    if (m_bShowLowerCritical)
                        lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("lowerCritical", SecurePage.GetString("sensors.cols.lower_critical_threshold")));
                    if (m_bShowLowerNonCritical)
                        lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("lowerNonCritical", SecurePage.GetString("sensors.cols.lower_noncritical_threshold")));
                    if (m_bShowUpperNonCritical)
                        lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("upperNonCritical", SecurePage.GetString("sensors.cols.upper_noncritical_threshold")));
                    if (m_bShowUpperCritical)
                        lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("upperCritical", SecurePage.GetString("sensors.cols.upper_critical_threshold")));
                }

            }
        }

		/// <summary>
		/// Builds a placeholder row: the not-available text is both its name and its single cell,
		/// it has no sensor id or state, and false is the last AddRow argument.
		/// </summary>
		private void AddBlankRow()
		{
            ArrayList col1Data = new ArrayList();
			col1Data.Add(SecurePage.GetString("notavailable"));
            AddRow(SecurePage.GetString("notavailable"), "", col1Data, "", false);
        }

        /// <summary>
        /// Container whose yOffset attribute pageInit sets when a waiting error is shown.
        /// </summary>
        protected HtmlGenericControl listDiv1;

        private void LoadFansTable()
        {
            // The absolute path needs the Fans element directly under PROVJOBDOC/LDPROV; if it is
            // missing, one placeholder row is shown instead.
            XmlNode fansNode = pShell.ProviderData.DocumentElement.SelectSingleNode("//PROVJOBDOC/LDPROV/Fans");
            if (fansNode != null)
            {
                // A path that starts with // is evaluated from the document root, so this matches
                // every Fan element in the provider document, not only the children of fansNode.
                XmlNodeList fans = fansNode.SelectNodes("//Fan");
                if ((fans == null) || (fans.Count <= 0))
                {
                    AddBlankRow();
                }
                else
                {
                    foreach (XmlNode fanNode in fans)
                    {
                        Sensor sensor = new Sensor(fanNode);
                        ArrayList col1Data = new ArrayList();

                        // For ASIC2 types the current cell holds the raw reading text with no
                        // units appended; other types use the parsed CurrentReading plus Units.
                        // Either way, an unavailable sensor shows the not-available text.
                        if (m_Info.HWMonitoringType.Contains("ASIC2"))
                        {
                            if (false == sensor.isSensorAvailable)
                            {
                                col1Data.Add(SecurePage.GetString("notavailable"));
                            }
                            else
                            {
                                col1Data.Add(sensor.rawCurrentReading);
                            }

                            // An empty raw nominal reading means there is no nominal value, so the
                            // not-available text is shown instead of a formatted number.
                            if (sensor.rawNominalReading == "")
                                col1Data.Add(SecurePage.GetString("notavailable"));
                            else
                                col1Data.Add(sensor.NominalReading.ToString() + " " + sensor.Units);
                        }
                        else
                        {

                            if (false == sensor.isSensorAvailable)
                            {
                                col1Data.Add(SecurePage.GetString("notavailable"));
                            }
                            else
                            {
                                col1Data.Add(sensor.CurrentReading.ToString() + " " + sensor.Units);
                            }

                            if (sensor.rawNominalReading == "")
                                col1Data.Add(SecurePage.GetString("notavailable"));
                            else
                                col1Data.Add(sensor.NominalReading.ToString() + " " + sensor.Units);                            
                                    
                        }
                        // Fans list only lower thresholds, and only when present, so a fan without
                        // them adds no cell. The flags set here make LoadTableHeaders add the
                        // matching columns.
                        if (!sensor.LowerCritical.IsNull)
                        {
                            col1Data.Add(GetValueString(sensor.LowerCritical) + " " + sensor.Units);
                            this.m_bShowLowerCritical = true;
                        }
                        if (!sensor.LowerNonCritical.IsNull)
                        {
                            col1Data.Add(GetValueString(sensor.LowerNonCritical) + " " + sensor.Units);
                            this.m_bShowLowerNonCritical = true;
                        }

                        // CanConnect is passed straight through as AddRow's last argument.
                        this.AddRow(sensor.SensorName, sensor.SensorID, col1Data, sensor.CurrentState, this.CanConnect);
                    }
                }
            }
            else
            {
                AddBlankRow();
            }
        }

        protected void LoadRedundancyTable()
        {
            // The path is relative and resolved by pShell.getNodeList; a null list yields one
            // placeholder row.
            XmlNodeList redundancies = pShell.getNodeList("Redundancy_Fans/Fan");
            if (redundancies != null)
            {
                try
                {
                    debugMessage("creating " + redundancies.Count.ToString() + " rows of fan redundancy data.");

                    if ((redundancies == null) || (redundancies.Count <= 0))
                    {
                        AddBlankRow();
                    }
                    else
                    {
                        foreach (XmlNode redundancy in redundancies)
                        {
                            string sName = "";
                            string sEventInfo = "";
                            // Both branches read the Name attribute. Only a type exactly equal to
                            // ASIC2 also reads the EventInfo child as the status, so every other
                            // type shows an empty status cell.
                            if (m_Info.HWMonitoringType != "ASIC2")
                                sName = (redundancy.Attributes["Name"] == null) ? "" : redundancy.Attributes["Name"].InnerText;
                            else
                            {
                                sName = (redundancy.Attributes["Name"] == null) ? "" : redundancy.Attributes["Name"].InnerText;
                                sEventInfo = (redundancy.SelectSingleNode("EventInfo") == null) ? "" : redundancy.SelectSingleNode("EventInfo").InnerText;
                            }

                            // Rows go straight into sbElements as HTML, with both values
                            // HTML-encoded before they are placed in the cells.
                            sbElements.AppendFormat("<tr><td class=listItem>{0}</td><td class=listItem>{1}</td></tr>\n",
                                // Name
                                HttpUtility.HtmlEncode(sName),
                                // Status
                                HttpUtility.HtmlEncode(sEventInfo)
                            );
                        }
                    }
                }
                catch (System.Xml.XmlException exc)
                {
                    // An XmlException ends the loop; rows already appended stay in sbElements.
                    debugMessage("LoadRedundancyTable() XmlException: " + exc.Message);
                }
            }
            else
            {
                AddBlankRow();
            }
        }

        /// <summary>
        /// Makes two passes over the same node list. The first pass notes which threshold elements
        /// appear on any sensor. The second writes the cells and fills a missing threshold with
        /// &amp;nbsp; whenever another sensor has that threshold, so every row has as many cells as
        /// the header has columns.
        /// </summary>
        private void LoadTemperaturesTable()
        {
            bool bLowerCritical = false;
            bool bLowerNonCritical = false;
            bool bUpperCritical = false;
            bool bUpperNonCritical = false;

            XmlNode temperaturesNode = pShell.ProviderData.DocumentElement.SelectSingleNode("//PROVJOBDOC/LDPROV/Temperatures");
            if (temperaturesNode != null)
            {
                // As with fans, the leading // makes this match every Temperature element in the
                // document.
                XmlNodeList temperatures = temperaturesNode.SelectNodes("//Temperature");
                foreach (XmlNode temperature in temperatures)
                {
                    if (temperature.SelectSingleNode("LowerCritical") != null)
                        bLowerCritical = true;
                    if (temperature.SelectSingleNode("LowerNonCritical") != null)
                        bLowerNonCritical = true;
                    if (temperature.SelectSingleNode("UpperNonCritical") != null)
                        bUpperNonCritical = true;
                    if (temperature.SelectSingleNode("UpperCritical") != null)
                        bUpperCritical = true;
                }

                if ((temperatures == null) || (temperatures.Count <= 0))
                {
                    AddBlankRow();
                }
                else
                {
                    foreach (XmlNode temperatureNode in temperatures)
                    {
                        Sensor sensor = new Sensor(temperatureNode);
                        ArrayList col1Data = new ArrayList();

                        if (false == sensor.isSensorAvailable)
                        {
                            col1Data.Add(SecurePage.GetString("notavailable"));
                        }
                        else
                        {
                            col1Data.Add(sensor.CurrentReading.ToString() + " " + sensor.Units);
                        }

                        if (!m_Info.HWMonitoringType.Contains("ASIC2"))
                        {
                            if (sensor.rawNominalReading == "")
                                col1Data.Add(SecurePage.GetString("notavailable"));
                            else
                                col1Data.Add(sensor.NominalReading.ToString() + " " + sensor.Units);
                        }
                        else
                        {
                            // For ASIC2 a nominal cell is added only when the header has a
                            // nominal column, so every row lines up with the header.
                            if (m_Info.HWMonitoringType != "ASIC2")
                                col1Data.Add((sensor.rawNominalReading == "") ? SecurePage.GetString("notavailable") : sensor.NominalReading.ToString() + " " + sensor.Units);
                        }

                        // Example: sensor A has LowerCritical and UpperCritical, sensor B has only
                        // UpperCritical. B's row gets &nbsp; in the lower critical position and
                        // its own value under upper critical, so it lines up with A's row.
                        if (sensor.LowerCritical.IsNull)
                        {
                            if (bLowerCritical)
                                col1Data.Add("&nbsp;");
                        }
                        else
                        {
                            col1Data.Add(GetValueString(sensor.LowerCritical) + " " + sensor.Units);
                            m_bShowLowerCritical = true;

                        }
                        if (sensor.LowerNonCritical.IsNull)
                        {
                            if (bLowerNonCritical)
                                col1Data.Add("&nbsp;");
                        }
                        else
                        {
                            col1Data.Add(GetValueString(sensor.LowerNonCritical) + " " + sensor.Units);
                            m_bShowLowerNonCritical = true;
                        }

                        if (sensor.UpperNonCritical.IsNull)
                        {
                            if (bUpperNonCritical)
                                col1Data.Add("&nbsp;");
                        }
                        else
                        {
                            col1Data.Add(GetValueString(sensor.UpperNonCritical) + " " + sensor.Units);
                            m_bShowUpperNonCritical = true;
                        }

                        if (sensor.UpperCritical.IsNull)
                        {
                            if (bUpperCritical)
                                col1Data.Add("&nbsp;");
                        }
                        else
                        {
                            col1Data.Add(GetValueString(sensor.UpperCritical) + " " + sensor.Units);
                            m_bShowUpperCritical = true;
                        }

                        this.AddRow(sensor.SensorName, sensor.SensorID, col1Data, sensor.CurrentState, this.CanConnect);
                    }
                }
            }
            else
            {
                AddBlankRow();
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

        // <summary>
        // Required method for Designer support - do not modify
        // the contents of this method with the code editor.
        // </summary>
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Hidden field that holds the view name, so each postback renders the same view as the
        /// first request.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden _ui;
        protected CyviVia.WebConsole.Controls.PageTitle pt1;
        protected CyviVia.WebConsole.Controls.LDListHeader lh1;
		
		#endregion
	}
}

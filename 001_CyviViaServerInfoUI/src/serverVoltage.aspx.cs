/*
 * Shows a table of voltage or current sensor readings for a server, chosen by the ui query value
 * ("voltages" or "current"). The first request starts a provider job for the matching path through
 * the waiting base page. Each postback polls that job with CheckJob, and once an XML document
 * arrives, pageInit builds one row per sensor through AddRow and then the column headers.
 * Threshold columns appear only when a sensor reports that threshold. This is tracked in the base
 * class's m_bShow flags, which the row loaders set and LoadTableHeaders reads, so rows must be
 * built before headers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using CyviVia.WebConsole.Controls;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverVoltage.
	/// </summary>
	public class serverVoltage : thresholdBasePage{

		#region Web Form Designer generated code
        #pragma warning disable 1591 // comment warn

		protected PageTitle									pt1;
        protected System.Web.UI.WebControls.Literal			m_statusMsg;
		protected HtmlGenericControl						pagediv = new HtmlGenericControl();
		protected HtmlGenericControl						listDiv1;
        protected HtmlInputHidden _ui;
        protected LDListHeader lh1;
	    protected System.Xml.XmlDocument					m_ProviderDoc;
		#endregion

		bool													m_bShowErrMsg;

	
		/// <summary>
		/// Returns the posted _operation field, or an empty string when it was not posted.
		/// </summary>
		public string Operation
		{
			get
			{
				if(Request.Form["_operation"] != null)
					return Request.Form["_operation"].ToString();
				else
					return String.Empty;
			}
		}
		
		override protected int NumberOfCSRFTokensNeeded() {
            return 1;
        }
		override protected void OnRequest() 
        {
            // The ui value is copied into a hidden input so that it comes back with each postback.
            // It must be set before Localize, which reads it.
            _ui.Value = (Request.QueryString["ui"] != null) ? Request.QueryString["ui"] : string.Empty;
			Localize();
			debugMessage("serverPower() OnRequest()");
			base.OnRequest();
            // Polls every 2000 ms at first. CheckJob raises this to 5000 after repeated unfinished
            // polls.
            Waiting_RefreshInterval = 2000;
            // Any other ui value starts no job, so pageInit finds no document and hides the table.
            if (_ui.Value == "voltages")
            {
                Waiting_StartJob(@"/voltages");
            }
            else if (_ui.Value == "current")
            {
                Waiting_StartJob(@"/current");
            }
			pageInit();
		}

		override protected void OnPostBack() 
		{
			Localize();
			debugMessage("serverPower() OnPostBack()");
			base.OnPostBack();
			// CheckLocalJob runs whenever a job ID is present, whatever value _operation holds.
			if(Operation == "checkproviderdata" && Waiting_JobExists)
				CheckLocalJob();
			else if (Waiting_JobExists)
				CheckLocalJob();
			pageInit();
		}

		protected void CheckLocalJob()
		{
			m_ProviderDoc = CheckJob();
		}

		public void pageInit()
		{
			if(!m_bShowErrMsg)
			{
				this.StatusMessage = "";
				this.m_bShowErrMsg = false;
			}
			// No document exists while the job is still running or after it failed. In that case
			// the content div stays hidden and no rows or headers are built.
			if(m_ProviderDoc == null || m_ProviderDoc.DocumentElement == null)
			{
				pagediv.Visible=false;
				return;
			}

			if(Waiting_ErrorMessage != "")
			{
				listDiv1.Attributes["yOffset"] = "55";
			}

		    pagediv.Visible=true;	
			// The document is assigned to pShell before loading, because the table loaders read it
			// back from pShell.ProviderData.
			pShell.ProviderData = m_ProviderDoc;

            if(_ui.Value == "voltages")
            {
                LoadVoltageTable();
                // These values back the CurrentProvider and XPath properties of the base page.
                m_sProvider = @"/voltages";
                m_sXPath = @"//Voltage";
            }
            else if(_ui.Value == "current")
            {
                LoadCurrentsTable();
                m_sProvider = @"/current";
                m_sXPath = @"//Current";
            }


            //update state of system health icon
            m_Info.updateSystemHealthState();
            // Runs after the table load, because the threshold column flags are set only while
            // rows are built.
            LoadTableHeaders();
		}

		/// <summary>
		/// Adds one row named "not available", with a single "not available" cell, no sensor id, an
		/// empty state and the non-settable style.
		/// </summary>
		private void AddBlankRow()
		{
			ArrayList alRowValues = new ArrayList();
			alRowValues.Add(SecurePage.GetString("notavailable"));
			AddRow(SecurePage.GetString("notavailable"), "", alRowValues, "", false);
		}

		/// <summary>
		/// Works in two passes. The first pass notes which threshold elements appear on any Voltage
		/// node. The second pass builds one row per node and pads missing thresholds with
		/// "&amp;nbsp;" so that the cells stay aligned. For example, if sensor A has LowerCritical
		/// and UpperCritical but sensor B has only UpperCritical, B gets a blank LowerCritical cell
		/// and both rows end up with four cells.
		/// </summary>
		private void LoadVoltageTable()
		{
			bool bShowLowerCritical = false;
			bool bShowLowerNonCritical = false;
			bool bShowUpperNonCritical = false;
			bool bShowUpperCritical = false;

			XmlNode Nodes = pShell.ProviderData.DocumentElement.SelectSingleNode("//PROVJOBDOC/LDPROV/Voltages");

			if(Nodes != null)
			{
				//Determine which thresholds are available at all
				XmlNodeList tempNodes = Nodes.SelectNodes("//Voltage");
				foreach (XmlNode tempNode in tempNodes)
				{
					if (tempNode.SelectSingleNode("LowerCritical") != null)
						bShowLowerCritical = true;
					if (tempNode.SelectSingleNode("LowerNonCritical") != null)
						bShowLowerNonCritical = true;
					if (tempNode.SelectSingleNode("UpperNonCritical") != null)
						bShowUpperNonCritical = true;
					if (tempNode.SelectSingleNode("UpperCritical") != null)
						bShowUpperCritical = true;
				}
				// With no sensors, one blank row is added and the loop below adds nothing.
				if(tempNodes == null || tempNodes.Count <= 0)
					AddBlankRow();
				foreach(XmlElement node in tempNodes)
				{
					Sensor oSensor = new Sensor(node);

					ArrayList alRowValues = new ArrayList();

					if (!oSensor.isSensorAvailable)
						alRowValues.Add(SecurePage.GetString("notavailable"));
					else
						alRowValues.Add(oSensor.CurrentReading.ToString() + " " + oSensor.Units);
					// The nominal cell is "not available" when the raw nominal text is empty, even
					// if the sensor itself is available.
					if (oSensor.rawNominalReading == "")
						alRowValues.Add(SecurePage.GetString("notavailable"));
					else
						alRowValues.Add(oSensor.NominalReading.ToString() + " " + oSensor.Units);
					// A threshold that is present is formatted through GetValueString, which marks
					// modified values. Setting the base-class flag here is what makes
					// LoadTableHeaders add the matching column.
					if(!oSensor.LowerCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.LowerCritical) + " " + oSensor.Units);
						m_bShowLowerCritical = true;
					}
					else if (bShowLowerCritical)
						alRowValues.Add("&nbsp;");
					if(!oSensor.LowerNonCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.LowerNonCritical) + " " + oSensor.Units);
						m_bShowLowerNonCritical = true;
					}
					else if (bShowLowerNonCritical)
						alRowValues.Add("&nbsp;");
					if(!oSensor.UpperNonCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.UpperNonCritical) + " " + oSensor.Units);
						m_bShowUpperNonCritical = true;
					}
					else if (bShowUpperNonCritical)
						alRowValues.Add("&nbsp;");
					if(!oSensor.UpperCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.UpperCritical) + " " + oSensor.Units);
						m_bShowUpperCritical = true;
					}
					else if (bShowUpperCritical)
						alRowValues.Add("&nbsp;");

					// CanConnect picks the row style, and the sensor's state picks the status
					// icon.
					AddRow(oSensor.SensorName, oSensor.SensorID, alRowValues, oSensor.CurrentState, CanConnect);
				}
			}
			else
				AddBlankRow();
		}

		/// <summary>
		/// Same two-pass construction as LoadVoltageTable, applied to the Current nodes under
		/// Currents.
		/// </summary>
		private void LoadCurrentsTable()
		{
			bool bShowLowerCritical = false;
			bool bShowLowerNonCritical = false;
			bool bShowUpperNonCritical = false;
			bool bShowUpperCritical = false;

			XmlNode Nodes = pShell.ProviderData.DocumentElement.SelectSingleNode("//PROVJOBDOC/LDPROV/Currents");

			if(Nodes != null)
			{
				//Determine which thresholds are available at all
				XmlNodeList tempNodes = Nodes.SelectNodes("//Current");
				foreach (XmlNode tempNode in tempNodes)
				{
					if (tempNode.SelectSingleNode("LowerCritical") != null)
						bShowLowerCritical = true;
					if (tempNode.SelectSingleNode("LowerNonCritical") != null)
						bShowLowerNonCritical = true;
					if (tempNode.SelectSingleNode("UpperNonCritical") != null)
						bShowUpperNonCritical = true;
					if (tempNode.SelectSingleNode("UpperCritical") != null)
						bShowUpperCritical = true;
				}

				if(tempNodes == null || tempNodes.Count <= 0)
					AddBlankRow();
				foreach(XmlElement node in tempNodes)
				{
					Sensor oSensor = new Sensor(node);

					ArrayList alRowValues = new ArrayList();

					if (!oSensor.isSensorAvailable)
						alRowValues.Add(SecurePage.GetString("notavailable"));
					else
						alRowValues.Add(oSensor.CurrentReading.ToString() + " " + oSensor.Units);

					if (oSensor.rawNominalReading == "")
						alRowValues.Add(SecurePage.GetString("notavailable"));
					else
						alRowValues.Add(oSensor.NominalReading.ToString()  + " " + oSensor.Units);
					if(!oSensor.LowerCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.LowerCritical) + " " + oSensor.Units);
						m_bShowLowerCritical = true;
					}
					else if (bShowLowerCritical)
						alRowValues.Add("&nbsp;");
					if(!oSensor.LowerNonCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.LowerNonCritical) + " " + oSensor.Units);
						m_bShowLowerNonCritical = true;
					}
					else if (bShowLowerNonCritical)
						alRowValues.Add("&nbsp;");
					if(!oSensor.UpperNonCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.UpperNonCritical) + " " + oSensor.Units);
						m_bShowUpperNonCritical = true;
					}
					else if (bShowUpperNonCritical)
						alRowValues.Add("&nbsp;");
					if(!oSensor.UpperCritical.IsNull)
					{
						alRowValues.Add(GetValueString(oSensor.UpperCritical) + " " + oSensor.Units);
						m_bShowUpperCritical = true;
					}
					else if (bShowUpperCritical)
						alRowValues.Add("&nbsp;");

					AddRow(oSensor.SensorName, oSensor.SensorID, alRowValues, oSensor.CurrentState, CanConnect);
				}
			}
			else
				AddBlankRow();
		}

	    /// <summary>
	    /// Adds the sensor, current and nominal columns first, then the threshold columns in the
	    /// same order that the loaders append cells: lower critical, lower non-critical, upper
	    /// non-critical, upper critical. Changing either order misaligns headers and cells.
	    /// </summary>
	    private void LoadTableHeaders()
	    {
	        if(_ui.Value == "voltages" || _ui.Value == "current")
	        {
	            lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("sensor", SecurePage.GetString("sensors.cols.sensor")));            
                lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("current", SecurePage.GetString("sensors.cols.currentvalue")));
                lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("nominal", SecurePage.GetString("sensors.cols.nominal")));
                if(m_bShowLowerCritical)
                {
                    lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("lowerCritical", SecurePage.GetString("sensors.cols.lower_critical_threshold")));                    
                }
                if(m_bShowLowerNonCritical)
                {
                    lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("lowerNonCritical", SecurePage.GetString("sensors.cols.lower_noncritical_threshold")));                    
                }
                if(m_bShowUpperNonCritical)
                {
                    lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("upperNonCritical", SecurePage.GetString("sensors.cols.upper_noncritical_threshold")));                    
                }
                if(m_bShowUpperCritical)
                {
                    lh1.Columns.Add(new CyviVia.WebConsole.Controls.Column("upperCritical", SecurePage.GetString("sensors.cols.upper_critical_threshold")));                    
                }
	        }
	    }

		/// <summary>
		/// For ui values other than these two, the page title and help tip are left unchanged.
		/// </summary>
		private void Localize()
		{
			//set the title & helptip of the current page
			if(_ui.Value == "voltages")
			{
				pt1.title = SecurePage.GetString("sensors.voltages");
		    	pt1.helpTip = SecurePage.GetString("serverPower.tipVoltages");
			}
			else if(_ui.Value == "current")
			{
				pt1.title = SecurePage.GetString("sensors.currents");
		    	pt1.helpTip = SecurePage.GetString("serverPower.tipCurrents");			
			}
		}
	}
}

/*
 * Renders one of three hardware tables for the current server: motherboard, expansion slots or
 * BIOS. The UI query value picks the table. pageInit reads UI, and localizeTables sets the page
 * title and tip, appends a localized header row and then the data rows into sbElements. RenderList
 * returns that buffer. Motherboard and slot data come from getTableRows queries keyed by ServerId,
 * and BIOS data comes from m_Info.getBiosInfo. An unknown or missing UI value adds no rows and
 * leaves pt1 untouched.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Data;
using System.Text;
using System.Globalization;

using CyviVia.WebConsole.Controls;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverMotherboard.
	/// </summary>
	public class serverMotherboard : MonitorPage
	{
        #region Declarations
        //Private Declarations
        private string sUI = string.Empty;
        /// <summary>
        /// Receives the header row first and then the data rows; RenderList returns the combined
        /// HTML.
        /// </summary>
        private StringBuilder sbElements = new StringBuilder(); 
        #endregion

		//Protected Declarations
        protected PageTitle pt1;

        #region Methods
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
            pageInit();
        }

        public void pageInit()
        {
            // A missing UI parameter becomes an empty string, which matches none of the branches
            // in localizeTables.
            sUI = Request.QueryString["UI"] != null ? Request.QueryString["UI"] : string.Empty;

            this.localizeTables();            

        }

        protected void localizeTables()
        {
            string[] cols;

            // Each branch appends the header before loading its rows, so the header always comes
            // first in sbElements. The title is set after the rows are loaded.
            if (sUI == "mobo")
            {
                // **************************************************
                // MOTHERBOARD INFO LOCALIZATION
                // **************************************************
                pt1.helpTip = L10n.GetString("pagetitle.motherboard.tip");

                // Four headers match the four cells that LoadMotherboardTable writes per row.
                cols = new string[] { SecurePage.GetString("motherboard.cols.manufacturer"), SecurePage.GetString("motherboard.cols.model"), SecurePage.GetString("motherboard.cols.maxcpu"), SecurePage.GetString("motherboard.cols.serialnumber") };
                sbElements.Append(GetHeader(cols));
                this.LoadMotherboardTable();
                pt1.title = L10n.GetString("pagetitle.motherboard");
            }
            else if (sUI == "slots")
            {
                pt1.helpTip = L10n.GetString("pagetitle.expansion.tip");

                cols = new string[] {
                SecurePage.GetString("motherboard.cols.slot"),
                SecurePage.GetString("motherboard.cols.description"),
                SecurePage.GetString("motherboard.cols.designation"),
                SecurePage.GetString("motherboard.cols.type"),
                SecurePage.GetString("motherboard.cols.width"),
                SecurePage.GetString("motherboard.cols.status") };
                sbElements.Append(GetHeader(cols));
                this.LoadSlotsTable();
                pt1.title = L10n.GetString("motherboard.slots");

            }
            else if (sUI == "bios")
            {
                pt1.helpTip = L10n.GetString("pagetitle.bios.tip");

                cols = new string[] { SecurePage.GetString("bios.cols.mfg"), SecurePage.GetString("bios.cols.date"), SecurePage.GetString("bios.cols.version"), SecurePage.GetString("bios.cols.serialno") };
                sbElements.Append(GetHeader(cols));
                this.LoadBiosTable();
                pt1.title = L10n.GetString("pagetitle.bios");
            }

        }

        protected void LoadMotherboardTable()
        {
            // A null result adds no rows. Otherwise every returned row becomes one table row.
            DataRow[] dr_msgs = getTableRows(SqlQueries.MotherboardInfo, new object[] { ServerId });
            if (dr_msgs != null)
            {
                string mfg = "";
                string model = "";
                string chipset = "";
                string maxcpu = "";
                string serial = "";
                for (int n = 0; n < dr_msgs.Length; n++)
                {
                    mfg = "";
                    model = "";
                    chipset = "";
                    maxcpu = "";
                    serial = "";

                    string[] cols = new string[4];
                    mfg = Convert.ToString(dr_msgs[n]["Manufacturer"]);
                    model = Convert.ToString(dr_msgs[n]["ProductName"]);
                    chipset = Convert.ToString(dr_msgs[n]["Chipset"]);
                    maxcpu = Convert.ToString(dr_msgs[n]["MaxCPU"]);
                    serial = Convert.ToString(dr_msgs[n]["SerialNum"]);

                    cols[0] = mfg;
                    cols[1] = model;
                    // MaxCPU is not shown raw; it goes through FormatInteger with the unit key
                    // "mhz".
                    cols[2] = this.FormatInteger(maxcpu, "mhz");
                    cols[3] = serial;

                    this.sbElements.Append(GetDataRow(cols, false));
                }
            }
        }

        protected void LoadSlotsTable()
        {
            // Runs the slot query for this server and writes one six-cell row per result, matching
            // the six headers.
            DataRow[] dr_msgs = getTableRows(SqlQueries.MBSlotInfo, new object[] { ServerId });
            if (dr_msgs != null)
            {
                string slotDesc = "";
                string desg = "";
                string type = "";
                string width = "";
                string usage = "";
                string slotNum = "";
                for (int n = 0; n < dr_msgs.Length; n++)
                {                                        
                    slotDesc = "";
                    desg = "";
                    type = "";
                    width = "";
                    usage = "";

                    string[] cols = new string[6];
                    slotDesc = Convert.ToString(dr_msgs[n]["Description"]);
                    desg = Convert.ToString(dr_msgs[n]["Designation"]);
                    type = Convert.ToString(dr_msgs[n]["Type"]);
                    width = Convert.ToString(dr_msgs[n]["Width"]);
                    // Usage is treated as a resource key first. If the lookup text contains "could
                    // not be found ##" (checked case-insensitively), the raw value is shown
                    // instead. So a Usage value with no matching resource, such as "InUse",
                    // appears as InUse.
                    usage = SecurePage.GetString(Convert.ToString(dr_msgs[n]["Usage"]));
                    if (usage.ToLower().IndexOf("could not be found ##")>=0)
                    {
                        usage = Convert.ToString(dr_msgs[n]["Usage"]);
                    }
                    slotNum = Convert.ToString(dr_msgs[n]["SlotNo"]);

                    cols[0] = slotNum;
                    cols[1] = slotDesc;
                    cols[2] = desg;
                    cols[3] = type;
                    cols[4] = width;
                    cols[5] = usage;

                    this.sbElements.Append(GetDataRow(cols, false));
                }
            }
        }        

        /// <summary>
        /// Replaces an empty value with the localized "notavailable" text. Because Convert.ToString
        /// turns DBNull into an empty string, null database fields show as not available too.
        /// </summary>
        private string GetColumnString(string colValue)
        {
            if (colValue.Equals (""))
            {
                return SecurePage.GetString("notavailable");
            }
            else
            {
                return colValue;
            }
        }

        /// <summary>
        /// An empty date becomes the localized "notavailable" text. Any other input is parsed with
        /// en-US rules, so month-first strings parse, and is then shown as a short date in the
        /// current culture. Text that does not parse is returned unchanged, because the catch keeps
        /// the raw value set just before the attempt.
        /// </summary>
        private string FormatBiosDateString(string biosDate)
        {
            string retVal;

            if (biosDate.Equals (""))
            {
                retVal = SecurePage.GetString("notavailable");
            }
            else
            {
                retVal = biosDate;
                try 
                {
                    // Parsing with a fixed en-US culture keeps month-first BIOS dates readable no
                    // matter what the request culture is.
                    IFormatProvider enUSCultureFormat = CultureInfo.CreateSpecificCulture("en-US");
                    retVal = DateTime.Parse(biosDate, enUSCultureFormat).ToShortDateString();
                }
                catch 
                {
                    //Just ignore the exception
                }
            }
            return retVal;
        }

        /// <summary>
        /// *   Manufacturer
        /// *   BiosDate
        /// *   RomVersion
        /// *   SerialNum
        /// </summary>
        public void LoadBiosTable()
        {
            // Only the first row is shown, even if getBiosInfo returns more than one. A null or
            // empty result adds no data row below the header.
            DataRow[] dr_msgs = m_Info.getBiosInfo();
            
            if (dr_msgs != null && dr_msgs.Length > 0)
            {
                string[] cols = new string[4];
                cols[0] = GetColumnString(Convert.ToString(dr_msgs[0]["Manufacturer"]));
                cols[1] = FormatBiosDateString(Convert.ToString(dr_msgs[0]["BiosDate"]));
                cols[2] = GetColumnString(Convert.ToString(dr_msgs[0]["RomVersion"]));
                cols[3] = GetColumnString(Convert.ToString(dr_msgs[0]["SerialNum"]));
               
                sbElements.Append(GetDataRow(cols, false));
            }
        }

        protected string RenderList()
        {
            // Returns the buffer as a string, so the header and rows appear wherever the markup
            // calls this method.
            return sbElements.ToString();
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

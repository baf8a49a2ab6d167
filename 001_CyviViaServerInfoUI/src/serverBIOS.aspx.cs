using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using CyviVia.WebConsole.Common;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Shows the BIOS manufacturer, date, version and serial number for the current device.
	/// </summary>
	public class serverBIOS : CyviVia.ServerInfo.UI.MonitorPage
	{
		// Display Tables
		protected PopdownTable m_tableBios;

		//
		// Refresh the page
		//
		public void pageInit()
		{
			// Runs on both the first request and every postback, so the table is rebuilt each
			// time.
			LocalizeTables();

			LoadTableBios();
		}

		//
		// OnRequest - The page first calls here to process an initial request
		//
		protected override void OnRequest()
		{
			debugMessage("serverBIOS() OnRequest()");

			base.OnRequest();
			pageInit();
		}
	
		//
		// OnPostPack - Called from OnRequest() if the request method is POST
		//
		protected override void OnPostBack()
		{
			debugMessage("serverBIOS() OnPostBack()");

			base.OnPostBack();
			pageInit();
		}

	  	//
		//set localized text for each data column
		//
		public void LocalizeTables()
		{
			string[] biosCols = { SecurePage.GetString("bios.cols.mfg"),
						SecurePage.GetString("bios.cols.date"),
						SecurePage.GetString("bios.cols.version"),
						SecurePage.GetString("bios.cols.serialno")};


			if (m_tableBios != null)
				m_tableBios.setDataColumns(biosCols);
		}


	  	//
		//Load Bios information from the database
		//
		public void LoadTableBios()
		{
			string mfg = "";
			string dt = "";
			string ver = "";
			string ser = "";

			// Without the table control nothing is queried.
			if (m_tableBios == null)
				return;

			DataRow[] rows = m_Info.getBiosInfo();

			if (rows != null && rows.Length > 0)
			{
				string[] vals = new string[4];
				// Convert.ToString turns DBNull into an empty string, so null database fields also
				// show "not available". Only the first row is shown.
				mfg = Convert.ToString(rows[0]["Manufacturer"]);
				dt = Convert.ToString(rows[0]["BiosDate"]);
				ver = Convert.ToString(rows[0]["RomVersion"]);
				ser = Convert.ToString(rows[0]["SerialNum"]);

				if (mfg.Equals(""))
					vals[0] = SecurePage.GetString("notavailable");
				else
					vals[0] = mfg;

				if (dt.Equals(""))
					vals[1] = SecurePage.GetString("notavailable");
				else
					vals[1] = dt;

				if (ver.Equals(""))
					vals[2] = SecurePage.GetString("notavailable");
				else
					vals[2] = ver;

				if (ser.Equals(""))
					vals[3] = SecurePage.GetString("notavailable");
				else
					vals[3] = ser;

				m_tableBios.addDataRow("", vals);
			}
			else
			{
				debugMessage("No BIOS information available");


			}
		}

		//
		// Create the page title and help tip display
		//
		public string createPageTitleHelp()
		{
			string tip = SecurePage.GetString("pagetitle.bios.tip");

			return pageTitleHelp("bios", tip);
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

		private void InitializeComponent()
		{

		}
		#endregion
	}
}

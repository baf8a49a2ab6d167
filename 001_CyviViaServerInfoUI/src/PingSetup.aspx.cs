/*
 * Code-behind for a page that lists ping-monitor settings and applies new ones. On every request
 * and postback, pageInit records the count of computer rows, writes the column-name row of
 * m_pingTable and appends one row per PingInfo record. When Apply is clicked and the hidden flag
 * is 1, the hidden input's pipe-separated values update or insert the ping settings. The
 * device-monitor list is then rebuilt from every computer id, and the table is loaded again.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CyviVia.WebConsole.ClientComm;
using CyviVia.ServerInfo.Business;
using CyviVia.DataServices;

namespace CyviVia.ServerInfo.UI
{
	public class PingSetup : CyviVia.ServerInfo.UI.MonitorPage
	{
		/// <summary>
		/// Per page instance, so each request has its own list. getPingInfo clears
		/// and refills it on each load.
		/// </summary>
		private System.Collections.ArrayList m_pingAL = new System.Collections.ArrayList();

		protected PopdownTable m_pingTable;
		
		protected System.Web.UI.WebControls.Button m_btnApply;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_inputData;
		protected System.Web.UI.HtmlControls.HtmlInputHidden m_flag;

		/// <summary>
		/// Holds one PingInfo row, with every column already converted to text for display.
		/// </summary>
		public class m_pingInfo
		{
			public string DeviceMonitor_Idn = "";
			public string HasChanged = "";
			public string State = "";
			public string PollTime = "";
			public string PollDate = "";
			public string Retries = "";
			public string Timeout = "";
		}

		/// <summary>
		/// Starts at "0"; pageInit replaces it with the number of rows returned for
		/// SqlQueries.ComputerIds, as a string.
		/// </summary>
		private string m_managedServer = "0";
		/////////////////////////
		// public properties
		/////////////////////////
		public string managedServer
		{
			get
			{
				return m_managedServer;  
			}
			set
			{
				m_managedServer = value;  
			}
		}
		private string m_targetedServer = "0";

		public string targetedServer
		{
			get
			{
				return m_targetedServer;  
			}
			set
			{
				m_targetedServer = value;  
			}
		}

		public string createPageTitleHelp()
		{
			string title = SecurePage.GetString("pagetitle.pingSetup");

			return pageTitleHelp("pingSetup", title);
		}

		/// <summary>
		/// Tells the base page that this page needs one request token.
		/// </summary>
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		public void pageInit()
		{
			DataRow[] rows = getTableRows(SqlQueries.ComputerIds); 
			m_managedServer = Convert.ToString(rows.Length);

			localizeTables();
			loadPingTable();
			
			if (m_btnApply != null)
			{
				// Pad the button text so the button is wide enough for longer translations
				m_btnApply.Text = "   " + SecurePage.GetString("button.apply") + "   ";
			}

			m_btnApply.Attributes.Add("OnClick", "apply_OnClick();");
		}

		/// <summary>
		/// OnRequest
		/// </summary>
		protected override void OnRequest()
		{
			debugMessage("serverMemory() OnRequest()");
			base.OnRequest();

			pageInit();
		}

		/// <summary>
		/// OnPostBack
		/// </summary>
		protected override void OnPostBack()
		{
			debugMessage("serverMemory() OnPostBack()");
			base.OnPostBack();

			pageInit();
		}


		private void localizeTables()
		{
			// Column names, in the same order that loadPingTable copies the fields of each record,
			// so headers and values line up.
			string[] OverviewCols = {    
			"DeviceMonitor_Idn",
			"HasChanged",
			"State",
			"PollTime",
			"PollDate",
			"Retries",
			"Timeout"};
			m_pingTable.setDataColumns(OverviewCols);
		}

		private void loadPingTable()
		{	
			getPingInfo();

			// Each record goes through setDataColumns, so it is added as a row of header cells
			// after the blank icon cell, in the column order of localizeTables.
			foreach(m_pingInfo j in m_pingAL)
			{
				string[] row = { 	
					j.DeviceMonitor_Idn,
					j.HasChanged,
					j.State,
					j.PollTime,
					j.PollDate,
					j.Retries,
					j.Timeout
							 };
			
				m_pingTable.setDataColumns(row);
			}	
				
		}

		private void getPingInfo()
		{
			// Clearing first keeps a second call in the same request, such as after Apply, from
			// listing records twice in the list.
			m_pingAL.Clear();
			Info.debugMessage("Getting Ping Info");
			DataRow[] rows = m_Info.getTableRows(SqlQueries.PingInfo);	
			if(rows != null && rows.Length > 0)
			{
				for(int i = 0; i < rows.Length; ++i)
				{
					m_pingInfo pi = new m_pingInfo();
					// A FormatException while reading a row skips only that row; the remaining
					// rows are still added.
					try
					{
						pi.DeviceMonitor_Idn = Convert.ToString(rows[i]["DeviceMonitor_Idn"]);
						pi.HasChanged = Convert.ToString(rows[i]["HasChanged"]);
						pi.State = Convert.ToString(rows[i]["State"]);
						pi.PollTime = Convert.ToString(rows[i]["PollTime"]);
						pi.PollDate = Convert.ToString(rows[i]["PollDate"]);
						pi.Retries = Convert.ToString(rows[i]["Retries"]);
						pi.Timeout = Convert.ToString(rows[i]["Timeout"]);

						m_pingAL.Add(pi);
					}
					catch(System.FormatException e)
					{
						CyviVia.WebConsole.ClientComm.Info.debugMessage("getPingInfo() error formatting processor info: " + e.Message);
					}
				}
			}
		}

		private void setPingInfo(int pollTime, int retries)
		{
			string strQuery ="";
			DataRow[] rows = getTableRows(SqlQueries.PingInfo);
			
			// Chooses the update when any PingInfo row already exists and the insert when none
			// does. Both templates are formatted with pollTime and retries as arguments 0 and 1.
			if(rows!=null && rows.Length > 0)
				strQuery = string.Format(SqlQueries.PingInfoUpdate, pollTime, retries);
			else
				strQuery = string.Format(SqlQueries.PingInfoInsert, pollTime, retries);

			debugMessage("Setting ping info: PollTime = " + pollTime.ToString() + " Retries = " + retries.ToString());
			m_Info.ExecDataTable(strQuery);
		}

		private void updateServerMonitorInfo(string whichGroup)
		{
			DataRow[] rows = null;

			rows = getTableRows(SqlQueries.ComputerIds);


			try
			{
				// Replaces the whole device-monitor list through one database instance: the delete
				// runs first, then one insert per computer row.
				using (CyviVia.DataServices.IDatabase db = DBProvider.GetDatabaseInstance())
				{
					db.ExecuteDataTable(SqlQueries.DeviceMonitorDelete);

					for(int i = 0; i < rows.Length; ++i)
					{
						int device = 0;
						// A Computer_Idn that cannot be converted skips only that computer. Any
						// other exception ends the loop and is logged by the outer catch, leaving
						// the rows inserted so far.
						try
						{
							device = Convert.ToInt32(rows[i]["Computer_Idn"]);
							db.ExecuteDataTable(SqlQueries.DeviceMonitorInsert, device);
						}
						catch(System.FormatException e)
						{
							debugMessage("getPingInfo() error formatting processor info: " + e.Message);
						}
					}
				}
			}
			catch(Exception e)
			{
				debugMessage("Database query failed: " + e.Message);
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
            this.m_btnApply.Click += new EventHandler(this.m_btnApply_onClick);
        }
		#endregion


		/// <summary>
		///		Called when the user clicks the Apply button.
		/// </summary>
		private void m_btnApply_onClick(object sender, EventArgs e)
		{
			// Only a flag value of 1 applies changes. m_inputData is then split on '|' into poll
			// time, retries and a group value, so "60|3|2" calls setPingInfo(60, 3) and passes "2"
			// to updateServerMonitorInfo.
			if (m_flag.Value.ToString().Equals("1"))
			{
				string[] tmpArray = m_inputData.Value.ToString().Split('|');
				string pollTime = tmpArray[0];
				string retries =  tmpArray[1];
				string whichGroup =  tmpArray[2];
				setPingInfo(Convert.ToInt32(pollTime), Convert.ToInt32(retries));
				updateServerMonitorInfo (whichGroup);
			}
         
			// Runs whether or not anything was applied, appending the PingInfo rows read fresh
			// from the database.
			loadPingTable();
		}
	}

}

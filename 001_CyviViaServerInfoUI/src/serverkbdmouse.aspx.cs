/*
 * Shows keyboard or mouse information for the current server as a table. pageInit runs on the
 * first request and on postbacks. It reads the UI query value, writes the header row and the page
 * title through localizeTables, and then appends data rows from the matching SQL query. The header
 * is always appended before any data row, and RenderList returns the whole buffer to the markup.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Web;
using System.Text;
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Controls;
namespace CyviVia.ServerInfo.UI
{
    public partial class serverkbdmouse : MonitorPage
    {
        protected CyviVia.WebConsole.Controls.PageTitle pt1;

        private StringBuilder sbElements = new StringBuilder();
        private string sUI = string.Empty;

        protected override void OnRequest()
        {
            base.OnRequest();
            pageInit();
        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
            pageInit();
        }

        public void pageInit()
        {
            // Only the query string is read. Any value other than kbd or mouse leaves the table
            // empty and the page title unchanged.
            sUI = Request.QueryString["UI"] != null ? Request.QueryString["UI"] : string.Empty;
            localizeTables();

            if (sUI == "kbd")
            {
                loadKeyboardTable();
            }
            else if (sUI == "mouse")
            {
                loadMouseTable();
            }
        }

        protected void localizeTables()
        {
            if (sUI == "kbd")
            {
                // Two headers, matching the Type and Layout values that loadKeyboardTable reads.
                string[] cols = {
                                    SecurePage.GetString("kbdmouse.cols.description"),
                                    SecurePage.GetString("kbdmouse.cols.layout"),
                                };

                sbElements.Append(GetHeader(cols));

                pt1.title = SecurePage.GetString("pagetitle.keyboardandmouse");
                pt1.helpTip = SecurePage.GetString("pagetitle.keyboardandmouse.tip");          
            }
            else if (sUI == "mouse")
            {
                string[] cols = 
                {
                    SecurePage.GetString("kbdmouse.cols.manufacturer"),
                    SecurePage.GetString("kbdmouse.cols.connectortype"),
                    SecurePage.GetString("kbdmouse.cols.numbuttons"),
                };

                sbElements.Append(GetHeader(cols));

                pt1.title = SecurePage.GetString("pagetitle.mouse");
                pt1.helpTip = SecurePage.GetString("pagetitle.mouse.tip");    
            }
        }

        protected void loadKeyboardTable()
        {
            // Rows come from the keyboard query for this ServerId. A null result leaves only the
            // header in the table.
            System.Data.DataRow[] tableRows = getTableRows(SqlQueries.KeyboardInfo, ServerId);

            if (tableRows != null)
            {
                for (int i = 0; i < tableRows.Length; i++)
                {
                    string[] cols = new string[2];
                    // The Type column fills the cell under the description header.
                    cols[0] = tableRows[i]["Type"].ToString();
                    cols[1] = tableRows[i]["Layout"].ToString();
                    sbElements.Append(GetDataRow(cols, false));
                }
            }            
        }

        protected void loadMouseTable()
        {
            // Rows come from the pointing-device query for this ServerId. A null result leaves
            // only the header.
            System.Data.DataRow[] tableRows = getTableRows(SqlQueries.PointingDeviceInfo, ServerId);

            if (tableRows != null)
            {
                for (int i = 0; i < tableRows.Length; i++)
                {
                    string[] cols = new string[3];
                    cols[0] = Convert.ToString(tableRows[i]["Manufacturer"]);
                    // When the manufacturer is empty, including a database null that
                    // Convert.ToString turns into an empty string, the device type is shown
                    // instead.
                    if (cols[0] == "")
                    {
                        cols[0] = Convert.ToString(tableRows[i]["Type"]);
                    }
                    cols[1] = Convert.ToString(tableRows[i]["ConnectorType"]);
                    cols[2] = Convert.ToString(tableRows[i]["NumButtons"]);
                    sbElements.Append(GetDataRow(cols, false));
                }
            }
        }

		/// <summary>
		/// Returns the header and data rows built during pageInit.
		/// </summary>
		public string RenderList()
		{
			return sbElements.ToString();
		}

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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
	}
}

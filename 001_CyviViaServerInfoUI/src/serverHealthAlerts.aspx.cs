/*
 * Lists the server's health alerts in an item list without paging. Every request and postback
 * rebuilds the list. pageInit refreshes the shared health state first. Then, when the m_alertsList
 * control is present, it copies request variables into the list, adds six columns and fills one
 * row for each alert record that getHealthAlerts returns.
 */
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CyviVia.ServerInfo.UI 
{
	public class serverHealthAlerts : MonitorPage 
	{
        public serverHealthAlerts()
        {
        }

        protected ldItemList m_alertsList;

        public void pageInit()
        {
            m_Info.updateSystemHealthState();

            // Without the list control the health state is still refreshed, but no columns or rows
            // are built.
            if (m_alertsList != null)
            {
                m_alertsList.paginate = false;
                m_alertsList.getResonseVars(Request);
                m_alertsList.m_debugMessages = this.DebugMessages;

                this.localizeTables();

                this.loadAlertsTable();
            }
        }

		protected override void OnRequest()
		{
			debugMessage("serverHealthAlerts() OnRequest()");

			base.OnRequest();

			pageInit();
		}

		protected override void OnPostBack()
		{
			debugMessage("serverHealthAlerts() OnPostBack()");

			base.OnPostBack();

			pageInit();
		}

        /// <summary>
        /// The column order fixes the row indexes used by loadAlertsTable: 0 icon, 1 state, 2 time,
        /// 3 description, 4 ruleset, 5 instance. The icon column has a blank header and false as
        /// its last argument.
        /// </summary>
        protected void localizeTables()
        {
            m_alertsList.AddColumn("&nbsp;", "icon", typeof(string), false);
            m_alertsList.AddColumn(SecurePage.GetString(@"alerts.cols.state"), "state", typeof(string), true);
            m_alertsList.AddColumn(SecurePage.GetString(@"alerts.cols.time"), "time", typeof(string), true);
            m_alertsList.AddColumn(SecurePage.GetString(@"alerts.cols.desc"), "desc", typeof(string), true);
            m_alertsList.AddColumn(SecurePage.GetString(@"alerts.cols.ruleset"), "ruleset", typeof(string), true);
            m_alertsList.AddColumn(SecurePage.GetString(@"alerts.cols.instance"), "instance", typeof(string), true);
        }

        protected void loadAlertsTable()
        {
            int n;
            debugMessage("hey, loading table...");

            System.Data.DataRow[] rows = this.m_Info.getHealthAlerts();

            if (rows != null)
            {
                debugMessage("loadAlertsTable() found " + rows.Length.ToString() + " rows");

                // The description is read from a column named after the language; a language
                // shorter than three characters, such as EN or an empty value, falls back to the
                // ENU column.
                string sLanguage = this.Language_;
                if (sLanguage.Length < 3)
                    sLanguage = "ENU";

                for (int i = 0; i < rows.Length; i++)
                {
                    System.Data.DataRow newRow = m_alertsList.dataTable.NewRow();
                    // A non-numeric EffectiveState leaves the icon and state cells empty, but the
                    // row is still added with its other values.
                    try
                    {
                        newRow[0] = this.GetHealthIcon(System.Convert.ToInt32(rows[i]["EffectiveState"]));
                        newRow[1] = this.GetHealthString(System.Convert.ToInt32(rows[i]["EffectiveState"]));
                    }
                    catch (System.FormatException exc)
                    {
                        debugMessage("loadAlertTable() FormatException: " + exc.Message);
                    }
                    newRow[2] = System.Convert.ToString(rows[i]["LocalTime"]);

                    if (!rows[i][sLanguage].Equals(null))
                        newRow[3] = System.Convert.ToString(rows[i][sLanguage]);
                    else
                        newRow[3] = string.Empty; 

                    newRow[4] = System.Convert.ToString(rows[i]["RulesetName"]);
                    newRow[5] = System.Convert.ToString(rows[i]["Instance"]);

               
                    // The alert's parameters are joined into -p"name=value" pairs, with xmlEncode
                    // applied to each part. The result is only written to the debug log and is not
                    // stored in the row.
                    System.Data.DataRow[] parameters = this.m_Info.getHealthAlertParams(System.Convert.ToString(rows[i]["AlertLog_Idn"]));
                    if (parameters != null)
                    {
                        string sAlertParameterString = "";
                        for (n = 0; n < parameters.Length; n++)
                        {
                            sAlertParameterString += " -p\"";
                            sAlertParameterString += xmlEncode(System.Convert.ToString(parameters[n]["ParamName"]));
                            sAlertParameterString += "=";
                            sAlertParameterString += xmlEncode(System.Convert.ToString(parameters[n]["ParamValue"]));
                            sAlertParameterString += "\"";
                        }

                        debugMessage("alertrender : " + sAlertParameterString);
                    }

                    m_alertsList.dataTable.Rows.Add(newRow);
                }
            }
            else
            {
                debugMessage("loadAlertsTable() no data");
            }
        }

		public string createPageTitleHelp()
		{
			return pageTitle("healthAlert");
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
		#endregion
	}
}

/*
 * Lists a server's environment name and value pairs as an HTML table, sorted by the list header's
 * current column and direction. Every request and postback rebuilds the list. localizeTables sets
 * the title and adds the two columns to both the DataTable and the header. loadEnvTable then
 * copies the query rows in and renders them into sbElements, which RenderList returns.
 */
using System;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.Web;
using System.Web.UI;
using System.Data;
using System.Text;
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole;
using CyviVia.WebConsole.Controls;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverEnv.
	/// </summary>
	///
	public class serverEnv : MonitorPage
	{
		protected PageTitle pt1;
		protected LDListHeader lh1;
		/// <summary>
		/// Its column names must match the header column keys, because the header's sort column
		/// goes straight into the DataView sort.
		/// </summary>
		private DataTable m_env = new DataTable();
		private StringBuilder sbElements = new StringBuilder();

		/**************************************/
		public string SortDirection
		{
			get
			{
				return lh1.SortDirection;
			}
		}
		/**************************************/
		public string SortColumn
		{
			get
			{
				return lh1.SortColumn;
			}
		}
		/**************************************/
		/**************************************/
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}
		#region  Page Overrides
		/**************************************/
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
		/**************************************/
		public void pageInit()
		{
			localizeTables();
			loadEnvTable();
		}
		/**************************************/
		/**************************************/
		protected void localizeTables()
		{
			pt1.title = SecurePage.GetString("pagetitle.env");
			pt1.helpTip = SecurePage.GetString("pagetitle.env.tip");

			// This must run before loadEnvTable, which writes rows by column positions 0 and 1.
			m_env.Columns.Add("name",	typeof(string));
			lh1.AddColumn("name",	SecurePage.GetString("env.cols.name"));

			m_env.Columns.Add("value",	typeof(string));
			lh1.AddColumn("value",	SecurePage.GetString("env.cols.value"));
		}
		/**************************************/
		protected void loadEnvTable()
		{
			// Rows for this server from the EnvInfo query. A null result leaves the table empty,
			// so only the header renders.
			DataRow [] envTable = m_Info.getTableRows(SqlQueries.EnvInfo, new object[]{ ServerId });

			if(envTable != null)
			{
				for(int i = 0; i < envTable.Length; ++i)
				{
					string name = "";
					string value = "";
 
					name = Convert.ToString(envTable[i]["Name"]);
					// Convert.ToString turns a database null into an empty string.
					value = Convert.ToString(envTable[i]["ValueString"]);

					DataRow newRow = m_env.NewRow();
					newRow[0] = name;
					newRow[1] = value;

					m_env.Rows.Add(newRow);
				}
			}

			DataView dv = new DataView(m_env);
			// The sort expression is the header's column and direction joined by a space, such as
			// "value DESC".
			dv.Sort = lh1.SortColumn + " " + lh1.SortDirection;

			for(int i = 0; i < dv.Count; ++i)
			{
				sbElements.AppendFormat("<tr>");
				// Names and values are HTML-encoded before being written into the cells.
				sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dv[i]["name"].ToString()));
				sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dv[i]["value"].ToString()));
				sbElements.AppendFormat("</tr>\n");
			}
		}
		/**************************************/
		public string RenderList()
		{
			return sbElements.ToString();
		}
		#endregion

		#region Auto gen code
		/**************************************/
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// 
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs before the base OnInit.
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{    

		}
		#endregion
	}
}

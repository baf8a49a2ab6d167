/*
 * Shows the software packages installed on a monitored server as a sorted, unpaginated HTML table.
 * Each request, first or postback, runs pageInit, which configures the list control, adds three
 * columns to both m_packages and the lh1 header, then fills m_packages from
 * m_Info.getSoftwarePackages. The third column depends on ServerType: a description for "UNIX", a
 * vendor otherwise. Rows are sorted through a DataView by the header's sort column and direction,
 * HTML-encoded into sbElements, and returned by RenderList.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Controls;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverSoftware.
	/// </summary>
	public class serverSoftware : MonitorPage
	{
		
		//control declarations
		protected PageTitle pt1;
		protected Literal m_statusMsg;
		/// <summary>
		/// Optional; pageInit configures it only when the control is present.
		/// </summary>
		protected ldItemList m_packagesList;

		protected LDListHeader lh1;

		// Datatable and dataview that holds software packages
		protected DataTable m_packages = new DataTable();

		/// <summary>
		/// Holds the row HTML built by loadPackageTable; RenderList returns it.
		/// </summary>
		private StringBuilder sbElements = new StringBuilder();


		/// <summary>
		/// Passes through the header's current sort state, which loadPackageTable also uses to
		/// order rows.
		/// </summary>
		public string SortDirection { get { return lh1.SortDirection; } }

		public string SortColumn { get { return lh1.SortColumn; } }

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

		protected override void OnRequest()
		{
			debugMessage("serverSoftware() OnRequest()");
			
			base.OnRequest();

			pageInit();
		}

		protected override void OnPostBack()
		{
			debugMessage("serverSoftware() OnPostBack()");

			base.OnPostBack();
			

			pageInit();
		}
		
		/// <summary>
		/// localizeTables must run before loadPackageTable, because rows are filled by column index
		/// and the view sorts by a column name that must already exist.
		/// </summary>
		public void pageInit()
		{
			if (m_packagesList != null)
			{
				// With pagination off, every package row is rendered in one list.
				m_packagesList.paginate = false;
				m_packagesList.getResonseVars(Request);
				m_packagesList.m_debugMessages = DebugMessages;
			}

			localizeTables();
			loadPackageTable();
		}

		protected void localizeTables()
		{
			pt1.title = SecurePage.GetString("pagetitle.software");
			pt1.helpTip = SecurePage.GetString("pagetitle.software.tip");

			// Column order matters: loadPackageTable writes indexes 0, 1 and 2 as package, version
			// and the third column.
			m_packages.Columns.Add("service", System.Type.GetType("System.String"));
			lh1.AddColumn("service", SecurePage.GetString("software.cols.package"));			
			// added column to list table for software version
			m_packages.Columns.Add("version", System.Type.GetType("System.String"));
			lh1.AddColumn("version", SecurePage.GetString("software.cols.version"));

			// Pull Vendor if Not Unix
			if( ServerType != "UNIX")
			{
				m_packages.Columns.Add("vendor", System.Type.GetType("System.String"));
				lh1.AddColumn("vendor", SecurePage.GetString("software.cols.vendor"));
			}
			else
			{
				m_packages.Columns.Add("desc", System.Type.GetType("System.String"));
				lh1.AddColumn("desc", SecurePage.GetString("storage.cols.description"));
			}
		}

		private void loadPackageTable()
		{
			DataRow[] drPackages = m_Info.getSoftwarePackages();
			string tmpSWPkg;
			string tmpSWVer;
			string tmpSWVen;
			// Substituted for any field that reads "Unknown" or is empty.
			string availString = SecurePage.GetString("unknown");


			if( ServerType != "UNIX")
			{
				if(drPackages != null)
				{
					for(int i = 0; i < drPackages.Length; i++)
					{
						string tmpData = drPackages[i]["SuiteName"].ToString();
						// For example, a Publisher of "Unknown" or a DBNull, which ToString turns
						// into empty text, becomes the localized "unknown" string.
						tmpSWPkg = tmpData != "Unknown" && tmpData != String.Empty ? tmpData : availString;
						tmpData  = drPackages[i]["Version"].ToString();
						tmpSWVer = tmpData != "Unknown" && tmpData != String.Empty ? tmpData : availString;
						tmpData = drPackages[i]["Publisher"].ToString();
						tmpSWVen = tmpData != "Unknown" && tmpData != String.Empty ? tmpData : availString;

						DataRow drNewPkg = m_packages.NewRow();

						drNewPkg[0] = tmpSWPkg;
						drNewPkg[1] = tmpSWVer;
						drNewPkg[2] = tmpSWVen;
					
						m_packages.Rows.Add(drNewPkg);
					}
				}
			}
			else
			{
				if(drPackages != null)
				{
					for(int i = 0; i < drPackages.Length; i++)
					{
						// UNIX rows take Name and Description instead of SuiteName and Publisher;
						// the description lands in the 'desc' column at index 2.
						string tmpData = drPackages[i]["Name"].ToString();
						tmpSWPkg = tmpData != "Unknown" && tmpData != String.Empty ? tmpData : availString;
						tmpData  = drPackages[i]["Version"].ToString();
						tmpSWVer = tmpData != "Unknown" && tmpData != String.Empty ? tmpData : availString;
						tmpData = drPackages[i]["Description"].ToString();
						tmpSWVen = tmpData != "Unknown" && tmpData != String.Empty ? tmpData : availString;

						DataRow drNewPkg = m_packages.NewRow();

						drNewPkg[0] = tmpSWPkg;
						drNewPkg[1] = tmpSWVer;
						drNewPkg[2] = tmpSWVen;
					
						m_packages.Rows.Add(drNewPkg);
					}
				}
			}

			//Create and sort a dataview of the packages table
			DataView dvPackages = new DataView(m_packages);
			// For example, SortColumn "version" and SortDirection "DESC" give the sort string
			// "version DESC".
			dvPackages.Sort = lh1.SortColumn + " " + lh1.SortDirection;
			
			//Build display from our sorted data
			for(int i=0;i<dvPackages.Count;i++)
			{
				sbElements.AppendFormat("<tr>");
				
				// The column read here must match the one localizeTables added for the same
				// ServerType.
				if( ServerType == "UNIX")
				{
					sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dvPackages[i]["service"].ToString()));
					sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dvPackages[i]["version"].ToString()));
					sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dvPackages[i]["desc"].ToString()));
				}
				else
				{
					sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dvPackages[i]["service"].ToString()));
					sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dvPackages[i]["version"].ToString()));
					sbElements.AppendFormat("<td class=listItem>{0}</td>", HttpUtility.HtmlEncode(dvPackages[i]["vendor"].ToString()));
				}
				
				
				sbElements.AppendFormat("</tr>\n");
			}
		}

		/// <summary>
		/// Returns an empty string until pageInit has filled sbElements.
		/// </summary>
		public string RenderList()
		{
			return sbElements.ToString();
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

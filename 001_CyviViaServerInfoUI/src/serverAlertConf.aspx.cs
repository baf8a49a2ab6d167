/*
 * Four ASP.NET pages of a server console share the device chosen by the cidn and m request values.
 * serverAlertConf finds the alert rulesets installed on the device, fills a select with their
 * names, keeps the posted choice (or the first ruleset) and draws a table of its rules. It also
 * carries the ruleset type and id across requests in the session. serverAlertLog asks AlertLogBiz
 * for sorted and filtered alert rows and writes one page of them as HTML into a buffer that the
 * markup reads through RenderList. serverAsset either saves and shows contact fields for the
 * device or shows its system data, chosen by the UI query value. In every page the base handler
 * runs first and the page's own build step follows, on both first requests and postbacks.
 */
using System;
using AlertLogBiz = CyviVia.AlertManager.Business.AlertLogBiz;
using SqlQueries = CyviVia.ServerInfo.Data.SqlQueries;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using CyviVia.ManagementSuite.AlertBiz;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Common;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	public class serverAlertConf : MonitorPage
	{
		protected System.Web.UI.WebControls.HyperLink m_testAlertLink;
		protected System.Web.UI.HtmlControls.HtmlInputHidden hidrsType;
		protected System.Web.UI.HtmlControls.HtmlInputButton _btnShowLog;
		protected ldItemList m_alertsList = new ldItemList();
		protected CyviVia.WebConsole.Controls.PageTitle pt1;
		protected System.Web.UI.HtmlControls.HtmlGenericControl m_ruleSetDiv;
		protected System.Web.UI.HtmlControls.HtmlSelect alertConfigSelect;
		protected AlertRulesetInstalled SelectedRs;
		protected System.Web.UI.WebControls.Table tableConfig;

		public string cidn{ get{ return Request.QueryString["cidn"];}}
		public string m{ get{ return Request.QueryString["m"];}}
		public bool ShowRuleset
		{
			get
			{
				// Any rulesetonly key in the query string counts, even with an empty value.
				if ( Request.QueryString["rulesetonly"] != null ? true: false)
				{
					return true;
				}
				return false;
			}
		}
 
		public string PageTitle
		{
			get
			{
				// RulesetType is never null, and ToUpper makes the match case-insensitive, so
				// "monitor" also gets the monitor title.
				if (RulesetType.ToUpper() == "MONITOR")
					return SecurePage.GetString("pagetitle.monitorconf"); ;
				return SecurePage.GetString("pagetitle.alertconf"); 
			}
		}
    
		public string RulesetType
		{
			get
			{
				// The query string wins over the session. This getter only reads, and OnRequest is
				// what copies a query value into the session.
				string rsType = string.Empty;
				if ( Request.QueryString["rstype"] != null)
				{
					rsType = Request.QueryString["rstype"].ToString();
				}
				else if (Session["RulesetType"] != null)
				{
					rsType = Session["RulesetType"].ToString();
				} 
				return rsType;
			}
		}
    
    
		/// <summary>
		/// either from the query string, or the one kept in the session
		/// </summary>
		public string rulesetId
		{
			get
			{
				string rsId = string.Empty;
				// A missing or empty rulesetidn falls back to the session value, or to empty if
				// there is none. A non-empty one is written to the session as a side effect of
				// reading, so later requests without it reuse it.
				if ( Request.QueryString["rulesetidn"] == null  || Request.QueryString["rulesetidn"] == string.Empty)
				{
					if (Session["rulesetId"] != null)
					{
						rsId = Session["rulesetId"].ToString();
					}
				}
				else
				{
					Session["rulesetId"] = Request.QueryString["rulesetidn"].ToString();
					rsId = Request.QueryString["rulesetidn"].ToString();
				}
				return rsId;
			}
		}

	    protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		protected override void OnRequest()
		{
			debugMessage("serverAlertConf() OnRequest()");

			// This runs before base.OnRequest and pageInit so the hidden field and the session
			// already hold the type. A query value replaces the stored one; otherwise the stored
			// one is copied into the hidden field.
			if (RulesetType == null || RulesetType == string.Empty) 
			{
				if (Session["RulesetType"] != null) 
				{
					hidrsType.Value = Session["RulesetType"].ToString();
				}
			}
			else
			{
				hidrsType.Value = RulesetType;
				Session["RulesetType"] = RulesetType;
			}

			base.OnRequest();
			pageInit();

			foreach (string key in Request.QueryString)
				debugMessage("OnRequest() " + key + " => " + Request.QueryString[key]);
		}

		protected override void OnPostBack()
		{
			debugMessage("serverMemory() OnPostBack()");
			base.OnPostBack();
			pageInit();
		}

		public void pageInit()
		{
			// Set correct div visible
			m_ruleSetDiv.Visible = false;

			// Alert rulesets installed on this device
			System.Collections.Generic.List<AlertRulesetInstalled> alertRulesets = (new AlertRulesetInstalled()).FindAlertRulesetInstalled(System.Convert.ToInt32(cidn));

			// The lookup above uses Convert.ToInt32(cidn), so a missing cidn asks for device 0 and
			// a non-numeric one throws before this test.
			if ( alertRulesets.Count > 0 )
			{
				m_ruleSetDiv.Visible = true;

				// Cleared first so the select holds only the rulesets found on this request.
				alertConfigSelect.Items.Clear();

				// On a first request nothing is posted, so the text is empty, no name matches, and
				// the first ruleset stays selected.
				string formConfigSelection = Request.Form[alertConfigSelect.Name] == null ? "" : Request.Form[alertConfigSelect.Name].ToString();
                
				foreach ( AlertRulesetInstalled ars in alertRulesets )
				{
					// The first ruleset is the default, and a name equal to the posted choice
					// replaces it. Example: rulesets A, B and C with "B" posted gives SelectedRs =
					// B and SelectedIndex = 2 - 1 = 1. If names repeat, the last match wins.
					if (SelectedRs == null) 
					{
						SelectedRs = ars;
					}
					string nameInstalled = ars.InstalledRulesetDisplayName;

					alertConfigSelect.Items.Add(nameInstalled);
					if ( nameInstalled == formConfigSelection ) 
					{
						SelectedRs = ars;
						alertConfigSelect.SelectedIndex = alertConfigSelect.Items.Count - 1;
					}
				}
			}
			else
			{
				m_ruleSetDiv.Visible = false;
			}

			// This is called even when no ruleset was found; SelectedRs is then null and the table
			// gets only its header row.
			listRules(tableConfig, SelectedRs);
			
			_btnShowLog.Visible = true;

			// The field is created where it is declared, so this test fails only if something
			// replaced it with null.
			if (m_alertsList != null) 
			{
				m_alertsList.paginate = false;
				m_alertsList.getResonseVars(Request);
				m_alertsList.m_debugMessages = DebugMessages;
			}

			pt1.title = SecurePage.GetString("pagetitle.alertconf");
			pt1.helpTip = SecurePage.GetString("Links.ConfigureAlerts");

			// The localized value is a format string, and the help topic id is put into its
			// placeholder.
			pt1.helpTopic = string.Format(GetL10nString("HelpCenter.BaseURL"), "hlp_alert_configdlg");

			// setup the onclick handler
			_btnShowLog.Value = SecurePage.GetString("tree.alertLog");

			// Each value is URL-encoded for the query string first and then JavaScript-encoded so
			// it cannot end the single-quoted literal inside the onclick attribute.
			string sAlertLog = string.Format("window.location.href='frm_coremainfrm.aspx?d=alert_log" +
				"&cidn={0}&m={1}&tb=serverAlertLog.tb'",
				HttpUtility.JavaScriptStringEncode(HttpUtility.UrlEncode(cidn ?? string.Empty)),
				HttpUtility.JavaScriptStringEncode(HttpUtility.UrlEncode(this.m ?? string.Empty)));
			_btnShowLog.Attributes.Add("onclick", sAlertLog);

			if (m_alertsList != null) 
			{
				// In ruleset-only mode the list links back using the ruleset parameters instead of
				// the device, and the log button is hidden. The pieces are joined with &amp; so
				// the URL can go into HTML as it is.
				if ( Request.QueryString["rulesetonly"] != null )
				{
					m_alertsList.pageUrl = "serverAlertConf.aspx?rulesetonly=" + HttpUtility.UrlEncode(Request.QueryString["rulesetonly"]);
					m_alertsList.pageUrl += "&amp;rulesetidn=" + HttpUtility.UrlEncode(Request.QueryString["rulesetidn"]);
					m_alertsList.pageUrl += "&amp;rulesetname=" + HttpUtility.UrlEncode(Request.QueryString["rulesetname"]);
					_btnShowLog.Visible = false;
				}
				else
				{
					m_alertsList.pageUrl = "serverAlertconf.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
				}
			}
		}

		/// <summary>
		/// The header row is always added, so an unknown or null ruleset still shows an empty table
		/// with headings.
		/// </summary>
		protected void listRules(System.Web.UI.WebControls.Table oTable, AlertRulesetInstalled rs)
		{
			addHeaders(oTable);

			//Get the selected rule set
			if (rs == null)
			{
				return;
			}

			AlertRuleset ars = (new AlertRuleset()).Find(rs.InstalledRulesetName);

			if (ars == null)
			{
				return;
			}

			// This object is used only to call Find, which looks up each rule's handler config by
			// its id.
			AlertHandlerConfig allConfigs = new AlertHandlerConfig(null);

			//Iterate through each alert associated with the selected alert rule set
			//and collect the data to include in the Config table
			foreach (AlertRule ar in ars.ReferencedAlertRules)
			{
				//Find the config this alert is using
				AlertHandlerConfig arselectedConfig = allConfigs.Find(ar.AlertHandlerConfigs_Idn);
				//Add the cells to the table...
				//Cell 1: Alert that rule is watching
				//Cell 2: The states the rule reacts to
				//Cell 3: The config it is using
				//Cell 4: Contribute to health?
				TableRow tr = new TableRow();
				// The rule ID goes into the cell's value attribute, so the markup can tell the
				// rows apart.
				tr.Cells.Add(AddTableCell(ar.AssociatedAlertName.LocalizedName,
					"itemNot", ar.ID.ToString()));

				//change the states to flags
				string stateFlags = getRuleStateFlags(ar.State);

				// The visible text is the icon HTML. The name attribute keeps the raw state
				// digits, or "0" when the rule has no state.
				TableCell p = AddTableCell(stateFlags, "listItem", "", (ar.State != "" ? ar.State : "0"));
				tr.Cells.Add(p);
				tr.Cells.Add(AddTableCell(arselectedConfig.DisplayName, "listItem", ""));         
		
				//Get the text that goes in the contribute to health cell.
				if ( ar.ContributeToHealth )
				{
					tr.Cells.Add(AddTableCell(SecurePage.GetString("alert.healthcontributor.yes"), "listItem", ""));  
				}
				else
				{
					tr.Cells.Add(AddTableCell(SecurePage.GetString("alert.healthcontributor.no"), "listItem", ""));  
				}     
				
				oTable.Rows.Add(tr);
			}           
		}

		/// <summary>
		/// Each of the digits 4, 3, 2 and 1 anywhere in the string turns on one icon, and an absent
		/// digit gives blank.gif. The four images always come in the order critical, warning, ok,
		/// information so the icons line up across rows. Example: "42" gives critical, blank, ok,
		/// blank.
		/// </summary>
		protected string getRuleStateFlags(string ruleStates)
		{
			string criticalOffOn = ruleStates.IndexOf("4") > -1 ? "summary_critical_state.png" : "blank.gif";
			string warningOffOn = ruleStates.IndexOf("3") > -1 ? "summary_warning_state.png" : "blank.gif";
			string okOffOn = ruleStates.IndexOf("2") > -1 ? "summary_ok_state.png" : "blank.gif";
			string informationOffOn = ruleStates.IndexOf("1") > -1 ? "summary_info_state.png" : "blank.gif";

			// A tooltip is set only for icons that are shown; blank images get an empty title.
			string criticalHelpText = criticalOffOn == "blank.gif" ? "" : CyviVia.AlertManager.Business.L10n.GetString("AlertState.Critical");
			string warningHelpText = warningOffOn == "blank.gif" ? "" : CyviVia.AlertManager.Business.L10n.GetString("AlertState.Warning");
			string okHelpText = okOffOn == "blank.gif" ? "" : CyviVia.AlertManager.Business.L10n.GetString("AlertState.Ok");
			string infoHelpText = informationOffOn == "blank.gif" ? "" : CyviVia.AlertManager.Business.L10n.GetString("AlertState.Information");

			string flag1 = string.Format("<img src=\"img/{0}\"  title=\"{2}\" border=0 width=18 height=18 align=absmiddle>", criticalOffOn, "icon caption", criticalHelpText);
			string flag2 = string.Format("<img src=\"img/{0}\"  title=\"{2}\" border=0 width=18 height=18 align=absmiddle>", warningOffOn, "icon caption", warningHelpText);
			string flag3 = string.Format("<img src=\"img/{0}\"  title=\"{2}\" border=0 width=18 height=18 align=absmiddle>", okOffOn, "icon caption", okHelpText);
			string flag4 = string.Format("<img src=\"img/{0}\"  title=\"{2}\" border=0 width=18 height=18 align=absmiddle>", informationOffOn, "icon caption", infoHelpText);

			string retVal = flag1 + flag2 + flag3 + flag4;
			return retVal;
		}

		/// <summary>
		/// The four headings are in the same order as the four cells that listRules adds to each
		/// row.
		/// </summary>
		protected void addHeaders(System.Web.UI.WebControls.Table oTable)
		{
			TableRow tr = new TableRow();

			tr.Cells.Add(AddTableCell(CyviVia.AlertManager.Business.L10n.GetString("AlertConfigEdit.header.type"), "tblHdr", ""));
			tr.Cells.Add(AddTableCell(CyviVia.AlertManager.Business.L10n.GetString("AlertLog.state"), "tblHdr", ""));
			tr.Cells.Add(AddTableCell(CyviVia.AlertManager.Business.L10n.GetString("AlertConfigEdit.header.action"), "tblHdr", ""));
			tr.Cells.Add(AddTableCell(CyviVia.AlertManager.Business.L10n.GetString("AlertConfigEdit.header.healthcontrib"), "tblHdr", ""));

			oTable.Rows.Add(tr);
		}

		/// <summary>
		/// With an empty name, the cell's name attribute falls back to its text.
		/// </summary>
		protected TableCell AddTableCell(string text, string style, string sValue)
		{
			return AddTableCell(text, style, sValue, "");
		}

		/// <summary>
		/// The value attribute is set only when non-empty. Text is placed as markup, which is why
		/// the icon HTML renders. Empty text becomes &amp;nbsp; so the cell keeps its height. The
		/// "caption" style bolds the text and then switches the class to listItem.
		/// </summary>
		protected TableCell AddTableCell(string text, string style, string sValue, string sName)
		{
			TableCell c = new TableCell();

			c.CssClass = style;
			if (sValue != string.Empty)
				c.Attributes["value"] = sValue;
			if (sName != string.Empty)
			{
				c.Attributes["name"] = sName;
			} 
			else
			{
				c.Attributes["name"] = text;
			}

			if (text.Equals(string.Empty))
				c.Text = "&nbsp;";
			else if (style == "caption")
			{
				c.Text = string.Format("<b>{0}</b>", text);
				c.CssClass = "listItem";
			}
			else
				c.Text = text;

			return c;
		}

		/// <summary>
		/// Keywords are checked in this order and the first hit wins; "volt" and "temper" both lead
		/// to the sensors page, and no hit returns null. Because the test is &gt; 0, a keyword at
		/// the very start of the id does not match. Example: "sys.drives.c" has "drives" at 4 and
		/// gets serverStorage.aspx.
		/// </summary>
		public string getAlertTypeLink(string alertid)
		{
			if (alertid.IndexOf("drives") > 0)
			{
				return "serverStorage.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			} 
			else if (alertid.IndexOf("memory") > 0)
			{
				return "serverMemory.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else if (alertid.IndexOf("volt") > 0)
			{
				return "serverSensors.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else if (alertid.IndexOf("temper") > 0)
			{
				return "serverSensors.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else if (alertid.IndexOf("chassis") > 0)
			{
				return "serverChassis.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else if (alertid.IndexOf("fans") > 0)
			{
				return "serverFans.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else if (alertid.IndexOf("processor") > 0)
			{
				return "serverCPU.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else if (alertid.IndexOf("service") > 0)
			{
				return "serverServices.aspx?cidn=" + ServerId + "&amp;m=" + HttpUtility.UrlEncode(ServerName);
			}
			else
				return null;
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

		#endregion

		private void InitializeComponent()
		{

		}

    }


	/// <summary>
	/// One page of a device's alert log, sorted by the list header and filtered by column text and,
	/// when the checkbox is posted, by date range.
	/// </summary>
	public class serverAlertLog : CyviVia.WebConsole.Common.WebConsolePage
	{		
		protected LDListHeader lh1 = new LDListHeader(); 

		/// <summary>
		/// BuildPage appends row HTML here, and RenderList hands it to the markup.
		/// </summary>
		private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
		private string m_cidn = string.Empty;
		private string m_deviceName = string.Empty;
		/// <summary>
		/// Set by Localize from the posted enableDate checkbox. It decides whether dates reach the
		/// query and how the checkbox and labels render.
		/// </summary>
		private bool bEnableDateFilters = false;

		protected CyviVia.WebConsole.Controls.PageTitle pt1;
		protected CyviVia.WebConsole.Controls.Paginate2 pg1;
		protected System.Web.UI.WebControls.TextBox filterValue;
		protected System.Web.UI.WebControls.DropDownList filterColumn;
		protected CyviVia.WebConsole.Controls.Date startDate;
	    protected CyviVia.WebConsole.Controls.Date endDate;

		public string ServerID { get { return m_cidn;} }
		public string ServerName { get { return m_deviceName;} }

		/// <summary>
		/// The leading space lets the value go straight into an input tag after its other
		/// attributes.
		/// </summary>
		public string FilteringEnabled
		{
			get
			{
				if (!bEnableDateFilters)
					return string.Empty;
				return " checked";
			}
		}
		public string LabelClass
		{
			get
			{
				if (!bEnableDateFilters)
					return "class=disable";
				return string.Empty;
			}
		}

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		/// <summary>
		/// Filter choices are added only on the first request, so postbacks do not add them again.
		/// Localize must come before BuildPage because it sets the device id, the date flag and the
		/// sort columns that BuildPage uses.
		/// </summary>
		protected override void OnRequest()
		{
			InitServerControls();
			Localize();
			BuildPage();
		}		

		protected override void OnPostBack()
		{
			Localize();
			BuildPage();
		}

		private void BuildPage()
		{

			AlertLogBiz alb = new AlertLogBiz(Dictionary);

			// An absent cidn leaves m_cidn empty, and Convert.ToInt32 throws a FormatException on
			// an empty string.
			alb.ServerID = System.Convert.ToInt32(m_cidn);
			alb.SortColumn = lh1.SortColumn;
			alb.SortDirection = lh1.SortDirection;
			alb.FilterColumn = filterColumn.SelectedValue;
			alb.FilterValue = filterValue.Text;
			// Dates are passed only when filtering is on; otherwise AlertLogBiz keeps its own
			// defaults.
			if (bEnableDateFilters)
			{
				alb.StartDate = startDate.CurrentDate;
				alb.EndDate = endDate.CurrentDate;
			}

			DataTable dt = alb.GetAlertData();

			if (dt != null)
			{
				int i = 0;
				// Only the current page is written. Example: TOPIndex 20, ItemsPerPage 10 and 25
				// rows write rows 20 to 24, which gives i = 5.
				for (int il = pg1.TOPIndex; il < pg1.TOPIndex + pg1.ItemsPerPage; il++)
				{
					if (il >= dt.Rows.Count)
						break;

					DataRow dr = dt.Rows[il];

					sbElements.Append("<tr>");
					// Instance and name are URL-encoded for the attributes, and the shown name is
					// HTML-encoded. The id, aid and state attributes let the markup act on a row.
					sbElements.AppendFormat("<td class=itemNot id=\"{0}\" aid=\"{4}\" state=\"{5}\" instance=\"{1}\" name=\"{2}\">{3}</td>", dr["AlertLog_Idn"].ToString(), Server.UrlEncode(dr["Instance"].ToString()), 
 						Server.UrlEncode(dr["Name"].ToString()), GetDisplayString(HttpUtility.HtmlEncode(dr["Name"].ToString())),
						dr["AlertId"], dr["EffectiveState"].ToString());
					sbElements.AppendFormat("<td class=listItem>{0}</td>", GetDisplayString(dr["GMTTime"].ToString()));
					sbElements.AppendFormat("<td class=listItem>{0}</td>", GetDisplayString(dr["EffectiveState"].ToString()));
					sbElements.AppendFormat("<td class=listItem>{0}</td>", GetDisplayString(HttpUtility.HtmlEncode(dr["Instance"].ToString().Trim())));
					sbElements.Append("</tr>\n");
					i++;
				}
				// The pager gets the full row count for its page links and the number of rows
				// actually written.
				pg1.total = dt.Rows.Count;
				pg1.DisplayCount = i;
			}
		}

		public string RenderList()
		{
			return sbElements.ToString();
		}

		public string GetString(string sID)
		{
			return L10n.GetString(sID);
		}

		private void InitServerControls()
		{
			// The item values are column names that BuildPage passes as FilterColumn.
			filterColumn.Items.Add(new ListItem(GetString("serverAlertLog.filterColumnName"), "Name"));
			filterColumn.Items.Add(new ListItem(GetString("serverAlertLog.filterColumnInstance"), "Instance"));        
		}

		private void Localize()
		{
			pt1.title = GetString("pagetitle.alertLogPerMac");
			pt1.helpTip = GetString("pagetitle.alertLogPerMac.tip");

			// The column keys match the DataTable column names. The default sort is GMTTime
			// descending, newest first.
			lh1.Columns.Add(new Column("Name", GetString("alertLogPerMac.alertName")));
			lh1.Columns.Add(new Column("GMTTime", GetString("alertLogPerMac.alertTime")));
			lh1.Columns.Add(new Column("EffectiveState", GetString("alertLogPerMac.state")));
			lh1.Columns.Add(new Column("Instance", GetString("alertLogPerMac.instance")));
			lh1.DefaultSortCol = "GMTTime";
			lh1.DefaultSortDir = "DESC";

			// Request[...] searches the query string and then the form, so cidn and m are found on
			// both first requests and postbacks.
			m_cidn = Request["cidn"] != null ? Request["cidn"].ToString() : string.Empty;
			m_deviceName = Request["m"] != null ? Request["m"].ToString() : string.Empty;
			// A checkbox is posted only when it is ticked, so its presence means the date filter
			// is on.
			bEnableDateFilters =  Request.Form["enableDate"] != null;
			startDate.Enabled = bEnableDateFilters;
			endDate.Enabled = bEnableDateFilters;            
		}

		/// <summary>
		/// Empty values become &amp;nbsp; so table cells do not collapse.
		/// </summary>
		private string GetDisplayString(string sSource)
		{
			string s = "&nbsp;";
			if (sSource != string.Empty)
				s = sSource;

			return s;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{

		}
		#endregion
	}

	/// <summary>
	/// On both first requests and postbacks, the base page handler runs first and then
	/// InitializePage.
	/// </summary>
	public class ARSC : MonitorPage
	{

	    protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		protected override void OnRequest()
		{
			base.OnRequest();

			InitializePage();
		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			InitializePage();
		}

		private void InitializePage()
		{
		}

		protected void GetCore()
		{
		}

	}

	/// <summary>
	/// The UI query value picks the view: "contact" shows and saves editable contact fields for the
	/// device, and "system" shows read-only system data.
	/// </summary>
	public class serverAsset : MonitorPage
	{
		/// <summary>
		/// Read from the query string at the start of each handler. Any value other than the two
		/// known ones leaves the page with no rows.
		/// </summary>
		private string sUI = string.Empty;
		private string sTableStyle = string.Empty;
		/// <summary>
		/// The loaders append HTML rows here, and RenderList returns them to the markup.
		/// </summary>
		private System.Text.StringBuilder sbElements = new System.Text.StringBuilder();
		protected CyviVia.WebConsole.Controls.PageTitle pt1;
		protected CyviVia.WebConsole.Controls.ErrorCtrl error1;

		public string TableStyle
		{
			get
			{
				return sTableStyle;
			}
		}

	    protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		public void pageInit()
		{
			localizeTables();

			// Only the contact view sets the dialog table class; the system view leaves TableStyle
			// empty.
			if (sUI == "contact")
			{
				loadAssetInfo();
				pt1.title = SecurePage.GetString("asset.assetinfo");
				sTableStyle = "class=dialog";
				pt1.helpTip = SecurePage.GetString("pagetitle.assetinfo.tip");
			}
			else if (sUI == "system")
			{
				loadSystemInfo();
				this.pt1.title = SecurePage.GetString("asset.system");
				pt1.helpTip = SecurePage.GetString("pagetitle.asset.tip");
			}
		}

		protected override void OnRequest()
		{
			sUI = Request.QueryString["UI"] != null ? Request.QueryString["UI"]: string.Empty;

			base.OnRequest();
			debugMessage("OnRequest()  was called: " + Request.QueryString["m_uname"]);
			pageInit();
		}

		protected override void OnPostBack()
		{
			sUI = Request.QueryString["UI"] != null ? Request.QueryString["UI"]: string.Empty;

			// A posted op of "refresh" skips saving and only redraws the form.
			string op = Request.Form["op"] != null ? Request.Form["op"]: string.Empty;
			base.OnPostBack();

			// Saving happens before pageInit, so the redrawn form reads back the values just
			// stored.
			if (sUI == "contact")
			{
				if (op != "refresh")
				{
					// Missing form fields become empty strings and are saved as empty.
					string Designation = Request.Form["m_uname"] != null ? Request.Form["m_uname"]: string.Empty;
					string Position = Request.Form["m_position"] != null ? Request.Form["m_position"] : string.Empty;
					string PhoneNumber = Request.Form["m_phone"] != null ? Request.Form["m_phone"] : string.Empty;
					string Location = Request.Form["m_location"] != null ? Request.Form["m_location"] : string.Empty;
					string Department = Request.Form["m_department"] != null ? Request.Form["m_department"] : string.Empty;
					string assettag = Request.Form["m_assettag"] != null ? Request.Form["m_assettag"] : string.Empty;

					// On failure the error message keeps the control's default failed state. On
					// success Failed is cleared. The message is shown in both cases.
					if (!m_Info.updateAssetInfo(Designation
						, Position
						, PhoneNumber
						, Location
						, Department
						, ServerId
						, assettag
						))
						error1.Message = SecurePage.GetString("error.thresholdupdated");
					else
					{
						error1.Message = SecurePage.GetString("success.thresholdupdated");
						error1.Failed = false;
					}

					error1.Visible = true;
				}
			}

			pageInit();
		}

		protected void localizeTables()
		{
		}

		protected void loadAssetInfo()
		{
			string Designation = string.Empty;
			string Position = string.Empty;
			string PhoneNumber = string.Empty;
			string Location = string.Empty;
			string Department = string.Empty;
			string assettag = string.Empty;
			
			// Only the first row is used; with no rows every field is shown empty.
			DataRow[] rows= m_Info.getServerAssetInfo();

			if (rows != null && rows.Length > 0)
			{
				Designation = rows[0]["Designation"].ToString();
				Position = rows[0]["Position"].ToString();
				PhoneNumber = rows[0]["PhoneNumber"].ToString();
				Location = rows[0]["Location"].ToString();
				Department = rows[0]["Department"].ToString();
				assettag = rows[0]["AssetTag"].ToString();
			}
			sbElements.Append(GetNextFormElement(SecurePage.GetString("asset.name"), "m_uname", Designation));
			sbElements.Append(GetNextFormElement(SecurePage.GetString("asset.position"), "m_position", Position));
			sbElements.Append(GetNextFormElement(SecurePage.GetString("asset.phone"), "m_phone", PhoneNumber));
			sbElements.Append(GetNextFormElement(SecurePage.GetString("asset.location"), "m_location", Location));
			sbElements.Append(GetNextFormElement(SecurePage.GetString("asset.department"), "m_department", Department));
			sbElements.Append(GetNextFormElement(SecurePage.GetString("asset.tag"), "m_assettag", assettag));
			// After the six inputs come a separator, the submit button and hidden cidn and m
			// fields that carry the device in the posted form.
			sbElements.Append("<tr><td colspan=2><img src=\"img/dialog_sep.gif\" border=0 width=100% height=2></td></tr>\n");
			sbElements.AppendFormat("<tr><td colspan=2 align=right><input type=submit value=\"{0}\" class=queryItem></td></tr>\n",
				SecurePage.GetString("button.submit"));
			sbElements.AppendFormat("<input type=hidden name=\"cidn\" value=\"{0}\">\n", ServerId);
			sbElements.AppendFormat("<input type=hidden name=\"m\" value=\"{0}\">\n", HttpUtility.HtmlEncode(ServerName));
			

		}

		/// <summary>
		/// The value is HTML-encoded so quotes in stored data cannot end the value attribute; the
		/// caption is inserted as it is.
		/// </summary>
		private string GetNextFormElement(string sCaption, string sName, string sValue)
		{
			return string.Format("<tr><td>{0}</td><td><input type=text name=\"{1}\" value=\"{2}\" class=queryItem></td></tr>\n",
				sCaption, sName, HttpUtility.HtmlEncode(sValue));
		}

		protected string RenderList()
		{
			return sbElements.ToString();
		}

		protected void loadSystemInfo()
		{
			// The SystemInfo query gets the device id as its only parameter. Only the first row is
			// shown, and with no row nothing is added.
			DataRow[] rows = getTableRows(SqlQueries.SystemInfo, new object[]{ServerId});

			if (rows != null && rows.Length > 0)
			{
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.servicetag"), rows[0]["ServiceTag"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.serialno"), rows[0]["SerialNum"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.model"), rows[0]["Model"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.modelno"), rows[0]["ModelNum"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.mfg"), rows[0]["Manufacturer"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.chassis"), rows[0]["ChassisType"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.orderno"), rows[0]["SalesOrderNumber"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.mfgdate"), rows[0]["ManufactureDate"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.systemversion"), rows[0]["SystemVersion"].ToString()));
				sbElements.Append(GetSystemElement(SecurePage.GetString("asset.system.battery"), rows[0]["HasBattery"].ToString()));
			}
		}

		/// <summary>
		/// Each field becomes one row with the caption cell in header style.
		/// </summary>
		private string GetSystemElement(string sCaption, string sValue)
		{
			return string.Format("<tr><td class=tblHdr>{0}</td><td>{1}</td></tr>\n", sCaption, sValue);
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

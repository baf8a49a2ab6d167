/*
 * A collapsible table control: a title link on top and, beneath it, a panel holding the inner data
 * table and a footer panel. Callers fill the inner table through setDataColumns and addDataRow
 * before rendering. Render then calls buildControl, which counts the data rows, sets the title and
 * the open or closed state, and assembles the outer table. Clicking the title calls the client
 * function toggleGroup with the panel's ID, which is ControlId, so ControlId decides which panel a
 * title link toggles.
 */
using System.ComponentModel;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	[DefaultProperty("Text"), 
		ToolboxData("<{0}:PopdownTable runat=server></{0}:PopdownTable>")]
		public class PopdownTable : WebControl
	{
		/// <summary>
		/// When false, and autoHide is true, buildControl collapses the panel if there are no data
		/// rows.
		/// </summary>
		private bool m_alwaysShow = true;
		[Bindable(true), Category("Appearance"), DefaultValue("true")]
		public bool displayIcon
		{
			get
			{
				return m_displayIcon;
			}
			set
			{
				m_displayIcon = value;
			}
		}
		/// <summary>
		/// When false, the icon image is left out of the title link.
		/// </summary>
		private bool m_displayIcon = true;
		[Bindable(true), Category("Appearance")]
		public Table innerTable
		{
			get
			{
				return m_innerTable;
			}
		}
		[Bindable(true), Category("Appearance")]
		public Table outerTable
		{
			get
			{
				return m_outerTable;
			}
		}
		[Bindable(true), Category("Appearance")]
		public Table titleTable
		{
			get
			{
				return m_titleTable;
			}
		}
		[Bindable(true), Category("Appearance")]
		public Panel showDiv
		{
			get
			{
				return m_showDiv;
			}
		}
		[Bindable(true), Category("Appearance")]
		public Panel showFooter
		{
			get
			{
				return m_showFooter;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public override string CssClass
		{
			get
			{
				return m_outerClass;
			}
			set
			{
				m_outerClass = value;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string CssClassTitle
		{
			get
			{
				return m_titleClass;
			}
			set
			{
				m_titleClass = value;
			}
		}
		private string m_titleClass = "format";
		[Bindable(true), Category("Appearance"), DefaultValue(true)]
		public bool showCounts
		{
			get
			{
				return m_bshowcount;
			}
			set
			{
				m_bshowcount = value;
			}
		}
		private bool m_bshowcount = true;
		[Bindable(true), Category("Appearance"), DefaultValue(true)]
		public bool autoHide
		{
			get
			{
				return m_bautohide;
			}
			set
			{
				m_bautohide = value;
			}
		}
		private bool m_bautohide = true;
		[Bindable(true), Category("Appearance"), DefaultValue("NA")]
		public string ControlId
		{
			get
			{
				return m_controlid;
			}
			set
			{
				m_controlid = value;
			}
		}
		private string m_controlid = "";
		[Bindable(true), Category("Appearance"), DefaultValue("true")]
		public bool Opened
		{
			get
			{
				return m_bopened;
			}
			set
			{
				m_bopened = value;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("true")]
		public bool AlwaysShow
		{
			get
			{
				return m_alwaysShow;
			}
			set
			{
				m_alwaysShow= value;
			}
		}
		private bool m_bopened = true;
		[Bindable(true), Category("Appearance"), DefaultValue("No Title")]
		public string Title
		{
			get
			{
				return m_titleText;
			}
			set
			{
				m_titleText = value;
			}
		}
		private string m_hideIcon = "";
		private string m_showIcon = "";
		private string m_titleText = "";
		private string m_divClass = "";
		private string m_innerClass = "";
		private string m_outerClass = "";
		private string m_titleResId = "";
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string titleResource
		{
			get
			{
				return m_titleResId;
			}
			set
			{
				m_titleResId = value;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("ListItem")]
		public string CssClassChild
		{
			get
			{
				return m_innerClass;
			}
			set
			{
				m_innerClass = value;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string CssClassDiv
		{
			get
			{
				return m_divClass;
			}
			set
			{
				m_divClass = value;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string hideIcon
		{
			get
			{
				return m_hideIcon;
			}
			set
			{
				m_hideIcon = value;
			}
		}
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string showIcon
		{
			get
			{
				return m_showIcon;
			}
			set
			{
				m_showIcon = value;
			}
		}
		private string m_titleExtra = "";
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string titleExtra
		{
			get
			{
				return m_titleExtra;
			}
			set
			{
				m_titleExtra = value;
			}
		}
		private string m_titleAppend = "";
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string titleAppend
		{
			get
			{
				return m_titleAppend;
			}
			set
			{
				m_titleAppend = value;
			}
		}

		/// <summary>
		/// A positive value replaces the computed row count in the title; 0 or less keeps the
		/// computed count.
		/// </summary>
		private int m_countForced = 0;
		public int fixedCount
		{
			get
			{
				return m_countForced;
			}
			set
			{
				m_countForced = value;
			}
		}

		private Table m_outerTable = new Table();
		private Table m_titleTable = new Table();
		private Table m_innerTable = new Table();
		private Panel m_showDiv = new Panel();
		private Panel m_showFooter = new Panel();
		private ArrayList m_items = new ArrayList();

		public PopdownTable()
		{
		}

		public static string GetString(string key)
		{
			return L10n.GetString(key);
		}

		/// <summary>
		/// Adds a header row: a blank status-icon cell, then one header cell per string.
		/// buildControl subtracts one row from its count for this header.
		/// </summary>
		public void setDataColumns(string[] cols)
		{
			if(m_innerTable == null)
				return;

			TableRow row = new TableRow();
			TableCell icon = new TableCell();
			icon.Text = "&nbsp;";
			icon.CssClass = "statusIcon";
			row.Cells.Add(icon);
			foreach(string a in cols)
			{
				TableHeaderCell d = new TableHeaderCell();
				d.Text = a;
				row.Cells.Add(d);
			}
			m_innerTable.Rows.Add(row);
		}

		public void addDataRow(string statusIcon, string[] cols)
		{
			addDataRow(statusIcon, cols, null);
		}

		/// <summary>
		/// Adds a data row: a status-icon cell, which shows &amp;nbsp; when statusIcon is empty,
		/// then one top-aligned cell per column with &amp;nbsp; appended to its text.
		/// </summary>
		public void addDataRow(string statusIcon, string[] cols, HorizontalAlign[] justification)
		{
			int i = 0;
			TableRow row;
			TableCell newCell, newSpace;
			TableCell newIcon = new TableCell();
			newIcon.CssClass = "statusIcon";
			
			if(m_innerTable == null)
				return;

			row = new TableRow();
			if(statusIcon.Length > 0)
				newIcon.Text = statusIcon;
			else
				newIcon.Text = "&nbsp;";
			row.Cells.Add(newIcon);
			foreach(string col in cols)
			{
				newSpace = new TableCell();
				newCell = new TableCell();
				newCell.VerticalAlign = VerticalAlign.Top;
				newSpace.CssClass = "spacer";
				if(i > 0)
					newSpace.Text = "&nbsp;";
				else
					newSpace.Text = statusIcon + "&nbsp;";
				newCell.Text = col + "&nbsp;";
				// Alignment is applied by column index only while justification has an entry for
				// that index. With two alignments and four columns, the last two columns keep the
				// default.
				if(justification != null && justification.Length > i)
				{
					newCell.HorizontalAlign = justification[i];
				}
				row.Cells.Add(newCell);
				i++;

			}
			m_innerTable.Rows.Add(row);
		}

		/// <summary>
		/// Adds a two-cell row: the status icon as text, then a cell hosting the given control,
		/// with no per-column layout.
		/// </summary>
		public void addDataRow(string statusIcon, WebControl control)
		{
			int i = 0;
			TableRow row;
			TableCell newCell, newSpace;
			
			if(m_innerTable == null)
				return;

			row = new TableRow();

			newCell = new TableCell();
			newSpace = new TableCell();
			if(i > 0)
				newCell.Text = "&nbsp;";
			else
				newCell.Text = statusIcon;
			newSpace.Controls.Add(control);
			row.Cells.Add(newCell);
			row.Cells.Add(newSpace);
			
			m_innerTable.Rows.Add(row);
		}

		/// <summary>
		/// Makes the outer table this control's child; buildControl fills it at render time.
		/// </summary>
		protected override void CreateChildControls()
		{
			Controls.Add(m_outerTable);
			m_showDiv.Controls.Add(m_innerTable);
		}


		protected void buildControl()
		{
			// The data-row count leaves out the header row from setDataColumns: a header plus 3
			// data rows gives 4 rows and a count of 3.
			int count = m_innerTable.Rows.Count - 1;
			if(m_countForced > 0)
				count = m_countForced;
			// Collapses only when AlwaysShow is false, autoHide is true and there is nothing to
			// show; in every other case Opened stays as set.
			if(m_alwaysShow == false && count <= 0 && m_bautohide)
			{
				m_bopened = false;
				count = 0;
			}
			m_titleTable.CssClass = m_titleClass;
			m_innerTable.CssClass = m_innerClass;
			m_outerTable.CssClass = m_outerClass;
			m_titleTable.Attributes.Add("width", "100%");
			TableRow chRow = new TableRow();
			TableRow subRow = new TableRow();
			TableHeaderCell chTitle = new TableHeaderCell();
			TableCell subCell = new TableCell();
			
			Image chImg = new Image();
			HyperLink chLink = new HyperLink();
			LiteralControl lcTitle = new LiteralControl();
			if(m_displayIcon)
			{
				chImg.ID = m_controlid + "img";
				chImg.BorderWidth = 0;
				chImg.Width = 16;
				chImg.Height = 16;
				chImg.ImageAlign = ImageAlign.AbsMiddle;
				chLink.Controls.Add(chImg);
			}

			// When open, the title shows the hide icon and the panel is visible. When closed, it
			// shows the show icon and hides the panel with inline visibility and display styles.
			if(m_bopened)
			{
				chImg.ImageUrl	= m_hideIcon;
				m_showDiv.Style.Add("visibility", "visible");
				m_showDiv.Style.Add("display", "block");
			}
			else
			{
				chImg.ImageUrl	= m_showIcon;
				m_showDiv.CssClass = "popdown_hidden";
				m_showDiv.Style.Add("visibility", "hidden");
				m_showDiv.Style.Add("display", "none");
			}

			chLink.CssClass = "rptHdrFont";
			m_showDiv.CssClass = m_divClass;
		
			chTitle.Attributes.Add("align", "left");
			
			chTitle.Controls.Add(chLink);
			chRow.Cells.Add(chTitle);
			m_outerTable.Rows.Add(chRow);
			// A negative count, which comes from an empty inner table, is shown as 0.
			if(count < 0)
				count = 0;
			// A titleResource key takes priority and is looked up through L10n; otherwise Title is
			// used as given. With showCounts, the count follows in parentheses, for example "Title
			// (3)".
			if(m_titleResId != null && m_titleResId.Length > 0)
			{
				if(m_bshowcount)
				{
					lcTitle.Text = "&nbsp;" + GetString(m_titleResId) + " (" + count.ToString() + ")";
				}
				else
				{
					lcTitle.Text = "&nbsp;" + GetString(m_titleResId);
				}
			}
			else
			{
				if(m_bshowcount)
				{
					lcTitle.Text = "&nbsp;" + m_titleText + " (" + count.ToString() + ")";
				}
				else
				{
					lcTitle.Text = "&nbsp;" + m_titleText;
				}
			}
			// titleAppend goes after the count.
			if(m_titleAppend.Length > 0)
				lcTitle.Text += m_titleAppend;
			chLink.Controls.Add(lcTitle);
			// The toggle script finds the panel by controlId, so its ID must be that name; it is also
			// given the icon's ID (controlId plus img) but leaves the icon as it is.
			m_showDiv.ID = m_controlid;
			chLink.NavigateUrl = "javascript:toggleGroup('" + m_controlid + "', '" + m_controlid + "img');";

			// The panel goes into the second row of the outer table, below the title row, and
			// holds the inner table followed by the footer.
			subCell.Controls.Add(m_showDiv);
			m_showDiv.Controls.Add(m_innerTable);
			m_showDiv.Controls.Add(m_showFooter);
			subRow.Cells.Add(subCell);
			m_outerTable.Rows.Add(subRow);
		}

		/// <summary>
		/// The control is assembled at render time, so every property and row must be set before
		/// this runs.
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			buildControl();
			m_outerTable.RenderControl(output);
		}
	}
}

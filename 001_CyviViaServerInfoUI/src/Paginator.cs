/*
 * Renders the first, previous, next and last image buttons for a paged list as raw HTML. Each
 * enabled button calls a client function paginatorGoPage(offset, limit). The constructor reads
 * paginatorstart and paginatoritems from the query string, and paginatorJavaScript emits the
 * paginatorGoPage function that reloads linkUrl with those same two parameters, so the page must
 * also write that script for the buttons to work. totalItems has to be set before rendering,
 * because every button state and lastVisibleRow compare against it. Item positions are 1-based.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Web;
using CyviVia.WebConsole.ClientComm;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	[DefaultProperty("Text"), 
		ToolboxData("<{0}:Paginator runat=server></{0}:Paginator>")]
		public class Paginator : WebControl
	{
		/// <summary>
		/// Each image array holds two URLs: index 0 is drawn when the button is enabled, index 1
		/// when it is disabled.
		/// </summary>
		private string[] m_firstPageImage = new string[2] {"",""};
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string[] firstPageImage
		{
			get
			{
				return m_firstPageImage;
			}
			set
			{
				m_firstPageImage = value;
			}
		}

		private string[] m_prevPageImage = new string[2] {"",""};
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string[] nextPageImage
		{
			get
			{
				return m_nextPageImage;
			}
			set
			{
				m_nextPageImage = value;
			}
		}

		private string[] m_nextPageImage = new string[2] {"",""};
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string[] prevPageImage
		{
			get
			{
				return m_prevPageImage;
			}
			set
			{
				m_prevPageImage = value;
			}
		}

		private string[] m_lastPageImage = new string[2] {"",""};
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string[] lastPageImage
		{
			get
			{
				return m_lastPageImage;
			}
			set
			{
				m_lastPageImage = value;
			}
		}

		private string m_url = "";
		[Bindable(true), Category("Appearance"), DefaultValue("")]
		public string linkUrl
		{
			get
			{
				return m_url;
			}
			set
			{
				m_url = value;
			}
		}
		/// <summary>
		/// Shared default page size, used to seed itemsPerPage.
		/// </summary>
		static private int m_defaultRowsPerPage = 20;
		/// <summary>
		/// 1-based position of the first item on the current page; the constructor overwrites it
		/// from the paginatorstart query value.
		/// </summary>
		private int m_startIndex = 1;
		[Bindable(true), Category("Appearance"), DefaultValue(1)]
		public int startItem
		{
			get
			{
				return m_startIndex;
			}
			set
			{
				m_startIndex = value;
			}
		}

		private int m_itemCount = 0;
		[Bindable(true), Category("Appearance"), DefaultValue(0)]
		public int totalItems
		{
			get
			{
				return m_itemCount;
			}
			set
			{
				m_itemCount = value;
			}
		}

		private int m_itemsPerPage = m_defaultRowsPerPage;
		[Bindable(true), Category("Appearance"), DefaultValue(20)]
		public int itemsPerPage
		{
			get
			{
				return m_itemsPerPage;
			}
			set
			{
				m_itemsPerPage = value;
			}
		}

		/// <summary>
		/// Last 1-based row shown on the current page, clamped to totalItems, and 0 when the start
		/// lies past the end. With start 1, 20 per page and 50 items, 21 &lt; 50, so it returns 20;
		/// with start 41, 61 &gt;= 50, so it returns 50.
		/// </summary>
		public int lastVisibleRow
		{
			get
			{
				if(m_startIndex > m_itemCount)
				{
					return 0;
				}
				if((m_startIndex + m_itemsPerPage) >= m_itemCount)
				{
					return m_itemCount;
				}
				return m_startIndex + m_itemsPerPage - 1;
			}
		}

		/// <summary>
		/// Reads the paging state from the request that paginatorGoPage produced. A missing or
		/// empty parameter leaves the field at its default, and a non-numeric paginatorstart falls
		/// back to 1. Only FormatException is caught, so a value too large for Int32 raises
		/// OverflowException out of the constructor.
		/// </summary>
		public Paginator(HttpRequest request,string url)
		{
			m_url = url;
			try
			{
				if(request.QueryString["paginatorstart"] != null && request.QueryString["paginatorstart"].Length > 0)
				{
					m_startIndex = Convert.ToInt32(request.QueryString["paginatorstart"]);
				}
			}
			catch(System.FormatException e)
			{
				m_startIndex = 1;
				Info.debugMessage("QUERY_STRING[paginatorstart] => " + request.QueryString["paginatorstart"] + " : " + e.Message);
			}
			try
			{
				if(request.QueryString["paginatoritems"] != null && request.QueryString["paginatoritems"].Length > 0)
				{
					m_itemsPerPage = Convert.ToInt32(request.QueryString["paginatoritems"]);
				}
			}
			catch(System.FormatException e)
			{
				m_itemCount = m_defaultRowsPerPage;
				Info.debugMessage("QUERY_STRING[paginatoritems] => " + request.QueryString["paginatoritems"] + " : " + e.Message);
			}
			Info.debugMessage("QUERY_STRING[paginatorstart] => " + request.QueryString["paginatorstart"] + "   QUERY_STRING[paginatoritems] => " + request.QueryString["paginatoritems"]);
		}

		protected string firstPageButton()
		{
			string ret = "";
			// Disabled when already at the first item; otherwise it jumps to offset 1 and keeps
			// the current page size.
			if(m_startIndex <= 1)
			{
				ret = "&nbsp;<img src=\"" + m_firstPageImage[1] + "\" class=imgbuttondisabled >";
			}
			else
			{
				ret = "&nbsp;<img src=\"" + m_firstPageImage[0] + "\" class=imgbuttonenabled OnClick=\"javascript:paginatorGoPage(1, " + m_itemsPerPage.ToString() + ");\">";
			}
			return ret;
		}

		protected string prevPageButton()
		{
			string ret = "";
			if(m_startIndex > 1)
			{
				// Steps back one page and clamps at 1: start 21 with 20 per page gives 1, and
				// start 15 gives -5, which becomes 1.
				int prev = m_startIndex - m_itemsPerPage;
				if(prev < 1)
				{
					prev = 1;
				}
				ret = "&nbsp;<img src=\"" + m_prevPageImage[0] + "\" class=imgbuttonenabled OnClick=\"javascript:paginatorGoPage(" + prev.ToString() + ", " + m_itemsPerPage.ToString() + ");\">";
			}
			else
			{
				ret = "&nbsp;<img src=\"" + m_prevPageImage[1] + "\" class=imgbuttondisabled >";
			}
			return ret;
		}

		protected string nextPageButton()
		{
			string ret = "";
			// Offset of the following page; a value beyond totalItems is reset to 0.
			int next = m_startIndex + m_itemsPerPage;
			if(next > m_itemCount)
			{
				next = 0;
			}
			// Enabled only when a whole page of itemsPerPage fits after that offset. With 50 items
			// and 20 per page, start 1 gives next 21, and 41 <= 50, so the button is enabled;
			// start 21 gives next 41, and 61 > 50, so it is disabled.
			if (next + m_itemsPerPage > m_itemCount)
			{
				ret = "&nbsp;<img src=\"" + m_nextPageImage[1] + "\" class=imgbuttondisabled >";
			}
			else
			{
				ret = "&nbsp;<img src=\"" + m_nextPageImage[0] + "\" class=imgbuttonenabled OnClick=\"javascript:paginatorGoPage(" + next.ToString() + ", " + m_itemsPerPage.ToString() + ");\">";
			}
			return ret;
		}

		protected string lastPageButton()
		{
			string ret = "";
			// The last-page offset is totalItems minus itemsPerPage, at least 1. For 50 items at
			// 20 per page that is 30, so from start 1 the button goes to offset 30, and it stays
			// enabled while start is below 30.
			int last = m_itemCount - m_itemsPerPage;
			if (last < 1)
			{
				last = 1;
			}
			if(m_startIndex < last  && (last + m_itemsPerPage <= m_itemCount))
			{
				ret = "&nbsp;<img src=\"" + m_lastPageImage[0] + "\" class=imgbuttonenabled OnClick=\"javascript:paginatorGoPage(" + last.ToString() + ", " + m_itemsPerPage.ToString() + ");\">";
			}
			else
			{
				ret = "&nbsp;<img src=\"" + m_lastPageImage[1] + "\" class=imgbuttondisabled >";
			}
			return ret;
		}

		public string paginatorJavaScript()
		{
			string ret = "\n<script language='javascript'>\n";
			ret += "\tfunction paginatorGoPage(offset,limit)\n";
			ret += "\t{\n";
			// Picks the separator for the appended parameters: & when linkUrl already has a query
			// string, ? otherwise. A ? at position 0 counts as absent because the test is > 0.
			if(m_url.IndexOf("?") > 0)
			{
				ret += "\t\turl = \"" + m_url + "&paginatorstart=\" + offset + \"&paginatoritems=\" + limit;\n";
			}
			else
			{
				ret += "\t\turl = \"" + m_url + "?paginatorstart=\" + offset + \"&paginatoritems=\" + limit;\n";
			}
			ret += "\t\twindow.location=url;\n";
			ret += "\t}\n";
			ret += "</script>\n";
			return(ret);
		}

		public override string ToString()
		{
			// Button HTML in first, previous, next, last order; Render writes exactly this, so the
			// script from paginatorJavaScript is not part of the control's output.
			return firstPageButton() + prevPageButton() + nextPageButton() + lastPageButton();
		}

		protected override void Render(HtmlTextWriter output)
		{
			output.Write(ToString());
		}
	}
}

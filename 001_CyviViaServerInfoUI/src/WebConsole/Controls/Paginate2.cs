using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyviVia.WebConsole.Controls
{
	/// <summary>
	/// Paging for a list: the page shows ItemsPerPage items from TOPIndex (both taken from the
	/// request's top and ipp values); the page sets total and DisplayCount.
	/// </summary>
	public class Paginate2 : WebControl
	{
		public const int DefaultItemsPerPage = 25;

		public int total = 0;
		public int DisplayCount = 0;

		static int Asked(string name, int dflt)
		{
			HttpRequest r = HttpContext.Current.Request;
			int v;
			return int.TryParse(r.Form[name] ?? r.QueryString[name], out v) && v >= 0 ? v : dflt;
		}

		public int ItemsPerPage
		{
			get { return Math.Max(1, Asked("ipp", DefaultItemsPerPage)); }
		}

		public int TOPIndex
		{
			get { return Asked("top", 0); }
		}

		protected override void Render(HtmlTextWriter writer)
		{
			int top = TOPIndex, ipp = ItemsPerPage;
			writer.Write("<div class=\"paginate\">");
			writer.Write(string.Format(CyviVia.WebConsole.Common.SecurePage.GetString("paginate2.items"),
				total == 0 ? 0 : top + 1, top + DisplayCount, total));
			if (top > 0)
				writer.Write(" <a href=\"" + HttpUtility.HtmlAttributeEncode(PagingUrl.With("top", Math.Max(0, top - ipp).ToString(), "ipp", ipp.ToString())) + "\">&lt;</a>");
			if (top + ipp < total)
				writer.Write(" <a href=\"" + HttpUtility.HtmlAttributeEncode(PagingUrl.With("top", (top + ipp).ToString(), "ipp", ipp.ToString())) + "\">&gt;</a>");
			writer.Write("</div>\n");
		}
	}
}

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyviVia.WebConsole.Controls
{
	/// <summary>The page's title bar: the title, its tip shown on hover and a link to the help topic.</summary>
	public class PageTitle : WebControl
	{
		public string title = string.Empty;
		public string helpTip = string.Empty;
		public string helpTopic = string.Empty;

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div class=\"pageHeader\"><table class=\"pageTitle\" width=\"100%\"><tr><td nowrap title=\"");
			writer.Write(HttpUtility.HtmlAttributeEncode(helpTip));
			writer.Write("\">");
			writer.Write(title);
			writer.Write("</td>");
			if (!string.IsNullOrEmpty(helpTopic))
				writer.Write("<td align=right><a href=\"" + HttpUtility.HtmlAttributeEncode(helpTopic) + "\" target=\"_blank\"><img src=\"img/help.gif\" border=0 width=12 height=15></a></td>");
			writer.Write("</tr></table></div>\n");
		}
	}
}

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyviVia.WebConsole.Controls
{
	/// <summary>The icon values a status message is shown with (the health states' numbers).</summary>
	public static class ErrorIcon
	{
		public const int Info = 1;
		public const int Warning = 3;
	}

	/// <summary>A message box: a failure (the default) or a success, with an optional longer text.</summary>
	public class ErrorCtrl : WebControl
	{
		public string Message = string.Empty;
		public string FullMessage = string.Empty;
		public bool Failed = true;

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div class=\"" + (Failed ? "errorMsg" : "infoMsg") + "\">");
			writer.Write("<img src=\"img/" + (Failed ? "health_critical.gif" : "health_normal.gif") + "\" width=16 height=16 align=absmiddle> ");
			writer.Write(Message);
			if (!string.IsNullOrEmpty(FullMessage))
				writer.Write("<br>" + FullMessage);
			writer.Write("</div>\n");
		}
	}
}

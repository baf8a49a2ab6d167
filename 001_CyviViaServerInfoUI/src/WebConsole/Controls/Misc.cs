using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace CyviVia.WebConsole.Controls
{
	/// <summary>A menu bar: its child controls in a row.</summary>
	public class Menu : WebControl
	{
		protected override HtmlTextWriterTag TagKey
		{
			get { return HtmlTextWriterTag.Div; }
		}

		public override string CssClass
		{
			get { return base.CssClass == string.Empty ? "menu" : base.CssClass; }
			set { base.CssClass = value; }
		}
	}

	/// <summary>A date field (yyyy-MM-dd); CurrentDate is the date posted, else today.</summary>
	public class Date : WebControl
	{
		public DateTime CurrentDate
		{
			get
			{
				DateTime d;
				string posted = HttpContext.Current.Request.Form[UniqueID];
				if (posted != null && DateTime.TryParseExact(posted.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
					return d;
				return DateTime.Today;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<input type=text size=10 class=queryItem name=\"" + UniqueID + "\" value=\"" + CurrentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"" + (Enabled ? "" : " disabled") + ">");
		}
	}

	/// <summary>The help link of a dialog.</summary>
	public class DialogHelp : WebControl
	{
		public string HelpTopic = string.Empty;

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<a class=help target=\"_blank\" href=\"" + HttpUtility.HtmlAttributeEncode(HelpTopic) + "\"><img src=\"img/help.gif\" border=0 width=12 height=15></a>");
		}
	}

	/// <summary>The hidden field that carries a page's request token.</summary>
	public class RequestValidationControl : HtmlInputHidden
	{
	}
}

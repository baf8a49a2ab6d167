using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.WebConsole.Common
{
	/// <summary>
	/// Base page of the web console. On load it sets the page's properties, then hands a GET to
	/// OnRequest and a POST to OnPostBack. An exception from either is logged and its message
	/// rendered in place of the page.
	/// </summary>
	public class WebConsolePage : Page
	{
		private string m_failure;

		/// <summary>
		/// The session's dictionary: the core's ConnectionString, IsOracle and the console Language.
		/// </summary>
		public HybridDictionary Dictionary
		{
			get
			{
				HybridDictionary d = Session["Dictionary"] as HybridDictionary;
				if (d == null)
				{
					d = new HybridDictionary();
					d["ConnectionString"] = CyviViaDatabase.CurrentConnectionString ?? string.Empty;
					d["IsOracle"] = false;
					d["Language"] = Request.QueryString["ln"] != null && Request.QueryString["ln"].Length == 3 ? Request.QueryString["ln"] : "ENU";
					Session["Dictionary"] = d;
				}
				return d;
			}
		}

		/// <summary>How many one-time request tokens a render of the page hands out.</summary>
		protected virtual int NumberOfCSRFTokensNeeded()
		{
			return 0;
		}

		protected virtual void SetPageProperties()
		{
		}

		protected virtual void OnRequest()
		{
		}

		protected virtual void OnPostBack()
		{
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				SetPageProperties();
				if (IsPostBack)
					OnPostBack();
				else
					OnRequest();
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				RollingLog.Log("{0}: {1}", Request.Path, ex.ToString());
				m_failure = ex.Message;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (m_failure == null)
			{
				base.Render(writer);
				return;
			}
			writer.Write("<html><head><link rel=\"stylesheet\" href=\"css/serverinfo.css\"></head><body><div class=\"pageFailure\">");
			writer.Write(HttpUtility.HtmlEncode(m_failure));
			writer.Write("</div></body></html>");
		}
	}
}

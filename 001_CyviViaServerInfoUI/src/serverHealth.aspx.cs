/*
 * Shows the server health summary through the waiting-page base class, and supplies the large
 * health icon that the page markup uses.
 */
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CyviVia.ServerInfo.UI
{
	public class serverHealth : serverWaitingPage
	{
        /// <summary>
        /// Maps ServerHealth to an icon tag: 3 gives the warning icon and 4 the critical icon. Any
        /// other value, 2 included and for example 0, gives the normal icon.
        /// </summary>
        public string getLargeHealthIcon()
        {
            string sIcon = "&nbsp;";
            switch (this.ServerHealth)
            {
                case 3:
                    sIcon = "<img src=\"img/health_warning.gif\" class=\"healthIcon\">";
                    break;
                case 4:
                    sIcon = "<img src=\"img/health_critical.gif\" class=\"healthIcon\">";
                    break;
                default:
                case 2:
                    sIcon = "<img src=\"img/health_normal.gif\" class=\"healthIcon\">";
                    break;
            }
            return sIcon;
        }

		protected override void SetPageProperties()
		{
			base.SetPageProperties ();
		}

		protected override void OnRequest()
		{
			// The first request in a session finds no HealthQD entry and sets QueryDevice to 0;
			// storing "1" makes every later request set it to 1.
			this.QueryDevice = this.Session["HealthQD"] == null ? 0 : System.Convert.ToInt32(this.Session["HealthQD"].ToString());
			this.Session["HealthQD"] = "1";	// subsequent requests are not query device

			base.OnRequest();

			pageInit();
		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
		}

		public void pageInit()
		{
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			base.OnInit(e);
		}
		
		// <summary>
		// Required method for Designer support - do not modify
		// the contents of this method with the code editor.
		// </summary>
		private void InitializeComponent()
		{

		}
		#endregion
	}
}

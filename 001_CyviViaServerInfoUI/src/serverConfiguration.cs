namespace CyviVia.ServerInfo.UI
{
	using System;
	using System.Web.UI.WebControls;
	using System.Text;
	using CyviVia.WebConsole.Controls;
	using System.ServiceProcess;
	using Microsoft.Win32;
	using System.Data;
	/// <summary>
	///  Configuration Info page
	/// </summary>
	public class serverConfiguration : MonitorPage
	{
		/// <summary>
		/// Does nothing; OnRequest and OnPostBack both call it after their base handlers.
		/// </summary>
		public void pageInit()
		{
		}

        protected override void OnRequest()
        {
            debugMessage("serverMemory() OnRequest()");
            base.OnRequest();
            pageInit();
        }
        
        protected override void OnPostBack()
        {
            debugMessage("serverMemory() OnPostBack()");
            base.OnPostBack();
            pageInit();
        }
        /***************************************************************************/
        /// <summary>
        /// creates and returns the page title help.
        /// </summary>
        /// <returns></returns>
        public string createPageTitleHelp()
        {
            string sHelp = SecurePage.GetString("pagetitle.config.tip");
            return pageTitleHelp("config", sHelp);
        }
		#region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit.
        /// </summary>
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

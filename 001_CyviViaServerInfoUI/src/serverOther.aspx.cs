namespace CyviVia.ServerInfo.UI
{
	using System;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// Summary description for serverOther.
	/// </summary>
	public class serverOther : MonitorPage
	{
		#region Web Form Designer generated code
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
		/// <summary>
		/// The page has no data of its own to load.
		/// </summary>
		public void pageInit()
		{
		}

		/// <summary>
		/// The base request handling runs before pageInit.
		/// </summary>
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

		/// <summary>
		/// Builds the page-title help for the "other" page from the "pagetitle.other.tip" resource
		/// string.
		/// </summary>
		public string createPageTitleHelp()
		{
			string sTip = SecurePage.GetString("pagetitle.other.tip");
			return this.pageTitleHelp("other", sTip);
		}
	}
}

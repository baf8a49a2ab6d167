using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using CyviVia.ServerInfo.Business;

namespace ServerInfo{
	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;


		/// <summary>
		/// The constructor only builds the designer container.
		/// </summary>
		public Global(){
			InitializeComponent();
		}	

		/// <summary>
		/// Every application and session handler here is empty; this class adds no startup, request
		/// or error behaviour.
		/// </summary>
		protected void Application_Start(Object sender, EventArgs e)
		{
		}
 
		protected void Session_Start(Object sender, EventArgs e)
		{
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
		}

		protected void Session_End(Object sender, EventArgs e)
		{

		}

		protected void Application_End(Object sender, EventArgs e)
		{

		}

		#region Web Form Designer generated code
        #pragma warning disable 1591 // comment warn

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent(){    
			this.components = new System.ComponentModel.Container();
		}

		#endregion
	}
}

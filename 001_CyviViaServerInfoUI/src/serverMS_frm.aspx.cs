/*
 * Supplies the query values cidn, m and view, plus a frame border setting based on the browser, to
 * the page markup. On load it sets the _title literal to a localized HTML title element chosen by
 * view.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for serverMS_frm.
	/// </summary>
	public class serverMS_frm : System.Web.UI.Page
	{
        #region Declarations
		//Protected Declarations
        protected System.Web.UI.WebControls.Literal _title;

		//Public Property Declarations
        //string cidn
        public string cidn
        {
            // Returns the cidn query value, or an empty string when absent.
            get
            { 
                if (Request.QueryString["cidn"] != null)
                {
                    return Request.QueryString["cidn"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        
        //string m
        public string m
        {
            get
            {
                if (Request.QueryString["m"] != null)
                {
                    return Request.QueryString["m"].ToString();
                }
                else
                {
                    return string.Empty;
                }                    
            }
        }

        //string view
        public string view
        {
            get
            {
                if (Request.QueryString["view"] != null)
                {
                    return Request.QueryString["view"].ToString();
                }
                else
                {
                    return string.Empty;
                }                    
            }
        }

        //string FrameBorder
        public string FrameBorder
        {
            // Returns "0" when the User-Agent header contains "MSIE" and "1" otherwise. A request
            // without that header also gets "1", because of the null check.
            get
            {
                string retVal="1";
                string userAgent = Request.ServerVariables["HTTP_USER_AGENT"];
                if (userAgent != null && userAgent.IndexOf("MSIE")>=0)
                {
                    retVal="0";
                }
                return retVal;
            }
        }

        #endregion

        #region Methods
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad (e);
            // Runs after base.OnLoad, so the title text is in place before rendering.
            Localization();
        }

        private void Localization()
        {
            // Only "array" and "physical" set a title. Any other view, including an empty one,
            // leaves _title with its markup default.
            if (view == "array")
            {
                // The literal receives the complete title element, so its Text replaces the whole
                // tag and not just the inner words.
                _title.Text = "<title>" + CyviVia.ServerInfo.Business.L10n.GetString("nav.Raid.arrayView") + "</title>";
            }
            else if (view == "physical")
            {
                _title.Text = "<title>" + CyviVia.ServerInfo.Business.L10n.GetString("nav.Raid.physicalView") + "</title>";
            }  
        }
        #endregion

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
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

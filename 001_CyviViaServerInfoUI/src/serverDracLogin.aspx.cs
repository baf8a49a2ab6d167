/*
 * Lists the user accounts of a remote access controller and passes add, change and delete requests
 * for them to the "/DRAC/users" provider. On the first request, dracAction "add" or "change" shows
 * the login form, and any other value starts the users job. On postback, a "checkproviderdata"
 * poll builds the list once CheckJob returns a document. Otherwise the form values are sent
 * through SendValues; after that, a delete reloads the list, a change closes the window, and an
 * add reloads the opener and then closes. If the provider reports an error, the error message is
 * shown in place of the list.
 */
using System;
using System.Data;
using System.Text;
using System.Web;

namespace CyviVia.ServerInfo.UI
{
	using CyviVia.WebConsole;

	using CyviVia.ManagementSuite;
	using CyviVia.WebConsole.ClientComm;
	using CyviVia.WebConsole.Common;
	using System.ComponentModel;
	using CyviVia.WebConsole.Utils;
	using System.Xml;

	/// <summary>
	/// Summary description for serverDracLogin.
	/// </summary>
	public class serverDracLogin : serverWaitingPage
	{
		#region Decendents of the Page object
		protected System.Web.UI.HtmlControls.HtmlInputHidden _operation;
		protected CyviVia.WebConsole.Controls.PageTitle pagetitle = new CyviVia.WebConsole.Controls.PageTitle();
		protected CyviVia.WebConsole.Controls.LDListHeader _ListHdr;
		protected CyviVia.WebConsole.Controls.ErrorCtrl error1;
		#endregion

		#region Decendents of the Div object
		protected System.Web.UI.HtmlControls.HtmlGenericControl loginDiv = new System.Web.UI.HtmlControls.HtmlGenericControl();
		#endregion

		#region Decendents of the Textbox object
		protected System.Web.UI.HtmlControls.HtmlInputText dracUserNameVisible = new System.Web.UI.HtmlControls.HtmlInputText();
		#endregion

		#region Declaration Section
		private StringBuilder sbElements = new StringBuilder();
		/// <summary>
		/// Script for the window's load handler, set by OnRequest and OnPostBack to disable the
		/// name field or close the window.
		/// </summary>
		private	string m_windowOnLoadAction = "";
		protected string m_userLimitHint = String.Empty;

		protected string m_statusBar = String.Empty;
		XmlDocument m_ProviderDoc = null;
		#endregion

		#region Page Properties
		public string cidn
		{
			get
			{
				if( Request.QueryString["cidn"] != null )
				{
					return Request.QueryString["cidn"].ToString();
				}
				return String.Empty;
			}
		}

		public string m
		{
			get
			{
				if( Request.QueryString["m"] != null )
				{
					return Request.QueryString["m"].ToString();
				}
				return String.Empty;
			}
		}

		public string Operation
		{
			get
			{
				if( Request.Form["_operation"] != null)
				{
					return Request.Form["_operation"].ToString();
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// The query string value wins over the form field of the same name; the result is empty
		/// when neither is present.
		/// </summary>
		public string action
		{
			get
			{
				if( Request.QueryString["dracAction"] != null)
				{
					return Request.QueryString["dracAction"].ToString();
				}
				if( Request.Form["dracAction"] != null)
				{
					return Request.Form["dracAction"].ToString();
				}
				return String.Empty;
			}
		}

		public string userName
		{
			get
			{
				if( Request.QueryString["dracUserName"] != null)
				{
					return Request.QueryString["dracUserName"].ToString();
				}
				if( Request.Form["dracUserName"] != null)
				{
					return Request.Form["dracUserName"].ToString();
				}
				return String.Empty;
			}
		}

		public string userId
		{
			get
			{
				if( Request.Form["dracUserId"] != null)
				{
					return Request.Form["dracUserId"].ToString();
				}
				return String.Empty;
			}
		}

		public string password
		{
			get
			{
				if( Request.Form["dracPassword"] != null)
				{
					return Request.Form["dracPassword"].ToString();
				}
				return String.Empty;
			}
		}

		public string userLimitHint
		{
			get
			{
				return m_userLimitHint;
			}
		}

		public string windowOnLoadAction
		{
			get
			{
				return m_windowOnLoadAction;
			}
		}

		/// <summary>
		/// Always returns the same progress image tag.
		/// </summary>
		public string statusBar
		{
			get
			{
				return "<img src=\"img/fw_ProgressMeter.gif\" border=0>";
			}
		}
		#endregion

		#region Support funcs
		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}
		#endregion

		#region Html generation Funcs
		protected void renderUserData()
		{
			// Each RAC_users element is one account. Its username child and index attribute are
			// read without null checks, so both must be present.
			XmlNodeList userNodes = m_ProviderDoc.GetElementsByTagName("RAC_users");
			string user, index;

			for ( int i = 0; i < userNodes.Count; i++ )
			{
				XmlNode userNode = userNodes[i];

				user = userNode.SelectSingleNode("username").InnerText;
				index = userNode.Attributes["index"].InnerText;

				sbElements.Append("<tr>");
				// The first cell shows the 1-based row number and carries the account index as id
				// and the name as value. The second cell's id joins index and name, so index "3"
				// and name "admin" give id "3_admin".
				sbElements.AppendFormat("<td class=itemNot nowrap id=\"{0}\" value=\"{1}\">{2}</td>", HttpUtility.HtmlEncode(index), HttpUtility.HtmlEncode(user), i+1 );
				sbElements.AppendFormat("<td class=listItem nowrap id=\"{0}_{1}\" value=\"{1}\">{1}</td>", HttpUtility.HtmlEncode(index), HttpUtility.HtmlEncode(user) );
				sbElements.Append("</tr>\n");
			}

			// A spacer row and the user limit hint row always follow the accounts, even when there
			// are none.
			sbElements.Append("<tr><td></td><td>&nbsp;</td></tr>\n");
			sbElements.AppendFormat("<tr><td></td><td>{0}</td></tr>\n", userLimitHint);

		}
		#endregion

		#region PageInit
		private void pageInit()
		{
			pagetitle.title = SecurePage.GetString("pagetitle.users.drac");
			pagetitle.helpTip = SecurePage.GetString("pagetitle.users.drac.tip");
			
			// NOTE: this is a single static string, so there is no need for a message template
			m_userLimitHint = SecurePage.GetString("drac.login.userLimit");

			// Without a provider document, only the title and hint are set and no list is built.
			if ( m_ProviderDoc != null )
			{
				if ( displayErrorsInLogIfAny() == false )
				{
					_ListHdr.Sortable = false;
					_ListHdr.AddColumn("index", "&nbsp; ");
					_ListHdr.AddColumn("user", SecurePage.GetString("drac.log.user") );

					// This runs after m_userLimitHint is set above, because renderUserData writes
					// that hint into its last row.
					renderUserData();
				}
			}
		}

		/// <summary>
		/// Returns true and shows the error control when the first RAC_users element has an
		/// errorMessage child; other elements are not checked.
		/// </summary>
		private bool displayErrorsInLogIfAny()
		{
			XmlNodeList nodes = m_ProviderDoc.GetElementsByTagName("RAC_users");

			if ( nodes != null && nodes.Count > 0 )
			{
				XmlNode node = nodes[0];

				if ( node.SelectSingleNode("errorMessage") != null )
				{
					error1.Message = node.SelectSingleNode("errorMessage").InnerText;
					error1.Visible = true;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Writes the rows built by renderUserData straight into the response; the output is empty
		/// when no list was rendered.
		/// </summary>
		public void WriteListRows()
		{
			Response.Write( sbElements.ToString() );
		}
		#endregion

		#region Localization Funcs

		public string createPageTitleHelp()
		{
			string tip = SecurePage.GetString("pagetitle.users.drac.tip");
			return pageTitleHelp( "users.drac", tip );
		}
		#endregion

		#region Provider Start 

		protected void startJob()
		{
			Waiting_RefreshInterval = 2000;	//2 seconds
			Waiting_StartJob("/DRAC/users");
		}
		#endregion

		#region Page Overrides

		protected override void OnRequest()
		{
			base.OnRequest();

			// Spoof up some title and headers just for tracking 
			pagetitle.title = SecurePage.GetString("pagetitle.users.drac");
			pagetitle.helpTip = SecurePage.GetString("pagetitle.users.drac.tip");

			loginDiv.Visible = false;

			// A change opens the form with the user name field disabled on load, and an add opens
			// it editable. Neither starts a job on this request.
			if( action == "change" )
			{
				loginDiv.Visible = true;
				m_windowOnLoadAction = "disableElement( 'dracUserNameVisible', true );";
			}
			else if( action == "add" )
			{				
				loginDiv.Visible = true;
			}
			else
			{
				startJob();
			}
		}

		protected void CheckLocalJob()
		{
			m_ProviderDoc = CheckJob();
			if(m_ProviderDoc != null)
				pageInit();
			else
			{
				pagetitle.title = SecurePage.GetString("pagetitle.users.drac");
				pagetitle.helpTip = SecurePage.GetString("pagetitle.users.drac.tip");
			}

		}

		protected override void OnPostBack()
		{
			base.OnPostBack();
			// The other branches run only when this postback is not a provider poll, so a poll
			// never resends account changes.
			if( (Waiting_JobExists) && ( Operation == "checkproviderdata" ) )
			{
				CheckLocalJob();
			}
		
			// Execute jobs lower than these statements to keep data secure!!!

			// Job Requests must be committed here because server is rendered from viewstate 
			// we have to submit the request after displaying confirmation for main window
			else if ( action == "delete" )
			{
				SendValues();
				// After a delete, the job is restarted so the list is rebuilt from fresh provider
				// data.
				startJob();
			}
			else if ( action == "change" )
			{
				SendValues();
				m_windowOnLoadAction = "window.close();";
			}
			else if ( action == "add" )
			{
				SendValues();
				// cidn and m are escaped before going into the opener's reload URL, so each stays
				// a single query value.
				m_windowOnLoadAction = "self.opener.location.replace( 'serverDracLogin.aspx?cidn=" + Uri.EscapeDataString(cidn) + "&m=" + Uri.EscapeDataString(m) + "' );   window.close();";
			}
		}
		#endregion

		#region Send Values to Provider - Used for management and (web) security reasons

		/// <summary>
		/// Builds an "&amp;"-joined query of only the non-empty fields, e.g.
		/// "user=a&amp;action=delete&amp;index=3". Request-supplied values are escaped, so an "&amp;" or "="
		/// inside a password or name stays within its field.
		/// </summary>
		public void SendValues()
		{
			string attributeString = "";
			
			// Points the shell at the users provider before the values are set on it.
			pShell.ChangeProvider("/DRAC/users", false);

			attributeString += (userName == String.Empty) ? "" : String.Format("user={0}&", Uri.EscapeDataString(userName) );
			attributeString += (password == String.Empty) ? "" : String.Format("password={0}&", Uri.EscapeDataString(password) );
			attributeString += (action == String.Empty) ? "" : String.Format("action={0}&", action );
			attributeString += (userId == String.Empty) ? "" : String.Format("index={0}", Uri.EscapeDataString(userId) );
			// Removes the separator left when index was not included, so "action=add&" becomes
			// "action=add".
			if ( attributeString.EndsWith("&") )
				attributeString = attributeString.Substring( 0, attributeString.Length-1);

			pShell.setProviderValues( attributeString, true );

		}
		#endregion

		#region Error Suppression
		/// <summary>
		/// Empty override with no call to base.OnInit, so no base-class initialisation runs through
		/// this method.
		/// </summary>
		protected override void OnInit( EventArgs e )
		{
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

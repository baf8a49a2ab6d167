using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Common;
using CyviVia.WebConsole.Utils;
using CyviVia.WebConsole.Controls;

namespace CyviVia.ServerInfo.UI
{
	/// <summary>
	/// Summary description for server_mainhdr.
	/// </summary>
	public class server_mainhdr : MonitorPage
	{
		/// <summary>
		/// Defaults stand unless the skin file supplies header values.
		/// </summary>
		private string m_sHeaderImage="hdr_ldsm";
		private string m_sHeaderColor="#A4BDA7";
    
		public string HeaderImage
		{
			get
			{
				return m_sHeaderImage;
			}
		}

		public string HeaderColor
		{
			get
			{
				return m_sHeaderColor;
			}
		}

		/// <summary>
		/// Always empty.
		/// </summary>
		public string LDSMURL
		{
			get
			{
				return string.Empty;
			}
		}

		public string HelpTopic
		{
			get
			{
				return "hlp_cyvivia_server_manager";
			}
		}

		public string BaseHelpURL
		{
			get
			{
				return String.Format(L10n.GetString("HelpCenter.BaseURL"), "");
			}
		}

		override protected void SetPageProperties()
		{
			base.SetPageProperties();
		}

		override protected int NumberOfCSRFTokensNeeded() {
            return 1;
        }

		override protected void OnRequest() 
		{
			base.OnRequest();
			// An empty ServerId maps to 0; a non-numeric one makes Convert.ToInt32 throw
			// FormatException.
			if(ServerId == "")
				Skinner.SetServerId(0);
			else
				Skinner.SetServerId(Convert.ToInt32(ServerId));
			DisplayHeader();
		}
		
		/// <summary>
		/// displays the image of the header
		/// </summary>
		private void DisplayHeader()
		{
			//---------------------------------------------------
			// Default to the skinning file specified in the URL
			//---------------------------------------------------
			string _rootStr;
			// The skin file name comes from the root query value and defaults to ldms.root.
			if(Request.QueryString["root"] == null)
				_rootStr = "ldms.root";
			else
				_rootStr = Request.QueryString["root"].ToString();

			string _sRootFileName;
			// The trailing separator makes the prefix check exact. A resolved path in a sibling
			// folder such as "xml2" fails it and falls back to ldms.root.
			string _sRootDir = System.IO.Path.GetFullPath(Server.MapPath("xml")).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			_sRootFileName = System.IO.Path.GetFullPath(Server.MapPath("xml\\" + _rootStr));
			if(!_sRootFileName.StartsWith(_sRootDir, StringComparison.OrdinalIgnoreCase))
				_sRootFileName = System.IO.Path.Combine(_sRootDir, "ldms.root");
			XmlDocument _xmlRootDoc = new XmlDocument();
			// A null resolver stops the document from fetching external DTDs or entities.
			_xmlRootDoc.XmlResolver = null;
			// Load is outside the try blocks, so a missing or malformed file fails the request.
			_xmlRootDoc.Load(_sRootFileName);

			//-----------------------------------
			// Query the skinning file for header
			//-----------------------------------
			try
			{
				// Any exception here leaves the defaults, or the values already set, in place.
				XmlNode _node = _xmlRootDoc.SelectSingleNode(@"nav/skinning/serverinfo/header");
				m_sHeaderImage = GetAttribute(_node, "image");
				m_sHeaderColor = GetAttribute(_node, "bgcolor");
			}
			catch	//There is no serverinfo sub element or header element (it's ok)
			{
			}

			//----------------------
			// Old Header definition from the portal file
			//----------------------
			try
			{
				XmlElement _element = _xmlRootDoc.DocumentElement;
				// The old hdrGraphic applies only when no image came from the skin section and the
				// root element has no header attribute.
				if(m_sHeaderImage == string.Empty && 
					GetAttribute(_element, "header") == string.Empty)
				{
					string _headerImage = GetAttribute(_element, "hdrGraphic");
					if(_headerImage != string.Empty)
						m_sHeaderImage = _headerImage;
				}
				if(m_sHeaderColor == string.Empty)
				{
					string _bgcolor = GetAttribute(_element, "hdrBGColor");
					if(_bgcolor != string.Empty)
						m_sHeaderColor = _bgcolor;
				}
			}
			catch	//There is no serverinfo sub element or header element (it's ok)
			{
			}
		}

		#region Web Form Designer generated code
        #pragma warning disable 1591 // comment warn

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///  Required method for Designer support - do not modify
		///  the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		#endregion
	}

}

/*
 * Builds the list of child entries for one group of the server-information navigation tree.
 * OnRequest sets up a NavigationTree from the page's monitoring properties and the query string.
 * It then finds the group whose Id equals ItemID, in either the hierarchical or the categorized
 * document, and appends one table row per child. Each row carries the child's doc, queryString,
 * name and ID attributes plus an icon. RenderList writes the collected markup straight to the
 * response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Collections;
using System.Text;
using CyviVia.ServerInfo.Business;
using CyviVia.WebConsole.Controls;
using CyviVia.WebConsole.Utils;
using CyviVia.ManagementSuite.Database;
using CyviVia.WebConsole.Common;

using System.Security.Cryptography;
using CyviVia.DataServices;

namespace CyviVia.ServerInfo.UI
{
	public partial class serverInfo_list : MonitorPage
	{
        public string ComputerIDN
        {
            get
            {
                if (Request.QueryString["cidn"] != null)
                {
                    return Request.QueryString["cidn"].ToString();
                }
                return string.Empty;
            }
        }

        public string ComputerName
        {
            get
            {
                if (Request.QueryString["m"] != null)
                {
                    return Request.QueryString["m"].ToString();
                }
                return string.Empty;
            }
        }

        public string GroupID
        {
            get
            {
                if (Request.QueryString["gid"] != null)
                {
                    return Request.QueryString["gid"].ToString();
                }

                return "-1";
            }
        }

        public string UUniqueID
        {
            get
            {
                if (Request.QueryString["UID"] != null)
                {
                    return Request.QueryString["UID"].ToString();
                }

                return "";
            }
        }

		/// <summary>
		/// Defaults to -1 rather than to an empty string. The lookup in OnRequest therefore runs
		/// even without an itemid parameter, and is skipped only when itemid is given with an empty
		/// value.
		/// </summary>
		public string ItemID
		{
			get
			{
				if (Request.QueryString["itemid"] != null)
				{
					return Request.QueryString["itemid"].ToString();
				}
				
				return "-1";
			}
		}

		public string TreeFile
		{
			get
			{
				if (Request.QueryString["tree"] != null)
				{
					// Only the file-name part is kept, so a value such as a/b/x.xml becomes x.xml.
					// That name is then looked up under the xml folder of the agent skin.
					return System.IO.Path.GetFileName(Request.QueryString["tree"].ToString());
				}

				return "serverinfo_tree.xml";
			}
		}

        public string ShowType
        {
            get
            {
                if (Request.QueryString["showtype"] != null)
                {
                    return Request.QueryString["showtype"].ToString();
                }

                return "";
            }
        }
        /// <summary>
        /// Only the exact value cat selects the categorized view. Any other value, including a
        /// missing parameter, gives tree.
        /// </summary>
        public string TreeType
        {
            get
            {
                if (Request.QueryString["treetype"] == "cat")
                {
                    return "cat";
                }
                else
                {
                    return "tree";
                }
            }
        }
        protected CyviVia.WebConsole.Controls.PageTitle pt1 = new PageTitle();

        private StringBuilder sbElements = new StringBuilder();

        protected override void OnRequest()
		{
			base.OnRequest();

            if (this.ItemID != string.Empty)
            {
                CyviVia.ServerInfo.Business.NavigationTree nt = new NavigationTree(m_Info);
                nt.HWMonitoringType = this.HWMonitoringType;
                nt.HWServerType = this.HWServerType;
                nt.OSType = this.OSType;
                nt.ServerId = this.ServerId;
                nt.ServerName = this.ServerName;
                // A showtype parameter sets the show type first, but the Global assignment below
                // replaces it when cidn is empty or 0.
                if (ShowType != "")
                    nt.HWShowType = ShowType;
                if (ComputerIDN == "" || ComputerIDN == "0")
                    nt.HWShowType = "Global";
                // The definition file is resolved inside the skin for this server's ID, and the
                // list of *.tree files from Skinner is assigned to TreeModFileList.
                nt.TreeDefFilePath = Server.MapPath(Skinner.GetAgentSkinPath(Convert.ToInt32(ServerId), "xml/" + TreeFile));
                nt.TreeModFileList = Skinner.GetAgentFileList("xml/*.tree");
                nt.KeepBranchId = this.ItemID;
                // The image list is indexed below by each child's numeric Type attribute.
                ArrayList icons = nt.GetImageList();
                // Matches a Group element at any depth below the document element whose Id
                // attribute equals ItemID.
                string xPath = string.Format("descendant::Group[attribute::Id='{0}']", this.ItemID);
                XmlNode xnScreen = null;
                if (TreeType == "tree")
                    xnScreen = nt.GetDocument().DocumentElement.SelectSingleNode(xPath);
                else
                    xnScreen = nt.GetCategories().DocumentElement.SelectSingleNode(xPath);

                if (xnScreen != null)
                {
                    pt1.title = GetAttribute(xnScreen, "Name");
                    pt1.helpTip = L10n.GetString("serverInfo_list.helpTip");

                    if (xnScreen.HasChildNodes == true)
                    {
                        // Walks the direct children only; grandchildren are not listed.
                        for (XmlNode child = xnScreen.FirstChild; child != null; child = child.NextSibling)
                        {
                            string strName = GetAttribute(child, "Name");
                            int nType = Convert.ToInt32(GetAttribute(child, "Type"));
                            string strId = GetAttribute(child, "Id");
                            // With Id n1 and UID 7 the ID becomes n1_7. Without a UID it is n1_,
                            // and trimming the trailing underscores gives n1.
                            string uId = strId + "_" + this.UUniqueID;
                            if (uId.EndsWith("_"))
                                uId = (uId.TrimEnd(new char[] { '_' }));
                            string strAction = GetAttribute(child, "doc");
                            string qsDoc = GetAttribute(child, "queryString");

                            // Placeholder 3 is used twice: once as the name attribute and once as
                            // the visible cell text.
                            sbElements.AppendFormat("<tr><td class=itemNot doc=\"{0}\" queryString=\"{1}\" name=\"{3}\" UID=\"{4}\" id=\"{5}\"><img src=\"{2}\" border=0 width=18 height=18 align=absmiddle hspace=3>{3}</td></tr>\n",
                                                    new object[] { strAction, qsDoc, icons[nType], strName, HttpUtility.HtmlAttributeEncode(uId), strId });
                        }

                    }
                }
            }
		}

		public void RenderList()
		{
            // The buffer is written to the response directly instead of being returned, so the
            // markup must call this at the point where the rows belong.
            this.Response.Write(sbElements);
		}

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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
	}
}

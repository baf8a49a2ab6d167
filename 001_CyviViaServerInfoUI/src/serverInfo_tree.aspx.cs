/*
 * Builds the navigation tree shown beside the server-information pages. OnRequest sets up a
 * NavigationTree from the page's monitoring properties and the query string. It gives the tree
 * control the image list and either the hierarchical or the categorized document. It shows the
 * view-switch element only when the tree definition declares categories. SetPageProperties sets
 * the required role to ADMIN|SKU for the hardware configuration tree.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;

using System.Xml;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace CyviVia.ServerInfo.UI
{
	using System.Web;
	using CyviVia.ServerInfo.Business;
	using CyviVia.WebConsole.Controls;

    public partial class serverInfo_tree : MonitorPage
    {
        protected CyviVia.WebConsole.Controls.Tree tree1 = new CyviVia.WebConsole.Controls.Tree();
        protected System.Web.UI.HtmlControls.HtmlGenericControl m_treeswitchdiv;

        /// <summary>
        /// The initial selection, returned by SelectedID.
        /// </summary>
        private string m_selectedId = "SY_summary";

        protected override void SetPageProperties()
        {
            base.SetPageProperties();
            // The name is lower-cased before the comparison, so any casing of
            // hardwareconfig_tree.xml requires the ADMIN|SKU role.
            if (TreeFile.ToLower() == "hardwareconfig_tree.xml")
                RBARole = "ADMIN|SKU";
        }

        public string SelectedID
        {
            get
            {
                return m_selectedId;
            }
        }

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

        /// <summary>
        /// Labels the switch with the view the user is not on: the categorized view offers the
        /// hierarchical one, and the hierarchical view offers the categorized one.
        /// </summary>
        public string switchTreeTypeString
        {
            get
            {
                if (TreeType == "cat")
                {
                    return GetL10nString("treeview.switchtohierarchical");
                }
                else
                {
                    return GetL10nString("treeview.switchtocategorized");
                }
            }
        }

        public string TreeFile
        {
            get
            {
                if (Request.QueryString["tree"] != null)
                {
                    // Only the file-name part of the parameter is kept before it is used in the
                    // skin path.
                    return System.IO.Path.GetFileName(Request.QueryString["tree"].ToString());
                }
                return "serverinfo_tree.xml";
            }
        }

		protected override int NumberOfCSRFTokensNeeded()
		{
			return 1;
		}

		protected override void OnRequest()
		{
			base.OnRequest();
            // Hidden by default; it is made visible below only when categories are defined.
            m_treeswitchdiv.Visible = false;
            CyviVia.ServerInfo.Business.NavigationTree nt = new NavigationTree(m_Info);
            nt.HWServerType = this.HWServerType;
            nt.HWMonitoringType = this.HWMonitoringType;
            // Without cidn the tree is built with the Global show type.
            if (ComputerIDN == "")
                nt.HWShowType = "Global";
            nt.RTInvMon = RTInvMon;
            nt.OSType = this.OSType;
            nt.ServerId = this.ServerId;
            nt.ServerName = this.ServerName;
            nt.TreeDefFilePath = Server.MapPath(Skinner.GetAgentSkinPath(Convert.ToInt32(ServerId), "xml/" + TreeFile));
            nt.TreeModFileList = Skinner.GetAgentFileList("xml/*.tree");
            tree1.ImageList = nt.GetImageList();
            // This page keeps a fixed branch ID, whereas the list page keeps the branch of the
            // selected item.
            nt.KeepBranchId = "ServerInfo_Tree";
            if (TreeType == "tree")
                tree1.TreeDocument = nt.GetDocument();
            else
                tree1.TreeDocument = nt.GetCategories();
            // The category nodes are read from the tree definition document after the view
            // document has been built. At least one category makes the switch visible.
            XmlNodeList categories = nt.TreeDefDoc.DocumentElement.SelectNodes("//categories/category");
            if (categories != null && categories.Count > 0)
                m_treeswitchdiv.Visible = true;
        }
    }
}

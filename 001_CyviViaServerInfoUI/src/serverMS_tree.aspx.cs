/*
 * Builds a navigation tree of storage items from the provider's "/DRAC/tree" response, using the
 * view from the query string. OnRequest queries the provider synchronously through getTreeXML and
 * finds the storageTree element. AddGroups and AddItem then copy every nested "node" element into
 * a new document of Group elements under a Groups root. That document and a fixed list of five
 * icon paths go to the tree control. When the provider returns a missing or empty storageTree, the
 * error control shows a message that depends on whether the view is "physical".
 */
namespace CyviVia.ServerInfo.UI
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using CyviVia.WebConsole.Controls;
    using System.Xml;

    /// <summary>
    /// Summary description for serverMS_tree.
    /// </summary>
    public class serverMS_tree : serverWaitingPage
    {
        /// <summary>
        /// Created here and filled in OnRequest with TreeDocument and ImageList.
        /// </summary>
        protected CyviVia.WebConsole.Controls.Tree tree1 = new CyviVia.WebConsole.Controls.Tree();
        /// <summary>
        /// Made visible only by getTreeXML, when storageTree is missing or empty.
        /// </summary>
        protected CyviVia.WebConsole.Controls.ErrorCtrl error1;

        public string cidn
        {
            get
            {
                if (Request.QueryString["cidn"] != null)
                    return Request.QueryString["cidn"].ToString();
                return string.Empty;
            }
        }
        public string m
        {
            get
            {
                if (Request.QueryString["m"] != null)
                    return Request.QueryString["m"].ToString();
                return string.Empty;
            }
        }

        /// <summary>
        /// Query-string view, or an empty string when absent. It is sent to the provider, and
        /// "physical" selects the physical-view message; any other value, empty included, gets the
        /// array-view message.
        /// </summary>
        public string view
        {
            get
            {
                if (Request.QueryString["view"] != null)
                    return Request.QueryString["view"].ToString();
                return string.Empty;
            }
        }

        /// <summary>
        /// The posted "currSel" value takes precedence over the query string. The result is an
        /// empty string when neither has it.
        /// </summary>
        public string CurrentSelect
        {
            get
            {
                if (Request.Form["currSel"] != null)
                    return Request.Form["currSel"].ToString();
                if (Request.QueryString["currSel"] != null)
                    return Request.QueryString["currSel"].ToString();
                return string.Empty;
            }
        }

        /// <summary>
        /// Depth-first copy. xmlNode must be a "node" or "storageTree" element with children;
        /// otherwise nothing happens, so a null from getTreeXML leaves the Groups root empty. Each
        /// child element with one of those names becomes a Group under el, and its own children
        /// recurse under that Group. Text, comments and other element names are skipped together
        /// with their subtrees. For example, storageTree &gt; node A &gt; node B gives Groups &gt;
        /// Group A &gt; Group B.
        /// </summary>
        private void AddGroups(XmlDocument doc, XmlElement el, XmlNode xmlNode)
        {
            if (xmlNode == null || xmlNode.NodeType != XmlNodeType.Element || (xmlNode.Name != "node" && xmlNode.Name != "storageTree") || !xmlNode.HasChildNodes)
                return;

            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                if (childNode == null || childNode.NodeType != XmlNodeType.Element)
                    continue;

                if (childNode.Name != "node" && childNode.Name != "storageTree")
                    continue;

                XmlElement groupElem = AddItem(doc, el, childNode);
                AddGroups(doc, groupElem, childNode);
            }
        }

        /// <summary>
        /// Creates a Group in doc and copies the text of known child elements (name, id, type,
        /// status, state, controllerId, channelId, enclosureId) into attributes. Other children are
        /// ignored. When a name repeats, SetAttribute replaces the value, so the last one wins. The
        /// Group is appended to el even if it got no attributes.
        /// </summary>
        private XmlElement AddItem(XmlDocument doc, XmlElement el, XmlNode xmlNode)
        {
            XmlElement newElem = doc.CreateElement("Group", null);
            foreach (XmlNode xn in xmlNode.ChildNodes)
            {
                if (xn != null && xn.NodeType == XmlNodeType.Element)
                {
                    if (xn.Name == "name")
                    {
                        newElem.SetAttribute("Name", xn.InnerText);
                    }
                    else if (xn.Name == "id")
                    {
                        // The same id is stored twice, as "Id" and "unitId", per the note below.
                        // Changing one alone would break either expanding or the link.
                        newElem.SetAttribute("Id", xn.InnerText);
                        //CR7897, in order to produce correct url when we click the node in the tree
                        //We need to have two ids. One is Id for expanding/collapsing. One is unitId for url.
                        newElem.SetAttribute("unitId", xn.InnerText);
                    }
                    else if (xn.Name == "type")
                    {
                        //AA01168364-WEBCON: Failed to expand the tree of the raid controller
                        newElem.SetAttribute("Type", (xn.InnerText == "")?"0":xn.InnerText);
                    }
                    else if (xn.Name == "status")
                    {
                        newElem.SetAttribute("Status", xn.InnerText);
                    }
                    else if (xn.Name == "state")
                    {
                        newElem.SetAttribute("State", xn.InnerText);
                    }
                    else if (xn.Name == "controllerId")
                    {
                        newElem.SetAttribute("controllerId", xn.InnerText);
                    }
                    else if (xn.Name == "channelId")
                    {
                        newElem.SetAttribute("channelId", xn.InnerText);
                    }
                    else if (xn.Name == "enclosureId")
                    {
                        newElem.SetAttribute("enclosureId", xn.InnerText);
                    }
                }//if
            }//foreach

            el.AppendChild(newElem);
            return newElem;
        }

        /// <summary>
        /// Returns null without showing an error when the provider query itself returns null. It
        /// finds storageTree anywhere in the response. A missing or empty storageTree shows the
        /// error but is still returned, and AddGroups then adds nothing, because the node is null
        /// or has no children.
        /// </summary>
        private XmlNode getTreeXML()
        {
            XmlDocument treeDoc = null;
            // The view is URL-encoded before being appended to the provider path.
            setProviderPage("/DRAC/tree?view=" + HttpUtility.UrlEncode(view));
            treeDoc = queryProvider();
            if (treeDoc == null)
            {
                return null;
            }

            XmlNode ndeTree = treeDoc.SelectSingleNode("//storageTree");
            if (ndeTree == null || ndeTree.InnerXml == null || ndeTree.InnerXml == "")
            {
                error1.Visible = true;
                error1.Message = SecurePage.GetString("raid.tree.noData.title");
                if (view == "physical")
                {
                    error1.FullMessage = SecurePage.GetString("raid.tree.noData.physicalView"); 
                }
                else
                {
                    error1.FullMessage = SecurePage.GetString("raid.tree.noData.arrayView"); 
                }
            }

            return ndeTree;
        }

        protected override int NumberOfCSRFTokensNeeded()
        {
            return 1;
        }

        protected override void OnRequest()
        {
            base.OnRequest();

            // The five icon paths are added in a fixed order that the tree control receives
            // unchanged. Reordering them changes which icon belongs to which position.
            ArrayList images = new ArrayList();
            images.Add("img/db_icon_unknown.gif");
            images.Add("img/MS_array.gif");
            images.Add("img/MS_controller.gif");
            images.Add("img/MS_enclosure.gif");
            images.Add("img/MS_disk.gif");

            XmlDocument treeDoc = new XmlDocument();
            XmlElement treeElem = treeDoc.CreateElement("Groups", null);
            // The Group elements are built under treeElem before treeElem is attached to treeDoc.
            // That works because every element was created by treeDoc.
            AddGroups(treeDoc, treeElem, getTreeXML());

            treeDoc.AppendChild(treeElem);
            tree1.TreeDocument = treeDoc;
            tree1.ImageList = images;

        }

        protected override void OnPostBack()
        {
            base.OnPostBack();
        }

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // InitializeComponent runs before the base OnInit, as the designer comment requires.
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

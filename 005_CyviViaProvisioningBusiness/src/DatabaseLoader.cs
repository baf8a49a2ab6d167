/*
 * Reads an XML file and hands its root element to an importer chosen by the root's name. A group
 * tree goes to PGroup.ImportXml, while variable and section lists go to a GenericLoader subclass
 * through LoadContent. Every failure, including exceptions while reading the file, ends as a false
 * return plus a new PError that wraps the error the caller passed in.
 */
using System;
using System.Xml;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Summary description for DatabaseLoader.
    /// </summary>
    public class DatabaseLoader
    {
        public DatabaseLoader()
        {
            // Empty constructor
        }

        // load groups, sections and variables
        public bool LoadDb(int ownerId, string strInputFile, ref PError err)
        {
            bool bRet = true;

            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // Both the document and the reader get a null XmlResolver, so DTDs or external
                // entities named in the file are not fetched while loading.
                xmldoc.XmlResolver = null;

                using (XmlTextReader tr = new XmlTextReader(strInputFile))
                {
                    tr.XmlResolver = null;
                    xmldoc.Load(tr);
                }
                GenericLoader loader = null;

                // Only an XML declaration is skipped. A comment or DOCTYPE ahead of the root
                // becomes node instead, its name matches no branch, and the file is rejected as
                // invalid XML.
                XmlNode node = xmldoc.SelectSingleNode("/").FirstChild;
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                    node = node.NextSibling;

                // Name matching is case-sensitive, so a root named "Tree" falls through to the
                // invalid-XML branch.
                if (String.Compare(node.Name, "tree", false) == 0)
                {
                    ImportRet importRet = PGroup.ImportXml(false, ownerId, node.OuterXml, ref err);
                    // Only ImportRet.ERROR counts as failure; any other result leaves bRet true.
                    if (importRet == ImportRet.ERROR)
                        bRet = false;
                }
                else if (String.Compare(node.Name, "variables", false) == 0)
                {
                    loader = new VariableLoader();
                    bRet = LoadContent(loader, node, ref err);
                }
                else if (String.Compare(node.Name, "sectionlist", false) == 0)
                {
                    loader = new SectionListLoader();
                    bRet = LoadContent(loader, node, ref err);
                }
                else
                {
                    bRet = false;
                    err = new PError("L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);
                    err.ErrorNumber = (int)PBLError.BL_COULD_NOT_PARSE_WEB_MESSAGE;
                }
            }
            catch (Exception ex)
            {
                err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
                err.ErrorNumber = (int)PBLError.BL_EXCEPTION;
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Runs the given loader on the root node. A null loader gives an internal error, and a
        /// false Load result gives an invalid-XML error; each is chained to the incoming error.
        /// </summary>
        protected bool LoadContent(GenericLoader loader, XmlNode node, ref PError error)
        {
            bool bRet = false;

            if (loader != null)
            {
                bRet = loader.Load(node);
                if (!bRet)
                {
                    error = new PError("L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, error);
                    error.ErrorNumber = (int)PBLError.BL_COULD_NOT_PARSE_WEB_MESSAGE;
                }
            }
            else
            {
                error = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, error);
                error.ErrorNumber = (int)PBLError.BL_INTERNAL_ERROR;
            }

            return bRet;
        }
    }
}

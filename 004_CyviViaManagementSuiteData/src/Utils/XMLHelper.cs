using CyviVia.ManagementSuite.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CyviVia.ManagementSuite.Data.Utils
{
    public class XMLHelper
    {
        private string xmlFile;

        public XMLHelper(string _xmlFileName)
        {
            xmlFile = _xmlFileName;			
        }

        /// <summary>
        /// Reloads the file on every call. Despite its parameter name, it matches element names and
        /// returns the text of the first match, or "" when there is none.
        /// </summary>
        public string GetFirstXMLValue(string xmlAttributeName)
        {
            Database.RollingLog.Log("GetFirstXMLValue = " + xmlAttributeName);

            XElement xelement = XElement.Load(xmlFile);

            if (xelement.Descendants(xmlAttributeName).Any())
            {
                return xelement.Descendants(xmlAttributeName).ToList().First().Value;
            }
            return "";
        }

        /// <summary>
        /// This method assumes you have some knowledge of xml document settings.  The first element is the root element...
        /// The tagName is the element in the client settings we consider and attribute to management. 
        /// Why use it?
        /// This was the result of needing to change the client settings when the management suite detects a node 
        /// is disconnected
        /// </summary>
        /// <param name="settings">The XmlDocument to look for the node attribute</param>
        /// <param name="tagName">The element node to inspect in the xml document</param>
        /// <param name="attrName">The attribute at element to inspect in the xml document</param>
        /// <returns>The attribute value of node and attribute name given as paramers</returns>
        public static string GetAttributeValueFromXmlDoc(XmlDocument settings, string tagName, string attrName)
        {
            // If a tag has several matches, the last one that has the attribute wins. If any match
            // lacks the attribute, the result is "" at once, even when an earlier match had it.
            string attrValue = "";
            XmlNodeList tagNodes = settings.GetElementsByTagName(tagName);
            if (tagNodes == null || tagNodes.Count == 0)
            {
                //no settings found
                return attrValue;
            }

            foreach (XmlNode tagNode in tagNodes) //should always be one
            {
                XmlAttributeCollection collection = tagNode.Attributes;
                XmlNode node = collection.GetNamedItem(attrName);
                if (node == null)
                {
                    return attrValue;
                }
                RollingLog.Log("GetAttributeValueFromXmlDoc() tagName = " + tagName + " attrName = " + attrName + " has value = " + node.Value);
                attrValue = node.Value;
            }
            return attrValue;
        }
    }
}

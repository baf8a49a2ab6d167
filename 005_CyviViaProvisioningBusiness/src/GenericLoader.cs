using System.Xml;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Summary description for GenericLoader.
    /// </summary>
    public abstract class GenericLoader
    {
        public GenericLoader()
        {
            // Empty constructor
        }

        /// <summary>
        /// Returns false when the node's content cannot be loaded; the caller then reports invalid
        /// XML.
        /// </summary>
        public abstract bool Load(XmlNode node);
    }
}

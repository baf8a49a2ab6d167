using System;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    /// <summary>
    /// Class doesn't really hold anything.  Just maps to the sml elements.
    /// </summary>
    public class SDGroup
    {
        /// <summary>
        /// Both fields are written as XML attributes, keeping these lowercase names.
        /// </summary>
        [XmlAttribute] 
        public String guid;
        [XmlAttribute]
        public String hash;                
    }
}

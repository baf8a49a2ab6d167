using System;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    /// <summary>
    /// One piece of content assigned to a device, group or query, as the content lists name it: its
    /// guid, kind, definition type and what the agent is to do with it. Maps to the xml elements.
    /// </summary>
    public class SD
    {
        [XmlAttribute]
        public String guid;
        [XmlAttribute]
        public SDContentType type;
        [XmlAttribute]
        public int subtype;
        [XmlAttribute]
        public SDActionType actionType;
    }
}

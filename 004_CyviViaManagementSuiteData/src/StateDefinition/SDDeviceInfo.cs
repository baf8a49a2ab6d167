using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    /// <summary>
    /// What one device is given: the content assigned to it, the queries it is scheduled for and the
    /// device groups it is in (with the hash of each group's content list).
    /// </summary>
    public class SDDeviceInfo
    {
        [XmlAttribute]
        public int ComputerIdn;
        public List<SD> contentList;
        public List<SDQuery> queryContentList;
        public List<SDGroup> deviceGroupContentList;
    }
}

/*
 * Holds a list of name/value overrides, serialized as an Overrides element of p items, with a
 * client policy, UI string and task type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
    public class OverridesContainer
    {
        [XmlArray("Overrides"), XmlArrayItem("p", typeof(NameValuePair))]
        public List<NameValuePair> Overrides = new List<NameValuePair>();
        public ClientPolicy ClientPolicy = null;
        public string       UI              = null;
        public ETask.TaskTypeEnum TaskType;
    }
}

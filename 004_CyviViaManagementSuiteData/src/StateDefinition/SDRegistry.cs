/*
 * Describes one registry check. The Value element is written escaped and unescaped on read through
 * __ValueEncoded, so code should read and write Value directly.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public class SDRegistry
    {
        public string Key {get; set;}
        public string Name { get; set; }
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
        [XmlElement("Value")]
        public String __ValueEncoded
        {
            get { return NameValuePair.Encoder.EscapeText(Value); }
            set { Value = NameValuePair.Encoder.UnescapeText(value); }
        }
        [XmlIgnore]
        public String Value { get; set; }
        public String CommandID { get; set; }        
    }
}

/*
 * Describes a named variable for XML: Name and Value are attributes, while display name, type,
 * allowed values, default and description are elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public class SDVariable
    {
        
        [XmlAttribute]
        public String Name;
        public String DisplayName;
        public String Type;
        public List<String> PossibleValues;


        [XmlAttribute]
        public string Value;
        public string DefaultValue;

        public string Description;
    }
    
}

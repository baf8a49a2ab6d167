/*
 * Describes one enforcement rule for XML serialization: its commands, the file it runs with its
 * hash, run-as-user, elevation and WOW64 flags, plus extra configuration, files and pre-install
 * entries. Name is an attribute.
 */
using System;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    public class SDEnforceRule
    {
       
        public List<SDCommand> Commands { get; set; }        
        [System.Xml.Serialization.XmlAttribute]
        public String Name { get;set;}
        public String UniqueFilename { get; set; }
        public String Hash { get; set; }
        public bool RunAsUser { get; set; }
        public String ReturnCodeTemplate { get; set; }
        public bool UACElevation { get; set; }
        public bool DisableWow64Redirect { get; set; }
        public List<NameValuePair> AdditionalConfig { get; set; }
        public List<SDAdditionalFile> AdditionalFiles { get; set; }
        public List<String> PreInstall { get; set; }
    }
}

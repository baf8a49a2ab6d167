using System;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
    /// <summary>
    /// A part of a state definition (detect, enforce or revert) for one piece of content, kept as
    /// an XML file named by its prefix and the content's guid.
    /// </summary>
    public class SDBase
    {
        public SDBase()
        {
        }

        public SDBase(string guid, int definitionType)
        {
            Guid = guid;
            DefinitionType = definitionType;
        }

        [XmlAttribute]
        public string Guid { get; set; }

        /// <summary>The kind of content (SDContentType).</summary>
        [XmlAttribute]
        public int DefinitionType { get; set; }

        public string Title { get; set; }
        public string Description { get; set; }
        public int Revision { get; set; }

        public virtual string FilenamePrefix
        {
            get { return GetType().Name; }
        }

        /// <summary>The file's path below the folder of its kind: Prefix_guid.xml.</summary>
        [XmlIgnore]
        public string RelativePath
        {
            get { return string.Format("{0}_{1}.xml", FilenamePrefix, Guid); }
        }
    }

    /// <summary>How to tell whether the content is present or needed on a device.</summary>
    public class SDDetect : SDBase
    {
        public SDDetect()
        {
        }

        public SDDetect(string guid, int definitionType) : base(guid, definitionType)
        {
        }

        public override string FilenamePrefix
        {
            get { return "Detect"; }
        }

        public System.Collections.Generic.List<SDDetectRule> Rules;
    }

    /// <summary>One detection rule: the platforms and query filters it applies to and the files and registry keys it checks.</summary>
    public class SDDetectRule
    {
        [XmlAttribute]
        public string UniqueFilename { get; set; }
        public System.Collections.Generic.List<string> Platforms { get; set; }
        public System.Collections.Generic.List<string> QueryFilters { get; set; }
        public System.Collections.Generic.List<SDFile> Files { get; set; }
        public System.Collections.Generic.List<SDRegistry> RegKeys { get; set; }
    }

    /// <summary>How to put the content on a device.</summary>
    public class SDEnforce : SDBase
    {
        public SDEnforce()
        {
        }

        public SDEnforce(string guid, int definitionType) : base(guid, definitionType)
        {
        }

        public override string FilenamePrefix
        {
            get { return "Enforce"; }
        }

        public System.Collections.Generic.List<SDEnforceRule> Rules;
    }

    /// <summary>A whole state definition: detect, enforce and revert.</summary>
    public class SDDefinition
    {
        public SDDetect Detect { get; set; }
        public SDEnforce Enforce { get; set; }
        public SDRevert Revert { get; set; }
    }

    /// <summary>A command an enforce or revert rule runs: its type and arguments (PATH, ARGS, WAIT, ...).</summary>
    public class SDCommand
    {
        [XmlAttribute]
        public string Type { get; set; }
        public System.Collections.Generic.List<NameValuePair> Arguments { get; set; }
    }

    /// <summary>A file a rule's commands need, with its hash.</summary>
    public class SDAdditionalFile
    {
        public SDAdditionalFile()
        {
        }

        public SDAdditionalFile(string path, string hash)
        {
            Path = path;
            Hash = hash;
        }

        public string Path { get; set; }
        public string Hash { get; set; }
    }
}

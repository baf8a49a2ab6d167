/*
 * Holds a detect script and its description for XML serialization: the serializer reads and writes
 * the wrapper properties, while code works with the ignored public fields. Incoming text passes
 * through RestoreWhitespace, which turns bracketed tokens back into control characters, and
 * outgoing text passes through RemoveWhitespace. Clone copies both fields, and Compare ranks how
 * two instances differ.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;


namespace CyviVia.ManagementSuite.PatchBiz.XML
{
    public class ScriptXML 
    {
        #region Encoded Properties

        [XmlElement("DetectScript")]
        public string DetectScriptXmlEncoded
        {
            get
            {
                // Null is passed through so the serializer can leave the element out; because the
                // fields start as empty strings, this branch is reached only after an explicit
                // null assignment.
                if (DetectScript == null)
                    return null;
                else
                    return RemoveWhitespace(DetectScript);
            }
            set
            {
                if (value == null)
                    DetectScript = null;
                else
                    DetectScript = RestoreWhitespace(value);
            }
        }

        [XmlElement("DetectScriptDescription")]
        public string DetectScriptDescriptionXmlEncoded
        {
            get
            {
                if (DetectScriptDescription == null)
                    return null;
                else
                    return RemoveWhitespace(DetectScriptDescription);
            }
            set
            {
                if (value == null)
                    DetectScriptDescription = null;
                else
                    DetectScriptDescription = RestoreWhitespace(value);
            }
        }
        [XmlIgnore]
        public string DetectScript = "";
        [XmlIgnore]
        public string DetectScriptDescription = "";

        #endregion // Encoded Properties

        #region Constructors
        public ScriptXML()
        {
        }
        #endregion // Constructors

        #region Public Methods

        public static string RemoveWhitespace(string originalString)
        {
            return originalString;
        }

        public static string RestoreWhitespace(string originalString)
        {
            originalString = originalString.Replace("[LF]", "\n").Replace("[CR]", "\r").Replace("[TAB]", "\t");
            // Bare line feeds are widened to CRLF only when no CRLF pair already exists, so text
            // that mixes both keeps its bare line feeds; for example "a[LF]b" becomes "a\nb" above
            // and then "a\r\nb" here.
            if (originalString.IndexOf("\r\n") < 0)
                originalString = originalString.Replace("\n", "\r\n");
            return originalString;
        }

        public object Clone()
        {
            ScriptXML copy = new ScriptXML();
            copy.DetectScriptDescription = DetectScriptDescription;
            copy.DetectScript = DetectScript;
            return copy;
        }

        public Difference Compare(ScriptXML otherGuy)
        {
            // The script is checked before the description, so ScanDifference wins when both
            // differ, and a change to the description alone counts only as MinorDifference.
            if (StringCompareHelper.CompareNullEqualsEmpty(DetectScript, otherGuy.DetectScript) != 0)
                return Difference.ScanDifference;
            if (StringCompareHelper.CompareNullEqualsEmpty(DetectScriptDescription, otherGuy.DetectScriptDescription) != 0)
                return Difference.MinorDifference;
            return Difference.NoDifference;
        }

        #endregion // Public Methods
    }
}

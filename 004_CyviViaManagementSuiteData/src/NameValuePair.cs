using System;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// A simple 2 element class 
    /// </summary>
    [Serializable]
    public class NameValuePair: IComparable
    {
        public string Name;

        /// <summary>
        /// Val is left out of XML here; it is written and read through ValXml instead.
        /// </summary>
        [XmlIgnore]
        public string Val;

        public NameValuePair(string name, string val)
        {
            Name = name;
            Val = val;
        }

        public NameValuePair()           
        {
            Name = null;
            Val = null;
        }

        [XmlElement("Val")]
        public string ValXml
        {
            get
            {
                // EscapeText returns the text unchanged.
                return Encoder.EscapeText(Val);
            }
    
            set
            {
                Val = Encoder.UnescapeText(value);
            }
        }

        /// <summary>
        /// A special encoding class to escape strings
        /// </summary>
        public class Encoder
        {
            /// <summary>
            /// Encode (escape) a string so it will be readable in an XML document
            /// </summary>
            /// <param name="nonXmlReadyText"></param>
            /// <returns></returns>
            public static string EscapeText(string nonXmlReadyText)
            {
                return nonXmlReadyText;
            }

            /// <summary>
            /// Decode (unescaped) a string so a computer can read it correctly
            /// </summary>
            /// <param name="xmlText"></param>
            /// <returns></returns>
            public static string UnescapeText(string xmlText)
            {
                if (xmlText == null) return null;

                // We didn't used to encode the [CR] and [LF] with escape codes
                if ((xmlText.IndexOf("\n") >= 0) && (xmlText.IndexOf("\r") < 0))
                {
                    return xmlText.Replace("\n","\r\n");
                }

                // Optional from 9.0
                var val = xmlText.Replace("[LF]", "\n").Replace("[CR]", "\r").Replace("[TAB]", "\t");
                return val;
            }
        }

        #region IComparable

        public int CompareTo(object obj)
        {
            // obj must be a non-null NameValuePair, and this Name must be non-null. The comparison
            // is culture-sensitive.
            return Name.CompareTo((obj as NameValuePair).Name);
        }

        #endregion

        /// <summary>
        /// Clone this instance of a NameValuePair
        /// </summary>
        /// <returns></returns>
        public NameValuePair Clone()
        {
            // Strings are immutable, so copying the references gives an independent pair.
            var nvp = new NameValuePair
            {
                Name = this.Name,
                Val = this.Val
            };

            return nvp;
        }
    }
}

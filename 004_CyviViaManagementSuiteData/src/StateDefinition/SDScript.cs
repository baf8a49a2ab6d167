/*
 * Keeps script text escaped inside a Script XML element; reading the element unescapes it into
 * Script, which code uses directly.
 */
using System.Text;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.StateDefinition
{
  public class SDScript
  {
      [XmlElement("Script")]
      public string __ScriptForSerializing
      {
          get
          {
              return NameValuePair.Encoder.EscapeText(Script);                
          }
          set
          {
            Script = NameValuePair.Encoder.UnescapeText(value);          
          }
      }

      [XmlIgnore]
      public string Script { get; set; }

      public SDScript ()
      {}
  }
}

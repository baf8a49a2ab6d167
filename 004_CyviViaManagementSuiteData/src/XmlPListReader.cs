/*
 * Parses an XML property list into .NET objects. Read takes the first child of the document
 * element, expects it to be a dict, and returns it as a string-keyed dictionary. ParseXmlNode
 * dispatches on the element name and recurses through ParseDictionary and ParseArray for nested
 * dict and array elements. Scalars become string, int or long, double, bool, UTC DateTime or byte
 * array.
 */
namespace CyviVia.ManagementSuite.Data {
    using System;
    using System.Collections.Generic;
    using System.Xml;  // File | Project Properties | References: Microsoft.NET > System.XML
    using System.Globalization;

   public class XmlPListReader {

      static Dictionary<string, object> ParseDictionary(XmlNode node) {
         var childNodes = node.ChildNodes;
         // Children must alternate key and value, so an odd count is rejected before pairing.
         if (childNodes.Count % 2 != 0) {
            throw new DataMisalignedException("Dictionary elements must have an even number of child nodes");
         }
         var dict = new Dictionary<string, object>();
         for (int i = 0 ; i < childNodes.Count ; i += 2) {
            XmlNode currentNode = childNodes[i];
            XmlNode next        = childNodes[i + 1];
            if (currentNode.Name != "key") {
               throw new ApplicationException("expected a key node");
            }
            object result = ParseXmlNode(next);
            // Keys whose value is a null element are left out of the dictionary; Add throws on a
            // repeated key.
            if (result != null)
               dict.Add(currentNode.InnerText, result);
         }
         return dict;
      }

      private static List<Object> ParseArray(XmlNode node) {
         List<Object> array = new List<object>();
         foreach (XmlNode n in node.ChildNodes) {
            // Unlike dictionaries, arrays keep null entries.
            array.Add(ParseXmlNode(n));
         }
        
         return array;
      }

      private static Object ParseXmlNode(XmlNode node) {
         switch (node.Name) {
            case "dict":
               return ParseDictionary(node);
            case "array":
               return ParseArray(node);
            case "string":
               return node.InnerText;
            case "integer":
               // Parsed as Int64 with the invariant culture and then narrowed when it fits: "42"
               // becomes an Int32, while "5000000000" exceeds Int32.MaxValue and stays an Int64.
               var integer = Convert.ToInt64(node.InnerText, NumberFormatInfo.InvariantInfo);
               if (integer < Int32.MinValue || integer > Int32.MaxValue) {
                  return integer;
               }
               return Convert.ToInt32(integer);
            case "real":
               return Convert.ToDouble(node.InnerText, NumberFormatInfo.InvariantInfo);
            case "false":
               return false;
            case "true":
               return true;
            case "null":
               return null;
            case "date":
               // Dates are returned as UTC.
               return XmlConvert.ToDateTime(node.InnerText, XmlDateTimeSerializationMode.Utc);
            case "data":
               return Convert.FromBase64String(node.InnerText);
         }
         // Any element name not handled above is rejected.
         throw new ApplicationException(String.Format("Plist Node `{0}' is not supported", node.Name));
      }

      public static Dictionary<string, object> Read(XmlDocument xmlDoc) {
         // A top-level value that is not a dict fails this cast with InvalidCastException.
         var node = xmlDoc.DocumentElement.ChildNodes[0];
         return (Dictionary<string, object>)XmlPListReader.ParseXmlNode(node);
      }
   }
}

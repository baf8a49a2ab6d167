/*
 * Converts objects to and from XML text with XmlSerializer for the type given as the generic
 * argument. Serialization writes indented XML with no declaration and no namespace attributes;
 * deserialization returns default(T) on empty input or any failure.
 */
using System;
using System.IO;

namespace CyviVia.ManagementSuite.Data.Utils
{
    public class XMLSerializationHelper
    {
        /// <summary>
        /// There is no exception handling here, unlike DeserializeFromString, so serializer errors
        /// reach the caller.
        /// </summary>
        public static string GetBasicXML<T>(T o)
        {
            string xml = string.Empty;

            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;

            using (StringWriter swNewXml = new StringWriter())
            {
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(swNewXml, settings))
                {
                    System.Xml.Serialization.XmlSerializerNamespaces ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding its default xsi and xsd namespace declarations to the root element.
                    ns.Add(string.Empty, string.Empty);
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                    serializer.Serialize(xmlWriter, o, ns);
                    xml = swNewXml.ToString();
                }
            }

            return xml;
        }

        /// <summary>
        /// Deserialize from a string using T
        /// </summary>
        /// <typeparam name="T">The class type to be returned</typeparam>
        /// <param name="text">The string containing the serialized T</param>
        /// <returns>T - T if success, default(T) on failure</returns>
        public static T DeserializeFromString<T>(string text)
        {
            T retObj = default(T);
            // Null and empty text return default(T) without logging, while a failure in
            // Deserialize below is logged.
            if (string.IsNullOrEmpty(text))
                return retObj;

            try
            {
                using (StringReader outReader = new StringReader(text))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                    retObj = (T)serializer.Deserialize(outReader);
                }
            }
            catch(Exception exc)
            {
                Database.RollingLog.Log("Deserialize failed: " + exc.Message);
                retObj = default(T);
            }
            return retObj;
        }
    }
}

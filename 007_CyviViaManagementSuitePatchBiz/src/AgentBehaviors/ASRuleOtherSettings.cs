/*
 * Holds script and supplemental-file settings and converts them to and from XML text. Both
 * conversions share one XmlSerializer for the type, created on first use. Deserialization never
 * throws; when it fails it falls back to a default instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public class ASRuleOtherSettings
   {
      public bool RunScript;
      public string Script;
      public ScriptTypeEnum ScriptType;


      public List<SupplementalFile> SupplementalFiles;
      public bool PreDownloadSupplementalFiles;

      /// <summary>
      /// GetSerializer builds this on first use and both conversions reuse it, because constructing
      /// an XmlSerializer is costly.
      /// </summary>
      private static XmlSerializer _serializer;

      private static XmlSerializer GetSerializer()
      {
         if (null == _serializer)
         {
            _serializer = new XmlSerializer(typeof(ASRuleOtherSettings));
         }

         return _serializer;
      }
      public string SerializeToString()
      {
         XmlSerializer serializer = GetSerializer();

         using (StringWriter strmWriter = new StringWriter())
         {
            using (XmlWriter xmlWriter = new XmlTextWriter(strmWriter))
            {
               serializer.Serialize(xmlWriter, this);
               return strmWriter.ToString();
            }
         }
      }

      public static ASRuleOtherSettings DeserializeFromString(string xmlData)
      {
         // Null input gives a default instance, the same result as the failure path below.
         if (xmlData == null)
            return new ASRuleOtherSettings();

         try
         {
            using (StringReader strmReader = new StringReader(xmlData))
            {
               using (XmlTextReader xmlReader = new XmlTextReader(strmReader))
               {
                  // A null resolver stops the reader from fetching external DTDs or entities that
                  // the input refers to.
                  xmlReader.XmlResolver = null;
                  // If the root deserializes to another type, `as` gives null instead of throwing.
                  // Malformed or empty text throws and is handled by the catch below.
                  ASRuleOtherSettings s = GetSerializer().Deserialize(xmlReader) as ASRuleOtherSettings;
                  return s;
               }
            }
         }
         catch (Exception e)
         {
            RollingLog.Log("Failed to deserialize ASRuleOtherSettings: {0}", e.Message);
            return new ASRuleOtherSettings();
         }
      }
   }
}

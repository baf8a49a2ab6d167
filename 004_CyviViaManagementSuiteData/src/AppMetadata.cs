/*
 * Extends AppSearch.AppMetadataSet with key/value configuration pairs and converts the whole
 * object to and from XML with XmlSerializer. Both conversions log and swallow exceptions,
 * returning an empty string or null instead.
 */
using System;
using System.Data.SqlTypes;
using System.Diagnostics.Contracts;
using System.IO;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Diagnostics;

#pragma warning disable 1591

namespace CyviVia.ManagementSuite.Data
{
	public class AppMetadata : AppSearch.AppMetadataSet
	{
		/// <summary>
		/// XmlSerializer writes this array as a Configuration element of ConfigData items and omits
		/// it when null.
		/// </summary>
		public ConfigData[] Configuration { get; set; }

		/// <summary>
		/// XmlSerializer needs this parameterless constructor to deserialize.
		/// </summary>
		public AppMetadata()
		{
		}

		public AppMetadata(AppSearch.AppMetadataSet md) : base(md)
		{
		}

		public string ToXmlString()
		{
			try
			{
				var serializer = new XmlSerializer(typeof(AppMetadata));
				if (serializer != null)
				{
					var sw = new StringWriter();
					serializer.Serialize(sw, this);
					return sw.ToString();
				}

				RollingLog.Log("AppMetadata.ToXmlString: GetSerializer failed");
			}
			catch (Exception e)
			{
				RollingLog.Log("AppMetadata.ToXmlString: exception - {0}", e.Message);
			}

			return String.Empty;
		}

		public static AppMetadata FromXmlString(string appMetadataXmlString)
		{
			try
			{
				var serializer = new XmlSerializer(typeof(AppMetadata));
				if (serializer != null)
				{
					// Malformed XML, a root element that does not match AppMetadata, or a null
					// string all land in the catch, so the caller gets null.
					return (AppMetadata)serializer.Deserialize(new StringReader(appMetadataXmlString));
				}

				RollingLog.Log("ETargets.FromString: GetSerializer failed");
			}
			catch (Exception e)
			{
				RollingLog.Log("ETargets.FromString: exception - {0}", e.Message);
			}

			return null;
		}
		
		public class ConfigData
		{
			public string Key { get; set; }
			public string Value { get; set; }
		}
	}
}

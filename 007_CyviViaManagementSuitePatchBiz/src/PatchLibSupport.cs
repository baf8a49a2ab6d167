/*
 * Holds patch source and language settings as a snapshot that can be saved as XML. Extract copies
 * the enabled languages and sources and the automatic-handling flags out of a PatchSources object,
 * and Apply writes them back. Apply matches languages by prefix and sources by description or URL,
 * and disables anything the snapshot does not list. SerializeToString and DeserializeFromString
 * pass the snapshot through XmlSerializer. PatchSource and PatchLanguage look up their display
 * text in PatchResources, and PatchSource also sorts its URL by the last path segment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Xml;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class PatchLangSetting
	{
		/// <summary>
		/// Only Prefix and Enabled are written to XML. After deserialization LanguageName is null,
		/// so Apply matches languages by Prefix alone.
		/// </summary>
		[XmlIgnore]
		public string LanguageName;
		public string Prefix;
		public bool Enabled;
		
		public PatchLangSetting() {}
		/// <summary>
		/// Copies the looked-up display name, not the resource ID.
		/// </summary>
		public PatchLangSetting(PatchLanguage lang)
		{
			LanguageName = lang.LanguageName;
			Prefix = lang.Prefix;
			Enabled = lang.Enabled;
		}
	}
	
	public class PatchSourceSetting
	{
		public string Description;
		public string URL;
		public bool Enabled;
		
		public PatchSourceSetting() {}
		/// <summary>
		/// Description here is the looked-up display text from PatchSource.Description. Apply
		/// matches on it first and falls back to URL.
		/// </summary>
		public PatchSourceSetting(PatchSource source)
		{
			Description = source.Description;
			URL = source.URL;
			Enabled = source.Enabled;
		}
	}
	
	public class PatchSourcesSettings
	{
		[XmlArray("Langs")]
		[XmlArrayItem("Lang", typeof(PatchLangSetting))]
		public ArrayList Languages;
		
		[XmlArray("Sources")]
		[XmlArrayItem("Source", typeof(PatchSourceSetting))]
		public ArrayList Sources;

        [XmlElement("AutoStatus")]
        public Vulnerability.Statuses? __autoStatus; // nullable for backwards compatibility with older PatchSourcesSettings
        /// <summary>
        /// When the AutoStatus element is absent, as in older XML, the AutoStatus property works
        /// out its value from __autoInclude instead.
        /// </summary>
        public bool AutoDownload;
		public bool AutoDownloadDetectedOnly;
         [XmlElement("AutoInclude")]
        public bool __autoInclude = true;

         [XmlIgnore]
        public bool AutoInclude
         {
             get
             {
                 return AutoStatus == Vulnerability.Statuses.Enabled;
             }
             set
             {
                 __autoInclude = value;
             }
         }
         [XmlIgnore]
         public Vulnerability.Statuses AutoStatus
         {
             get
             {
                 // With no stored status, the legacy flag picks the value. If __autoInclude is
                 // true the result is Enabled; if it is false the result is Unassigned.
                 if (__autoStatus == null)
                 {
                     if (__autoInclude)
                         return Vulnerability.Statuses.Enabled;
                     else
                         return Vulnerability.Statuses.Unassigned;
                 }
                 else
                     return (Vulnerability.Statuses)__autoStatus;
             }
             set
             {
                 __autoStatus = value;
                 // Keeps the legacy flag in step, so XML written now still carries AutoInclude =
                 // true exactly when the status is Enabled.
                 __autoInclude = (value == Vulnerability.Statuses.Enabled);
             }
         }
												        
        public PatchSourcesSettings() {}
		
		public PatchSourcesSettings(PatchSources sources)
		{
			Extract(sources);
		}
		
		public string[] GetEnabledLangs()
		{
			ArrayList langs = new ArrayList();
			foreach (PatchLangSetting lang in Languages)
			{
				// The INTL prefix is listed even when it is disabled.
				if(lang.Enabled || lang.Prefix == "INTL")
				{
					// LanguageName is empty after deserialization, so in that case the prefix is
					// returned.
					if(string.IsNullOrEmpty(lang.LanguageName))
					{
						langs.Add(lang.Prefix);
					}
					else
					{
						langs.Add(lang.LanguageName);
					}
				}
			}
			return (string[])langs.ToArray(typeof(string));
		}
		
		public string[] GetEnabledSources()
		{
			ArrayList newSources = new ArrayList();
			foreach (PatchSourceSetting source in Sources)
			{
				// Only sources with a URL are listed, as only those are updated from.
				if(source.Enabled && !string.IsNullOrEmpty(source.URL))
				{
					// Returns descriptions, not URLs.
					newSources.Add(source.Description);
				}                
			}
			return (string[])newSources.ToArray(typeof(string));	
		}
				
		public void Extract(PatchSources sources)
		{
			// Replaces both lists and keeps only enabled items. Because Apply disables anything
			// missing, a round trip preserves the enabled set.
			Languages = new ArrayList();
			Sources = new ArrayList();
			foreach(PatchLanguage lang in sources.PatchLanguages)
			{
				if(lang.Enabled)
				{
					Languages.Add(new PatchLangSetting(lang));
				}
			}
			foreach(PatchSource source in sources.GetPatchSourcesAsList())
			{
				if (source.Enabled)
				{
					Sources.Add(new PatchSourceSetting(source));
				}
			}
			
			// AutoStatus is assigned after AutoInclude, and its setter overwrites __autoInclude,
			// so the status value wins.
			AutoInclude = sources.AutoInclude;
            AutoStatus = sources.AutoStatus;
			AutoDownload = sources.AutoDownload;
			AutoDownloadDetectedOnly = sources.AutoDownloadDetectedOnly;
		}
        
		public void Apply(PatchSources sources)
		{
			// Keys are prefixes. If a prefix appears twice, the later entry wins.
			Hashtable lookup = new Hashtable();
			foreach (PatchLangSetting lang in Languages)
			{
				lookup[lang.Prefix] = lang.Enabled;
			}
			foreach (PatchLanguage lang in sources.PatchLanguages)
			{
				if (lookup.ContainsKey(lang.Prefix))
				{
					lang.Enabled = (bool) lookup[lang.Prefix];
				}
				else
				{
					// A language that is missing from the snapshot is turned off.
					lang.Enabled = false;
				}
			}
			
			lookup.Clear();
			foreach (PatchSourceSetting source in Sources)
			{
				lookup[source.Description] = source.Enabled;
                // Descriptions and URLs share one table. This lets a source whose description no
                // longer matches still be found by its URL.
                if (!String.IsNullOrEmpty(source.URL))
                {
                    lookup[source.URL] = source.Enabled; ; 
                }
			}
			foreach (PatchSource source in sources.GetPatchSourcesAsList())
			{
                if (lookup.ContainsKey(source.Description))
				{
                    source.Enabled = (bool)lookup[source.Description];
                }
                else if (!String.IsNullOrEmpty(source.URL) && lookup.ContainsKey(source.URL))
                {
                    source.Enabled = (bool)lookup[source.URL];
                }
                else
                {
					source.Enabled = false;
            	}                            
			}

			sources.AutoInclude = AutoInclude;
            sources.AutoStatus = AutoStatus;
			sources.AutoDownload = AutoDownload;
			sources.AutoDownloadDetectedOnly = AutoDownloadDetectedOnly;
		}
		
		public string SerializeToString()
		{
			XmlSerializer serializer = new XmlSerializer(GetType());
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);

			serializer.Serialize(xw, this);

			// Closing the XmlTextWriter flushes its buffered output into the StringWriter. The
			// StringWriter's ToString still works after it is closed.
			xw.Close();
			sw.Close();

			return sw.ToString();
		}

		public static PatchSourcesSettings DeserializeFromString(string xmlData)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(PatchSourcesSettings));
			StringReader sr = new StringReader(xmlData);
			XmlTextReader xr = new XmlTextReader(sr);
			// Malformed XML makes Deserialize throw InvalidOperationException. The as cast yields
			// null only if the root does not produce this type.
			PatchSourcesSettings settings = (serializer.Deserialize(xr) as PatchSourcesSettings);
			xr.Close();
			sr.Close();
			return settings;
		}
		
		public string OtherSettingsAsString()
		{
			StringBuilder sb = new StringBuilder();
			// Every status uses the same format resource, with a different group name filled in;
			// Disabled is shown under the Excluded name. An unknown value is only logged and adds
			// no line.
			switch (AutoStatus)
			{
			case Vulnerability.Statuses.Enabled:
				{
                    string groupName = PatchResources.GetString("VulnerabilityStatus.Included");
                    string tmpStr = String.Format(PatchResources.GetString("Summary.PutDefinitionsInIncluded"), groupName);
                    sb.AppendFormat("{0}\r\n", tmpStr);
					break;
				}
			case Vulnerability.Statuses.Available:
			{
                string groupName = PatchResources.GetString("VulnerabilityStatus.Available");
                string tmpStr = String.Format(PatchResources.GetString("Summary.PutDefinitionsInIncluded"), groupName);
                sb.AppendFormat("{0}\r\n", tmpStr);
				break;
			}
			case Vulnerability.Statuses.Unassigned:
			{
                string groupName = PatchResources.GetString("VulnerabilityStatus.Unassigned");
                string tmpStr = String.Format(PatchResources.GetString("Summary.PutDefinitionsInIncluded"), groupName);
                sb.AppendFormat("{0}\r\n", tmpStr);
				break;
			}
			case Vulnerability.Statuses.Disabled:
			{
                string groupName = PatchResources.GetString("VulnerabilityStatus.Excluded");
                string tmpStr = String.Format(PatchResources.GetString("Summary.PutDefinitionsInIncluded"), groupName);
                sb.AppendFormat("{0}\r\n", tmpStr);
				break;
			}
			default:
			{
                RollingLog.Log("An invalid vulnerability group option has been selected");
				break;
			}
			}
            
			// Only one download line is written, and AutoDownload takes precedence over
			// AutoDownloadDetectedOnly.
			if (AutoDownload)
            {
				sb.AppendFormat("{0}\r\n", PatchResources.GetString("Summary.DownloadPatchesForAll"));
			}
			else if (AutoDownloadDetectedOnly)
            {
				sb.AppendFormat("{0}\r\n", PatchResources.GetString("Summary.DownloadPatchesForDetected"));
			}
			return sb.ToString();
		}		
	}
	
	public class PatchSite
	{
		public string URL;
		public string ReputationURL;
		public string Description;
		public bool Enabled;
		
		public override string ToString()
		{
			return this.Description;
		}
	}
	
	public class PatchSource : IComparable
	{
		public string URL;
		
		/// <summary>
		/// The XML element named Description holds a resource ID. The Description property below
		/// resolves it.
		/// </summary>
		[XmlElement("Description", typeof(string))]
		public string DescriptionResourceID;

		[XmlIgnore]
		public string Description
		{
			get
			{
                // An empty lookup result falls back to the raw resource ID.
                string str = PatchResources.GetStringNoMessage(DescriptionResourceID);
				if(str.Length == 0)
				{
					return DescriptionResourceID;
				}
				return str;
			}
		}
		
		public string License;
		public bool Enabled;
		public bool ShowInLDSM;
		public bool ShowInLSM;
		public bool IsContainerOnly;
        public bool ShowInRollup = true;
        		
		[XmlArray("ChildSources")]
		[XmlArrayItem("Source", typeof(PatchSource))]
		public List<PatchSource> ChildSources;
		
		public override string ToString()
		{
			return this.Description;
		}
		
		/// <summary>
		/// A source with no license counts as authorized.
		/// </summary>
		public bool IsAuthorized()
		{
			if(string.IsNullOrEmpty(License))
			{
				return true;
			}
			return GlobalBiz.IsAuthorized(License);
		}

		public bool IsExpiring()
		{
			if(string.IsNullOrEmpty(License))
			{
				return true;
			}
			return GlobalBiz.IsExpiring(License);
		}
		
		public bool IsSLM
		{
			get
			{
				return URLIsSLM(URL);
			}
		}
		
		public static bool URLIsSLM(string url)
		{
			return FilenameStartsWith(url, "slm");
		}
		
		public bool IsEPS
		{
			get
			{
				return FilenameStartsWith(URL, "eps");  
			}
		}
		
		public static bool FilenameStartsWith(string url, string prefix)
		{
			string[] parts = url.Trim(new char[] {'/', '\\'}).Split(new char[] {'/', '\\', '='});
			string file = parts[parts.Length-1].ToLower();
			return file.StartsWith(prefix);
		}
		
		public bool IsWindows
		{
			get
			{
				return URLIsWindows(URL);
			}
		}
		
		public static bool URLIsWindows(string url)
		{
			string[] parts = url.Trim(new char[] {'/', '\\'}).Split(new char[] {'/', '\\', '='});
			string file = parts[parts.Length-1].ToLower();
			return file.StartsWith("windows");
		}
		
        public bool IsBlockedApps
		{
			get
			{
                // Lowercases the whole URL, not just the last segment, before checking that it
                // ends with "deny".
                return URL.ToLower().EndsWith("deny");
			}
		}

        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Compares resolved descriptions without regard to case. Passing an object that is not
            // a PatchSource throws InvalidCastException.
            int returnValue = string.Compare(this.Description, ((PatchSource)obj).Description, true);
            return returnValue;
        }

        #endregion
	}
	
	public class PatchLanguage
	{
		public string Prefix;
		
		/// <summary>
		/// The XML element LanguageName holds a resource ID. The property below resolves it and
		/// falls back to the ID when the lookup returns an empty string.
		/// </summary>
		[XmlElement("LanguageName", typeof(string))]
		public string LanguageNameResourceID;

		[XmlIgnore]
		public string LanguageName
		{
			get
			{
				string str = PatchResources.GetStringNoMessage(LanguageNameResourceID);
				if(str.Length == 0)
				{
					return LanguageNameResourceID;
				}
				return str;
			}
		}
		
		public bool Enabled;
	}
}

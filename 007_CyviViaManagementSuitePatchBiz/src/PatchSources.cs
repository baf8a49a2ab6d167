/*
 * Holds the patch-content configuration: download sites, a tree of content sources, languages,
 * proxy and notification settings. It stores all of it as XML through XmlSerializer in a
 * PatchSettings string value. The static Sources property lazily loads one shared instance through
 * Deserialize. Deserialize first imports a legacy patchsources.xml file if present, otherwise
 * reads the stored settings string, and seeds itself from a shipped local file when no sites were
 * loaded. MergeNewPatchSourcesContent fetches a language- and Core-version-specific file, compares
 * it with the current content through CompareTo, and on any difference adopts the new structure
 * while keeping the user's enabled choices, then saves through Serialize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.Business;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// XmlInclude registers PatchSource with the XmlSerializer so the nested source elements under
	/// the Sources array can be read and written.
	/// </summary>
	[XmlInclude(typeof(PatchSource))]
	public class PatchSources
	{
		/// <summary>
		/// StringWriter reports UTF-16 by default, and XmlSerializer writes the writer's encoding
		/// into the XML declaration, so overriding Encoding makes Serialize emit a declaration that
		/// says UTF-8 while the text is still held in a .NET string.
		/// </summary>
		public class UTF8StringWriter : StringWriter
		{
			public override Encoding Encoding { get { return Encoding.UTF8; } }
		}

		#region PatchConstants

		/// <summary>
		/// Bit flags meant to be combined with |; None (0) means no alert categories are selected.
		/// </summary>
		[Flags]
		public enum AVAlertMask
		{
			None                         = 0x00000000, 
			AvRepairSucceeded            = 0x00000002,
			AvQuarantineFailed           = 0x00000004,
            AvQuarantineSucceeded        = 0x00000008,
			SuspiciousQuarantineFailed   = 0x00000010,
			SuspiciousQuarantineSucceeded= 0x00000020,
			SuspiciousNoActionTaken      = 0x00000040,
			VirusOutbreak                = 0x00000080
		};

		/// <summary>
		/// Bit flags; the default on AlertSeverities, Critical | High, is 0x02 | 0x04 = 0x06.
		/// </summary>
		[Flags]
		public enum AlertSeveritiesEnum
		{
			None = 0x00000000,
			ServicePack = 0x00000001,
			Critical = 0x00000002,
			High = 0x00000004,
			Medium = 0x00000008,
			Low = 0x00000010,
			NA = 0x00000020
		};

		#endregion

        private static PatchSources _sources = null;

        /// <summary>
        /// Both are read once, when the type is first initialised. CoreVersion is the exact suffix
        /// used in GetPatchSourcesFileName. BaseCoreVersion, read with true, is the suffix tried
        /// when no file for the exact version can be found.
        /// </summary>
        private static string CoreVersion { get; } = Util.GetCoreVersionFromRegistry();
        private static string BaseCoreVersion { get; } = Util.GetCoreVersionFromRegistry(true);

        /// <summary>
        /// Nullable so XML that has no AutoStatus element deserializes to null, which makes
        /// AutoInclude and AutoStatus fall back to the boolean __autoInclude.
        /// </summary>
        [XmlElement("AutoStatus")]
        public System.Nullable<Vulnerability.Statuses> __autoStatus;
        /// <summary>
        /// Boolean form written as AutoInclude; the AutoStatus setter keeps it in step with
        /// __autoStatus.
        /// </summary>
        [XmlElement("AutoInclude")]
        public bool __autoInclude = true;
        public bool AutoDownload = false;
        public bool AutoDownloadDetectedOnly = true;
        public bool GroupPatchesByLangVendor = false;
        public bool DeleteOrphanPatches = false;
        public int MaxPatchAgeToKeep = 0;
        public string PatchesSrcRelativePath = "";
        public string LDAVRelativePath = "";
        public string CVEMoreInfo = "";
        /// <summary>
        /// Kept with the %corename% macro. Only the public PatchDir and PatchesURL properties are
        /// serialized, so the XML holds the expanded path, and reading it back through the setter
        /// puts the macro in again.
        /// </summary>
        private string _patchesDir = @"\\%corename%\LDLogon\patch";
        private string _patchesURL = "http://%corename%/LDLogon/patch";
        public string Username = "";
        /// <summary>
        /// Kept out of the XML under its own name; PasswordEncoded writes it as the Password
        /// element instead.
        /// </summary>
        [XmlIgnore()]public string Password = "";
        private bool _UseProxyServer = false;
        private string _ProxyServerAddress = "";
        private string _ProxyServerPort = "";
        private int _ProxyServerType = 2;
        private bool _HttpSquidProxy = false;
        private bool _RequiresLogin = false;
        private string _ProxyServerUserName = "";
        private string _ProxyServerPassword = "";
        public AlertSeveritiesEnum AlertSeverities = AlertSeveritiesEnum.Critical | AlertSeveritiesEnum.High;
        /// <summary>
        /// Root level of the source tree; each PatchSource can hold ChildSources, which
        /// GetPatchSourcesAsList flattens.
        /// </summary>
        List<PatchSource> _vulnerabilityInfoRelativePathsPreLicenseCheck = new List<PatchSource>();

        [XmlArray("Sites")]
        [XmlArrayItem("Source", typeof(PatchSite))]
		public List<PatchSite> VulnerabilitySites = new List<PatchSite>();
        /// <summary>
        /// Untyped ArrayList; XmlArrayItem tells the serializer that each Lang element is a
        /// PatchLanguage, and the code elsewhere casts entries to that type.
        /// </summary>
        [XmlArray("Languages")]
        [XmlArrayItem("Lang", typeof(PatchLanguage))]
        public ArrayList PatchLanguages = new ArrayList();

        #region Property Accessors

		/// <summary>
		/// Lazy accessor for the shared instance. The first read runs Deserialize, which can touch
		/// the file system and settings and may run a merge. The setter replaces the instance
		/// without saving it.
		/// </summary>
		public static PatchSources Sources
		{
			get
			{
				if ( _sources == null )
				{
					_sources = Deserialize();
				}
				return _sources;
			}
			set
			{
				_sources = value;
			}
		}
		[XmlIgnore()]
		public bool AutoInclude
		{
			// When __autoStatus holds a value, the result is derived from it; otherwise the stored
			// boolean is returned. The setter writes only __autoInclude, so once __autoStatus is
			// set, the getter keeps reporting from AutoStatus.
			get { return (__autoStatus != null) ? AutoStatus == Vulnerability.Statuses.Enabled : __autoInclude; }
			set { __autoInclude = value; }
		}

		[XmlIgnore()]
		public Vulnerability.Statuses AutoStatus
		{
			// With no stored status, __autoInclude true gives Enabled and false gives Unassigned.
			get { return __autoStatus ?? (__autoInclude ? Vulnerability.Statuses.Enabled : Vulnerability.Statuses.Unassigned);  }
			// Writing the status also rewrites the boolean, so both XML elements agree when saved.
			set { __autoStatus = value; __autoInclude = (value == Vulnerability.Statuses.Enabled); }
		}

		/// <summary>
		/// A null site is replaced by GetPreferredSourceSite, which probes sites over the network;
		/// with no site available the result is "". The URL and relative path are joined without a
		/// separator, so callers add the trailing slash themselves.
		/// </summary>
		public string PatchesSrcDir(PatchSite ps)
		{
            if (ps == null)
            {
                ps = GetPreferredSourceSite();
                if(ps == null)
                {
                    return "";
                }
            }
			return ps.URL + PatchesSrcRelativePath;
		}

        public string PatchDir
        {
            get
            {
                return GlobalBiz.ReplaceCoreNameMacro(_patchesDir);
            }
            set
            {
                _patchesDir = GlobalBiz.InsertCoreNameMacroIntoPath(value);
            }
        }

        public string PatchesURL
        {
            get
            {
                return GlobalBiz.ReplaceCoreNameMacro(_patchesURL); 
            }
            set
            {
                _patchesURL = GlobalBiz.InsertCoreNameMacroIntoPath(value);
            }
        }

        /// <summary>
        /// Serialized as the Password element: the ASCII bytes of Password in Base64, e.g. "abc"
        /// becomes "YWJj". An empty element maps back to an empty password, and text that is not
        /// valid Base64 makes the setter throw FormatException during deserialization.
        /// </summary>
        [XmlElement("Password", typeof(string))]
        public string PasswordEncoded
        {
            get
            {
                byte[] bPassword = Encoding.ASCII.GetBytes(Password);
                return Convert.ToBase64String(bPassword);
            }
            set
            {
                if (value.Length == 0)
                    Password = "";
                else
                {
                    byte[] bPassword = Convert.FromBase64String(value);
                    Password = Encoding.ASCII.GetString(bPassword);
                }
            }
        }

        /// <summary>
        /// The proxy members are pass-through properties over private fields; only these public
        /// properties reach the XML, under the element names given.
        /// </summary>
        [XmlElement("UseProxyServer", typeof(bool))]
        public bool UseProxyServer 
        { 
            get 
            { 
                return _UseProxyServer; 
            }
            set
            {
                _UseProxyServer = value;
            }
        }
        [XmlElement("ProxyServerAddress", typeof(string))]
        public string ProxyServerAddress 
        { 
            get 
            { 
                return _ProxyServerAddress; 
            }
            set
            {
                _ProxyServerAddress = value;
            }
        }
        [XmlElement("ProxyServerPort", typeof(string))]
        public string ProxyServerPort 
        { 
            get 
            { 
                return _ProxyServerPort; 
            }
            set
            {
                _ProxyServerPort = value;
            }
        }

        [XmlElement("ProxyServerType", typeof(int))]
        public int ProxyServerType
        {
            get
            {
                return _ProxyServerType;
            }
            set
            {
                _ProxyServerType = value;
            }
        }

        [XmlElement("HttpSquidProxy", typeof(bool))]
        public bool HttpSquidProxy 
        { 
            get 
            { 
                return _HttpSquidProxy; 
            }
            set
            {
                _HttpSquidProxy = value;
            }
        }

        [XmlElement("RequiresLogin", typeof(bool))]
        public bool RequiresLogin
        {
            get
            {
                return _RequiresLogin;
            }
            set
            {
                _RequiresLogin = value;
            }
        }

        [XmlElement("ProxyServerUserName", typeof(string))]
        public string ProxyServerUserName 
        { 
            get 
            { 
                return _ProxyServerUserName; 
            }
            set
            {
                _ProxyServerUserName = value;
            }
        }

        [XmlElement("ProxyServerPassword", typeof(string))]
        public string ProxyServerPassword
        {
            get
            {
                return _ProxyServerPassword;
            }
            set
            {
                _ProxyServerPassword = value;
            }
        }

        [XmlElement("NotificationSettingsUseSSL", typeof(bool))]
        public bool NotificationSettingsUseSSL { get; set; }
        [XmlElement("NotificationSettingsSenderAddress", typeof(string))]
        public string NotificationSettingsSenderAddress { get; set; }
        [XmlElement("SMTPServer", typeof(string))]
        public string SMTPServer { get; set; }
        [XmlElement("NotificationSettingsUserName", typeof(string))]
        public string NotificationSettingsUserName { get; set; }
        [XmlElement("SMTPServerPort", typeof(decimal))]
        public decimal SMTPServerPort { get; set; }
        /// <summary>
        /// Not serialized; the value lives only in encrypted form in
        /// NotificationSettingsEncryptedPassword. When the database is not the Core, the getter
        /// returns the DecryptNotAvailable placeholder without decrypting. The setter ignores that
        /// same placeholder, so writing back a value read on a non-Core database leaves the stored
        /// ciphertext unchanged.
        /// </summary>
        [XmlIgnore()]
        public string NotificationSettingsPassword
        {
            get
            {
                if (!((Database.Database)DBCache.db).IsCore)
                {
                    return DataStrings.DecryptNotAvailable;
                }
                else
                {
                    // An empty or missing ciphertext gives an empty password without calling
                    // DecryptString.
                    if (string.IsNullOrEmpty(NotificationSettingsEncryptedPassword))
                    {
                        return string.Empty;
                    }
                    return AgentBehavior.DecryptString(NotificationSettingsEncryptedPassword);
                }
            }
            set
            {
                if (value != DataStrings.DecryptNotAvailable)
                {
                    NotificationSettingsEncryptedPassword = AgentBehavior.EncryptString(value);
                }
            }
        }
        [XmlElement("NotificationSettingsEncryptedPassword", typeof(string))]
        public string NotificationSettingsEncryptedPassword { get; set; }

        #endregion
        #region General Methods

        /// <summary>
        /// Searches the shared Sources instance, not this one, comparing Prefix case-insensitively;
        /// the first match wins and null means no match. Reading Sources may load it first.
        /// </summary>
        public PatchLanguage FindLanguageByTag(string lang)
        {
            foreach(PatchLanguage pl in Sources.PatchLanguages)
            {
                if(string.Compare(pl.Prefix, lang, true) == 0)
                {
                    return pl;
                }
            }
            return null;
        }

        /// <summary>
        /// An unknown tag counts as disabled.
        /// </summary>
        public bool IsLanguageEnabled(string lang)
        {
            PatchLanguage pl = FindLanguageByTag(lang);
            if (pl == null)
            {
                return false;
            }
            return pl.Enabled;
        }

        /// <summary>
        /// Written under the Sources element name; the private field behind it is not serialized.
        /// </summary>
        [XmlArray("Sources")]
        [XmlArrayItem("Source", typeof(PatchSource))]
        public List<PatchSource> VulnerabilityInfoRelativePathsPreLicenseCheck
        {
            get
            {
                return _vulnerabilityInfoRelativePathsPreLicenseCheck;
            }
            set
            {
                _vulnerabilityInfoRelativePathsPreLicenseCheck = value;
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Flattens the tree depth-first, each parent before its children: roots A (children B, C)
        /// and D give A, B, C, D. The list holds the same objects as the tree, so changing Enabled
        /// on an entry changes the tree, which the merge relies on.
        /// </summary>
        public List<PatchSource> GetPatchSourcesAsList()
        {
            List<PatchSource> retList = new List<PatchSource>();
            GetPatchSourcesAsListInternal(retList, this.VulnerabilityInfoRelativePathsPreLicenseCheck);
            return retList;
        }

        /// <summary>
        /// A null ChildSources list ends the recursion for that branch.
        /// </summary>
        void GetPatchSourcesAsListInternal(List<PatchSource> results, List<PatchSource> sources)
        {
            if (sources == null)
            {
                return;
            }
            foreach (PatchSource ps in sources)
            {
                results.Add(ps);
                GetPatchSourcesAsListInternal(results, ps.ChildSources);
            }
        }

        /// <summary>
        /// Returns the first enabled site whose source file can be opened. If none can, it returns
        /// the first disabled site that answers, and null if no site answers at all.
        /// </summary>
        public PatchSite GetPreferredSourceSite()
        {
            PatchSite preferredSite = SelectASourceSite(true);
            if (preferredSite == null)
            {
                preferredSite = SelectASourceSite(false);
            }
            return preferredSite;
        }

        /// <summary>
        /// Builds e.g. "ENU_PatchSourcesV.xml" when CoreVersion is V; with baseVersionFallback the
        /// BaseCoreVersion suffix is used instead.
        /// </summary>
        public static string GetPatchSourcesFileName(string lang = "ENU", bool baseVersionFallback = false)
        {
            string versionSuffix = baseVersionFallback ? BaseCoreVersion : CoreVersion;

            return lang + "_PatchSources" + versionSuffix + ".xml";
        }

        /// <summary>
        /// Prefers the copy inside the ldmain subfolder when that file exists there. Otherwise it
        /// returns the path in the main folder whether or not that file exists, so callers still
        /// check File.Exists.
        /// </summary>
        private static string GetLDMainFilePath(string filename)
        {
            string fullPath = Path.Combine(DB.LDMainPath, @"ldmain\" + filename);
            if (!File.Exists(fullPath))
            {
                fullPath = Path.Combine(DB.LDMainPath, filename);
            }
            return fullPath;
        }
        /// <summary>
        /// Walks the sites in list order, considering only those whose Enabled equals the argument.
        /// A site passes when its English source file can be opened, first for the exact Core
        /// version and then for the base version. Each probe is logged through ProgressEvent and
        /// RollingLog.
        /// </summary>
        protected PatchSite SelectASourceSite(bool enabled)
        {
            if (VulnerabilitySites == null || VulnerabilitySites.Count == 0)
            {
                return null;
            }
            foreach (PatchSite psource in VulnerabilitySites)
            {
                if (psource.Enabled == enabled)
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.Log, String.Format(PatchResources.GetString("ProgressEvent.VerifyingSite"), psource.Description, psource.URL));

                    // Get the one matching our Core version number first, falling back to a base-level Core
                    // if Core is newer than what this version of the SC is expecting.
                    string backUpPath = StreamHelper.AddSlash(psource.URL + PatchesSrcRelativePath) + GetPatchSourcesFileName();
                    // Attempt 0 uses the exact-version name; attempt 1 uses the base-version name
                    // set at the end of attempt 0.
                    for (int i = 0; i < 2; ++i)
                    {
                        // Only whether a stream opens matters; the using block disposes it right
                        // away.
                        using (Stream byteStream = StreamHelper.GetStreamForPath(backUpPath))
                        {
                            if (byteStream != null)
                            {
                                ProgressEvent.TriggerEvent(ProgressEventTypes.Success, PatchResources.GetString("ProgressEvent.VerifiedSite"));
                                return psource;
                            }
                        }
                        RollingLog.Log("{0} attempt failed.", (i == 0) ? "First" : "Second");
                        // Try to pull the patch sources with a low-version fallback
                        backUpPath = StreamHelper.AddSlash(psource.URL + PatchesSrcRelativePath) + GetPatchSourcesFileName("ENU", true);
                    }
                    // After both attempts fail for a site, the last StreamHelper error is logged
                    // and the search moves on to the next matching site.
                    RollingLog.Log(string.Format(PatchResources.GetString("ProgressEvent.SiteVerificationFailed"), StreamHelper.LastError));
                }
            }
            return null;
        }

        /// <summary>
        /// if patchSources are the same, returns 0, else returns -1
        /// </summary>
        /// <param name="one"></param>
        /// <param name="two"></param>
        /// <returns>if patchSources are the same, returns 0</returns>
        private static int ComparePatchSourceLists(List<PatchSource> one, List<PatchSource> two)
        {
            if (one == null && two == null) return 0;
            if (one != null && two == null) return -1;
            if (one == null && two != null) return -1;
            one.Sort();
            two.Sort();
            if (one.Count != two.Count) return -1;
            for (int i = 0; i < one.Count; ++i)
            {
                if (one[i].URL != two[i].URL)
                    return -1;
                if (one[i].License != two[i].License)
                    return -1;
                if (one[i].Description != two[i].Description)
                    return -1;
                int cpsRet = ComparePatchSourceLists(one[i].ChildSources, two[i].ChildSources);
                if (cpsRet != 0)
                    return cpsRet;
            }
            return 0;
        }
        /// <summary>
        /// Equality test used by the merge; it returns 0 when the content-defining fields match and
        /// -1 otherwise. Sites are compared in list order by URL, Description and ReputationURL,
        /// and languages by Prefix only. Enabled flags are not compared, so a user's enable or
        /// disable choices alone never count as new content.
        /// </summary>
        private int CompareTo(PatchSources ps)
        {
            if (PatchesSrcRelativePath != ps.PatchesSrcRelativePath) 
                return -1;
            if (CVEMoreInfo != ps.CVEMoreInfo)
                return -1;
            int cpsRet = ComparePatchSourceLists(VulnerabilityInfoRelativePathsPreLicenseCheck, ps.VulnerabilityInfoRelativePathsPreLicenseCheck);
            if (cpsRet != 0)
                return cpsRet;
            if (VulnerabilitySites.Count != ps.VulnerabilitySites.Count)
                return -1;
            for (int i = 0; i < VulnerabilitySites.Count; ++i)
            {
                if (VulnerabilitySites[i].URL != ps.VulnerabilitySites[i].URL)
                    return -1;
                if (VulnerabilitySites[i].Description != ps.VulnerabilitySites[i].Description)
                    return -1;
                if (VulnerabilitySites[i].ReputationURL != ps.VulnerabilitySites[i].ReputationURL)
                    return -1;
            }
            if (PatchLanguages.Count != ps.PatchLanguages.Count)
                return -1;
            for (int i = 0; i < PatchLanguages.Count; ++i )
            {
                if (((PatchLanguage)PatchLanguages[i]).Prefix != ((PatchLanguage)ps.PatchLanguages[i]).Prefix)
                    return -1;
            }
            if (LDAVRelativePath != ps.LDAVRelativePath)
                return -1;
            return 0;//They are the same, return 0
        }

        /// <summary>
        /// Returns true only when new content was found, differed from the current content, was
        /// merged and was saved. It returns false when the legacy file is read-only, no file could
        /// be opened, the content is unchanged, or an exception occurred.
        /// </summary>
        public bool MergeNewPatchSourcesContent(PatchSite sourceSite, bool bLocalFile)
        {
            Stream fStream = null;
            // IsReadonly checks the read-only attribute of the legacy patchsources.xml file; when
            // that file exists and is read-only, nothing is merged.
            if (IsReadonly) return false;
            try
            {

                string patchesSourceFilename = GetPatchSourcesFileName(PatchResources.GetThreeLetterLanguage());

                // Local fallback order: current language at the exact version, current language at
                // the base version, English at the exact version, English at the base version,
                // then any file matching the language wildcard, then any English file. File.Exists
                // returns false for a null path, so an empty wildcard search also moves on.
                if(bLocalFile)
                {
                    string patchesSourceFilePath = GetLDMainFilePath(patchesSourceFilename);

                    if (File.Exists(patchesSourceFilePath) == false)
                    {
                        RollingLog.Log("Couldn't find {0}.  Falling back to base Core version.", patchesSourceFilePath);
                        patchesSourceFilePath = GetLDMainFilePath(GetPatchSourcesFileName(PatchResources.GetThreeLetterLanguage(), true));
                    }
                    if (File.Exists(patchesSourceFilePath) == false)
                    {
                        RollingLog.Log("Couldn't find {0}.  Falling back to English.", patchesSourceFilePath);
                        patchesSourceFilePath = GetLDMainFilePath(GetPatchSourcesFileName());
                    }
                    if (File.Exists(patchesSourceFilePath) == false)
                    {
                        RollingLog.Log("Couldn't find {0}.  Falling back to base Core version and English.", patchesSourceFilePath);
                        patchesSourceFilePath = GetLDMainFilePath(GetPatchSourcesFileName("ENU", true));
                    } 
                    if (File.Exists(patchesSourceFilePath) == false)
                    {
                        RollingLog.Log("Couldn't find {0}.  Falling back to old version.", patchesSourceFilePath);
                        // The wildcard ignores the version suffix; findLocalPatchSourcesFilePath
                        // returns whichever matching file GetFiles lists first.
                        patchesSourceFilePath = findLocalPatchSourcesFilePath(PatchResources.GetThreeLetterLanguage() + @"_PatchSources*");
                    }
                    if (File.Exists(patchesSourceFilePath) == false)
                    {
                        RollingLog.Log("Couldn't find {0}.  Falling back to English old version.", patchesSourceFilePath);
                        patchesSourceFilePath = findLocalPatchSourcesFilePath(@"ENU_PatchSources*");
                    } 
                    if (File.Exists(patchesSourceFilePath) == false)
                    {
                        return false;
                    }
                    fStream = StreamHelper.GetStreamForPath(patchesSourceFilePath);
                }
                else
                {   // remote file
                    // The remote directory comes from the shared Sources instance's relative path.
                    // The chain mirrors the local order for its first four steps, without the
                    // wildcard searches.
                    string backUpPath = StreamHelper.AddSlash(Sources.PatchesSrcDir(sourceSite));
                    fStream = StreamHelper.GetStreamForPath(backUpPath + patchesSourceFilename);
                    if (fStream == null)
                    {
                        fStream = StreamHelper.GetStreamForPath(backUpPath + GetPatchSourcesFileName(PatchResources.GetThreeLetterLanguage(), true));
                        if (fStream == null)
                        {
                            fStream = StreamHelper.GetStreamForPath(backUpPath + GetPatchSourcesFileName());
                            if (fStream == null)
                            {
                                fStream = StreamHelper.GetStreamForPath(backUpPath + GetPatchSourcesFileName("ENU", true));
                            }
                        }
                    }
                }
                if (fStream == null)
                    return false;

                // The candidate is read into a separate instance so it can be compared before
                // anything on this instance changes.
                XmlSerializer serializer = new XmlSerializer(typeof(PatchSources));
                PatchSources test = (PatchSources)serializer.Deserialize(fStream);
                fStream.Close();
                fStream = null;
                if (test == null)
                {
                    return false;
                }

                if (CompareTo(test) == 0)
                {
                    //No need to merge. PatchSources are the same.
                    return false;
                }

                // The alert and the progress event are raised before the merge, as soon as the
                // content is known to differ.
                Alert alert = new Alert("internal.ldms.SPM.NewPatchSourceInfo");
                alert.CoreName = GlobalBiz.CoreName;
                alert.RaiseAlert();
                ProgressEvent.TriggerEvent(ProgressEventTypes.Success, PatchResources.GetString("ProgressEvent.FoundNewPatchSourceInfo"));

                // fresh source, so "merge" our public old ones into it
                Hashtable enabledHash = new Hashtable();
                foreach (PatchSource psource in GetPatchSourcesAsList())
                {
                    if (psource.Enabled)
                    {
                        enabledHash[psource.URL.ToLower()] = true;
                    }
                }
                foreach (PatchSite psource in VulnerabilitySites)
                {
                    if (psource.Enabled)
                    {
                        enabledHash[psource.URL.ToLower()] = true;
                    }
                }
                // The tree is replaced first and then walked again, so the restored flags land on
                // the new objects.
                VulnerabilityInfoRelativePathsPreLicenseCheck = test.VulnerabilityInfoRelativePathsPreLicenseCheck;
                foreach (PatchSource psource in GetPatchSourcesAsList())
                {
                    if (enabledHash.ContainsKey(psource.URL.ToLower()))
                    {
                        psource.Enabled = (bool)enabledHash[psource.URL.ToLower()];
                    }
                }

                VulnerabilitySites = test.VulnerabilitySites;
                foreach (PatchSite psource in VulnerabilitySites)
                {
                    if (enabledHash.ContainsKey(psource.URL.ToLower()))
                    {
                        psource.Enabled = (bool)enabledHash[psource.URL.ToLower()];
                    }
                }

                // The table is reused for languages, keyed by lowercased Prefix. Here both true
                // and false are kept, using the first entry for each prefix. New languages with a
                // known prefix take the old value, and unknown prefixes keep the file's value.
                enabledHash.Clear();
                foreach (PatchLanguage psource in PatchLanguages)
                {
                    if (!enabledHash.ContainsKey(psource.Prefix.ToLower()))
                    {
                        enabledHash[psource.Prefix.ToLower()] = psource.Enabled;
                    }
                }

                PatchLanguages = test.PatchLanguages;
                foreach (PatchLanguage psource in PatchLanguages)
                {
                    if (enabledHash.ContainsKey(psource.Prefix.ToLower()))
                    {
                        psource.Enabled = (bool)enabledHash[psource.Prefix.ToLower()];
                    }
                }
                // Only these scalar fields come from the new content; proxy, credential, download
                // and notification settings stay as they were on this instance.
                PatchesSrcRelativePath = test.PatchesSrcRelativePath;
                CVEMoreInfo = test.CVEMoreInfo;
                LDAVRelativePath = test.LDAVRelativePath;
                Serialize();
                return true;
            }
            catch (Exception ex)
            {
                // Assignments made before the exception stay in place on this instance. The stream
                // is closed here if it is still open, and the method returns false.
                RollingLog.Log("MergeNewPatchSourcesContent Failed: " + ex.ToString());
                if (fStream != null)
                {
                    fStream.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the ldmain subfolder when that directory exists, otherwise the main folder,
        /// searching only the top level. It returns null when nothing matches.
        /// </summary>
        private string findLocalPatchSourcesFilePath(string namePatern)
        {
            string ldMainFolder = System.IO.Path.Combine(DB.LDMainPath, "ldmain");
            if (!Directory.Exists(ldMainFolder))
            {
                ldMainFolder = DB.LDMainPath;
            }
            DirectoryInfo dir = new DirectoryInfo(ldMainFolder);
            FileInfo[] files = dir.GetFiles(namePatern, SearchOption.TopDirectoryOnly);
            return (files.Length == 0) ? null : files[0].FullName;
        }

        /// <summary>
        /// Always returns an instance; load failures are logged and leave a default object.
        /// </summary>
        public static PatchSources Deserialize()
        {
            // Deserialize from file (don't blow up if any exception)
            PatchSources sources = new PatchSources();
            try
            {
                string patchSourcesFile = GetLDMainFilePath("patchsources.xml");

                if (File.Exists(patchSourcesFile))
                {
                    using (StreamReader patchSourcesReader = new StreamReader(patchSourcesFile))
                    {
                        sources = DeserializeFromString(patchSourcesReader.ReadToEnd());
                    }

                    // Moves the content from the legacy file into settings: the file is deleted
                    // and then saved through Serialize. If deletion fails, Serialize is not
                    // reached and the file is imported again on the next load.
                    try
                    {
                        File.Delete(patchSourcesFile);
                        sources.Serialize();
                    }
                    catch
                    {
                        RollingLog.Log("Note: Did not delete {0}.", patchSourcesFile);
                    }
                }
                else
                {
                    // Without a legacy file, the content comes from the stored settings string;
                    // unparsable text yields a fresh default instance.
                    string source = PatchSettings.GetStringValue("patchsources.xml");
                    if (!string.IsNullOrEmpty(source))
                    {
                        sources = DeserializeFromString(source) ?? new PatchSources();
                    }
                }
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchSources.Deserialize failed: " + e.Message);
            }
            // An instance with no sites, such as a fresh default, is seeded from the shipped local
            // file. Its empty content differs from any file that has sites, so the merge adopts
            // that file and saves it.
            if (sources.VulnerabilitySites.Count == 0)
                sources.MergeNewPatchSourcesContent(null, true);
            return sources;
        }

        /// <summary>
        /// Returns null rather than throwing when the XML cannot be parsed, after logging the
        /// error.
        /// </summary>
        public static PatchSources DeserializeFromString(string xml)
        {
            TextReader sr = new StringReader(xml);
            PatchSources sources = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(PatchSources));

                PatchSources ret = null;

                ret = (PatchSources)serializer.Deserialize(sr);

                if (ret != null)
                    sources = ret;
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchSources.Deserialize failed: " + e.Message);
            }

            return sources;
        }
        
        /// <summary>
        /// Returns the raw text of the legacy patchsources.xml file, or "" when it is absent or
        /// unreadable; it does not read the settings store that Serialize writes.
        /// </summary>
        public static string GetXML()
        {
            string path = GetLDMainFilePath("patchsources.xml");
            string source = "";

            try
            {
                if (File.Exists(path))
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        StreamReader sr = new StreamReader(fs);
                        source = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                RollingLog.Log("PatchSources.Deserialize failed: " + e.Message);
            }
            return source;
        }
        
		/// <summary>
		/// True only when the legacy file exists and has the read-only attribute set.
		/// </summary>
		public bool IsReadonly
		{
			get
			{
                string patchSourcesFile = GetLDMainFilePath("patchsources.xml");
                if (File.Exists(patchSourcesFile) && (File.GetAttributes(patchSourcesFile) & FileAttributes.ReadOnly) != 0)
                {
                    return true;
                }
                return false;
			}
		}

        /// <summary>
        /// Writes the whole object as XML into the patchsources.xml settings value, not to a file,
        /// and separately stores PatchesURL with the core-name macro expanded. It returns false and
        /// logs when serialization or storage throws.
        /// </summary>
        public bool Serialize()
		{
			try
			{
                XmlSerializer serializer = new XmlSerializer(typeof(PatchSources));

                using (StringWriter sw = new UTF8StringWriter())
                {
                    serializer.Serialize(sw, this);
                    string xml = sw.GetStringBuilder().ToString();
                    PatchSettings.SetStringValue("patchsources.xml", xml);
                }
                PatchSettings.SetStringValue("PatchesURL", PatchesURL);
				return true;
			}
            catch (Exception e)
            {
                RollingLog.Log("PatchSources.Serialize failed: " + e.Message);
                return false;
            }
		}

        #endregion
    }
}

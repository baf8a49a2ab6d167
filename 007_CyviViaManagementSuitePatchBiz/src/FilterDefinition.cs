namespace CyviVia.ManagementSuite.PatchBiz
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using CyviVia.ManagementSuite.Data;
    using CyviVia.ManagementSuite.Database;
    using CyviVia.ManagementSuite.PatchBiz.Business;
    using CyviVia.ManagementSuite.PatchBiz.PatchTelemetry;
    using CyviVia.ManagementSuite.PatchBiz.XML;
    using CyviVia.ManagementSuite.Data.Workflow;
    using Quamenia.ManagementSuite.Telemetry;

    /// <summary>
    /// This class is used to represent a filter that has been defined by the user. It is used
    /// to apply user defined filters when patch data is rebuilt.
    /// </summary>
    [Serializable]
    public class FilterDefinition
    {
        /// <summary>
        /// Create a new filter definition with default values.
        /// </summary>
        public FilterDefinition()
        {
            DefaultBaseName = PBResources.FilterDefinition_DefaultName;
            this.Initialize();
        }

        /// <summary>
        /// Represents a severity type and a list of levels associated with it
        /// </summary>
        [Serializable]
        public struct SeverityTypeAndLevels
        {
            /// <summary>
            /// The severity type that was defined by the user
            /// </summary>
            public Vulnerability.VulnerabilitySeverityType type { get; set; }

            /// <summary>
            /// The list of severity levels associated with it
            /// </summary>
            public List<Vulnerability.SeverityEnum> levels { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="type">The type that was defined by the user</param>
            /// <param name="levels">The list of levels associated with it</param>
            public SeverityTypeAndLevels(Vulnerability.VulnerabilitySeverityType type, List<Vulnerability.SeverityEnum> levels)
            {
                this.type = type;
                this.levels = levels;
            }
        }

        /// <summary>
        /// Represents a Severity used to filter.
        /// A severity is considered a OS enum value associated with a type and severity level for this given type.
        /// </summary>
        public struct FiltrableSeverity
        {
            /// <summary>
            /// The OS to filter (Windows, RedHat, Suse enums)
            /// </summary>
            public FiltrableOS OS { get; set; }

            public FiltrableSeverity(FiltrableOS os, Vulnerability.VulnerabilitySeverityType type, List<Vulnerability.SeverityEnum> levels)
            {
                this.OS = os;
                this.SeverityTypeAndLevels = new SeverityTypeAndLevels(type, levels);
            }

            /// <summary>
            /// The severity definition (Severity type and levels)
            /// </summary>
            public SeverityTypeAndLevels SeverityTypeAndLevels { get; set; }
        }

        #region Constants
        /// <summary>
        /// The static string used to separate the product id and the platform id
        /// </summary>
        [XmlIgnore]
        public static string HardCodedSeparator { get { return "HarcodedSeparator"; } }
        #endregion

        /// <summary>
        /// The default base name for a filter, used when the name is not defined by the user. e.g.: Filter (1)
        /// </summary>
        private readonly String DefaultBaseName;

        /// <summary>
        /// For faster lookup HashSet containing all the vendors (IDs) the filter applies to (missing patches).
        /// </summary>
        public HashSet<uint> Vendors;

        /// <summary>
        /// For faster lookup HashSet containing all the vendors (Names) the filter applies to (non-calvavex products).
        /// </summary>
        public HashSet<string> Vendors_NonCalvavex;

        /// <summary>
        /// For faster lookup HashSet containing all the families (IDs) the filter applies to (missing patches).
        /// Since family ID can be null we just ignore everything that has no ID.
        /// </summary>
        public HashSet<uint?> Families;

        #region Privates
        /// <summary>
        /// Filter name.
        /// </summary>
        private string _filterName;

        /// <summary>
        /// All the filter definitions.
        /// </summary>
        private static List<FilterDefinition> _definitions;
        #endregion

        #region Properties
        /// <summary>
        /// Is this filter enabled or not? By default, this is false.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Should this filter be applied during the creation of the initial patch data or after the patch data has been
        /// downloaded and imported? By default, this is false (i.e., initial patch sync).
        /// </summary>
        public bool IsPostDownload { get; set; }

        /// <summary>
        /// ID of this filter as defined in the database.
        /// </summary>
        [XmlIgnore]
        public int FilterID { get; set; }

        /// <summary>
        /// A list of Platform IDs that will be matched against this patch's platform ids.
        /// </summary>
        public List<string> PlatformsIDs { get; set; }

        /// <summary>
        /// A list of Calvavex Product IDs that will be matched against this patch's product ids.
        /// </summary>
        public List<int> CalvavexProductsIDs { get; set; }

        /// <summary>
        /// A list of Non-Calvavex product Name + PlatformId.
        /// </summary>
        public List<string> NonCalvavexProductsIDs { get; set; }

        /// <summary>
        /// A list of group IDs that should be a member of this vulnerability after it is imported.
        /// </summary>
        public HashSet<int> GroupsIDs { get; set; }

        /// <summary>
        /// A list of workflow IDs that should be a member of this vulnerability after it is imported.
        /// </summary>
        public HashSet<int> WorkFlowsIDs { get; set; }

        /// <summary>
        /// A list of severities that should be matched against this vulnerabilities severity.
        /// </summary>
        public List<FiltrableSeverity> Severities { get; set; }

        /// <summary>
        /// Should the vulnerabilities in this filter be added to the patch tuesday group after import?
        /// </summary>
        public bool AddToPatchTuesday { get; set; }

        /// <summary>
        /// Should the vulnerabilites be added to the delayed or non-delayed patch tuesday group.
        /// </summary>
        public bool DelayedPatchTuesday { get; set; }

        /// <summary>
        /// The delayed value associated with a patch tuesday group
        /// </summary>
        public Int32 DelayPatchTuesday { get; set; }

        /// <summary>
        /// Description of the filter that is defined by the user
        /// </summary>
        public string Description { get; set; }

        //Now maintained here so we can import it later
        public string GUID { get; set; }

        public bool IsPatchCampaignFilter { get; set; }

        /// <summary>
        /// Gets, Sets FilterName
        /// </summary>
        public string FilterName
        {
            get
            {
                // An empty name is replaced on first read by a generated unique name and cached,
                // so the name is fixed from then on even if other filters change.
                if (_filterName != string.Empty)
                    return _filterName;

                _filterName = this.GetUniqueName();
                return _filterName;
            }

            set
            {
                _filterName = value;
            }
        }

        /// <summary>
        /// Gets the Filter definition as a Xml std string.
        /// </summary>
        public string FilterAsXml
        {
            get
            {
                return GlobalBiz.SerializeObjectToString(this);
            }
        }

        /// <summary>
        /// Gets all the definitions, freshly loaded from the database.
        /// </summary>
        [XmlIgnore]
        public static List<FilterDefinition> Definitions
        {
            get
            {
                // Every read queries the database and replaces the shared static list, discarding
                // anything added to it by Save.
                _definitions = LoadAllFilters();
                return _definitions;
            }
        }
        #endregion

        #region Initializers

        /// <summary>
        /// Initializes a new instance of the filter class.
        /// </summary>
        private void Initialize()
        {
            this.IsEnabled = false;
            this.IsPostDownload = false;
            this.FilterID = -1;
            this._filterName = string.Empty;
            this.Description = string.Empty;
            this.PlatformsIDs = new List<string>();
            this.CalvavexProductsIDs = new List<int>();
            this.NonCalvavexProductsIDs = new List<string>();
            this.GroupsIDs = new HashSet<int>();
            this.WorkFlowsIDs = new HashSet<int>();
            this.Severities = new List<FiltrableSeverity>();
            this.AddToPatchTuesday = false;
            this.DelayedPatchTuesday = false;
            this.DelayPatchTuesday = 0;
            this.GUID = System.Guid.NewGuid().ToString();

            this.Vendors = new HashSet<uint>();
            this.Vendors_NonCalvavex = new HashSet<string>();
            this.Families = new HashSet<uint?>();
        }
        #endregion

        #region Database Interface
        /// <summary>
        /// Save the filter into database.
        /// Note: This methods updates the _filterID.
        /// </summary>
        /// <param name="useTelemetry">if this is true, it will send the telemetry, otherwise, it will not </param>
        /// <returns>true if the save operation was successful, false otherwise.</returns>
        public Boolean Save(Boolean useTelemetry = true)
        {
            try
            {
                var tableName = "FilterDefinition";
                var columns = new[] { "value" };
                var values = new object[] { this.FilterAsXml };

                // IDs of 1 and above mean the row already exists; new filters start at -1 from
                // Initialize, so they take the insert path.
                if (this.FilterID >= 1)
                {
                    DBCache.db.ExecuteUpdate(tableName, columns, values, this.FilterID);
                    if (useTelemetry == true )
                    {
                        this.SendTelemetry(Telemetry.FunctionalityAction.UpdateFilter);
                    }
                    return true;
                }

                int newFilterId = DBCache.db.ExecuteInsert(tableName, columns, values);
                // Only a positive insert id counts as success; otherwise the method falls through
                // and returns false without sending telemetry.
                if (newFilterId > 0)
                {
                    this.FilterID = newFilterId;
                    // The static list may never have been loaded, so it is created before this
                    // filter is added.
                    if (_definitions == null)
                    {
                        _definitions = new List<FilterDefinition>();
                    }
                    _definitions.Add(this);
                    if (useTelemetry == true)
                    {
                        this.SendTelemetry(Telemetry.FunctionalityAction.AddFilter);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any database or serialization failure is logged and reported as false rather
                // than thrown.
                RollingLog.Log(e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Delete this filter from database.
        /// </summary>
        public void DeleteFilter()
        {
            // The static list stays null until Definitions, Save or LoadAllPatchCampaignFilters
            // has filled it, so it is only updated when present.
            _definitions?.Remove(this);
            DBCache.db.ExecuteDelete("FilterDefinition", this.FilterID);
            this.SendTelemetry(Telemetry.FunctionalityAction.DeleteFilter);
        }

        /// <summary>
        /// Delete filters from the database.
        /// </summary>
        /// <param name="filtersToDelete">A list of filters that should be deleted.</param>
        public static void DeleteFilters(List<FilterDefinition> filtersToDelete)
        {
            var ids = new int[filtersToDelete.Count];

            var index = 0;
            foreach (var f in filtersToDelete)
            {
                // IDs are collected so all rows are removed in one delete call after the in-memory
                // list is updated.
                ids.SetValue(f.FilterID, index);
                _definitions?.Remove(f);
                ++index;
            }

            DBCache.db.ExecuteDelete("FilterDefinition", ids);
        }

        /// <summary>
        /// Internaly load all the filters without any specifics conditions.
        /// </summary>
        /// <returns>A list that containes all the filters.</returns>
        public static List<FilterDefinition> LoadAllFilters()
        {
            var allFilters = new List<FilterDefinition>();

            var dataTable = DBCache.db.ExecuteDataTableP("Select * from FilterDefinition", false);

            foreach (DataRow row in dataTable.Rows)
            {
                var value = RowHelper.GetString(row, "value");

                var filter = GlobalBiz.DeserializeObjectFromString<FilterDefinition>(value);
                // The ID is stored outside the XML, since FilterID is XmlIgnore, so it is taken
                // from the row key; -1 when the column is missing.
                filter.FilterID = RowHelper.GetInt(row, "FilterDefinition_Idn", -1);
                allFilters.Add(filter);
            }

            return allFilters;
        }

        public static FilterDefinition GetById(int filterDefinitionIdn)
        {
            // The id is passed as a parameter, not formatted into the SQL text.
            var row = DBCache.db.ExecuteRowP("Select * from FilterDefinition where filterdefinition_idn = @1",
                                             filterDefinitionIdn);

            string value = RowHelper.GetString(row, "value");

            var filter = GlobalBiz.DeserializeObjectFromString<FilterDefinition>(value);
            filter.FilterID = RowHelper.GetInt(row, "FilterDefinition_Idn", -1);

            return filter;
        }

        /// <summary>
        /// Returns all the filters that are not patch campaign filters
        /// </summary>
        public static List<FilterDefinition> LoadAllPatchCampaignFilters()
        {
            // Despite the method name, patch campaign filters are skipped, and the result also
            // replaces the shared static list.
            _definitions = new List<FilterDefinition>();
            DataTable dataTable = DBCache.db.ExecuteDataTableP("Select * from FilterDefinition", false);

            foreach (DataRow row in dataTable.Rows)
            {
                var value = RowHelper.GetString(row, "value");

                FilterDefinition filter = GlobalBiz.DeserializeObjectFromString<FilterDefinition>(value);

                if (filter.IsPatchCampaignFilter)
                {
                    continue;
                }

                filter.FilterID = RowHelper.GetInt(row, "FilterDefinition_Idn", -1);
                _definitions.Add(filter);
            }

            return _definitions;
        }
        #endregion


        #region Privates


        /// <summary>
        /// Genereates a new unique name for this filter.
        /// </summary>
        /// <returns>An unique name.</returns>
        private string GetUniqueName()
        {
            var regExp = new StringBuilder();
            // The pattern matches the bare default name or the default name followed by " (n)";
            // the base name is inserted unescaped, so any regex characters in the resource text
            // act as regex syntax.
            regExp.AppendFormat("(^{0} \\([0-9]*\\)$|^{1}$)", this.DefaultBaseName, this.DefaultBaseName);

            Regex hasFilterNamePattern = new Regex(regExp.ToString());

            var usedNumber = new List<int>();
            // Definitions reloads every filter from the database, so each call here runs a query,
            // and reading def.FilterName can itself generate a name for a loaded filter whose name
            // is empty.
            foreach (FilterDefinition def in Definitions)
            {
                if (hasFilterNamePattern.IsMatch(def.FilterName))
                {
                    // The first run of digits in the name is taken as its number; the bare default
                    // name has none and counts as 0.
                    Match match = Regex.Match(def.FilterName, @"\d+");
                    string usedNumberStr = match.Value.ToString();
                    if (usedNumberStr.Equals(String.Empty))
                    {
                        usedNumberStr = "0";
                    }
                    usedNumber.Add(Int32.Parse(usedNumberStr));
                }
            }

            if (usedNumber.Count == 0) //Easy case, there's no Filter_(x) that matches our format, default it.
            {
                return this.DefaultBaseName;
            }
            //Are we missing some numbers.
            var missingNumber = Enumerable.Range(0, usedNumber.Max()).Except(usedNumber);

            int theMissingNumber = 0;
            if (missingNumber.Count() == 0)
            {
                theMissingNumber = usedNumber.Max() + 1;
            }
            else //Simply get the first missing number.
            {
                theMissingNumber = (int)missingNumber.First();
            }

            // A gap at 0 means the bare default name is free, so it is returned without a number.
            if (theMissingNumber == 0)
            {
                return this.DefaultBaseName;
            }
            var result = new StringBuilder();
            result.AppendFormat(this.DefaultBaseName + " ({0})", theMissingNumber.ToString("D"));
            return result.ToString();
        }

        /// <summary>
        /// Matches the platforms set by the user with the platforms sent by the vulnerability.
        /// </summary>
        /// <param name="vulnerability">The vulnerability.</param>
        /// <returns>True if the platform filtering succeeded, else return false.</returns>
        private bool CheckVulnerabilityPlatforms(VulnerabilityXML vulnerability)
        {
            // No platforms selected means the platform check does not restrict the match.
            if (this.PlatformsIDs.Count == 0)
            {
                return true;
            }

            var patches = vulnerability.AssociatedPatches;
            if (patches == null)
            {
                return false;
            }

            return CheckVulnerabilityOSAgainstOSList(vulnerability, PlatformsIDs);
        }

        /// <summary>
        /// Matches the products (Calvavex or non-calvavex) against this vulnerability.
        /// </summary>
        /// <param name="vulnerability">The vulnerability to proceed.</param>
        /// <param name="contentHelper">A helper for asking thing about the Rolled-up Patch Mapper data.</param>
        /// <returns>True if the product was matched, else false.</returns>
        private bool CheckVulnerabilityProducts(VulnerabilityXML vulnerability, PatchContentHelper contentHelper)
        {
            // No product of either kind selected means the product check does not restrict the
            // match.
            if (this.NonCalvavexProductsIDs.Count + this.CalvavexProductsIDs.Count == 0)
            {
                return true;
            }

            var patches = vulnerability.AssociatedPatches;
            if (patches == null)
            {
                return false;
            }

            var wasACalvavexProduct = false;

            foreach (PatchXML patch in patches)
                if (patch._patch.Guid != null)
                {
                    // Severity 0 marks a service pack patch; its versions are looked up
                    // separately, and a failed lookup rejects the whole vulnerability.
                    if (vulnerability.Severity == 0)
                    {
                        RollingLog.Log("The patch has Service Pack severity.");
                        List<uint> versionIDsForDetailedPatch;
                        if (!contentHelper.TryGetVersionsIdsForServicePackPatchId((Guid)patch._patch.Guid, out versionIDsForDetailedPatch))
                        {
                            return false;
                        }

                        foreach (uint versionId in versionIDsForDetailedPatch)
                        {
                            if (this.CalvavexProductsIDs.Contains((int)versionId))
                            {
                                return true;
                            }
                        }
                    }

                    // Once any patch has a Guid, the non-Calvavex checks below are skipped and an
                    // unmatched result is final.
                    wasACalvavexProduct = true;

                    //Trying the company ID.
                    //we need to retrieve the version of the said calvavex product.
                    //Just get the vendor from here rather than iterating on products.
                    uint vendorId = 0;
                    contentHelper.TryGetVendorIdForPatchId((Guid)patch._patch.Guid, out vendorId);
                    // A zero vendor id means no vendor was found, so it is not looked up in
                    // Vendors.
                    if (vendorId != default)
                    {
                        //If we have a vendor and it's in the list return true
                        if (this.Vendors.Contains(vendorId))
                        {
                            return true;
                        }
                    }

                    //Try the family ID.
                    uint? familyId = null;
                    contentHelper.TryGetFamilyIdForPatchId((Guid)patch._patch.Guid, out familyId);
                    if (familyId != null)
                    {
                        if (this.Families.Contains(familyId))
                        {
                            return true;
                        }
                    }

                    //Trying to apply calvavex product filter
                    //First check to see if the ids are in...if not then we need to check the versions tied to the ids
                    //If all of the children (versions) of the ids is defined then the ids should be set to blue

                    List<uint /*VersionId*/> versionIdsForPatch;
                    if (contentHelper.TryGetVersionsIdsForPatchId((Guid)patch._patch.Guid, out versionIdsForPatch))
                    {
                        foreach (uint versionId in versionIdsForPatch)
                        {
                            if (this.CalvavexProductsIDs.Contains((int)versionId))
                            {
                                return true;
                            }
                        }
                    }
                }

            if (wasACalvavexProduct)
            {
                return false;
            }

            foreach (PatchXML patch in patches)
            {
                if (patch.AssociatedPlatforms != null && patch.AssociatedPlatforms.Count > 0)
                {
                    // Click-to-Run selected as a Calvavex product also matches non-Calvavex
                    // patches whose products contain the Office 365 marker.
                    if (IsClickToRunProductSelected() && IsOffice365Product(patch.AssociatedProducts))
                    {
                        return true;
                    }
                    //We take the first platform.
                    //A patch or a vulnerability only has one platform, that is a pain in the ass to fix but that's how the code was defined.
                    //So in this case, we can't apply multiple platforms to a single vuls.c'est comme ca
                    object firstPlatform = patch.AssociatedPlatforms[0];

                    // Vendor names are compared in upper case, so Vendors_NonCalvavex must hold
                    // upper-case names to match.
                    var vendor = patch.getVendor().ToUpper(); //we don't use the id but the string

                    //See if we can match the vendor
                    var matchVendor = Vendors_NonCalvavex.Contains(vendor); //allways uppercase
                    if (matchVendor)
                    {
                        return true;
                    }

                    try
                    {
                        // Product keys are stored as product name, separator and root platform
                        // key, so the patch platform prefix is mapped back to its root before
                        // building the key.
                        var rootPlatform = GetRootPlatform(firstPlatform.ToString());

                        foreach (object product in patch.AssociatedProducts)
                        {
                            // For example product "Foo" on a prefix under root "Ubuntu" gives
                            // "FOO" + HardCodedSeparator + "Ubuntu".
                            var toMatch = product.ToString().ToUpper() + HardCodedSeparator + rootPlatform;

                            if (NonCalvavexProductsIDs.Contains(toMatch))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception getRootPlatform)
                    {
                        // An unknown platform only skips the product comparison for this patch;
                        // the loop continues with the next patch.
                        RollingLog.Log(getRootPlatform.Message);
                    }

                }
            }
            return false;
        }

        private Boolean IsClickToRunProductSelected()
        {
            // Product ID 5277 is treated as the Click-to-Run selection.
            return this.CalvavexProductsIDs.Contains(5277);
        }

        private Boolean IsOffice365Product(ArrayList products)
        {
            foreach (var product in products)
            {
                if (product.ToString().Contains("OFFICE365_"))
                {
                    return true;
                }
            }
            return false;
        }

        private String GetRootPlatform(String firstPlatform)
        {
            //then we take the prefix
            //ie windows7sp1 becomes windows7
            //we need to find the prefix that corresponds to a windows7sp1 and return it.
            foreach (var platform in PatchDataImporter.Platforms)
            {
                //and iterate over this platform subplatforms
                if (platform.Value.Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()).Contains(firstPlatform.ToUpper()))
                {
                    return platform.Key;
                }
            }
            // Reached when no platform group lists the prefix; the caller catches and logs it.
            throw new Exception("The given platform prefix does not exist"); //we should never go there.
        }

        /// <summary>
        /// Matches the severity (type and level) against this vulnerability.
        /// </summary>
        /// <param name="vulnerability">The vulnerability to proceed.</param>
        /// <returns>True if the severity can be applied, else false.</returns>
        private bool CheckVulnerabilitySeverity(VulnerabilityXML vulnerability, PatchContentHelper contentHelper)
        {
            //If empty, this filter can be applied
            if (this.Severities.Count == 0)
            {
                return true;
            }
            //No patches means no way to apply or not, false
            if (vulnerability.AssociatedPatches == null)
            {
                return false;
            }

            //We iterate through all of the severities.
            //The current filter item needs to satisfy all of the 4 criteria if we define them.
            foreach (FiltrableSeverity severity in this.Severities)
            {
                // A severity entry applies only when one of the vulnerability's patch platforms
                // belongs to its OS; otherwise the next entry is tried.
                if (CheckSeverityOs(vulnerability, severity.OS) == false)
                    continue;
                //if the severity type is the same
                if (severity.SeverityTypeAndLevels.type == vulnerability._v.SeverityType)
                {
                    foreach (Vulnerability.SeverityEnum expectedSeverityForThisType in severity.SeverityTypeAndLevels.levels)
                    {
                        // The level enum is compared by numeric value with the vulnerability
                        // severity, and any entry that matches is enough.
                        if (((int)expectedSeverityForThisType) == vulnerability.Severity)
                        {
                            //if the patch os matches any of the OS found
                            return true;
                        }
                    }
                }

            }
            return false;
        }

        private bool CheckSeverityOs(VulnerabilityXML vul, FiltrableOS os)
        {
            IEnumerable<string> accOs = new List<string>();
            // Linux/Unix is not a single platform group, so the prefixes of all listed Unix groups
            // are combined; each key must exist in Platforms or the indexer throws.
            if (os.ToFriendlyString() == "Linux/Unix")
            {
                accOs = accOs.Concat(PatchDataImporter.Platforms["Rhlinux"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
                accOs = accOs.Concat(PatchDataImporter.Platforms["Suselinux"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
                accOs = accOs.Concat(PatchDataImporter.Platforms["Sles9"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
                accOs = accOs.Concat(PatchDataImporter.Platforms["HPUX"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
                accOs = accOs.Concat(PatchDataImporter.Platforms["Solaris2"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
                accOs = accOs.Concat(PatchDataImporter.Platforms["CentOS"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
                accOs = accOs.Concat(PatchDataImporter.Platforms["Ubuntu"].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper()));
            }
            else
            {
                // For other OS values the friendly string must be a key of
                // PatchDataImporter.Platforms.
                accOs = PatchDataImporter.Platforms[os.ToFriendlyString()].Platforms.ToArray().Select(item => ((PlatformXML)item).Prefix.ToUpper());
            }

            return CheckVulnerabilityOSAgainstOSList(vul, accOs);
        }

        private bool CheckVulnerabilityOSAgainstOSList(VulnerabilityXML vul, IEnumerable<string> AcceptedOs)
        {
            ArrayList souldMatch = vul.AssociatedPatches;
            foreach (PatchXML souldMatchItem in souldMatch)
            {
                //we have several platforms per patch, an OR condition is necessary.
                foreach (string platform in souldMatchItem.AssociatedPlatforms)
                {
                    // Platforms are compared in upper case against upper-cased prefixes; any
                    // single patch platform that matches accepts the vulnerability.
                    if (AcceptedOs.Contains(platform.ToUpper()))
                    {
                        return true; //this patche matched the filter
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Does this filter apply to the given vulnerability?
        /// </summary>
        /// <param name="vul">The vulnerability to try the filter against.</param>
        /// <returns>If the filter applies to the given vulnerability.</returns>
        public bool DoesFilterApply(VulnerabilityXML vul, PatchContentHelper ch)
        {
            // All three checks must pass; evaluation stops at the first that fails, so later ones
            // can assume AssociatedPatches is not null.
            return this.CheckVulnerabilitySeverity(vul, ch) && this.CheckVulnerabilityProducts(vul, ch) && this.CheckVulnerabilityPlatforms(vul);
        }

        /// <summary>
        /// Adds the vulnerability to  custom groups that are defined by the user.
        /// </summary>
        /// <param name="vulnerability">The vulnerability to add.</param>
        private void AddVulnerabilityToGroups(Vulnerability vulnerability)
        {
            foreach (int groupId in this.GroupsIDs)
            {
                try
                {
                    //Magic number: -1 => inventory, -2 => compliance, they should be ignored (groups cannot have negative ids).
                    //note that if 2 things are equals to -1 or -2 => no error but nothing done.
                    if (groupId <= 0)
                    {
                        continue;
                    }

                    CustomVulnerabilityGroup group = new CustomVulnerabilityGroup();
                    group.NewMember("CustomGroupVuln", groupId, vulnerability.ID, false, true);
                }
                catch
                {
                    RollingLog.Log("FilterDefinition.AddVulnerabilityToGroupsNot adding {0} to group {1}.  Item could be added already or group may not exist.", vulnerability.Vul_ID, groupId);
                }
            }
        }

        /// <summary>
        /// Adds this vulnerability to the Patch Tuesday group based on the name of the filter.
        /// </summary>
        /// <param name="vulnerability">The vulnerability to add.</param>
        private void AddVulnerabilityToPatchTuesdayGroup(Vulnerability vulnerability)
        {
            if (this.AddToPatchTuesday == false)
                return;

            string filterName = this.GeneratePathTuesdayGroupName();

            string rootText = DataStrings.CustomVulnerabilityGroup_RootText_My;
            string section = DataStrings.ECustomGroup_PatchTuesdayGroups;
            // The group path is root, section and filter month name joined with " + ", so each
            // month and delay gets its own group.
            string evaluatedGroupName = string.Format("{0} + {1} + {2}", rootText, section, filterName);
            ECustomGroup group = ECustomGroup.FindOrCreateGroup(GroupMemberType.Vulnerability, evaluatedGroupName, false);
            group.NewMember(vulnerability.ID);
        }

        /// <summary>
        /// Calculates the patch tuesday group name given a delay from the current month.
        /// </summary>
        /// <param name="thedelay">Number of days delayed from the patch tuesday.</param>
        /// <param name="date">The date which calculatiuons are requested from.</param>
        /// <param name="delayed">Enabled delays or not.</param>
        /// <param name="FilterName">BaseName of this group.</param>
        /// <returns>A name containing PATCH TUESDAY filtername and delay days.</returns>
        public static string InternalGeneratePathTuesdayGroupName(int thedelay, DateTime date, bool delayed, String FilterName)
        {
            int delay = thedelay;
            if (delayed == false)
            {
                delay = 0;
            }
            var evaluatedGroupName = string.Empty;
            // The second Tuesday of the month is used as the patch day; the other two are the same
            // day one and two months back.
            var lastTuespaymonth = Util.NthWeekdayOfMonth(date, DayOfWeek.Tuesday, 2);
            var lastminustwo = Util.NthWeekdayOfMonth(date.AddMonths(-1), DayOfWeek.Tuesday, 2);
            var lastminusthree = Util.NthWeekdayOfMonth(date.AddMonths(-2), DayOfWeek.Tuesday, 2);

            // With delay d the date is moved back d days before choosing the month, e.g. on the
            // 12th with a patch day on the 10th and d = 5 the 7th is used, so the group belongs to
            // the previous month.
            if (date.AddDays(-delay) >= lastTuespaymonth)
            {
                if (delay != 0)
                {
                    evaluatedGroupName = string.Format("{0} {1}{2} - Delayed by {3} day(s)", FilterName, lastTuespaymonth.ToString("MMM"), lastTuespaymonth.ToString("yy"), delay);
                }
                else
                {
                    evaluatedGroupName = string.Format("{0} {1}{2}", FilterName, lastTuespaymonth.ToString("MMM"), lastTuespaymonth.ToString("yy"));
                }
            }
            else if (date.AddDays(-delay) >= lastminustwo)
            {
                if (delay != 0)
                {
                    evaluatedGroupName = string.Format("{0} {1}{2} - Delayed by {3} day(s)", FilterName, lastminustwo.ToString("MMM"), lastminustwo.ToString("yy"), delay);
                }
                else
                {
                    evaluatedGroupName = string.Format("{0} {1}{2}", FilterName, lastminustwo.ToString("MMM"), lastminustwo.ToString("yy"));
                }
            }
            else
            {
                if (delay != 0)
                {
                    evaluatedGroupName = string.Format("{0} {1}{2} - Delayed by {3} day(s)", FilterName, lastminusthree.ToString("MMM"), lastminusthree.ToString("yy"), delay);
                }
                else
                {
                    evaluatedGroupName = string.Format("{0} {1}{2}", FilterName, lastminusthree.ToString("MMM"), lastminusthree.ToString("yy"));
                }
            }
            return evaluatedGroupName;
        }

        /// <summary>
        /// Uses the same rule as InternalGeneratePathTuesdayGroupName, with today's date and this
        /// filter's settings and name.
        /// </summary>
        private string GeneratePathTuesdayGroupName()
        {
            DateTime date = DateTime.Today;
            int delay = this.DelayPatchTuesday;
            if (this.DelayedPatchTuesday == false)
            {
                delay = 0;
            }
            string evaluatedGroupName;
            var lastTuespaymonth = Util.NthWeekdayOfMonth(date, DayOfWeek.Tuesday, 2);
            var lastminustwo = Util.NthWeekdayOfMonth(date.AddMonths(-1), DayOfWeek.Tuesday, 2);
            var lastminusthree = Util.NthWeekdayOfMonth(date.AddMonths(-2), DayOfWeek.Tuesday, 2);

            if (date.AddDays(-delay) >= lastTuespaymonth)
            {
                if (delay != 0)
                {
                    evaluatedGroupName = string.Format("{0} {1}{2} - Delayed by {3} day(s)", this.FilterName, lastTuespaymonth.ToString("MMM"), lastTuespaymonth.ToString("yy"), delay);
                }
                else
                {
                    evaluatedGroupName = string.Format("{0} {1}{2}", this.FilterName, lastTuespaymonth.ToString("MMM"), lastTuespaymonth.ToString("yy"));
                }
            }
            else if (date.AddDays(-delay) >= lastminustwo)
            {
                if (delay != 0)
                {
                    evaluatedGroupName = string.Format("{0} {1}{2} - Delayed by {3} day(s)", this.FilterName, lastminustwo.ToString("MMM"), lastminustwo.ToString("yy"), delay);
                }
                else
                {
                    evaluatedGroupName = string.Format("{0} {1}{2}", this.FilterName, lastminustwo.ToString("MMM"), lastminustwo.ToString("yy"));
                }
            }
            else
            {
                if (delay != 0)
                {
                    evaluatedGroupName = string.Format("{0} {1}{2} - Delayed by {3} day(s)", this.FilterName, lastminusthree.ToString("MMM"), lastminusthree.ToString("yy"), delay);
                }
                else
                {
                    evaluatedGroupName = string.Format("{0} {1}{2}", this.FilterName, lastminusthree.ToString("MMM"), lastminusthree.ToString("yy"));
                }
            }
            return evaluatedGroupName;
        }

        /// <summary>
        /// Adds this vulnerability to all the defined workflows.
        /// </summary>
        /// <param name="vulnerability">The vulnerability to proceed.</param>
        private void AddVulnerabilityToWorkFlows(Vulnerability vulnerability)
        {
            foreach (int workflow in this.WorkFlowsIDs)
            {
                // Each workflow is added with a second argument of 0.
                var db = new DBVulToWorkflow(vulnerability.ID);
                db.AddToWorkflow(workflow, 0);
            }
        }

        private void ApplyFilterUnsavedVulnerability(VulnerabilityXML vulnerability)
        {
            // Before the vulnerability is saved, the -1 and -2 group markers are only stored as
            // Alert and Compliance flags on it.
            if (this.GroupsIDs.Contains(-1))
                vulnerability._v.Alert = true;

            if (this.GroupsIDs.Contains(-2))
                vulnerability._v.Compliance = true;
        }

        private void ApplyFilterSavedVulnerability(VulnerabilityXML vulnerability)
        {
            // Campaign filters only feed their campaign and skip groups, workflows and the patch
            // day group.
            if (this.IsPatchCampaignFilter)
            {
                this.AddVulnerabilityToCampaign(vulnerability._v);
            }
            else
            {
                this.AddVulnerabilityToGroups(vulnerability._v);
                this.AddVulnerabilityToWorkFlows(vulnerability._v);
                this.AddVulnerabilityToPatchTuesdayGroup(vulnerability._v);
            }
        }

        private void AddVulnerabilityToCampaign(Vulnerability v)
        {
            int campaignInstanceID = -1;
            int firstCampaignStepID = -1;
            this.GetPatchCampaignAndStepIDs(out campaignInstanceID, out firstCampaignStepID);
            // Nothing is added unless an active campaign with a first step exists for this filter.
            if (campaignInstanceID != -1 && firstCampaignStepID != -1)
            {
                this.InsertPatchCampaingStepVulnerability(v, campaignInstanceID, firstCampaignStepID);
            }
        }

        private void InsertPatchCampaingStepVulnerability(Vulnerability v, int campaignInstanceID, int firstCampaignStepID)
        {
            string[] columns = new string[] { "Name", "Vulnerability_Idn", "Vul_ID", "PatchCampaignStep_Idn", "PatchCampaign_Idn", "SyncEnabled", "Type", "PercentComplete", "DeviceCountTotal", "Revision", "IsWindowsUpdate" };
            int id = DBCache.db.ExecuteInsert("PatchCampaignStepVulnerability", columns, v.Name, v.ID, v.Vul_ID, firstCampaignStepID, campaignInstanceID, 0, v.Type, 0, 0, 0, v.IsWindowsUpdate());
            if (id < 0)
            {
                RollingLog.Log("Could not save vulnerability to DB for step ID {0}, campaign ID {1}", firstCampaignStepID, campaignInstanceID);
            }
        }

        private void GetPatchCampaignAndStepIDs(out int campaignInstanceID, out int firstCampaignStepID)
        {
            var sql = "select instance.PatchCampaign_Idn, PatchCampaignStep_Idn from PatchCampaignTemplate AS template " +
                    "join PatchCampaign AS instance on template.PatchCampaignTemplate_Idn = instance.PatchCampaignTemplate_Idn " +
                    "join PatchCampaignStep AS step on step.PatchCampaign_Idn = instance.PatchCampaign_Idn " +
                    string.Format("where template.FilterDefinition_Idn = {0} AND instance.State = 1 AND step.RunOrder = 1", this.FilterID);

            DataTable dt = DBCache.db.ExecuteDataTable(sql);

            if (dt == null || dt.Rows.Count == 0)
            {
                campaignInstanceID = -1;
                firstCampaignStepID = -1;
                return;
            }

            campaignInstanceID = RowHelper.GetInt(dt.Rows[0], "PatchCampaign_Idn", -1);
            firstCampaignStepID = RowHelper.GetInt(dt.Rows[0], "PatchCampaignStep_Idn", -1);
        }

        /// <summary>
        /// Apply this filter if the vulnerable criteria matches.
        /// </summary>
        /// <param name="vulnerability">The vulnerability to test the criteria against.</param>
        public void ApplyFilter(VulnerabilityXML vulnerability, PatchContentHelper contentHelper, bool isVulnerabilitySaved)
        {
            try
            {
                if (this.DoesFilterApply(vulnerability, contentHelper) == false)
                {
                    return;
                }

                // Unsaved vulnerabilities have no database ID yet, so only flags can be set;
                // memberships need the saved vulnerability.
                if (isVulnerabilitySaved == false)
                {
                    this.ApplyFilterUnsavedVulnerability(vulnerability);
                }
                else
                {
                    this.ApplyFilterSavedVulnerability(vulnerability);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so one failing filter does not stop the
                // caller from applying others.
                RollingLog.Log("PatchBiz.FilterDefinition An exception occur while trying to apply new filtering :" + ex.Message);
            }
        }

        /// <summary>
        /// Sends to the coordinator the telemetry usage for this class.
        /// </summary>
        private void SendTelemetry(Telemetry.FunctionalityAction functionalityAction)
        {
            // Telemetry failures are logged only and never fail the save or delete that sent them.
            try
            {
                PatchFilteringTelemetry telemetry = new PatchFilteringTelemetry();
                telemetry.SendTelemetryData(Telemetry.Component.Patching, Telemetry.Functionality.Patch_Management, functionalityAction, this);
            }
            catch (Exception ex)
            {
                RollingLog.Log("PatchBiz.FilterDefinition An exception occured while trying to send telemetry :" + ex.Message);
            }
        }
        #endregion
    }

    public class IAVADictionary : Dictionary<string, List<IAVA>>
    {

    }

}

/*
 * Represents one rule for vulnerability definitions, stored as a row in the PatchSettings table. A
 * rule matches by type, by severity and, if set, by a case-insensitive product or vendor text
 * test, and it carries target status, autofix, disable-replaced, group, tag, scope and workflow
 * settings. Save writes the rule as XML under a name built from its type, severity and comparison
 * fields. FromString reads either that XML or an older underscore-delimited string. A static list
 * of all rules is loaded on first use, sorted so general rules come first, and cleared by every
 * Save and Delete. The two Upgrade methods turn older settings into rules of this kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// Public fields and properties take part in XML serialization through ValueAsXml and
    /// FromString; IComparable lets LoadAllFilters sort the cached list with CompareTo.
    /// </summary>
    public class DefinitionFilter : IComparable
    {
        /// <summary>
        /// Kept out of the XML, so the stored text never carries the row id; Find and
        /// LoadAllFilters set it after parsing, and Save compares it before and after writing. A
        /// value of -1 means the object did not come from a row.
        /// </summary>
        [XmlIgnore]
        public int ID = -1; //Should be set to that of the PatchSettingsRow so that we know whether or not to update or insert.
        /// <summary>
        /// The legacy string in ValuesAsString stores these as integers (None 0, Product 1, Vendor
        /// 2), so reordering members changes how stored strings are read back; None turns off text
        /// matching in DoesFilterApply.
        /// </summary>
        public enum ComparisonProperty
        {
            None,
            Product,
            Vendor,
        }

        /// <summary>
        /// Stored as an integer in the legacy string (Contains 0, Equals 1); DoesFilterApply treats
        /// every value other than Equals as Contains.
        /// </summary>
        public enum ContainsOrEquals
        {
            Contains,
            Equals
        }

        /// <summary>
        /// VulnerabilityType.AllTypes acts as a wildcard in DoesFilterApply and sorts first in
        /// CompareTo.
        /// </summary>
        public VulnerabilityType Type;
        /// <summary>
        /// SeverityEnum.NumSeverities acts as the any-severity wildcard in DoesFilterApply and
        /// CompareTo.
        /// </summary>
        public Vulnerability.SeverityEnum Severity;
        public ComparisonProperty Comparison;
        public ContainsOrEquals CompareVerb;
        /// <summary>
        /// Starts as "" and the setter turns null into "", so the ToLower and Replace calls on
        /// CompareValue never see null.
        /// </summary>
        private string _compareValue = "";
        /// <summary>
        /// Defaults to All, which TargetStatusIsSet does not count as set, so a new filter shows
        /// the None text in ScanStatusAsString.
        /// </summary>
        private Vulnerability.Statuses _targetStatus = Vulnerability.Statuses.All;
        private bool _targetAutoFix;
        private bool _disableReplaced;

        /// <summary>
        /// For Vendor, Contains and value "tools" this gives the Vendor resource text, the Contains
        /// resource text, then "tools" in quotes; with None only the single None resource text is
        /// returned.
        /// </summary>
        public string ComparisonAsString
        {
            get
            {
                if (Comparison == ComparisonProperty.None)
                {
                    return PatchResources.GetString("ComparisonAsString.None");
                }
                return String.Format("{0} {1} \"{2}\"", ComparisonLeftSide, CompareVerbAsString, CompareValue);
            }
        }

        public string ComparisonLeftSide
        {
            get
            {
                // The resource key is built from the enum member name, for example
                // "ComparisonAsString.Product", so renaming a member needs a matching resource
                // entry.
                return PatchResources.GetString("ComparisonAsString." + Comparison.ToString());
            }
        }

        public string CompareVerbAsString
        {
            get
            {
                return PatchResources.GetString("CompareVerbAsString." + CompareVerb.ToString());
            }
        }

        public string CompareValue
        {
            get
            {
                return _compareValue;
            }
            set
            {
                _compareValue = (value == null) ? "" : value;
            }
        }

        /// <summary>
        /// This is the management status that this filter pertains to.  
        /// Available is used for general use.
        /// Unassigned is used just for unassigned spyware.
        /// Enabled is used just for enabled spyware.
        /// Disabled is used just for disabled spyware.
        /// </summary>
        public Vulnerability.Statuses TargetStatus
        {
            get
            {
                return _targetStatus;
            }
            set
            {
                _targetStatus = value;
            }
        }

        /// <summary>
        /// Only the four statuses accepted by TargetStatusIsSet are turned into status text; any
        /// other status shows the None text. The disable-replaced resource text is appended in both
        /// cases.
        /// </summary>
        public string ScanStatusAsString
        {
            get
            {
                String ssaString;
                if (TargetStatusIsSet == false)
                {
                    ssaString = PatchResources.GetString("ListItems.None");
                }
                else
                {
                    ssaString = Vulnerability.GetStatusAsString(TargetStatus, false , ScanScopeIdns.Count, false );
                }
                if (DisableReplaced)
                {
                    ssaString += PatchResources.GetString("DisableReplaced");
                }
                return ssaString;
            }
        }

        /// <summary>
        /// Returns the names of the scopes as a string delimited by the specified delimiter.
        /// </summary>
        /// <returns></returns>
        private string GetScopeNamesAsString(List<int> scopeIdns, string delimiter)
        {
            // Ids that are not among the cached scopes allowed for the user are skipped, and the
            // delimiter goes only between names that were found.
            Dictionary<int , Scope2> scopeIDs = Scope2.GetUserAllowedScopesCached ();
            StringBuilder sb = new StringBuilder();
            foreach (int scopeIdn in scopeIdns)
            {
                Scope2 scope;
                if (scopeIDs.TryGetValue(scopeIdn, out scope))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(delimiter);
                    }
                    sb.Append(scope.Name );
                }
            }
            return sb.ToString();
        }

        public bool TargetAutofix
        {
            get
            {
                return _targetAutoFix;
            }
            set
            {
                _targetAutoFix = value;
            }
        }

        public bool DisableReplaced
        {
            get
            {
                return _disableReplaced;
            }
            set
            {
                _disableReplaced = value;
            }
        }

        /// <summary>
        /// True when the group list holds -2; that value is not a real group id, so it is tested
        /// apart from the others.
        /// </summary>
        public bool ComplianceGroupSpecified
        {
            get
            {
                foreach (int gi in TargetCustomGroupIdns)
                {
                    if (gi == -2) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True when the group list holds -1, the value UpgradeAlertGroupRules adds to each rule it
        /// upgrades.
        /// </summary>
        public bool AlertGroupSpecified
        {
            get
            {
                foreach (int gi in TargetCustomGroupIdns)
                {
                    if (gi == -1) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a unique hash key that matches the definition filter.
        /// </summary>
        /// <returns>The hash key specific to this definition filter</returns>
        public string HashKey
        {
            get
            {
                return DefinitionFilter.GetHashKey(this.Type, this.Severity);
            }
        }

        /// <summary>
        /// Gets a unique hash key that matches the specified type and severity.
        /// </summary>
        /// <param name="type">The Vulnerability type</param>
        /// <param name="severity">The Vulnerability severity</param>
        /// <returns>The hash key to use to find definition filters that match the specified type and severity</returns>
        public static string GetHashKey(VulnerabilityType type, Vulnerability.SeverityEnum severity)
        {
            return String.Format("{0}.{1}", (int)type, (int)severity);
        }

        public bool TargetStatusIsSet
        {
            get
            {
                // Only these four statuses count as set; All, the default, and any other value
                // return false.
                return (TargetStatus == Vulnerability.Statuses.Available) ||
                       (TargetStatus == Vulnerability.Statuses.Unassigned) ||
                       (TargetStatus == Vulnerability.Statuses.Enabled) ||
                       (TargetStatus == Vulnerability.Statuses.Disabled);
            }
        }

        /// <summary>
        /// The list itself is serialized as a public field; this comma-separated form is used only
        /// by the legacy ValuesAsString format.
        /// </summary>
        [XmlIgnore]
        public string TargetCustomGroupIdnsAsString
        {
            get
            {
                return ListToString<int>(TargetCustomGroupIdns);
            }
            set
            {
                TargetCustomGroupIdns = StringToIntList(value);
            }
        }

        [XmlIgnore]
        public string TagIdnsAsString
        {
            get
            {
                return ListToString<int>(TagIdns);
            }
            set
            {
                TagIdns = StringToIntList(value);
            }
        }

        /// <summary>
        /// Tag ids missing from the tag cache are skipped, so a list in which no tag is found gives
        /// an empty string rather than the None text.
        /// </summary>
        public string TagNamesAsString
        {
            get
            {
                if ((TagIdns == null) || (TagIdns.Count == 0))
                {
                    return PatchResources.GetString("ListItems.None");
                }

                VulTagCache cache = VulTagCache.Cache;
                StringBuilder sb = new StringBuilder();
                foreach (int tagIdn in TagIdns)
                {
                    VulTag tag;
                    if (cache.Tags.TryGetValue(tagIdn, out tag))
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(",");
                        }
                        sb.Append(tag.Name);
                    }
                }

                return sb.ToString();
            }
        }

        public string TargetAutoFixAsString
        {
            get
            {
                // The None text appears only when autofix is off and there are no autofix scopes;
                // otherwise the scope count goes into the autofix text.
                if (TargetAutofix == false && AutofixScopeIdns.Count == 0)
                {
                    return PatchResources.GetString("ListItems.None");
                }
                else
                {
                    return Vulnerability.AutoFixAsString(TargetAutofix, false, AutofixScopeIdns.Count);
                }
            }
        }

        /// <summary>
        /// Each id is passed as a string to AgentBehavior.GetDistinguishedGroupName, and the
        /// delimiter goes between names; an empty list gives the None text.
        /// </summary>
        public string GetTargetCustomGroupsAsString(string delimiter)
        {
            string s = "";

            if (TargetCustomGroupIdns.Count == 0)
            {
                return PatchResources.GetString("ListItems.None");
            }

            foreach (int groupIdn in TargetCustomGroupIdns)
            {
                if (s.Length > 0)
                {
                    s += delimiter;
                }
                s += AgentBehavior.GetDistinguishedGroupName(groupIdn.ToString());
            }
            return s;
        }

        /// <summary>
        /// Each value gets a trailing comma and the outer commas are trimmed: [3, 7] gives "3,7,",
        /// then "3,7"; an empty list gives "".
        /// </summary>
        public string ListToString<T>(List<T> values)
        {
            string value = "";

            foreach (T val in values)
            {
                value += val.ToString() + ",";
            }

            return value.Trim(',');
        }

        /// <summary>
        /// Null or "" gives an empty list. An entry that fails to parse is still added as 0, so
        /// "3,x,7" and "3,,7" both give [3, 0, 7].
        /// </summary>
        public List<int> StringToIntList(string value)
        {
            List<int> retVal = new List<int>();
            if ((value == null) || (value.Length == 0))
            {
                return retVal;
            }
            string[] vals = value.Split(',');
            foreach (string val in vals)
            {
                int intHolder = 0;
                int.TryParse(val, out intHolder);
                retVal.Add(intHolder);
            }
            return retVal;
        }

        /// <summary>
        /// May hold -1 or -2 beside real group ids; AlertGroupSpecified and
        /// ComplianceGroupSpecified test for those two values.
        /// </summary>
        public List<int> TargetCustomGroupIdns = new List<int>();     //When filter returns true for an Patch, these are the DG's (custom groups) to assign that Patch to.
        public List<int> TagIdns = new List<int>();
        /// <summary>
        /// Only the count is read in this class, by TargetAutoFixAsString.
        /// </summary>
        public List<int> AutofixScopeIdns = new List<int>();
        /// <summary>
        /// Only the count is read in this class, as the scope count passed into ScanStatusAsString.
        /// </summary>
        public List<int> ScanScopeIdns = new List<int>();
        public List<int> WorkflowIdns = new List<int> ();

        public DefinitionFilter()
        {
        }

        /// <summary>
        /// Comparison stays None, the lists stay empty and ID stays -1, so the new filter matches
        /// on type and severity alone until changed.
        /// </summary>
        public DefinitionFilter(VulnerabilityType type, Vulnerability.SeverityEnum severity, Vulnerability.Statuses status, bool autofix, bool disableReplaced)
        {
            Type = type;
            Severity = severity;
            TargetStatus = status;
            TargetAutofix = autofix;
            DisableReplaced = disableReplaced;
        }

        [XmlIgnore]
        public string ValuesAsString
        {
            get
            {
                // Ten fields joined by underscores. Type 1, severity 2, status 3, groups [5,-1],
                // autofix on, disable off, Vendor, Equals, "my_app" and no tags give
                // "1_2_3_5,-1_True_False_2_1_my[und]app_". The [und] escape keeps an underscore in
                // the value from splitting the string.
                return String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}_{9}", Convert.ToInt32(Type), Convert.ToInt32(Severity), Convert.ToInt32(TargetStatus), TargetCustomGroupIdnsAsString, TargetAutofix, DisableReplaced, (int)Comparison, (int)CompareVerb, CompareValue.Replace("_", "[und]"), TagIdnsAsString);
            }
            set  //NOTE:  Keep the property setters in the same order given below.
            {
                // At least five fields are required; shorter older strings default what they lack.
                // Under six fields DisableReplaced is false, under nine Comparison is None with
                // CompareVerb and CompareValue left unchanged, and under ten the tag list is
                // cleared.
                string[] vals = value.Split('_');
                if (vals.Length < 5)
                {
                    throw new Exception("Not enough entries in the DefinitionFilter value string");
                }
                Type = (VulnerabilityType)Convert.ToInt32(vals[0]);
                Severity = (Vulnerability.SeverityEnum)Convert.ToInt32(vals[1]);
                TargetStatus = (Vulnerability.Statuses)Convert.ToInt32(vals[2]);
                TargetCustomGroupIdnsAsString = vals[3];
                TargetAutofix = Convert.ToBoolean(vals[4]);
                if (vals.Length >= 6)
                {
                    // The catch covers only this field; a bad entry in any other position throws
                    // out of the setter.
                    try
                    {
                        DisableReplaced = Convert.ToBoolean(vals[5]);
                    }
                    catch
                    {
                        //Do nothing.  This will just be left at the default value instead
                    }
                }
                else
                {
                    DisableReplaced = false;
                }
                if (vals.Length >= 9)
                {
                    Comparison = (ComparisonProperty)Convert.ToInt32(vals[6]);
                    CompareVerb = (ContainsOrEquals)Convert.ToInt32(vals[7]);
                    // Reverses the escape done by the getter, so "my[und]app" becomes "my_app"
                    // again.
                    CompareValue = vals[8].Replace("[und]", "_");
                }
                else
                {
                    Comparison = ComparisonProperty.None;
                }
                if (vals.Length >= 10)
                {
                    TagIdnsAsString = vals[9];
                }
                else
                {
                    TagIdnsAsString = string.Empty;
                }
            }
        }

        /// <summary>
        /// A leading "&lt;" marks the XML form written by Save; anything else is read as the legacy
        /// underscore string. ID is -1 in both cases, and callers set it.
        /// </summary>
        public static DefinitionFilter FromString(string val)
        {
            if (val.StartsWith("<"))
            {
                return GlobalBiz.DeserializeObjectFromString<DefinitionFilter>(val);
            }
            else
            {
                DefinitionFilter df = new DefinitionFilter();
                df.ValuesAsString = val;
                return df;
            }
        }

        /// <summary>
        /// This will determine if this filter object applies to the specified vulXML object.  For example, it only applies if the filter's Type property 
        /// matches the vulXML object's Type property.
        /// </summary>
        /// <param name="v">The VulnerabilityXML object to check if this filter object applies.</param>
        /// <returns>True or False indicating whether or not the specified object applies to this filter object.</returns>
        public bool DoesFilterApply(VulnerabilityXML v)
        {
            // A filter of AllTypes passes this check for every vulnerability type.
            if ((Type != v.Type) && (Type != VulnerabilityType.AllTypes))
            {
                return false;
            }

            // NumSeverities passes any severity; otherwise the enum's integer value must equal the
            // vulnerability's SeverityCode.
            if ((Severity != Vulnerability.SeverityEnum.NumSeverities) && ((int)Severity != v._v.SeverityCode))
            {
                return false;
            }

            //Time to check the Comparison stuff.  If Comparison is none, then this filter automatically applies.
            String compareToUse = CompareValue.ToLower();
            // compareToUse is lower-cased once here; Equals tests use case-insensitive
            // String.Compare and Contains tests lower-case the other side, so every text match
            // ignores case.
            switch (Comparison)
            {
                case ComparisonProperty.Product:
                    //To improve performance on definition filter checking, we need to minimize DB calls.
                    //We will get all of the unique patch product names and IDs along with Vendor Name, then use that along 
                    //with the vuls product IDs association to check locally for a match
                    Dictionary<string, bool> productIds = new Dictionary<string, bool>();
                    // The dictionary works as a set, so a product shared by several enabled
                    // patches is listed once before the single GetPatchProducts call.
                    foreach (PatchXML px in v.AssociatedEnabledPatches)
                    {
                        //We cant use the actual CyviVia.ManagementSuite.Data.vul_prod class here because it doesn't know its own name.  That comes from the
                        //prod_definition class.  Since we are instead using the associated prod info tucked inside the vuls, we have to create our own
                        //list of products to get the all prod_definition classes since we want the name.
                        foreach (string productID in px.AssociatedProducts)
                        {
                            productIds[productID] = true;
                        }
                    }
                    ArrayList productNames = PatchProduct.GetPatchProducts(productIds.Keys);
                    // Matches if any product's name or product id passes the test. With value
                    // "office", a product named "Office Tools" fails Equals but passes Contains.
                    foreach (PatchProduct prod in productNames)
                    {
                        if (CompareVerb == ContainsOrEquals.Equals)
                        {
                            if (String.Compare(prod.Name, compareToUse, true) == 0)
                            {
                                return true;
                            }
                            if (String.Compare(prod.Prod_ID, compareToUse, true) == 0)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (prod.Name.ToLower().Contains(compareToUse))
                            {
                                return true;
                            }
                            if (prod.Prod_ID.ToLower().Contains(compareToUse))
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                // Only the single vendor string of the vulnerability is tested, with the same
                // Equals or Contains rules as products.
                case ComparisonProperty.Vendor:
                    if (CompareVerb == ContainsOrEquals.Equals)
                    {
                        return (String.Compare(v.Vendor, compareToUse, true) == 0);
                    }
                    else
                    {
                        return v.Vendor.ToLower().Contains(compareToUse);
                    }
                // None and any unknown value match, so only type and severity decide.
                case ComparisonProperty.None:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Null means not loaded; Save and both Delete methods reset it to null, so the next
        /// Definitions read reloads from the database.
        /// </summary>
        private static List<DefinitionFilter> _definitions = null;

        public static List<DefinitionFilter> Definitions
        {
            get
            {
                if (_definitions == null)
                {
                    LoadAllFilters();
                }
                return _definitions;
            }
        }

        /// <summary>
        /// Type 1 and severity 2 give "DefinitionFilter_1_2"; adding Vendor, Contains "abc" gives
        /// "DefinitionFilter_1_2.Vendor_Contains_abc". The name is the storage key, so two filters
        /// with the same name write the same row.
        /// </summary>
        public static string GetPatchSettingsName(DefinitionFilter f)
        {
            string ret = string.Format("DefinitionFilter_{0}_{1}", Convert.ToInt32(f.Type), Convert.ToInt32(f.Severity));
            if (f.Comparison != ComparisonProperty.None)
            {
                ret += string.Format(".{0}_{1}_{2}", f.Comparison.ToString(), f.CompareVerb.ToString(), f.CompareValue);
            }
            return ret;
        }

        public string PatchSettingsName
        {
            get
            {
                return GetPatchSettingsName(this);
            }
        }

        /// <summary>
        /// Save always stores this XML form, so a filter loaded from a legacy string is written
        /// back as XML.
        /// </summary>
        public string ValueAsXml
        {
            get
            {
                return GlobalBiz.SerializeObjectToString(this);
            }
        }

        /// <summary>
        /// Calling this method will save the filter to the database's PatchSettings table.
        /// </summary>
        /// <exception cref="CyviVia.ManagementSuite.Data.CriticalDataOperationException">An CriticalDataOperationException is thrown if there is an internal error when performing the update.</exception>
        public bool Save()
        {
            // The row id is written into ID by SetStringValue. If editing type, severity or
            // comparison changed the name, a new row is written and the old row, found by the
            // saved previous id, is removed; previousID > 0 skips filters that never came from a
            // row.
            int previousID = ID;
            _definitions = null;
            bool retVal = PatchSettings.SetStringValue(PatchSettingsName, ValueAsXml, out ID);
            if (retVal && (ID != previousID) && (previousID > 0))
            {
                PatchSettings.DeleteValue(previousID);
            }
            return retVal;
        }

        /// <summary>
        /// Will delete this filter knowing full well that it may throw an exception due to internal errors.
        /// </summary>
        public bool Delete()
        {
            // Removes by the name computed from the current fields, not by ID, so the name must
            // still match the stored row.
            _definitions = null;
            return PatchSettings.DeleteValue(PatchSettingsName);
        }

        public static bool Delete(DefinitionFilter f)
        {
            _definitions = null;
            return PatchSettings.DeleteValue(f.PatchSettingsName);
        }

        /// <summary>
        /// Loads a definition filter from the DB with the specified name.  The ID will be set to the PatchSettingsRow.
        /// </summary>
        /// <param name="name">The name of the definition filter to get from the DB.</param>
        /// <returns>A DefinitionFilter object instance that matches the name specified or null if not found.</returns>
        public static DefinitionFilter Find(string name)
        {
            // A missing or empty value gives null. The id is set after parsing because neither
            // stored form carries it.
            int id;
            string val = PatchSettings.GetStringValue(name, out id);
            if ((val == null) || (val == ""))
            {
                return null;
            }
            DefinitionFilter df = FromString(val);
            df.ID = id;
            return df;
        }

        public static void LoadAllFilters()
        {
            // The new list is put in the cache before the query runs, and rows are added as they
            // are parsed.
            _definitions = new List<DefinitionFilter>();

            // Only names matching the DefinitionFilter_ pattern are read, the same prefix
            // GetPatchSettingsName writes; rows arrive ordered by name.
            DataTable patchset = ((Database.Database)DBCache.db).ExecuteDataTableP("Select * from PatchSettings where PatchSettings.Name like ? ORDER by PatchSettings.Name", false, new object[] { "DefinitionFilter_%" });
            foreach (DataRow row in patchset.Rows)
            {
                string value = RowHelper.GetString(row, "value");
                DefinitionFilter df = FromString(value);
                df.ID = RowHelper.GetInt(row, "PatchSettings_Idn", -1);
                _definitions.Add(df);
            }
            // List.Sort is not stable, so filters that CompareTo ranks equal are not sure to keep
            // the query's name order.
            _definitions.Sort();
        }

        public static void DeleteAllFilters()
        {
            // Each Delete nulls the static cache, but foreach keeps the list it already holds, so
            // the loop still visits every filter.
            foreach (DefinitionFilter df in Definitions)
            {
                df.Delete();
            }
        }

        /// <summary>
        /// If the alert setting can't be read the method logs and returns before changing anything.
        /// After that, a failure on one severity is logged and the loop goes on to the next.
        /// </summary>
        public static void UpgradeAlertGroupRules()
        {
            RollingLog.Log("Upgrading alert group rules");
            PatchSources.AlertSeveritiesEnum alertSeverities = PatchSources.AlertSeveritiesEnum.None;
            try
            {
                alertSeverities = PatchSources.Sources.AlertSeverities;
            }
            catch
            {
                RollingLog.Log("Warning:  Unable to get settings from patch sources.  Skipping upgrade of alert group rules.");
                return;
            }
            foreach (PatchSources.AlertSeveritiesEnum severity in Enum.GetValues(typeof(PatchSources.AlertSeveritiesEnum)))
            {
                try
                {
                    // AlertSeverities is tested as a flags value; enum values that share no bits
                    // with the setting are skipped.
                    if ((alertSeverities & severity) != 0) //Found a matching severity
                    {
                        // This object only supplies the name used by Find; a stored filter of that
                        // name is reused so its other settings survive.
                        DefinitionFilter df = new DefinitionFilter();
                        df.Type = VulnerabilityType.AllTypes;
                        df.Severity = Vulnerability.MapAlertSeverityToVulnerabilitySeverity(severity);
                        DefinitionFilter existingDF = DefinitionFilter.Find(df.PatchSettingsName);
                        if (existingDF == null)
                        {
                            existingDF = new DefinitionFilter(VulnerabilityType.AllTypes, Vulnerability.MapAlertSeverityToVulnerabilitySeverity(severity), 
                                                                 Vulnerability.Statuses.Enabled, false, false);
                        }

                        // Forced to Enabled even on a filter that already existed; its other
                        // settings stay as they were.
                        existingDF.TargetStatus = Vulnerability.Statuses.Enabled;
                        //Make sure Targeted customgroups include -1 (Meaning auto-opt-in)
                        if (! existingDF.TargetCustomGroupIdnsContains(-1))
                        {
                            existingDF.TargetCustomGroupIdns.Add(-1);
                        }

                        existingDF.Save();
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log(e.ToString());
                }

            }
        }

        private bool TargetCustomGroupIdnsContains(int groupIdn)
        {
            foreach (int gi in TargetCustomGroupIdns)
            {
                if (gi == groupIdn) return true;
            }
            return false;
        }

        public static void UpgradeSpywareAutofixRules()
        {
            RollingLog.Log("Upgrading spyware autofix rules");
            // The stored number is read as the highest severity to cover. A value of 3 gives
            // Spyware filters for severities 1, 2 and 3; the default -1, or 0, changes nothing.
            int auOption = PatchSettings.GetIntValue("SpywareAutofixSeverity", -1);
            if (auOption >= 1)
            {
                for (int i = 1; i <= auOption; i++)
                {
                    try
                    {
                        DefinitionFilter df = new DefinitionFilter();
                        df.Type = VulnerabilityType.Spyware;
                        df.Severity = (Vulnerability.SeverityEnum)i;
                        DefinitionFilter existingDF = DefinitionFilter.Find(df.PatchSettingsName);
                        if (existingDF == null)
                        {
                            // A new filter is Enabled with autofix on; an existing one gets those
                            // two values and keeps the rest.
                            existingDF = new DefinitionFilter(VulnerabilityType.Spyware, (Vulnerability.SeverityEnum)i, Vulnerability.Statuses.Enabled, true, false);
                        }
                        else
                        {
                            existingDF.TargetStatus = Vulnerability.Statuses.Enabled;
                            existingDF.TargetAutofix = true;
                        }
                        existingDF.Save();
                    }
                    catch (Exception e)
                    {
                        RollingLog.Log(e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Three levels are checked in turn: AllTypes before specific types, NumSeverities before
        /// specific severities, no comparison before a comparison. A filter of AllTypes, severity 2
        /// and Product sorts before one of Spyware, NumSeverities and None, because the type level
        /// decides first. Filters that tie on all three return 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            //Anything of a general nature goes to the top of the list
            if ((Type == VulnerabilityType.AllTypes) && (((DefinitionFilter)obj).Type != VulnerabilityType.AllTypes))
            {
                return -1;
            }
            if ((Type != VulnerabilityType.AllTypes) && (((DefinitionFilter)obj).Type == VulnerabilityType.AllTypes))
            {
                return 1;
            }

            if ((Severity == Vulnerability.SeverityEnum.NumSeverities) && (((DefinitionFilter)obj).Severity != Vulnerability.SeverityEnum.NumSeverities))
            {
                return -1;
            }
            if ((Severity != Vulnerability.SeverityEnum.NumSeverities) && (((DefinitionFilter)obj).Severity == Vulnerability.SeverityEnum.NumSeverities))
            {
                return 1;
            }

            if ((Comparison == ComparisonProperty.None) && (((DefinitionFilter)obj).Comparison != ComparisonProperty.None))
            {
                return -1;
            }
            if ((Comparison != ComparisonProperty.None) && (((DefinitionFilter)obj).Comparison == ComparisonProperty.None))
            {
                return 1;
            }
            return 0;
        }
        
        /// <summary>
        /// Returns the names of the workflows as a string delimited by the specified delimiter.
        /// </summary>
        /// <returns></returns>
        public string GetWorkflowNamesAsString(string delimiter)
        {
            if ((WorkflowIdns == null) || (WorkflowIdns.Count == 0))
            {
                return PatchResources.GetString("ListItems.None");
            }

            string s = "";

            foreach (int i in WorkflowIdns)
            {
                if (s.Length > 0) s += ",";
                s += i.ToString ();
            }
            s = String.Format("e.Workflow_Idn in ({0})", s);

            List<Exportable> workflowItems = Exportable.LoadFromDBByFilter(typeof(Data.Workflow.EWorkflow), DBLoadSaveLevel.Full, s);

            StringBuilder sb = new StringBuilder();
            foreach (Exportable ex in workflowItems)
            {
                if (sb.Length > 0)
                {
                    sb.Append(delimiter);
                }
                sb.Append(String.Format("{0}  [ {1} ]", ex.Name, ex.Owner));
            }
            return sb.ToString();
        }
    }
}

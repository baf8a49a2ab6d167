/*
 * Holds a user's saved vulnerability filter list and restores it from XML text kept in the patch
 * settings table under a per-owner name. Filters keeps the filter entries in List and the selected
 * entry's name in selectedFilterName. Lookups by name go through GetSelectedIndex: an empty name
 * or one that matches no entry gives -1, which callers turn into a null filter or the all-items
 * caption. Deserialize hands back an object in every case, and uses an empty Filters when the
 * setting is missing or empty or when reading or parsing it throws.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data
{
	public class Filter
	{
        public enum FilterType
        {
            Filter,
            AllItems,
            ManageFilters
        }

        public string Name;
        private int? _includedScope;

        [XmlArray("IncludedPlatforms")]
        [XmlArrayItem("id", typeof(string))]
        public ArrayList IncludedPlatforms = new ArrayList();

        /// <summary>
        /// Not written to XML, so every filter read back by DeserializeFromString carries the
        /// default FilterType.Filter; AllItems and ManageFilters only come from the two-argument
        /// constructor.
        /// </summary>
        [XmlIgnore]
        public FilterType Type = FilterType.Filter;
        [XmlArray("Severities")]
        [XmlArrayItem("id", typeof(int))]
        public ArrayList IncludedSeverities = new ArrayList();

        /// <summary>
        /// Has no XmlArray attribute, so it is written under an element named after the field, with
        /// each tag as an int id element.
        /// </summary>
        [XmlArrayItem("id")]
        public List<int> Tags = new List<int>();

        public static string AllItemsString
        {
            get
            {
                return DataStrings.FilterOption_AllItems;
            }
        }

        public Filter() { }

        public Filter(string name, FilterType type)
        {
            Name = name;
            Type = type;
        }
        /// <summary>
        /// Reading before any assignment, or assigning 0, stores Scope2.FirstScopeIdn instead;
        /// because XmlSerializer writes public read/write properties, a filter saved without a
        /// scope is written with that value.
        /// </summary>
        public int IncludedScope
        {
            get
            {
                if (!_includedScope.HasValue)
                {
                    _includedScope = Scope2.FirstScopeIdn;
                }
                return (int)_includedScope;
            }
            set
            {
                if (value == 0)
                {
                    _includedScope = Scope2.FirstScopeIdn;
                }
                else
                {
                    _includedScope = value;
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Filters
    {
        public VulnerabilityType SelectedType = VulnerabilityType.AllTypes;
        [XmlArray("Items")]
        [XmlArrayItem("Filter", typeof(Filter))]
        public ArrayList List = new ArrayList();
        /// <summary>
        /// Empty means the all-items choice; a name matching no entry is treated the same way by
        /// CurrentFilter and CurrentFilterName.
        /// </summary>
        public string selectedFilterName = "";

        public Filters() { }

        public String CurrentFilterName
        {
            get
            {
                Filter filter = CurrentFilter;
                if (filter == null)
                {
                    return Filter.AllItemsString;
                }
                return filter.Name;
            }
        }

        public Filter CurrentFilter
        {
            get
            {
                return GetFilter(selectedFilterName);
            }
        }

        public Filter GetFilter(String filterName)
        {
            int i = GetSelectedIndex(filterName);
            if (i < 0)
            {
                return null;
            }
            else
            {
                Filter filter = (Filter)List[i];
                return filter;
            }
        }



        public int GetSelectedIndex()
        {
            return GetSelectedIndex(selectedFilterName);
        }
        /// <summary>
        /// Linear search comparing each entry's ToString, which for Filter is its Name, so the
        /// first of any duplicate names wins. The name must be non-null because its Length is read
        /// first. Example: with entries A and B, "B" gives 1, while both "" and "C" give -1.
        /// </summary>
        public int GetSelectedIndex(String name)
        {
            if (name.Length == 0)
            {
                return -1; //The "none" or "all objects" item is always at the top of the list, so it is considered to be index -1
            }
            for (int i = 0; i < List.Count; i++)
            {
                if (List[i].ToString() == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reports UTF-8 as its Encoding, so an XML writer on top of it declares utf-8 instead of
        /// the StringWriter default of utf-16.
        /// </summary>
        private class UTF8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }

        /// <summary>
        /// Returns null for a missing file instead of throwing; otherwise reads the whole file with
        /// the encoding obtained for code page 0.
        /// </summary>
        private static string GetFileContents(string filename)
        {
            if (!File.Exists(filename))
            {
                return null;
            }

            using (StreamReader sr = new StreamReader(filename, System.Text.Encoding.GetEncoding(0)))
            {
                return sr.ReadToEnd();
            }
        }

        public static string SettingsName(int ownerid)
        {
            return "Filters." + ownerid.ToString();
        }

        /// <summary>
        /// Reads the XML stored under SettingsName(ownerid), e.g. owner 42 reads "Filters.42". A
        /// missing or empty value gives a new empty Filters, and any exception, including a parse
        /// failure, is logged and also yields an empty Filters.
        /// </summary>
        public static Filters Deserialize(int ownerid)
        {
            try
            {
                string filters = PatchSettings.GetStringValue(SettingsName(ownerid));
                if (string.IsNullOrEmpty(filters))
                {
                    return new Filters();
                }
                return DeserializeFromString(filters);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Filters.Deserialize failed: " + ex.Message);
                return new Filters();
            }
        }

        /// <summary>
        /// Substitutes an empty Filters when the helper returns null; exceptions the helper throws
        /// are not caught here but in Deserialize.
        /// </summary>
        public static Filters DeserializeFromString(string text)
        {
            Filters filters = null;
            filters = Utils.XMLSerializationHelper.DeserializeFromString<Filters>(text);

            if (filters == null)
                filters = new Filters();
            return filters;
        }
    }
}

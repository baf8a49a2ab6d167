/*
 * Stores settings keyed by the lower-cased name, so each lookup, add and remove lower-cases its
 * argument first, and "Foo", "FOO" and "foo" all address one entry. The typed getters read through
 * GetSetting, and their defaultValue overloads return the default only when the name is absent,
 * not when the stored text fails to convert. The ICollection members and the Hashtable conversions
 * go through the same add, remove and lookup paths, so they share the same case folding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// A collection of NameValuePairs, looked up by name without regard to case
    /// </summary>
    [Serializable]
    public class NameValueList : ICollection<NameValuePair>
    {
        [XmlIgnore]
        private Dictionary<string, NameValuePair> _settingsDictionary = new Dictionary<string, NameValuePair>();

        /// <summary>
        /// Replaces any entry with the same name in any case, and the stored pair takes the newest
        /// spelling: adding "Foo"="1" then "FOO"="2" leaves one pair, Name "FOO", Val "2".
        /// </summary>
        public void AddSetting(string name, string value)
        {
            var key = name.ToLower();
            _settingsDictionary[key] = new NameValuePair(name, value);
        }

        /// <summary>
        /// Stores bool.ToString(), that is "True" or "False", which GetSettingBool reads back
        /// without regard to case.
        /// </summary>
        public void AddSetting(string name, bool value)
        {
            AddSetting(name, value.ToString());
        }

        public void AddSetting(string name, int value)
        {
            AddSetting(name, value.ToString());
        }

        /// <summary>
        /// Unlike AddSetting, an existing entry keeps both its value and its first spelling of the
        /// name.
        /// </summary>
        public void AddSettingIfDoesntExist(string name, string value)
        {
            var key = name.ToLower();
            if (!ContainsSetting(key))
            {
                _settingsDictionary[key] = new NameValuePair(name, value);
            }
        }

        public bool RemoveSetting(string name)
        {
            var key = name.ToLower();
            return _settingsDictionary.Remove(key);
        }

        public string GetSetting(string name, string defaultValue)
        {
            if (!ContainsSetting(name)) return defaultValue;

            return GetSetting(name);
        }

        public string GetSetting(string name)
        {
            var key = name.ToLower();
            NameValuePair pair;
            if (!_settingsDictionary.TryGetValue(key, out pair)) return null;

            return pair.Val;
        }

        public bool GetSettingBool(string name, bool defaultValue)
        {
            if (!ContainsSetting(name)) return defaultValue;

            return GetSettingBool(name);
        }

        /// <summary>
        /// Only a missing name, "false" in any case, or exactly "0" gives false; anything else,
        /// such as "no" or "00", gives true.
        /// </summary>
        public bool GetSettingBool(string name)
        {
            var val = GetSetting(name);
            if (val == null) return false;

            // A setting present without a value counts as set
            if (val == "") return true;

            if (string.Compare(val, "false", true) == 0) return false;
            if (string.Compare(val, "0") == 0) return false;

            return true;
        }

        /// <summary>
        /// A name that is present with a value such as "abc" returns 0, not defaultValue.
        /// </summary>
        public int GetSettingInt(string name, int defaultValue)
        {
            if (!ContainsSetting(name)) return defaultValue;

            return GetSettingInt(name);
        }

        /// <summary>
        /// A missing name and text that int.TryParse rejects both yield 0, because TryParse leaves
        /// result at 0 when it fails; "12" gives 12 and "abc" gives 0.
        /// </summary>
        public int GetSettingInt(string name)
        {
            var val = GetSetting(name);
            if (val == null) return 0;

            int result = 0;
            int.TryParse(val, out result);
            return result;
        }

        public bool ContainsSetting(string name)
        {
            var key = name.ToLower();
            return _settingsDictionary.ContainsKey(key);
        }

        [XmlIgnore]
        public List<NameValuePair> SettingsAsList
        {
            get
            {
                if (_settingsDictionary == null) return null;

                // Builds a new list on each call, so adding to or removing from the list does not
                // change the dictionary, though the pairs in it are the stored ones.
                return _settingsDictionary.Select(x => x.Value).ToList();
            }
        }

        #region ICollection<NameValuePair>

        /// <summary>
        /// Goes through AddSetting, so a new pair is built from the item's name and value, and a
        /// matching name replaces the existing entry instead of failing.
        /// </summary>
        public void Add(NameValuePair item)
        {
            AddSetting(item.Name, item.Val);
        }

        public void Clear()
        {
            _settingsDictionary.Clear();
        }

        /// <summary>
        /// Matches on the name only, without regard to case; the value is not compared.
        /// </summary>
        public bool Contains(NameValuePair item)
        {
            return ContainsSetting(item.Name);
        }

        public void CopyTo(NameValuePair[] array, int arrayIndex)
        {
            int target = arrayIndex;
            foreach (var pair in _settingsDictionary.Values)
            {
                // Every pair is written from array[arrayIndex]
                // onward.
                array[target++] = pair;
            }
        }

        public int Count
        {
            get { return _settingsDictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes by name only, whatever the item's value.
        /// </summary>
        public bool Remove(NameValuePair item)
        {
            return RemoveSetting(item.Name);
        }

        public IEnumerator<NameValuePair> GetEnumerator()
        {
            return _settingsDictionary.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _settingsDictionary.Values.GetEnumerator();
        }

        #endregion

        public Hashtable ToHashtable()
        {
            var table = new Hashtable();
            foreach (NameValuePair pair in this)
            {
                table[pair.Name] = pair.Val.ToString();
            }
            return table;
        }

        /// <summary>
        /// Clears first, so the list ends up holding only the table's entries; keys that differ
        /// only in case collapse into one entry, the last one enumerated.
        /// </summary>
        public void FromHashtable(Hashtable t)
        {
            Clear();
            foreach (string key in t.Keys)
            {
                AddSetting(key, t[key].ToString());
            }
        }
    }
}

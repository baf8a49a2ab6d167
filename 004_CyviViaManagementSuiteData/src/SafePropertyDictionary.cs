/*
 * Holds a tree of string keys whose values are scalars, nested PropertyDictionary objects or
 * List<PropertyDictionary> collections. FindOrCreateChildPropertyDictionary walks or builds
 * '%'-separated paths. Given a primary-key attribute name, it records that name under a sibling
 * key ending in "_pkAttrName" and appends a fresh dictionary to a collection.
 * SortCollectionsByPkAttr reads those sibling keys to order each collection, and
 * RenameKeysWithDotsInTheName replaces '.' in key names.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
    public class ParsePkAttributeException : Exception
    {
        public ParsePkAttributeException(string message) : base(message)
        {
        }
    }

    public class PropertyDictionary : Dictionary<string, object>
    {
        public PropertyDictionary()
        {
        }

        public PropertyDictionary(string keyName) : this()
        {
            this.key = keyName;
        }

        static internal object ToStringOrNumber(string value)
        {
            double number;
            // Parses with the current culture: "42" yields the double 42, while "42 MB" stays a
            // string.
            return double.TryParse(value, out number) ? (object)number : value;
        }
        
        /// <summary>
        /// Follows the keys one level at a time and returns default(T) when a key is missing or an
        /// intermediate value is not a PropertyDictionary. The final value is cast, so a value of
        /// another type throws InvalidCastException.
        /// </summary>
        public T Get<T>(params string[] keys)
        {
            PropertyDictionary pd = this;
            object obj = null;

            foreach (var key in keys)
            {
                if (pd == null || !pd.TryGetValue(key, out obj))
                    return default(T);

                pd = obj as PropertyDictionary;
            }

            return (T)obj;
        }

        public List<PropertyDictionary> GetCollection(params string[] keys)
        {
            return Get<List<PropertyDictionary>>(keys);
        }

        [JsonIgnore]
        private string key;

        /// <summary>
        /// Returns an existing child dictionary. It returns null when the segment is absent or
        /// holds a scalar (after a console warning), and throws when the segment holds a
        /// collection.
        /// </summary>
        PropertyDictionary FindPropertyDictionary(string segment)
        {
            object obj;
            if (TryGetValue(segment, out obj))
            {
                if (obj is PropertyDictionary)
                {
                    return obj as PropertyDictionary;
                }
                if (obj is List<PropertyDictionary>)
                {
                    throw new ParsePkAttributeException(string.Format("A collection of property dictionaries was found when a single dictionary was expected.  Segment: {0}", segment));
                }

                Console.WriteLine("Warning: Found primitive key/value '{0}' = '{1}' but expected sub-object", segment, obj.ToString());
            }
            return null;
        }

        /// <summary>
        /// Any existing non-collection value under the segment is logged and replaced by a new
        /// empty list.
        /// </summary>
        List<PropertyDictionary> FindOrCreateCollection(string segment)
        {
            object obj;
            if (TryGetValue(segment, out obj))
            {
                if (obj is List<PropertyDictionary>)
                {
                    return obj as List<PropertyDictionary>;
                }
                if (obj is PropertyDictionary)
                {
                    RollingLog.Log("Warning: A single property dictionary was found when a collection was expected.  Overwriting it.  Segment: {0}", segment);
                }
                else
                {
                    RollingLog.Log("Warning: Found primitive key/value '{0}' = '{1}' but expected sub-object", segment, obj.ToString());
                }
            }

            List<PropertyDictionary> collection = new List<PropertyDictionary>();
            this[segment] = collection;
            return collection;
        }

        /// <summary>
        /// Add a dictionary property if it does not already exist.
        /// If the key name contains a '%' symbol, treat that as a nested dictionary
        /// @param key name
        /// @param pkAttrName non-null creates an enclosing collection within which a new dictionary will be created and returned
        /// </summary>
        internal PropertyDictionary FindOrCreateChildPropertyDictionary(string segment, string pkAttrName = null)
        {
            // For "A%B%C" without pkAttrName, each segment is found or created in turn and C's
            // dictionary is returned. With pkAttrName, B becomes a collection in A, A gets
            // B_pkAttrName, and a new dictionary named C is appended and returned.
            if (segment.Contains('%'))
            {
                var dict = this;
                var segments = segment.Split('%');
                for (int iSegment = 0; iSegment < segments.Length; iSegment++)
                {
                    segment = segments[iSegment];

                    if (iSegment == segments.Length - 2 && !string.IsNullOrEmpty(pkAttrName))
                    {
                        dict[segment + "_pkAttrName"] = pkAttrName;
                        var collection = dict.FindOrCreateCollection(segment);

                        dict = new PropertyDictionary(segments[segments.Length-1]);
                        collection.Add(dict);
                        return dict;
                    }

                    dict = dict.FindOrCreateChildPropertyDictionary(segment);
                }
                return dict;
            }

            var child = FindPropertyDictionary(segment);
            if (child != null)
                return child;

            child = new PropertyDictionary(segment);
            this[segment] = child;
            return child;
        }

        internal bool IsPropertyDictionary(string seg)
        {
            object obj;
            return TryGetValue(seg, out obj) && obj is PropertyDictionary;
        }

        internal void RenameKeysWithDotsInTheName()
        {
            // Keys are copied because entries are removed and added during the loop. Only nested
            // dictionaries are visited, so dictionaries inside collections keep their dotted keys;
            // a renamed key overwrites an existing one of the same name.
            var keys = Keys.ToList();

            foreach (var key in keys)
            {
                var value = this[key];

                if (key.Contains("."))
                {
                    this.Remove(key);
                    this[key.Replace(".", "_")] = value;
                }

                if (value is PropertyDictionary)
                    ((PropertyDictionary)value).RenameKeysWithDotsInTheName();
            }
        }

        internal void SortCollectionsByPkAttr()
        {
            var keys = Keys.ToList();

            foreach (var key in keys)
            {
                var value = this[key];

                if (value is List<PropertyDictionary>)
                {
                    // The sort key comes from the sibling "<key>_pkAttrName" entry, and the list
                    // is ordered by each dictionary's value under that attribute. Dictionaries
                    // inside the list are not themselves visited.
                    var pkAttr = this[key + "_pkAttrName"] as string;

                    var sorted = ((List<PropertyDictionary>)value).OrderBy(propertyDict => propertyDict[pkAttr] ).ToList();
                    value = sorted;
                    this[key] = sorted;
                }
                else if (value is PropertyDictionary)
                    ((PropertyDictionary)value).SortCollectionsByPkAttr();
            }
        }
    }
}

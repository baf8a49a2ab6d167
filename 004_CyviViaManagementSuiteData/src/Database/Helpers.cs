using System;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Database
{
    public static class Consts
    {
        public const int SecondsInADay = 24 * 60 * 60;
    }

    public static class GenericListTools
    {
        /// <summary>The items joined with commas, for an IN (...) list.</summary>
        public static string ListToCSV<T>(List<T> list)
        {
            return list == null ? string.Empty : string.Join(",", list);
        }
    }

    /// <summary>
    /// Guids of imported objects that were given new guids, by class, so that references to the
    /// old guid can be pointed at the new one while mapping is enabled.
    /// </summary>
    public static class GuidMapper
    {
        static readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static bool Enabled { get; set; }

        static string Key(string className, string guid)
        {
            return className + "|" + guid;
        }

        public static void Add(string className, string oldGuid, string newGuid)
        {
            lock (_map)
                _map[Key(className, oldGuid)] = newGuid;
        }

        public static bool Contains(string className, string guid)
        {
            lock (_map)
                return _map.ContainsKey(Key(className, guid));
        }

        /// <summary>The guid's replacement while enabled, else the guid itself.</summary>
        public static string Lookup(string className, string guid)
        {
            string g;
            lock (_map)
                return Enabled && guid != null && _map.TryGetValue(Key(className, guid), out g) ? g : guid;
        }

        public static void Clear()
        {
            lock (_map)
                _map.Clear();
        }
    }
}

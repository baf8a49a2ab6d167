using System;
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// The platforms the patch content knows, grouped by family as the filters read them: Windows
    /// and Mac, and the Linux/Unix families (Rhlinux, Suselinux, Sles9, CentOS, Ubuntu, HPUX,
    /// Solaris2, AIX). Every family is present, empty when no platform of it is known.
    /// </summary>
    public static class PatchDataImporter
    {
        /// <summary>The platforms of one family.</summary>
        public class PlatformGroup
        {
            public List<PlatformXML> Platforms = new List<PlatformXML>();
        }

        static readonly KeyValuePair<string, string[]>[] families =
        {
            new KeyValuePair<string, string[]>(FiltrableOS.Windows.ToFriendlyString(), new[] { "win" }),
            new KeyValuePair<string, string[]>(FiltrableOS.Mac.ToFriendlyString(), new[] { "mac" }),
            new KeyValuePair<string, string[]>("Rhlinux", new[] { "rh" }),
            new KeyValuePair<string, string[]>("Suselinux", new[] { "suse", "opensuse" }),
            new KeyValuePair<string, string[]>("Sles9", new[] { "sle" }),
            new KeyValuePair<string, string[]>("CentOS", new[] { "centos" }),
            new KeyValuePair<string, string[]>("Ubuntu", new[] { "ubuntu" }),
            new KeyValuePair<string, string[]>("HPUX", new[] { "hp" }),
            new KeyValuePair<string, string[]>("Solaris2", new[] { "solaris" }),
            new KeyValuePair<string, string[]>("AIX", new[] { "aix" }),
        };

        /// <summary>The platform families and their platforms, read from the known prefixes and the Platform table.</summary>
        public static Dictionary<string, PlatformGroup> Platforms
        {
            get
            {
                List<string> prefixes = Platform.AllWindowsPlatformsFromDatabaseAndHardcoded
                    .Concat(Platform.AllMacPlatforms).Concat(Platform.AllLinuxPlatforms).ToList();
                foreach (Platform p in Platform.GetPlatforms())
                    if (!prefixes.Contains(p.FilePrefix, StringComparer.OrdinalIgnoreCase))
                        prefixes.Add(p.FilePrefix);

                Dictionary<string, PlatformGroup> result = new Dictionary<string, PlatformGroup>();
                foreach (var family in families)
                    result[family.Key] = new PlatformGroup();
                foreach (string prefix in prefixes)
                {
                    var family = families.FirstOrDefault(f => f.Value.Any(start => prefix.StartsWith(start, StringComparison.OrdinalIgnoreCase)));
                    if (family.Key != null)
                        result[family.Key].Platforms.Add(new PlatformXML(new Platform(prefix, prefix)));
                }
                return result;
            }
        }
    }
}

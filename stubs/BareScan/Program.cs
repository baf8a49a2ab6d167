// Stand-in for barescan.exe, the core's bare-metal scanner: it makes the inventory scan file of a
// server that has no OS or agent yet, from what the core knows of it. Arguments as
// BareMetalServerScanner.BuildBarescanArgs gives them: core=<core> name=<device name>, one
// <type>=<value> per identifier (mac, ser, amt) and out=<scan file>. The file holds one
// "attribute = value" line each: the device name, the core, and each identifier.
using System;
using System.Collections.Generic;
using System.IO;

namespace Stubs.BareScan
{
    static class Program
    {
        static readonly Dictionary<string, string> Attributes = new Dictionary<string, string>
        {
            { "core", "Core Server" },
            { "name", "Device Name" },
            { "mac", "Network - NIC Address" },
            { "ser", "System - Serial Number" },
            { "amt", "System - AMT GUID" },
        };

        static int Main(string[] args)
        {
            string output = null;
            var lines = new List<string>();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                string key = eq > 0 ? arg.Substring(0, eq).ToLowerInvariant() : arg;
                string value = eq > 0 ? arg.Substring(eq + 1).Trim('"') : "";
                string attribute;
                if (key == "out")
                    output = value;
                else if (Attributes.TryGetValue(key, out attribute))
                    lines.Add(attribute + " = " + value);
                else
                {
                    Console.Error.WriteLine("barescan: unknown argument " + arg);
                    return 2;
                }
            }
            if (string.IsNullOrEmpty(output) || !lines.Exists(l => l.StartsWith("Device Name = ")))
            {
                Console.Error.WriteLine("barescan: name=<device> and out=<file> are required");
                return 1;
            }
            File.WriteAllLines(output, lines);
            return 0;
        }
    }
}

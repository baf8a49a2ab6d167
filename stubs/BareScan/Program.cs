// Stand-in for two programs of the core, one program under two names.
//
// barescan.exe, the core's bare-metal scanner: it makes the inventory scan file of a
// server that has no OS or agent yet, from what the core knows of it. Arguments as
// BareMetalServerScanner.BuildBarescanArgs gives them: core=<core> name=<device name>, one
// <type>=<value> per identifier (mac, ser, amt) and out=<scan file>. The file holds one
// "attribute = value" line each: the device name, its type (a bare-metal device), the core, and
// each identifier.
//
// ldiscn32.exe /NTC=<core> /S=<core> /T="<scan file>", the inventory scanner, as
// BareMetalServerScanner starts it from the core's ldlogon share to merge the scan file into the
// core's inventory. It stands for the scanner handing the scan to the core's inventory service,
// which is not rebuilt: it adds the device to the core database (the registry's connection
// string), or updates the one of that name or MAC address, through TaskApi, with what the device
// readers look up (TemplateFinder.GetComputerId: the adapter's MAC, BIOS.SerialNum,
// Computer.AMTGuid; TaskApi.GetMachineData: the device's name, type and core; a new device's
// DeviceId, which the core alerts take for the core's own device).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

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
            if (Path.GetFileName(Assembly.GetEntryAssembly().Location).StartsWith("ldiscn32", StringComparison.OrdinalIgnoreCase))
                return MergeScan(args);
            string output = null;
            var lines = new List<string> { "Type = Bare Metal Provision" };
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

        static int MergeScan(string[] args)
        {
            string scanFile = args.Where(a => a.StartsWith("/T=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(3).Trim('"')).FirstOrDefault();
            if (scanFile == null)
            {
                Console.Error.WriteLine("usage: /NTC=<core> /S=<core> /T=<scan file>");
                return 2;
            }
            try
            {
                var scan = File.ReadAllLines(scanFile).Select(l => l.Split(new[] { " = " }, 2, StringSplitOptions.None))
                    .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
                if (!scan.ContainsKey("Device Name"))
                    throw new InvalidDataException(scanFile + " names no device.");
                StoreDevice(scan);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        // Only ldiscn32 loads the database libraries, which are built beside it (not beside barescan.exe).
        static void StoreDevice(Dictionary<string, string> scan)
        {
            CyviViaDatabase db = CyviViaDatabase.Get();
            if (db == null)
                throw new InvalidOperationException("No database connection string is set up.");
            Func<string, string> value = attribute => scan.ContainsKey(attribute) ? scan[attribute] : null;
            var device = new MACHINE_DATA
            {
                szNetBIOSName = value("Device Name"), szDisplayName = value("Device Name"), szType = value("Type"),
                szInventoryServer = value("Core Server"), szMACAddress = value("Network - NIC Address")
            };
            int id = new TaskApi().UpdateMachineInDb(device);
            if (id <= 0)
                throw new InvalidOperationException("The device could not be stored.");
            // A new device gets its inventory id, which the core's readers take for the device.
            db.ExecuteNonQueryP("UPDATE Computer SET DeviceId = ? WHERE Computer_Idn = ? AND DeviceId IS NULL", "{" + Guid.NewGuid().ToString().ToUpper() + "}", id);
            if (value("System - AMT GUID") != null)
                db.ExecuteUpdateP("Computer", "AMTGuid", value("System - AMT GUID"), id);
            if (value("System - Serial Number") != null && db.ExecuteNonQueryP_RowsAffected("UPDATE BIOS SET SerialNum = ? WHERE Computer_Idn = ?", value("System - Serial Number"), id) == 0)
                db.ExecuteInsertP("BIOS", new[] { "Computer_Idn", "SerialNum" }, id, value("System - Serial Number"));
            CyviViaDatabase.Close();
        }
    }
}

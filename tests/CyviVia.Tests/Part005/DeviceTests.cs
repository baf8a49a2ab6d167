using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using Xunit;

namespace CyviVia.Tests.Part005
{
    // PXE boot of devices and bare-metal servers.
    [Collection("Part005")]
    public class DeviceTests
    {
        [Fact]
        public void PxeReservationListsTheDevicesAdapterForItsBootImage()
        {
            CyviViaDatabase db = DBCache.db;
            int device = db.ExecuteInsert("Computer", new[] { "DeviceName", "Type" }, "pxe-" + Guid.NewGuid().ToString("N").Substring(0, 6), "Workstation");
            db.ExecuteInsert("BoundAdapter", new[] { "Computer_Idn", "PhysAddress" }, device, "00AABBCCDDEE");
            var dhcp = new DHCPServerInterface();
            dhcp.Initialize(true);
            Assert.Equal(0, dhcp.addReservation(device, 5, "winpe.0", "setup.ini", "[boot]\r\ntask=5\r\n"));
            Assert.True(DHCPServerInterface.IsConfiguredToPxeBoot(device));
            // The device's config file, named after its adapter, in the install folder.
            string config = dhcp.GetConfigFilePath(device);
            Assert.StartsWith(InstallInfo.InstallPath, config);
            Assert.EndsWith("01-00-AA-BB-CC-DD-EE", config);
            Assert.Contains("task=5", File.ReadAllText(config));

            Assert.Equal(0, dhcp.InitializePXETargetList());
            PXEListStruct list;
            dhcp.BuildLDPXEConfigXMLs("tftp-host", out list);
            Assert.Contains("<macaddr>00:AA:BB:CC:DD:EE</macaddr>", list.szTargetListXML);
            Assert.Contains("<bootimage>winpe.0</bootimage>", list.szTargetListXML);
            // The core keeps the target list in its own ldmain share: the install folder.
            string source, dest;
            Assert.Equal(0, dhcp.SaveTargetList(list.szTargetListXML, new PXEServerStruct("pxe1", IPAddress.Loopback, "127.0.0.1", "/pxe/system", CyviVia.ManagementSuite.Database.dhcp_server_types.LD_PXEPROXY), out source, out dest));
            Assert.StartsWith(InstallInfo.InstallPath, source);
            Assert.Contains("<macaddr>00:AA:BB:CC:DD:EE</macaddr>", File.ReadAllText(source));

            Assert.Equal(0, dhcp.removeReservation(device));
            Assert.False(DHCPServerInterface.IsConfiguredToPxeBoot(device));
            Assert.False(File.Exists(config));
        }

        [Fact]
        public void BareMetalServersComeFromCsvAndGoThroughXml()
        {
            string err;
            List<BareMetalServer> servers = BareMetalServer.ServerListFromCsv("rack1;001122334455\nrack2;001122334466\nrack3;00-11-22-33-44-77", ServerIdentifierType.MACAddress, out err);
            // The import stops at the first identifier that is no MAC address (one with dashes).
            Assert.Equal(new[] { "rack1", "rack2" }, servers.Select(s => s.ServerName).ToArray());
            Assert.NotEqual(string.Empty, err);
            // A line with a name only stops the import with an error too.
            Assert.Single(BareMetalServer.ServerListFromCsv("rack1;001122334455\nrack4", ServerIdentifierType.MACAddress, out err));
            Assert.NotEqual(string.Empty, err);
            List<BareMetalServer> back = BareMetalServer.ServerListFromXml(BareMetalServer.ServerListToXml(servers, true), true);
            Assert.Equal(servers, back);

            var scanner = BareMetalServerScanner.getInstance();
            scanner.SetCoreInfo("core", "admin");
            string args;
            Assert.Equal(ScannerRet.Success, scanner.BuildBarescanArgs(servers[0], out args));
            Assert.StartsWith("core=core name=rack1 ", args);
            Assert.Equal(ScannerRet.NameRequired, scanner.BuildBarescanArgs(BareMetalServer.getInstance(""), out args));
            Assert.Equal(ScannerRet.InsufficientArguments, scanner.BuildBarescanArgs(BareMetalServer.getInstance("empty"), out args));
            Assert.Equal(new[] { "MAC address", "System serial number", "AMT GUID" }, ServerIdentifierFactory.GetServerIdentifierTypes().Select(t => t.localizedName).ToArray());

            // A scan of this machine by its MAC address, as the program joins it: barescan writes the
            // scan file, and the inventory scanner on this core's own ldlogon share merges it.
            string mac = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).First(a => a.Length == 12 && a != "000000000000");
            BareMetalServer self = BareMetalServer.ServerListFromCsv(Environment.MachineName + ";" + mac, ServerIdentifierType.MACAddress, out err).Single();
            Assert.Equal(ScannerRet.Success, BareMetalServerScannerFactory.ScanOneMachine(self));
            Assert.False(File.Exists(Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Environment.MachineName), "scn")));
            // The core now lists it: found by its MAC address, a bare-metal device of this name.
            MACHINE_DATA listed;
            Assert.True(new TaskApi().GetMachineData(TemplateFinder.GetComputerId(self.ServerIdentifiers.ToArray()).Single(), out listed));
            Assert.Equal(Environment.MachineName, listed.szNetBIOSName);
            Assert.Equal("Bare Metal Provision", listed.szType);
            Assert.Equal(mac, listed.szMACAddress);
        }
    }
}

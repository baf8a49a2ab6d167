using System;
using System.Collections.Generic;
using System.Linq;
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
            Assert.Equal(0, dhcp.addReservation(device, 5, "winpe.0", "setup.ini"));
            Assert.True(DHCPServerInterface.IsConfiguredToPxeBoot(device));

            Assert.Equal(0, dhcp.InitializePXETargetList());
            PXEListStruct list;
            dhcp.BuildLDPXEConfigXMLs("tftp-host", out list);
            Assert.Contains("<macaddr>00:AA:BB:CC:DD:EE</macaddr>", list.szTargetListXML);
            Assert.Contains("<bootimage>winpe.0</bootimage>", list.szTargetListXML);

            Assert.Equal(0, dhcp.removeReservation(device));
            Assert.False(DHCPServerInterface.IsConfiguredToPxeBoot(device));
        }

        [Fact]
        public void BareMetalServersComeFromCsvAndGoThroughXml()
        {
            string err;
            List<BareMetalServer> servers = BareMetalServer.ServerListFromCsv("rack1;001122334455\nrack2;001122334466\nrack3;00-11-22-33-44-77", ServerIdentifierType.MACAddress, out err);
            // The import stops at the first identifier that is no MAC address (one with dashes).
            Assert.Equal(new[] { "rack1", "rack2" }, servers.Select(s => s.ServerName).ToArray());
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
        }
    }
}

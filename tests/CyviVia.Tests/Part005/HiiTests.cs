/*
 * Runs the HII driver library end to end. INF files written into the default driver share are
 * scanned by HiiRepositoryUpdater into the driver database, looked up by hardware ID through
 * HIIDriverManagement, and then matched to an inventoried device by HiiDetectionLogic. Both INFs
 * come from one template text and differ only in class and PCI vendor/device ID, so each search
 * must return exactly one of them. The HIIDriverManagement singleton's database is closed after
 * the scan and again after saving the make and model, before other code reads the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using CyviVia.Provisioning.Business.HII;
using Xunit;

namespace CyviVia.Tests.Part005
{
    // The HII driver library: INF files in the driver folder, read into drivers.db3.
    [Collection("Part005")]
    public class HiiTests
    {
        /// <summary>
        /// A minimal INF with one manufacturer, an NTamd64 models section naming a single PCI
        /// hardware ID, and [Strings] entries for its %...% tokens.
        /// </summary>
        const string NicInf = @"; A network card driver
[Version]
Signature=""$WINDOWS NT$""
Class=Net
Provider=%Vendor%
DriverVer=05/10/2019,1.2.3.4
CatalogFile=netx.cat

[SourceDisksNames]
1 = %Disk%,netx.cab,,

[Manufacturer]
%Vendor% = Models,NTamd64

[Models.NTamd64]
%NetX.Desc% = NetX_Install, PCI\VEN_8086&DEV_100E

[Strings]
Vendor = ""Example Corp""
Disk = ""Driver disk""
NetX.Desc = ""Example NIC""
";

        [Fact]
        public void DriversInTheRepositoryAreFoundByHardwareId()
        {
            // No driver folder is set: the library is this core's drivers share, in its install folder.
            string repository = new HiiLocationConfig().GetHIIDriverFilesRootPath();
            Assert.Equal(Path.Combine(InstallInfo.InstallPath, "cyvivia", "files", "drivers"), repository);
            Directory.CreateDirectory(Path.Combine(repository, "net"));
            File.WriteAllText(Path.Combine(repository, "net", "netx.inf"), NicInf);
            Directory.CreateDirectory(Path.Combine(repository, "disk"));
            File.WriteAllText(Path.Combine(repository, "disk", "diskx.inf"), NicInf.Replace("Class=Net", "Class=SCSIAdapter").Replace("VEN_8086&DEV_100E", "VEN_1234&DEV_5678"));

            // Run scans the share and records HIIFileCount, which must be 2, one for each INF
            // written above.
            var updater = new HiiRepositoryUpdater(null);
            updater.Run();
            Assert.Equal(2, DBProvider.GetKeyValueInstance().GetIntValue("HII", "HIIFileCount"));

            HIIDriverManagement.getInstance().CloseDatabase();
            var found = HIIDriverManagement.getInstance().SearchDrivers("VEN_8086").ToList();
            Assert.Equal("netx.inf", found.Single().InfFile);
            Assert.Equal("PCI\\VEN_8086&DEV_100E", found.Single().DeviceID);
            SearchResult disk = HIIDriverManagement.getInstance().SearchDrivers("VEN_1234").Single();
            Assert.Equal("diskx.inf", disk.InfFile);
            // The two INFs must get distinct database ids, which the detection check at the end
            // relies on to tell them apart.
            Assert.NotEqual(found.Single().InfFile_idn, disk.InfFile_idn);

            // Detection for a device of a make and model the library has an entry for.
            var hii = HIIDriverManagement.getInstance();
            // Windows 10 must be among the OS entries recorded for the NTamd64 INF. Its id and the
            // INF's single architecture id define the make/model entry.
            OS win10 = hii.GetOSForInf(disk.InfFile_idn).Cast<OS>().Single(o => o.OSFriendlyName == "Windows 10");
            int arch = hii.GetArchForInf(disk.InfFile_idn).Cast<Architecture>().Single().Arch_idn;
            Assert.True(hii.SaveMakeModelInfo(new MakeModelInfo { MakeName = "Example", ModelName = "Box 1", OS_idn = win10.OS_idn, Arch_idn = arch }) > 0);
            HIIDriverManagement.getInstance().CloseDatabase();
            // A new Computer row, plus a CompSystem row with the same manufacturer and model as
            // the saved entry, so detection can tie the device to that entry.
            int device = DBCache.db.ExecuteInsert("Computer", new[] { "DeviceName" }, "box-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            DBCache.db.ExecuteInsert("CompSystem", new[] { "Computer_Idn", "Manufacturer", "Model" }, device, "Example", "Box 1");
            // The device reports only the disk controller's hardware ID, so detection must return
            // diskx.inf and not netx.inf.
            HardwareDeviceInfo.ProcessHardwareDeviceInfoList(new List<HardwareDeviceInfo> { new HardwareDeviceInfo("Example disk", new List<string> { "PCI\\VEN_1234&DEV_5678" }) }, device);
            var matched = new HiiDetectionLogic(device, HiiOperatingSystem.CreateOsArray()[(int)HiiOperatingSystem.HiiOsName.Win10x64]).MatchingInfs;
            Assert.Equal(disk.InfFile_idn, matched.Single().Key);
            Assert.EndsWith("diskx.inf", matched.Single().Value);
            Directory.Delete(repository, true);
        }
    }
}

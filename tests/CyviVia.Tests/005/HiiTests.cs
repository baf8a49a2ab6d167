using System;
using System.IO;
using System.Linq;
using CyviVia.DataServices;
using CyviVia.Provisioning.Business;
using CyviVia.Provisioning.Business.HII;
using Xunit;

namespace CyviVia.Tests.Part005
{
    // The HII driver library: INF files in the driver folder, read into drivers.db3.
    [Collection("Part005")]
    public class HiiTests
    {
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
            string repository = Path.Combine(Path.GetTempPath(), "hii-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(repository, "net"));
            File.WriteAllText(Path.Combine(repository, "net", "netx.inf"), NicInf);
            new HiiLocationConfig().SetHIIDriverFilesRootPath(repository);

            var updater = new HiiRepositoryUpdater(repository);
            updater.Run();
            Assert.Equal(1, DBProvider.GetKeyValueInstance().GetIntValue("HII", "HIIFileCount"));

            HIIDriverManagement.getInstance().CloseDatabase();
            var found = HIIDriverManagement.getInstance().SearchDrivers("VEN_8086").ToList();
            Assert.Equal("netx.inf", found.Single().InfFile);
            Assert.Equal("PCI\\VEN_8086&DEV_100E", found.Single().DeviceID);
            HIIDriverManagement.getInstance().CloseDatabase();
            Directory.Delete(repository, true);
        }
    }
}

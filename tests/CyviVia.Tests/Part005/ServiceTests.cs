/*
 * Exercises provisioning services against the shared test database: device naming sequences,
 * machine mapping between devices, product-to-package mapping, software snippets, netboot image
 * choice, delivery methods, PXE settings, imaging command lines and install-script rewriting. Rows
 * are added straight through DBCache.db, computers with the Device helper and names passed through
 * Unique. Results are then read back through the services' own static or instance methods.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using CyviVia.Provisioning.Business.MacNetboot;
using CyviVia.Provisioning.Business.ProductMapping;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // Device naming, machine and product mapping, netboot images, settings, imaging command
    // lines and scripted-install scripts.
    [Collection("Part005")]
    public class ServiceTests
    {
        /// <summary>
        /// Inserts a Computer row of type Workstation and returns what ExecuteInsert returns, which
        /// callers use as the device id. With no name given, the device is called dev- plus the
        /// first six hex digits of a new GUID, for example dev-3f9a1c.
        /// </summary>
        internal static int Device(string name = null)
        {
            return DBCache.db.ExecuteInsert("Computer", new[] { "DeviceName", "Type" }, name ?? "dev-" + Guid.NewGuid().ToString("N").Substring(0, 6), "Workstation");
        }

        [Fact]
        public void NamingTemplateHandsOutTheNextSequenceNumber()
        {
            // The template text is made distinct for each run, so its sequence starts fresh: the
            // insert returns 1, the first request hands out 1 and the next hands out 2.
            string name = Unique("LAB-%seq%");
            Assert.Equal(1, ComputerNaming.InsertNameTemplate(name));
            Assert.Equal(1, ComputerNaming.GetDeviceNamingSequence(name));
            Assert.Equal(2, ComputerNaming.GetDeviceNamingSequence(name));
            // A template that was never inserted yields -1.
            Assert.Equal(-1, ComputerNaming.GetDeviceNamingSequence(Unique("unknown")));
            Assert.Contains(name, ComputerNaming.GetAllNameTemplates().Rows.Cast<System.Data.DataRow>().Select(r => r["Template"].ToString()));
        }

        [Fact]
        public void MachineMappingLinksAnOldDeviceToItsReplacement()
        {
            // The old device gets a fixed name so it can be found by name from its replacement
            // further down.
            int oldDevice = Device("old-pc"), newDevice = Device();
            var mapping = new MachineMapping();
            // The source is registered first, and the destination is then attached to that source.
            mapping.AddSource(new ArrayList { oldDevice });
            Assert.True(mapping.AddDestination(oldDevice, newDevice));
            Assert.Equal(oldDevice, MachineMapping.getMachineMappingSourceForDevice(newDevice));
            Assert.True(mapping.ResetUsed(oldDevice, newDevice));
            // Looked up from the source side, the result is a list of destinations, here holding
            // just the one.
            Assert.Equal(new[] { newDevice }, MachineMapping.getMachineMappingDestForDevice(oldDevice).Cast<int>().ToArray());
            // the source's own row (no destination) is passed over and the destination stamped as used
            Assert.NotNull(DBCache.db.ExecuteScalarPObj("SELECT LastUsed FROM PROV_MACHINEMAPPING WHERE destIdn = ?", null, newDevice));
            Assert.Equal("old-pc", MachineMapping.getSourceDeviceName(newDevice));
            // updating a mapping to the destination it already has keeps it
            Assert.True(mapping.UpdateDestination(oldDevice, newDevice, newDevice));
            Assert.Equal(oldDevice, MachineMapping.getMachineMappingSourceForDevice(newDevice));
            Assert.True(mapping.RemoveMapping(oldDevice, newDevice));
            // After removal, the reverse lookup gives -1, the same value it gives for a device
            // with no mapping.
            Assert.Equal(-1, MachineMapping.getMachineMappingSourceForDevice(newDevice));
        }

        [Fact]
        public void SoftwareMappedToAProductIsOfferedForTheDevicesTask()
        {
            CyviViaDatabase db = DBCache.db;
            int device = Device();
            // The product, its link to the device and the package are inserted as raw rows; only
            // the product-to-package link goes through the service.
            int product = db.ExecuteInsert("Product", new[] { "Title", "Version", "Action" }, "Office", "16", 3);
            db.ExecuteInsert("ProductComputer", new[] { "Product_Idn", "Computer_Idn" }, product, device);
            int package = db.ExecuteInsert("PACKAGE", new[] { "NAME" }, Unique("office-pkg"));
            ProductToPackageManagement.AddProductToPackageMapping(product, package);
            // Once mapped, the product is listed among the monitored products.
            Assert.Contains(product, MappedSoftware.GetAllMonitoredProducts().Select(p => p.Product_idn));

            // The cache is built for the device with 77 as the second argument, and the XML read
            // with the same pair must name the package id.
            Assert.True(MappedSoftware.CreateProductMappingCacheForDevice(device, 77));
            string xml = MappedSoftware.GetMappedSoftwareXML(device, 77);
            Assert.Contains(package.ToString(), xml);
        }

        [Fact]
        public void SoftwareSnippetOfAnActionIsSavedAndLoaded()
        {
            int templateId = NewTemplate("Snippet");
            int action = NewAction(templateId, "install office", Action_Types.Distribute_software, "<parameters />");
            // The snippet is keyed by the action id; a second instance built from the action's
            // ActionIdn must load the text the first one saved.
            var snippet = new PSwdSnippet(action);
            snippet.XmlSnippet = "<package id=\"5\" />";
            snippet.Save();
            var loaded = new PSwdSnippet(new PAction(action).ActionIdn);
            loaded.Load();
            Assert.Equal("<package id=\"5\" />", loaded.XmlSnippet);
        }

        [Fact]
        public void NetbootDefaultImageIsKeptAndCleared()
        {
            MacNetbootMapping mapping = MacNetbootMapping.getInstance(null, true);
            mapping.MacNetbootSetDefaultImage("Catalina.nbi");
            Assert.Equal("Catalina.nbi", mapping.MacNetbootSelectedDefaultImage);
            // The localized None entry is stored and read back as the default just like any image
            // name.
            mapping.MacNetbootSetDefaultImage(L10n.GetString("Provisiong.MacNetboot.None"));
            Assert.Equal(L10n.GetString("Provisiong.MacNetboot.None"), mapping.MacNetbootSelectedDefaultImage);

            // A local share: its .nbi folders are the images, the others its other folders.
            string share = Path.Combine(Path.GetTempPath(), "netboot-" + Guid.NewGuid().ToString("N"));
            // Three folders are created in a fresh temp share: one ending in .nbi and two plain
            // ones.
            foreach (string folder in new[] { "Catalina.nbi", "drivers", "tools" })
                Directory.CreateDirectory(Path.Combine(share, folder));
            Assert.Equal(new[] { "Catalina.nbi" }, mapping.GetMacImageFilesFromShare(share).Cast<string>().ToArray());
            // The list of other folders is sorted before the comparison, because its order is not
            // part of what is checked.
            Assert.Equal(new[] { "drivers", "tools" }, mapping.GetNonMacFoldersFromShare(share).Cast<string>().OrderBy(f => f).ToArray());
            Directory.Delete(share, true);
        }

        [Fact]
        public void DeliveryMethodsAreListed()
        {
            string push = Unique("push");
            // A row of the push behaviour type is inserted directly, and the lookup for push
            // delivery methods must then list it by name.
            DBCache.db.ExecuteInsert("AgentBehavior", new[] { "Name", "BehaviorType" }, push, (int)CyviVia.ManagementSuite.Data.BehaviorTypeEnum.DeliveryMethod_Push);
            Assert.Contains(push, new DeliveryMethodLookup().GetDeliveryMethods(DeliveryMethodInfoTypes.Push).Cast<DeliveryMethodInfo>().Select(m => m.Name));
        }

        [Fact]
        public void PxeSettingsFallBackToTheirDefaultsUntilSet()
        {
            // Removing both keys first makes the getters fall back to their defaults: a timeout of
            // 4 and the F8 message.
            DBCache.db.ExecuteNonQueryP("DELETE FROM KeyValue WHERE AppName = ? AND KeyName IN (?, ?)", PXE.PROVISIONING_APP, PXE.PROVISIONING_PXE_TIMEOUT_KEY, PXE.PROVISIONING_PXE_MESSAGE_KEY);
            Assert.Equal(4, PXE.PXETimeout);
            Assert.Equal("Press F8 for the network boot menu", PXE.PXEMessage);
            // Setting the timeout stores it, so the next read returns 9 instead of the default.
            PXE.PXETimeout = 9;
            Assert.Equal(9, PXE.PXETimeout);
        }

        [Fact]
        public void ImagingCommandLinesFollowTheTool()
        {
            // For Dism, the path is quoted into /ImageFile and index 1 is applied to C:\. For
            // XImage, the file name is followed by a /ref wildcard built from its stem, so img.swm
            // gives img*.swm. For Other, the text passed in is used as the command line itself.
            Assert.Equal("/Apply-Image /ImageFile:\"d:\\img.wim\" /Index:1 /ApplyDir:C:\\", ImageTools.BuildImageDeployCmdLine(ImageTools.ImagingToolType.Dism, "d:\\img.wim"));
            Assert.Equal("/apply img.swm /ref img*.swm 1 C:", ImageTools.BuildImageDeployCmdLine(ImageTools.ImagingToolType.XImage, "img.swm"));
            Assert.Equal("my own command", ImageTools.BuildImageDeployCmdLine(ImageTools.ImagingToolType.Other, "my own command"));
        }

        [Fact]
        public void InstallScriptGetsTheProvisioningHandOffForItsOs()
        {
            PError err = null;
            ArrayList oses;
            // GetAllOSDef fills the list of OS definitions. Exactly one Red Hat entry is expected,
            // and the first Microsoft entry with major version 6 or above is picked.
            Assert.True(POSDef.GetAllOSDef(out oses, ref err), Msg(err));
            POSDef redHat = oses.Cast<POSDef>().Single(o => o.Vendor == POSVendor.RedHat);
            POSDef windows = oses.Cast<POSDef>().First(o => o.Vendor == POSVendor.Microsoft && o.MajorVersion >= 6);
            string output;
            // The three numbers 11, 12 and 13 appear in that order after -report in the output,
            // and the script's %post line comes out with a doubled percent sign.
            Assert.True(ScriptMunger.MungeScript(11, 12, 13, redHat, "install\n%post\necho done\n", out output, ref err));
            Assert.Contains("%%post", output);
            Assert.Contains("-report 11 12 13", output);

            // In the Windows answer file, the report command lands inside FirstLogonCommands as a
            // CommandLine element, which the closing tag in the check confirms.
            string unattend = "<unattend><settings pass=\"oobeSystem\"><component><FirstLogonCommands></FirstLogonCommands></component></settings></unattend>";
            Assert.True(ScriptMunger.MungeScript(11, 12, 13, windows, unattend, out output, ref err));
            Assert.Contains("-report 11 12 13</CommandLine>", output);
        }

        [Fact]
        public void AutoYastProfileWithAStaticAddressGetsItAndKeepsItsRoutes()
        {
            var script = new InstallScript();
            // Reading a path that does not exist returns 0, and data then loads the profile text
            // directly.
            Assert.Equal(0, script.readScript(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".yst")));
            script.data("<!DOCTYPE profile SYSTEM \"profile.dtd\">\n<profile><networking>"
                + "<interfaces><interface><bootproto>static</bootproto><device>eth0</device></interface></interfaces>"
                + "<routing><routes><route><destination>10.0.0.0</destination><gateway>10.1.1.1</gateway></route></routes></routing>"
                + "</networking></profile>");
            // The interface's bootproto of static makes the address type STATIC.
            Assert.Equal(InstallScript.address_protocols.STATIC, script.IPAddressType);
            // The address, netmask and gateway are set after reading. The generated profile puts
            // the address and netmask right after the device and keeps the existing route ahead of
            // a new default route.
            script.ipdaddr = "10.2.2.2";
            script.netmask = "255.255.0.0";
            script.gateway = "10.2.0.1";
            string output = script.createAutoYastBoilerPlate();
            Assert.Contains("<device>eth0</device><ipaddr>10.2.2.2</ipaddr><netmask>255.255.0.0</netmask>", output);
            Assert.Contains("<route><destination>10.0.0.0</destination><gateway>10.1.1.1</gateway></route><route><destination>default</destination>", output);
        }
    }
}

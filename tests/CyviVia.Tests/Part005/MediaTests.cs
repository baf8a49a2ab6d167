/*
 * Builds offline provisioning media into throwaway temp folders and checks what ends up there.
 * Each media test first places boot files under the boot folder of BootMediaHelper.SourceDir and
 * makes a template with the shared NewTemplate and NewAction helpers. It then calls
 * POfflineProvision.CreateUsb with a PTemplate for that id and checks both the returned
 * CreationResult and the files written. The last test checks that the boot-image build and the
 * license check both report false.
 */
using System;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using CyviVia.Provisioning.Business.PEImageConfig;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // Offline (USB) provisioning media and the WinPE boot image.
    [Collection("Part005")]
    public class MediaTests
    {
        [Fact]
        public void OfflineMediaCarriesTheBootFilesAndTheTemplatesTask()
        {
            // Boot files are read from the boot subfolder of the helper's source folder, and
            // bootmgr is the one file the checks below look for on the drive.
            string boot = Path.Combine(BootMediaHelper.SourceDir, "boot");
            Directory.CreateDirectory(boot);
            File.WriteAllText(Path.Combine(boot, "bootmgr"), "boot manager");
            int templateId = NewTemplate("Offline");
            NewAction(templateId, "run setup", Action_Types.Execute_file, "<parameters><application>setup.exe</application></parameters>");
            // A new GUID in the folder name gives each run its own drive folder.
            string usb = Path.Combine(Path.GetTempPath(), "usb-" + Guid.NewGuid().ToString("N"));

            var media = new POfflineProvision { ShouldFormat = true };
            POfflineProvision.CreationResult result = media.CreateUsb(usb, new PTemplate(templateId));

            // The provisioning tools are not in the core's folder here, so the media is partial.
            Assert.Equal(POfflineProvision.CreationResult.PartialSuccess, result);
            Assert.True(File.Exists(Path.Combine(usb, "bootmgr")));
            // Besides the copied bootmgr, a bootmgr.marker file is expected beside it.
            Assert.True(File.Exists(Path.Combine(usb, "bootmgr.marker")));
            // The task file is read from the drive root and must carry the application named in
            // the action's parameters.
            string task = File.ReadAllText(usb + "\\offline_task.xml");
            Assert.Contains("setup.exe", task);
            Directory.Delete(usb, true);
            File.Delete(usb + "\\offline_task.xml");
        }

        [Fact]
        public void BootFilesThatCanNotBeCopiedToTheDriveAreKeptForACopyByHand()
        {
            string boot = Path.Combine(BootMediaHelper.SourceDir, "boot");
            Directory.CreateDirectory(boot);
            // The loader sits in boot\efi, so copying it needs an efi folder on the drive, which
            // the file made below blocks.
            Directory.CreateDirectory(Path.Combine(boot, "efi"));
            File.WriteAllText(Path.Combine(boot, "efi", "bootx64.efi"), "loader");
            int templateId = NewTemplate("Unbootable");
            string usb = Path.Combine(Path.GetTempPath(), "usb-" + Guid.NewGuid().ToString("N"));
            // A file where the loader's folder goes keeps the boot files from being copied to the drive.
            Directory.CreateDirectory(usb);
            File.WriteAllText(Path.Combine(usb, "efi"), "");
            // BootMedia-* folders in temp are listed before the call, so the one the call leaves
            // behind is found by set difference; Single fails if none or more than one appeared.
            string[] before = Directory.GetDirectories(Path.GetTempPath(), "BootMedia-*");

            Assert.Equal(POfflineProvision.CreationResult.PartialSuccess, new POfflineProvision().CreateUsb(usb, new PTemplate(templateId)));
            // The temp folder the log names still holds the boot files.
            string kept = Directory.GetDirectories(Path.GetTempPath(), "BootMedia-*").Except(before).Single();
            // Inside the kept folder, the boot files sit under media and keep the layout of the
            // boot folder.
            Assert.True(File.Exists(Path.Combine(kept, "media", "efi", "bootx64.efi")));
            // The call leaves the kept folder in place, so it is removed here.
            Directory.Delete(kept, true);
            Directory.Delete(usb, true);
            File.Delete(usb + "\\offline_task.xml");
        }

        [Fact]
        public void BootImageIsNotTouchedWithoutTheImagingTools()
        {
            // Both calls report false here: no boot image is built, and the license is not taken
            // as accepted.
            Assert.False(new BootWim().Run());
            Assert.False(Provisioner.WAIKLicenseAgreementAccepted());
        }
    }
}

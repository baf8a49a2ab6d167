/*
 * Builds command lines for disk imaging tools from a tool type and an image path, with one
 * deploy/capture pair for PC targets and another pair for Mac hardware. The PC builders switch on
 * ImagingToolType, and any type without a case hands back the input path unchanged, so that path
 * may already hold a whole command line. The Mac builders choose between an asr restore and an
 * ntfsclone pipeline by OS family, and they pick a fixed disk0 partition unless the boot volume is
 * the target.
 */
using System;

namespace CyviVia.Provisioning.Business
{
    public class ImageTools
    {
        public enum ImagingToolType
        {
            Unknown = -1,
            CyviVia = 0,
            Symantec = 1,
            Powerquest = 2,
            Other = 3,
            XImage = 4,
            CyviViaWin = 5,
            CyviViaLinux = 6,
            LinuxOther = 7,
            WinPEOther = 8,
            CyviViaWinV2 = 9,
            Dism = 10,
            // The names the capture and deploy editors list under Windows PE.
            LDWINV2 = CyviViaWinV2,
            GHOSTWIN = Symantec,
            SymantecWin = Symantec,
            XIMAGEWIN = XImage,
            XImageWin = XImage,
            DISMWIN = Dism,
            OTHER = WinPEOther,
            OtherWin = WinPEOther
        }

        public static string BuildImageDeployCmdLine(ImagingToolType toolType, string image)
        {
            string cmdLine = image; //image could include the entire cmdline, this is for backward compatibility
            switch (toolType)
            {
                case ImagingToolType.Symantec:
                    cmdLine = "-clone,mode=load,src=" + image + ",dst=1 -sure -auto";
                    break;
                case ImagingToolType.Powerquest:
                    cmdLine = "/CMD=r:\\script.txt /IMG=" + image + " /wfs /NBS /NRB /SNC";
                    break;
                case ImagingToolType.XImage:
                    // A split image (.swm, possibly quoted) needs all its parts referenced:
                    // "d:\img.swm" gives "/apply d:\img.swm /ref d:\img*.swm 1 C:". Replace
                    // rewrites every ".swm" in the path, not only the last one.
                    if (image.EndsWith("swm") || image.EndsWith("swm\""))
                    {
                        cmdLine = "/apply " + image + " /ref " + image.Replace(".swm", "*.swm") + " 1 C:";
                    }
                    else
                    {
                        cmdLine = "/apply " + image + " 1 C:";
                    }
                    break;
                case ImagingToolType.Dism:
                    cmdLine = "/Apply-Image /ImageFile:\"" + image + "\" /Index:1 /ApplyDir:C:\\";
                    break;
                case ImagingToolType.CyviVia:
                case ImagingToolType.CyviViaWin:
                case ImagingToolType.CyviViaLinux:
                    cmdLine = "/RN /O " + image;
                    break;
                case ImagingToolType.CyviViaWinV2:
                    // The leading space is part of the returned string, and the image path is
                    // trimmed before it is appended after /f:.
                    cmdLine = " /r /o /x /d:0 /rb:0 /f:" + image.Trim();
                    break;
            }

            return cmdLine;
        }

        public static string BuildImageCaptureCmdLine(ImagingToolType toolType, string imagePath)
        {
            string cmdLine = imagePath;
            switch (toolType)
            {
                case ImagingToolType.Symantec:
                    cmdLine = "-clone,mode=dump,src=1,dst=" + imagePath + " -sure -auto -Z9";
                    break;
                case ImagingToolType.Powerquest:
                    cmdLine = "/CMD=STORE_ALL /DSK=1 /SNC /IMG=" + imagePath;
                    break;
                case ImagingToolType.XImage:
                    cmdLine = "/compress fast /capture C: " + imagePath + " C_DRIVE";
                    break;
                case ImagingToolType.Dism:
                    cmdLine = "/Capture-Image /ImageFile:\"" + imagePath + "\" /CaptureDir:C:\\ /Name:C_DRIVE /compress:fast";
                    break;
                case ImagingToolType.CyviVia:
                case ImagingToolType.CyviViaWin:
                case ImagingToolType.CyviViaLinux:
                    cmdLine = "/c01 " + imagePath;
                    break;
                case ImagingToolType.CyviViaWinV2:
                    cmdLine = " /b /d:0 /rb:0 /f:" + imagePath.Trim();
                    break;
            }

            return cmdLine;
        }

        public static string BuildMacImageDeployCmdLine(string imagePath, bool recovery, bool targetBootVolume, POSFamily Family)
        {
            // Mac images go to partition 2 and any other family to partition 3;
            // BuildMacImageCaptureCmdLine uses the same slice numbers.
            if (Family == POSFamily.Mac)
                return BuildMacImageDeployCmdLine(imagePath, 2, recovery, targetBootVolume, Family);
            else
                return BuildMacImageDeployCmdLine(imagePath, 3, recovery, targetBootVolume, Family);
        }

        public static string BuildMacImageDeployCmdLine(string imagePath, int partId, bool recovery, bool targetBootVolume, POSFamily Family)
        {
            string cmdLine = "";
            string target = "boot_volume";

            // Targeting the boot volume always drops -recovery. Otherwise the target is a disk0
            // slice; for example, partId 3 gives /dev/disk0s3.
            if ( targetBootVolume )
                recovery = false;
            else
                target = string.Format("/dev/disk0s{0}", partId);

            if (Family == POSFamily.Mac)
                cmdLine = string.Format("asr -source \"{0}\" -target {1} -erase -noprompt -noverify {2}", imagePath, target, recovery ? "-recovery":"");
            else
                cmdLine = string.Format("gunzip -c \"{0}\" | \"$mountPath/Utilities/ntfsclone/ntfsclone\" --restore-image --overwrite {1}", imagePath, target);

            return cmdLine;
        }

        public static string BuildMacImageCaptureCmdLine(string imagePath, POSFamily Family, bool captureBootVolume)
        {
            string cmdLine = "";
            string source = "";

            // captureBootVolume overrides the family's slice choice. Mac and every other family
            // use the same ldpimagecapture tool, differing only in the -t value.
            if (captureBootVolume)
                source = "boot_volume";
            else if (Family == POSFamily.Mac)
                source = "/dev/disk0s2";
            else
                source = "/dev/disk0s3";

            if (Family == POSFamily.Mac)
                cmdLine = string.Format("ldpimagecapture -t osx -s {0} -d {1}", source, imagePath);
            else
                cmdLine = string.Format("ldpimagecapture -t windows -s {0} -d {1}", source, imagePath);

            return cmdLine;
        }
    }
}

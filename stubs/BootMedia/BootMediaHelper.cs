// Stand-in for the boot-media helper of the provisioning tools (the native USB-media maker): it
// builds offline-provisioning media in a folder that stands for the USB drive. "Formatting"
// empties that folder, the boot files come from the core's ldlogon/provisioning folder, and
// "making it bootable" writes the boot marker file the media's loader looks for.
using System;
using System.IO;
using System.Net;

namespace CyviVia.Provisioning.Business
{
    public class BootMediaHelper
    {
        Func<int, bool> _progressCurrent;
        Action<int> _progressOverall;
        Action<string> _operation;
        Action<string> _item;

        public BootMediaHelper(string logLocation)
        {
            TempDir = Path.Combine(Path.GetTempPath(), "BootMedia-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>The core the media's tools talk to.</summary>
        public string CoreName { get; set; }
        /// <summary>Where the media's files are gathered before they are copied to the drive.</summary>
        public string TempDir { get; private set; }

        /// <summary>The folder the core's provisioning files are taken from (setting: the install folder's ldlogon/provisioning).</summary>
        public static string SourceDir
        {
            get
            {
                string root = null;
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Setup"))
                    if (k != null)
                        root = k.GetValue("LdmainPath") as string;
                return Path.Combine(root ?? AppDomain.CurrentDomain.BaseDirectory, "ldlogon", "provisioning");
            }
        }

        public void SetProgressCurrentCallback(Func<int, bool> f) { _progressCurrent = f; }
        public void SetProgressOverallCallback(Action<int> f) { _progressOverall = f; }
        public void SetCurrentOperationCallback(Action<string> f) { _operation = f; }
        public void SetCurrentItemCallback(Action<string> f) { _item = f; }

        public void CurrentOperation(string text)
        {
            if (_operation != null)
                _operation(text);
        }

        void Item(string text)
        {
            if (_item != null)
                _item(text);
        }

        static string DrivePath(string drive)
        {
            return drive.TrimEnd('\\', '/', ':');
        }

        /// <summary>Empties the drive (its folder); the file system type is kept in the boot marker.</summary>
        public bool FormatDrive(string driveLetter, string fileSystem)
        {
            try
            {
                string d = DrivePath(driveLetter);
                if (Directory.Exists(d))
                    Directory.Delete(d, true);
                Directory.CreateDirectory(d);
                File.WriteAllText(Path.Combine(d, ".format"), fileSystem ?? string.Empty);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Gathers the boot files (the core's boot folder) in the temporary folder.</summary>
        public bool DownloadBootFiles()
        {
            return CopyTree(Path.Combine(SourceDir, "boot"), Path.Combine(TempDir, "boot"));
        }

        /// <summary>Lays the gathered files out as the media expects: boot files at the root.</summary>
        public bool MoveFilesToProperStructure()
        {
            string boot = Path.Combine(TempDir, "boot");
            if (!Directory.Exists(boot))
                return false;
            return CopyTree(boot, Path.Combine(TempDir, "media"));
        }

        public bool MakeUsbBootable(string driveLetter)
        {
            try
            {
                File.WriteAllText(Path.Combine(DrivePath(driveLetter), "bootmgr.marker"), CoreName ?? string.Empty);
                return true;
            }
            catch (Exception) { return false; }
        }

        public bool DownloadProvisioningTools(string provisioningFile)
        {
            string src = Path.Combine(SourceDir, Path.GetFileName(provisioningFile));
            return CopyFile(src, Path.Combine(TempDir, "media", "ldprovisioning", Path.GetFileName(provisioningFile)));
        }

        public bool DownloadCTOSFiles(string driveLetter)
        {
            return CopyTree(Path.Combine(SourceDir, "ctos"), Path.Combine(DrivePath(driveLetter), "ldprovisioning", "ctos"));
        }

        public bool CopyFilesToUsb(string driveLetter)
        {
            return CopyTree(Path.Combine(TempDir, "media"), DrivePath(driveLetter));
        }

        /// <summary>Copies a file (a UNC or local path) to the folder; the extension given is kept for split images.</summary>
        public bool ldMapandCopyFile(string source, string destFolder, string extension)
        {
            string dest = Path.Combine(DrivePath(destFolder), Path.GetFileName(source));
            return CopyFile(source, dest);
        }

        /// <summary>Fetches a file from a URL or path to the destination.</summary>
        public bool ldDownloadFile(string source, string dest)
        {
            try
            {
                Item(source);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using (var wc = new WebClient())
                        wc.DownloadFile(source, dest);
                    return true;
                }
                return CopyFile(source, dest);
            }
            catch (Exception) { return false; }
        }

        public void CleanupTemp()
        {
            try
            {
                if (Directory.Exists(TempDir))
                    Directory.Delete(TempDir, true);
            }
            catch (Exception) { }
        }

        bool CopyFile(string source, string dest)
        {
            try
            {
                Item(source);
                if (!File.Exists(source))
                    return false;
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(source, dest, true);
                return _progressCurrent == null || !_progressCurrent(100);
            }
            catch (Exception) { return false; }
        }

        bool CopyTree(string source, string dest)
        {
            if (!Directory.Exists(source))
                return false;
            foreach (string f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                if (!CopyFile(f, Path.Combine(dest, f.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar))))
                    return false;
            return true;
        }
    }
}

/*
 * Drives WIM image work on the local machine by launching dism.exe and imagex.exe and by managing
 * the scratch folders they use. Most methods share one default work folder, %TEMP%\imgtmp\Apply,
 * which GetApplyTempPath recreates on each call; images are applied or mounted there, drivers and
 * files are copied into it, and it is captured or unmounted back into a WIM. Callers supply and
 * own the Process object; the launch methods only start it and return 0 once it has started, so
 * callers must wait for exit themselves before using the result. The WAIK checks read the
 * registry, using the 64-bit registry view on 64-bit systems, and then look for imagex.exe on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.IO;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.Provisioning.Business.PEImageConfig
{
    /// <summary>
    /// Only static members are used; the private constructor keeps the class from being
    /// instantiated.
    /// </summary>
    public class WIMOperation
    {
        /// <summary>
        /// Integer results for the launch and copy methods: 0 means the step succeeded or the tool
        /// was launched, and negative values mean it was refused before or during launch.
        /// </summary>
        private const int RetSuccess = 0;
        private const int RetInsufficientDiskSpace = -1;
        private const int RetInvalidPath = -1;
        private const int RetInvalidDirectory = -2;
        private const int RetUnspecifiedError = -3;

        /// <summary>
        /// Backing field for the log property, created on first use.
        /// </summary>
        private static PRollingLog _log = null;

        /// <summary>
        /// Builds the logger lazily so InstallInfo.InstallPath is read only when the first message
        /// is written; the log file is InstallPath\log\Provisioning\WimOperations.log.
        /// </summary>
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("WimOperations");
                    _log.LogPath = InstallInfo.InstallPath + @"\log\"  + @"Provisioning\WimOperations.log";
                }
                return _log;
            }
        }      
        /// <summary>
        /// Raw registry calls are used on 64-bit systems so the RegSAM.WOW64_64Key flag can request
        /// the 64-bit view, which the managed Registry API used on the other branch does not take.
        /// </summary>
        [DllImport("Advapi32.dll")]
        static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);
        [DllImport("Advapi32.dll")]
        static extern uint RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);
        [DllImport("advapi32.dll")]
        static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Registry access-rights flags passed as samDesired to RegOpenKeyEx; the WOW64 values
        /// choose the 32- or 64-bit registry view and are combined with an access right using
        /// bitwise OR.
        /// </summary>
        public enum RegSAM : int
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        private WIMOperation()
        {
        }

        public static string GetWorkingPath()
        {
            // No separator is inserted, so SetupPath must already end with a backslash for this to
            // give SetupPath\cyvivia\vboot.
            return string.Format(@"{0}cyvivia\vboot", DB.SetupPath);
        }
        public static string GetCleanPath()
        {
            return string.Format(@"{0}cyvivia\vboot\clean", DB.SetupPath );
        }
        public static string GetImageXPath()
        {
            // imagex.exe is expected directly inside the working folder; ApplyWIMFile and
            // CaptureWIMFile launch it from here.
            return GetWorkingPath() + @"\imagex.exe";
        }
        public static string GetLDPath()
        {
            return DB.SetupPath;
        }

        /// <summary>
        /// Safe to call when the folder already exists; Directory.CreateDirectory also creates any
        /// missing parent folders.
        /// </summary>
        private static void CreateDir(string dir)
        {
            if (Directory.Exists(dir) == false)
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers continue even when the folder could not be
        /// removed.
        /// </summary>
        private static void DeleteDirAndContents(string dir)
        {
            try
            {
                if (Directory.Exists(dir) == true)
                {
                    DeleteDirAndContentsEx(dir);                  
                }
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to Delete dir ( {0} ), Exception is {1}", dir, ex.ToString()));
            }
        }

        private static void DeleteDirAndContentsEx(string dirPath)
        {
            try
            {
                // WMI object paths use backslash as an escape character, so each backslash is
                // doubled; C:\a\b becomes win32_Directory.Name='C:\\a\\b'.
                string dirToRemove = string.Format("win32_Directory.Name='{0}'", dirPath.Replace("\\", "\\\\"));
                using (ManagementObject dir = new ManagementObject(dirToRemove))
                {
                    dir.Get();
                    // The Win32_Directory Delete method removes the folder together with its
                    // contents; a non-zero ReturnValue reports failure without an exception, so it
                    // is logged here separately.
                    ManagementBaseObject outParams = dir.InvokeMethod("Delete", null, null);
                    if (Convert.ToInt32(outParams.Properties["ReturnValue"].Value) != 0)
                    {
                        log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to Delete dir ( {0} )", dirPath));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to Delete dir ( {0} ), Exception is {1}", dirPath, ex.ToString()));
            }
        }

        /// <summary>
        /// Creates %TEMP%\imgtmp if missing and returns it, so the result is always an existing
        /// folder.
        /// </summary>
        public static string GetImageTempPath()
        {            
            string imagePath = Path.Combine(Path.GetTempPath(), "imgtmp");
            CreateDir(imagePath);
            return imagePath;
        }
        /// <summary>
        /// Recreates the Apply folder on every call, which is why ApplyWIMFile can delete it and
        /// still hand imagex an existing destination by calling this again.
        /// </summary>
        public static string GetApplyTempPath()
        {
            string imagePath = GetImageTempPath();
            imagePath += @"\Apply";
            CreateDir(imagePath);
            return imagePath;
        }
        /// <summary>
        /// Returns free space in whole megabytes on the system drive, not on the temp folder's own
        /// drive; any WMI failure gives 0, which makes every later space check fail.
        /// </summary>
        private static long GetFreeSpaceOfTempPath()
        {
            long lCount = 0;
            try
            {                
                string driver = string.Format("win32_logicaldisk.deviceid='{0}'", Environment.ExpandEnvironmentVariables("%systemdrive%"));
                ManagementObject disk = new ManagementObject(driver);
                disk.Get();
                ulong size = Convert.ToUInt64(disk["FreeSpace"]);
                // Integer division truncates: 1,572,864,000 free bytes gives 1500 MB.
                lCount = Convert.ToInt64(size / (1024 * 1024));
                log.Log(PRollingLog.logLevel.INFO, string.Format("WIMOperation : {0} Disk's size is {1} ", Environment.ExpandEnvironmentVariables("%systemdrive%"), lCount));
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to Get Free Space Of Temp Path, Exception is {0}", ex.ToString()));                
                return 0;
            }
            return lCount;
        }
        /// <summary>
        /// Size in whole megabytes, truncated; FileInfo.Length throws when the file is missing, and
        /// nothing here catches that, so the exception reaches the caller of ApplyWIMFile or
        /// MountWIMFile.
        /// </summary>
        private static long GetWIMFileSize(string wimFilePath)
        {
            FileInfo fi = new FileInfo(wimFilePath);

            long length = fi.Length / (1024 * 1024);
            log.Log(PRollingLog.logLevel.INFO, string.Format("WIMOperation : File {0}'s size is {1} ", wimFilePath, length));
            return length;
        }

        /// <summary>
        /// Sets only FileName, Arguments and UseShellExecute, so other StartInfo settings the
        /// caller made, such as output redirection or a hidden window, are kept. It returns as soon
        /// as the process starts; the tool's own exit code is left to the caller.
        /// </summary>
        private static int CreateProcess(String app, String arguments, Process procExe)
        {
            if (procExe == null)
            {
                return RetUnspecifiedError;
            }
            try
            {
                procExe.StartInfo.FileName = app;
                procExe.StartInfo.Arguments = arguments;
                // UseShellExecute must be false for StartInfo redirection options set by the
                // caller to take effect.
                procExe.StartInfo.UseShellExecute = false;

                if (procExe.Start())
                {
                    log.Log(PRollingLog.logLevel.INFO, string.Format("WIMOperation : Succeeded to launch ( {0} {1} )", app, arguments));
                    return RetSuccess; // success
                }
                
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : {0} {1} failed to run, Exception is {2}", app, arguments, ex.ToString()));
                return RetUnspecifiedError;                
            }
            return RetUnspecifiedError; 
        }

        /// <summary>
        /// Writes the chosen INF file name, with no newline, into a file named ldinf inside the
        /// driver folder, replacing any earlier one; empty inputs return false without writing.
        /// </summary>
        private static bool CreateLdInf(string destDriverPath, string selectedInfName)
        {
            if (destDriverPath.Length < 1 || selectedInfName.Length < 1)
            {
                return false;
            }
            string ldInfPath = destDriverPath + "\\ldinf";
            if (File.Exists(ldInfPath))
            {
                File.Delete(ldInfPath);
            }
            using (StreamWriter sw = new StreamWriter(ldInfPath))
            {
                sw.Write(selectedInfName);
            }

            return true;
        }

        /// <summary>
        /// Lists mounted images; the listing appears only in the process output, which the caller
        /// must redirect or read.
        /// </summary>
        public static int GetMountedImages(Process procExe)
        {
            string arguments = @" /Get-MountedWimInfo";
            return CreateProcess(@"dism.exe", arguments, procExe);
        }
        /// <summary>
        /// Asks dism to clean up mount points left behind by interrupted mounts, which can
        /// otherwise block a new mount.
        /// </summary>
        public static int CleanupCorruptedMounts(Process procExe)
        {            
            string arguments = @" /Cleanup-Mountpoints";
            return CreateProcess(@"dism.exe", arguments, procExe);
        }

        /// <summary>
        /// Mounts the image into the default Apply folder for editing; the result is MountWIMFile's
        /// launch code.
        /// </summary>
        public static int GetWIMFile(string wimFilePath, UInt16 imageIndex, Process procExe)
        {
            int ret = RetUnspecifiedError;
            ret = MountWIMFile(wimFilePath, imageIndex, procExe);
            return ret;
        }

        // Unmounts the image and commits changes temp volume to WIM file
        public static int SetWIMFile(string wimFilePath, Process procExe)
        {
            int ret = RetUnspecifiedError;
            ret = UnMountWIMFile(procExe);
            return ret;
        }             
        
        public static int ApplyWIMFile(string wimFilePath, UInt16 imageIndex, Process procExe)
        {            
            // The image plus 2 MB must fit in the system drive's free space: a 300 MB WIM with 302
            // MB free fails because 302 >= 302, and with 303 MB free it proceeds.
            if (GetWIMFileSize(wimFilePath) + 2 >= GetFreeSpaceOfTempPath())
            {
                return RetInsufficientDiskSpace;
            }
            string applytempPath = GetApplyTempPath().Trim();
            //make sure the apply tempPath is not blank
            if (applytempPath.Length <= 0)
            {
                return RetInvalidDirectory;
            }
            // Clears any earlier extraction so the applied image does not mix with old files.
            DeleteDirAndContents(applytempPath);
            // GetApplyTempPath is called again here, which recreates the folder just deleted so
            // imagex applies into an existing, empty folder.
            string arguments = string.Format(@" /apply ""{0}"" {1} ""{2}""", wimFilePath, imageIndex, GetApplyTempPath());
            return CreateProcess(GetImageXPath(), arguments, procExe);
        }

        public static int CaptureWIMFile(string wimFilePath, Process procExe)
        {            
            // Captures the Apply folder into the given WIM as a bootable image with maximum
            // compression, using the quoted text as the image name; the folder should hold a
            // complete applied image first.
            string arguments = string.Format(@" /boot /compress max /capture ""{0}"" ""{1}"" ""CyviVia WinPE 2.1""", GetApplyTempPath(), wimFilePath);
            return CreateProcess(GetImageXPath(), arguments, procExe);                        
        }

        public static int MountWIMFile(string wimFilePath, UInt16 imageIndex, Process procExe)
        {
            return MountWIMFile(wimFilePath, imageIndex, procExe, GetApplyTempPath());
        }

        /// <summary>
        /// Mounts read-write by default.
        /// </summary>
        public static int MountWIMFile(string wimFilePath, UInt16 imageIndex, Process procExe, string tempPath)
        {
            return MountWIMFile(wimFilePath, imageIndex, procExe, tempPath, true);
        }

        public static int MountWIMFile(string wimFilePath, UInt16 imageIndex, Process procExe, string tempPath, bool mountrw)
        {
            // Same check as ApplyWIMFile: WIM size in MB plus 2 must be below the system drive's
            // free MB.
            if (GetWIMFileSize(wimFilePath) + 2 >= GetFreeSpaceOfTempPath())
            {
                return RetInsufficientDiskSpace;
            }

            //make sure the apply tempPath is not blank
            if (tempPath.Length <= 0)
            {
                return RetInvalidDirectory;
            }
            // The mount folder is emptied and recreated, because dism mounts only into an empty
            // directory; anything left there from before is lost.
            DeleteDirAndContents(tempPath);
            if (Directory.Exists(tempPath) == false)
            {
                Directory.CreateDirectory(tempPath);
            }
            // Example result: /mount-wim /wimfile:"D:\boot.wim" /index:1
            // /mountdir:"C:\Temp\imgtmp\Apply".
            string arguments = string.Format(@" /mount-wim /wimfile:""{0}"" /index:{1} /mountdir:""{2}""", wimFilePath, imageIndex, tempPath);
            return CreateProcess(@"dism.exe", arguments, procExe);
        }
        public static int UnMountWIMFile(Process procExe)
        {
            return UnMountWIMFile(procExe, GetApplyTempPath());
        }
        public static int UnMountWIMFile(Process procExe, string tempPath)
        {
            // /commit writes changes made in the mount folder back into the WIM before unmounting.
            string arguments = string.Format(@" /unmount-wim /mountdir:""{0}"" /commit", tempPath );
            PRollingLogConsole.Log(@"running command: dism.exe {0}", arguments);
            return CreateProcess(@"dism.exe", arguments, procExe);
        }
        
        public static int UnMountWIMFile()
        {
            int ret = RetUnspecifiedError;
            // Owns its own hidden Process and blocks until dism finishes, unlike the overloads
            // that take a caller's Process.
            using (Process procExe = new Process())
            {
                procExe.StartInfo.CreateNoWindow = true;
                procExe.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ret = UnMountWIMFile(procExe);
                // Waits only when the process started, because otherwise there is nothing to wait for.
                if (ret == RetSuccess)
                    procExe.WaitForExit();
                procExe.Close();
            }

            return ret;
        }

        public static int UnMountWIMFileNoCommit()
        {
            return UnMountWIMFileNoCommit(GetApplyTempPath());
        }
        /// <summary>
        /// Blocking variant that discards changes; it waits only when the launch succeeded.
        /// </summary>
        public static int UnMountWIMFileNoCommit(string tempPath)
        {
            int ret = RetUnspecifiedError;
            using (Process procExe = new Process())
            {
                procExe.StartInfo.CreateNoWindow = true;
                procExe.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ret = UnMountWIMFileNoCommit(procExe, tempPath);
                if (ret == RetSuccess)
                    procExe.WaitForExit();
                procExe.Close();
            }

            return ret;
        }
        public static int UnMountWIMFileNoCommit(Process procExe, string tempPath)
        {
            // /discard unmounts without saving, leaving the WIM file as it was before mounting.
            string arguments = string.Format(@" /unmount-wim /mountdir:""{0}"" /discard", tempPath);
            PRollingLogConsole.Log(@"running command: dism.exe {0}", arguments);
            return CreateProcess(@"dism.exe", arguments, procExe);
        }

        /// <summary>
        /// Copies every file in the INF's folder, but not its subfolders, into
        /// Apply\InstalledDrivers\DriverName, overwriting existing copies, then records the INF
        /// name in an ldinf file there.
        /// </summary>
        public static bool InstallDriver(string DriverName, string infFilePath)
        {
            try
            {
                string destDriverPath = string.Format(@"{0}\InstalledDrivers\{1}", GetApplyTempPath(), DriverName);
                // For D:\drv\net\e1.inf this gives D:\drv\net and e1.inf; a path with no backslash
                // makes Substring throw, which the catch turns into false.
                string srcDriverPath = infFilePath.Substring(0, infFilePath.LastIndexOf('\\'));
                String selectedInfName = infFilePath.Substring(infFilePath.LastIndexOf(@"\") + 1);

                if (destDriverPath.Length < 1 || srcDriverPath.Length < 1)
                {
                    return false;
                }
                CreateDir(destDriverPath);
                DirectoryInfo driverDir = new DirectoryInfo(srcDriverPath);
                FileInfo[] driverFiles = driverDir.GetFiles();
                foreach (FileInfo fi in driverFiles)
                {
                    string srcinfpath = string.Format(@"{0}\{1}", srcDriverPath, fi.Name);
                    string dstinfpath = string.Format(@"{0}\{1}", destDriverPath, fi.Name);
                    File.Copy(srcinfpath, dstinfpath, true);
                    log.Log(PRollingLog.logLevel.INFO, string.Format("WIMOperation : Succeeded to copy file from \n {0} \n to \n {1}", srcinfpath, dstinfpath));
                }
                // The result of CreateLdInf is not checked: a path ending in a backslash gives an
                // empty INF name, no ldinf is written, and true is still returned.
                CreateLdInf(destDriverPath, selectedInfName);                
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to Install Driver {0}, Exception is {1}", DriverName, ex.ToString()));                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true even when the folder could not be deleted, because DeleteDirAndContents
        /// logs and swallows its own errors.
        /// </summary>
        public static bool UnInstallDriver(string DriverName)
        {
            try
            {
                string destDriverPath = string.Format(@"{0}\InstalledDrivers\{1}", GetApplyTempPath(), DriverName);
                DeleteDirAndContents(destDriverPath);       
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to UnInstall Driver {0}, Exception is {1}", DriverName, ex.ToString()));                
                return false;
            }                        
            return true;
        }

        /// <summary>
        /// Deletes the apply folder and its contents
        /// </summary>
        public static void DeleteTempApplyFolder()
        {            
            string applytempPath = GetApplyTempPath().Trim();                
            DeleteDirAndContents(applytempPath);            
        }

        /// <summary>
        /// Only overwrites a file that already exists in the applied image; relativeDesFile such as
        /// a\b.txt is resolved under the Apply folder, while a rooted path would replace that
        /// folder entirely in Path.Combine.
        /// </summary>
        public static int InjectFileToImage(string srcFile, string relativeDesFile)
        {
            if (PathHelper.VerifyFileExists(srcFile) == false)
            {
                return RetInvalidPath;       
            }

            string desFile = Path.Combine(GetApplyTempPath(), relativeDesFile);
            if (PathHelper.VerifyFileExists(desFile) == false)
            {
                return RetInvalidPath;
            }
            try
            {
                File.Copy(srcFile, desFile, true);
            }
            catch (Exception ex)
            {
                log.Log(PRollingLog.logLevel.ERROR, string.Format("WIMOperation : Failed to inject file to image, Exception is {0}", ex.ToString()));                
                return RetInvalidPath;
            }
            return RetSuccess;
        }

        public static bool IsWAIKInstalled()
        {
            // Three checks in order: the uninstall registry key, the install folder from
            // ComponentStudio, and imagex.exe on disk; any failure gives false.
            if (IsWAIKExistInRegistry())
            {
                string installDir = GetWAIKInstallDir();
                if (installDir != null)
                {
                    return IsWAIKToolExisted(installDir);
                }
            }
            return false;
        }

        //check registry for WAIK existence
        private static bool IsWAIKExistInRegistry()
        {
            //hive:2147483650(0x80000002)  sub key:Software\Microsoft\Windows\CurrentVersion\Uninstall\{31E8F586-4EF7-4500-844D-BA8756474FF1}

            if (IsX64OS())
            {
                // The handle's value is the predefined HKEY_LOCAL_MACHINE key, passed as a
                // pointer-sized value.
                UIntPtr hive = (UIntPtr)2147483650;//2147483650(0x80000002) : HKEY_LOCAL_MACHINE, value is in HEX string
                IntPtr keyHandle = IntPtr.Zero;

                try
                {
                    // Non-zero is a Win32 error code, most often because the key is absent; the
                    // key is opened only to test that it exists.
                    uint ret = RegOpenKeyEx(hive, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{31E8F586-4EF7-4500-844D-BA8756474FF1}", 0, (int)(RegSAM.QueryValue | RegSAM.WOW64_64Key), out keyHandle);
                    if (ret != 0)
                    {
                        return false;
                    }
                }
                finally
                {
                    // Closes the key on every path, including the early return, whenever a handle
                    // was obtained.
                    if (keyHandle != IntPtr.Zero)
                        RegCloseKey(keyHandle);
                }
                return true;
            }
            else
            {
                // On 32-bit systems there is only one registry view, so the managed API is enough.
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{31E8F586-4EF7-4500-844D-BA8756474FF1}");
                if (regKey == null)
                {
                    return false;
                }
                else
                {
                    regKey.Close();
                    return true;
                }
            }
        }

        /// <summary>
        /// Queries Win32_Processor through WMI; when several processors are returned, the last
        /// one's AddressWidth decides, and no rows at all gives false.
        /// </summary>
        public static bool IsX64OS()
        {
            ConnectionOptions options = new ConnectionOptions();
            ManagementScope scope = new ManagementScope(@"\\localhost", options);
            ObjectQuery query = new ObjectQuery("select AddressWidth from Win32_Processor"); 
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection collection =  searcher.Get();
            string addressWidth = null;
            foreach (ManagementObject wmi in collection)
            {
                addressWidth = wmi["AddressWidth"].ToString();
            }
            return "64" == addressWidth;
        }

        //get WAIK install path from registry
        public static string GetWAIKInstallDir()
        {
            string servicingPath = null; //C:\Program Files\Microsoft WAIK\Tools\Servicing            

            if (IsX64OS())
            {
                UIntPtr hive = (UIntPtr)2147483650;//2147483650(0x80000002) : HKEY_LOCAL_MACHINE, value is in HEX string
                IntPtr keyHandle = IntPtr.Zero;

                try
                {
                    uint ret = RegOpenKeyEx(hive, @"SOFTWARE\Microsoft\ComponentStudio\6.1.7600.16385", 0, (int)(RegSAM.QueryValue | RegSAM.WOW64_64Key), out keyHandle);
                    if (ret != 0)
                    {
                        return null;
                    }
                    UInt32 type = 0;
                    UInt32 bufferSize = 1024;
                    StringBuilder values = new StringBuilder(1024);
                    // The return code is not checked; when the value is absent the buffer stays
                    // empty and servicingPath becomes an empty string rather than null.
                    RegQueryValueEx(keyHandle, "ServicingPath", 0, ref type, values, ref bufferSize);

                    servicingPath = values.ToString();
                }
                finally
                {
                    if (keyHandle != IntPtr.Zero)
                        RegCloseKey(keyHandle);
                }
            }
            else
            {
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ComponentStudio\6.1.7600.16385");
                if (regKey == null)
                {
                    return null;
                }
                else
                {
                    try
                    {
                        // GetValue gives null for a missing value, so ToString throws and the
                        // empty catch leaves servicingPath as null.
                        servicingPath = regKey.GetValue("ServicingPath").ToString();
                    }
                    catch
                    {
                    }
                }
            }

            if (servicingPath != null)
            {
                const string extendPath = @"Tools\Servicing\";

                try
                {
                    // Cuts the last 16 characters without checking that they match:
                    // C:\W\Tools\Servicing\ becomes C:\W\. A string shorter than 16 characters
                    // makes Remove throw, and the catch returns it unchanged.
                    servicingPath = servicingPath.Remove(servicingPath.Length - extendPath.Length);
                }
                catch { }
            }

            return servicingPath;
        }

        private static bool IsWAIKToolExisted(string installDir)
        {
            if (installDir == null)
            {
                return false;
            }
            // installDir must end with a backslash, as GetWAIKInstallDir's result does, because
            // the tool path is joined by plain concatenation.
            return File.Exists(installDir + @"Tools\x86\imagex.exe");
        }
    }
}

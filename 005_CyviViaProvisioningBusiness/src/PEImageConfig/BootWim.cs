/*
 * Rebuilds the x86 and x64 boot WIM images in the working directory. Each image can be backed up
 * to a .BAK file and then overwritten with a copy from the clean path. It is then mounted
 * read-write, optionally filled with client files, a registry file, a core name file and
 * certificates, and unmounted with or without committing. When a .BAK exists it is mounted
 * read-only beside the new image so its InstalledDrivers folder can be carried over. Mounts and
 * unmounts use Process objects built by CreateProcess and handed to WIMOperation, and their output
 * is read to the end before any wait for exit. The public flags must be set before Run, which
 * processes x86 before x64 and stops at the first failed image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.Provisioning.Business.PEImageConfig
{
	/// <summary>
	/// Keeps one pair of mount directories per architecture under the temp folder, so one instance
	/// can work on both images in a single Run without their mounts sharing a folder.
	/// </summary>
	public class BootWim
	{
        /// <summary>
        /// Mount directories: the working image is mounted read-write at a new path and its .BAK
        /// read-only at an orig path, with separate paths for x64.
        /// </summary>
        private readonly string _newBootWimPath;
        private readonly string _originalBootWimPath;
        private readonly string _newBootWimPath_x64;
        private readonly string _originalBootWimPath_x64;

        /// <summary>
        /// Picks the read-only mount directory for the .BAK of the given architecture; mount,
        /// unmount and CopyInstalledDrivers all go through it, so they agree on one folder.
        /// </summary>
        private string originalBootWimPath(bool isX64)
        {
            if (isX64)
                return _originalBootWimPath_x64;
            return _originalBootWimPath;
        }

        /// <summary>
        /// Picks the read-write mount directory for the working image; every injected destination
        /// path is built from it.
        /// </summary>
        private string newBootWimPath(bool isX64)
        {
            if (isX64)
                return _newBootWimPath_x64;
            return _newBootWimPath;
        }

        /// <summary>
        /// When true, Run skips CleanupCorruptedMounts and UpgradeImage skips mounting, injection
        /// and the driver copy, leaving only the unmount steps, which still obey unMountImages.
        /// </summary>
        public bool onlyUnmount = false;	// In case something fails, use this to help us clean up unmanaged mounted images
        /// <summary>
        /// When true, the new image is unmounted without committing even if every step succeeded;
        /// the .BAK mount is never committed either way.
        /// </summary>
        public bool discard = false;		// In case something fails, use this to help us clean up unmanaged mounted images
        /// <summary>
        /// Each of these flags gates backup, clean copy and upgrade for its own image in Run; with
        /// both false, Run only checks for imagex and writes the start and end lines.
        /// </summary>
        public bool doX86 = true;			// get the 32 bit version of Boot.WIM?
        public bool doX64 = true;			// get the 64 bit version of Boot.WIM?
        /// <summary>
        /// Decides which startnet.cmd variant InjectCyviviaFiles copies and whether
        /// diskpartcheck.txt is added.
        /// </summary>
        public bool useXPVboot = false;		// include XPVboot related changes (vCenter, Cloud, PowerShell) and scripts?

        // The next couple variables allow disabling or enabling operations for BOOT.wim processing.  This will help in debugging and for innovative ways of changing the environment.
        public bool upgradeImage = true;
        /// <summary>
        /// upgradeImage above only controls whether the .BAK is mounted read-only; injectFiles
        /// gates InjectFiles and the UpgradeImage callback, which runs only after injection
        /// succeeds.
        /// </summary>
        public bool injectFiles = true;
        public bool getCleanCopy = true;    // The WAIK installation has cleaned copies of thie boot.wim file. Do you want to copy that over, or just use what-ever is in the working directory?
        /// <summary>
        /// Makes Run copy the working image to &lt;image&gt;.BAK before the clean copy overwrites
        /// it; that .BAK is what UpgradeImage later mounts as the original.
        /// </summary>
        public bool backupImage = true;
        public bool unMountImages = true;   // Ummount the images when done.  You might want to set this to false to examine the boot.wim files afterwards.

        /// <summary>
        /// Only builds paths, creating nothing on disk; for example, the x64 backup mounts at
        /// %TEMP%\imgtmp\orig_boot_wim_x64.
        /// </summary>
        public BootWim()
        {
            VerboseLog = false;

            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "imgtmp");

            _originalBootWimPath = System.IO.Path.Combine(path, "orig_boot_wim");
            _newBootWimPath = System.IO.Path.Combine(path, "new_boot_wim");

            _originalBootWimPath_x64 = System.IO.Path.Combine(path, "orig_boot_wim_x64");
            _newBootWimPath_x64 = System.IO.Path.Combine(path, "new_boot_wim_x64");
        }

        /// <summary>
        /// Only decides whether imagex output is logged; the output is read to the end either way.
        /// </summary>
        public bool VerboseLog
		{
			get;
			set;
		}

		/// <summary>
		/// Upgrades the boot.wim, boot_x64.wim or both
		/// </summary>
		/// <returns>Success or Failure as a boolean</returns>
		public bool Run()
		{
            // First, check to make sure iamgex exists
            if (!File.Exists(WIMOperation.GetImageXPath()))
            {
                // Every later mount and unmount goes through imagex, so a missing executable ends
                // the run before any file is copied or mounted.
                PRollingLogConsole.Log(string.Format("boot.wim config: imagex.exe could not be found. Cannot proceed."));
                return false;
            }

            // The order matters: backup copies the current working image to .BAK, then the clean
            // copy overwrites the working image, so the .BAK can carry the previous image's
            // InstalledDrivers into the fresh one. Swapping the two would back up the clean image
            // instead.
            PRollingLogConsole.Log(string.Format(" ============  Start of BootWim Operations ============ "));

            if (doX86)
   	            PRollingLogConsole.Log(string.Format("Processing x86 {0}", "boot.wim"));

            if (doX64)
                PRollingLogConsole.Log(string.Format("Processing x64 {0}", "boot_x64.wim"));

            if (backupImage)
            {
                // BackupImage discards the copy result, so a missing working image is only logged
                // and the run goes on.
                if (doX86)
                    BackupImage("boot.wim");

                if (doX64)
                    BackupImage("boot_x64.wim");
            }

            // Make sure each image is a clean image, copy from the WAIK
            if (getCleanCopy)
            {
                // A failed copy is only logged; the working image then stays as it was and is
                // upgraded anyway.
                if (doX86)
                    GetCleanCopy("boot.wim");

                if (doX64)
                    GetCleanCopy("boot_x64.wim");
            }

            // We need to cleanup any corrupted mount points since we are probably disconnected from the WIM Mount Driver
            if (doX86 || doX64)
		    {
                // Skipped when onlyUnmount is set, so the existing mount directories are left for
                // UpgradeImage's unmount steps.
                if (!onlyUnmount)
                {
                    PRollingLogConsole.Log("Cleaning up any existing corrupted mount points.");
                    CleanupCorruptedMounts();
                }
		    }

            // x86 runs first; if it fails, x64 is not attempted and Run returns false.
            if (doX86)
			    if (!UpgradeImage("boot.wim", false)) 
			    {
				    PRollingLogConsole.Log(string.Format("  ********************   Failure while upgrading {0}:", "boot.wim"));
				    return false;
			    }

            if (doX64) 
			    if (!UpgradeImage("boot_x64.wim", true))
			    {
				    PRollingLogConsole.Log(string.Format("  ********************   Failure while upgrading {0}:", "boot_x64.wim"));
				    return false;
			    }

            PRollingLogConsole.Log(string.Format(" ============  End of BootWim Operations ============ "));
            
            return true;
        }

        /// <summary>
        /// Runs WimMountInstall.exe /install with the working path's architecture folder as the
        /// current directory; RunCommand's result is not checked.
        /// </summary>
        private static void InstallDriver()            
        {
            var currDir = Directory.GetCurrentDirectory();
            try
            {
                // amd64 is chosen on an x64 OS, otherwise x86, giving for example <working
                // path>\amd64.
                var arch = WIMOperation.IsX64OS() ? "amd64" : "x86";
                var wimLibPath = Path.Combine(WIMOperation.GetWorkingPath(), arch);
                Directory.SetCurrentDirectory(wimLibPath);
                PRollingLogConsole.Log(string.Format("boot.wim config: WAIK is not installed. Installing the wimmount.sys driver from {0}.", Directory.GetCurrentDirectory()));
                RunCommand("WimMountInstall.exe", "/install");
            }
            finally
            {
                // The current directory is process-wide state, so it is restored even when the
                // command throws; otherwise later relative paths would resolve from the arch
                // folder.
                Directory.SetCurrentDirectory(currDir);
            }
        }

	    /// <summary>
	    /// Copies &lt;working&gt;\&lt;image&gt; to &lt;working&gt;\&lt;image&gt;.BAK, overwriting
	    /// any older backup; for example, boot_x64.wim becomes boot_x64.wim.BAK, the exact name
	    /// UpgradeImage looks for.
	    /// </summary>
	    private void BackupImage(string image)
		{
			var imagePath = System.IO.Path.Combine(WIMOperation.GetWorkingPath(), image);
			var backiImagePath = imagePath + ".BAK";
			PRollingLogConsole.Log(string.Format("Backup of {0} to {1}", imagePath, backiImagePath));
			CopyFileInternal(imagePath, backiImagePath);
		}

        /// <summary>
        /// Returns quietly when no backup exists; an exception from File.Delete is not caught here.
        /// </summary>
        private void DeleteBackupImage(string image)
        {
            var imagePath = System.IO.Path.Combine(WIMOperation.GetWorkingPath(), image);
            var backiImagePath = imagePath + ".BAK";
            PRollingLogConsole.Log(string.Format("Delete of {0}", backiImagePath));

            if (!System.IO.File.Exists(backiImagePath))
            {
                PRollingLogConsole.Log(String.Format("File {0} does not exist", backiImagePath));
                return;
            }

            System.IO.File.Delete(backiImagePath);
        }

        /// <summary>
        /// Overwrites the working image with the file of the same name under the clean path.
        /// </summary>
        private void GetCleanCopy(string image)
		{
			var wimToUpgrade = System.IO.Path.Combine(WIMOperation.GetCleanPath(), image);
			var wimToUpgradeDestinationPath = System.IO.Path.Combine(WIMOperation.GetWorkingPath(), image);
            PRollingLogConsole.Log(string.Format("Get clean copy of {0}", image));
            CopyFileInternal(wimToUpgrade, wimToUpgradeDestinationPath);
		}

        /// <summary>
        /// Runs the upgrade with no callback; Run uses this overload.
        /// </summary>
        private bool UpgradeImage(string image, bool isX64)
        {
            return UpgradeImage(image, isX64, null);
        }

        // We allow a callback here.  We need to grab configmgr files once mounted, and before unmounted.
		private bool UpgradeImage(string image, bool isX64, Action action)
		{
			// Flow: the .BAK, if present and upgradeImage is set, mounts read-only at the orig
			// directory, and the working image mounts read-write at the new directory. Files are
			// then injected, the callback runs and InstalledDrivers is copied across before both
			// are unmounted. Any exception from these steps lands in the catch, which unmounts
			// without committing.
			bool originalImageExists = false;
			// Once set, errorOccurred skips the callback and the driver copy and stops the final
			// unmount from committing.
			bool errorOccurred = false;
			var newImagePath = System.IO.Path.Combine(WIMOperation.GetWorkingPath(), image);
			var backupImagePath = System.IO.Path.Combine(WIMOperation.GetWorkingPath(), image + ".BAK");

			PRollingLogConsole.Log(string.Format("\n"));
			PRollingLogConsole.Log(string.Format("============ Upgrading Image {0}", image));
			PRollingLogConsole.Log(string.Format("NewImagePath: {0}, OriginalImagePath {1}", newImagePath, backupImagePath));

			try
			{
				// Checked once and reused for the mount, the driver copy and both unmount paths,
				// so the .BAK is handled the same way throughout the call.
				originalImageExists = File.Exists(backupImagePath);

			    // With onlyUnmount, control goes straight to the unmount steps, which act on
			    // whatever is mounted in this architecture's directories.
			    if (!onlyUnmount)
			    {
			        if (upgradeImage)
			        {
			            // Mounted with readwrite false because it only serves as a source for
			            // InstalledDrivers and is unmounted without commit on every path.
			            if (originalImageExists) 
			                MountWIMFile(backupImagePath, originalBootWimPath(isX64), false);
			        }

			        
			        // With the Orig image, we need to get a new copy of the BOOT.WIM/BOOT_X64.WIM file.
			        // This file is the *same* as whatever file is the currently on the machine the IS INSTALLED
			        // toward our goal is to make the IMAGE file be the same as the AIK. 
			        if (File.Exists(newImagePath)) 
			            MountWIMFile(newImagePath, newBootWimPath(isX64));

			        // Injection failures are recorded rather than thrown, so the unmount steps
			        // below still run and discard the changes.
			        if (injectFiles)
			        {
			            if (!InjectFiles(isX64))
			            {
			                PRollingLogConsole.Log("Error injecting files. ");
			                errorOccurred = true;
			            }

			            // The callback sees the new image fully injected and still mounted; it is
			            // skipped after an injection error.
			            if (action != null && !errorOccurred)
			            {
			                action();
			            }
			        }

			        // Relies on the .BAK mount above; CopyInstalledDrivers returns true when the
			        // backup has no InstalledDrivers folder.
			        if (originalImageExists && !errorOccurred)
			            if (!CopyInstalledDrivers(isX64)) errorOccurred = true;

			    }

			    if (unMountImages)
			    {
			        // The original is unmounted before the new image and is never committed.
			        if (originalImageExists) 
			            UnmountWimFile(originalBootWimPath(isX64), false);
			    }

			    if (unMountImages) 
			    {
			        if (errorOccurred) 
			            PRollingLogConsole.Log("Error occurred, not committing changes. ");

                    // Commits only if no step failed and discard is off; for example, a failed
                    // certificate copy unmounts without commit and Run returns false. A failed
                    // commit throws InvalidOperationException into the catch, which then tries a
                    // non-committing unmount.
                    UnmountWimFile(newBootWimPath(isX64), !errorOccurred && !discard); 
			    }

                // With unMountImages false this still reports the inject and copy result, while
                // both images stay mounted.
                return !errorOccurred;
            }
            catch (Exception ex)
			{
				PRollingLogConsole.Log("Upgrade WIM: {0}", ex);

				// The catch ignores unMountImages and attempts the unmounts without commit; a
				// failed non-commit unmount is only logged, so these calls do not throw for that
				// reason.
				if (originalImageExists)
					UnmountWimFile(originalBootWimPath(isX64), false);

				PRollingLogConsole.Log("Error occurred, not committing changes. ");
				UnmountWimFile(newBootWimPath(isX64), false);
				return false;
			}
		}

		/// <summary>
		/// Steps run in a fixed order and stop at the first failure. InjectCyviviaFiles must come
		/// first because it creates the cba8\cbaroot\certs folder that InjectCertificates copies
		/// into.
		/// </summary>
		public bool InjectFiles(bool isX64)
		{
			if (!InjectCyviviaFiles(isX64))
			{
				PRollingLogConsole.Log("*************************************************************************");
				PRollingLogConsole.Log("*********************** Failure injecting CYVIVIA files!.  Critical Error");
				PRollingLogConsole.Log("*************************************************************************");
				return false;
			}

			if (!InjectRegFile(isX64))
			{
				PRollingLogConsole.Log("*************************************************************************");
				PRollingLogConsole.Log("*********************** Failure injecting Reg files!.  Critical Error");
				PRollingLogConsole.Log("*************************************************************************");
				return false;
			}

			if (!InjectCoreNameFile(isX64))
			{
				PRollingLogConsole.Log("*************************************************************************");
				PRollingLogConsole.Log("*********************** Failure injecting CoreName!.  Critical Error");
				PRollingLogConsole.Log("*************************************************************************");
				return false;
			}

			if (!InjectCertificates(isX64))
			{
				PRollingLogConsole.Log("*************************************************************************");
				PRollingLogConsole.Log("*********************** Failure injecting Certificates!.  Critical Error");
				PRollingLogConsole.Log("*************************************************************************");
				return false;
			}

			return true;
		}

        /// <summary>
        /// Rewrites the CoreServer value in the working copy of ALL.REG, then copies that file into
        /// the image's system32. A missing ALL.REG makes ReadAllText throw, which UpgradeImage
        /// catches.
        /// </summary>
        private bool InjectRegFile(bool isX64)
        {
			PRollingLogConsole.Log(string.Format("Injecting Registry Files"));
			var regSrcPath = System.IO.Path.Combine(WIMOperation.GetWorkingPath(), "ALL.REG");
			var regDstPath = System.IO.Path.Combine(newBootWimPath(isX64), @"windows\system32\ALL.REG");

            PRollingLogConsole.Log(string.Format("Using CoreName: {0}", PathHelper.GetCoreNameEx()));
            string fileText = File.ReadAllText(regSrcPath);

            // Fix up the core server name in the reg file
            Regex regexObj = new Regex(@"^""CoreServer""="".*""\r?$", RegexOptions.Multiline);
            // With Multiline, ^ and $ match at each line, so every line of the form
            // "CoreServer"="old" becomes "CoreServer"="<core name>"; if no such line exists, the
            // text is written back unchanged.
            string newfile = regexObj.Replace(fileText, "\"CoreServer\"=\"" + PathHelper.GetCoreNameEx() + "\"");
            // Because the file is written back to the working directory, the x64 pass that runs
            // after x86 reads the already updated ALL.REG.
            File.WriteAllText(regSrcPath, newfile);

			if (!CopyFileInternal(regSrcPath, regDstPath))
				return false;

			return true;
		}

        /// <summary>
        /// Writes the core name as the whole file, replacing any existing corename.txt; it reports
        /// true unless the write throws.
        /// </summary>
        private bool InjectCoreNameFile(bool isX64)
        {
			PRollingLogConsole.Log(string.Format("\nInjecting Core Name"));
			var cnDestPath = System.IO.Path.Combine(newBootWimPath(isX64), @"temp\corename.txt");

            // The temp directory must already exist. InjectCyviviaFiles creates it, so this step
            // has to run after that one.
            File.WriteAllText(cnDestPath, PathHelper.GetCoreNameEx());

			return true;
        }

		private bool InjectCertificates(bool isX64)
		{
			PRollingLogConsole.Log(string.Format("\nInjecting Certificates"));

			// Certificates come from the ldlogon share on the core, for example \\<short core
			// name>\ldlogon\; an unreachable share makes GetFiles throw into UpgradeImage's catch.
			var core = string.Format(@"\\{0}\ldlogon\", PathHelper.GetCoreNameShort());

			var certDstPath = System.IO.Path.Combine(newBootWimPath(isX64), @"cba8\cbaroot\certs\");

            // Copy the certificates that match the fille PATTERN for ALL .0 files and copy those.
            var files = System.IO.Directory.GetFiles(core, "*.0", SearchOption.TopDirectoryOnly);
            foreach (string file in files)
            {
                // Swapping the share prefix for the certs folder maps \\<core>\ldlogon\abc.0 to
                // <new mount>\cba8\cbaroot\certs\abc.0; with no .0 files the loop is empty and the
                // method returns true.
                var destFile = file.Replace(core, certDstPath);
                if (!CopyFileInternal(file, destFile))
                    return false;
            }

            return true;
		}

		private bool InjectCyviviaFiles(bool isX64)
		{
			// Default this to true.  Return false on failure...
			bool success = true;

			PRollingLogConsole.Log(string.Format("\nInjecting Cyvivia Files"));

			// These folders are the destinations of proxyext, exec, filexfer and ldping; forceNew
			// false keeps any content already in the image.
			CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"cba8\cbaroot\allowed"), false);
			CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"cba8\cbaroot\services"), false);
			CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"cba8\cbaroot\extensions"), false);

			List<FileCopy> filePairs;

		    // The x64 list mostly takes *_x64 sources, and a few are renamed on the way in
		    // (peshell_x64.exe to peshell.exe, pedownloader_x64.exe to sdclient.exe, exec_x64.dll
		    // to exec.dll) so they land under the same names as in the x86 image.
		    if (isX64)
		    {
		            // List of files common to both vboot/no vboot or 32/64 bit images		
		            filePairs = new List<FileCopy>
		            {
		                new FileCopy { Source = @"cyvivia\files\ldwinpe.jpg", Destination = @"Windows\System32\ldwinpe.jpg" },
		                new FileCopy { Source = @"cyvivia\files\winpeshl.ini", Destination = @"Windows\System32\winpeshl.ini" },
		                new FileCopy { Source = @"cyvivia\vboot\peshell_x64.exe", Destination = @"Windows\System32\peshell.exe" },
                        new FileCopy { Source = @"cyvivia\vboot\setpeoptions_x64.xml", Destination = @"ldclient\setpeoptions.xml" },
		                new FileCopy { Source = @"cyvivia\vboot\GUID.PDS", Destination = @"ldclient\GUID.PDS" },
                        new FileCopy { Source = @"cyvivia\vboot\LDDrvLoad_x64.exe", Destination = @"ldclient\LDDrvLoad_x64.exe" },

                        new FileCopy { Source = @"ldlogon\miniscan_x64.exe", Destination = @"ldclient\miniscan_x64.exe" },
                        new FileCopy { Source = @"cyvivia\vboot\offlinecheck_x64.exe", Destination = @"ldclient\offlinecheck_x64.exe" },
		                new FileCopy { Source = @"ldlogon\pedownloader_x64.exe", Destination = @"ldclient\sdclient.exe" },
		                new FileCopy { Source = @"cyvivia\vboot\bcdboot_x64.exe", Destination = @"ldclient\bcdboot.exe" },
		                new FileCopy { Source = @"cyvivia\vboot\wait4ip_x64.exe", Destination = @"ldclient\wait4ip_x64.exe " },
                        new FileCopy { Source = @"cyvivia\files\ldsleep_x64.exe", Destination = @"ldclient\ldsleep_x64.exe " },
                        new FileCopy { Source = @"cyvivia\files\diskinfo_x64.exe", Destination = @"ldclient\diskinfo_x64.exe " },
            
                        new FileCopy { Source = @"cyvivia\vboot\replcore_x64.exe", Destination = @"ldclient\replcore_x64.exe" },
		                new FileCopy { Source = @"cyvivia\files\winpepds_x64.exe", Destination = @"ldclient\winpepds_x64.exe" },

		                new FileCopy { Source = @"rollinglog_x64.dll", Destination = @"ldclient\rollinglog_x64.dll" },
		                new FileCopy { Source = @"httprequest_x64.dll", Destination = @"ldclient\httprequest_x64.dll" },
		                new FileCopy { Source = @"libhttp_x64.dll", Destination = @"ldclient\libhttp_x64.dll" },
						new FileCopy { Source = @"lddwnld_x64.dll", Destination = @"ldclient\lddwnld_x64.dll" },
						new FileCopy { Source = @"curllib_x64.dll", Destination = @"ldclient\curllib_x64.dll" },
						new FileCopy { Source = @"ldredirect_x64.dll", Destination = @"ldclient\ldredirect_x64.dll" },
						new FileCopy { Source = @"ldlogon\tmcsvc_x64.exe", Destination = @"ldclient\tmcsvc_x64.exe" },
                        new FileCopy { Source = @"ldlogon\tmcdll_x64.dll", Destination = @"ldclient\tmcdll_x64.dll" },
						new FileCopy { Source = @"cyvivia\vboot\msi_x64.dll", Destination = @"ldclient\msi.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\httpclient_x64.exe", Destination = @"cba8\httpclient_x64.exe" },
		                new FileCopy { Source = @"ldlogon\sharedtech\alert_x64.exe", Destination = @"cba8\alert_x64.exe" },
		                new FileCopy { Source = @"ldlogon\sharedtech\proxyhost_x64.exe", Destination = @"cba8\proxyhost_x64.exe" },
		                new FileCopy { Source = @"ldlogon\sharedtech\proxyext_x64.dll", Destination = @"cba8\cbaroot\extensions\proxyext_x64.dll" },
						new FileCopy { Source = @"ldlogon\sharedtech\residentagent_x64.exe", Destination = @"cba8\residentagent_x64.exe" },
                        new FileCopy { Source = @"ldlogon\sharedtech\servicehost_x64.exe", Destination = @"cba8\servicehost_x64.exe" },
                        new FileCopy { Source = @"ldlogon\sharedtech\pds2dis_x64.dll", Destination = @"cba8\pds2dis_x64.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\pds2lis_x64.dll", Destination = @"cba8\pds2lis_x64.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\pds2reg_x64.dll", Destination = @"cba8\pds2reg_x64.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\pds2info_x64.dll", Destination = @"cba8\pds2info_x64.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\exec_x64.dll", Destination = @"cba8\cbaroot\services\exec.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\filexfer_x64.dll", Destination = @"cba8\cbaroot\services\filexfer.dll" },
                        new FileCopy { Source = @"ldlogon\sharedtech\ldping_x64.dll", Destination = @"cba8\cbaroot\allowed\ldping.dll" },
                        new FileCopy { Source = @"ldlogon\provisioning\windows\runtime_x64\Microsoft.VC90.CRT.manifest", Destination = @"cba8\Microsoft.VC90.CRT.manifest" },
                        new FileCopy { Source = @"ldlogon\brokerconfig_x64.exe", Destination = @"cba8\brokerconfig_x64.exe" },
                        new FileCopy { Source = @"ldlogon\RCService64.exe", Destination = @"ldclient\RCService64.exe" },
                        new FileCopy { Source = @"ldlogon\rcuser.exe", Destination = @"ldclient\rcuser.exe" },
                        new FileCopy { Source = @"ldlogon\rckvm_x64.exe", Destination = @"ldclient\rckvm_x64.exe" },
						new FileCopy { Source = @"ldlogon\ClientRollingLog.dll", Destination = @"ldclient\ClientRollingLog.dll" },
						new FileCopy { Source = @"ldlogon\log4net.dll", Destination = @"ldclient\log4net.dll" }
		            };

		            // The XPVboot variant also adds diskpartcheck.txt; the other variant adds only
		            // its own startnet.cmd.
		            if (useXPVboot)
		            {
		                filePairs.Add(new FileCopy { Source = @"cyvivia\vboot\startnet_x64.cmd", Destination = @"Windows\System32\startnet.cmd" });
		                filePairs.Add(new FileCopy { Source = @"cyvivia\vboot\diskpartcheck.txt", Destination = @"ldclient\diskpartcheck.txt" });
		            }
		            else
		            {
		                filePairs.Add(new FileCopy { Source = @"cyvivia\vboot\startnet_x64_noxpvboot.cmd", Destination = @"Windows\System32\startnet.cmd" });
		            }
		    }
		    else
		    {
		        // List of files common to both vboot/no vboot or 32/64 bit images		
		        filePairs = new List<FileCopy>
		        {
		            new FileCopy { Source = @"cyvivia\vboot\startnet.cmd", Destination = @"Windows\System32\startnet.cmd" },
		            new FileCopy { Source = @"cyvivia\files\ldwinpe.jpg", Destination = @"Windows\System32\ldwinpe.jpg" },
		            new FileCopy { Source = @"cyvivia\files\winpeshl.ini", Destination = @"Windows\System32\winpeshl.ini" },
		            new FileCopy { Source = @"cyvivia\vboot\peshell.exe", Destination = @"Windows\System32\peshell.exe" },
                    new FileCopy { Source = @"cyvivia\vboot\setpeoptions.xml", Destination = @"ldclient\setpeoptions.xml" },
		            new FileCopy { Source = @"cyvivia\vboot\GUID.PDS", Destination = @"ldclient\GUID.PDS" },
                    new FileCopy { Source = @"cyvivia\vboot\LDDrvLoad.exe", Destination = @"ldclient\LDDrvLoad.exe" },

                    new FileCopy { Source = @"ldlogon\miniscan.exe", Destination = @"ldclient\miniscan.exe" },
                    new FileCopy { Source = @"cyvivia\vboot\offlinecheck.exe", Destination = @"ldclient\offlinecheck.exe" },
		            new FileCopy { Source = @"ldlogon\pedownloader.exe", Destination = @"ldclient\sdclient.exe" },
		            new FileCopy { Source = @"cyvivia\vboot\bcdboot.exe", Destination = @"ldclient\bcdboot.exe" },
		            new FileCopy { Source = @"cyvivia\vboot\wait4ip.exe", Destination = @"ldclient\wait4ip.exe " },
                    new FileCopy { Source = @"cyvivia\files\ldsleep.exe", Destination = @"ldclient\ldsleep.exe " },
                    new FileCopy { Source = @"cyvivia\files\diskinfo.exe", Destination = @"ldclient\diskinfo.exe " },

		            new FileCopy { Source = @"cyvivia\vboot\replcore.exe", Destination = @"ldclient\replcore.exe" },
		            new FileCopy { Source = @"cyvivia\files\winpepds.exe", Destination = @"ldclient\winpepds.exe" },

		            new FileCopy { Source = @"ldlogon\rollinglog.dll", Destination = @"ldclient\rollinglog.dll" },
		            new FileCopy { Source = @"httprequest.dll", Destination = @"ldclient\httprequest.dll" },
		            new FileCopy { Source = @"libhttp.dll", Destination = @"ldclient\libhttp.dll" },
					new FileCopy { Source = @"lddwnld.dll", Destination = @"ldclient\lddwnld.dll" },
					new FileCopy { Source = @"curllib.dll", Destination = @"ldclient\curllib.dll" },
					new FileCopy { Source = @"ldlogon\ldredirect.dll", Destination = @"ldclient\ldredirect.dll" },
					new FileCopy { Source = @"ldlogon\tmcsvc.exe", Destination = @"ldclient\tmcsvc.exe" },
                    new FileCopy { Source = @"ldlogon\tmcdll.dll", Destination = @"ldclient\tmcdll.dll" },
					new FileCopy { Source = @"cyvivia\vboot\msi.dll", Destination = @"ldclient\msi.dll" },
                    new FileCopy { Source = @"ldlogon\sharedtech\httpclient.exe", Destination = @"cba8\httpclient.exe" },
		            new FileCopy { Source = @"ldlogon\sharedtech\alert.exe", Destination = @"cba8\alert.exe" },
		            new FileCopy { Source = @"ldlogon\sharedtech\proxyhost.exe", Destination = @"cba8\proxyhost.exe" },
		            new FileCopy { Source = @"ldlogon\sharedtech\proxyext.dll", Destination = @"cba8\cbaroot\extensions\proxyext.dll" },
					new FileCopy { Source = @"ldlogon\sharedtech\residentagent.exe", Destination = @"cba8\residentagent.exe" },
                    new FileCopy { Source = @"ldlogon\sharedtech\servicehost.exe", Destination = @"cba8\servicehost.exe" },
                    new FileCopy { Source = @"ldlogon\sharedtech\pds2dis.dll", Destination = @"cba8\pds2dis.dll" },
                    new FileCopy { Source = @"ldlogon\sharedtech\pds2lis.dll", Destination = @"cba8\pds2lis.dll" },
                    new FileCopy { Source = @"ldlogon\sharedtech\pds2reg.dll", Destination = @"cba8\pds2reg.dll" },
                    new FileCopy { Source = @"ldlogon\sharedtech\pds2info.dll", Destination = @"cba8\pds2info.dll" },
                    new FileCopy { Source = @"ldlogon\sharedtech\exec.dll", Destination = @"cba8\cbaroot\services\exec.dll" },
		            new FileCopy { Source = @"ldlogon\sharedtech\filexfer.dll", Destination = @"cba8\cbaroot\services\filexfer.dll" },
		            new FileCopy { Source = @"ldlogon\sharedtech\ldping.dll", Destination = @"cba8\cbaroot\allowed\ldping.dll" },
                    new FileCopy { Source = @"ldlogon\provisioning\windows\Microsoft.VC90.CRT.manifest", Destination = @"cba8\Microsoft.VC90.CRT.manifest" },
                    new FileCopy { Source = @"ldlogon\brokerconfig.exe", Destination = @"cba8\brokerconfig.exe" },
                    new FileCopy { Source = @"ldlogon\RCService.exe", Destination = @"ldclient\RCService.exe" },
                    new FileCopy { Source = @"ldlogon\rcuser.exe", Destination = @"ldclient\rcuser.exe" },
                    new FileCopy { Source = @"ldlogon\rckvm.exe", Destination = @"ldclient\rckvm.exe" },
					new FileCopy { Source = @"ldlogon\ClientRollingLog.dll", Destination = @"ldclient\ClientRollingLog.dll" },
					new FileCopy { Source = @"ldlogon\log4net.dll", Destination = @"ldclient\log4net.dll" }
		        };

                // The x86 list already copies startnet.cmd to this destination, and this later
                // entry overwrites it because copies run in list order with overwrite on; without
                // XPVboot, the image ends up with startnet_noxpvboot.cmd.
                if (useXPVboot)
                {
                    filePairs.Add(new FileCopy { Source = @"cyvivia\vboot\startnet.cmd", Destination = @"Windows\System32\startnet.cmd" });
                    filePairs.Add(new FileCopy { Source = @"cyvivia\vboot\diskpartcheck.txt", Destination = @"ldclient\diskpartcheck.txt" });
                }
                else
                {
                    filePairs.Add(new FileCopy { Source = @"cyvivia\vboot\startnet_noxpvboot.cmd", Destination = @"Windows\System32\startnet.cmd" });
                }
		    }

		    // File.Copy does not create folders, so ldclient and the cba8 subfolders must exist
		    // before the loop; certs and temp are also used later by InjectCertificates and
		    // InjectCoreNameFile.
		    CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"cba8\cbaroot\certs"), false);
			CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"ldclient"), false);
		    CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"temp"), false);
            CreateDirectoryInternal(System.IO.Path.Combine(newBootWimPath(isX64), @"cba8\LDClient\Data\CSAStats"), false);

			// Copy the files.
			foreach (var fileCopy in filePairs)
			{
				// Paths are joined with a literal backslash. A failure is recorded and the loop
				// carries on, so every file is attempted and each missing one appears in the log
				// before false is returned.
				if (!CopyFileInternal(DB.SetupPath + @"\" + fileCopy.Source, newBootWimPath(isX64) + @"\" + fileCopy.Destination))
					success = false;
			}

			return success;
		}



        /// <summary>
        /// Mirrors the InstalledDrivers tree of the read-only original mount into the new mount,
        /// creating folders first and then copying files, and stops at the first failed copy.
        /// </summary>
        private bool CopyInstalledDrivers(bool isX64)
        {
            var sourcePath = System.IO.Path.Combine(originalBootWimPath(isX64), "InstalledDrivers");
            var destPath = System.IO.Path.Combine(newBootWimPath(isX64), "InstalledDrivers");
            if (!Directory.Exists(sourcePath))
                return true;

            // Prefix replacement maps, for example,
            // %TEMP%\imgtmp\orig_boot_wim\InstalledDrivers\net to
            // %TEMP%\imgtmp\new_boot_wim\InstalledDrivers\net; creating every folder first gives
            // each file copy an existing target folder.
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                CreateDirectoryInternal(dirPath.Replace(sourcePath, destPath), false);

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                if (!CopyFileInternal(newPath, newPath.Replace(sourcePath, destPath))) return false;

            return true;
        }

		/// <summary>
		/// This overload forces a fresh directory, deleting any existing one with its contents;
		/// MountWIMFile relies on it.
		/// </summary>
		private static void CreateDirectoryInternal(string dir)
		{
			CreateDirectoryInternal(dir, true);
		}

		private static void CreateDirectoryInternal(string dir, bool forceNew)
		{
			// With forceNew false an existing directory is kept as is; with true it is deleted
			// recursively and recreated empty.
			if (Directory.Exists(dir))
			{
				if (!forceNew)
				{
					PRollingLogConsole.Log(String.Format("Directory {0} exists, not forcing new", dir));
					return;
				}

				PRollingLogConsole.Log(String.Format("Removing directory {0} and contents", dir));
                Directory.Delete(dir, true);
			}

			PRollingLogConsole.Log(String.Format("Creating directory {0}", dir));
            Directory.CreateDirectory(dir);
		}

		/// <summary>
		/// Overwrites an existing destination. A missing source or any copy exception is logged and
		/// reported as false, leaving the caller to decide whether to go on.
		/// </summary>
		private static bool CopyFileInternal(string src, string dest)
		{
			PRollingLogConsole.Log(String.Format("Copy file {0} to {1}", src, dest));

            if (!File.Exists(src))
            {
                PRollingLogConsole.Log(String.Format("File {0} does not exist", src));
                return false;
            }

			try
			{
                File.Copy(src, dest, true);
			}
			catch (Exception ex)
			{
				PRollingLogConsole.Log(String.Format("Exception {0} while copying file {1} to {2}.", ex.ToString(), src, dest));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Hands a configured process to WIMOperation, then logs its whole standard output;
		/// ReadToEnd blocks until the tool closes its output.
		/// </summary>
		public void CleanupCorruptedMounts()
		{
            using (Process dismProcess = CreateProcess())
            {
                WIMOperation.CleanupCorruptedMounts(dismProcess);

                PRollingLogConsole.Log(string.Format("dism output: {0}", dismProcess.StandardOutput.ReadToEnd()));
            }
        }

        /// <summary>
        /// Only logs the mounted-image listing; nothing is returned or parsed.
        /// </summary>
        public void GetMountedImages()
        {
            using (Process dismProcess = CreateProcess())
            {
                WIMOperation.GetMountedImages(dismProcess);

                PRollingLogConsole.Log(string.Format("dism output: {0}", dismProcess.StandardOutput.ReadToEnd()));
            }
        }

		// This method unmounts a given path.  The WIM passed in this path contains a WIM's image file
		// called boot.wim or boot_x64.wim.  This wim image file is mounted by WIMOperation when it opens
		// the wim file to mount the image inside.
		private void UnmountWimFile(string path, bool commit)
		{
			PRollingLogConsole.Log(string.Format("Unmounting wim file from {0}, {1}committing changes", path, commit ? "" : "not "));

			// Output is read to the end before WaitForExit so imagex cannot stall on a full output
			// pipe; the wait is capped at 300000 ms, which is five minutes.
			using (Process imageX = CreateProcess())
			{
				if (commit)
					WIMOperation.UnMountWIMFile(imageX, path);
				else
					WIMOperation.UnMountWIMFileNoCommit(imageX, path);

				if (VerboseLog)
					PRollingLogConsole.Log(string.Format("imagex.exe output: {0}", imageX.StandardOutput.ReadToEnd()));
				else
					imageX.StandardOutput.ReadToEnd();

				bool exitedGracefully = imageX.WaitForExit(300000);
				// A failed commit throws, so UpgradeImage's catch can retry without committing; a
				// failed non-commit unmount only logs and returns, leaving the mount directory on
				// disk.
				if (imageX.ExitCode != 0 || !exitedGracefully)
				{
					PRollingLogConsole.Log(string.Format("Something bad may have happened trying to mount the image. Or image was not mounted.", path));
					if (commit)
						throw new InvalidOperationException(string.Format("Unmounting {0} with commit failed.", path));
					return;
				}
				imageX.Close();
			}
            PRollingLogConsole.Log(string.Format("wim file {0} unmounted with changes {1}committed", path, commit ? "" : "not "));

		    PRollingLogConsole.Log(String.Format("Removing directory {0} and contents", path));
		    // Reached only after a successful unmount; deleting the folder leaves no mount
		    // directory behind for the next mount.
		    Directory.Delete(path, true);
		}

		// This method mounts the wim file into a given directory for modification.
		private void MountWIMFile(string source, string destination)
		{
			MountWIMFile(source, destination, true);
		}

		/// <summary>
		/// Recreates the destination as an empty directory, then checks the source; a missing
		/// source throws ArgumentException, which UpgradeImage catches.
		/// </summary>
		private void MountWIMFile(string source, string destination, bool readwrite)
		{
			CreateDirectoryInternal(destination);

			PRollingLogConsole.Log(string.Format("Mounting wim file {0} onto {1}", source, destination));

			if(!File.Exists(source))
			{
				throw new ArgumentException(string.Format("The file {0} does not exist.", source));
			}

			using (Process imageX = CreateProcess())
			{
				WIMOperation.MountWIMFile(source, 1, imageX, destination, readwrite);

				if (VerboseLog)
					PRollingLogConsole.Log(string.Format("imagex.exe output: {0}", imageX.StandardOutput.ReadToEnd()));
				else
					imageX.StandardOutput.ReadToEnd();

				// Same five-minute cap and output draining as the unmount.
				bool exitedGracefully = imageX.WaitForExit(300000);
				// A failed mount is logged and then throws, so later steps do not work on an
				// empty directory.
				if (imageX.ExitCode != 0 || !exitedGracefully)
				{
					PRollingLogConsole.Log(string.Format("Something bad may have happened trying to mount the image.", source, destination));
					throw new InvalidOperationException(string.Format("Mounting {0} onto {1} failed.", source, destination));
				}
				imageX.Close();
			}

			PRollingLogConsole.Log(string.Format("wim file {0} mounted onto {1}", source, destination));
		}

		/// <summary>
		/// Builds a hidden, windowless process with redirected output but no file name; RunCommand
		/// or WIMOperation fills in the command, and each user reads StandardOutput to the end.
		/// </summary>
		private static Process CreateProcess()
		{
			var process = new Process
								{
									EnableRaisingEvents = true,
									StartInfo =
									{
										CreateNoWindow = true,
										RedirectStandardOutput = true,
										WindowStyle = ProcessWindowStyle.Hidden
									}
								};

			return process;
		}

		/// <summary>
		/// Returns true whenever the process starts, whatever its exit code; output is read fully
		/// before WaitForExit, which has no time limit here.
		/// </summary>
		private static bool RunCommand(string exe, string arg)
		{
			using (var process = CreateProcess())
			{
				process.StartInfo.FileName = exe;
				process.StartInfo.Arguments = arg;
				process.StartInfo.UseShellExecute = false;

				if (!process.Start())
				{
					PRollingLogConsole.Log(String.Format("Failed to run command: {0} {1}", exe, arg));
					return false;
				}

				PRollingLogConsole.Log(String.Format("{0} output: {1}", exe, process.StandardOutput.ReadToEnd()));
				process.WaitForExit();
				process.Close();
			}
			return true;
		}
		
		/// <summary>
		/// Source is relative to DB.SetupPath and Destination to the new mount directory;
		/// InjectCyviviaFiles joins each with a backslash.
		/// </summary>
		private class FileCopy
		{
			public string Source;
			public string Destination;
		}
	}
}

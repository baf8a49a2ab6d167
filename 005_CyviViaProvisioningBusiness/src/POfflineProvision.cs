/*
 * Creates bootable offline provisioning media on a USB drive. CreateUsb writes the core server
 * name to a setup file and passes the caller's progress callbacks to a BootMediaHelper. It then
 * runs, in order: an optional format, boot file download, folder layout and making the drive
 * bootable. Next it exports the template through POfflineTemplate into offline_task.xml on the
 * drive, and fetches provisioning tools and CTOS files. Last it copies the boot files and clears
 * temp data. A failure up to the bootable step ends with Failure; later problems only lower the
 * result to PartialSuccess, and the run continues. Each exit calls Cleanup, which removes the
 * setup file.
 */
using System;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Responsible for creating offline USB provisioning media.
    /// Utilizes: 
    ///          POfflineTemplate: This class uses POfflineTemplate to export a template to
    ///          the USB media.
    /// </summary>
    public class POfflineProvision
    {
        /// <summary>
        /// Written under DB.SetupPath by Setup and deleted by Cleanup on every exit.
        /// </summary>
        private static string corefilename = "coreservername.txt";
        string _DriveLetter;
        PTemplate _Template;

        BootMediaHelper _BootHelper;
        PRollingLog _log;

        #region Callback Fields
        /// <summary>
        /// All four callbacks are optional; each wrapper below does nothing when its callback is
        /// unset.
        /// </summary>
        Func<int, bool> _DelProgressCurrent;
        Action<int> _DelProgressOverall;
        Action<string> _DelOperationCurrent;
        Action<string> _DelItemCurrent;
        #endregion
        #region Callback Stuff

        public void SetProgressCurrentCallback(Func<int, bool> del) { _DelProgressCurrent = del; }
        public void SetProgressOverallCallback(Action<int> del){ _DelProgressOverall = del; }
        public void SetCurrentOperationCallback(Action<string> del) { _DelOperationCurrent = del; }
        public void SetCurrentItemCallback(Action<string> del) { _DelItemCurrent = del; }
        /// <summary>
        /// Returns true only when a callback is set and returns true; CreateUsb reads true as a
        /// cancel request.
        /// </summary>
        bool CurrentProgress(int progress) { return _DelProgressCurrent != null && _DelProgressCurrent(progress); }
        void OverallProgress(int progress) { if (_DelProgressOverall != null) { _DelProgressOverall(progress);} }
        void CurrentOperation(string operation) { if (_DelOperationCurrent != null) { _DelOperationCurrent(operation); } }
        void CurrentItem(string item) { if (_DelItemCurrent != null) { _DelItemCurrent(item); } }
        #endregion

        /// <summary>
        /// Set by the caller before CreateUsb; when false the drive keeps its file system and
        /// contents and is not formatted.
        /// </summary>
        public bool ShouldFormat { get; set; }

        string logLocation;

        public POfflineProvision()
        {
            // This log path is also passed to the helper and the template exporter, so all stages
            // write to the same rolling log.
            logLocation = @"\log\Provisioning\Disconnectedprovisioning.log";
            _log = new PRollingLog("POfflineProvisiong", logLocation);
            _BootHelper = new BootMediaHelper(logLocation);
        }

        #region Internal Functions
        /// <summary>
        /// Clears the item text and reports progress 0. The callback's answer is returned, with
        /// true meaning cancel.
        /// </summary>
        private bool ResetCurrentProgress()
        {
            CurrentItem("");
            if (CurrentProgress(0))
            {
                return true; //cancel pressed.
            }
            return false;
        }

        /// <summary>
        /// Replaces any earlier file with one line holding the core's FQDN. IO errors throw into
        /// CreateUsb's catch, which returns Failure.
        /// </summary>
        private void Setup()
        {
            string path = DB.SetupPath + @"\" + corefilename;
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }

            using (StreamWriter myfile = System.IO.File.CreateText(path))
            {
                myfile.WriteLine(((Database)DBCache.db).CoreFQDN );
                myfile.Flush();
                myfile.Close();
            }
        }

        /// <summary>
        /// Undoes Setup and clears the boot helper's temp area, unless keepTemp is set. It is called
        /// on every exit path, including after an exception, so it must not depend on how far
        /// creation got.
        /// </summary>
        private void Cleanup(bool keepTemp = false)
        {
            string path = DB.SetupPath + @"\" + corefilename;
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }

            if (!keepTemp)
                _BootHelper.CleanupTemp();  //cleanup bootmedia helper temp.
        }

        #endregion Internal

        /// <summary>
        /// PartialSuccess means the media was produced but some template files, tools or boot files
        /// may be missing.
        /// </summary>
        public enum CreationResult { Success = 0, Failure = 1, PartialSuccess = 2}

        #region Main Public Method

        /// <summary>
        /// Handle the main logic for creation of USB media.
        /// </summary>
        /// <param name="driveLetter">Drive Letter for USB</param>
        /// <param name="Template">template containing info for Title and actions</param>
        /// <returns>result of the media creation process.</returns>
        public CreationResult CreateUsb(string driveLetter, PTemplate Template)
        {
           // Uses NTFS as the format type when formatting is needed.
           return CreateUsb(driveLetter, Template, "NTFS");
        }

        public CreationResult CreateUsb(string driveLetter, PTemplate Template, string sDriveFormatType)
        {
            CreationResult retvalue = CreationResult.Success;

            try
            {
                Setup(); //create setup file.

                _Template = Template;
                _DriveLetter = driveLetter;
                // The helper's core name and callbacks are set before any helper step. Callbacks
                // set after this point do not reach the helper.
                _BootHelper.CoreName = ((Database)DBCache.db).CoreFQDN;

                _BootHelper.SetProgressCurrentCallback(_DelProgressCurrent);
                _BootHelper.SetProgressOverallCallback(_DelProgressOverall);
                _BootHelper.SetCurrentOperationCallback(_DelOperationCurrent);
                _BootHelper.SetCurrentItemCallback(_DelItemCurrent);
                // Clears temp data left by an earlier run before any downloads.
                _BootHelper.CleanupTemp();

                // Only this check honours cancel; the results of the later ResetCurrentProgress
                // calls are discarded.
                if (ResetCurrentProgress()) { Cleanup();  return CreationResult.Failure; }

                CurrentOperation(L10n.GetString("CreateMedia.FormatDrive"));
                OverallProgress(0);

                if(!ShouldFormat) {
                    _log.Log(PRollingLog.logLevel.INFO, "Drives appears to be a LD Formatted drive.  Skipping formatting.");
                }
                else {
                    _log.Log(PRollingLog.logLevel.INFO, "Drive is not a LD Formatted drive.  Will format.");

                }

                // Because of short-circuit evaluation, FormatDrive runs only when ShouldFormat is
                // true.
                if (ShouldFormat && !_BootHelper.FormatDrive(driveLetter, sDriveFormatType)) {
                    _log.Log(PRollingLog.logLevel.ERROR, $"Could not make format USB volume: {driveLetter} with format type: {sDriveFormatType}");
                    Cleanup();
                    return CreationResult.Failure;
                }

                OverallProgress(0);
                CurrentOperation(L10n.GetString("CreateMedia.DownloadFiles"));
                OverallProgress(15);
                // A failure from here through MakeUsbBootable ends creation with Failure.
                if (!_BootHelper.DownloadBootFiles())
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not download required files.");
                    Cleanup();
                    return CreationResult.Failure;
                }

                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.CreateFolderStructure"));
                OverallProgress(25);
                if (!_BootHelper.MoveFilesToProperStructure())
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not create proper folder structure in temp folder.");
                    Cleanup();
                    return CreationResult.Failure;
                }
                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.MakeBootable"));
                OverallProgress(30);
                if (!_BootHelper.MakeUsbBootable(driveLetter))
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not make USB bootable.");
                    Cleanup();
                    return CreationResult.Failure;
                }
                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.ProcessTemplate"));
                OverallProgress(40);

                string xmldoc;
                // The exporter gets the drive and helper so that actions copy their files straight
                // to the drive during export.
                POfflineTemplate otemp = new POfflineTemplate(Template, logLocation);
                otemp.DriveLetter = driveLetter;
                otemp._BootMediaHelper = _BootHelper;
                bool bCopiesSucceeded = true;
                // On a failed export the result becomes PartialSuccess, but creation goes on;
                // xmldoc may then be empty, and that text is still written below.
                if (!otemp.ExportXml(out xmldoc, out bCopiesSucceeded))
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not process template");
                    retvalue = CreationResult.PartialSuccess;
                }

                if (!bCopiesSucceeded)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not copy some files referenced in the template. Template may have exported correctly, but the media will be missing some files.  Please manually copy files to media or fix configuration and retry.");
                    retvalue = CreationResult.PartialSuccess;
                }


                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.SavingTemplate"));
                OverallProgress(70);
                // Written at the drive root, replacing any existing offline_task.xml.
                string sFileName = driveLetter + "\\" + "offline_task.xml";
                using (StreamWriter outfile = new StreamWriter(sFileName))
                {
                    outfile.Write(xmldoc);
                    outfile.Flush();
                }

                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.CopyProvUtils"));
                OverallProgress(75);

                // The same ldprovision folder receives agent files copied during the template
                // export.
                string provisioningFile = driveLetter + "\\ldprovision";
                if (!Directory.Exists(provisioningFile)) { Directory.CreateDirectory(provisioningFile);}

                if (!_BootHelper.DownloadProvisioningTools(provisioningFile))
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not download provisioning tools. Template may have exported correctly, but the media will be missing some files.  Please manually copy files to media or fix configuration and retry.");
                    retvalue = CreationResult.PartialSuccess;
                }

                if (!_BootHelper.DownloadCTOSFiles(driveLetter))
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not copy CTOS files. Template may have exported correctly, but the media will be missing some files.  Please manually copy files to media or fix configuration and retry.");
                    retvalue = CreationResult.PartialSuccess;
                }

                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.CopyToUSB"));
                OverallProgress(90);

                // On failure the boot files stay in the helper's temp directory, which is named in
                // the log. The cleanup steps below then keep that directory, so that the files can
                // be copied by hand.
                bool bKeepTemp = false;
                if (!_BootHelper.CopyFilesToUsb(driveLetter))
                {
                    retvalue = CreationResult.PartialSuccess;
                    bKeepTemp = true;
                    _log.Log(PRollingLog.logLevel.ERROR, "Could not copy files to USB.  Media will be missing boot files.  Please manually copy from the temp location: {0} ", _BootHelper.TempDir);
                }

                ResetCurrentProgress();
                CurrentOperation(L10n.GetString("CreateMedia.Cleanup"));
                OverallProgress(95);
                // bKeepTemp keeps the temp directory both here and in the final Cleanup call.
                if (!bKeepTemp)
                    _BootHelper.CleanupTemp();
                ResetCurrentProgress();
                OverallProgress(100);
                CurrentOperation("");
                Cleanup(bKeepTemp);
            }
            catch (Exception e)
            {
                // Any exception, including one from Setup or from writing files, ends with Failure
                // after Cleanup, with both progress bars pushed to 100.
                Cleanup();
                CurrentProgress(100);
                OverallProgress(100);
                CurrentOperation(L10n.GetString("Failure"));
                _log.Log(PRollingLog.logLevel.ERROR, "Exception trying to create offline template. {0}", e.InnerException);
                return CreationResult.Failure;
            }


            return retvalue;
        }
        #endregion Public

    }
}

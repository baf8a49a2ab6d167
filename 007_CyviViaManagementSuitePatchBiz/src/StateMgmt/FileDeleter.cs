/*
 * Tracks the files to keep during a write pass, then deletes every other file in the folders those
 * files live in. Protect records the folder and the lowercased file name. DeleteUnprotectedFiles
 * scans each recorded folder, deletes the files that are not listed, and resets, so the next pass
 * starts empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class FileDeleter
    {
        /// <summary>
        /// Holds lowercased file names only, without their folder. A name kept in one folder
        /// therefore also keeps a file with the same name in any other browsed folder.
        /// </summary>
        protected Dictionary<string, bool> filesToKeep = new Dictionary<string, bool>();
        protected Dictionary<string, bool> directoriesToBrowse = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public void Reset()
        {
            filesToKeep.Clear();
            directoriesToBrowse.Clear();
        }

        public bool DeleteUnprotectedFiles()
        {
            bool deletedStuff = false;
            foreach (string directory in directoriesToBrowse.Keys)
            {
                // Only files directly in the folder are checked, and subfolders are not visited.
                string[] files = Directory.GetFiles(directory);
                foreach (string path in files)
                {
                    if (!filesToKeep.ContainsKey(Path.GetFileName(path).ToLower()))
                    {
                        try
                        {
                            Progress.Normal(PatchResources.GetString("EventText.DeletingFile"), path);
                            File.Delete(path);
                            deletedStuff = true;
                        }
                        catch
                        {
                            Progress.Error(PatchResources.GetString("Progress.FailedToDelete"), path);
                        }

                    }
                }
            }
            Reset();
            return deletedStuff;
        }

        public void Protect(string path)
        {
            // Folders are kept as written (a lowercased one is another folder where names have case).
            directoriesToBrowse[Path.GetDirectoryName(path)] = true;
            filesToKeep[Path.GetFileName(path).ToLower()] = true;
        }
    }
}

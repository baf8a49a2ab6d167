using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// Brings content from the patch sources: the definitions of each source the core may use,
    /// the antivirus updates, and patch files. Each job runs on its own thread, which reports
    /// through progress events and ends with DoneSuccess or DoneFailed.
    /// </summary>
    public class PatchSourceIO
    {
        public enum WhatToUpdate
        {
            UpdateAll,
            UpdateAVOnly
        }

        /// <summary>How long a job waits at its start for its caller to register for its progress events.</summary>
        static readonly TimeSpan RegistrationWait = TimeSpan.FromSeconds(5);

        public Thread UpdateVulnerabilitiesAsync(WhatToUpdate what, List<PatchSource> sources)
        {
            return Start(() => UpdateVulnerabilities(what, sources), "PatchSourceIO.UpdateVulnerabilities");
        }

        public Thread DownloadPatchesAsync(ArrayList patches, bool updateDownloadedState)
        {
            return Start(() => DownloadPatches(patches, updateDownloadedState), "PatchSourceIO.DownloadPatches");
        }

        Thread Start(Func<bool> job, string name)
        {
            Thread caller = Thread.CurrentThread;
            Thread worker = new Thread(() =>
            {
                DateTime until = DateTime.Now + RegistrationWait;
                while (ProgressEvent.GetCallbackForThread(Thread.CurrentThread) == null && DateTime.Now < until)
                    Thread.Sleep(20);
                bool ok;
                try
                {
                    ok = job();
                }
                catch (Exception e)
                {
                    RollingLog.Log("{0} failed: {1}", name, e.ToString());
                    ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, e.Message);
                    ok = false;
                }
                ProgressEvent.TriggerEvent(ok ? ProgressEventTypes.DoneSuccess : ProgressEventTypes.DoneFailed, name);
            });
            worker.Name = name;
            DBCache.CopyConnectionString(worker);
            worker.Start();
            return worker;
        }

        /// <summary>
        /// Imports the definitions of the given sources (all enabled sources when none are given)
        /// from the preferred site, unless only the antivirus updates are asked for; then brings
        /// the antivirus updates. A source whose licence the core lacks is skipped.
        /// </summary>
        public bool UpdateVulnerabilities(WhatToUpdate what, List<PatchSource> sources)
        {
            PatchSources patchSources = PatchSources.Sources;
            PatchSite site = patchSources.GetPreferredSourceSite();
            if (site == null)
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, PatchResources.GetString("Event.NoSourceSite"));
                return false;
            }
            bool ok = true;
            if (what == WhatToUpdate.UpdateAll)
            {
                foreach (PatchSource source in sources ?? patchSources.GetPatchSourcesAsList())
                {
                    if (!source.Enabled || source.IsContainerOnly || string.IsNullOrEmpty(source.URL))
                        continue;
                    if (!source.IsAuthorized())
                    {
                        ProgressEvent.TriggerEvent(ProgressEventTypes.NormalMessage, string.Format(PatchResources.GetString("Event.SourceNotLicensed"), source.Description));
                        continue;
                    }
                    ok &= ImportDefinitions(StreamHelper.AddSlash(site.URL) + source.URL, source.Description, patchSources.AutoStatus);
                }
            }
            if (!string.IsNullOrEmpty(patchSources.LDAVRelativePath))
                UpdatesList.GetUpdates(StreamHelper.AddSlash(site.URL) + patchSources.LDAVRelativePath, false, patchSources.LDAVRelativePath, PatchResources.GetString("UpdateDescription.AV"), null);
            return ok;
        }

        /// <summary>Imports the definitions a definitions index lists that the database does not already hold at their revision.</summary>
        public static bool ImportDefinitions(string indexPath, string description, Vulnerability.Statuses autoStatus)
        {
            VulnerabilityTOC toc = VulnerabilityTOC.Deserialize(indexPath);
            if (toc == null)
                return false;
            toc.RemoveEntriesAlreadyInDatabase();
            return toc.SaveToDB(autoStatus, description);
        }

        /// <summary>
        /// Downloads each patch's file from where its definition says into the patch folder, and
        /// keeps whether the file there is the one the definition names (its hash).
        /// </summary>
        public bool DownloadPatches(ArrayList patches, bool updateDownloadedState)
        {
            bool ok = true;
            foreach (Patch p in patches)
            {
                if (!p.HasDownloadableFile)
                    continue;
                if (p.FileUpToDate())
                    continue;
                // The patch folder is written with either separator (a Windows path or one of this machine).
                string target = p.LocalPath;
                int slash = target.LastIndexOfAny(new[] { '\\', '/' });
                string folder = target.Substring(0, slash), file = target.Substring(slash + 1);
                ProgressEvent.TriggerEvent(ProgressEventTypes.NormalMessage, string.Format(PatchResources.GetString("Event.DownloadingPatch"), p.UniqueFilename));
                // Fetched under a temporary name and put in place only once its hash matches.
                if (!new Downloader().DownloadFile(p.URL, folder, file, file + ".tmp") || !p.FileUpToDate(target + ".tmp")
                    || !StreamHelper.MoveFile(target + ".tmp", target))
                {
                    StreamHelper.DeleteFile(target + ".tmp");
                    FailedPatchAlert.GetInstance().AddFailedPatch(p);
                    ok = false;
                }
            }
            if (updateDownloadedState)
            {
                ArrayList vulnerabilityIdns = new ArrayList();
                foreach (Patch p in patches)
                    if (!vulnerabilityIdns.Contains(p.Vulnerability_Idn))
                        vulnerabilityIdns.Add(p.Vulnerability_Idn);
                if (vulnerabilityIdns.Count > 0)
                    new DownloadedStateUpdater().RefreshDownloadedStateInDB(vulnerabilityIdns);
            }
            return ok;
        }
    }
}

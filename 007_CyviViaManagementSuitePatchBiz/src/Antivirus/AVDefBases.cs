using System;
using System.Collections;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz.Antivirus
{
    /// <summary>
    /// One set of virus bases the core keeps for its agents, in a folder under LDLogon: where the
    /// bases of each kind (approved or pilot, Windows or Mac) live, whether the settings ask for
    /// them, and how the files of an update list replace them (the previous bases are kept as a
    /// backup beside them).
    /// </summary>
    public abstract class AVDefBases
    {
        /// <summary>The bases folder, relative to LDLogon.</summary>
        protected abstract string RelativeFolder { get; }

        /// <summary>The setting that turns downloading these bases off (0) or on (1, the default).</summary>
        protected abstract string DownloadSetting { get; }

        public abstract string DownloadTitleForLog { get; }

        public string BasesFolder
        {
            get { return Path.Combine(GlobalBiz.LDLogon, RelativeFolder); }
        }

        public string BackupFolder
        {
            get { return BasesFolder.TrimEnd('\\', '/') + ".backup"; }
        }

        public bool SetToDownloadBases
        {
            get { return PatchSettings.GetIntValue(DownloadSetting, 1) == 1; }
        }

        /// <summary>Copies the current bases to the backup folder, replacing the previous backup.</summary>
        public void BackupBases()
        {
            if (!Directory.Exists(BasesFolder))
                return;
            if (Directory.Exists(BackupFolder))
                Directory.Delete(BackupFolder, true);
            Directory.CreateDirectory(BackupFolder);
            foreach (string file in Directory.GetFiles(BasesFolder))
                File.Copy(file, Path.Combine(BackupFolder, Path.GetFileName(file)), true);
        }

        /// <summary>
        /// Puts the files of the update list that belong to these bases (those whose target lies in
        /// the bases folder) in place: each is fetched under a temporary name and checked against
        /// its hash, and only when all match are they renamed into place; false when one is missing
        /// or does not match, which leaves the bases as they were.
        /// </summary>
        public bool UpdateBases(string updateDescription, ArrayList files)
        {
            string folder = RelativeFolder.Replace('/', '\\').TrimEnd('\\') + "\\";
            Directory.CreateDirectory(BasesFolder);
            ArrayList fetched = new ArrayList();
            bool ok = true;
            foreach (FileUpdate f in files)
            {
                string target = f.TargetName.Replace('/', '\\');
                int at = target.IndexOf(folder, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                    continue;
                string source = StreamHelper.AddSlash(PatchSources.Sources.PatchesURL) + f.Name;
                string destination = Path.Combine(BasesFolder, target.Substring(at + folder.Length));
                fetched.Add(destination);
                if (!new Downloader().DownloadFile(source, Path.GetDirectoryName(destination), Path.GetFileName(destination), Path.GetFileName(destination) + ".tmp"))
                {
                    FailedPatchAlert.GetInstance().AVUpdateFailed(updateDescription);
                    ok = false;
                    break;
                }
                string hash = f.SHA256.Length > 0 ? StreamHelper.CalculateSHA256Hash(destination + ".tmp") : StreamHelper.CalculateHash(destination + ".tmp");
                if (hash != (f.SHA256.Length > 0 ? f.SHA256 : f.Hash))
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.Error, string.Format(PatchResources.GetString("AgentUpdate.HashDoesntMatch"), f.TargetName));
                    FailedPatchAlert.GetInstance().AVUpdateFailed(updateDescription);
                    ok = false;
                    break;
                }
            }
            foreach (string destination in fetched)
                if (!ok)
                    StreamHelper.DeleteFile(destination + ".tmp");
                else if (!StreamHelper.MoveFile(destination + ".tmp", destination))
                    return false;
            return ok;
        }
    }

    public class AVDefWinBases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\Win\Bases8"; } }
        protected override string DownloadSetting { get { return "AVDownloadWinBases"; } }
        public override string DownloadTitleForLog { get { return "Windows bases"; } }
    }

    public class AVDefWinPilotBases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\Win\Pilot"; } }
        protected override string DownloadSetting { get { return "AVDownloadWinBases"; } }
        public override string DownloadTitleForLog { get { return "Windows pilot bases"; } }
    }

    public class AVDefWinPre97Bases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\WinPre97\Bases8"; } }
        protected override string DownloadSetting { get { return "AVDownloadWinPre97Bases"; } }
        public override string DownloadTitleForLog { get { return "Windows bases for agents before 9.7"; } }
    }

    public class AVDefWinPre97PilotBases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\WinPre97\Pilot"; } }
        protected override string DownloadSetting { get { return "AVDownloadWinPre97Bases"; } }
        public override string DownloadTitleForLog { get { return "Windows pilot bases for agents before 9.7"; } }
    }

    public class AVDefWinSDKBases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus\Bases"; } }
        protected override string DownloadSetting { get { return "AVDownloadWinSDKBases"; } }
        public override string DownloadTitleForLog { get { return "Windows legacy bases"; } }
    }

    public class AVDefMacKES10Bases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\MacKES10\Bases"; } }
        protected override string DownloadSetting { get { return "AVDownloadMacKES10Bases"; } }
        public override string DownloadTitleForLog { get { return "Mac bases (KES 10)"; } }
    }

    public class AVDefMacKES10PilotBases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\MacKES10\Pilot"; } }
        protected override string DownloadSetting { get { return "AVDownloadMacKES10Bases"; } }
        public override string DownloadTitleForLog { get { return "Mac pilot bases (KES 10)"; } }
    }

    public class AVDefMacKES8Bases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\Mac\Bases"; } }
        protected override string DownloadSetting { get { return "AVDownloadMacKES8Bases"; } }
        public override string DownloadTitleForLog { get { return "Mac bases (KES 8)"; } }
    }

    public class AVDefMacKES8PilotBases : AVDefBases
    {
        protected override string RelativeFolder { get { return @"Antivirus8\Mac\Pilot"; } }
        protected override string DownloadSetting { get { return "AVDownloadMacKES8Bases"; } }
        public override string DownloadTitleForLog { get { return "Mac pilot bases (KES 8)"; } }
    }
}

/*
 * Supplies the default settings for an agent behavior of type 1. The constructor stamps the type,
 * and LoadBehaviorDefaults empties the inherited values store and refills it through AddPair with
 * flags, strings and schedule numbers. The scanned-extension list is a static array.
 * MakeExtensionString flattens it into one semicolon-separated string, which SetDefaultExtensions
 * stores under both the real-time and the manual scan keys. The update-site default depends on the
 * configured patch sources and is skipped if reading them fails.
 */
using System;

using System.ServiceModel;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class AVBehavior : AgentBehavior
    {
        #region "Constructors"
        public AVBehavior()
        {
            // Every new instance is marked as behavior type 1 before any defaults are loaded.
            BehaviorType = 1;
        }
        #endregion

        /// <summary>
        /// A new array is built on every read, so a caller that changes the returned array does not
        /// affect later reads. Entries are upper-case and have no leading dot.
        /// </summary>
        public static String[] LDDefaultExtensions
        {
            get
            {
                return new string[]{
                               "386", "ACM", "ACV",
                               "ADT", "AX", "BAT", "BIN", "BTM", "CLA", "CMD",
                               "COM", "CPL", "CSC", "CSH", "DLL", "DOC", "DOT",
                               "DRV", "EXE", "HLP", "HTA", "HTM", "HTML", "HTT",
                               "INF", "INI", "JS", "JSE", "JTD", "MDB", "MSO",
                               "OBD", "OBT", "OCX", "PIF", "PL", "PM", "POT", "PPS",
                               "PPT", "RTF", "SCR", "SH", "SHB", "SHS", "SMM",
                               "SYS", "VBE", "VBS", "VSD", "VSS", "VST", "VXD",
                               "WSF", "WSH", "DOCX", "DOCM", "DOTX", "DOTM",
                               "XLSX", "XLSM", "XLTX", "XLTM", "XLSB", "XLAM",
                               "PPTX", "PPTM", "POTX", "POTM", "PPAM", "PPSX",
                               "PPSM", "ACCDB", "ACCDE", "ACCDT", "ACCDR"
                           };
            }
        }

        /// <summary>
        /// Appends ';' after each entry and then trims the trailing separators. Null or empty input
        /// yields an empty string. For example, {"EXE","DLL"} becomes "EXE;DLL;" and then
        /// "EXE;DLL". TrimEnd removes every trailing ';', so an empty last entry also disappears:
        /// {"A",""} gives "A;;" and then "A".
        /// </summary>
        public static String MakeExtensionString(String[] extentionList)
        {
            if (extentionList == null || extentionList.Length == 0)
            {
                return String.Empty;
            }

            String strExtensions = String.Empty;
            foreach (String aStr in extentionList)
            {
                strExtensions += aStr + ";";
            }
            strExtensions = strExtensions.TrimEnd(new char[] { ';' });

            return strExtensions;
        }

        /// <summary>
        /// The real-time key and the manual scan key get the same string, built from
        /// LDDefaultExtensions.
        /// </summary>
        public void SetDefaultExtensions()
        {
            AddPair("RealtimeExtensions", MakeExtensionString(LDDefaultExtensions));
            AddPair("VirusScanExtensions", MakeExtensionString(LDDefaultExtensions));
        }

        public override void LoadBehaviorDefaults()
        {
            // Clearing first means the result holds only the pairs added below, whatever the
            // instance held before.
            values.Clear();

            //tab 1
            AddPair("EnableNotifications", true);

            //tab2
            AddPair("ShowApplicationIcon", "MenuBar");
            AddPair("AutorunType", true);
            AddPair("BatterySafe", true);
            AddPair("ShowSystemTray", true);

            //tab3
            AddPair("RealTimeFileProtection", true);
            AddPair("RealTimeMailProtection", true);
            AddPair("WebProtection", true);
            AddPair("PDProtection", true);  
            AddPair("AntiHackerProtection", true);
            AddPair("EnableRealTimeVBA", true);
            AddPair("RealTimeScriptProtection", true);
            AddPair("RealTimeUI", true);
            AddPair("RealTimeUIEx", "always");

            AddPair("EnableRightClickScan", true);
            AddPair("AllowUserSchedScan", true);

            AddPair("ScanAllFiles_Manual", true);
            AddPair("ScanAllFiles_RealTime", true);

            AddPair("EnableHeuristics_Manual", true);
            AddPair("EnableHeuristics_RealTime", true);

            AddPair("ScanAllFiles_Manual", true);
            AddPair("ScanAllFiles_RealTime", true);
            SetDefaultExtensions();

            //tab5
            try
            {
                // The first site is the fallback when none is enabled. If the list is empty, this
                // indexer throws and the catch logs the error. AVAltUpdateSites is then not added,
                // but the remaining defaults still load.
                PatchSite patchSite = PatchSources.Sources.VulnerabilitySites[0];
                foreach (PatchSite site in PatchSources.Sources.VulnerabilitySites)
                {
                    if (site.Enabled)
                    {
                        patchSite = site;
                        break;
                    }
                }
                AddPair("AVAltUpdateSites", GlobalBiz.FormatAlternateUpdateSites(patchSite, true));
            }
            catch (Exception ex)
            {
                RollingLog.Log(ex.ToString());
            }

            //tab7
            AddPair("InfectedObjectsAction", "CleanElseQuarantine");
            AddPair("QuarantineFolderLimit", "50");

            //updates
            AddPair("AVUsersCanDownloadUpdates", true);

            // schedule update
            AddPair("AVSchedUpdateEnabled", true);

            AddPair("AVLocalSchedCommand_Update", "");
            AddPair("AVLocalSchedParameter_Update", "");
            AddPair("AVLocalSchedStartTimeEnabled_Update", true);
            // The start time is noon of the current day, converted by DateTimeToTimeT and stored
            // as text.
            AddPair("AVLocalSchedStartTimeT_Update", CyviVia.ManagementSuite.Database.Database.DateTimeToTimeT(DateTime.Today + new TimeSpan(12, 0, 0)).ToString());
            AddPair("AVLocalSchedFreqEnabled_Update", true);
            AddPair("AVLocalSchedFreqType_Update", "2");
            AddPair("AVLocalSchedFreqVal_Update", "1");
            // 86400 seconds is 24 × 60 × 60, that is, one day.
            AddPair("AVLocalSchedFreqSeconds_Update", "86400");
            AddPair("locSchedRandomDelayMinutes_Update", "60");

            AddPair("AVLocalSchedBandwidthEnabled_Update", false);
            AddPair("AVLocalSchedBandwidthType_Update", "0");
            AddPair("AVLocalSchedBandwidthClientVal_Update", "R");

            AddPair("AVLocalSchedDayOfWeekEnabled_Update", false);
            // DayOfWeek.Sunday is 0 in .NET, so both the start and the end day are stored as "0".
            AddPair("AVLocalSchedStartDayOfWeek_Update", ((int)DayOfWeek.Sunday).ToString());
            AddPair("AVLocalSchedEndDayOfWeek_Update", ((int)DayOfWeek.Sunday).ToString());

            AddPair("AVLocalSchedDayOfMonthEnabled_Update", false);
            AddPair("AVLocalSchedStartDayOfMonth_Update", "1");
            AddPair("AVLocalSchedEndDayOfMonth_Update", "1");

            AddPair("MachineState_Update", 0);
            // Stores the enum name "None" as a readable companion to the numeric 0 on the line
            // before.
            AddPair("MachineState_Readable_Update", LocalSchedulerItem.MachineLockedStateFlags.None.ToString());

            //Add values for Ip change schedule update service
            AddPair("AVLocalSchedIpChangedEnabled_Update", false);
            
        }

    } //endclass
}

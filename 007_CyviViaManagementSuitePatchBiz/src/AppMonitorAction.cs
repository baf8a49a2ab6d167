/*
 * Records application-monitor reports from client computers by parsing a '|'-separated status
 * string of key=value tokens and writing the results to database tables. RecordPatchIssue uses the
 * GoodApp token to choose a path. The broken-app path inserts a PatchIssueReport row and one
 * PatchIssueList row per associated patch, removes this computer's good-app links for the same
 * md5, and then sends a telemetry event. The good-app path finds or creates a ReportedGoodApps row
 * by md5 and a PatchesRelatedToGoodApps row for each known patch, then inserts a link row tying
 * them to the computer. RecordPatchInstall separately turns a patch-install status into one
 * AffectedApps row. Exceptions raised inside the try blocks are written to RollingLog and not
 * rethrown.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.ApplicationMonitor;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz
{
    internal class AppMonitorAction
    {
        /// <summary>
        /// Returns true only when a GoodApp token parses to a positive integer. A missing token, a
        /// non-numeric value or zero leaves goodApp at 0, so the report takes the broken-app path.
        /// If the key appears more than once, the last occurrence decides.
        /// </summary>
        private static bool IsGoodAppReport(string[] tokens)
        {
            int goodApp = 0;
            foreach (string param in tokens)
            {
                // A token with no '=' yields a one-element array, so split[1] throws;
                // RecordPatchIssue's catch logs that and records nothing.
                string[] split = param.Split(new char[1] { '=' }, 2);   // key=value pair
                string key = split[0];
                string value = split[1];
                if (key == "GoodApp")
                {
                    // When TryParse fails it sets goodApp to 0, which counts as not good.
                    int.TryParse(value, out goodApp);
                }
            }

            if (goodApp > 0)
            {
                return true;
            }
            else return false;
        }

        internal static void RecordPatchIssue(CyviViaDatabase database, int computer_idn, XML.Action action)
        {
            // This conversion runs before the try block, so an exception from it reaches the
            // caller instead of RollingLog.
            DateTime dt = CyviVia.ManagementSuite.Database.Database.TimeTToDateTime(action.date);
            try
            {
                // The same token array is parsed twice: once by IsGoodAppReport and again by the
                // GoodApp or BrokenApp constructor.
                string[] tokens = action.status.Split('|');
                if (IsGoodAppReport(tokens))
                {
                    RecordGoodApp(database, tokens, dt, computer_idn);
                }
                else
                {
                    RecordBrokenApp(database, tokens, dt, computer_idn, action.user);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("AppMonitorAction.RecordAction(1): " + ex.ToString());
            }
        }

        /// <summary>
        /// The database writes and the telemetry call are in separate try blocks, so a failed
        /// insert still lets telemetry be sent, and the reverse also holds. The outer catch handles
        /// a failure while building BrokenApp, in which case nothing is written or sent.
        /// </summary>
        private static void RecordBrokenApp(CyviViaDatabase database, string[] tokens, DateTime reportDate, int computer_idn, string actionUser )
        {
            try
            {
                BrokenApp brokenApp = new BrokenApp(tokens);
                // ExecuteInsertP returns the new PatchIssueReport id, and each PatchIssueList row
                // uses it as a foreign key, so the report must be inserted before the loop runs.
                // The PatchAssociated column stores only the count of associated patches.
                try
                {
                    // Add the Broken Report.
                    int reportIdn = database.ExecuteInsertP("PatchIssueReport",
                        new string[17] { "Computer_Idn", "ReportDate", "UserName", "Crashed", "AppName", "ImageName", "FileSize", "ProductName", "CompanyName",
                        "Description", "Version", "sha1", "sha256", "md5", "PatchAssociated", "Reason", "Notes"},
                        new object[17] { computer_idn, reportDate, actionUser, brokenApp.crashed, brokenApp.appName, brokenApp.imageName, brokenApp.fileSize, brokenApp.productName, brokenApp.companyName,
                            brokenApp.description, brokenApp.version, brokenApp.sha1, brokenApp.sha256, brokenApp.md5, brokenApp.associatedPatches.Count, brokenApp.reason, brokenApp.notes});

                    // Add each associated patch to the PatchIssueList with a reference to the report
                    foreach (AssociatedPatches patch in brokenApp.associatedPatches)
                    {
                        // A patch is identified by the pair of its UniqueFilename and its
                        // vulnerability's Vul_ID, with the parameters bound in that order.
                        string query = string.Format(@"SELECT Patch_Idn FROM Patch P JOIN Vulnerability V ON V.Vulnerability_Idn = P.Vulnerability_Idn WHERE P.UniqueFilename = ? AND V.Vul_ID = ?");
                        DataRow pRow = database.ExecuteRowP(query, patch.Name, patch.VulId );
                        // A patch missing from the Patch table still gets a PatchIssueList row,
                        // with a null PatchIdn and its file name and Vul_ID kept as text.
                        int? patch_idn = null;
                        if (pRow != null) {
                            // If there's a value, set it as the patch id/idn
                            patch_idn = (int)pRow["Patch_Idn"]; 
                        } 

                        // Add a single patch to the PatchIssueList table.
                        database.ExecuteInsertP("PatchIssueList",
                            new string[6] { 
                                "PatchIssueReport_Idn",
                                "PatchVulId",
                                "PatchFilename",
                                "Impact", 
                                "PatchIdn", 
                                "CoreTaskID" } , 
                            new object[6] { 
                                reportIdn,
                                patch.VulId,
                                patch.Name,
                                patch.Impact,
                                patch_idn,
                                patch.coreTaskID });
                    }

                    // Reported Good apps are great, but they get in the way of reporting then not good -- so delete it out of the list if it's there
                    DataRow row = database.ExecuteRowP(string.Format("Select ReportedGoodApps_Idn from ReportedGoodApps where md5 = ?"), brokenApp.md5);
                    // IsEmptyRow treats both a missing row and an all-DBNull row as "no good-app
                    // record for this md5".
                    if (!IsEmptyRow(row))
                    {
                        // Only this computer's link rows for this app are deleted. The
                        // ReportedGoodApps row itself and links from other computers are kept.
                        int app_Idn = Convert.ToInt32(row["ReportedGoodApps_Idn"]);

                        string deleteString = "DELETE FROM GoodAppsToGoodPatchesToComputers WHERE Computer_Idn = ? AND  ReportedGoodApps_Idn = ?";

                        int delCount = database.ExecuteNonQueryP_RowsAffected(deleteString, computer_idn, app_Idn);
                        // The log entry is written only when at least one link row was actually
                        // removed.
                        if (delCount != 0)
                        {
                            CyviVia.ManagementSuite.Database.RollingLog.Log(delCount + " good apps were deleted after reported broken.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log("AppMonitorAction.RecordAction(2): " + ex.ToString());
                }

                try
                {
                    // Telemetry sends the sha256 hash, not the application name, together with
                    // summary fields from TelemetryTrackBrockenApp.
                    TelemetryTrackBrockenApp(brokenApp.crashed, brokenApp.sha256, brokenApp.reason, brokenApp.notes, brokenApp.associatedPatches);
                }
                catch(Exception ex)
                {
                    RollingLog.Log("AppMonitorAction.TelemetryTracking: " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("AppMonitorAction.RecordAction(1): " + ex.ToString());
            }
        }

        /// <summary>
        /// Uses a find-or-create pattern: the app row is keyed on md5 and the patch row on the pair
        /// (Vul_ID, Patch_Idn), so repeated reports reuse those rows. The link row is inserted on
        /// every report without checking for an existing one.
        /// </summary>
        private static void RecordGoodApp(CyviViaDatabase database, string[] tokens, DateTime reportDate, int computer_idn)
        {
            try
            {
                GoodApp goodApp = new GoodApp(tokens);
                try
                {
                    string g = string.Format("Select ReportedGoodApps_Idn from ReportedGoodApps where md5 = ?");
                    DataRow row = database.ExecuteRowP(g, goodApp.md5);
                    int? app_Idn = null;
                    if (!IsEmptyRow(row))
                    {
                        app_Idn = Convert.ToInt32(row["ReportedGoodApps_Idn"]);
                    }
                    else
                    {
                        // When no row matches the md5, a new ReportedGoodApps row is inserted and
                        // its returned id is used.
                        app_Idn = RecordReportedGoodApp(database, goodApp, reportDate, computer_idn);
                    };

                    if (app_Idn == null) {
                        throw new Exception("Couldn't ger or create the ReportedGoodApplication record" );
                    }
                    RollingLog.Log("AppMonitorAction.RecordAction(MINE): " + goodApp.associatedPatches.Count);
                    // Connect an associated with the parent good app report...
                    foreach (AssociatedPatches patch in goodApp.associatedPatches)
                    {
                        string p = string.Format(@"SELECT Patch_Idn FROM Patch P JOIN Vulnerability V ON V.Vulnerability_Idn = P.Vulnerability_Idn WHERE P.UniqueFilename = ? AND V.Vul_ID = ?");
                        DataRow prow = database.ExecuteRowP(p, patch.Name, patch.VulId);
                        // A patch that is not found in the Patch table is skipped entirely on this
                        // path. The broken-app path, by contrast, records such a patch with a null
                        // PatchIdn.
                        if (!IsEmptyRow(prow))
                        {
                            int pride = (int)prow["Patch_Idn"]; ;
                            // An existing PatchesRelatedToGoodApps row is matched on Vul_ID and
                            // Patch_Idn, not on file name.
                            string v = string.Format("Select PatchesRelatedToGoodApps_Idn from PatchesRelatedToGoodApps where PatchVulId = ? and PatchIdn = ?");
                            DataRow vrow = database.ExecuteRowP(v, patch.VulId, pride);
                            int goodpatch = 0;
                            if (IsEmptyRow(vrow))
                            {
                                goodpatch = RecordReportedGoodPatch(database, patch, pride);
                            }
                            else
                            {
                                goodpatch = Convert.ToInt32(vrow["PatchesRelatedToGoodApps_Idn"]);
                            }
                            // Each link insert has its own try block, so a failure for one patch
                            // is logged and the loop continues with the next patch.
                            try
                            {
                                RecordGoodReportRelationship(database, (int)app_Idn, goodpatch, computer_idn, reportDate, patch.coreTaskID);
                            }
                            catch (Exception ex)
                            {
                                RollingLog.Log("AppMonitorAction.RecordAction(2): " + ex.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log("AppMonitorAction.RecordAction(2): " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("AppMonitorAction.RecordAction(1): " + ex.ToString());
            }
        }

        /// <summary>
        /// Stores only file identity fields (size, version strings and the three hashes). Later
        /// reports find the row again by md5, and the method returns the new id.
        /// </summary>
        private static int RecordReportedGoodApp(CyviViaDatabase database, GoodApp goodApp, DateTime reportDate, int computer_idn)
        {
            int app_Idn = database.ExecuteInsertP("ReportedGoodApps",
                new string[8] { "FileSize", "ProductName", "CompanyName", "Description", "Version", "sha1", "sha256", "md5"},
                new object[8] { goodApp.fileSize, goodApp.productName, goodApp.companyName,
                            goodApp.description, goodApp.version, goodApp.sha1, goodApp.sha256, goodApp.md5});
            return app_Idn;
        }

        /// <summary>
        /// Inserts the patch's Vul_ID, file name and resolved Patch_Idn, and returns the new
        /// PatchesRelatedToGoodApps id for use in the link row.
        /// </summary>
        private static int RecordReportedGoodPatch(CyviViaDatabase database, AssociatedPatches patch, int patch_idn)
        {
            int appPatch_Idn = database.ExecuteInsertP("PatchesRelatedToGoodApps",
                new string[] { "PatchVulId", "PatchFilename", "PatchIdn" },
                new object[] { patch.VulId, patch.Name, patch_idn });
            return appPatch_Idn;
        }

        /// <summary>
        /// Writes one link row joining a good app, a patch and a computer, stamped with the report
        /// date and the core task id from the token.
        /// </summary>
        private static void RecordGoodReportRelationship(CyviViaDatabase database, int app_Idn, int relatedPatch_idn, int computer_idn, DateTime reportDate, string coreTaskID)
        {
            database.ExecuteInsertP("GoodAppsToGoodPatchesToComputers",
                new string[5] { "ReportedGoodApps_Idn", "PatchesRelatedToGoodApps_Idn", "Computer_Idn", 
                "ReportDate", "CoreTaskID" },
                new object[5] {app_Idn,relatedPatch_idn,computer_idn, reportDate, coreTaskID} );
        }

        /// <summary>
        /// Builds string key/value pairs for a single Report telemetry event. The reason number is
        /// mapped to an IssueReason name and looked up as a resource key; for example, reason 1
        /// becomes the key "IssueReason.Slow". For a number outside the enum, Enum.GetName returns
        /// null and the key becomes "IssueReason.".
        /// </summary>
        private static void TelemetryTrackBrockenApp(int crashed, string sha256, int reason, string notes, List<AssociatedPatches> patches)
        {
            Dictionary<string, string> telemetryValues = new Dictionary<string, string>();
            telemetryValues.Add("Application", sha256);
            telemetryValues.Add("Reason", PatchResources.GetString(string.Format("{0}.{1}", typeof(AppMonitorShared.IssueReason).Name, Enum.GetName(typeof(AppMonitorShared.IssueReason), reason))));
            // Only the value 1 means the application crashed; any other value is sent as a user
            // report.
            telemetryValues.Add("Crashed", crashed == 1 ? "Application crashed" : "User reported");
            // Only whether notes exist is sent, never their text.
            telemetryValues.Add("Notes", string.IsNullOrEmpty(notes) ? "No" : "Yes");
            telemetryValues.Add("Number of patches", patches.Count.ToString());
            // The two impact counts are added only when there is at least one patch. Patches with
            // Unknown impact appear in the total but in neither count.
            if (patches.Count > 0)
            {
                telemetryValues.Add("Application patches", patches.Count(p => p.Impact == (int)AppMonitorShared.PatchImpact.DllModified).ToString());
                telemetryValues.Add("Associated patches", patches.Count(p => p.Impact == (int)AppMonitorShared.PatchImpact.DependentApplicationModified).ToString());
            }
            Quamenia.ManagementSuite.Telemetry.Telemetry.TrackEvent(Quamenia.ManagementSuite.Telemetry.Telemetry.Component.PatchManager, Quamenia.ManagementSuite.Telemetry.Telemetry.Functionality.ApplicationMonitor,
                Quamenia.ManagementSuite.Telemetry.Telemetry.FunctionalityAction.Report, telemetryValues);
        }

        /// <summary>
        /// Parses the install status into locals that default to empty strings and 0, ignoring
        /// unknown keys. It then looks up FileInfo by md5, Vulnerability by Vul_ID, and Patch by
        /// the (file name, Vul_ID) pair. Finally it inserts one AffectedApps row, storing null in
        /// any id column whose lookup found nothing.
        /// </summary>
        internal static void RecordPatchInstall(CyviViaDatabase database, int computer_idn, XML.Action action)
        {
            string patchId = string.Empty;
            string uniqueFilename = string.Empty;
            string fullPath = string.Empty;
            long fileSize = 0;
            string productName = string.Empty;
            string companyName = string.Empty;
            string description = string.Empty;
            string version = string.Empty;
            string sha1 = string.Empty;
            string sha256 = string.Empty;
            string md5 = string.Empty;
            string md5New = string.Empty;
            try
            {
                string[] tokens = action.status.Split('|');
                foreach (string param in tokens)
                {
                    // The split limit of 2 keeps any trailing '=' padding inside Base64-encoded
                    // values, for example "PatchId=QQ==" gives the value "QQ==".
                    string[] split = param.Split(new char[1] { '=' }, 2);   // key=value pair
                    string key = split[0];
                    string value = split[1];
                    if (key == "PatchId")
                    {
                        // After decoding, PatchId holds "Vul_ID|PatchFilename", which is split
                        // further down.
                        patchId = App.Base64Decode(value);
                    }
                    else if (key == "ImageName")
                    {
                        fullPath = value;
                    }
                    else if (key == "FileSize")
                    {
                        // If parsing fails, fileSize stays 0 and the row is still inserted.
                        long.TryParse(value, out fileSize);
                    }
                    else if (key == "ProductName")
                    {
                        productName = App.Base64Decode(value);
                    }
                    else if (key == "CompanyName")
                    {
                        companyName = App.Base64Decode(value);
                    }
                    else if (key == "Description")
                    {
                        description = App.Base64Decode(value);
                    }
                    else if (key == "Version")
                    {
                        version = value;
                    }
                    else if (key == "sha1")
                    {
                        sha1 = value;
                    }
                    else if (key == "sha256")
                    {
                        sha256 = value;
                    }
                    else if (key == "md5")
                    {
                        md5 = value;
                    }
                    else if (key == "md5_new")
                    {
                        md5New = value;
                    }
                }

                try
                {
                    // Attempt to get the FileInfo and Application Id's
                    string query_FileInfo = "select FileInfo_Idn, FileName from FileInfo where MD5Hash = ?";
                    // The lookup uses the md5 token; md5_new is only stored, never matched.
                    DataRow row_FileInfo = database.ExecuteRowP(query_FileInfo, md5);
                    int? file_info_idn = null;
                    string app_fileName = null;
                    if (row_FileInfo != null)
                    {
                        file_info_idn = (int)row_FileInfo["FileInfo_Idn"];
                        app_fileName = (string)row_FileInfo["FileName"];
                    }

                    // Figure out what VulId/PatchFilename we have...
                    string[] patchinfo = patchId.Split('|');
                    // The first part is the Vul_ID and the second the patch file name. A decoded
                    // PatchId without '|' makes patchinfo[1] throw, the inner catch logs it, and
                    // no AffectedApps row is inserted.
                    string vul_id = patchinfo[0];
                    string patch_file = patchinfo[1];

                    int? vulnerability_idn = null;
                    string query_Vulnerability = "select Vulnerability_Idn from Vulnerability where Vul_ID = ?";
                    DataRow row_Vulnerability = database.ExecuteRowP(query_Vulnerability, vul_id);
                    if (row_Vulnerability != null)
                    {
                        vulnerability_idn = (int)row_Vulnerability["Vulnerability_Idn"];
                    }

                    // do we know the patch? -- if not, just resturn null, it's not an error...
                    string query_Patch = "SELECT Patch_Idn FROM Patch P JOIN Vulnerability V ON V.Vulnerability_Idn = P.Vulnerability_Idn WHERE P.UniqueFilename = ? AND V.Vul_ID = ?";
                    // If the patch is not known, the lookup simply returns no row; patch_idn stays
                    // null and the row is still recorded.
                    DataRow row_Patch = database.ExecuteRowP(query_Patch, patch_file, vul_id);
                    int? patch_idn = null;
                    if (row_Patch != null)
                    {
                        // If there's a value, set it as the patch id/idn
                        patch_idn = (int)row_Patch["Patch_Idn"];
                    }
 
                    // Insert into AffectedApps
                    database.ExecuteInsertP("AffectedApps",
                        new string[17] {
                            "Computer_Idn",
                            "Vulnerability_Idn",
                            "Vul_ID",
                            "Patch_UniqueFilename",
                            "FileInfo_Idn",
                            "FileName",
                            "ImageName", 
                            "FileSize", 
                            "ProductName", 
                            "CompanyName", 
                            "Description", 
                            "Version", 
                            "sha1", 
                            "sha256", 
                            "md5", 
                            "md5_new", 
                            "PatchIdn" } ,
                        new object[17] { 
                            computer_idn, 
                            vulnerability_idn, 
                            vul_id, 
                            patch_file, 
                            file_info_idn, 
                            app_fileName,
                            fullPath,
                            fileSize,
                            productName,
                            companyName,
                            description,
                            version,
                            sha1,
                            sha256,
                            md5,
                            md5New,
                            patch_idn });
                }
                catch (Exception ex)
                {
                    RollingLog.Log("AppMonitorAction.RecordPatchInstallAction(2): " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("AppMonitorAction.RecordPatchInstallAction(1): " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns true for null or for a row whose columns are all DBNull. A row with no columns
        /// also counts as empty, because All on an empty sequence is true.
        /// </summary>
        public static bool IsEmptyRow(DataRow row) 
        {
            return ((row == null) || (row.ItemArray.All(i => i is DBNull)));
        }

    }
}

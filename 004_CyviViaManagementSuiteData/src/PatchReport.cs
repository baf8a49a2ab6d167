/*
 * Represents one application report tied to a computer and moves it between two record sets. A bad
 * report lives as a PatchIssueReport row, with PatchIssueList rows naming the related patches. A
 * good app lives as a ReportedGoodApps row keyed by md5, linked to PatchesRelatedToGoodApps rows
 * and to the computer through GoodAppsToGoodPatchesToComputers. WriteAsBadPatch and
 * WriteAsGoodPatch each build the other side's rows and then delete their own. IsGoodApp, set by
 * the loaders from the side a row came from, decides which of the two may run. Text values enter
 * formatted SQL through EscapeSql, while the bulk update and delete helpers pass ids as ?
 * parameters.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Linq;
using System.Collections.Generic;
using System.Data;

namespace CyviVia.ManagementSuite.Data
{
    public class PatchReport : DBSaveable
    {
    #region Properties
        
        /// <summary>
        /// Carries no EColumn mark; WriteAsGoodPatch treats it as this report's
        /// PatchIssueReport_Idn when it fetches the report's PatchIssueList rows and when it
        /// deletes those rows and the report.
        /// </summary>
        public int ID { get; set; }

        // DBSaveable ID
        [EColumn]
        public int Computer_Idn { get; set; }

        [EColumn]
        public DateTime ReportDate { get; set; }

        [EColumn]
        public string UserName { get; set; }

        [EColumn]
        public int? Crashed { get; set; }

        [EColumn]
        public string  AppName { get; set; }

        [EColumn]
        public string ImageName { get; set; }

        [EColumn]
        public int?  FileSize { get; set; }

        [EColumn]
        public string ProductName { get; set; }

        [EColumn]
        public string CompanyName { get; set; }
        
        [EColumn]
        public string Description { get; set; }

        [EColumn]
        public string Version { get; set; }

        [EColumn]
        public int? Reason { get; set; }

        [EColumn]
        public string Notes { get; set; }

        [EColumn]
        public string Sha1 { get; set; }

        [EColumn]
        public string Sha256 { get; set; }

        [EColumn]
        public string Md5 { get; set; }

        /// <summary>
        /// WriteAsBadPatch does not use this property; it stores in the PatchAssociated column the
        /// number of related patch rows it found.
        /// </summary>
        [EColumn]
        public int? PatchAssociated { get; set; }

        [EColumn]
        public string DeviceName { get; set; }

        [EColumn]
        public string DeviceIP { get; set; }

        [EColumn]
        public string  Owner{ get; set; }
        
        // db saveable
        public string TableName 
        { 
            get 
            { 
                return "PatchIssueReport"; 
            } 
        }

        public string IDColumnName 
        { 
            get 
            { 
                return "PatchIssueReport_Idn"; 
            } 
        }

        // Processed on Patchweb is whether it's a good patch or a bad patch
        public bool IsGoodApp { get; set; }

    #endregion

    #region Constructors
        
        public PatchReport() { }
        
        /// <summary>
        /// isGood defaults to true, so a report built here is on the good side: WriteAsBadPatch
        /// acts on it and WriteAsGoodPatch returns at once.
        /// </summary>
        public PatchReport(string appName, string deviceName, string deviceIP, string owner, DateTime date, bool isGood = true)
        {
            AppName = appName;
            DeviceName = deviceName;
            DeviceIP = deviceIP;
            Owner = owner;
            ReportDate = date;
            IsGoodApp = isGood;
        }
    #endregion

        /// <summary>
        /// Doubles each apostrophe so the value stays inside the quoted literal it is formatted
        /// into, e.g. O'Neil becomes O''Neil; null passes through as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Moves a good app to the bad side for one vulnerability, and does nothing unless
        /// IsGoodApp is true. It finds the patches linked to this computer, VulId and Md5, inserts
        /// a PatchIssueReport row, and adds one PatchIssueList row per patch under the new report
        /// id. It then deletes the good-side link rows, which must come last because the lookup
        /// reads those same links. IsGoodApp itself is left unchanged.
        /// </summary>
        public void WriteAsBadPatch(string VulId)
        {
            if(IsGoodApp == false)
                return;

            // Joins the link table to both sides, so only patches tied to this computer, this
            // vulnerability and an app with this md5 are returned; Computer_Idn is compared as a
            // quoted literal.
            string VulnApplicationInformationQuery = string.Format("select PatchFilename, PatchIdn, CoreTaskID " +
                " from PatchesRelatedToGoodApps t1 join GoodAppsToGoodPatchesToComputers t2 " +
                " on t1.PatchesRelatedToGoodApps_Idn = t2.PatchesRelatedToGoodApps_Idn join ReportedGoodApps t3 on t3.ReportedGoodApps_Idn = t2.ReportedGoodApps_Idn " +
                " where t2.Computer_Idn = '{0}' and t1.PatchVulId = '{1}' and t3.md5 = '{2}' ", Computer_Idn, EscapeSql(VulId), EscapeSql(Md5));

            DataTable vulnerableApplicationDataTable = DBCache.db.ExecuteDataTable(VulnApplicationInformationQuery);
            // Overwrites any existing Notes, so the inserted report carries
            // DataStrings.MarkedAsFalsePositive.
            Notes = DataStrings.MarkedAsFalsePositive;

            // A null table counts as zero patches; the report is still inserted, with
            // PatchAssociated 0.
            int patchCount = vulnerableApplicationDataTable == null ? 0 : vulnerableApplicationDataTable.Rows.Count;

            // The id returned for the new report row is what ties each PatchIssueList row below to
            // it.
            int bad_id = DBCache.db.ExecuteInsertP("PatchIssueReport", new string[] { "Computer_Idn", "ReportDate", "UserName", "Crashed", "AppName", "ImageName", "FileSize",
                                                                      "ProductName", "CompanyName", "Description", "Version", "sha1", "sha256", "md5", "PatchAssociated", "Reason", "Notes" }, 
                                                                        new object[] { Computer_Idn, ReportDate, UserName, Crashed, AppName, ImageName, FileSize, ProductName, CompanyName, Description, Version,
                                                                                        Sha1, Sha256, Md5, patchCount, Reason, Notes });


            // insert information about patches related to the application
            if (vulnerableApplicationDataTable != null)
            {
                foreach (DataRow vulData in vulnerableApplicationDataTable.Rows)
                {
                    string fileName = vulData.GetString("PatchFilename"); 
                    string patchIdn = vulData.GetString("PatchIdn");
                    string CoreTaskId = vulData.GetString("CoreTaskID");
                    
                    // Each related patch becomes a PatchIssueList row with Impact fixed at 1;
                    // PatchIdn and CoreTaskID are carried over as the strings read from the
                    // lookup.
                    int id = DBCache.db.ExecuteInsertP("PatchIssueList", new string[] { "PatchIssueReport_Idn", "PatchVulId", "PatchFilename", "Impact", "PatchIdn", "CoreTaskID" }, new object[] { bad_id, VulId, fileName, 1, patchIdn, CoreTaskId });

                }
            }

            // Removes only the link rows for this computer whose patch has this VulId and whose
            // app has this md5; the ReportedGoodApps and PatchesRelatedToGoodApps rows themselves
            // stay in place.
            string patchAssociatedDeleteQuery = String.Format("Delete from GoodAppsToGoodPatchesToComputers where Computer_Idn = '{0}' and PatchesRelatedToGoodApps_Idn in (Select PatchesRelatedToGoodApps_Idn from PatchesRelatedToGoodApps where PatchVulId = '{1}') and ReportedGoodApps_Idn in (Select ReportedGoodApps_Idn from ReportedGoodApps where md5 = '{2}')", 
                Computer_Idn, EscapeSql(VulId), EscapeSql(Md5));

            DBCache.db.ExecuteNonQuery(patchAssociatedDeleteQuery);
        }

         /// <summary>
         /// Reverse move for one report, run only when IsGoodApp is false. The patch links come
         /// from each PatchIssueList row's own PatchVulId, so those rows must be read before the
         /// final deletes remove them.
         /// </summary>
         public void WriteAsGoodPatch(string VulId)
        {
            if(IsGoodApp == true)
                return;

            // Find-or-insert by md5: an existing ReportedGoodApps row is reused, so repeated
            // reports of the same binary share one good-app id.
            string queryIfThere = string.Format("Select ReportedGoodApps_Idn from ReportedGoodApps where md5 = '{0}'", EscapeSql(Md5));
            DataRow existingRow = DBCache.db.ExecuteRow(queryIfThere);
            int? goodid = null;
            if(IsEmptyRow(existingRow))
            {
                goodid = DBCache.db.ExecuteInsertP("ReportedGoodApps", new string[] {"FileSize",
                                                                      "ProductName", "CompanyName", "Description", "Version", "sha1", "sha256", "md5" },
                                                                      new object[] {FileSize, ProductName, CompanyName, Description, Version,
                                                                                       Sha1, Sha256, Md5 } );
            }
            else
            {
                goodid = Convert.ToInt32(existingRow["ReportedGoodApps_Idn"]);
            }

            if (goodid == null)
                return;

            //Insert associated patch


            // insert information about patches related to the application
            List<PatchIssueList> patches = PatchIssueList.GetAllByPatchIssueReportId(this.ID);

            // Collects (association id, CoreTaskID) pairs so every patch association exists before
            // any link row is inserted.
            List<Tuple<int, string>> helper = new List<Tuple<int, string>>();

            foreach(var pil in patches)
            {

                // Same find-or-insert for the patch, keyed by vulnerability id plus file name; a
                // newly inserted row also stores PatchIdn.
                string queryPatchAssociación = string.Format("Select PatchesRelatedToGoodApps_Idn from PatchesRelatedToGoodApps where PatchVulId = '{0}' and PatchFileName = '{1}'", EscapeSql(pil.PatchVulId), EscapeSql(pil.PatchFilename));
                DataRow existingPatchAsociation = DBCache.db.ExecuteRow(queryPatchAssociación);

                int patchAssociationInserted;
                if(IsEmptyRow(existingPatchAsociation))
                {
                    patchAssociationInserted = DBCache.db.ExecuteInsertP("PatchesRelatedToGoodApps", new string[] { "PatchVulId", "PatchFilename", "PatchIdn" }, new object[] { pil.PatchVulId, pil.PatchFilename, pil.PatchIdn });
                } 
                else 
                {
                    patchAssociationInserted = Convert.ToInt32(existingPatchAsociation["PatchesRelatedToGoodApps_Idn"]);
                }

                helper.Add(Tuple.Create(patchAssociationInserted, pil.CoreTaskID)); 


                
            }

            // Each link insert runs in its own try, so one failing insert neither stops the others
            // nor skips the deletes that follow.
            foreach(var ts in helper)
            {
                try
                {
                    var goodPatch = DBCache.db.ExecuteInsertP("GoodAppsToGoodPatchesToComputers", new string[] {"ReportedGoodApps_Idn", "PatchesRelatedToGoodApps_Idn" , "Computer_Idn", "ReportDate", "CoreTaskID"}, new object[]{goodid, ts.Item1, Computer_Idn, ReportDate, ts.Item2});
                } catch(Exception e){}
            }
            //Remove Patch Bad
            String deleteBadPatchIssueList = String.Format("Delete from PatchIssueList where PatchIssueReport_Idn = '{0}'", this.ID);
            String deleteBadPatch = String.Format("Delete from PatchIssueReport where PatchIssueReport_Idn = '{0}'", this.ID);

            // PatchIssueList rows go first so none is left pointing at a report id that no longer
            // exists.
            DBCache.db.ExecuteNonQuery(deleteBadPatchIssueList);
            DBCache.db.ExecuteNonQuery(deleteBadPatch);
  
        }
     

        /// <summary>
        /// True for null and for a row whose every field is DBNull, which also covers a row with no
        /// columns; callers use it to tell "no match" apart from a found id.
        /// </summary>
        public static bool IsEmptyRow(DataRow row) 
        {
            if (row == null)
                return true;

            return row.ItemArray.All(i => i is DBNull);
        }

        /// <summary>
        /// The inner joins with Computer and TCP drop reports whose computer has no TCP row and
        /// repeat a report once per TCP row; every result is marked bad.
        /// </summary>
        public static List<PatchReport> GetAllBadReports() 
        {
            var ret = DB.Load<PatchReport>("SELECT P.*, C.DeviceName AS DeviceName, C.PrimaryOwner as Owner, tc.Address as DeviceIP FROM PatchIssueReport P JOIN Computer C ON C.Computer_Idn = P.Computer_Idn join TCP tc on tc.Computer_Idn = C.Computer_Idn");
            foreach(var r in ret)
            {
                r.IsGoodApp = false;
            }
			return ret;
        }

        /// <summary>
        /// Same joins, limited to reports not hidden by DeleteAndMarkAsComplete, with a null
        /// DisplayUI counted as shown; IsGoodApp is not set here.
        /// </summary>
        public static List<PatchReport> GetAllDisplayUI()
        {
            return DB.Load<PatchReport>("SELECT P.*, C.DeviceName AS DeviceName, C.PrimaryOwner as Owner, tc.Address as DeviceIP  FROM PatchIssueReport P JOIN Computer C ON C.Computer_Idn = P.Computer_Idn join TCP tc on tc.Computer_Idn = C.Computer_Idn WHERE DisplayUI = 1 OR DisplayUI IS NULL");
        }

        /// <summary>
        /// Hides rather than deletes: sets DisplayUI to 0 for the given report ids. Returns false
        /// for an empty list, when no row changes, or on any exception.
        /// </summary>
        public static bool DeleteAndMarkAsComplete(System.Collections.ArrayList brokenApps)
        {
			try
			{
				if (brokenApps.Count <= 0)
					return false;
				// One ? per id, e.g. three ids give "? ,? ,?", matched in order by the values
				// passed to the call.
				string placeholders = String.Join(" ,", brokenApps.ToArray().Select(app => "?"));
				string query = @"UPDATE dbo.PatchIssueReport SET DisplayUI = 0 WHERE PatchIssueReport_Idn IN (" + placeholders + ")";
				var result = DBCache.db.ExecuteNonQueryP_RowsAffected(query, brokenApps.ToArray());
				return result > 0;
			}
			catch (Exception e) { return false; }
        }

        /// <summary>
        /// Deletes the PatchIssueReport rows with the given ids, returning false in the same cases
        /// as DeleteAndMarkAsComplete: an empty list, no affected rows, or an exception.
        /// </summary>
        public static bool DeleteAndMarkAsFalsePositive(System.Collections.ArrayList brokenApps)
        {
			try
			{
				if (brokenApps.Count <= 0)
					return false;
				string placeholders = String.Join(" ,", brokenApps.ToArray().Select(app => "?"));
				string query = @"DELETE FROM dbo.PatchIssueReport WHERE PatchIssueReport_Idn IN (" + placeholders + ")";
				var result = DBCache.db.ExecuteNonQueryP_RowsAffected(query, brokenApps.ToArray());
				return result > 0;
			}
			catch (Exception e) { return false; }
        }

        /// <summary>
        /// Nothing to do after loading; the loaders set IsGoodApp themselves.
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        /// <summary>
        /// Selects reports that have at least one PatchIssueList row for this vulnerability. The IN
        /// subquery keeps a report that lists it twice from appearing twice, apart from one copy
        /// per TCP row. Every result is marked bad.
        /// </summary>
        public static List<PatchReport> GetAllBadReportsByVulID(string vulID)
        {
            string query = string.Format("SELECT P.*, C.DeviceName AS DeviceName , tc.AddRess AS DeviceIP,  C.PrimaryOwner as Owner FROM PatchIssueReport P JOIN Computer C ON C.Computer_Idn = P.Computer_Idn join TCP tc on C.Computer_Idn = tc.Computer_Idn WHERE P.PatchIssueReport_Idn IN(SELECT PatchIssueReport_Idn FROM PatchIssueList  WHERE PatchVulId = '{0}')", EscapeSql(vulID));
            var ret =  DB.Load<PatchReport>(query);
            foreach(var r in ret)
            {
                r.IsGoodApp = false;
            }
            return ret;
        }

        /// <summary>
        /// Builds report objects from the good-side tables by aliasing each column to a property
        /// name; UserName, AppName, ImageName and Notes come back as empty strings. Each result is
        /// one computer-app-patch link for this vulnerability, marked good.
        /// </summary>
        public static List<PatchReport> GetAllGoodReportsByVulID(string vulID)
        {
            string query = String.Format("Select t3.DeviceName 'DeviceName', t2.ProductName 'ProductName', t1.ReportDate 'ReportDate', t3.PrimaryOwner 'Owner', t5.Address 'DeviceIP', t1.Computer_idn 'Computer_Idn',  '' 'UserName' , '' 'AppName', '' 'ImageName', t2.FileSize 'FileSize', t2.CompanyName        'CompanyName', t2.Description 'Description', t2.Version 'Version', t2.Sha1 'Sha1',t2.sha256 'Sha256',t2.md5 'Md5', '' 'Notes' from GoodAppsToGoodPatchesToComputers t1 join ReportedGoodApps t2 on t1.ReportedGoodApps_Idn = t2.ReportedGoodApps_Idn join Computer t3 on t1.Computer_Idn = t3.Computer_Idn  join PatchesRelatedToGoodApps t4 on t1.PatchesRelatedToGoodApps_Idn = t4.PatchesRelatedToGoodApps_Idn join TCP t5 on t5.Computer_Idn = t3.Computer_Idn where t4.PatchVulId = '{0}'", EscapeSql(vulID));
            var ret =  DB.Load<PatchReport>(query);
            foreach(var r in ret)
            {
                r.IsGoodApp = true;
            }
            return ret;
        }
    }
}

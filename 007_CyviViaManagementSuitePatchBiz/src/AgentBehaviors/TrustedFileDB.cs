/*
 * Keeps the trusted-file database file of each list on disk in step with the database, and builds
 * one shared reputation database. A list counts as stale when its .db or .db.zip file is missing
 * or older than the list's LastSavedDate. GetOutOfDateTrustedFileListIdns screens every type-15
 * row using only three columns. WriteRemoteDBFilesThatAreOutOfDate then loads and rewrites just
 * the stale lists. BuildDefaultRemoteDotDB separately gathers strongly rated FileInfo rows into
 * ReputationGood.db and records the build time only after a successful write.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class TrustedFileDB
    {
        public static string GetRemoteDBName(TrustedFileList list)
        {
            string strPath = Path.GetDirectoryName(list.FilePath);
            // For example, if the list's folder is F, its Prefix is P and its Guid is G, the name
            // is F\P_G.db. The zip checked below is this name plus ".zip".
            string @out = string.Format(@"{0}\{1}_{2}.db", strPath, list.Prefix, list.Guid);
            return @out;
        }

        private static bool IsRemoteDBOutOfDate(TrustedFileList list)
        {
            string strFilename = GetRemoteDBName(list);
            DateTime lastModified = DateTime.MinValue;
            // Check if the remote.db has been saved for this file
            if (!File.Exists(strFilename))
            {
                // Trust file list does not exist, out of date.
                return true;
            }

            // A missing db.zip file also means out of date
            if (!File.Exists(strFilename + ".zip"))
            {
                return true;
            }

            lastModified = File.GetLastWriteTime(strFilename);
            // Only a strictly later LastSavedDate means stale, so a file stamped at exactly that
            // time counts as current. Both files must pass, so a fresh .db with an older .zip is
            // still reported stale.
            if (list.LastSavedDate > lastModified)
            {
                // Trust file which exists write timestamp is earlier that the dateTime on the server, out of date.
                return true;
            }

            lastModified = File.GetLastWriteTime(strFilename + ".zip");
            if (list.LastSavedDate > lastModified)
            {
                // Zip file exists and write timestamp is earlier that the dateTime on the server, out of date.
                return true;
            }

            return false;
        }

        public static List<Int32> GetOutOfDateTrustedFileListIdns()
        {
            List<int> outOfDateTrustedFileListIdns = new List<int>();
            // Reads only the id, Guid and LastSavedDate of each type-15 behavior, so the staleness
            // check needs no full load of any list.
            System.Data.DataTable trustedFileListIds = ((CyviVia.ManagementSuite.Database.Database)DBCache.db).ExecuteDataTable("Select AgentBehavior_Idn, Guid, LastSavedDate from AgentBehavior where BehaviorType = " + 15);
            foreach (System.Data.DataRow idRow in trustedFileListIds.Rows)
            {
                TrustedFileList trustedFileList = new TrustedFileList() { Guid = idRow.GetString("Guid"), ID = idRow.GetInt("AgentBehavior_Idn"), LastSavedDate = idRow.GetDateTime("LastSavedDate")};
                bool isOutOfDate = IsRemoteDBOutOfDate(trustedFileList);
                if (isOutOfDate)
                {
                    outOfDateTrustedFileListIdns.Add(trustedFileList.ID);
                }
            }
            return outOfDateTrustedFileListIdns;
        }

        public static void WriteRemoteDB(TrustedFileList list)
        {
            PcPassDb pcPass = new PcPassDb();

            string strFilename = GetRemoteDBName(list);
            // This call must come first. WriteToRemoteDotDb reads list._files, which
            // CopyDictionaryToList rebuilds from the hash dictionary and the wildcard list.
            // Without it, entries held only in the dictionary would be missing from the written
            // file.
            list.CopyDictionaryToList();
            pcPass.WriteToRemoteDotDb(strFilename, list._files, list.LastSavedDate);
        }

        public static void WriteRemoteDBIfOutOfDate(TrustedFileList list)
        {
            if (IsRemoteDBOutOfDate(list))
            {
                WriteRemoteDB(list);
            }
        }

        public static void WriteRemoteDBFilesThatAreOutOfDate()
        {
            List<Int32> outOfDateIds = GetOutOfDateTrustedFileListIdns();
            foreach (Int32 trustedFileListIdn in outOfDateIds)
            {
                TrustedFileList trustedFileList = (TrustedFileList)TrustedFileList.LoadFromDB(typeof(TrustedFileList), trustedFileListIdn);
                WriteRemoteDB(trustedFileList);
            }
        }

        public static string ReputationGoodDBPath
        {
            get
            {
                return Path.Combine(DB.LDLogonPath, @"AgentBehaviors\ReputationGood.db");
            }
        }

        public static void BuildDefaultRemoteDotDB(bool force)
        {
            ProgressEvent.TriggerEvent(ProgressEventTypes.ProgressSecondaryText, PBResources.Event_BuildingReputationGoodDb);
            DateTime nextBuildTime = ((CyviVia.ManagementSuite.Database.Database)DBCache.db).GetDate();
            // When an override value is present, it replaces CyviViaTrustValue, and only values
            // above 9 or below -9 qualify. For example, an override of NULL with CyviViaTrustValue
            // 10 is taken, but an override of 5 with CyviViaTrustValue 20 is not. Sorting by
            // SHA1Hash and then MD5Hash puts duplicate rows next to each other.
            List<DBFileInfo> whereMeetsCriteria = DB.Load<DBFileInfo>(" SELECT *, 0 as NumComputers, 0 as NumTrustLists FROM FileInfo WHERE " +
                    " ( ((OverrideTrustValue is NULL AND CyviViaTrustValue > 9) OR OverrideTrustValue > 9) OR " +
                    "   ((OverrideTrustValue is NULL AND CyviViaTrustValue < -9) OR OverrideTrustValue < -9) ) " +
                    " AND ((SHA1Hash is not NULL and SHA1Hash <> '') OR (MD5Hash is not NULL AND MD5Hash <> '')) " +      // Note:  This is our way of insuring we don't get duplicates
                    " ORDER BY SHA1Hash, MD5Hash", DBLoadSaveLevel.All);

            // Holds the last accepted hash. Only the previous row is compared, so removing
            // duplicates depends on the ORDER BY above.
            string sortedHash = "";

            List<TrustedFile> goodFiles = new List<TrustedFile>();

            foreach (DBFileInfo fileInfo in whereMeetsCriteria)
            {
                // SHA1 identifies the row when present, and MD5 otherwise. For example, of two
                // consecutive rows with the same SHA1, the first is kept and sets sortedHash, and
                // the second matches and is skipped.
                if (!String.IsNullOrEmpty(fileInfo.SHA1Hash))
                {
                    if (fileInfo.SHA1Hash == sortedHash)
                    {
                        continue;
                    }
                    sortedHash = fileInfo.SHA1Hash;
                }
                else if (!String.IsNullOrEmpty(fileInfo.MD5Hash))
                {
                    if (fileInfo.MD5Hash == sortedHash)
                    {
                        continue;
                    }
                    sortedHash = fileInfo.MD5Hash;
                }
                else
                {
                    continue;
                }


                TrustedFile tf = new TrustedFile(fileInfo);
                // A positive reputation allows execution. Zero or a negative value gives
                // FileRights.None, so distrusted files are written to the same database.
                if (fileInfo.Reputation > 0)
                {
                    tf.Rights = FileRights.AllowExecution;
                }
                else
                {
                    tf.Rights = FileRights.None;
                }

                // Update the date we said that we've built it
                //would also have gotten blacklist but all known blacklist definitions are receipt based, this code runs off of FileInfo
                
                tf.TrustDate = nextBuildTime;

                goodFiles.Add(tf);
            }

            string filePath = ReputationGoodDBPath;
            PcPassDb pcPass = new PcPassDb();

            // If the write fails, LastBuiltReputationGoodDb keeps its previous value.
            if (pcPass.WriteToRemoteDotDb(filePath, goodFiles))
            {
                // Update the last built reputation good date
                ProgressEvent.TriggerEvent(ProgressEventTypes.Text_Progress, PBResources.Event_ReputationGoodDbUpdated);
                PatchSettings.SetDateValue("LastBuiltReputationGoodDb", nextBuildTime);
            }
        }
    }
}

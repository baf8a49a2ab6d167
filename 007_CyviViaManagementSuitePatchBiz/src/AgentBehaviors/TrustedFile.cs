/*
 * Represents one file entry in an agent behavior's trust list by joining a TrustedFileInfo row
 * (rights, lock flag, description, trust date) to a shared FileInfo row (name, size, version,
 * hashes, trust values). Objects are filled by Initialize from joined query rows, from a
 * DBFileInfo record, or by ID through FindRow, and GetTrustedFiles lists those for one behavior,
 * optionally filtered by hash. Save inserts a TrustedFileInfo row, or goes to Update once
 * TrustedFileInfoID is positive. Both first resolve FileInfoID through GetFileInfoID, which finds
 * a FileInfo row by hash, then by name, size and version, and creates one otherwise. Changed is
 * set by rights edits and cleared after a successful fill or save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using DB = CyviVia.ManagementSuite.Database.DBCache;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class TrustedFile
    {
        /// <summary>
        /// Serialized file identity. Save and GetFileInfoID use it to find or create the matching
        /// FileInfo row.
        /// </summary>
        public FileDetails Details = new FileDetails();

        /// <summary>
        /// Starts true, so a newly built object counts as unsaved until Initialize, Save or Update
        /// succeeds.
        /// </summary>
        [XmlIgnore]
        public bool Changed = true;

        /// <summary>
        /// -1 means no TrustedFileInfo row yet. Save inserts while this is not positive and updates
        /// once it is.
        /// </summary>
        [XmlIgnore]
        public int TrustedFileInfoID = -1;
        /// <summary>
        /// Null until read from a row or resolved by GetFileInfoID. Save and Update treat null or
        /// non-positive as unresolved.
        /// </summary>
        [XmlIgnore]
        public int? FileInfoID;
        [XmlIgnore]
        public int AgentBehaviorID = -1;

        /// <summary>
        /// A flags value. Rights are added and removed bitwise, so several can be held at once.
        /// </summary>
        public FileRights Rights = FileRights.AllowExecution;
        public bool LockFileRights;

        /// <summary>
        /// Stays MinValue until a rights change stamps it or a row with a readable date is loaded.
        /// </summary>
        public DateTime TrustDate = System.DateTime.MinValue;
        public string Description = "";

        public int? CyviViaTrustValue;
        public int? OverrideTrustValue;

        /// <summary>
        /// Example: OverrideTrustValue -5 with CyviViaTrustValue 20 gives -5, which maps to
        /// Untrusted, while override null with CyviVia 20 gives Trusted.
        /// </summary>
        public TrustValueEnum Trusted
        {
            get
            {
                int val=0;

                // An override trust value wins over the CyviVia value; with neither set the value
                // is 0, which maps to Undecided.
                if (OverrideTrustValue.HasValue)
                    val = OverrideTrustValue.Value;
                else if (CyviViaTrustValue.HasValue)
                    val = CyviViaTrustValue.Value;

                return TrustedFileHelper.IntToTrustValueEnum(val);
            }
        }

        /// <summary>
        /// Filled only from query results or a DBFileInfo. Save and Update never write these counts
        /// back.
        /// </summary>
        [XmlIgnore]
        public int NumComputers;
        [XmlIgnore]
        public int NumTrustLists;


        public TrustedFile()
        {
        }

        /// <summary>
        /// Copies only FileInfo fields. AgentBehaviorID and TrustedFileInfoID stay -1, so a later
        /// Save inserts a new row, and a positive rec.ID lets it skip the FileInfo lookup.
        /// </summary>
        public TrustedFile(DBFileInfo rec)
        {
            Details.Name = rec.FileName;
            Details.Size = rec.FileSize;
            Details.ProductName = rec.Title;
            Details.CompanyName = rec.Vendor;
            Details.Version = rec.Version;
            Details.MD5Hash = rec.MD5Hash;
            Details.SHA1Hash = rec.SHA1Hash;
            Details.SHA256Hash = rec.ShA256Hash;
            CyviViaTrustValue = rec.CyviViaTrustValue;
            OverrideTrustValue = rec.OverrideTrustValue;
            NumComputers = rec.NumComputers;
            NumTrustLists = rec.NumTrustLists;
            FileInfoID = rec.ID;
        }

        public TrustedFile(DataRow row)
        {
            // Unlike Initialize, which reports failure as false, this constructor turns a failed
            // fill into an exception.
            if (!Initialize(row))
                throw new Exception("TrustedFile constructor for DataRow cannot fill record for " + row);
        }

        public TrustedFile(int id)
        {
            // FindRow's row goes straight to Initialize, whose null check makes an unknown id fail
            // here with an exception.
            bool nondefault = Initialize(this.FindRow(id));
            if (!nondefault)
                throw new Exception("TrustedFile constructor cannot fill record for id " + id);
        }

        /// <summary>
        /// Every TrustedFileInfo column through the tfi alias, which the joined queries below rely
        /// on.
        /// </summary>
        public static string ColumnsToGet
        {
            get { return "tfi.*"; }
        }

        public string FileName
        {
            get
            {
                return Details.Name;
            }
        }


        public bool HasRight(FileRights right)
        {
            // True only when every bit of right is set. With Rights A|B, asking for A|C gives
            // false.
            bool hasRight = (right & this.Rights) == right;
            return hasRight;
        }

        public void AddRight(FileRights right)
        {
            // Changed and TrustDate move only when some requested bit was missing, so re-adding
            // held rights is a no-op.
            if (!HasRight(right))
            {
                this.Changed = true;
                this.Rights |= right;
                this.TrustDate = DateTime.Now;
            }
        }

        public void RemoveRight(FileRights right)
        {
            // Removal happens only when all requested bits are held. A combined flag that is only
            // partly held is left untouched.
            if (HasRight(right))
            {
                this.Changed = true;
                this.Rights &= ~right; // Bitwise NOT
                this.TrustDate = DateTime.Now;
            }
        }


        /// <summary>
        /// Counts the distinct trust lists that reference each item's FileInfo and writes the count
        /// into NumTrustLists. items must be non-empty and every FileInfoID must be set, because
        /// both are read with no check. Ids go out in parameterized IN batches of at most 100. For
        /// example, 250 items make queries of 100, 100 and 50, and the last batch is flushed when
        /// the loop reaches the final item. If two items in one batch share a FileInfoID, only the
        /// later one is updated.
        /// </summary>
        static public void UpdateNumTrustLists(List<TrustedFile> items)
        {
            StringBuilder sb = new StringBuilder();
            Dictionary<int, TrustedFile> tfdic = new Dictionary<int, TrustedFile>();
            List<object> ids = new List<object>();
            int counter = 0;
            TrustedFile maxItem = items[items.Count-1];

            foreach(TrustedFile tf in items)
            {
                tfdic[tf.FileInfoID.Value] = tf;
                sb.Append("?,");
                ids.Add(tf.FileInfoID.Value);
                if (++counter >= 100 || tf == maxItem)
                {
                    // The left outer join keeps FileInfo rows that no list references, so such
                    // items get a count of 0 rather than keeping their old value.
                    string sql = "select fi.FileInfo_Idn, count(distinct (trustedfileinfo_idn)) as NumLists from FileInfo fi left outer join TrustedFileInfo tfi on tfi.FileInfo_Idn = fi.FileInfo_Idn where fi.FileInfo_Idn in (" + sb.ToString().TrimEnd(new char[] { ',' }) + ") group by fi.FileInfo_Idn";

                    DataTable dt = DB.db.ExecuteDataTableP(sql, ids.ToArray());

                    foreach (DataRow dr in dt.Rows)
                    {
                        TrustedFile match;
                        if (tfdic.TryGetValue(dr.GetInt("FileInfo_Idn"), out match))
                        {                            
                            match.NumTrustLists = dr.GetInt("NumLists");
                        }
                    }
                    // Resets the batch so the next query carries only the next ids.
                    sb.Clear();
                    ids.Clear();
                    counter = 0;
                    tfdic.Clear();
                }
            }

        }

        /// <summary>
        /// Returns null for a non-positive behavior id without querying. Otherwise it joins each
        /// trust-list row to its FileInfo, aliasing FileInfo columns with FI_ for Initialize, and
        /// adds subquery counts of distinct computers with an instance and of referencing trust
        /// lists.
        /// </summary>
        static private DataTable GetTrustedFilesDataTable(int agentBehaviorID, string hash=null)
        {
            if (0 >= agentBehaviorID)
                return null;

            CyviViaDatabase db = DB.db;


            ArrayList parms = new ArrayList();
            parms.Add(agentBehaviorID);
            string sql =
                "SELECT " +
                ColumnsToGet +
                ", fi.FileName as FI_FileName, fi.FileSize as FI_FileSize, fi.Version as FI_Version, fi.Vendor as FI_CompanyName, fi.Title as FI_ProductName," +
                "fi.MD5Hash as FI_MD5Hash, fi.SHA1Hash as FI_SHA1Hash, fi.SHA256Hash as FI_SHA256Hash, fi.CyviViaTrustValue, fi.OverrideTrustValue,\r\n" +
                "(select count(distinct (fii.Computer_Idn)) from FileInfoInstance fii where fii.FileInfo_Idn = fi.FileInfo_Idn) as NumComputers,\r\n" +
                "(select count(trustedfileinfo_idn) from trustedFileInfo tfi where tfi.FileInfo_Idn = fi.FileInfo_Idn) as NumTrustLists\r\n" +
                "FROM TrustedFileInfo tfi, FileInfo fi WHERE fi.FileInfo_Idn = tfi.FileInfo_Idn AND tfi.AgentBehavior_Idn = ?";

            if (!string.IsNullOrEmpty(hash))
            {
                // The same hash is bound three times, so the caller need not know whether it is
                // MD5, SHA1 or SHA256.
                sql += " AND (fi.MD5Hash = ? OR fi.SHA1Hash = ? OR fi.SHA256Hash = ?)";

                parms.Add(hash);
                parms.Add(hash);
                parms.Add(hash);
            }

            return db.ExecuteDataTableP(sql, parms.ToArray());
        }

        /// <summary>
        /// Gives an empty list for a non-positive behavior id. A row that Initialize cannot fill
        /// makes the constructor throw, which aborts the whole list.
        /// </summary>
        static public List<TrustedFile> GetTrustedFiles(int agentBehaviorID, string hash=null)
        {
            List<TrustedFile> theList = new List<TrustedFile>();

            DataTable dt = GetTrustedFilesDataTable(agentBehaviorID, hash);

            if(dt==null)
                return theList;


            foreach(DataRow dr in dt.Rows)
            {
                TrustedFile tf = new TrustedFile(dr);
                theList.Add(tf);
            }

            return theList;
        }


        /// <summary>
        /// Uses the shared DB.db connection.
        /// </summary>
        public bool Save()
        {
            return Save(DB.db);
        }

        /// <summary>
        /// Candidates must match the name and size, and the version too when the local version is
        /// non-empty, with name and version compared case-insensitively. A candidate is skipped
        /// only when it and this object both have a valid hash of one kind and the two differ,
        /// ignoring case. A hash missing on either side never rules a candidate out. Example: if
        /// the local SHA1 is valid, the candidate has none, and the MD5 values match, that
        /// candidate is returned. The first candidate that survives wins.
        /// </summary>
        private DBFileInfo GetMatchingFileInfoByNameSizeVersion()
        {
            ArrayList p = new ArrayList();
            string filter = "lower(filename) = lower(?) AND FileSize = ?";

            p.Add(this.Details.Name);
            p.Add(this.Details.Size);

            if (!string.IsNullOrEmpty(this.Details.Version))
            {
                filter += " And lower(Version) = lower(?)";
                p.Add(this.Details.Version);
            }


            string sql = "Select * from FileInfo where " + filter;
            List<DBFileInfo> dbInfos = CyviVia.ManagementSuite.Data.DB.Load<DBFileInfo>(sql, DBLoadSaveLevel.All, p.ToArray());

            bool compareSHA1 = this.Details.HasValidSHA1Hash;
            bool compareSHA256 = this.Details.HasValidSHA256Hash;
            bool compareMD5 = this.Details.HasValidMD5Hash;

            foreach(DBFileInfo fi in dbInfos)
            {
                if (compareSHA1 && fi.HasValidSHA1Hash && String.Compare(fi.SHA1Hash, this.Details.SHA1Hash, true)!=0)
                    continue;
                if (compareMD5 && fi.HasValidMD5Hash && String.Compare(fi.MD5Hash, this.Details.MD5Hash, true)!=0)
                    continue;
                if (compareSHA256 && fi.HasValidSHA256Hash && String.Compare(fi.ShA256Hash, this.Details.SHA256Hash, true)!=0)
                    continue;
                return fi;
            }
            

            return null;
        }

        /// <summary>
        /// Looks up by one hash only, chosen in the order SHA1, then MD5, then SHA256. Returns the
        /// first match, or null when no hash is valid or nothing matches.
        /// </summary>
        public DBFileInfo GetMatchingFileInfoByHash()
        {
            ArrayList p = new ArrayList();
            string filter;

            if (this.Details.HasValidSHA1Hash)
            {
                filter = "SHA1Hash = ?";
                p.Add(this.Details.SHA1Hash);
            }
            else if (this.Details.HasValidMD5Hash)
            {
                filter = "MD5Hash = ?";
                p.Add(this.Details.MD5Hash);
            }
            else if (this.Details.HasValidSHA256Hash)
            {
                filter = "SHA256Hash = ?";
                p.Add(this.Details.SHA256Hash);
            }
            else
                return null;

            string sql = "Select * from FileInfo where " + filter;
            List<DBFileInfo> dbInfos = CyviVia.ManagementSuite.Data.DB.Load<DBFileInfo>(sql, DBLoadSaveLevel.All, p.ToArray());

            if (dbInfos.Count > 0)
                return dbInfos[0];

            return null;
        }

        /// <summary>
        /// Resolves the FileInfo row id and caches it in FileInfoID. A positive id is returned
        /// without a query.
        /// </summary>
        public int GetFileInfoID(CyviViaDatabase database)
        {
            // When FileInfoID is null this comparison is false in C#, so the lookup runs.
            if (this.FileInfoID > 0)
                return this.FileInfoID.Value;

            //First see if there is a matching record
            DBFileInfo dbInfo = GetMatchingFileInfoByHash();
            if (dbInfo != null)
            {
                //set the fileInfoid and return it
                FileInfoID = dbInfo.ID;
                // A hash match takes on this object's trust values, nulls included, overwriting
                // those stored on the shared row before it is saved.
                dbInfo.CyviViaTrustValue = CyviViaTrustValue;
                dbInfo.OverrideTrustValue = OverrideTrustValue;
                CyviVia.ManagementSuite.Data.DB.Save(dbInfo);
                return dbInfo.ID;
            }

            //ok, no match found by hashing, see if we can find one by name,size,version
            dbInfo = GetMatchingFileInfoByNameSizeVersion();

            bool changed = false;

            if(dbInfo==null)
            {
                dbInfo = new DBFileInfo() { FileName = Details.Name, FileSize = Details.Size, Title = Details.ProductName, Vendor = Details.CompanyName, Version = Details.Version,
                    CyviViaTrustValue = this.CyviViaTrustValue,
                    OverrideTrustValue = this.OverrideTrustValue
                };
                changed = true;
            }

            // Each valid local hash overwrites the stored one and forces a save, even when the
            // value is the same.
            if (Details.HasValidSHA1Hash)
            {
                dbInfo.SHA1Hash = Details.SHA1Hash;
                changed = true;
            }

            if (Details.HasValidSHA256Hash)
            {
                dbInfo.ShA256Hash = Details.SHA256Hash;
                changed = true;
            }

            if (Details.HasValidMD5Hash)
            {
                dbInfo.MD5Hash = Details.MD5Hash;
                changed = true;
            }

            if(changed)
                CyviVia.ManagementSuite.Data.DB.Save(dbInfo);

            // Returns the ID the record holds after any save.
            FileInfoID = dbInfo.ID;

            return dbInfo.ID;
        }

        /// <summary>
        /// Any exception is logged with the row's field values and reported as false. Changed is
        /// then left as it was.
        /// </summary>
        public bool Save(CyviViaDatabase database)
        {
            try
            {
                if (this.TrustedFileInfoID > 0)
                {
                    // Existing rows go through Update(), which uses DB.db rather than the database
                    // passed in here.
                    return Update();
                }

                // The HasValue test covers null, since comparing null with 0 is false.
                if(this.FileInfoID <= 0 ||  !this.FileInfoID.HasValue)
                {
                    this.FileInfoID = GetFileInfoID(database);
                }

                if (this.FileInfoID <= 0)
                {
                    return false;
                }


                // LockFileRights is stored as 1 or 0. The insert's return value becomes
                // TrustedFileInfoID, so a later Save with a positive value goes to Update.
                this.TrustedFileInfoID = database.ExecuteInsertP("TrustedFileInfo",
                        new string[] { "AgentBehavior_Idn", "FileInfo_Idn", "FileRights", "LockFileRights", "Description", "TrustDate" },
                            new object[] { this.AgentBehaviorID, this.FileInfoID, this.Rights, this.LockFileRights ? 1 : 0, this.Description, this.TrustDate });
 

                this.Changed = false;
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("TrustedFile.Save: " + ex);
                RollingLog.Log("***** ***** AgentBehaviorID: {0}, FileInfoID: {1}, Rights: {2}, LockFileRights: {3}, Description: {4}, TrustDate: {5}", 
                    this.AgentBehaviorID, this.FileInfoID, this.Rights, this.LockFileRights, this.Description, this.TrustDate);
                return false;
            }

        }

        public bool Update()
        {
            return Update(DB.db);
        }

        

        /// <summary>
        /// Rewrites every column of the row identified by TrustedFileInfoID, first resolving
        /// FileInfoID if it is missing. Errors are logged and returned as false.
        /// </summary>
        public bool Update(CyviViaDatabase database)
        {
            try
            {
                if (this.FileInfoID <= 0 || !this.FileInfoID.HasValue)
                {
                    this.FileInfoID = GetFileInfoID(database);
                    if(this.FileInfoID<=0)
                        return false;
                }

                database.ExecuteUpdateP("TrustedFileInfo",
                        new string[] { "AgentBehavior_Idn", "FileInfo_Idn", "FileRights", "LockFileRights", "Description", "TrustDate" },
                            new object[] { this.AgentBehaviorID, this.FileInfoID, this.Rights, this.LockFileRights ? 1 : 0, this.Description, this.TrustDate }, this.TrustedFileInfoID);
               
                this.Changed = false;
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("TrustedFile.Save: " + ex);
                return false;
            }
        }


        /// <summary>
        /// Selects the same columns as GetTrustedFilesDataTable so that Initialize can read the FI_
        /// fields. The int id is formatted into the SQL text rather than bound as a parameter.
        /// </summary>
        protected DataRow FindRow(int idn)
        {
            CyviViaDatabase db = DB.db;

            DataRow row = db.ExecuteRow(string.Format("SELECT " + TrustedFile.ColumnsToGet +
                ", fi.FileName as FI_FileName, fi.FileSize as FI_FileSize, fi.Version as FI_Version, fi.Vendor as FI_CompanyName, fi.Title as FI_ProductName," +
                "fi.MD5Hash as FI_MD5Hash, fi.SHA1Hash as FI_SHA1Hash, fi.SHA256Hash as FI_SHA256Hash, fi.CyviViaTrustValue, fi.OverrideTrustValue,\r\n" +
                "(select count(distinct (fii.Computer_Idn)) from FileInfoInstance fii where fii.FileInfo_Idn = fi.FileInfo_Idn) as NumComputers,\r\n" +
                "(select count(trustedfileinfo_idn) from trustedFileInfo tfi where tfi.FileInfo_Idn = fi.FileInfo_Idn) as NumTrustLists\r\n" +
                "FROM TrustedFileInfo tfi, FileInfo fi WHERE fi.FileInfo_Idn = tfi.FileInfo_Idn AND tfi.TrustedFileInfo_Idn = {0}", idn));
            return row;
        }

        /// <summary>
        /// Returns false rather than throwing when the row is null or a column is missing or
        /// malformed. Changed is cleared only on success. The FI_ columns exist only in the joined
        /// queries of GetTrustedFilesDataTable and FindRow.
        /// </summary>
        public virtual bool Initialize(DataRow row)
        {
            try
            {
                if (row == null)
                    return false;

                // A missing or null required column throws here, and the catch below turns that
                // into false. Fields assigned before the failure keep their new values.
                AgentBehaviorID = Convert.ToInt32(row["AgentBehavior_Idn"]);
                TrustedFileInfoID = Convert.ToInt32(row["TrustedFileInfo_Idn"]);

                CyviViaTrustValue = row.GetIntNullable("CyviViaTrustValue");
                OverrideTrustValue = row.GetIntNullable("OverrideTrustValue");
                NumComputers = row.GetInt("NumComputers");
                NumTrustLists = row.GetInt("NumTrustLists");

                if (row["FileInfo_Idn"] != DBNull.Value)
                {
                    FileInfoID = Convert.ToInt32(row["FileInfo_Idn"]);
                }


                Details.Name = GlobalBiz.GetOptionalRowStringValue(row, "FI_FileName");
                // A null size throws, which fails the whole fill.
                Details.Size = Convert.ToInt64(row["FI_FileSize"]);
                Details.Version = GlobalBiz.GetOptionalRowStringValue(row, "FI_Version");
                // Null hashes are skipped, so any hash already in Details is kept.
                if (row["FI_MD5Hash"] != DBNull.Value)
                    Details.MD5Hash = GlobalBiz.GetOptionalRowStringValue(row, "FI_MD5Hash");
                if (row["FI_SHA1Hash"] != DBNull.Value)
                    Details.SHA1Hash = GlobalBiz.GetOptionalRowStringValue(row, "FI_SHA1Hash");
                if (row["FI_SHA256Hash"] != DBNull.Value)
                    Details.SHA256Hash = GlobalBiz.GetOptionalRowStringValue(row, "FI_SHA256Hash");
                Details.CompanyName = row.GetString("FI_CompanyName");
                Details.ProductName = row.GetString("FI_ProductName");
                
                Rights = (FileRights) Convert.ToInt32(row["FileRights"]);

                // Only a stored 1 counts as locked. Any other number reads as unlocked.
                LockFileRights = Convert.ToInt32(row["LockFileRights"]) == 1;
                Description = GlobalBiz.GetOptionalRowStringValue(row, "Description");

                if (row["TrustDate"] != DBNull.Value)
                {
                    try
                    {
                        // An unreadable date falls back to MinValue instead of failing the fill. A
                        // null date leaves TrustDate unchanged.
                        TrustDate = Convert.ToDateTime(row["TrustDate"]);
                    }
                    catch
                    {
                        TrustDate = DateTime.MinValue;
                    }
                }

                Changed = false;
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("TrustedFileInfo.Fill Exception: " + ex);
                return false;
            }
        }



        /// <summary>
        /// A non-positive id has no row, so it counts as removed without touching the database.
        /// </summary>
        static public bool Remove(int idn)
        {
            if(idn<=0)
                return true;

            try
            {
                DB.db.ExecuteNonQueryP("DELETE TrustedFileInfo WHERE TrustedFileInfo_Idn = ?", idn);
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("TrustedFile.Remove: " + ex);
                return false;
            }
        }

        public bool Remove()
        {
            return Remove(this.TrustedFileInfoID);
        }

        /// <summary>
        /// Deletes every trust-list row of the behavior. Failures are only logged, so callers
        /// cannot tell whether the delete succeeded.
        /// </summary>
        static public void Purge(int agentBehaviorID)
        {
            try
            {
                CyviViaDatabase db = null;
                    db = DB.db;
                RollingLog.Log("Deleting all TrustedFileInfo records for AgentBehavior_Idn: {0}", agentBehaviorID);
                db.ExecuteNonQueryP("DELETE FROM TrustedFileInfo WHERE AgentBehavior_Idn = ?", agentBehaviorID);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Purge failed: " + ex);
            }
        }
    }
}

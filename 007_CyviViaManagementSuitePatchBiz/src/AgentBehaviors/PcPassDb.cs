/*
 * Builds a SQLite database listing files, with one entries row per file and, when a hash is
 * present, an identifiers row holding its SHA-1 or MD5. It then zips the database into a file next
 * to it. The database is built in a uniquely named temp file and moved to the target path only
 * when every checked statement succeeded; otherwise the temp file is deleted. Every SQLite call
 * goes through one static lock. Progress and errors are raised through ProgressEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Community.CsharpSqlite;

using System.IO;

using CyviVia.ManagementSuite.Diagnostics;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public class  PcPassDb
   {
      /// <summary>
      /// Static, so calls into SQLite are serialized across all instances of the class.
      /// </summary>
      static object sqlLocker = new Object();

      public enum IDENTIFIER_TYPE : uint
      {
         itMd5Digest = 0,
         itSha1Digest = 2,
         itSha256Digest = 1
      }

      public PcPassDb()
      {
      }

      /// <summary>
      /// Runs one statement in three steps: prepare, a single step, then finalize. A step result of
      /// SQLITE_ROW or SQLITE_DONE counts as success, so statements that return rows and statements
      /// that return none both pass. A failed prepare returns false without stepping.
      /// </summary>
      bool sqlite_execw(Sqlite3.sqlite3 db, string zSql)
      {
         lock(sqlLocker)
         {
            Sqlite3.Vdbe vdbe = null; string tail = string.Empty;

            int rc = Sqlite3.sqlite3_prepare(db, zSql, zSql.Length, ref vdbe, ref tail);
            if (rc != 0)
               return false;

            rc = Sqlite3.sqlite3_step(vdbe);
            Sqlite3.sqlite3_finalize(vdbe);

            return (rc >= Sqlite3.SQLITE_ROW);
         }
      }

      public bool WriteToRemoteDotDb(string path, ICollection<TrustedFile> files, DateTime? fileDate = null)
      {
         Sqlite3.sqlite3 pdb = null;

         ProgressEvent.TriggerEvent(ProgressEventTypes.PET_INFORM, string.Format(PBResources.Event_CreatingFile,path));
         // The GUID suffix keeps concurrent builds that target the same path from sharing a temp
         // file.
         string tempFile = path + "." + Guid.NewGuid().ToString() + ".tmp";

         int rc;
         lock(sqlLocker)
         {
            rc = Sqlite3.sqlite3_open(tempFile, ref pdb);
         }
         if(rc != 0)
         {
            ProgressEvent.TriggerEvent(ProgressEventTypes.PET_ERROR, string.Format(PBResources.Event_FailedToCreateSqlite3Db, tempFile));
            return false;
         }
         sqlite_execw(pdb, "PRAGMA encoding = \"UTF-8\"");
         sqlite_execw(pdb, "PRAGMA journal_mode = MEMORY");
         sqlite_execw(pdb, "PRAGMA count_changes = OFF");
         sqlite_execw(pdb, "PRAGMA temp_store = MEMORY");
         sqlite_execw(pdb, "PRAGMA synchronous = OFF");

         // ok is combined with &=, so one failing statement marks the whole build as failed while
         // the loop carries on.
         bool ok = sqlite_execw(pdb, "CREATE TABLE entries ( id INTEGER PRIMARY KEY AUTOINCREMENT, fileName TEXT, flags INTEGER, certifDateTime INTEGER, _group INTEGER );");
         ok &= sqlite_execw(pdb, "CREATE TABLE identifiers ( id INTEGER PRIMARY KEY AUTOINCREMENT, entry INTEGER, type INTEGER, content TEXT, FOREIGN KEY(entry) REFERENCES entries(id) ON DELETE CASCADE );");

         int count = 0;
         int total = files.Count;      
         int last_report = -1;

         foreach(var file in files)
         {
            #region insert
            int type = -1;
            String value = "";

            // SHA-1 is preferred over MD5. A file with neither hash still gets an entry but no
            // identifiers row.
            if(!String.IsNullOrEmpty(file.Details.SHA1Hash))
            {
               type = (int)PcPassDb.IDENTIFIER_TYPE.itSha1Digest;
               value = file.Details.SHA1Hash;
            }
            else if(!String.IsNullOrEmpty(file.Details.MD5Hash))
            {
               type = (int)PcPassDb.IDENTIFIER_TYPE.itMd5Digest;
               value = file.Details.MD5Hash;
            }
            
            // Single quotes are doubled to escape them inside SQL string literals. Invariant
            // culture keeps the period as the decimal separator in the OLE date.
            ok &= sqlite_execw(pdb, string.Format(CultureInfo.InvariantCulture, "INSERT INTO entries VALUES (null, '{0}', {1}, '{2}', {3});",
               file.Details.Name.Replace("'","''"), (long)file.Rights, file.TrustDate.ToOADate(), 0));

            // last_insert_rowid() links the identifier to the entry inserted just above, so these
            // two inserts must stay adjacent.
            if(type != -1) ok &= sqlite_execw(pdb, string.Format("INSERT INTO identifiers VALUES (null, last_insert_rowid(), {0}, '{1}');", type, value.Replace("'","''")));
            #endregion

            // The integer percent is reported only when it changes. For example, with 200 files,
            // counts 1 and 2 both give 1, so only one event is raised. An empty collection never
            // enters the loop, so total is never 0 here.
            int progress = 100 * ++count / total;
            if(progress != last_report)
            {
               last_report = progress;
               ProgressEvent.TriggerEvent(ProgressEventTypes.PET_PROGRESS, progress.ToString());
            }
         }
         
         // The database is closed before the temp file is deleted or moved.
         lock(sqlLocker)
         {
            Sqlite3.sqlite3_close(pdb);
         }

         if(!ok)
         {
            File.Delete(tempFile);
            ProgressEvent.TriggerEvent(ProgressEventTypes.PET_ERROR, string.Format(PBResources.Event_FailedToCreateSqlite3Db, tempFile));
            return false;
         }

         StreamHelper.MoveFile(tempFile, path);

         // A null or MinValue date leaves the file times as the move and zip set them.
         if(fileDate != null && fileDate != DateTime.MinValue)
         {
            File.SetLastWriteTime(path, fileDate.Value);
         }

         ZipFile(path);

         if(fileDate != null && fileDate != DateTime.MinValue)
         {
            File.SetLastWriteTime(path + ".zip", fileDate.Value);
         }
         
         return true;
      }

      /// <summary>
      /// Writes the archive to a .zip.tmp file and then moves it to path.zip. The entry is named
      /// with the file name only, without its directory.
      /// </summary>
      void ZipFile(string path)
      {
         string finalDestination = path + ".zip";
         string tempFile = finalDestination + ".tmp";

         using(ZipFile zipFile = new ZipFile(tempFile))
         {
            using(FileStream fs = File.Open(path, FileMode.Open))
            {
               zipFile.AddFile(fs, Path.GetFileName(path));
            }
         }

         StreamHelper.MoveFile(tempFile, finalDestination);
      }
   }
}

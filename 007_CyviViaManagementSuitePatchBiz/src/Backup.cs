/*
 * Summarises the BackupFiles table per virus name: one query returns each distinct Virus with the
 * count of distinct computers holding backups for it, and each row becomes a Backup whose Name is
 * that virus. GetBackupObjects runs that query and caps the list by a setting.
 * GetSQLForGUIDFileByVirus builds a lookup of GUID file names for a set of viruses, which
 * GetGUIDFileByVirus runs and flattens into a list of strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using System.Security.Cryptography;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Data;
using System.Xml.Serialization;
namespace CyviVia.ManagementSuite.PatchBiz
{
    public class Backup
    {
        public int ID;
        public string Name;
        public int NumComputers;

        public Backup()
        {
            ID = -1;
        }

        public Backup(DataRow row)
            : this()
        {
            // Fill returns false for a null row or any conversion error, so a bad row surfaces
            // here as an exception instead of a half-filled object.
            if (!Fill(row))
                throw new Exception("Backup constructor for DataRow cannot fill record for " + row);
        }

        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (row == null)
                {
                    return false;
                }

                // The summary query selects no BackupFiles_Idn column, so rows from
                // GetBackupDataTable leave ID at -1.
                if (row.Table.Columns.Contains("BackupFiles_Idn"))
                {
                    ID = Convert.ToInt32(row["BackupFiles_Idn"]);
                }

                Name = GlobalBiz.GetOptionalRowStringValue(row, "Virus");
                NumComputers = Convert.ToInt32(row["NumComputers"]);

                return true;
            }
            catch (System.Exception err)
            {
                RollingLog.Log("Backup.Fill Exception: " + err.ToString());
                return false;
            }
        }

        public static DataTable GetBackupDataTable()
        {
            CyviViaDatabase database = DBCache.db;
            // The correlated subquery counts computers per virus: two rows for one computer and
            // one for another under the same virus give NumComputers 2.
            string sql = "SELECT distinct q.Virus, (select count(distinct (q2.Computer_Idn)) from BackupFiles q2 where q2.Virus = q.Virus) as NumComputers FROM BackupFiles q";

            return database.ExecuteDataTable(sql);
        }

        /// <summary>
        /// Gets an array list of backup file
        /// </summary>
        /// <returns>An ArrayList of Backup objects</returns>
        public static ArrayList GetBackupObjects()
        {
            ArrayList objects = new ArrayList();

            DataTable infoTable = GetBackupDataTable();
            if (infoTable == null)
            {
                return objects;
            }

            // default = 5K
            int maxEntries = PatchSettings.GetIntValue("HipsActivityMaxEntries", 5000);

            int numberOfEntries = 0;
            foreach (DataRow row in infoTable.Rows)
            {
                Backup info = new Backup(row);
                objects.Add(info);

                numberOfEntries++;
                // The check runs after the add, so a limit of 0 or less still returns one entry
                // when the table has rows.
                if (numberOfEntries >= maxEntries)
                    break;
            }

            return objects;
        }

        public static string GetSQLForGUIDFileByVirus(string[] viruses)
        {
            if (viruses == null || viruses.Length == 0)
            {
                return string.Empty;
            }
            // Single quotes are doubled so each name stays inside its literal, e.g. Win'Bad is
            // sent as 'Win''Bad'; a null entry joins as an empty string.
            string[] escapedViruses = Array.ConvertAll(viruses, v => v == null ? v : v.Replace("'", "''"));
            return string.Format("SELECT DISTINCT GUIDFilename FROM BackupFiles WHERE Virus in ('{0}')", string.Join("', '", escapedViruses));
        }

        public static List<string> GetGUIDFileByVirus(string[] viruses)
        {

            List<string> guidFilenames = new List<string>();

            string sql = GetSQLForGUIDFileByVirus(viruses);

            // An empty or null virus array yields an empty query, so no database call is made and
            // the list comes back empty.
            if (sql.Length > 0)
            {
                DataTable table = DBCache.db.ExecuteDataTable(sql);

                foreach (DataRow curRow in table.Rows)
                {
                    // NULL GUIDFilename values are skipped rather than added.
                    if (curRow[0] != DBNull.Value)
                    {
                        guidFilenames.Add((string)curRow[0]);
                    }
                }
            }

            return guidFilenames;
        }
    }
}

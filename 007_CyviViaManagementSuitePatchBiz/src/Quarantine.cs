/*
 * Summarises the QuarantinedFiles table per virus name, in the same shape Backup uses for backups:
 * each distinct Virus becomes a Quarantine object carrying the number of distinct computers with
 * quarantined files for it. GetQuarantineObjects loads those summaries up to a configured limit,
 * and GetGUIDFileByVirus returns the GUID file names stored for a set of viruses.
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
    public class Quarantine
    {
        public int ID;
        public string Name;
        public int NumComputers;

        public Quarantine()
        {
            ID = -1;
        }

        public Quarantine(DataRow row)
            : this()
        {
            // Throws when Fill reports failure, so callers never receive a partly filled object.
            if (!Fill(row))
                throw new Exception("Quarantine constructor for DataRow cannot fill record for " + row);
        }

        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (row == null)
                {
                    return false;
                }

                // The per-virus query returns no QuarantinedFiles_Idn column, so summaries keep
                // the default ID of -1.
                if (row.Table.Columns.Contains("QuarantinedFiles_Idn"))
                {
                    ID = Convert.ToInt32(row["QuarantinedFiles_Idn"]);
                }

                // Name holds the virus name, and NumComputers must be present and non-NULL or the
                // conversion error makes Fill return false.
                Name = GlobalBiz.GetOptionalRowStringValue(row, "Virus");
                NumComputers = Convert.ToInt32(row["NumComputers"]);

                return true;
            }
            catch (System.Exception err)
            {
                RollingLog.Log("Quarantine.Fill Exception: " + err.ToString());
                return false;
            }
        }

        public static DataTable GetQuarantineDataTable()
        {
            CyviViaDatabase database = DBCache.db;
            // For every row the subquery counts distinct computers sharing its Virus; DISTINCT
            // then collapses the repeated virus rows to one per name.
            string sql = "SELECT distinct q.Virus, (select count(distinct (q2.Computer_Idn)) from QuarantinedFiles q2 where q2.Virus = q.Virus) as NumComputers FROM QuarantinedFiles q";

            return database.ExecuteDataTable(sql);
        }

        /// <summary>
        /// Gets an array list of quarantined file
        /// </summary>
        /// <returns>An ArrayList of Quarantine objects</returns>
        public static ArrayList GetQuarantineObjects()
        {
            ArrayList objects = new ArrayList();

            //Get table of quarantines
            DataTable infoTable = GetQuarantineDataTable();
            if (infoTable == null)
            {
                return objects;
            }

            // default = 5K
            int maxEntries = PatchSettings.GetIntValue("HipsActivityMaxEntries", 5000);

            int numberOfEntries = 0;
            foreach (DataRow row in infoTable.Rows)
            {
                Quarantine info = new Quarantine(row);
                objects.Add(info);

                numberOfEntries++;
                // Counting after the add means a limit of 0 or less still lets the first row
                // through.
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
            // Doubling single quotes keeps each name inside its quoted literal: Bad'Name is sent
            // as 'Bad''Name'. Null entries join as empty strings.
            string[] escapedViruses = Array.ConvertAll(viruses, v => v == null ? v : v.Replace("'", "''"));
            return string.Format("SELECT DISTINCT GUIDFilename FROM QuarantinedFiles WHERE Virus in ('{0}')", string.Join("', '", escapedViruses));
        }

        public static List<string> GetGUIDFileByVirus(string[] viruses)
        {

            List<string> guidFilenames = new List<string>();

            string sql = GetSQLForGUIDFileByVirus(viruses);

            // An empty query string signals a null or empty input, and the method then returns an
            // empty list without touching the database.
            if (sql.Length > 0)
            {
                DataTable table = DBCache.db.ExecuteDataTable(sql);

                foreach (DataRow curRow in table.Rows)
                {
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

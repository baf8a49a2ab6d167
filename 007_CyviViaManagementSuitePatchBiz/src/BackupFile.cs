/*
 * Maps rows of the BackupFiles table, one per backed-up file on a computer, to and from BackupFile
 * objects. Reading goes through FindRow or the table queries into Fill; writing goes through the
 * static Save, which replaces a computer's whole set of rows, and the instance Save, which inserts
 * when ID is -1 and updates otherwise. The date travels as DateAsCTime, since BackupDate, ID and
 * Computer_Idn are excluded from XML serialization, and Save turns it into BackupDate before
 * writing. GetGUIDFileByVirusComputer builds a parameterised lookup of GUID file names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class BackupFile
    {

        public string Filename;
        public string Virus;
        public string OriginalLocation;
        public string GUIDFilename;
        /// <summary>
        /// Source of BackupDate on save; values of 0 or less store a NULL date.
        /// </summary>
        public long DateAsCTime;
        [XmlIgnore]
        public DateTime BackupDate;
        public QuarantinedFile.QFileStatus Status = QuarantinedFile.QFileStatus.Unknown;
        [XmlIgnore]
        public int ID = -1;
        [XmlIgnore]
        public int Computer_Idn = -1;
        public string StatusAsString { get { return QuarantinedFile.GetStatusAsString(Status); } }

        public BackupFile()
        {
            ID = -1;
        }

        /// <summary>
        /// Sets every field except DateAsCTime; since Save rebuilds BackupDate from DateAsCTime,
        /// the date passed here is not what gets written.
        /// </summary>
        public BackupFile(int computer_idn, string filename, QuarantinedFile.QFileStatus status, 
            string virus, string originalLocation, string guidFilename, 
            DateTime backupDate)
            : this()
        {
            Computer_Idn = computer_idn;
            Filename = filename;
            Status = status;
            Virus = virus;
            OriginalLocation = originalLocation;
            GUIDFilename = guidFilename;
            BackupDate = backupDate;
        }

        public BackupFile(DataRow row) : this()
        {
            if (!Fill(row))
                throw new Exception("BackupFile constructor for DataRow cannot fill record for " + row);
        }

        /// <summary>
        /// Loads the row with this BackupFiles_Idn through FindRow and throws when Fill cannot use
        /// what comes back.
        /// </summary>
        public BackupFile(int id)
            : this()
        {
            DataRow row = FindRow(id);
            if (!Fill(row))
                throw new Exception("BackupFile constructor cannot fill record for id " + id);
        }


        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (row == null)
                {
                    return false;
                }

                // ID and Computer_Idn are required columns; a missing column or a NULL makes the
                // lookup or Convert throw, which the catch turns into a false return.
                ID = Convert.ToInt32(row["BackupFiles_Idn"]);
                Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
                Filename = GlobalBiz.GetOptionalRowStringValue(row, "Filename");
                // A NULL status maps to Unknown and a NULL date to DateTime.MinValue, the same
                // value Save writes back as NULL.
                if (row["Status"] == DBNull.Value)
                {
                    Status = QuarantinedFile.QFileStatus.Unknown;
                }
                else
                {
                    Status = (QuarantinedFile.QFileStatus)Convert.ToInt32(row["Status"]);
                }
                Virus = GlobalBiz.GetOptionalRowStringValue(row, "Virus");
                OriginalLocation = GlobalBiz.GetOptionalRowStringValue(row, "OriginalLocation");
                GUIDFilename = GlobalBiz.GetOptionalRowStringValue(row, "GUIDFilename");
                if (row["BackupDate"] == DBNull.Value)
                {
                    BackupDate = DateTime.MinValue;
                }
                else
                {
                    BackupDate = Convert.ToDateTime(row["BackupDate"]);
                }
                return true;
            }
            catch (System.Exception err)
            {
                RollingLog.Log("BackupFile.Fill Exception: " + err.ToString());
                return false;
            }
        }

        public static bool Save(int computerIdn, BackupFile[] files)
        {
            bool success = true;

            CyviViaDatabase db = DBCache.db;

            // Erase the old files first.
            {
                // Every existing row for the computer is deleted before any insert, so the stored
                // set ends up as exactly the accepted entries of files.
                ArrayList p = new ArrayList();
                p.Add(computerIdn);
                db.ExecuteNonQueryP("delete from BackupFiles where Computer_Idn = ?", 30, p.ToArray());
            }

            foreach (BackupFile file in files)
            {
                // Don't save zombie backup files.
                if (file.Virus == null || file.Virus.Length == 0 || file.OriginalLocation == null || file.OriginalLocation.Length == 0)
                {
                    // Entries with an empty Virus or OriginalLocation are logged field by field
                    // and left out of the new set.
                    RollingLog.Log("====ignore backup file====");
                    RollingLog.Log("f.Filename={0}", file.Filename);
                    RollingLog.Log("f.GUIDFilename={0}", file.GUIDFilename);
                    RollingLog.Log("f.Status={0}", file.StatusAsString);
                    RollingLog.Log("f.Virus={0}", (file.Virus == null) ? "" : file.Virus);
                    RollingLog.Log("f.OriginalLocation={0}", (file.OriginalLocation == null) ? "" : file.OriginalLocation);
                    RollingLog.Log("==============================");
                    continue;
                }

                // Clearing ID makes the instance Save insert a fresh row, whatever ID the object
                // carried in.
                file.Computer_Idn = computerIdn;
                file.ID = -1;
                if (!file.Save(db))
                {
                    // A failed insert only clears the result flag; the loop goes on with the
                    // remaining files and the earlier delete stands.
                    success = false;
                }
            }

            return success;
        }

        public bool Save(CyviViaDatabase database)
        {
            // Null text fields become empty strings and are cut to 256 characters, e.g. a
            // 300-character path keeps its first 256.
            if (Filename == null) Filename = "";
            if (Filename.Length > 256) Filename = Filename.Substring(0, 256);
            if (Virus == null) Virus = "";
            if (Virus.Length > 256) Virus = Virus.Substring(0, 256);
            if (OriginalLocation == null) OriginalLocation = "";
            if (OriginalLocation.Length > 256) OriginalLocation = OriginalLocation.Substring(0, 256);
            if (GUIDFilename == null) GUIDFilename = "";
            if (GUIDFilename.Length > 256) GUIDFilename = GUIDFilename.Substring(0, 256);

            // BackupDate is always recomputed here, so any value set by a constructor or Fill is
            // replaced; with DateAsCTime at 0, a row read by Fill and saved again gets a NULL
            // date.
            if (DateAsCTime > 0)
            {
                BackupDate = QuarantinedFile.CTimeToDate(DateAsCTime);
            }
            else
            {
                BackupDate = System.DateTime.MinValue;
            }
            try
            {
                // Checked before any database call, so a BackupFile built with the default
                // constructor cannot be written until Computer_Idn is set.
                if (Computer_Idn <= 0)
                {
                    RollingLog.Log("BackupFile.Save: Computer_Idn not set.  Failing.");
                    return false;
                }

                if (ID == -1)
                {
                    // The insert's return value becomes ID, which later Save calls use to take the
                    // update branch; DateTime.MinValue goes in as DBNull.
                    ID = database.ExecuteInsertP("BackupFiles",
                            new string[] { "Computer_Idn", "Filename", "Status", "Virus", "OriginalLocation", "GUIDFilename", "BackupDate" },
                            new object[] { Computer_Idn, Filename, Status, Virus, OriginalLocation, GUIDFilename, (BackupDate == DateTime.MinValue) ? (object)DBNull.Value : BackupDate });
                }
                else
                    database.ExecuteNonQueryP(@"UPDATE BackupFiles set 
											Filename = ?, Status = ?, Virus = ?, OriginalLocation = ?, GUIDFilename = ?, BackupDate = ?
											WHERE BackupFiles_Idn = ?",
                       30, new object[] { Filename, Status, Virus, OriginalLocation, GUIDFilename, (BackupDate == DateTime.MinValue) ? (object)DBNull.Value : BackupDate, ID });

                return true;
            }
            catch (System.Exception err)
            {
                // Errors from the insert or update are logged with the row's values and reported
                // as false rather than thrown.
                RollingLog.Log("BackupFile.Save {0} {1} {2} {3} {4} {5} failed: {6}", Filename, Status, Virus, OriginalLocation, GUIDFilename, BackupDate, err.Message);
                return false;
            }
        }

        private DataRow FindRow(int backupFiles_Idn)
        {
            CyviViaDatabase database = DBCache.db;
            DataRow row = database.ExecuteRow(string.Format("SELECT * from BackupFiles f WHERE f.BackupFiles_Idn = {0}", backupFiles_Idn));
            return row;
        }

        public static DataTable GetBackupFilesDataTable(int computer_idn)
        {
            CyviViaDatabase database = DBCache.db;
            string sql = string.Format("SELECT * from BackupFiles where Computer_Idn = {0}", computer_idn);

            return database.ExecuteDataTable(sql);
        }

        /// <summary>
        /// Builds one BackupFile per row of the computer; a row Fill rejects throws out of the
        /// loop, and a null table gives an empty list.
        /// </summary>
        public static ArrayList GetBackupFiles(int computer_idn)
        {
            ArrayList objects = new ArrayList();

            DataTable infoTable = GetBackupFilesDataTable(computer_idn);
            if (infoTable == null)
            {
                return objects;
            }

            foreach (DataRow row in infoTable.Rows)
            {
                BackupFile file = new BackupFile(row);
                objects.Add(file);
            }

            return objects;
        }

        public static List<string> GetGUIDFileByVirusComputer(string[] viruses, int[] computerIDs)
        {
            List<object> parameters = new List<object>();
            // Placeholders are positional, so virus values go into parameters before computer ids
            // to match their order in the query text; two viruses and three computers give in (?,
            // ?), in (?, ?, ?) and five parameters.
            string virusList = AddInParameters(viruses, parameters);
            string computerList = AddInParameters(computerIDs, parameters);
            DataTable table = DBCache.db.ExecuteDataTableP(string.Format("SELECT DISTINCT GUIDFilename FROM BackupFiles WHERE Virus in ({0}) AND Computer_Idn in ({1})", virusList, computerList), parameters.ToArray());

            List<string> guidFilenames = new List<string>();

            foreach (DataRow curRow in table.Rows)
            {
                if (curRow[0] != DBNull.Value)
                {
                    guidFilenames.Add((string)curRow[0]);
                }
            }

            return guidFilenames;
        }

        /// <summary>
        /// Appends each value to parameters and returns one ? per value joined by commas; taking
        /// IEnumerable lets the same code handle both string and int arrays.
        /// </summary>
        private static string AddInParameters(IEnumerable values, List<object> parameters)
        {
            List<string> marks = new List<string>();
            foreach (object value in values)
            {
                marks.Add("?");
                parameters.Add(value);
            }
            return string.Join(", ", marks.ToArray());
        }
    }
}

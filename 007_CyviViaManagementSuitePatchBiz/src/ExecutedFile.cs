/*
 * Holds one executable file record taken from the FileInfo and FileInfoInstance tables: hashes,
 * version data, trust values, discovery and run dates, and usage counters. An object can be built
 * from a DBFileInfo record, from a DataRow, or from a file info id. The DataRow and id
 * constructors both go through Initialize and throw if it reports failure. GetFiles queries every
 * file seen on one computer, adds per-file counts of trust lists and distinct computers, and wraps
 * each row. Trusted picks the effective trust level, with the override value taking precedence
 * over the CyviVia value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class ExecutedFile
    {
        public FileDetails Details = new FileDetails();
        /// <summary>
        /// FileInfoID is left out of XML serialization, as are the two count fields below.
        /// </summary>
        [XmlIgnore]
        public int? FileInfoID = null;
        /// <summary>
        /// Both dates start at DateTime.MinValue rather than null, the same fallback Initialize
        /// passes to the helper when reading these columns.
        /// </summary>
        public DateTime? DiscoveredDate = DateTime.MinValue;
        public DateTime? ExecutedDate = DateTime.MinValue;
        public DateTime? InstalledDate = null;
        public int? MaxBandwidthOutbound = null;
        public string URLs;
        public string Countries;
        public int? AveMemoryUsage = null;
        public int NetBytesReceived;
        public string Description = "";
        public string DigitallySigned;
        public string DigitalSigner;
        public int NetBytesSent;
        public int AveMemAllocation;
        public int MaxMemAllocation;
        public int MaxCPUUsage;
        public int AveCPUUsage;
        public int? CyviViaTrustValue = null;
        public int? OverrideTrustValue = null;
        public string FilePath;
        /// <summary>
        /// NumComputers and NumTrustLists come only from the DBFileInfo record or from the
        /// aggregate columns that GetFiles adds; FindRow's query does not produce them.
        /// </summary>
        [XmlIgnore]
        public int NumComputers;
        [XmlIgnore]
        public int NumTrustLists;

        public TrustValueEnum Trusted
        {
            get
            {
                int trust = 0;
                // The override wins whenever it is set, even if the CyviVia value is also set; if
                // both are null, 0 is converted. For example, override 1 with CyviVia 3 gives
                // IntToTrustValueEnum(1), while override null with CyviVia 3 gives
                // IntToTrustValueEnum(3).
                if (OverrideTrustValue != null)
                {
                    trust = (int)OverrideTrustValue;
                }
                else
                {
                    if (CyviViaTrustValue != null)
                    {
                        trust = (int)CyviViaTrustValue;
                    }
                }
                return TrustedFileHelper.IntToTrustValueEnum(trust);
            }
        }

        /// <summary>
        /// Any query using this list must alias FileInfo as f and FileInfoInstance as fi, as
        /// FindRow does.
        /// </summary>
        public static string ColumnsToGet
        {
            get
            {
                return "f.*, fi.*";
            }
        }

        public ExecutedFile()
        {
        }

        /// <summary>
        /// Only identity, hash, trust and count fields are copied; dates, path, description and
        /// usage counters keep their defaults.
        /// </summary>
        public ExecutedFile(DBFileInfo rec)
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

        /// <summary>
        /// Failures caught and logged inside Initialize still surface here as this exception.
        /// </summary>
        public ExecutedFile(DataRow row)
        {
            if (!Initialize(row))
            {
                throw new Exception("ExecutedFile constructor for DataRow cannot fill record for " + row);
            }
        }

        public ExecutedFile(int fileInfoIdn)
        {
            if (!Initialize(FindRow(fileInfoIdn)))
            {
                throw new Exception("ExecutedFile constructor cannot fill record for fileInfoIdn " + fileInfoIdn);
            }
        }

        /// <summary>
        /// The id is formatted directly into the SQL text, and the join requires at least one
        /// instance row for the file.
        /// </summary>
        protected DataRow FindRow(int fileInfoIdn)
        {
            CyviViaDatabase db = DBCache.db;

            DataRow ret = db.ExecuteRow(string.Format("SELECT " + ColumnsToGet +
                                                      " FROM FileInfo f, FileInfoInstance fi WHERE f.FileInfo_Idn = fi.FileInfo_Idn AND fi.FileInfo_Idn = {0}", fileInfoIdn));
            return ret;
        }


        /// <summary>
        /// Returns false for a null row or for any exception, which it logs; fields set before the
        /// exception stay set.
        /// </summary>
        public virtual bool Initialize(DataRow row)
        {
            try
            {
                if (row == null)
                {
                    return false;
                }

                // When the column is null, FileInfoID keeps its earlier value.
                if (row["FileInfo_Idn"] != DBNull.Value)
                {
                    FileInfoID = Convert.ToInt32(row["FileInfo_Idn"]);
                }
                Details.Name = row.GetOptionalRowStringValue("FileName");
                // FileSize is read without a null check, so a DBNull here throws and Initialize
                // returns false.
                Details.Size = Convert.ToInt64(row["FileSize"]);
                Details.ProductName = row.GetString("Title");
                Details.CompanyName = row.GetString("Vendor");
                Details.Version = row.GetOptionalRowStringValue("Version");
                // Each hash is written only when its column is not null, so an existing value is
                // not replaced by an empty one.
                if (row["MD5Hash"] != DBNull.Value)
                {
                    Details.MD5Hash = row.GetOptionalRowStringValue("MD5Hash");
                }
                if (row["SHA1Hash"] != DBNull.Value)
                {
                    Details.SHA1Hash = row.GetOptionalRowStringValue("SHA1Hash");
                }
                if (row["SHA256Hash"] != DBNull.Value)
                {
                    Details.SHA256Hash = row.GetOptionalRowStringValue("SHA256Hash");
                }
                DiscoveredDate = row.GetOptionalRowDateTimeValue("SCM_DateDiscovered", DateTime.MinValue);
                ExecutedDate = row.GetOptionalRowDateTimeValue("SCM_LastSessionStart", DateTime.MinValue);
                Description = (string) GlobalBiz.GetOptionalRowStringValue(row, "FileDesc");
                // A null trust column leaves the property as it was, which is null for a new
                // object, and Trusted then falls through to the next source.
                if (row["CyviViaTrustValue"] != DBNull.Value)
                {
                    CyviViaTrustValue = Convert.ToInt32(row["CyviViaTrustValue"]);
                }
                if (row["OverrideTrustValue"] != DBNull.Value)
                {
                    OverrideTrustValue = Convert.ToInt32(row["OverrideTrustValue"]);
                }
                FilePath = (string) row.GetString("Path");
                NumComputers = row.GetOptionalRowIntValue("NumComputers", 0);
                NumTrustLists = row.GetOptionalRowIntValue("NumTrustLists", 0);
                DigitallySigned = row.GetOptionalRowStringValue("DigitallySigned");
                DigitalSigner = row.GetOptionalRowStringValue("DigitalSigner");
                NetBytesReceived = row.GetOptionalRowIntValue("NetBytesReceived", 0);
                NetBytesSent = row.GetOptionalRowIntValue("NetBytesSent", 0);
                AveMemAllocation = row.GetOptionalRowIntValue("AveMemAllocation", 0);
                MaxMemAllocation = row.GetOptionalRowIntValue("MaxMemAllocation", 0);
                MaxCPUUsage = row.GetOptionalRowIntValue("MaxCPUUsage", 0);
                AveCPUUsage = row.GetOptionalRowIntValue("AveCPUUsage", 0);
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("ExecutedFile.Initialize: Error: " + e.ToString());
                return false;
            }
        }

        public string FileName
        {
            get
            {
                return Details.Name;
            }
        }

        /// <summary>
        /// The two subqueries count trust list entries and distinct computers per file across all
        /// computers, not just the requested one. DISTINCT collapses the duplicate rows that the
        /// LEFT JOIN creates for files with several trust entries, because no tfi columns are
        /// selected.
        /// </summary>
        public static List<ExecutedFile> GetFiles(int computerIdn)
        {
            List<ExecutedFile> files = new List<ExecutedFile>();
            CyviViaDatabase db = DBCache.db;
            string sql = @"SELECT distinct f.*, fi.*,
(select count(trustedfileinfo_idn) from TrustedFileInfo tfi where tfi.FileInfo_Idn = f.FileInfo_Idn) as NumTrustLists,
(select count(distinct (fii.Computer_Idn)) from FileInfoInstance fii where f.FileInfo_Idn = fii.FileInfo_Idn) as NumComputers 
FROM FileInfo f, FileInfoInstance fi 
LEFT JOIN TrustedFileInfo tfi ON fi.FileInfo_Idn = tfi.FileInfo_Idn
WHERE f.FileInfo_Idn = fi.FileInfo_Idn AND fi.Computer_Idn = ?";
            DataTable table = db.ExecuteDataTableP(sql, computerIdn);
            foreach (DataRow row in table.Rows)
            {
                // A row that fails Initialize throws from the constructor and aborts the whole
                // list.
                files.Add(new ExecutedFile(row));
            }

            return files;
        }
    }
}

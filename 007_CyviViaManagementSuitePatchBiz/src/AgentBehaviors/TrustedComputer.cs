/*
 * Reads device records from the Computer table joined to TCP, and finds the files inventoried on
 * one or several devices. GetAllComputersFromDB builds one object per joined row and skips rows
 * that fail to convert. The static GetTrustedFiles turns the chosen devices into an IN list
 * through GetTrustedFilesSQL. It then loads each distinct file id through DBFileInfo and wraps it
 * in a TrustedFile. The instance GetTrustedFiles does the same for a single device.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite.Database;
using System.Xml.Serialization;
namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class TrustedComputer
    {
        public int Computer_Idn
        {
            get;
            set;
        }

        public string DeviceName
        {
            get;
            set;
        }

        public string IP
        {
            get;
            set;
        }

        public string Owner
        {
            get;
            set;
        }

        public DateTime SWLastScanDate
        {
            get;
            set;
        }


        public static List<TrustedComputer> GetAllComputersFromDB()
        {
            List<TrustedComputer> tlist = new List<TrustedComputer>();
            string q = "SELECT C.Computer_Idn, C.DeviceName, T.Address, C.PrimaryOwner, C.SWLastScanDate FROM Computer C INNER JOIN TCP T ON C.Computer_Idn=T.Computer_Idn";

            DataTable dt = DBCache.db.ExecuteDataTable(q);
            // A device with several TCP rows appears once per address, because the join is not
            // made distinct. A row whose value cannot be converted, such as a null scan date, is
            // dropped by the empty catch.
            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    TrustedComputer t = new TrustedComputer();
                    t.Computer_Idn = Convert.ToInt32(r["Computer_Idn"]);
                    t.DeviceName = Convert.ToString(r["DeviceName"]);
                    t.IP = Convert.ToString(r["Address"]);
                    t.Owner = Convert.ToString(r["PrimaryOwner"]);
                    t.SWLastScanDate = Convert.ToDateTime(r["SWLastScanDate"]);
                    tlist.Add(t);
                }
                catch (Exception)
                {
                }
            }
            return tlist;
        }

        public static string GetTrustedFilesSQL(List<TrustedComputer> computers)
        {
            // An empty list yields an empty string, which GetTrustedFiles treats as "no query",
            // since an empty IN list would not be valid SQL.
            if (computers.Count == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            foreach (TrustedComputer c in computers)
            {
                // Each id is followed by a comma and the last comma is removed afterwards, so ids
                // 3, 7 and 12 give "3,7,12".
                sb.Append(c.Computer_Idn.ToString() + ",");
            }
            sb.Remove(sb.Length - 1, 1);

            string q = String.Format("SELECT DISTINCT fi.FileInfo_Idn FROM FileInfoInstance fii INNER JOIN FileInfo fi ON fii.FileInfo_Idn=fi.FileInfo_Idn WHERE fii.Computer_Idn IN ({0})", sb.ToString());
            return q;
        }

        public static List<TrustedFile> GetTrustedFiles(List<TrustedComputer> computers)
        {
            List<TrustedFile> tlist = new List<TrustedFile>();
            string q = GetTrustedFilesSQL(computers);
            if (q == "")
            {
                return tlist;
            }
            DataTable dt = DBCache.db.ExecuteDataTable(q);
            foreach (DataRow r in dt.Rows)
            {
                // A failure on one file is swallowed, so the rest of the list still loads.
                try
                {
                    // Each id is loaded on its own. Ids with no DBFileInfo row are skipped, and
                    // only the first match is used.
                    List<DBFileInfo> fiList = DBFileInfo.LoadWithFilter("FileInfo_Idn=?", Convert.ToInt32(r["FileInfo_Idn"]));
                    if (fiList.Count > 0)
                    {
                        TrustedFile t = new TrustedFile(fiList[0]);
                        tlist.Add(t);
                    }
                }
                catch (Exception)
                {
                }
            }
            return tlist;
        }

        public List<TrustedFile> GetTrustedFiles()
        {
            List<TrustedFile> tlist = new List<TrustedFile>();

            // Runs the same query as GetTrustedFilesSQL, restricted to this device's Computer_Idn.
            string q = String.Format("SELECT DISTINCT fi.FileInfo_Idn FROM FileInfoInstance fii INNER JOIN FileInfo fi ON fii.FileInfo_Idn=fi.FileInfo_Idn WHERE fii.Computer_Idn={0}", Computer_Idn);

            DataTable dt = DBCache.db.ExecuteDataTable(q);
            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    
                    List<DBFileInfo> fiList = DBFileInfo.LoadWithFilter("FileInfo_Idn=?", Convert.ToInt32(r["FileInfo_Idn"]));
                    if (fiList.Count > 0)
                    {
                        TrustedFile t = new TrustedFile(fiList[0]);
                        tlist.Add(t);
                    }
                }
                catch (Exception)
                {
                }
            }
            return tlist;
        }
    }
}

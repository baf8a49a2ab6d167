/*
 * Reads the MetaSystems table to find a system GUID and to map core server names to system ids.
 * GetCoreNames must run before GetCorenameFromComputerIdn, because it fills the cached map that
 * the lookup reads.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class MetaSystemsHelper
    {
        private CyviViaDatabase _db;
        private Hashtable _idnToCoreMap;
        private ArrayList _coreNames;
        public MetaSystemsHelper(CyviViaDatabase db)
        {
            _db = db;
        }

        public string GetSystemGuid()
        {
            // We need to send up the guid from the record that has a System_Idn of 0.
            string _guid = null;
            DataTable dt = _db.ExecuteDataTable("Select System_Idn, SystemGuid from MetaSystems");
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // Keeps overwriting with each row's GUID, so if no row has System_Idn 0 the last
                // row's GUID is returned, and null if the table is empty.
                _guid = dr.GetString("SystemGuid");
                if ((dr.GetInt("System_Idn", 0) == 0))
                    return _guid;
            }
            return _guid; //Return what we have, even if it doesn't have the System_Idn as 0
        }

        public virtual ArrayList GetCoreNames()
        {
            // Both caches are filled only on the first call; later calls return the same list
            // without querying again.
            if (_coreNames == null)
            {
                _coreNames = new ArrayList();
                _idnToCoreMap = new Hashtable();

                DataTable dt = _db.ExecuteDataTable("select system_idn, coreserver from metasystems order by coreserver");

                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    string coreServerName = dr["coreserver"].ToString().Trim();
                    _idnToCoreMap[Convert.ToUInt32(dr["system_idn"])] = coreServerName;
                    _coreNames.Add(coreServerName);
                }
            }
            return _coreNames;
        }
        public virtual string GetCorenameFromComputerIdn(uint p)
        {
            // Clears the low 22 bits so only the top 10 are matched against stored ids, e.g.
            // 0x00400005 becomes 0x00400000.
            p &= 0xFFC00000;
            // Returns null until GetCoreNames has filled the map; ids with no match also give
            // null.
            if (_idnToCoreMap == null)
                return null;
            return (string)_idnToCoreMap[p];
        }
    }
}

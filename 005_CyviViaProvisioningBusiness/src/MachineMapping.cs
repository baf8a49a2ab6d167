/*
 * Maintains PROV_MACHINEMAPPING, which pairs a source computer idn with a destination idn and
 * carries a LastUsed timestamp. A source is first added as a row with a NULL destIdn.
 * AddDestination or UpdateDestination then attach destinations, first deleting any other row that
 * holds that destination, so each destination maps to one row. The static lookups return only rows
 * never used or used within DaysValid days, and they stamp LastUsed on what they return; a mapping
 * therefore lapses DaysValid days after its latest lookup unless ResetUsed clears the stamp. Most
 * write methods wrap their statements in a transaction, roll back and log on an exception, and
 * return false instead of throwing.
 */
using System;
using System.Collections;
using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// One row of PROV_MACHINEMAPPING as read back; a NULL destIdn or LastUsed leaves the field at
    /// 0 or DateTime.MinValue.
    /// </summary>
    public class MachineMappingObject
    {
        public int SourceIdn;
        public int DestinationIdn;
        public string SourceName;
        public string DestinationName;
        public int completed;
        public DateTime LastUsed;
    }

    public class MachineMapping
    {
        /// <summary>
        /// Kept under Provisioning / MachineMappingDaysValid in the key-value store and read afresh
        /// on every get. The lookups subtract it as a number of days from the database's current
        /// date.
        /// </summary>
        public static int DaysValid
        {
            get
            {
                int valid = 7;
                CyviVia.DataServices.IKeyValue objKeyValue = CyviVia.DataServices.DBProvider.GetKeyValueInstance();

                try
                {
                    // Any exception from the read, such as when the key was never set, falls back
                    // to 7.
                    valid = objKeyValue.GetIntValue("Provisioning", "MachineMappingDaysValid");
                }
                catch
                {
                    valid = 7;
                }           

                return valid;
            }

            set
            {
                CyviVia.DataServices.IKeyValue objKeyValue = CyviVia.DataServices.DBProvider.GetKeyValueInstance();
                objKeyValue.SetIntValue("Provisioning", "MachineMappingDaysValid", value);
            }
        }
        private static PRollingLog _log = null;
        /// <summary>
        /// Created on first use, writing to log\Provisioning\MachineMapping.log under the install
        /// path.
        /// </summary>
        private static PRollingLog log
        {
            get
            {
               if (_log == null)
               {
                   _log = new PRollingLog("MachineMapping");
                   _log.LogPath = InstallInfo.InstallPath + @"\log\Provisioning\MachineMapping.log";
               }    

               return _log;
            }
        }

        /// <summary>
        /// Launches a stored procedure to add sources to the MachineMapping table.
        /// </summary>
        /// <param name="SourceIdns">The source machines to add.</param>
        public ArrayList AddSource(ArrayList SourceIdns)
        {
            // Duplicates are dropped first, and the deduplicated list is returned whether or not
            // the inserts commit.
            ArrayList list = removeDuplicatesFromList(SourceIdns);

            try
            {
                OleDbHelper.BeginTransaction();

                foreach (int source in list)
                {
                    // A source gets a new row only when it has no source-only row (destIdn NULL)
                    // yet; rows that already hold destinations do not count.
                    string sql = "select sourceIdn from PROV_MACHINEMAPPING where sourceIdn = ? and destIdn IS NULL";
                    using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, source))
                    {
                       if (!reader.Read())
                       {
                           // The reader is closed before InsertRow runs through the same helper,
                           // so the insert never runs while this read is open.
                           reader.Close();
                           System.Data.Odbc.OdbcParameter[] parms = new System.Data.Odbc.OdbcParameter[2];
                           parms[0] = new System.Data.Odbc.OdbcParameter("sourceIdn", source);
                           parms[1] = new System.Data.Odbc.OdbcParameter("LastUsed", null);

                           OleDbHelper.InsertRow("PROV_MACHINEMAPPING", parms);
                       }
                    }
                }

                OleDbHelper.CommitTransaction();
            }
            catch (Exception e)
            {
                OleDbHelper.RollbackTransaction();
                // A failure rolls back the inserts for every source in this call, not only the one
                // that failed.
                log.Log(PRollingLog.logLevel.ERROR, "Exception Adding Source(s) to database: " + e);
            }

            return list;
        }

        /// <summary>
        /// Checks the database to see if any of the specified computerIdns are already being used as a destination
        /// </summary>
        /// <param name="ComputerIdns">An array of computerIdns to check for as destinations</param>
        /// <returns>A list of MachineMappingObject containing the all destination records found</returns>
        public ArrayList CheckForDestOverwrites(ArrayList ComputerIdns)
        {
            ArrayList list = new ArrayList();

            try
            {
                // Each idn becomes one ? placeholder, so three idns give "destIdn in (?,?,?)",
                // bound in list order from parms.
                object[] parms = ComputerIdns.ToArray(); ;

                //build in clause
                string sql = "select sourceIdn,destIdn,lastused from PROV_MACHINEMAPPING where destIdn in (";
                bool append = true;
                foreach (int id in ComputerIdns)
                {
                    if (append)
                    {
                        sql += "?";
                    }
                    else
                    {
                        sql += ",?";
                    }

                    append = false;
                }
                sql += ")";

                // Each row found is a mapping that AddDestination or UpdateDestination would
                // delete if that idn were given to them as the new destination.
                using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, parms))
                {
                    while (reader.Read())
                    {
                        MachineMappingObject obj = new MachineMappingObject();
                        obj.SourceIdn = Convert.ToInt32(reader["sourceIdn"]);
                        if (reader["destIdn"] != System.DBNull.Value)
                        {
                            obj.DestinationIdn = Convert.ToInt32(reader["destIdn"]);
                        }

                        if (reader["LastUsed"] != System.DBNull.Value)
                        {
                            obj.LastUsed = Convert.ToDateTime(reader["LastUsed"]);
                        }

                        list.Add(obj);
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, the objects read before it are still returned.
                log.Log(PRollingLog.logLevel.ERROR, "Exception checking for destination overwrite values in database: " + e);
            }

            return list;
        }

        /// <summary>
        /// A destination can belong to only one mapping, so any row already using DestIdn is
        /// deleted first, unless DestIdn is PrevDestIdn (the row kept as it is). A PrevDestIdn of
        /// null or 0 means the source-only row is the one updated.
        /// </summary>
        public bool UpdateDestination(int SourceIdn, int? PrevDestIdn, int DestIdn)
        {
            try
            {
                OleDbHelper.BeginTransaction();

                string sql = "delete from PROV_MACHINEMAPPING where destIdn = ?";
                // With a null PrevDestIdn, the lifted != is true, so the delete still runs.
                if (PrevDestIdn != DestIdn)
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, DestIdn);

                // Example: SourceIdn 5, PrevDestIdn null and DestIdn 9 first delete any row with
                // destIdn 9, then turn 5's source-only row into (5, 9). If 5 has no such row,
                // nothing is updated, yet the method still returns true.
                if (PrevDestIdn == 0 || !PrevDestIdn.HasValue) //check for source only update
                {
                    sql = "update PROV_MACHINEMAPPING set destIdn = ? where sourceIdn = ? and destIdn IS NULL";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, DestIdn, SourceIdn);
                }
                else
                {
                    sql = "update PROV_MACHINEMAPPING set destIdn = ? where sourceIdn = ? and destIdn = ?";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, DestIdn, SourceIdn, PrevDestIdn);
                }

                OleDbHelper.CommitTransaction();
            }
            catch (Exception e)
            {
                // After the rollback, neither the delete nor the update persists.
                OleDbHelper.RollbackTransaction();
                log.Log(PRollingLog.logLevel.ERROR, "Exception Updating Destination(s) to database: " + e);
                return false;
            }

            return true;          
        }

        public bool AddDestination(int SourceIdn, int DestIdn)
        {
            try
            {
                OleDbHelper.BeginTransaction();

                //remove any mappings to the destination
                string sql = "delete from PROV_MACHINEMAPPING where destIdn = ?";
                // Any row already holding DestIdn is dropped first, so the new pair is the only
                // mapping for that destination. The source-only row for SourceIdn stays in place.
                OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql,DestIdn);

                sql = "insert into PROV_MACHINEMAPPING (sourceIdn,destIdn,LastUsed) values (?,?,NULL)";
                // LastUsed starts NULL, so the new pair passes the DaysValid filter in the lookups
                // until a lookup stamps it.
                OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, SourceIdn, DestIdn);                                
          
                OleDbHelper.CommitTransaction();
            }
            catch (Exception e)
            {
                OleDbHelper.RollbackTransaction();
                log.Log(PRollingLog.logLevel.ERROR, "Exception Adding Destination(s) to database: " + e);
                return false;
            }
        
            return true;
        }

        public bool ResetUsed(int SourceIdn, int? DestIdn)
        {
            try
            {
                OleDbHelper.BeginTransaction();

                // Clearing LastUsed lets the row pass the age filter again, and its DaysValid
                // window restarts at the next lookup. As elsewhere, null or 0 selects the
                // source-only row.
                if (DestIdn == 0 || !DestIdn.HasValue) //check for source only update
                {
                    string sql = "update PROV_MACHINEMAPPING set LastUsed = NULL where sourceIdn = ? and destIdn IS NULL";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, SourceIdn);
                }
                else
                {
                    string sql = "update PROV_MACHINEMAPPING set LastUsed = NULL where sourceIdn = ? and destIdn = ?";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, SourceIdn, DestIdn);
                }

                OleDbHelper.CommitTransaction();
            }
            catch (Exception e)
            {
                OleDbHelper.RollbackTransaction();
                log.Log(PRollingLog.logLevel.ERROR, "Exception Resetting completed for sourceidn: {0} destIdn {1} in database: " + e,SourceIdn, DestIdn);
                return false;
            }

            return true;
        }

        public bool RemoveMapping(int SourceIdn, int? DestIdn)
        {
            try
            {
                OleDbHelper.BeginTransaction();

                // Removes only the one matching row; a null or 0 DestIdn removes the source-only
                // row and leaves that source's destination rows in place.
                if (DestIdn == 0 || !DestIdn.HasValue) //check for source only update
                {                
                    string sql = "delete from PROV_MACHINEMAPPING where sourceIdn = ? and destIdn IS NULL";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, SourceIdn);
                }
                else
                {
                    string sql = "delete from PROV_MACHINEMAPPING where sourceIdn = ? and destIdn = ?";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, SourceIdn, DestIdn);
                }

                OleDbHelper.CommitTransaction();
            }
            catch (Exception e)
            {
                OleDbHelper.RollbackTransaction();
                log.Log(PRollingLog.logLevel.ERROR, "Exception removing mapping from database: " + e);
                return false;
            }

            return true;
        }

        public ArrayList getMachineMappings()
        {
            ArrayList list = new ArrayList();
            try
            {
                //do not filter based on devicename
                string sql = "select sourceIdn, destIdn, LastUsed from PROV_MACHINEMAPPING"; 
                using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, null))
                {
                    while (reader.Read())
                    {
                        MachineMappingObject obj = new MachineMappingObject();

                        if (reader["sourceIdn"] != System.DBNull.Value)
                        {
                            obj.SourceIdn = Convert.ToInt32(reader["sourceIdn"]);
                        }
                        // Source-only rows are included here and read back with DestinationIdn 0.
                        if (reader["destIdn"] != System.DBNull.Value)
                        {
                            obj.DestinationIdn = Convert.ToInt32(reader["destIdn"]);
                        }

                        if (reader["LastUsed"] != System.DBNull.Value)
                        {
                            obj.LastUsed = Convert.ToDateTime(reader["LastUsed"]);
                        }

                        list.Add(obj);
                    }
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.ERROR, "Exception Getting Maching Mappings from database: " + e);
            }
            return list;
        }

        public ArrayList getMachineMappings(string Filter)
        {
            ArrayList list = new ArrayList();
            // The filter is wrapped in % wildcards for a substring match; for example, "lab"
            // becomes "%lab%".
            string strfilter = "%" + Filter + "%";
            try
            {
                // A mapping is returned when either its source or its destination computer has a
                // matching DeviceName. distinct collapses the duplicate that appears when both
                // computers match.
                string sql = "select distinct pm.sourceIdn, pm.destIdn, pm.LastUsed from PROV_MACHINEMAPPING pm, COMPUTER c where (pm.sourceIdn = c.Computer_Idn or pm.destIdn = c.Computer_Idn) and DeviceName like ?";
                using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, strfilter))
                {
                    while (reader.Read())
                    {
                        MachineMappingObject obj = new MachineMappingObject();

                        if (reader["sourceIdn"] != System.DBNull.Value)
                        {
                            obj.SourceIdn = Convert.ToInt32(reader["sourceIdn"]);
                        }
                        if (reader["destIdn"] != System.DBNull.Value)
                        {
                            obj.DestinationIdn = Convert.ToInt32(reader["destIdn"]);
                        }

                        if (reader["LastUsed"] != System.DBNull.Value)
                        {
                            obj.LastUsed = Convert.ToDateTime(reader["LastUsed"]);
                        }

                        list.Add(obj);
                    }
                }
            }
            catch (Exception e)
            {
                log.Log(PRollingLog.logLevel.ERROR, "Exception Getting Maching Mappings from database: " + e);
            }
            return list;
        }

        public static ArrayList getMachineMappingDestForDevice(int SourceID)
        {
            ArrayList list = new ArrayList();
            try
            {
                //get all of the destination idns for this sourceIdn
                string sql;
                // GetDate() - n on SQL Server and SysDate - n on Oracle both subtract n days. With
                // DaysValid 7, only rows never used or used within the last seven days qualify.
                if (!CyviVia.ManagementSuite.Database.DBCache.db.IsOracle)
                    sql = "select distinct pm.destIdn from PROV_MACHINEMAPPING pm where pm.sourceIdn = ? and (pm.LastUsed IS NULL OR pm.LastUsed > (GetDate() - ?))";
                else
                    sql = "select distinct pm.destIdn from PROV_MACHINEMAPPING pm where pm.sourceIdn = ? and (pm.LastUsed IS NULL OR pm.LastUsed > (SysDate - ?))";
                using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, SourceID, DaysValid))
                {
                    while (reader.Read())
                    {                        
                        // Source-only rows with a NULL destIdn can match here; they name no
                        // destination and are skipped.
                        if (reader["destIdn"] != System.DBNull.Value)
                            list.Add(Convert.ToInt32(reader["destIdn"]));
                    }
                }

                //mark all the records that have been returned as used
                if (list.Count > 0)
                {
                    // Opened only when some destination was found, the same Count > 0 test the
                    // catch uses before rolling back.
                    OleDbHelper.BeginTransaction();


                    foreach (int id in list)
                    {
                        // The stamp is keyed on destIdn alone, so it sets LastUsed on every row
                        // holding that destination, whatever its source.
                        if (!CyviVia.ManagementSuite.Database.DBCache.db.IsOracle)
                            sql = "update PROV_MACHINEMAPPING set LastUsed = (GetDate()) where destIdn = ?";
                        else
                            sql = "update PROV_MACHINEMAPPING set LastUsed = SysDate where destIdn = ?";
                        OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, id);
                    }
                
                    OleDbHelper.CommitTransaction();                    
                }
            }
            catch (Exception e)
            {
                if (list.Count > 0)
                    OleDbHelper.RollbackTransaction();
                log.Log(PRollingLog.logLevel.ERROR, "Exception Getting Maching Mappings from database: " + e);
            }
            return list;
        }

        public static int  getMachineMappingSourceForDevice(int DestID)
        {
            // -1 means no mapping was found. When several rows match, the last one read wins.
            int SourceIdn = -1;
            try
            {
                //get the source idn for this destIdn
                string sql;
                if (!CyviVia.ManagementSuite.Database.DBCache.db.IsOracle)
                    sql = "select distinct pm.sourceIdn from PROV_MACHINEMAPPING pm where pm.destIdn = ? and (pm.LastUsed IS NULL OR pm.LastUsed > (GetDate() - ?))";
                else
                    sql = "select distinct pm.sourceIdn from PROV_MACHINEMAPPING pm where pm.destIdn = ? and (pm.LastUsed IS NULL OR pm.LastUsed > (SysDate - ?))";
                using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, DestID, DaysValid))
                {
                    while (reader.Read())
                    {
                        SourceIdn = Convert.ToInt32(reader["sourceIdn"]);
                    }
                }

                //mark all the records that have been returned as used
                if (SourceIdn > 0)
                {
                    if (!CyviVia.ManagementSuite.Database.DBCache.db.IsOracle)
                        sql = "update PROV_MACHINEMAPPING set LastUsed = (GetDate()) where destIdn = ?";
                    else
                        sql = "update PROV_MACHINEMAPPING set LastUsed = SysDate where destIdn = ?";
                    OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, DestID);
                }
            }
            catch (Exception e)
            {
                // An exception after the read still returns the idn already read.
                log.Log(PRollingLog.logLevel.ERROR, "Exception Getting Maching Mappings from database: " + e);
            }

            return SourceIdn;
        }

        public static string getSourceDeviceName(int DestID)
        {
           int SouceID = getMachineMappingSourceForDevice(DestID);
           // A machine mapped to itself, or one with no current mapping, yields an empty name.
           // Because the lookup stamps LastUsed, calling this also counts as a use of the mapping.
           if (SouceID == DestID || SouceID == -1)
               return string.Empty;

           string deviceName = string.Empty;
           try
           {
               //get the device name of the source machine
               string sql = "select devicename from computer where computer_idn = ?";
               using (System.Data.IDataReader reader = OleDbHelper.ExecuteReader(sql, SouceID))
               {
                   // If several rows come back, the last non-NULL name read is kept.
                   while (reader.Read())
                   {
                       if (reader["devicename"] != System.DBNull.Value)
                           deviceName = reader["devicename"].ToString();
                    
                   }
               }               
           }
           catch (Exception e)
           {
               log.Log(PRollingLog.logLevel.ERROR, "Exception Getting DeviceName for mapped machine from database: " + e);               
           }

           return deviceName;
        }

        /// <summary>
        /// Keeps first occurrences in their original order, e.g. [3, 5, 3] gives [3, 5]. Each item
        /// must unbox to int, or the foreach throws.
        /// </summary>
        private ArrayList removeDuplicatesFromList(ArrayList list)
        {
            ArrayList newList = new ArrayList();

            foreach (int id in list)
            {
                if (!newList.Contains(id))
                {
                    newList.Add(id);
                }
            }

            return newList;
        }
    }
}

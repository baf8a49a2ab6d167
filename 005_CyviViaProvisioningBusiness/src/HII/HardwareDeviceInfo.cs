/*
 * Records the hardware devices reported for a computer and picks a driver file for each of them.
 * HardwareDeviceInfo pairs a device name with its ordered hardware ids and derives an MD5 and a
 * SHA-256 hex key from them. ProcessHardwareDeviceInfoList uses those keys to find or create a
 * Prov_Hardware_Info row and to link that row to a computer. HiiDetectionLogic reads those links
 * back through DeviceInfos. FindMatchingInfForHardwareDeviceInfo then searches a SQLite driver
 * database, found through Database_Path, for an assigned package or the best scored INF. Most
 * results, including the make and model ids, the device list and the paths, are loaded on first
 * use and cached per instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;
using System.Data;
using CyviVia.ManagementSuite.Data;
using System.Data.Common;
using CyviVia.ManagementSuite.KeyValue;
using Microsoft.Win32;
using System.IO;
using System.Data.SQLite;

namespace CyviVia.Provisioning.Business.HII
{
    public class HardwareDeviceInfo
    {
        public string hardwareName = "";
        /// <summary>
        /// Order matters here: index 0 is the primary id used for assigned drivers, and each index
        /// is folded into both hash keys.
        /// </summary>
        public List<string> hardwareIds = new List<string>();
        /// <summary>
        /// _hash and _hash256 are computed once, on first read; changing hardwareName or
        /// hardwareIds afterwards does not refresh them.
        /// </summary>
        private string _hash;
        private string _hash256;
        public HardwareDeviceInfo(string hardwareName, List<string> hardwareIds)
        {
            this.hardwareName = hardwareName;
            this.hardwareIds = hardwareIds;
        }

        private HardwareDeviceInfo() { }

        /// <summary>
        /// Builds the name followed by one "LDHWID{index}:{id}" piece per id. For example, name
        /// "NIC" with ids "A" and "B" gives "NICLDHWID0:ALDHWID1:B". The result is the MD5 of that
        /// string's ASCII bytes as 32 uppercase hex digits, after the dashes BitConverter puts
        /// between bytes are removed.
        /// </summary>
        public string hash{
            get{
                if (null == _hash){
                    string allValues = this.hardwareName;
                    for (int i = 0; i < this.hardwareIds.Count; i++)
                    {
                        allValues += String.Format("LDHWID{0}:{1}", i, this.hardwareIds[i]);
                    }

                    MD5 md5 = MD5.Create ();
                    // Encoding.ASCII turns each non-ASCII character into '?', so such characters
                    // do not tell two keys apart.
                    _hash = BitConverter.ToString (md5.ComputeHash(Encoding.ASCII.GetBytes (allValues))).Replace("-", string.Empty);
                }

                return _hash;
            }
        }

        /// <summary>
        /// Uses the same input string as hash, hashed with SHA-256, which gives 64 hex digits; this
        /// is the key written for newly inserted rows.
        /// </summary>
        public string hash256
        {
            get
            {
                if (null == _hash256)
                {
                    string allValues = this.hardwareName;
                    for (int i = 0; i < this.hardwareIds.Count; i++)
                    {
                        allValues += String.Format("LDHWID{0}:{1}", i, this.hardwareIds[i]);
                    }

                    // Hash with SHA256 per QA Task 40243 and 2.0.3 requirements.
                    SHA256 sha256 = SHA256.Create ();
                    _hash256 = BitConverter.ToString (sha256.ComputeHash(Encoding.ASCII.GetBytes (allValues))).Replace ("-", string.Empty);
                }

                return _hash256;
            }
        }

        private static PRollingLog log = new PRollingLog ("HardwareDeviceInfo");

        /// <summary>
        /// Runs one transaction per device. It looks up the stored row by the MD5 key, then by the
        /// SHA-256 key, and inserts the device and its ids only when neither matches; it then links
        /// the row to computerId if that link is missing. A failure rolls back and logs only that
        /// device and the loop moves on, so true is returned even when some devices were not saved.
        /// </summary>
        public static bool ProcessHardwareDeviceInfoList(List<HardwareDeviceInfo> devices, int computerId)
        {
            using (IDatabase dbInstance = ((Database)DBCache.db).GetDatabaseInstance())
            {
                string compareIdQuery = "select Prov_Hardware_Info_Idn from Prov_Hardware_Info WHERE HardwareHash = ?";
                // The OUTPUT clause makes ExecuteScalar return the identity of the new row; the
                // row stores the name and the SHA-256 key, never the MD5 one.
                string insertInfoQuery = "insert into prov_hardware_info output inserted.prov_hardware_info_idn values (?, ?)";
                string checkComputeridQuery = "select prov_hardware_info_idn from prov_hardware_info_to_computer WHERE prov_hardware_info_idn = ? AND computer_idn = ?";
                string insertHwToComputerQuery = "insert into PROV_HARDWARE_INFO_TO_COMPUTER values (?, ?)";
                string insertIdQuery = "insert into prov_hardware_id values (?, ?, ?)";

                foreach (HardwareDeviceInfo device in devices)
                {
                    try
                    {   
                        dbInstance.BeginTransaction();

                        int prov_hardware_info_idn = -1;
                        // Rows whose HardwareHash holds the MD5 key are still matched, so such a
                        // device is not inserted a second time under its SHA-256 key.
                        DbDataReader reader = dbInstance.ExecuteDbReader(compareIdQuery, device.hash);
                        if (reader.HasRows)
                        {
                            reader.Read();
                            prov_hardware_info_idn = (int)reader[0];
                            reader.Dispose();
                        }
                        else
                        {
                              reader.Close();

                            // Per QA Task 40243 and 2.0.3: Check by sha256 hash string value.
                              reader = dbInstance.ExecuteDbReader(compareIdQuery, device.hash256);
                              if (reader.HasRows)
                              {
                                  reader.Read();
                                  prov_hardware_info_idn = (int)reader[0];
                                  reader.Dispose();
                              }
                              else
                              {
                                  reader.Dispose();
                                  prov_hardware_info_idn = (int)dbInstance.ExecuteScalar(insertInfoQuery, device.hardwareName, device.hash256);

                                  // Each id is stored with its zero-based position aa, so the
                                  // order of hardwareIds, which both hash keys depend on, can be
                                  // rebuilt.
                                  for (int aa = 0; aa < device.hardwareIds.Count; aa++)
                                  {
                                      dbInstance.ExecuteNonQuery(insertIdQuery, device.hardwareIds[aa], prov_hardware_info_idn, aa);
                                  }
                              }          

                        }

                        // The link check lets the same device be reported again for one computer:
                        // the second run finds the pair and inserts nothing.
                        object[] checkCidParams = new object[] { prov_hardware_info_idn, computerId };
                        DbDataReader cidReader = dbInstance.ExecuteDbReader(checkComputeridQuery, checkCidParams);
                        if (!cidReader.HasRows)
                        {
                            cidReader.Dispose();
                            object[] insertCidParams = new object[] { prov_hardware_info_idn, computerId };
                            dbInstance.ExecuteNonQuery(insertHwToComputerQuery, insertCidParams);
                        }
                        cidReader.Dispose();

                        dbInstance.CommitTransaction();

                    }
                    catch (Exception e)
                    {
                        dbInstance.RollbackTransaction();
                        log.Log(PRollingLog.logLevel.ERROR, "Exception ProcessHardwareDeviceInfoList: {0}", e.Message);
                    }
                }
            }
            return true;
        }

    }


    /// <summary>
    /// Every cached value below belongs to the computerIdn and os given at construction, and
    /// nothing here refreshes them.
    /// </summary>
    public class HiiDetectionLogic
    {
        private int computerIdn;
        private HiiOperatingSystem os;
        private HiiDetectionLogic() { }
        public HiiDetectionLogic(int computerIdn, HiiOperatingSystem os)
        {
            this.computerIdn = computerIdn;
            this.os = os;
        }

        /// <summary>
        /// -1 means both "not loaded yet" and "no match", so when the driver database has no
        /// matching row the lookup runs again on every read.
        /// </summary>
        private int _bothMakeModelIdn = -1;
        private int BothMakeModelIdn
        {
            get
            {
                if (-1 == _bothMakeModelIdn)
                {
                    SetMakeModelIdns();
                }
                
                return _bothMakeModelIdn;
            }
        }

        private int _makeModelIdn = -1;
        private int MakeModelIdn
        {
            get
            {
                if (-1 == _makeModelIdn)
                {
                    SetMakeModelIdns();
                }
                
                return _makeModelIdn;
            }
        }

        /// <summary>
        /// Reads the computer's manufacturer and model from COMPSYSTEM; a row must exist, since
        /// Rows[0] is read. It then sets both ids from the SQLite driver database: first the entry
        /// for architecture 'Both', then the one for the OS's own architecture. If the database
        /// file is absent, both fields stay -1.
        /// </summary>
        private void SetMakeModelIdns()
        {
            string make;
            string model;
            using (IDatabase dbInstance = ((Database)DBCache.db).GetDatabaseInstance())
            {
                string query = "SELECT Manufacturer, Model FROM COMPSYSTEM WHERE Computer_Idn = ?";
                object[] parameters = new object[] { computerIdn };
                DataTable result = dbInstance.ExecuteDataTable(query, parameters);
                CyviVia.ManagementSuite.Data.RowHelper row = new RowHelper (result.Rows[0]);
                make = row.GetString("Manufacturer");
                model = row.GetString("Model");
            }

            if (File.Exists(Database_Path))
            {
                // A path starting with two backslashes, a UNC path, gets one more backslash in
                // front before it goes into the connection string.
                using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + (Database_Path.StartsWith("\\\\") ? "\\" : "") + Database_Path + ";Version=3"))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(cnn))
                    {
                        cnn.Open();
                        //first get the idn for the combination both/bootstrap
                        cmd.CommandText = "Select MakeModel_Idn from MakeModel where MakeName = @MakeName AND ModelName = @ModelName AND OS_Idn in (select OS_Idn from OS where MajorVersion = @MajorVersion and MinorVersion = @MinorVersion and ClientOrServer = @ProductType) AND Arch_idn in (Select Arch_IDN from Architecture where architecture = 'Both')";
                        int minorversion = os.MinorVersion;
                        // XP x64 is looked up with minor version 1 instead of the OS's own value;
                        // the parameters are not cleared, so the second query uses that value too.
                        if (HiiOperatingSystem.HiiOsName.XPx64 == os.HiiNameEnum)
                        {
                            minorversion = 1;
                        }
                        cmd.Parameters.AddWithValue("@MakeName", make);
                        cmd.Parameters.AddWithValue("@ModelName", model);
                        cmd.Parameters.AddWithValue("@MajorVersion", os.MajorVersion);
                        cmd.Parameters.AddWithValue("@MinorVersion", minorversion);
                        cmd.Parameters.AddWithValue("@ProductType", os.IsServer ? 1 : 0);
                        // ExecuteScalar returns null when nothing matches. That becomes -1.
                        // MakeModel_Idn is an INTEGER column, which comes back as a long.
                        int? ret = (int?)(long?)cmd.ExecuteScalar();
                        _bothMakeModelIdn =  ret.HasValue ? ret.Value : -1;

                        cmd.CommandText = "Select MakeModel_Idn from MakeModel where MakeName = @MakeName AND ModelName = @ModelName AND OS_Idn in (select OS_Idn from OS where MajorVersion = @MajorVersion and MinorVersion = @MinorVersion and ClientOrServer = @ProductType) AND Arch_idn in (Select Arch_IDN from Architecture where architecture = @Architecture)";
                        // Only @Architecture is added here; the make, model, version and product
                        // type parameters from the first query stay bound.
                        cmd.Parameters.AddWithValue("@Architecture", os.Architecture.ToString());

                        ret = (int?)(long?)cmd.ExecuteScalar();
                        _makeModelIdn = ret.HasValue ? ret.Value : -1;
                    }
                }
            }
        }

        private PRollingLog _log;
        /// <summary>
        /// Created on first use and pointed at log\Provisioning\HII.log under the install path.
        /// </summary>
        private PRollingLog log
        {
            get
            {
                if (null == _log)
                {
                    _log = new PRollingLog("Hii");
                    _log.LogPath = InstallInfo.InstallPath + @"\log\Provisioning\HII.log";
                }
                return _log;
            }
        }


        public static string HII_APP = "HII";
        public static string HII_UNC_ROOT_KEY = "HIIDriverFilesRootPath";
        private Dictionary<int, string> _matchingInfs;
        private string _HIIDriverFilesRootPath;
        /// <summary>
        /// Returns (id, path) for the first lookup that hits. The order is: an assigned driver for
        /// the primary id under the 'Both' make/model, then under the OS-architecture make/model,
        /// then an automatic match trying each hardware id in turn. The key is -1 with an empty
        /// path when nothing matches, when the device has no ids, or when the driver database file
        /// is missing.
        /// </summary>
        public KeyValuePair<int, string> FindMatchingInfForHardwareDeviceInfo(HardwareDeviceInfo device)
        {
            // 18883:  
            // Device Upgrades are verified during HII actions, but the 
            // named infFile is an assigned_driver. If the update wins 
            // against the other assigned drivers matching the normal criteria, 
            // it will not be used. Therefore DeviceUpgrades will trump other choices

            int deviceId = -1;
            string filepath = string.Empty;
            if (0 < device.hardwareIds.Count && File.Exists (Database_Path))
            {
                //We no longer need to use the 3 machines ids (Model, Chassis, Base Board), because HII version 1.1 supports multiple IDs from all adapters.
                //We just need to use the primary ID - but we must do that before using multiple IDs.
                using (SQLiteConnection cnn = new SQLiteConnection("Data Source=" + (Database_Path.StartsWith("\\\\") ? "\\" : "") + Database_Path + ";Version=3"))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(cnn))
                    {
                        cnn.Open();

                        // Only the first three columns are read below: 0 inffiles_idn, 1
                        // package_idn, 2 package_name.
                        cmd.CommandText = "Select inffiles_idn, package_idn, package_name, Package_Processed, assigned_idn from assigned_driver where deviceid = @PrimaryId AND assigned_idn in (select assigned_idn from makemodel_assigned where makemodel_idn = @MakeModelIdn)";
                        // The parameter object is kept so the second pass can change just its
                        // value and rerun the same command.
                        SQLiteParameter paramMmodelIdn = new SQLiteParameter("@MakeModelIdn", BothMakeModelIdn);
                        cmd.Parameters.AddWithValue("@PrimaryId", device.hardwareIds[0]);
                        cmd.Parameters.Add(paramMmodelIdn);
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            // Empty columns come back as DBNull, so each column is read only
                            // when it holds a value.
                            if (!reader.IsDBNull(0))
                            {
                                deviceId = reader.GetInt32(0);
                            }
                            // A package id, when present, replaces the INF id, and the package
                            // name becomes the path. For example, inffiles_idn 12 with package_idn
                            // 40 and name "Pkg" gives (40, "Pkg"). With only the INF id, the path
                            // stays empty and is filled from InfFiles at the end.
                            if (!reader.IsDBNull(1))
                            {
                                deviceId = reader.GetInt32(1);
                                filepath = reader.GetString(2);
                            }
                        }
                        reader.Dispose();

                        // Still -1 when there was no row, or when the row's two id columns were
                        // both null.
                        if (-1 == deviceId)
                        {
                            //UPDATE 18275: Now that we have split platforms we need to match the speciifc platform
                            paramMmodelIdn.Value = MakeModelIdn;
                            reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    deviceId = reader.GetInt32(0);
                                }
                                if (!reader.IsDBNull(1))
                                {
                                    deviceId = reader.GetInt32(1);
                                    filepath = reader.GetString(2);
                                }
                            }
                            reader.Dispose();

                        }

                        if (-1 == deviceId)
                        {
                            // The inner query picks one valid INF for this id, the OS major and
                            // minor version, and the OS architecture or 'BOTH', preferring the
                            // lowest score and then the newest date. The outer query joins it to
                            // InfFileList for its folder and file name.
                            cmd.CommandText = "select inffiles.inffiles_idn, inffiles.filepath, inffilelist.filename from inffiles, inffilelist where inffiles.inffiles_idn in (select inffiles.inffiles_idn from inffiles, devices, OS, architecture, inffilelist where device = @DeviceId and majorVersion = @MajorVersion and minorVersion = @MinorVersion and (architecture = @Architecture OR architecture = 'BOTH') AND Inffiles.Inffiles_idn = InfFileList.Inffiles_idn AND InfFiles.InfFiles_Idn = Devices.InfFiles_idn AND Devices.Os_Idn = OS.OS_Idn AND Devices.Arch_Idn = Architecture.Arch_Idn AND isvalid = 'true' order by score asc, date desc LIMIT 1) AND Inffiles.Inffiles_idn = InfFileList.Inffiles_idn";
                            cmd.Parameters.Clear();

                            cmd.Parameters.AddWithValue("@MajorVersion", os.MajorVersion); 
                            cmd.Parameters.AddWithValue("@MinorVersion", os.MinorVersion);
                            cmd.Parameters.AddWithValue("@Architecture", os.Architecture.ToString ());

                            SQLiteParameter paramDeviceId = new SQLiteParameter("@DeviceId");
                            cmd.Parameters.Add(paramDeviceId);

                            // Ids are tried in list order and the first one with a match wins, so
                            // earlier ids take priority.
                            foreach (string hwopt in device.hardwareIds)
                            {
                                paramDeviceId.Value = hwopt;
                                reader = cmd.ExecuteReader();
                                if (reader.Read())
                                {
                                    deviceId = reader.GetInt32(0);
                                    filepath = reader.GetString(1) + reader.GetString(2);
                                    log.Log(PRollingLog.logLevel.VERBOSE, "FindMatchingInfForHardwareDeviceInfo automatically matched deviceID:{0} with theName: {1}", deviceId.ToString (), filepath);
                                    break;
                                }
                                reader.Dispose();
                            }
                        }

                        // Reached with an id but no path, which happens for an assigned driver
                        // that has no package; the folder and file name then come from InfFiles.
                        if (-1 != deviceId && filepath == string.Empty)
                        {
                            //Can't depend on the InfFileList for the file name. Some devices might have a file name longer than 32 chars
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Id", deviceId);
                            cmd.CommandText = "select FilePath, FileName from InfFiles where InfFiles_IDN = @Id";
                            reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                filepath = reader.GetString(0) + reader.GetString(1);
                                log.Log(PRollingLog.logLevel.VERBOSE, "FindMatchingInfForHardwareDeviceInfo manually matched deviceID:{0} with theName: {1}", deviceId.ToString(), filepath);
                            }
                        }
                    }
                }
            }

            return new KeyValuePair<int, string>(deviceId, filepath);
        }

        /// <summary>
        /// Built once from DeviceInfos. Devices with no match are left out, and when two devices
        /// resolve to the same id, the later device's path replaces the earlier one.
        /// </summary>
        public Dictionary<int, string> MatchingInfs
        {
            get
            {
                Dictionary<int, string> infs = new Dictionary<int, string>();
                if (null == _matchingInfs)
                {
                    foreach (HardwareDeviceInfo info in DeviceInfos)
                    {
                        KeyValuePair<int, string> kv = FindMatchingInfForHardwareDeviceInfo(info);
                        if (-1 != kv.Key)
                        {
                            infs[kv.Key] = kv.Value;
                        }
                    }
                    _matchingInfs = infs;
                }

                return _matchingInfs;
            }
        }

        List<HardwareDeviceInfo> _deviceInfos;
        /// <summary>
        /// Loads, once, every device linked to computerIdn: first the name of each linked
        /// Prov_Hardware_Info row, then that row's hardware ids sorted by Hardware_Id_Order. A row
        /// with no stored ids yields an empty list, which FindMatchingInfForHardwareDeviceInfo then
        /// skips.
        /// </summary>
        public List<HardwareDeviceInfo> DeviceInfos
        {
            get
            {
                if (null == _deviceInfos)
                {
                    List<HardwareDeviceInfo> infos = new List<HardwareDeviceInfo>();
                    string query = "SELECT Prov_Hardware_Info_Idn, HardwareName FROM PROV_HARDWARE_INFO WHERE Prov_Hardware_Info_Idn IN (SELECT Prov_Hardware_Info_Idn FROM PROV_HARDWARE_INFO_TO_COMPUTER WHERE Computer_Idn = ?)";
                    object[] parameters = new object[] { computerIdn };
                    Dictionary<int, string> kvp = new Dictionary<int, string>();
                    using (IDatabase dbInstance = ((Database)DBCache.db).GetDatabaseInstance())
                    {
                        DataTable result = dbInstance.ExecuteDataTable(query, parameters);
                        for (int i = 0; i < result.Rows.Count; i++)
                        {
                            ManagementSuite.Data.RowHelper row = new RowHelper (result.Rows[i]);
                            kvp.Add(row.GetInt("Prov_Hardware_Info_Idn"), row.GetString("HardwareName"));
                        }

                        string hwopts = "SELECT HardwareId FROM PROV_HARDWARE_ID WHERE Prov_Hardware_Info_Idn = ? ORDER BY Hardware_Id_Order";
                        foreach (KeyValuePair<int, string> infoPair in kvp)
                        {
                            List<string> hardwareIds = new List<string>();

                            object[] hwParam = new object[] { infoPair.Key };
                            DataTable hwResult = dbInstance.ExecuteDataTable(hwopts, hwParam);
                            for (int i = 0; i < hwResult.Rows.Count; i++)
                            {
                                ManagementSuite.Data.RowHelper row = new RowHelper (hwResult.Rows[i]);
                                hardwareIds.Add(row.GetString("HardwareId"));
                            }
                            infos.Add(new HardwareDeviceInfo(infoPair.Value, hardwareIds));
                        }
                    }
                    _deviceInfos = infos;
                }
                
                return _deviceInfos;
            }
        }

        /// <summary>
        /// Reads the root path from the key-value store under HII_APP and HII_UNC_ROOT_KEY, then
        /// falls back to the drivers folder on the core server's share. Errors from either step are
        /// swallowed, so the result can be null or empty; only a non-empty value stays cached.
        /// </summary>
        private string HIIDriverFilesRootPath
        {
            get
            {
                if (String.IsNullOrEmpty(_HIIDriverFilesRootPath)) {
                    IKeyValue s = DBProvider.GetKeyValueInstance();
                    try
                    {
                        _HIIDriverFilesRootPath = s.GetStringValue(HII_APP, HII_UNC_ROOT_KEY);
                    }
                    catch (Exception) { }
                    
                    if (String.IsNullOrEmpty(_HIIDriverFilesRootPath))
                    {
                        try
                        {
                            _HIIDriverFilesRootPath = InstallInfo.CoreSharePath(String.Format(@"\\{0}\ldmain\cyvivia\files\drivers", ((Database)DBCache.db).CoreFQDN));
                        }
                        catch (Exception) { }
                    }
                }

                return _HIIDriverFilesRootPath;
            }
            // Writes only to the key-value store; a value already cached in
            // _HIIDriverFilesRootPath, and any Database_Path built from it, keep their old values.
            set
            {
                IKeyValue s = DBProvider.GetKeyValueInstance();
                s.SetStringValue(HII_APP, HII_UNC_ROOT_KEY, value);
            }
        }

        string _db3path;
        /// <summary>
        /// Resolves to drivers.db3 inside the HII root path, else to drivers.db3 on the core share,
        /// else to c:\drivers.db3, and caches the first non-empty result.
        /// </summary>
        public string Database_Path
        {
            get
            {
                if (String.IsNullOrEmpty(_db3path))
                {
                    string root = null;
                    try
                    {
                        root = HIIDriverFilesRootPath;
                    }
                    catch (Exception) 
                    {
                        // If reading the root throws, this local path is set but root stays null,
                        // so the core-share path below still replaces it whenever it can be built.
                        _db3path = @"c:\drivers.db3";
                    }
                    if (String.IsNullOrEmpty(root))
                    {
                        try
                        {
                            _db3path = InstallInfo.CoreSharePath(string.Format(@"\\{0}\ldmain\cyvivia\files\drivers\drivers.db3", ((Database)DBCache.db).CoreFQDN));
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        _db3path = root + @"\drivers.db3";
                    }
                }

                if (String.IsNullOrEmpty(_db3path))
                {
                    _db3path = @"c:\drivers.db3";    
                }

                return _db3path;
            }
        }
    }
}

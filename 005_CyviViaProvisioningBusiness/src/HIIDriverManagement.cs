/*
 * Opens one SQLite driver database per process and answers driver-management queries against it:
 * INF files, the devices they list, OS and architecture rows, make/model records and the driver
 * assignments that link them. getInstance builds the single object, whose constructor runs
 * Initialize; Initialize resolves the database file path, runs a repository check, opens the
 * shared connection and records the outcome in a loaded flag. Most SQLite methods test that flag
 * first and return an empty or failure value when it is false, and most log exceptions to a
 * rolling log and return whatever was gathered so far. A few members query a separate inventory
 * database through OleDbHelper, and GetMakeModelAssignments merges both sources. CloseDatabase
 * clears the singleton so the next getInstance reopens the file.
 */
namespace CyviVia.Provisioning.Business
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;
    using System.Windows.Forms;
    using CyviVia.DataServices;
    using CyviVia.ManagementSuite;
    using CyviVia.ManagementSuite.Database;
    using CyviVia.Provisioning.Business.HII;
    using CyviVia.Provisioning.Data;

    /// <summary>
    /// Both constructors are private, so callers reach this class only through getInstance, and
    /// every query runs on the one connection it holds.
    /// </summary>
    public class HIIDriverManagement
    {
        // Create a db handle for the singleton class
        private static HIIDriverManagement instance = null;
        /// <summary>
        /// Cached database file path. Once it is non-empty, Database_Path returns it unchanged and
        /// never resolves the path again; the path-taking constructor fills it before Initialize so
        /// that value is used as is.
        /// </summary>
        private String _db3path;
        /// <summary>
        /// Backing field for _log; stays null until the first message is written.
        /// </summary>
        private PRollingLog log;
        /// <summary>
        /// Application name and key under which the driver root folder is read from and written to
        /// the key-value store.
        /// </summary>
        public static String HII_APP = "HII";
        public static String HII_UNC_ROOT_KEY = "HIIDriverFilesRootPath";
        /// <summary>
        /// Package name that marks a device as disabled rather than pointing at a real package;
        /// GetMakeModelAssignments shows a localized label in its place.
        /// </summary>
        public static String HII_DISABLED_DEVICE = "PROV_DISABLE_DEVICE";
        /// <summary>
        /// Cached driver root folder; null until HIIDriverFilesRootPath resolves a value.
        /// </summary>
        private String _HIIDriverFilesRootPath = null;



        /// <summary>
        /// Creates the rolling log on first use and points it at log\Provisioning\HII.log under the
        /// install path, so nothing is written to disk until a method logs.
        /// </summary>
        private PRollingLog _log
        {
            get
            {
                if (log == null)
                {
                    log = new PRollingLog("Hii");
                    log.LogPath = InstallInfo.InstallPath + "\\log\\Provisioning\\HII.log";
                }
                return log;
            }
        }


        // gets the HIIDriverFilesRootPath key from keyvalue, max 255 chars
        private String HIIDriverFilesRootPath 
        {
            get 
            {
                // The check reruns on every read while the cache is empty, so a lookup that failed
                // or found nothing is tried again on the next access.
                if (String.IsNullOrEmpty(_HIIDriverFilesRootPath))
                {
                    IKeyValue kv = DBProvider.GetKeyValueInstance();

                    try
                    {
                        // Any failure reading the key-value store is ignored so the core-share
                        // fallback below still gets its chance.
                        _HIIDriverFilesRootPath = kv.GetStringValue(HII_APP, HII_UNC_ROOT_KEY);
                    }
                    catch (Exception)
                    {
                        // swallow any exceptions
                    }


                    // Fallback when no key is stored: a drivers folder on the core server's share,
                    // with the core's FQDN as the host, passed through InstallInfo.CoreSharePath.
                    // If that also throws, the property returns null and callers must cope with
                    // it.
                    if (String.IsNullOrEmpty(_HIIDriverFilesRootPath))
                    {
                        try
                        {
                            _HIIDriverFilesRootPath = InstallInfo.CoreSharePath(String.Format("\\\\{0}\\ldmain\\cyvivia\\files\\drivers", ((Database)DBCache.db).CoreFQDN));
                        }
                        catch (Exception)
                        {
                            // swallow any exceptions
                        }
                    }
                }
                return _HIIDriverFilesRootPath;
            }
            // Writes only to the key-value store; the cached _HIIDriverFilesRootPath and _db3path
            // are left as they are, so an instance that has already resolved them keeps its old
            // values.
            set 
            {
                IKeyValue kv = DBProvider.GetKeyValueInstance();
                kv.SetStringValue(HII_APP, HII_UNC_ROOT_KEY, value);
            }
        }

        //used only for "display" purposes, remove the 3 \ from the path
        public String Database_PathView
        {
            // Strips one backslash when the path starts with three. For example
            // "\\\srv\share\drivers.db3" becomes "\\srv\share\drivers.db3"; a path starting with
            // two backslashes or a drive letter comes back unchanged.
            get
            {
                String strPath = Database_Path;
                if (strPath.StartsWith("\\\\\\"))
                {
                    strPath = strPath.Remove(0, 1);
                }

                return strPath;
            }
        }
        
        // the path to the drivers.db3
        public String Database_Path
        {
            // Resolves the database file in three steps: the driver root folder joined with
            // drivers.db3, else drivers.db3 on the core share, else c:\drivers.db3. The result is
            // cached in _db3path, so the lookup happens at most once per instance once it
            // succeeds.
            get 
            {
                if (String.IsNullOrEmpty(_db3path))
                {
                    String driverlibrarypath = null;
                    // If reading the root folder throws, the local default is set, but
                    // driverlibrarypath stays null. The core-share branch below therefore still
                    // runs and replaces the default when it succeeds.
                    try
                    {
                        driverlibrarypath = HIIDriverFilesRootPath;
                    }
                    catch (Exception)
                    {
                        // this is only invoked in the is not set case so we default when this happens
                        _db3path = @"c:\drivers.db3";
                    }

                    if (String.IsNullOrEmpty(driverlibrarypath))
                    {
                        try
                        {
                            _db3path = InstallInfo.CoreSharePath(String.Format("\\\\{0}\\ldmain\\cyvivia\\files\\drivers\\drivers.db3", ((Database)DBCache.db).CoreFQDN));
                        }
                        catch (Exception)
                        {
                            // swallow any exceptions
                        }
                    }
                    else
                    {
                        // For example a root of "\\srv\drivers" gives "\\srv\drivers\drivers.db3".
                        _db3path = System.IO.Path.Combine(driverlibrarypath, "drivers.db3");
                    }
                }

                // Final guard so the property never returns null or empty, even when every lookup
                // above failed.
                if (String.IsNullOrEmpty(_db3path))
                {
                    _db3path = @"c:\drivers.db3";
                }
                return _db3path;
            }
        }

        // did the database open or not
        private bool _loadedDB = false;
        /// <summary>
        /// True only after the connection has opened; it is set false on a missing file, on any
        /// exception during Initialize, and by CloseDatabase.
        /// </summary>
        private bool _LoadedDB
        {
            get 
            {
                return _loadedDB; 
            }
            set 
            { 
                _loadedDB = value; 
            }
        }

        /// <summary>
        /// Read-only view of the load flag; callers use it to tell an empty result from an unopened
        /// database.
        /// </summary>
        public bool Database_Loaded
        {
            get { return _LoadedDB; }
        }

        // db connection
        private SQLiteConnection _conn;

        /// <summary>
        /// Creates the instance on the first call, and again after CloseDatabase has cleared it.
        /// Creating it opens the database, so the first call carries the cost of the path lookup,
        /// the repository check and the open.
        /// </summary>
        public static HIIDriverManagement getInstance()
        {
            // Create only one instance of the database connection
            if (instance == null)
            {
                instance = new HIIDriverManagement();
            }

            return instance;
        }

        /*
        /// <summary>
        /// initialize db, difference constructors
        /// </summary>
        /// <returns></returns>
        */

        private HIIDriverManagement()
        {
            // The result of Initialize is not kept; callers read Database_Loaded to learn whether
            // the open worked.
            Initialize();
        }

        private HIIDriverManagement(string path)
        {
            // Seeds the path before Initialize so Database_Path returns this value instead of
            // resolving one.
            _db3path = path;
            Initialize();
        }

        /*
        /// <summary>
        /// closes the database
        /// </summary>
        /// <returns></returns>
        */
        public bool CloseDatabase()
        {
            // Only acts when the database is open. The return value is the load flag afterwards,
            // so false means either closed now or never opened. Clearing the singleton makes the
            // next getInstance build and open a fresh object; anyone still holding this object
            // gets empty results, because its flag is now false.
            if ( _LoadedDB )
            {
                _conn.Close();
                GC.Collect();
                _LoadedDB = false;
                instance = null; // force it to re-create it self
            }
            return _LoadedDB;
        }

        /// <summary>
        /// Returns false only when an exception was thrown. A missing database file still returns
        /// true with the load flag false, so the flag, not the return value, tells whether queries
        /// will run.
        /// </summary>
        bool Initialize()
        {
            try
            {
                // The repository check runs on the driver root folder, which may be null, and it
                // runs before the file-exists test, so anything it does to the database file is in
                // place before the connection opens.
                HiiRepositoryUpdater hiiRepositoryUpdater = new HiiRepositoryUpdater(this.HIIDriverFilesRootPath);
                hiiRepositoryUpdater.CheckDatabase();

                // Database_Path is read again here; it is cached by now, so the existence test and
                // the connection string use the same path.
                if (File.Exists(Database_Path))
                 {
                    // The leading backslash added here turns a UNC path "\\host\..." into a Data
                    // Source starting with three backslashes; a local path takes none.
                    _conn = new SQLiteConnection(@"Data Source=" + (Database_Path.StartsWith(@"\\") ? @"\" : "") + Database_Path + @";Version=3");
                    _conn.Open();
                    _LoadedDB = true;
                }
                else
                {
                    _LoadedDB = false;
                }
            }
            catch
            {
                _LoadedDB = false;
                return false;
            }
            return true;
        }

        /*
        /// <summary>
        /// returns the list of inf path 
        /// </summary>
        /// <param name="FilePath">INF file path</param>
        /// <returns>ArrayList <Inf></Inf></returns>
        */
        
        public ArrayList GetListOfInfbyPath(string filepath)
        {
            // Returns InfFiles rows ordered by FilePath, all rows when filepath is empty,
            // otherwise those whose FilePath begins with filepath. Rows are then folded so only
            // the first path under each first-level folder below the prefix is kept. The result
            // suits browsing one folder level at a time.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetListOfInfbyPath");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                if (String.IsNullOrEmpty(filepath))
                    cmd.CommandText = "Select * from InfFiles order by FilePath";
                else
                {
                    cmd.CommandText = "Select * from InfFiles where FilePath like @Search order by FilePath";
                    // LIKE with a trailing % makes this a prefix match, so % or _ inside filepath
                    // also act as wildcards, and SQLite's LIKE ignores ASCII case.
                    cmd.Parameters.AddWithValue("@Search", filepath + "%");
                }
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Inf driverInf = new Inf();
                    // Columns are read by position from Select *, which relies on the table's
                    // column order of id, FilePath, FileName.
                    driverInf.InfIdn = reader.GetInt32(0);
                    driverInf.FilePath = reader.GetString(1);
                    driverInf.FileName = reader.GetString(2);
                    // The first row is always kept. Each later row is compared with the last row
                    // kept, not the previous row read; ordering by FilePath keeps rows that share
                    // a first folder next to each other, so this comparison is enough to fold
                    // them.
                    if (returnValue.Count > 0)
                    {
                        // Both paths lose the prefix's length. For example, with prefix "\a\", a
                        // kept "\a\x\1\" and a new "\a\x\2\" become "x\1\" and "x\2\"; both start
                        // with "x", so the new row is skipped, while "\a\y\" gives "y" and is
                        // added. A remainder with no backslash makes IndexOf return -1, Substring
                        // throws, and the catch ends the scan with the rows kept so far.
                        string infFilePath = driverInf.FilePath.Remove(0, (filepath ?? String.Empty).Length);
                        string returnFilePath = ((Inf)returnValue[returnValue.Count - 1]).FilePath.Remove(0, (filepath ?? String.Empty).Length);
                        /* the filepath is the base, add it*/
                        if (driverInf.FilePath == filepath || driverInf.FilePath == "\\" )
                        {
                            returnValue.Add(driverInf);
                        }
                        /* the filepath is the same, don't add*/
                        else if (infFilePath.Substring(0, infFilePath.IndexOf("\\")) == returnFilePath.Substring(0, returnFilePath.IndexOf("\\")))
                        {
                            //do nothing
                        }
                        else
                        {
                            returnValue.Add(driverInf);
                        }
                    }
                    else
                    {
                        returnValue.Add(driverInf);
                    }
                }
            }
            catch (Exception error)
            {
                // An exception stops the scan; the rows collected before it are still returned.
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetListOfInfbyPath: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Search by some string
        /// </summary>
        /// <param name="SearchString">search value</param>
        /// <returns>ArrayList<Inf></returns>
        */
        
        public ArrayList SearchInf(string searchString)
        {
            // Returns id, FilePath and FileName for every InfFiles row whose file name or path
            // contains searchString, in the order SQLite returns them.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for SearchInf");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                // A query is built only for a non-empty search string. The single @Search value is
                // used for both columns, and the % on each side makes it a contains match; for
                // example "net" matches both "e1000net.inf" and a path containing "\network\".
                if (!String.IsNullOrEmpty(searchString))
                {
                    cmd.CommandText = "Select InfFiles_idn,FilePath,FileName from InfFiles where FileName like @Search or FilePath like @Search";
                    cmd.Parameters.AddWithValue("@Search", "%" + searchString + "%");
                }
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Inf driverInf = new Inf();
                    driverInf.InfIdn = reader.GetInt32(0);
                    driverInf.FilePath = reader.GetString(1);
                    driverInf.FileName = reader.GetString(2);
                    returnValue.Add(driverInf);
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in SearchInf: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }


        /*
        /// <summary>
        /// return a ordered list of all inf's added.
        /// </summary>
        /// <returns>list of inf ArrayList <Inf></returns>
        */
        
        public ArrayList GetListOfInf()
        {
            // Unlike GetListOfInfbyPath, returns every InfFiles row ordered by FilePath with no
            // folding by folder.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetListOfInf");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select * from InfFiles order by FilePath";
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Inf driverInf = new Inf();
                    driverInf.InfIdn = reader.GetInt32(0);
                    driverInf.FilePath = reader.GetString(1);
                    driverInf.FileName = reader.GetString(2);
                    returnValue.Add(driverInf);
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetListOfInf: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Gets a list of all make models
        /// </summary>
        /// <returns></returns>
        */
        
        public ArrayList GetListOfMakeModel()
        {
            // Lists make/model records together with their OS friendly name and architecture name.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetListOfMakeModel");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                // The inner join to MakeModel_Assigned keeps only make/models with at least one
                // assignment, and distinct removes the duplicates that several assignments would
                // produce. Only the make's Name is filled on each Make object.
                cmd.CommandText = "Select distinct m.MakeModel_idn, MakeName, ModelName, OSFriendlyName, Architecture from MakeModel m, OS o, MakeModel_Assigned a, Architecture arch where m.MakeModel_idn = a.MakeModel_idn and o.OS_idn = m.OS_idn and arch.Arch_idn = m.Arch_idn";

                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    MakeModel make = new MakeModel();
                    make.MakeModel_idn = reader.GetInt32(0);
                    Make mk = new Make();
                    mk.Name = reader.GetString(1);
                    make.Make = mk;
                    make.Model = reader.GetString(2);
                    make.OS = reader.GetString(3);
                    make.Architecture = reader.GetString(4);

                    returnValue.Add(make);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetListOfMakeModel: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Get Distinct List of make names
        /// </summary>
        /// <returns></returns>
        */
        
        public ArrayList GetListOfMake()
        {
            // Lists every distinct make name in MakeModel, whether or not the make has
            // assignments, unlike GetListOfMakeModel.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetListOfMake");
                return returnValue;
            }
            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select distinct MakeName from MakeModel m";

                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Make make = new Make();
                    make.Name = reader.GetString(0);

                    returnValue.Add(make);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetListOfMake: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }
        
        /*
        /// <summary>
        /// model list for a make
        /// </summary>
        /// <param name="Make"></param>
        /// <returns></returns>
        */
        
        public ArrayList GetListOfModelbyMake(String makeName)
        {
            // Same joins and assignment requirement as GetListOfMakeModel, limited to one make and
            // ordered by model name.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetListOfModelbyMake");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                // MakeName must match exactly, since = is used rather than LIKE; the :MakeName
                // placeholder is bound by the parameter named MakeName below.
                cmd.CommandText = "Select distinct m.MakeModel_idn, MakeName, ModelName, OSFriendlyName, Architecture from MakeModel m, OS o, MakeModel_Assigned a, Architecture arch where m.MakeModel_idn = a.MakeModel_idn and o.OS_idn = m.OS_idn and arch.Arch_idn = m.Arch_idn and m.MakeName = :MakeName order by ModelName";
                cmd.Parameters.Add(new SQLiteParameter("MakeName", makeName));
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    MakeModel make = new MakeModel();
                    make.MakeModel_idn = reader.GetInt32(0);
                    Make mk = new Make();
                    mk.Name = reader.GetString(1);
                    make.Make = mk;
                    make.Model = reader.GetString(2);
                    make.OS = reader.GetString(3);
                    make.Architecture = reader.GetString(4);
                    returnValue.Add(make);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetListOfModelbyMake: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Get the Make Model IDN
        /// </summary>
        /// <param name="Make"></param>
        /// <param name="Model"></param>
        /// <param name="os"></param>
        /// <param name="Arch"></param>
        /// <returns></returns>
        */
        
        public int GetMakeModelIDN(String Make, String Model, OS os, Architecture Arch)
        {
            /* returns -1 if the entry doesn't exist yet, 0 if the database is not loaded.*/
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetMakeModelIDN");
                return 0;
            }

            SQLiteDataReader reader = null;
            // Starts at -1 so a query that finds no row, or one that throws, reports the entry as
            // absent.
            int returnValue = -1;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                // All four fields must match; the OS and architecture are compared by id, so os
                // and Arch must carry ids read from the database. A null os or Arch throws inside
                // the try and returns -1.
                cmd.CommandText = "Select MakeModel_idn from MakeModel Where MakeName = :Make and ModelName = :Model and OS_idn = :OS_idn and Arch_idn = :Arch_idn";
                cmd.Parameters.Add(new SQLiteParameter("Make", Make));
                cmd.Parameters.Add(new SQLiteParameter("Model", Model));
                cmd.Parameters.Add(new SQLiteParameter("OS_idn", os.OS_idn));
                cmd.Parameters.Add(new SQLiteParameter("Arch_idn", Arch.Arch_idn));

                reader = cmd.ExecuteReader();
                // Only the first matching row is read; any further duplicates are ignored.
                if (reader.Read())
                {
                    returnValue = reader.GetInt32(0);
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetMakeModelIDN: " + error.ToString());
                returnValue = -1;
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Gets the Make Model Info for that IDN
        /// </summary>
        /// <param name="MakeModelIDN"></param>
        /// <returns>MakeModelInfo or null if MakeModelIDN didn't exist</returns>
        */
        
        public MakeModelInfo GetMakeModelFromIDN(int MakeModelIDN)
        {
            // Returns null when the database is closed, when no row has this id, or when the query
            // throws.
            MakeModelInfo returnValue = null;

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for MakeModelInf");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select MakeName, ModelName, OS_idn, Arch_idn from MakeModel where MakeModel_idn = :MakeModelIDN";
                SQLiteParameter p = new SQLiteParameter("MakeModelIDN", MakeModelIDN);
                cmd.Parameters.Add(p);
                reader = cmd.ExecuteReader();
                // Each row replaces the previous object, so if several rows matched, the last one
                // read is returned. The id is copied from the argument, not read back from the
                // row.
                while (reader.Read())
                {
                    returnValue = new MakeModelInfo();
                    returnValue.MakeModel_idn = MakeModelIDN;
                    returnValue.MakeName = reader.GetString(0);
                    returnValue.ModelName = reader.GetString(1);
                    returnValue.OS_idn = reader.GetInt32(2);
                    returnValue.Arch_idn = reader.GetInt32(3);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetMakeModelFromIDN: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Gets the Architecture
        /// </summary>
        /// <param name="Arch_idn"></param>
        /// <returns></returns>
        */
        
        public Architecture GetArchitectureFromIDN(int Arch_idn)
        {
            // Returns null when nothing matches. Only the Arch text is filled on the returned
            // object; its Arch_idn is left at its default rather than set to the argument.
            Architecture returnValue = null;

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetArchitectureFromIDN");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select Architecture from Architecture where Arch_idn = :ARCHIDN";
                SQLiteParameter p = new SQLiteParameter("ARCHIDN", Arch_idn);
                cmd.Parameters.Add(p);
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    returnValue = new Architecture();
                    returnValue.Arch = reader.GetString(0);
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetArchitectureFromIDN: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Saves the information in the database
        /// </summary>
        /// <param name="MakeModel_idn"></param>
        /// <param name="Assigned_idn"></param>
        /// <param name="deviceID"></param>
        /// <param name="infFiles_idn"></param>
        /// <param name="FriendlyName"></param>
        /// <param name="Package_idn"></param>
        /// <param name="Package_Name"></param>
        /// <param name="Editing"></param>
        /// <returns></returns>
        */
        
        public bool Assign(int MakeModel_idn, int Assigned_idn, String deviceID, int infFiles_idn, String FriendlyName, int Package_idn, String Package_Name, bool Editing)
        {
            /*
              * MakeModel_idn = MakeModel.ID
              * Assigned_idn = Assigned.ID (-1 for insert, existing for update)
              * deviceID = Device.ID
              * infFiles_idn = Driver.ID
              * Package_Name = Package Name
              */

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for Assign");
                return false;
            }

            // count holds the affected-row count of the last statement run, and that count decides
            // the return value at the end.
            int count = 0;
            try
            {
                // An Assigned_idn of -1 takes the insert branch; any other value updates that
                // existing row in place.
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                //insert if -1
                if (Assigned_idn != -1)
                {
                    using (SQLiteTransaction transaction = _conn.BeginTransaction())
                    {
                        // The update rewrites device, INF, friendly name and package columns only.
                        // MakeModel_idn is not used on this path, so the row keeps its existing
                        // make/model link.
                        cmd.CommandText = "Update Assigned_Driver set deviceID = :deviceID, InfFiles_IDN = :InfFiles_IDN, FriendlyName = :FriendlyName, Package_idn = :Package_idn, Package_Name = :Package_Name WHERE Assigned_idn = :Assigned_idn";
                        cmd.Parameters.Add(new SQLiteParameter("deviceID", deviceID));
                        cmd.Parameters.Add(new SQLiteParameter("InfFiles_IDN", infFiles_idn));
                        cmd.Parameters.Add(new SQLiteParameter("FriendlyName", FriendlyName));
                        cmd.Parameters.Add(new SQLiteParameter("Package_idn", Package_idn));
                        cmd.Parameters.Add(new SQLiteParameter("Package_Name", Package_Name));
                        cmd.Parameters.Add(new SQLiteParameter("Assigned_idn", Assigned_idn));

                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.WARNING, "FAILED Update Driver assignment to deviceID: {0}, InfFiles_IDN: {1}, and FriendlyName: {2}", deviceID, infFiles_idn, FriendlyName);
                            // Returning here leaves the using block without Commit, and disposing
                            // an uncommitted SQLiteTransaction rolls it back, so nothing from this
                            // call is kept.
                            return false;
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.WARNING, "Updated Driver assignment to deviceID: {0}, InfFiles_IDN: {1}, and FriendlyName: {2}", deviceID, infFiles_idn, FriendlyName);
                        }

                        cmd.Dispose();
                        transaction.Commit();
                    }
                }
                else
                {
                    using (SQLiteTransaction transaction = _conn.BeginTransaction())
                    {
                        // New rows start with Package_Processed set to 0.
                        cmd.CommandText = "Insert into Assigned_Driver (deviceID,InfFiles_IDN,FriendlyName,Package_idn,Package_Name,Package_Processed) Values (:deviceID,:InfFiles_IDN,:FriendlyName,:Package_idn,:Package_Name,0)";

                        cmd.Parameters.Add(new SQLiteParameter("deviceID", deviceID));
                        cmd.Parameters.Add(new SQLiteParameter("InfFiles_IDN", infFiles_idn));
                        cmd.Parameters.Add(new SQLiteParameter("FriendlyName", FriendlyName));
                        cmd.Parameters.Add(new SQLiteParameter("Package_idn", Package_idn));
                        cmd.Parameters.Add(new SQLiteParameter("Package_Name", Package_Name));

                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.WARNING, "FAILED Insert Driver assignment to deviceID: {0}, InfFiles_IDN: {1}, and FriendlyName: {2}", deviceID, infFiles_idn, FriendlyName);
                            return false;
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "Insert Added Driver assignment to deviceID: {0}, InfFiles_IDN: {1}, and FriendlyName: {2}", deviceID, infFiles_idn, FriendlyName);
                        }

                        cmd.Dispose();

                        cmd = new SQLiteCommand(_conn);
                        // last_insert_rowid gives the rowid of the most recent insert on this
                        // connection, the Assigned_Driver row just added, so it must run before
                        // any other insert on _conn.
                        cmd.CommandText = "select last_insert_rowid()";
                        // The 64-bit rowid is narrowed to int; a value above int.MaxValue makes
                        // Convert.ToInt32 throw, which lands in the catch and rolls back.
                        int last_idn = (int)Convert.ToInt32(cmd.ExecuteScalar());

                        // Links the new assignment to its make/model. Both inserts share the
                        // transaction, so if this one does not add exactly one row, the return
                        // below rolls back the Assigned_Driver insert too.
                        cmd.CommandText = "insert into MakeModel_Assigned (MakeModel_idn,Assigned_idn) Values (:MakeModel_idn,:Assigned_idn)";
                        cmd.Parameters.Add(new SQLiteParameter("MakeModel_idn", MakeModel_idn));
                        cmd.Parameters.Add(new SQLiteParameter("Assigned_idn", last_idn));
                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.WARNING, "MakeModel_Assigned FAILED to MakeModel_idn: {0} with Assigned_idn: {1}", MakeModel_idn, last_idn);
                            return false;
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "MakeModel_Assigned completed to MakeModel_idn: {0} with Assigned_idn: {1}", MakeModel_idn, last_idn);
                        }
                        // Commit is reached only after every statement affected exactly one row.
                        transaction.Commit();
                    }
                }
            }
            catch (Exception error)
            {
                // An exception leaves the using block early, so the transaction is disposed
                // uncommitted and rolled back.
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in Assign: " + error.ToString());
                count = 0;
            }
            // count holds the result of the last statement run. After an exception it is reset to
            // 0, so an assignment that was rolled back is reported as failed.
            if (count == 1)
            {
                _log.Log(PRollingLog.logLevel.VERBOSE, "Driver Assign returning successful");
                return true;
            }
            else
            {
                _log.Log(PRollingLog.logLevel.WARNING, "Driver Assign failed");
                return false;
            }
        }

        /*
        /// <summary>
        /// Gets assigned driver info
        /// </summary>
        /// <param name="MakeModelIDN"></param>
        /// <returns></returns>
        */
        
        public ArrayList GetAssignedInfo(int MakeModelIDN)
        {
            // Lists every assignment linked to one make/model, with its friendly name, device id,
            // package name and INF file name and path.
            ArrayList returnValue = new ArrayList();
            /* return any errors*/
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetAssignedInfo");
                return returnValue;
            }
            SQLiteDataReader reader = null;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                // The left outer join keeps assignments that have no INF row, such as package-only
                // ones; their INF columns come back as NULL and are turned into empty strings
                // below.
                cmd.CommandText = "select FriendlyName, DeviceID, Package_Name, FileName, FilePath from MakeModel_Assigned m, Assigned_Driver a Left Outer Join InfFiles i ON i.InfFiles_IDN = a.InfFiles_IDN where  m.MakeModel_idn = :MakeModelIDN and m.Assigned_idn = a.Assigned_idn";
                SQLiteParameter p = new SQLiteParameter("MakeModelIDN", MakeModelIDN);
                cmd.Parameters.Add(p);
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    AssignedDriver assigned = new AssignedDriver();
                    assigned.Name = reader.GetString(0);
                    assigned.DeviceID = reader.GetString(1);
                    assigned.PackageName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        assigned.InfFile = reader.GetString(3);
                    }
                    else 
                    {
                        assigned.InfFile = "";
                    }
                    if (!reader.IsDBNull(4))
                    {
                        assigned.InfFilePath = reader.GetString(4);
                    }
                    else 
                    {
                        assigned.InfFilePath = ""; 
                    }
                    returnValue.Add(assigned);
                }
                reader.Close();
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetAssignedInfo: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        ///  to remove assignment from driver management page
        /// </summary>
        /// <param name="Assigned_idn"></param>
        /// <returns></returns>
        */
        
        public bool RemovAssignment(int Assigned_idn)
        {
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for RemovAssignment");
                return false;
            }
            // An id of -1 skips both deletes, so count stays 0 and the method returns false.
            int count = 0;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                if (Assigned_idn != -1)
                {
                    using (SQLiteTransaction transaction = _conn.BeginTransaction())
                    {
                        // A count other than 1 here is only logged; the second delete still runs.
                        cmd.CommandText = "delete from Assigned_Driver WHERE Assigned_idn = :Assigned_idn";
                        cmd.Parameters.Add(new SQLiteParameter("Assigned_idn", Assigned_idn));
                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.ERROR, "Failed to remove assignment from Assigned_Driver for Assigned_idn: {0}", Assigned_idn);
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "Removed assignment from Assigned_Driver for Assigned_idn: {0}", Assigned_idn);
                        }
                        cmd.Dispose();
                        cmd = new SQLiteCommand(_conn);
                        cmd.CommandText = "delete from MakeModel_Assigned WHERE Assigned_idn = :Assigned_idn";
                        cmd.Parameters.Add(new SQLiteParameter("Assigned_idn", Assigned_idn));

                        // The result rests on this second delete affecting exactly one row. If the
                        // assignment were linked to two make/models, the count of 2 would return
                        // false inside the using block and roll back both deletes.
                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.ERROR, "Failed to remove assignment from MakeModel_Assigned for Assigned_idn: {0}", Assigned_idn);
                            return false;
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "Removed assignment from MakeModel_Assigned for Assigned_idn: {0}", Assigned_idn);
                        }
                        cmd.Dispose();
                        transaction.Commit();
                    }
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in RemovAssignment: " + error.ToString());
            }
            if (count == 1)
            {
                return true;
            }
            return false;
        }


        /*
        /// <summary>
        /// Removes the MakeModelIDN
        /// </summary>
        /// <param name="MakeModel_idn"></param>
        /// <returns></returns>
        */
        public bool RemoveMakeModel(int MakeModel_idn)
        {
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for RemoveMakeModel");
                return false;
            }

            // Removes a make/model in three steps within one transaction: its links in
            // MakeModel_Assigned, then every Assigned_Driver row no longer linked to any
            // make/model, then the MakeModel row itself. An id of -1 does nothing and returns
            // false.
            int count = 0;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                if (MakeModel_idn != -1)
                {
                    using (SQLiteTransaction transaction = _conn.BeginTransaction())
                    {
                        // The count here equals the number of assignments linked to the
                        // make/model; a count other than 1, such as three assignments, is only
                        // logged, and the removal goes on.
                        cmd.CommandText = "delete from MakeModel_Assigned WHERE MakeModel_idn = :MakeModel_idn";
                        cmd.Parameters.Add(new SQLiteParameter("MakeModel_idn", MakeModel_idn));
                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.ERROR, "Failed to delete MakeModel_Assigned for MakeModel_idn: {0}", MakeModel_idn);
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "Removed MakeModel_Assigned for MakeModel_idn: {0}", MakeModel_idn);
                        }

                        cmd.Dispose();
                        cmd = new SQLiteCommand(_conn);
                        // This orphan sweep covers the whole table, not just this make/model's
                        // rows, so it also clears any Assigned_Driver row that was already
                        // unlinked before this call.
                        cmd.CommandText = "delete from Assigned_Driver WHERE Assigned_idn NOT IN (select distinct Assigned_idn from MakeModel_Assigned)";
                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.ERROR, "Failed to delete WHERE Assigned_idn NOT IN (select distinct Assigned_idn from MakeModel_Assigned");
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "Deleted assignment from Assigned_Driver WHERE Assigned_idn NOT IN (select distinct Assigned_idn from MakeModel_Assigned");
                        }
                        cmd.Dispose();


                        cmd = new SQLiteCommand(_conn);
                        cmd.CommandText = "delete from MakeModel WHERE MakeModel_idn = :MakeModel_idn";
                        cmd.Parameters.Add(new SQLiteParameter("MakeModel_idn", MakeModel_idn));

                        // Only this last delete must affect exactly one row; otherwise the early
                        // return rolls back all three steps.
                        count = cmd.ExecuteNonQuery();
                        if (count != 1)
                        {
                            _log.Log(PRollingLog.logLevel.ERROR, "Failed to delete MakeModel for MakeModel_idn: {0}", MakeModel_idn);
                            return false;
                        }
                        else
                        {
                            _log.Log(PRollingLog.logLevel.VERBOSE, "Removed MakeModel for MakeModel_idn: {0}", MakeModel_idn);
                        }

                        cmd.Dispose();
                        transaction.Commit();
                    }
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in RemoveMakeModel: " + error.ToString());
            }
            // After a commit the last count is 1, so this returns true.
            if (count >= 1)
            {
                return true;
            }
            return false;
        }

        /*
        /// <summary>
        /// Search drivers by some string
        /// </summary>
        /// <param name="SearchString"></param>
        /// <returns>SortableBindingList<SearchResult></SearchResult></returns>
        */
        
        public SortableBindingList<SearchResult> SearchDrivers(String SearchString)
        {
            // Returns one row per distinct INF and device pairing in which the device id, INF
            // path, manufacturer, version or file name contains SearchString, wrapped in a
            // sortable binding list.
            SortableBindingList<SearchResult> returnValue = new SortableBindingList<SearchResult>();
            /* return any errors*/
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for SearchDrivers");
                return returnValue;
            }
            SQLiteDataReader reader = null;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select distinct i.FileName, d.Device, i.Version, d.Manufacturer, i.InfFiles_idn, i.FilePath from Devices d, InfFiles i where d.InfFiles_idn = i.InfFiles_IDN and (d.Device like @Search or i.FilePath like @Search or d.Manufacturer like @Search or i.Version like @Search or i.FileName like @Search)";
                // A null SearchString concatenates as empty, giving "%%", which matches every row.
                cmd.Parameters.AddWithValue("@Search", "%" + SearchString + "%");
                reader = cmd.ExecuteReader();
                SearchResult result = null;
                while (reader.Read())
                {
                    result = new SearchResult();
                    result.InfFile = reader.GetString(0);
                    result.DeviceID = reader.GetString(1);
                    result.Version = reader.GetString(2);
                    result.Manufacturer = reader.GetString(3);
                    result.InfFile_idn = reader.GetInt32(4);
                    result.Path = reader.GetString(5);
                    returnValue.Add(result);
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in SearchDrivers: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// gets the OS info for the OS_idn
        /// </summary>
        /// <param name="OS_idn"></param>
        /// <returns></returns>
        */
        
        public OS GetOSFromIDN(int OS_idn)
        {

            // Returns null when nothing matches; if several rows matched, the last one read would
            // be returned.
            OS returnValue = null;

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetOSFromIDN");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select OS_idn, MajorVersion, MinorVersion, OSName, OSFriendlyName, ClientOrServer from OS where OS_idn = :OSIDN";
                SQLiteParameter p = new SQLiteParameter("OSIDN", OS_idn);
                cmd.Parameters.Add(p);
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    returnValue = new OS();
                    returnValue.OS_idn = reader.GetInt32(0);
                    returnValue.MajorVersion = reader.GetInt32(1);
                    returnValue.MinorVersion = reader.GetInt32(2);
                    returnValue.OSName = reader.GetString(3);
                    returnValue.OSFriendlyName = reader.GetString(4);
                    returnValue.ClientOrServer = reader.GetInt32(5);
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetOSFromIDN: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Get all OS's
        /// </summary>
        */
        
        public ArrayList OSList
        {
            get 
            {
                // Runs the query on every read of the property; nothing is cached, so each access
                // costs a full query of the OS table.
                ArrayList returnValue = new ArrayList();

                if (!Database_Loaded)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for OSList");
                    return returnValue;
                }

                SQLiteDataReader reader = null;

                try
                {
                    // Every OS field is read with GetString or GetInt32, so a NULL in any column
                    // throws and ends the list early through the catch.
                    SQLiteCommand cmd = new SQLiteCommand(_conn);
                    cmd.CommandText = "Select OS_idn, MajorVersion, MinorVersion, OSName, OSFriendlyName, ClientOrServer from OS";
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        OS os = new OS();
                        os.OS_idn = reader.GetInt32(0);
                        os.MajorVersion = reader.GetInt32(1);
                        os.MinorVersion = reader.GetInt32(2);
                        os.OSName = reader.GetString(3);
                        os.OSFriendlyName = reader.GetString(4);
                        os.ClientOrServer = reader.GetInt32(5);
                        returnValue.Add(os);
                    }
                }
                catch (Exception error)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in OSList: " + error.ToString());
                }
                if (reader != null)
                {
                    reader.Close();
                }
                return returnValue;
            }
        }

        /*
        /// <summary>
        /// get all architectures
        /// </summary>
        */
        
        public ArrayList ArchitectureList
        {
            get
            {
                // Like OSList, queries the Architecture table again on every read.
                ArrayList returnValue = new ArrayList();

                if (!Database_Loaded)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for ArchitectureList");
                    return returnValue;
                }

                SQLiteDataReader reader = null;

                try
                {
                    SQLiteCommand cmd = new SQLiteCommand(_conn);
                    cmd.CommandText = "Select Arch_idn,Architecture from Architecture";
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Architecture arch = new Architecture();
                        arch.Arch_idn = reader.GetInt32(0);
                        arch.Arch = reader.GetString(1);
                        returnValue.Add(arch);
                    }
                }
                catch (Exception error)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in ArchitectureList: " + error.ToString());
                }
                if (reader != null)
                {
                    reader.Close();
                }
                return returnValue;
            }
        }

        /*
        /// <summary>
        /// Get list of distinct make names from CI DB
        /// </summary>
        */

        public ArrayList MakeList
        {
            get
            {
                // Reads the inventory database through OleDbHelper rather than the SQLite file, so
                // it neither checks nor depends on Database_Loaded.
                ArrayList returnValue = new ArrayList();

                /* try statement for data reader */
                try
                {
                    using (IDataReader reader = OleDbHelper.ExecuteReader("select distinct Manufacturer from CompSystem Order by Manufacturer", null))
                    {
                        while (reader.Read())
                        {
                            // Values are converted with ToString, so a NULL manufacturer (DBNull)
                            // becomes an empty string in the list.
                            returnValue.Add(reader.GetValue(0).ToString());
                        }
                    }
                }
                catch (Exception error)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Exception in MakeList: " + error.ToString());
                }
                return returnValue;
            }
        }

        /*
        /// <summary>
        /// gets distinct Models for that make from the CI DB
        /// </summary>
        /// <param name="Make"></param>
        /// <returns></returns>
        */

        public ArrayList GetModelList(String Make)
        {
            // Also reads the inventory database; an exception yields an empty or partial list,
            // never null.
            ArrayList returnValue = new ArrayList();

            /* try statement for data reader */
            try
            {
                // The ? placeholder is positional and is filled from the single-element array, so
                // the manufacturer must match exactly.
                using (IDataReader reader = OleDbHelper.ExecuteReader("select distinct Model from CompSystem where Manufacturer = ? order by Model", new Object[] { Make }))
                {
                    while (reader.Read())
                    {
                        returnValue.Add(reader.GetValue(0).ToString());
                    }
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetModelList: " + error.ToString());
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Save make model
        /// </summary>
        /// <param name="MakeInfo"></param>
        /// <returns></returns>
        */

        public int SaveMakeModelInfo(MakeModelInfo MakeInfo)
        {
            // Inserts a MakeModel row and returns its new rowid, or -1 when the database is closed
            // or the insert throws. No check for an existing identical row is made here;
            // GetMakeModelIDN performs that lookup.
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for SaveMakeModelInfo");
                return -1;
            }

            SQLiteCommand cmd = new SQLiteCommand(_conn);
            int last_idn = -1;
            try
            {

                using (SQLiteTransaction transaction = _conn.BeginTransaction())
                {
                    cmd.CommandText = "Insert into MakeModel (MakeName,ModelName,OS_idn,Arch_idn) Values (:MakeName,:ModelName,:OS_idn,:Arch_idn)";
                    cmd.Parameters.Add(new SQLiteParameter("MakeName", MakeInfo.MakeName));
                    cmd.Parameters.Add(new SQLiteParameter("ModelName", MakeInfo.ModelName));
                    cmd.Parameters.Add(new SQLiteParameter("OS_idn", MakeInfo.OS_idn));
                    cmd.Parameters.Add(new SQLiteParameter("Arch_idn", MakeInfo.Arch_idn));

                    // A row count other than 1 is only logged; the rowid is still read and the
                    // transaction still committed.
                    int count = cmd.ExecuteNonQuery();
                    if (count != 1)
                    {
                        _log.Log(PRollingLog.logLevel.ERROR, "Failed to Insert into MakeModel for MakeName: {0}, ModelName: {1}, OS_idn: {2}, Arch_idn: {3}", MakeInfo.MakeName, MakeInfo.ModelName, MakeInfo.OS_idn, MakeInfo.Arch_idn);
                    }
                    else
                    {
                        _log.Log(PRollingLog.logLevel.VERBOSE, "Inserted into MakeModel for MakeName: {0}, ModelName: {1}, OS_idn: {2}, Arch_idn: {3}", MakeInfo.MakeName, MakeInfo.ModelName, MakeInfo.OS_idn, MakeInfo.Arch_idn);
                    }
                    cmd.Dispose();

                    cmd = new SQLiteCommand(_conn);
                    cmd.CommandText = "select last_insert_rowid()";
                    // Read on the same connection, inside the same transaction and straight after
                    // the insert, so it returns the row just added.
                    last_idn = (int)Convert.ToInt32(cmd.ExecuteScalar());
                    transaction.Commit();
                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in SaveMakeModelInfo: " + error.ToString());
            }
            return last_idn;
        }

        /*
        /// <summary>
        /// Makes a list of the assignments for the Make, Model, OS and Architecture.
        /// The device names and their DeviceIDs (HWIDs) are read from the CI DB
        /// and combined with the assignments saved in the DriverDB.
        /// </summary>
        /// <param name="Make"></param>
        /// <param name="Model"></param>
        /// <param name="os"></param>
        /// <param name="Arch"></param>
        /// <returns></returns>
        */
        public SortableBindingList<MakeModelAssignment> GetMakeModelAssignments(String Make, String Model, OS os, Architecture Arch)
        {

            // Plain listing: no driver auto-detection and no restriction on INF folder.
            return GetMakeModelAssignments(Make, Model, os, Arch, false, String.Empty);
        }

        /*
         * Return a list of make model assignments
         */
        public SortableBindingList<MakeModelAssignment> GetMakeModelAssignments(String Make, String Model, OS os, Architecture Arch, bool DoDetection, String TreePath)
        {
            // Builds the device list in four stages: distinct devices from the inventory database
            // for matching computers; an optional best-driver lookup for each device; the
            // assignments saved in SQLite for this make, model, OS and architecture; and a merge
            // that copies saved assignment fields onto matching devices. Saved assignments for
            // devices absent from the inventory list are not returned.
            SortableBindingList<MakeModelAssignment> returnValue = new SortableBindingList<MakeModelAssignment>();
            // Holds the saved assignments read from SQLite until the final merge stage.
            ArrayList tmpReturnValue = new ArrayList();
            /* test for Database loaded before allowing execution of method */
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetMakeModelAssignments");
                return returnValue;
            }

            try
            {
                MakeModelAssignment tmp;
                string platformSQL = "select distinct b.Name, HWID, ClassGUID  from CompSystem a, PnPDevices b, Operating_System o where a.Manufacturer = ? and a.Model = ? and o.OSType like ? and a.Computer_Idn = b.Computer_Idn and o.Computer_Idn = a.Computer_Idn ";
                // The ? placeholders are filled in order from Make, Model and FriendlyOS. The
                // architecture clause appended next has no placeholders, so it does not shift that
                // order, and each fragment ends in a space so the concatenation stays valid SQL.
                string architectureSQL = "" ;

                // append the string to match platform
                if (Arch.FriendlyArchitecture == "x64")
                {
                    // FriendlyArchitecture "x64" keeps OS types containing 64, "x86" keeps those
                    // without it, and "Both" or any other value adds no filter, since
                    // architectureSQL stays empty.
                    architectureSQL = "and o.OSType like '%64%' ";
                }
                else if (Arch.FriendlyArchitecture == "Both")
                {
                    architectureSQL = "";
                }
                else if (Arch.FriendlyArchitecture == "x86")
                {
                    architectureSQL = "and o.OSType Not like '%64%' ";
                }
                // add platform (x86 or x64) to sql
                platformSQL += architectureSQL; 

                //the OS.FriendlyName gets stored in CI DB with the Build #
                String FriendlyOS = "%" + os.OSFriendlyName + "%";

                // For example an OS friendly name of "Windows 10" is matched as "%Windows 10%", so
                // any OSType containing that text qualifies.
                using (DataTable tbl = OleDbHelper.ExecuteTable(platformSQL, new Object[] { Make, Model, FriendlyOS }))
                {
                    foreach (DataRow row in tbl.Rows)
                    {
                        tmp = new MakeModelAssignment();
                        tmp.DeviceName = row.ItemArray.GetValue(0).ToString();
                        tmp.DeviceID = row.ItemArray.GetValue(1).ToString();
                        tmp.ClassGuid = row.ItemArray.GetValue(2).ToString();

                        // The device goes into the result list before detection runs, so detection
                        // fills in fields on an object the list already holds.
                        returnValue.Add(tmp);

                        // lookup HWIDs for device and see if we can do automated assignment based on auto-detection or not
                        if (DoDetection)
                        {
                            // Finds the hardware-info group that contains this device's HWID and
                            // returns every HWID in that group ordered by Hardware_Id_Order, so
                            // the candidate ids are tried in that order. Reassigning platformSQL
                            // here does not affect the inventory table already read.
                            platformSQL = "Select HardwareId, Hardware_Id_Order from PROV_HARDWARE_ID where prov_Hardware_Info_Idn in (select Prov_Hardware_Info_Idn from PROV_HARDWARE_ID where HardwareId = ?) order by Hardware_Id_Order";
                            using (IDataReader hwidReader = OleDbHelper.ExecuteReader(platformSQL, new Object[] { tmp.DeviceID }))
                            {
                                // look for existing driver
                                bool done = false;
                                if (hwidReader != null)
                                {
                                    // The loop stops once done is set, so later HWIDs are not
                                    // tried after one of them has produced a driver.
                                    while (hwidReader.Read() && !done)
                                    {
                                        string hwidSearchString = hwidReader.GetValue(0).ToString();
                                        using (SQLiteCommand cmd = new SQLiteCommand(_conn))
                                        {
                                            string archSQL = string.Empty;
                                            string treePathSQL = string.Empty;
                                            // Arch.Arch, not FriendlyArchitecture, picks the INF
                                            // filter: "x86" allows x86 or BOTH, "AMD64" allows
                                            // AMD64 or BOTH, and any other value allows all three.
                                            if (Arch.Arch == "x86")
                                                archSQL = "AND (architecture = 'x86' OR architecture = 'BOTH') ";
                                            else if (Arch.Arch == "AMD64")
                                                archSQL = "AND (architecture = 'AMD64' OR architecture = 'BOTH') ";
                                            else
                                                archSQL = "AND (architecture = 'AMD64' OR architecture = 'x86'OR architecture = 'BOTH') ";
                                            // A tree path limits candidates to INFs whose FilePath
                                            // starts with it, matched with a trailing %.
                                            if (!String.IsNullOrEmpty(TreePath))
                                                treePathSQL = "AND FilePath like @TreePath ";
                                            // The subquery picks the one valid INF for this HWID
                                            // and OS major and minor version with the lowest
                                            // score, newest date breaking ties, through LIMIT 1.
                                            // The outer query returns rows for that INF only, once
                                            // for each of its InfFileList rows, and every such row
                                            // carries the same values.
                                            cmd.CommandText = "select inffiles.filepath, inffiles.filename, inffiles.InfFiles_idn " +
                                                "from inffiles, inffilelist " +
                                                "where inffiles.inffiles_idn in " +
                                                    "(select inffiles.inffiles_idn " +
                                                       "from inffiles, devices, OS, architecture, inffilelist " +
                                                       "where device = :DeviceID " +
                                                        "and majorVersion = :MajorOSVersion " +
                                                        "and minorVersion = :MinorOSVersion " +   
                                                        archSQL +
                                                        treePathSQL +
                                                        "AND Inffiles.Inffiles_idn = InfFileList.Inffiles_idn " +
                                                        "AND InfFiles.InfFiles_Idn = Devices.InfFiles_idn " +
                                                        "AND Devices.Os_Idn = OS.OS_Idn " +
                                                        "AND Devices.Arch_Idn = Architecture.Arch_Idn " +
                                                        "AND isvalid = 'true' order by score asc, date desc LIMIT 1) " +
                                                "AND Inffiles.Inffiles_idn = InfFileList.Inffiles_idn";
                                            cmd.Parameters.Add(new SQLiteParameter("DeviceID", hwidSearchString));
                                            cmd.Parameters.Add(new SQLiteParameter("MajorOSVersion", os.MajorVersion));
                                            cmd.Parameters.Add(new SQLiteParameter("MinorOSVersion", os.MinorVersion));
                                            cmd.Parameters.Add(new SQLiteParameter("Architecture", Arch.FriendlyArchitecture));
                                            if (!String.IsNullOrEmpty(TreePath))
                                                cmd.Parameters.AddWithValue("@TreePath", TreePath + "%");
                                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                                            {
                                                while (reader.Read())
                                                {   // only the best driver is returned, sorted ascending by score then descending by date
                                                    if (!reader.IsDBNull(1) && !String.IsNullOrEmpty(reader.GetString(1)))
                                                    {
                                                        // A NULL or empty file name leaves any earlier value
                                                        // in place; a NULL id sets -1.
                                                        tmp.PotentialAssigned_Driver = reader.GetString(1);
                                                    }
                                                    if (!reader.IsDBNull(2))
                                                    {
                                                        tmp.PotentialInfFiles_idn = reader.GetInt32(2);
                                                    }
                                                    else
                                                    {
                                                        tmp.PotentialInfFiles_idn = -1;
                                                    }
                                                    // A HWID with no matching row leaves done false, so
                                                    // the next HWID in the group is tried.
                                                    done = true; // assume the first match is the desired one
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                /* select the make model assignments*/
                using (SQLiteCommand cmd = new SQLiteCommand(_conn))
                {
                    // The left outer join keeps assignments with no INF row, so package-only or
                    // disabled-device assignments still appear with a NULL file name.
                    cmd.CommandText = "Select a.DeviceID, i.FileName, i.InfFiles_idn, a.Package_Name, a.Package_idn, a.Assigned_idn, a.FriendlyName from MakeModel m,MakeModel_Assigned ma,Assigned_Driver a Left Outer Join InfFiles i on i.InfFiles_IDN = a.InfFiles_IDN where m.MakeModel_idn = ma.MakeModel_idn and m.OS_idn = :OS_idn and m.Arch_idn = :Arch_idn and ma.Assigned_idn = a.Assigned_idn and m.MakeName = :MakeName and m.ModelName = :ModelName";
                    cmd.Parameters.Add(new SQLiteParameter("MakeName", Make));
                    cmd.Parameters.Add(new SQLiteParameter("ModelName", Model));
                    cmd.Parameters.Add(new SQLiteParameter("OS_idn", os.OS_idn));
                    cmd.Parameters.Add(new SQLiteParameter("Arch_idn", Arch.Arch_idn));

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tmp = new MakeModelAssignment();
                            tmp.DeviceID = reader.GetString(0);
                            // The INF file name is shown when present; otherwise the package name,
                            // or the localized disabled label when the package name is
                            // HII_DISABLED_DEVICE.
                            if (!reader.IsDBNull(1) && !String.IsNullOrEmpty(reader.GetString(1)))
                            {
                                tmp.Assigned_Driver = reader.GetString(1);
                            }
                            else
                            {
                                //in the case were no inf file assigned (good or bad) we display the package name instead.
                                if (reader.GetString(3) == HII_DISABLED_DEVICE)
                                {
                                    tmp.Assigned_Driver = L10n.GetString("HII.Disabled.Driver");
                                }
                                else
                                {
                                    tmp.Assigned_Driver = reader.GetString(3);
                                }
                            }

                            // -1 marks an assignment that has no INF file.
                            if (!reader.IsDBNull(2))
                            {
                                tmp.InfFiles_idn = reader.GetInt32(2);
                            }
                            else
                            {
                                tmp.InfFiles_idn = -1;
                            }
                            tmp.Package_idn = reader.GetInt32(4);
                            tmp.Assigned_idn = reader.GetInt32(5);
                            // DeviceName is taken from the saved FriendlyName. The merge below
                            // matches on it as well as on DeviceID, so the saved name must equal
                            // the inventory device name exactly for the assignment to show.
                            tmp.DeviceName = reader.GetString(6);
                            tmpReturnValue.Add(tmp);

                        }
                        reader.Close();
                    }
                }

                /* update the return arraylist with the assignment information */

                foreach (MakeModelAssignment assign in tmpReturnValue)
                {
                    // Each saved assignment is compared with every device: all matching devices
                    // receive its fields, and if two saved rows match the same device, the one
                    // read later wins.
                    foreach (MakeModelAssignment mma in returnValue)
                    {
                        if ((assign.DeviceID == mma.DeviceID) && (assign.DeviceName == mma.DeviceName))
                        {
                            mma.Assigned_Driver = assign.Assigned_Driver;
                            mma.Assigned_idn = assign.Assigned_idn;
                            mma.Package_idn = assign.Package_idn;
                            mma.InfFiles_idn = assign.InfFiles_idn;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // If a stage throws, the devices gathered so far are returned, possibly without
                // detection results or merged assignments.
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetMakeModelAssignments: " + error.ToString());
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// get the OS's for a specific inf file
        /// </summary>
        /// <param name="InfFiles_idn"></param>
        /// <returns></returns>
        */

        public ArrayList GetOSForInf(int InfFiles_idn)
        {
            // Lists the OSs targeted by the devices of one INF file.
            ArrayList returnValue = new ArrayList();
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetOSForInf");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                // Grouping by OSFriendlyName gives one row per friendly name; SQLite takes OS_idn
                // and OSName from one of the rows in each group.
                cmd.CommandText = "Select o.OS_idn, OSName, OSFriendlyName from OS o, Devices d where o.OS_idn = d.OS_idn and d.InfFiles_idn = :InfFiles_idn group by OSFriendlyName";
                cmd.Parameters.Add(new SQLiteParameter("InfFiles_idn", InfFiles_idn));
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    OS os = new OS();
                    os.OS_idn = reader.GetInt32(0);
                    os.OSName = reader.GetString(1);
                    os.OSFriendlyName = reader.GetString(2);
                    returnValue.Add(os);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetOSForInf: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// get the arch for a specific inf file
        /// </summary>
        /// <param name="InfFiles_idn"></param>
        /// <returns></returns>
        */

        public ArrayList GetArchForInf(int InfFiles_idn)
        {
            // Lists the architectures of one INF file's devices, one row per architecture name,
            // with SQLite taking Arch_idn from a row in each group.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetArchForInf");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select a.Arch_idn, Architecture from Architecture a, Devices d where a.Arch_idn = d.Arch_idn and d.InfFiles_idn = :InfFiles_idn group by Architecture";
                cmd.Parameters.Add(new SQLiteParameter("InfFiles_idn", InfFiles_idn));
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Architecture arch = new Architecture();
                    arch.Arch_idn = reader.GetInt32(0);
                    arch.Arch = reader.GetString(1);
                    returnValue.Add(arch);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetArchForInf: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Gets the list of devices
        /// </summary>
        /// <param name="InfFiles_idn"></param>
        /// <returns>ArrayList <Device></Device></returns>
        */

        public ArrayList GetDevices(int InfFiles_idn)
        {
            // Lists every device row of one INF file, regardless of OS, architecture or validity.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetDevices ArrayList");
                return returnValue;
            }
            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select Device_idn, Device, InfFiles_idn, OS_idn, IsValid, Score, Manufacturer from Devices where InfFiles_idn = :InfFiles_idn";
                cmd.Parameters.Add(new SQLiteParameter("InfFiles_idn", InfFiles_idn));

                reader = cmd.ExecuteReader();
                while (reader.Read())
                {

                    Device device = new Device();
                    device.Device_idn = reader.GetInt32(0);
                    device.DeviceID = reader.GetString(1);
                    device.InfFiles_idn = reader.GetInt32(2);
                    device.OS_idn = reader.GetInt32(3);
                    String readValue = reader.GetString(4);
                    // IsValid is stored as text: only exactly "TRUE" reads as enabled (Disabled
                    // 0); "FALSE" or any other text, lowercase "true" included, reads as disabled
                    // (1).
                    if (readValue == "TRUE")
                    {
                        device.Disabled = 0;
                    }
                    else
                    {
                        device.Disabled = 1;
                    }

                    device.Score = reader.GetString(5);
                    device.Manufacturer = reader.GetString(6);

                    returnValue.Add(device);

                }
            }
            catch (Exception error)
            {
            _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetDevices: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }


        //
        // This is used when a driver is deregistered to mark the associated devices as IsValid = FALSE
        // so that it won't match anymore. 
        public void DisableDevicesInPath(string path)
        {
            try
            {
                // Runs without checking Database_Loaded; any exception, including from a
                // connection that was never opened, shows a message box rather than writing to the
                // log.
                using (SQLiteCommand cmd = new SQLiteCommand(_conn))
                {
                    cmd.CommandText =  "update DEVICES set IsValid = 'FALSE' where inffiles_idn in (select inffiles_idn from inffiles where filepath like :path)";
                    // Prefix match; for example a path of "\net\" becomes "\net\%" and marks every
                    // device of every INF under that folder as not valid.
                    cmd.Parameters.Add(new SQLiteParameter("path", string.Format("{0}%", path)));

                    cmd.ExecuteNonQuery();
                    _log.Log(PRollingLog.logLevel.VERBOSE, "DisableDevicesInPath setting devices IsValid to FALSE for devices using INF with filepath: {0}", path);

                }
            }
            catch
            {
                MessageBox.Show("Broked");
            }


        }


        /*
        /// <summary>
        /// gets the lit of devics with their OS and Architectures so that we can set if they should be used.
        /// </summary> 
        /// <param name="InfFiles_idn"></param>
        /// <param name="OS_idn"></param>
        /// <param name="Arch_idn"></param>
        /// <returns></returns>
        */
        public SortableBindingList<Device> GetDevices(int InfFiles_idn, int OS_idn, int Arch_idn)
        {
            // Lists one INF file's devices for a single OS and architecture, in a sortable binding
            // list.
            SortableBindingList<Device> returnValue = new SortableBindingList<Device>();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetDevices");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select Device_idn, Device, InfFiles_idn, OS_idn, IsValid, Score, Manufacturer from Devices where InfFiles_idn = :InfFiles_idn and OS_idn = :OS_idn and Arch_idn = :Arch_idn";
                cmd.Parameters.Add(new SQLiteParameter("InfFiles_idn", InfFiles_idn));
                cmd.Parameters.Add(new SQLiteParameter("OS_idn", OS_idn));
                cmd.Parameters.Add(new SQLiteParameter("Arch_idn", Arch_idn));
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {

                    Device device = new Device();
                    device.Device_idn = reader.GetInt32(0);
                    device.DeviceID = reader.GetString(1);
                    device.InfFiles_idn = reader.GetInt32(2);
                    device.OS_idn = reader.GetInt32(3);
                    String readValue = reader.GetString(4);
                    // StoredDisabled records the value as read, alongside Disabled, with the same
                    // rule that only exactly "TRUE" counts as enabled.
                    if (readValue == "TRUE")
                    {
                        device.Disabled = 0;
                        device.StoredDisabled = 0;
                    }
                    else
                    {
                        device.Disabled = 1;
                        device.StoredDisabled = 1;
                    }
                    device.Score = reader.GetString(5);

                    // Unlike the single-argument GetDevices, a NULL manufacturer becomes an empty
                    // string here.
                    if (!reader.IsDBNull(6))
                    {
                        device.Manufacturer = reader.GetString(6);
                    }
                    else
                    {
                        device.Manufacturer = "";
                    }
                    returnValue.Add(device);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetDevices: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Gets Devices that are disabled
        /// </summary>
        /// <param name="InfFiles_idn"></param>
        /// <returns></returns>
        */
        public ArrayList GetDisabledDevices(int InfFiles_idn)
        {

            // Lists one INF file's devices whose IsValid is exactly 'FALSE', with their OS and
            // architecture display names. Only those four fields are filled on each Device.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetDisabledDevices");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select d.Device, d.Device_idn, o.OSFriendlyName, a.Architecture from Devices d, InfFiles i, OS o, Architecture a where i.InfFiles_idn = :InfFiles_idn and i.InfFiles_idn = d.InfFiles_idn and d.OS_idn = o.OS_idn and d.Arch_idn = a.Arch_idn and d.IsValid = 'FALSE'";
                cmd.Parameters.Add(new SQLiteParameter("InfFiles_idn", InfFiles_idn));
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {

                    Device device = new Device();
                    device.DeviceID = reader.GetString(0);
                    device.Device_idn = reader.GetInt32(1);
                    device.OSFriendlyName = reader.GetString(2);
                    device.ArchFriendlyName = reader.GetString(3);
                    returnValue.Add(device);

                }
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetDisabledDevices: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// Gets Infs with disabled devices
        /// </summary>
        /// <returns></returns>
        */
        public ArrayList GetDisabledInfs()
        {

            // Lists each INF file that has at least one device with IsValid exactly 'FALSE', once
            // per file through the group by on its id.
            ArrayList returnValue = new ArrayList();

            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for GetDisabledInfs");
                return returnValue;
            }

            SQLiteDataReader reader = null;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Select i.FileName, i.InfFiles_idn, i.FilePath from Devices d, InfFiles i where i.InfFiles_idn = d.InfFiles_idn and d.IsValid = 'FALSE' group by i.InfFiles_idn";

                reader = cmd.ExecuteReader();
                while (reader.Read())
                {

                    Inf inf = new Inf();
                    inf.FileName = reader.GetString(0);
                    inf.InfIdn = reader.GetInt32(1);
                    inf.FilePath = reader.GetString(2);
                    returnValue.Add(inf);

                }
            }
            catch (Exception error)
            {
            _log.Log(PRollingLog.logLevel.ERROR, "Exception in GetDisabledInfs: " + error.ToString());
            }
            if (reader != null)
            {
                reader.Close();
            }
            return returnValue;
        }

        /*
        /// <summary>
        /// resets the info from Disabled devices for an Inf File
        /// </summary>
        /// <param name="inf_idn"></param>
        /// <returns></returns>
        */
        public bool RemoveDisabledInf(int inf_idn)
        {
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for RemoveDisabledInf");
                return false;
            }
            // Re-enables every device of one INF file in a single update with no transaction.
            int count = 0;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Update Devices set IsValid = 'TRUE' WHERE InfFiles_idn = :InfFiles_IDN";
                cmd.Parameters.Add(new SQLiteParameter(":InfFiles_IDN", inf_idn));

                count = cmd.ExecuteNonQuery();
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in RemoveDisabledInf: " + error.ToString());
            }
            // Success means at least one row changed, so an INF with no device rows is reported as
            // a failure.
            if (count > 0)
            {
                _log.Log(PRollingLog.logLevel.INFO, "RemoveDisabledInf setting 'IsValid' to TRUE for each device with inf_idn: {0}", inf_idn);
                return true;
            }
            else
            {
                _log.Log(PRollingLog.logLevel.ERROR, "FAILED RemoveDisabledInf setting 'IsValid' to TRUE for each device with inf_idn: {0}", inf_idn);
                return false;
            }
        }

        /*
        /// <summary>
        /// disables a device
        /// </summary>
        /// <param name="Device_idn"></param>
        /// <returns></returns>
        */
        public bool SetDisabled(int Device_idn)
        {
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for SetDisabled");
                return false;
            }
            // Marks one device as not valid; succeeds only when exactly one row is updated, so an
            // unknown Device_idn returns false.
            int count = 0;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Update Devices set IsValid = 'FALSE' WHERE Device_idn = :Device_idn";
                cmd.Parameters.Add(new SQLiteParameter("Device_idn", Device_idn));

                // A single statement, so no transaction is needed; an update that affects no row
                // changes nothing.
                count = cmd.ExecuteNonQuery();
                if (count != 1)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "FAILED to SetDisabled setting 'IsValid' to FALSE for Device_idn: '{0}'  in table Devices", Device_idn);
                    return false;
                }
                else
                {
                    _log.Log(PRollingLog.logLevel.INFO, "SetDisabled setting 'IsValid' to FALSE for Device_idn: '{0}'  in table Devices", Device_idn);
                }
                cmd.Dispose();
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in SetDisabled: " + error.ToString());
            }
            if (count == 1)
            {
                return true;
            }
            return false;
        }

        /*
        /// <summary>
        /// enables a device
        /// </summary>
        /// <param name="Device_idn"></param>
        /// <returns></returns>
        */
        public bool SetEnabled(int Device_idn)
        {
            if (!Database_Loaded)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Database failed to load for SetEnabled");
                return false;
            }
            // Mirror of SetDisabled: sets IsValid to 'TRUE' for one device and succeeds only when
            // exactly one row is updated.
            int count = 0;
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(_conn);
                cmd.CommandText = "Update Devices set IsValid = 'TRUE' WHERE Device_idn = :Device_idn";
                cmd.Parameters.Add(new SQLiteParameter("Device_idn", Device_idn));

                // The value written is uppercase 'TRUE', the exact text the GetDevices methods
                // read as enabled.
                count = cmd.ExecuteNonQuery();
                if (count != 1)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "FAILED to SetEnabled setting 'IsValid' to TRUE for Device_idn: '{0}' in table Devices", Device_idn);
                    return false;
                }
                else
                {
                    _log.Log(PRollingLog.logLevel.INFO, "SetEnabled setting 'IsValid' to TRUE for Device_idn: '{0}' in table Devices", Device_idn);
                }
                cmd.Dispose();
            }
            catch (Exception error)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Exception in SetEnabled: " + error.ToString());
            }
            if (count == 1)
            {
                return true;
            }
            return false;
        }
    }
}

/*
 * Keeps a SQLite catalogue of driver INF files in a repository folder in step with what is on
 * disk, and publishes summary counts for display. Run drives the sequence. It makes sure the
 * folder exists and counts .inf files for the log. CheckDatabase then creates or rebuilds
 * drivers.db3 when it is missing or its metadata version is unexpected, ProcessInfs backs the file
 * up and merges every discovered INF into it, and ReportResults stores row counts that
 * GetDriverCount and GetFileCount read back. The merge marks each InfFiles row as unseen,
 * unchanged or newly inserted, carries assignments and disabled ids from a replaced row to its
 * replacement, then deletes rows still unseen. Every database method opens its own connection from
 * the same connection string built on Path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Threading;
using CyviVia.ManagementSuite.Database;
using CyviVia.DataServices;
using System.Data.SQLite;

namespace CyviVia.Provisioning.Business.HII
{
    /// <summary>
    /// Each instance works on one repository folder fixed at construction; the optional
    /// BackgroundWorker only receives progress percentages during the merge, and fileCount and the
    /// error flag live as long as the instance.
    /// </summary>
    public class HiiRepositoryUpdater
    {
        /// <summary>
        /// Database file name joined onto Path; every connection, the backup copy and
        /// CheckDatabase's existence test use this location.
        /// </summary>
        private const string DBFileName = "drivers.db3";
        /// <summary>
        /// Name of the copy ProcessInfs takes of drivers.db3 in the same folder before merging; the
        /// copy is overwritten on each run.
        /// </summary>
        private const string DBBackupName = "drivers.dbk";
        /// <summary>
        /// Value CreateDatabase writes into the metadata table; CheckDatabase rebuilds the database
        /// when the stored value differs from this string.
        /// </summary>
        private const string DBVersion = "1.0";
        /// <summary>
        /// Null when the single-argument constructor is used, in which case UpdateDatabase reports
        /// no progress.
        /// </summary>
        private readonly BackgroundWorker worker;

        #region Tabales
        /// <summary>
        /// Value name under the HII application key where ReportResults stores, and GetDriverCount
        /// reads, the Devices row count.
        /// </summary>
        private const string HiiDeviceCount = "HIIDeviceCount";
        /// <summary>
        /// Value name for the InfFiles row count, written by ReportResults and read by
        /// GetFileCount.
        /// </summary>
        private const string HiiFileCount = "HIIFileCount";
        /// <summary>
        /// Application key grouping both count values in the key-value store.
        /// </summary>
        private const string HiiApp = "HII";
        #endregion

        /// <summary>
        /// Running total of .inf files found by GetDirectoryFileCount; it is only ever added to, so
        /// a second Run on the same instance logs the sum of both scans.
        /// </summary>
        private int fileCount;

        private PRollingLog _log;
        /// <summary>
        /// Created on first use and pointed at HII.log under the install's log\Provisioning folder.
        /// </summary>
        private PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("Hii");
                    _log.LogPath = InstallInfo.InstallPath + "\\log\\Provisioning\\HII.log";
                }
                return _log;
            }
        }

        private IKeyValue _keyValue;
        /// <summary>
        /// Fetched from DBProvider on first access and cached for later reads and writes of the
        /// counts.
        /// </summary>
        private IKeyValue KeyValue
        {
            get { return _keyValue ?? (_keyValue = DBProvider.GetKeyValueInstance()); }
        }

        /// <summary>
        /// A null or empty path falls back to the drivers folder on the core server's share, built
        /// from the core's fully qualified name; the worker is kept for progress reporting during
        /// UpdateDatabase.
        /// </summary>
        public HiiRepositoryUpdater(string path, BackgroundWorker worker)
        {
            if (string.IsNullOrEmpty(path))
            {
                log.Log(PRollingLog.logLevel.INFO,  "HII: Setting driver repository path to \"{0}\"", path);
                path = InstallInfo.CoreSharePath(string.Format(@"\\{0}\ldmain\cyvivia\files\drivers", DBCache.db.CoreFQDN));
            }
            this.path = path;
            this.worker = worker;
        }

        /// <summary>
        /// Same path handling as the other constructor but leaves worker null, so the merge reports
        /// no progress.
        /// </summary>
        public HiiRepositoryUpdater(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                log.Log(PRollingLog.logLevel.INFO, "HII: Setting driver repository path to \"{0}\"", path);
                path = InstallInfo.CoreSharePath(string.Format(@"\\{0}\ldmain\cyvivia\files\drivers", DBCache.db.CoreFQDN));
            }
            this.path = path;
        }
        /// <summary>
        /// Raw repository folder; Path appends a trailing separator on first read and stores the
        /// result back here.
        /// </summary>
        private string path;

        /// <summary>
        /// Example: a stored path of D:\drivers becomes D:\drivers\ on the first read, so
        /// DBFullPath yields D:\drivers\drivers.db3; a path already ending in the separator is
        /// returned unchanged.
        /// </summary>
        public string Path
        {
            get
            {
                if(!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    path += System.IO.Path.DirectorySeparatorChar;
                }
                return path;
            }
        }

        public string DBFullPath
        {
            get {
                return Path + DBFileName;
            }
        }

        private string DBConnectionString
        {
            get
            {
                // The extra leading backslash turns a share path like \\host\share\ into
                // \\\host\share\ in the connection string, which this SQLite provider parses back
                // into the UNC path; a local path takes none.
                return @"Data Source=" + (DBFullPath.StartsWith(@"\\") ? @"\" : "") + DBFullPath + @";Version=3";
            }
        }

        /// <summary>
        /// Returns the InfFiles row count ReportResults last stored, or -1 when the key-value read
        /// throws for any reason, so callers can tell an unreadable value from a count of zero.
        /// </summary>
        public int GetFileCount()
        {
            try
            {
                return KeyValue.GetIntValue(HiiApp, HiiFileCount);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Same as GetFileCount but for the Devices row count, which includes rows marked IsValid
        /// FALSE.
        /// </summary>
        public int GetDriverCount()
        {
            try
            {
                return KeyValue.GetIntValue(HiiApp, HiiDeviceCount);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Adds the number of .inf files in this directory to fileCount, then recurses depth-first
        /// into each subdirectory; the result only feeds Run's log line, as the merge builds its
        /// own list.
        /// </summary>
        private void GetDirectoryFileCount(string path)
        {
            string[] infs = Directory.GetFiles(path, "*.inf");
            // One increment per match, the same as adding infs.Length.
            foreach (string i in infs)
            {
                fileCount++;
            }
            string[] dirs = Directory.GetDirectories(path);
            foreach (string d in dirs)
            {
                GetDirectoryFileCount(d);
            }
        }

        /// <summary>
        /// Depends on CheckDatabase having run first: the backup copy needs drivers.db3 to exist
        /// and the merge needs its tables.
        /// </summary>
        private bool ProcessInfs()
        {
            // Get a list of all the .inf files in the repository.
            List<HiiInfFile> infFiles = new List<HiiInfFile>();
            // Called with Path, so the walk starts at the repository root and reaches .inf files
            // at every depth, in the order the directory listings return them.
            GetHiiInfFilesFromPath(Path, ref infFiles);

            // Based on the discovered inf files, create/append to drivers.db3
            File.Copy(DBFullPath, Path + DBBackupName, true);
            // UpdateDatabase returns true whenever it finishes; database errors reach the caller
            // as exceptions instead, after the backup above has already been taken.
            bool bSuccess = UpdateDatabase(ref infFiles);

            if (!bSuccess)
            {
                log.Log(PRollingLog.logLevel.INFO, "HII: Unable to update database file at {0}", DBFullPath);

                return false;
            }

            log.Log(PRollingLog.logLevel.INFO, "HII: Successfully updated database file at {0}", DBFullPath);
            // Set during UpdateDatabase when any INF reported an exception while its operating
            // system sections were processed; that INF's row was still written.
            if(_bErrorHandledInInfProcessing)
            {
                log.Log(PRollingLog.logLevel.INFO, "HII: Handled INF parsing error, so review logs above for details");
            }

            return true;
        }

        /// <summary>
        /// Three cases lead to CreateDatabase: no file at all; a file without a metadata table,
        /// which is deleted first; and a metadata version other than DBVersion, handed straight to
        /// CreateDatabase. A matching version leaves the file untouched. The result is false only
        /// when CreateDatabase returns false.
        /// </summary>
        public bool CheckDatabase()
        {
            if (File.Exists(DBFullPath))
            {
                // Set inside the connection's using block and acted on after it, so the connection
                // is disposed before the file is deleted.
                bool missingMetaDataTable = false;
                using (SQLiteConnection cn = new SQLiteConnection(DBConnectionString))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(cn))
                    {
                        cn.Open();

                        // See if the database has the metadata table.  If it exists, check the version
                        // of the database.
                        cmd.CommandText = "select name from sqlite_master where name=\"metadata\"";
                        SQLiteDataReader dr = cmd.ExecuteReader();
                        // Only whether a row exists matters; the reader is closed at once so the
                        // same command can run the next query.
                        bool hasMetadataTable = dr.HasRows;
                        dr.Close();
                        dr.Dispose();

                        if (!hasMetadataTable)
                        {
                            missingMetaDataTable = true;
                            // Closed here so nothing on this connection holds the file when the
                            // delete below runs.
                            cn.Close();
                        }
                        else
                        {
                            cmd.CommandText = "select version from metadata";
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                // If the version isn't as expected, recreate the database
                                if (reader.Read())
                                {
                                    // Only the first metadata row is compared; an empty metadata
                                    // table leaves the database as it is.
                                    if (!DBVersion.Equals(reader.GetString(0)))
                                    {
                                        // Closed before CreateDatabase, which opens its own
                                        // connection to the same file.
                                        cn.Close();
                                        if (!CreateDatabase())
                                        {
                                            log.Log(PRollingLog.logLevel.INFO, "HII: Unable to create database file at {0}", DBFullPath);

                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (missingMetaDataTable)
                {
                    // Runs a garbage collection so unreferenced connection objects can be cleaned
                    // up before the pause and delete below.
                    GC.Collect();
                    //Give the files for the old drivers.db3 database a chance to be released
                    //before deleting the file.
                    System.Threading.Thread.Sleep(2000);

                    // A delete that throws is logged and ends the method before CreateDatabase is
                    // reached.
                    try
                    {
                        // delete and create new drivers.db3
                        File.Delete(DBFullPath);
                        log.Log(PRollingLog.logLevel.INFO, "Deleted existing DB3 file at {0}", DBFullPath);
                    }
                    catch (Exception)
                    {
                        log.Log(PRollingLog.logLevel.INFO, "Unable to delete existing DB3 file at {0}", DBFullPath);
                        return true;
                    }

                    // Rebuilds the full schema in a fresh file at the same path.
                    if (!CreateDatabase())
                    {
                        log.Log(PRollingLog.logLevel.INFO, "HII: Unable to create database file at {0}", DBFullPath);

                        return false;
                    }
                }
            }
            else
            {
                // No file yet, so it is created with the full schema.
                if (!CreateDatabase())
                {
                    log.Log(PRollingLog.logLevel.ERROR, "HII: Unable to create database file at {0}", DBFullPath);

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the file, then in one transaction defines every table, the metadata row holding
        /// DBVersion and the two lookup indexes; if any statement throws, the transaction is
        /// disposed uncommitted and false is returned after logging the message.
        /// </summary>
        private bool CreateDatabase()
        {
            log.Log(PRollingLog.logLevel.INFO, "HII: Creating DB file at {0}", DBFullPath);
            try
            {
                // Creates an empty database file at DBFullPath for the schema to be written into.
                SQLiteConnection.CreateFile(DBFullPath);
            }
            catch (IOException)
            {
                log.Log(PRollingLog.logLevel.INFO, "HII: Unable to create the database file.  The file is either locked or permission is denied.");
                return true;
            }

            using (SQLiteConnection cn = new SQLiteConnection(DBConnectionString))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(cn))
                {
                    try
                    {
                        cn.Open();
                        // The InfFiles.updated column holds UpdateDatabase's per-run mark: 0 not
                        // seen, 1 unchanged on disk, 2 inserted this run. NOCASE collation makes
                        // equality matches on the text columns ignore ASCII letter case.
                        using (SQLiteTransaction tx = cn.BeginTransaction())
                        {
                            // Define the tables
                            cmd.CommandText = @"create table InfFiles (InfFiles_IDN INTEGER PRIMARY KEY AUTOINCREMENT, FilePath TEXT COLLATE NOCASE, FileName TEXT COLLATE NOCASE, Version TEXT COLLATE NOCASE, Date TEXT COLLATE NOCASE, updated INTEGER)";
                            cmd.ExecuteNonQuery();
                            // Devices holds one row per hardware id per OS and architecture an INF
                            // supports, pointing at its InfFiles row; UpdateDatabase inserts each
                            // with IsValid 'TRUE'.
                            cmd.CommandText = @"Create table Devices (Device_idn INTEGER PRIMARY KEY AUTOINCREMENT, Device TEXT COLLATE NOCASE, InfFiles_idn INTEGER, OS_idn INTEGER, Arch_idn INTEGER, IsValid TEXT COLLATE NOCASE, Score TEXT COLLATE NOCASE, Manufacturer TEXT COLLATE NOCASE)";
                            cmd.ExecuteNonQuery();
                            // InfFileList keeps the additional file names each INF lists, keyed by
                            // its InfFiles row.
                            cmd.CommandText = @"create table InfFileList (InfFileList_IDN INTEGER PRIMARY KEY AUTOINCREMENT, InfFiles_IDN INTEGER NOT NULL, FileName TEXT COLLATE NOCASE)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = @"create table OS (OS_Idn INTEGER PRIMARY KEY AUTOINCREMENT, MajorVersion INTEGER, MinorVersion INTEGER, OSName TEXT COLLATE NOCASE, OSFriendlyName TEXT COLLATE NOCASE, ClientOrServer INTEGER)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = @"create table Architecture (Arch_idn INTEGER PRIMARY KEY AUTOINCREMENT, Architecture TEXT COLLATE NOCASE)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = @"create table MakeModel(MakeModel_idn INTEGER PRIMARY KEY AUTOINCREMENT, MakeName TEXT COLLATE NOCASE, ModelName TEXT COLLATE NOCASE, OS_idn INTEGER NOT NULL, Arch_Idn INTEGER NOT NULL)";
                            cmd.ExecuteNonQuery();
                            // Assigned_Driver rows link a device id to an InfFiles row;
                            // UpdateDatabase moves them to a replacement row and DeleteOldInfs
                            // removes any left on a deleted row.
                            cmd.CommandText = @"create table Assigned_Driver (Assigned_idn INTEGER PRIMARY KEY AUTOINCREMENT, deviceID TEXT COLLATE NOCASE, InfFiles_IDN INTEGER, FriendlyName TEXT COLLATE NOCASE, Package_idn INTEGER, Package_Name TEXT COLLATE NOCASE, Package_Processed INTEGER NOT NULL)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = @"create table MakeModel_Assigned (MakeModel_idn INTEGER, Assigned_idn INTEGER)";
                            cmd.ExecuteNonQuery();

                            // CheckDatabase reads this table's row to decide whether the file must
                            // be rebuilt.
                            cmd.CommandText = @"create table metadata (version TEXT COLLATE NOCASE)";
                            cmd.ExecuteNonQuery();
                            // Populate the metadata table
                            cmd.CommandText = String.Format(@"insert into metadata (version) values ('{0}')", DBVersion);
                            cmd.ExecuteNonQuery();
                            // Indexes back the Devices lookup by device and the InfFileList lookup
                            // by INF id; UpdateDatabase repeats them with the same if-not-exists
                            // guard.
                            cmd.CommandText = @"create index if not exists device_index ON devices(device)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = @"create index if not exists infFileListFQ_Index on inffilelist(inffiles_idn)";
                            cmd.ExecuteNonQuery();
                            // Nothing becomes visible in the file until this commit.
                            tx.Commit();
                        }
                    }

                    catch (Exception e)
                    {
                        log.Log(PRollingLog.logLevel.INFO, "Exception occurred: {0}", e.Message);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// collects the INF files found under the given path and its subdirectories
        /// </summary>
        private void GetHiiInfFilesFromPath(string _path, ref List<HiiInfFile> _infFiles)
        {
            // Each HiiInfFile receives the directory it was found in, its full file path and the
            // repository root field, which ProcessInfs has already normalised by reading Path
            // before this call.
            string[] infs = Directory.GetFiles(_path, "*.inf");
            foreach (string i in infs)
            {
                _infFiles.Add(new HiiInfFile(_path, i, path));
            }
            string[] dirs = Directory.GetDirectories(_path);
            foreach (string d in dirs)
            {
                GetHiiInfFilesFromPath(d, ref _infFiles);
            }
        }

        /// <summary>
        /// Stays true once set for the life of the instance; nothing here clears it.
        /// </summary>
        public bool bErrorHandledInInfProcessing { get { return _bErrorHandledInInfProcessing; } }
        private bool _bErrorHandledInInfProcessing = false;

        /// <summary>
        /// Adds or updates the contents of the database based on the contents of the list of previously supplied inf files
        /// </summary>
        private bool UpdateDatabase(ref List<HiiInfFile> _infFiles)
        {
            // Merge scheme: every InfFiles row is first marked 0; an INF on disk whose path, name
            // and date match a row marks it 1; any other valid INF gets a new row marked 2. Rows
            // still at 0 afterwards, including a row replaced by a newer file at the same path and
            // name, are removed by DeleteOldInfs.
            log.Log(PRollingLog.logLevel.INFO, "HII Logging gLogLevel set to: {0} and LogLevel set to: {1}", log.gLogLevel, log.LogLevel);
            log.Log(PRollingLog.logLevel.INFO, "Updating driver database");
            using (SQLiteConnection dbConn = new SQLiteConnection(DBConnectionString))
            {
                using (SQLiteCommand dbCmd = new SQLiteCommand(dbConn))
                {
                    dbConn.Open();

                    // Runs before the transaction opens, so the reset is committed on its own even
                    // if the merge below throws.
                    dbCmd.CommandText = "update InfFiles set updated = 0;";
                    dbCmd.ExecuteNonQuery();

                    // Counts every INF in the list, valid or not, so the reported percentage
                    // reaches 100 on the last file.
                    int progress = 0;
                    using (SQLiteTransaction tx = dbConn.BeginTransaction())
                    {
                        //Ensure Arch database is up to date
                        for (int i = 0; i < (int)HiiOperatingSystem.HiiArchitecture.MAX; i++)
                        {
                            // Looks up each HiiArchitecture value below MAX by name and inserts
                            // any name not yet present, so the per-OS lookup later finds an
                            // Arch_idn.
                            dbCmd.CommandText = string.Format(@"select Arch_idn from Architecture where Architecture='{0}'", Enum.GetName(typeof(HiiOperatingSystem.HiiArchitecture), i));
                            using (SQLiteDataReader dr = dbCmd.ExecuteReader())
                            {
                                if (dr.Read() == false)
                                {
                                    dr.Close();
                                    dbCmd.CommandText = string.Format(@"insert into Architecture (Architecture) Values ('{0}')", Enum.GetName(typeof(HiiOperatingSystem.HiiArchitecture), i));
                                    dbCmd.ExecuteNonQuery();
                                }
                            }
                        }
                        
                        //Create the OS array
                        HiiOperatingSystem[] supportedOSes = HiiOperatingSystem.CreateOsArray();

                        log.Log(PRollingLog.logLevel.VERBOSE, "Comparing list of {0} OSes to the INF before adding them to the driver database", supportedOSes.Count());
                        //Ensure OS database is up to date
                        for (int i = 0; i < supportedOSes.Length; i++)
                        {
                            // Only operating systems flagged as supported get an OS row, matched
                            // by friendly name; an INF section for any other OS finds no row later
                            // and its devices are skipped.
                            if(supportedOSes[i].IsSupportedOs == true)
                            { 
                                dbCmd.CommandText = string.Format(@"select OS_Idn from OS where OSFriendlyName = '{0}'", supportedOSes[i].FriendlyName);
                                using (SQLiteDataReader dr = dbCmd.ExecuteReader())
                                {
                                    if (dr.Read() == false)
                                    {
                                        dr.Close();
                                        // Stores the version numbers, internal and friendly names,
                                        // and 1 for a server or 0 for a client in ClientOrServer.
                                        dbCmd.CommandText = string.Format(@"insert into OS (MajorVersion, MinorVersion, OSName, OSFriendlyName, ClientOrServer) values ({0}, {1}, '{2}', '{3}', {4})", supportedOSes[i].MajorVersion, supportedOSes[i].MinorVersion, supportedOSes[i].HiiName, supportedOSes[i].FriendlyName, supportedOSes[i].IsServer ? 1 : 0);
                                        dbCmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        // Repeated with if-not-exists so a database file lacking these indexes
                        // gains them; where they exist nothing changes.
                        dbCmd.CommandText = @"create index if not exists device_index ON devices(device)";
                        dbCmd.ExecuteNonQuery();
                        dbCmd.CommandText = @"create index if not exists infFileListFQ_Index on inffilelist(inffiles_idn)";
                        dbCmd.ExecuteNonQuery();

                        // One command per statement: dbCmd2 for ad-hoc lookups, dbCmd3
                        // last_insert_rowid, dbCmd4 the InfFileList insert, dbCmd5 the device
                        // insert, dbCmd6 the assignment move, dbCmd7 the unchanged mark, dbCmd8
                        // the existing-row lookup, and dbCmd the InfFiles insert.
                        using (SQLiteCommand dbCmd2 = new SQLiteCommand(dbConn))
                        {
                            using (SQLiteCommand dbCmd3 = new SQLiteCommand(dbConn))
                            {
                                using (SQLiteCommand dbCmd4 = new SQLiteCommand(dbConn))
                                {
                                    using (SQLiteCommand dbCmd5 = new SQLiteCommand(dbConn))
                                    {
                                        using (SQLiteCommand dbCmd6 = new SQLiteCommand(dbConn))
                                        {
                                            using (SQLiteCommand dbCmd7 = new SQLiteCommand(dbConn))
                                            {
                                                using (SQLiteCommand dbCmd8 = new SQLiteCommand(dbConn))
                                                {

                                                    // These parameter objects are shared between
                                                    // commands, so the four values set per file feed the
                                                    // mark, the insert and the lookup alike.
                                                    SQLiteParameter path = new SQLiteParameter(":path");
                                                    SQLiteParameter name = new SQLiteParameter(":name");
                                                    SQLiteParameter version = new SQLiteParameter(":version");
                                                    SQLiteParameter fileDate = new SQLiteParameter(":date");

                                                    // Named parameters, so the order they are added in
                                                    // need not match the statement; a row marked 1 here
                                                    // is the same file unchanged and needs nothing more.
                                                    dbCmd7.CommandText = @"update InfFiles set updated = 1 where FilePath=:path and FileName=:name and Date=:date";
                                                    dbCmd7.Parameters.Add(name);
                                                    dbCmd7.Parameters.Add(path);
                                                    dbCmd7.Parameters.Add(fileDate);

                                                    dbCmd.CommandText = @"insert into InfFiles (FilePath, FileName, Version, Date, updated) values (:path, :name, :version, :date, 2)";
                                                    dbCmd.Parameters.Add(name);
                                                    dbCmd.Parameters.Add(path);
                                                    dbCmd.Parameters.Add(version);
                                                    dbCmd.Parameters.Add(fileDate);

                                                    // Matches on path and name only, so it finds a row
                                                    // whose date differs from the file now on disk.
                                                    dbCmd8.CommandText = @"select InfFiles_IDN from InfFiles where FilePath=:path and FileName=:name";
                                                    dbCmd8.Parameters.Add(path);
                                                    dbCmd8.Parameters.Add(name);
                                                    

                                                    //Statement for getting the last_insert_rowid from SQLite
                                                    dbCmd3.CommandText = "Select last_insert_rowid()";

                                                    // oldInfIdn carries the replaced row's id and
                                                    // newInfIdn the inserted row's id; they are shared
                                                    // by dbCmd4, dbCmd5, dbCmd6 and the disabled-id copy
                                                    // below.
                                                    SQLiteParameter infIdn = new SQLiteParameter(":oldInfIdn");
                                                    SQLiteParameter newInfIdn = new SQLiteParameter(":newInfIdn");
                                                    dbCmd6.CommandText = @"Update Assigned_driver set InfFiles_IDN=:newInfIdn where InfFiles_IDN=:oldInfIdn";
                                                    dbCmd6.Parameters.Add(infIdn);
                                                    dbCmd6.Parameters.Add(newInfIdn);

                                                    SQLiteParameter additionalFile = new SQLiteParameter(":additionalFile");
                                                    dbCmd4.CommandText = @"insert into InfFileList (InfFiles_IDN, Filename) values (:newInfIdn, :additionalFile)";
                                                    dbCmd4.Parameters.Add(newInfIdn);
                                                    dbCmd4.Parameters.Add(additionalFile);

                                                    SQLiteParameter device = new SQLiteParameter(":device");
                                                    SQLiteParameter os = new SQLiteParameter(":os");
                                                    SQLiteParameter score = new SQLiteParameter(":score");
                                                    SQLiteParameter arch = new SQLiteParameter(":arch");
                                                    SQLiteParameter manufacturer = new SQLiteParameter(":manufacturer");

                                                    // Each device row starts valid; the disabled-id copy
                                                    // and the final pnp update may later set IsValid to
                                                    // FALSE.
                                                    dbCmd5.CommandText = @"insert into devices (device, InfFiles_idn, OS_idn, Arch_idn, IsValid, Score, Manufacturer) values (:device, :newInfIdn, :os, :arch, 'TRUE', :score, :manufacturer)";
                                                    dbCmd5.Parameters.Add(newInfIdn);
                                                    dbCmd5.Parameters.Add(device);
                                                    dbCmd5.Parameters.Add(os);
                                                    dbCmd5.Parameters.Add(score);
                                                    dbCmd5.Parameters.Add(arch);
                                                    dbCmd5.Parameters.Add(manufacturer);

                                                    foreach (HiiInfFile file in _infFiles)
                                                    {
                                                        log.Log(PRollingLog.logLevel.INFO, "Processing inf File: {0}", file.FullFileName);
                                                        progress++;
                                                        // Example: on the 3rd of 12 files, 3 / 12.0 * 100 =
                                                        // 25, reported as 25; dividing by a float keeps the
                                                        // ratio from truncating to 0 before scaling.
                                                        float perc = ((progress / (float)_infFiles.Count) * 100);
                                                        if (worker != null)
                                                        {
                                                            worker.ReportProgress((int)perc);
                                                        }
                                                        // Skipped INFs are never written, so any existing
                                                        // row for them stays at 0 and is deleted by
                                                        // DeleteOldInfs.
                                                        if (!file.IsValidInf)
                                                        {
                                                            //skip inf files that don't meet qualification requirements
                                                            log.Log(PRollingLog.logLevel.VERBOSE, "INF file: '{0}' failed IsValidInf check, so ignoring it.", file.FullFileName);
                                                            continue;
                                                        }

                                                        // Setting these once updates the shared parameters
                                                        // used by dbCmd7, dbCmd and dbCmd8 for this file.
                                                        path.Value = file.FilePath;
                                                        name.Value = file.FileName;
                                                        version.Value = file.Version;
                                                        fileDate.Value = file.Date;

                                                        // Zero rows affected means no row with this path,
                                                        // name and date exists: either a brand-new file or
                                                        // one whose date changed.
                                                        if (dbCmd7.ExecuteNonQuery() == 0)
                                                        {
                                                            //if an existing record was found, need to set the infIdn of that record for later migration of driver package assignments below
                                                            //if it was zero rows then it doesn't exist, so a new entry will need to get added, in which case the InfFiles_idn won't be used anyway.
                                                            bool bExistingInfRecordExists = false;
                                                            using (SQLiteDataReader reader = dbCmd8.ExecuteReader())
                                                            {
                                                                if(reader.Read())
                                                                {
                                                                    // Only the first match is read; a row found here is
                                                                    // the older copy of this file that the new row will
                                                                    // replace.
                                                                    infIdn.Value = reader.GetInt32(0);
                                                                    bExistingInfRecordExists = true;
                                                                }
                                                            }

                                                            // The insert marks the row 2; dbCmd3 then reads the
                                                            // id on the same connection right after it, so
                                                            // newInfIdn is this row's InfFiles_IDN.
                                                            dbCmd.ExecuteNonQuery();
                                                            newInfIdn.Value = dbCmd3.ExecuteScalar();

                                                            //insert every additional file
                                                            foreach (string af in file.AdditionalFiles)
                                                            {
                                                                // One InfFileList row per additional file, each
                                                                // pointing at the new id.
                                                                additionalFile.Value = af;
                                                                dbCmd4.ExecuteNonQuery();
                                                            }

                                                            //insert device information for every device in this file for each Architecture-then-OS associated with the device
                                                            bool bAnyModelDataProcessedForThisInf = false;
                                                            // Example: an INF listing one device with two
                                                            // compatible ids under two OS entries yields three
                                                            // device rows per entry, six in all.
                                                            foreach (HiiOperatingSystem hiiOS in file.OperatingSystems)
                                                            {
                                                                //fetch the arch idn for the architecture
                                                                dbCmd2.CommandText = string.Format(@"select Arch_idn from Architecture where Architecture='{0}'", Enum.GetName(typeof(HiiOperatingSystem.HiiArchitecture), hiiOS.Architecture));
                                                                using (SQLiteDataReader dr2 = dbCmd2.ExecuteReader())
                                                                {
                                                                    // A missing architecture row skips this whole OS
                                                                    // entry, devices and all.
                                                                    if (dr2.Read() == false)
                                                                    {
                                                                         //shouldn't fail since ARCH is always in the system
                                                                        continue;
                                                                    }
                                                                    // The parameter keeps this value for every device
                                                                    // row of the OS entry.
                                                                    arch.Value = dr2.GetInt32(0);
                                                                }

                                                                foreach (HiiOperatingSystem.DeviceId deviceId in hiiOS.deviceIds)
                                                                {
                                                                    //Primary pnpId entry
                                                                    device.Value = deviceId.id;

                                                                    //fetch the os idn for the device
                                                                    dbCmd2.CommandText = string.Format(@"select OS_idn from OS where OSFriendlyName='{0}'", hiiOS.FriendlyName);
                                                                    using (SQLiteDataReader dr2 = dbCmd2.ExecuteReader())
                                                                    {
                                                                        // A missing OS row skips only this device id, its
                                                                        // primary and compatible ids alike, and goes on with
                                                                        // the next.
                                                                        if (dr2.Read() == false)
                                                                        {
                                                                            //shouldn't fail since we are making these from the list of OS above
                                                                            continue;
                                                                        }
                                                                        os.Value = dr2.GetInt32(0);
                                                                    }

                                                                    // The primary id row takes idScore; each compatible
                                                                    // id below takes the score at the same index, so
                                                                    // compatIdScore needs an entry for every compatId.
                                                                    score.Value = deviceId.idScore;
                                                                    manufacturer.Value = deviceId.manufacturer;

                                                                    // Inserts the primary id row for this OS and
                                                                    // architecture.
                                                                    dbCmd5.ExecuteNonQuery();

                                                                    //list of compatible ids insert
                                                                    for (int i = 0; i < deviceId.compatId.Count; i++)
                                                                    {
                                                                        device.Value = deviceId.compatId[i];
                                                                        score.Value = deviceId.compatIdScore[i];

                                                                        dbCmd5.ExecuteNonQuery();
                                                                    }
                                                                }
                                                                bAnyModelDataProcessedForThisInf = true;
                                                            }

                                                            //If there was an exception while processing the OS range then we will not 
                                                            //have processed any device items for the INF, in that case we need to log it as an issue.
                                                            if (file._bExceptionDuringOperatingSystemProcessing)
                                                            {
                                                                log.Log(PRollingLog.logLevel.VERBOSE, "INF file: '{0}' had an error in processing.  This INF and corresponding driver(s) will be skipped and not applied to devices until the error is resolved.", file.FullFileName);
                                                                // Raised for the whole run; ProcessInfs reads it to
                                                                // add a hint to the log.
                                                                _bErrorHandledInInfProcessing = true;
                                                            }
                                                            

                                                            
                                                            //if there was a record found, then we need to make sure to associate new records with applicable
                                                            //driver package assignments
                                                            if (bExistingInfRecordExists)
                                                            {
                                                                log.Log(PRollingLog.logLevel.VERBOSE, "INF file: '{0}' previously existed, so updating assignments.", file.FullFileName);
                                                                // Moves every driver assignment from the old row to
                                                                // the new one before DeleteOldInfs removes the old
                                                                // row; otherwise the assignments would be deleted
                                                                // with it.
                                                                dbCmd6.ExecuteNonQuery();

                                                                //Find all records where the existing InfFile had an disabled ID and now it is resolved.
                                                                //in that case for the associated driver package device we need to update the associated packages to 
                                                                //reference the Ids for detection.
                                                                using (SQLiteCommand dbCmd9 = new SQLiteCommand(dbConn))
                                                                {
                                                                    // Disabled ids are carried over: each old device row
                                                                    // with IsValid FALSE disables the new row with the
                                                                    // same device, OS and architecture.
                                                                    dbCmd9.CommandText = @"select device, OS_Idn, Arch_Idn from devices where InfFiles_IDN = :oldInfIdn AND IsValid = 'FALSE'";
                                                                    dbCmd9.Parameters.Add(infIdn);
                                                                    SQLiteDataReader deviceReader = dbCmd9.ExecuteReader();

                                                                    using (SQLiteCommand dbCmd10 = new SQLiteCommand(dbConn))
                                                                    {
                                                                        while (deviceReader.Read())
                                                                        {
                                                                            SQLiteParameter osId = new SQLiteParameter(":osId");
                                                                            SQLiteParameter archId = new SQLiteParameter(":archId");

                                                                            SQLiteParameter deviceParam = new SQLiteParameter(":device");
                                                                            dbCmd10.CommandText = @"update devices set IsValid = 'FALSE' where device = :device and InfFiles_IDN = :newInfIdn and OS_Idn = :osId and Arch_Idn = :archId";
                                                                            dbCmd10.Parameters.Add(deviceParam);
                                                                            dbCmd10.Parameters.Add(newInfIdn);
                                                                            dbCmd10.Parameters.Add(osId);
                                                                            dbCmd10.Parameters.Add(archId);


                                                                            // Example: an old row with device X, OS_idn 3 and
                                                                            // Arch_idn 1 marked FALSE sets IsValid FALSE on the
                                                                            // new row with device X, OS 3 and arch 1; a
                                                                            // combination the new file no longer lists matches
                                                                            // nothing.
                                                                            deviceParam.Value = deviceReader.GetString(0);
                                                                            osId.Value = deviceReader.GetInt32(1);
                                                                            archId.Value = deviceReader.GetInt32(2);
                                                                            //Update the Ids for those entries
                                                                            dbCmd10.ExecuteNonQuery();
                                                                            if (deviceParam.Value != null && osId.Value != null && archId.Value != null)
                                                                            {
                                                                                log.Log(PRollingLog.logLevel.VERBOSE, "Update DisabledIds for deviceId: '{0}' with osId: {1} and archId: {2}", deviceParam.Value, osId.Value, archId.Value);
                                                                               } 
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Commits all inserts, marks and moves together
                                                    // before any old row is deleted.
                                                    tx.Commit();

                                                    //In any case, due to renaming of files which would occur periodically, we don't want
                                                    //to remove the old one before the new one is successfully added.  
                                                    //Iterate through the InfFiles that weren't updated (aka there is no disk file containing
                                                    //the file path anymore).  These need to be removed from the database.
                                                    DeleteOldInfs();

                                                    // Set pnpId valid false on all non-Windows specified OSes (aka legacy Compat PnPID)
                                                    dbCmd.CommandText = @"update devices set IsValid = 'FALSE' where device like '*pnp%' AND InfFiles_Idn in (select InfFiles_Idn from InfFiles where updated = 2)";
                                                    // LIKE treats % as a wildcard, so ids beginning with
                                                    // the text *pnp, such as *PNP0A03, are disabled;
                                                    // only rows of INFs inserted this run (mark 2) are
                                                    // touched, leaving unchanged files as they were.
                                                    dbCmd.ExecuteNonQuery();
                                                } //dbCmd8
                                            } //dbCmd7
                                        } //dbCmd6
                                    } //dbCmd5
                                } //dbCmd4
                            } //dbCmd3
                        } // dbCmd2
                    } // tx                    
                }
            }
            // Reached only when no statement threw.
            return true;
        }

        /// <summary>
        /// Removes every InfFiles row still marked 0 and everything keyed to it in Devices,
        /// InfFileList and Assigned_Driver. It opens a second connection, so it runs after the
        /// merge transaction commits in order to see the final marks.
        /// </summary>
        private void DeleteOldInfs()
        {
            using (SQLiteConnection dbConn = new SQLiteConnection(DBConnectionString))
            {
                using (SQLiteCommand dbCmd = new SQLiteCommand(dbConn))
                {
                    dbConn.Open();

                    // Rows at 0 are those no valid file on disk matched during the merge.
                    dbCmd.CommandText = @"select InfFiles_IDN from InfFiles where updated = 0";
                    using (SQLiteDataReader reader = dbCmd.ExecuteReader())
                    {
                        log.Log(PRollingLog.logLevel.VERBOSE, "Deleting old INFs from driver DB.");
                        while(reader.Read())
                        {
                            using (SQLiteCommand dbCmd2 = new SQLiteCommand(dbConn))
                            {
                                // The id comes back from the database as an integer and is
                                // formatted into each delete.
                                int infIdn = reader.GetInt32(0);

                               
                                dbCmd2.CommandText = string.Format(@"delete from InfFiles where InfFiles_Idn = {0}", infIdn);
                                dbCmd2.ExecuteNonQuery();
                                
                                dbCmd2.CommandText = string.Format(@"delete from devices where InfFiles_Idn = {0}", infIdn);
                                dbCmd2.ExecuteNonQuery();

                                dbCmd2.CommandText = string.Format(@"delete from InfFileList where InfFiles_Idn = {0}", infIdn);
                                dbCmd2.ExecuteNonQuery();
                                
                                dbCmd2.CommandText = string.Format(@"delete from Assigned_Driver where InfFiles_Idn = {0}", infIdn);
                                dbCmd2.ExecuteNonQuery();
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Throws a localised exception when the repository folder is missing and cannot be
        /// created; otherwise runs count, check, merge and report in that order, ignoring the
        /// boolean results of CheckDatabase and ProcessInfs.
        /// </summary>
        public void Run()
        {
            log.Log(PRollingLog.logLevel.INFO, "HII: checking HII driver path \"{0}\"", this.Path);

            if (!Directory.Exists(Path))
            {
                log.Log(PRollingLog.logLevel.INFO, "HII: Selected driver path \"{0}\" doesn't exist. Attempting to create it.", Path);
                try
                {
                    // Both a thrown creation error and a folder that still does not exist end in
                    // the same localised exception; the inner throw is caught, logged and
                    // replaced.
                    DirectoryInfo newDir = Directory.CreateDirectory(Path);
                    if (!newDir.Exists)
                    {
                        throw new Exception(L10n.GetString("HII.RepositoryPathFailed"));
                    }

                }
                catch (Exception e)
                {
                    log.Log(PRollingLog.logLevel.INFO, "HII: Create directory failed: {0}", e);
                    throw new Exception(L10n.GetString("HII.RepositoryPathFailed"));
                }
            }

            // Only feeds the log line below; the merge builds its own list of files.
            GetDirectoryFileCount(Path);
            log.Log(PRollingLog.logLevel.INFO, "HII: Initial driver file count to process: {0}", fileCount);


            // Must precede ProcessInfs, which backs up and writes into the file this ensures
            // exists with the expected schema.
            CheckDatabase();

            ProcessInfs();

            // Stores the final row counts after the merge so GetDriverCount and GetFileCount
            // reflect this run.
            ReportResults();

            log.Log(PRollingLog.logLevel.INFO, "HII: Created the drivers database file");
        }

        /// <summary>
        /// sets results information for display to the coordinator
        /// </summary>
        private void ReportResults()
        {
            // Counts all Devices rows, valid or not, and all InfFiles rows; Convert.ToInt32 turns
            // SQLite's 64-bit count into the int the key-value store takes.
            using (SQLiteConnection cn = new SQLiteConnection(DBConnectionString))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(cn))
                {
                    cn.Open();

                    cmd.CommandText = @"select count(*) from Devices";
                    int val = Convert.ToInt32(cmd.ExecuteScalar());
                    // Overwrites the previous device count under the HII key.
                    KeyValue.SetIntValue(HiiApp, HiiDeviceCount, val);
                    log.Log(PRollingLog.logLevel.INFO, "HII: INF detection found: {0} devices", val);

                    cmd.CommandText = @"select count(*) from InfFiles";
                    int val2 = Convert.ToInt32(cmd.ExecuteScalar());
                    KeyValue.SetIntValue(HiiApp, HiiFileCount, val2);
                    log.Log(PRollingLog.logLevel.INFO, "HII: INF detection found: {0} INF files", val2);
                }
            }
        }
    }
}

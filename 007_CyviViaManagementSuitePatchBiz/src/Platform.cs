/*
 * Represents a supported operating-system platform keyed by a case-insensitive file prefix and
 * stored as a row of the Platform table. It also offers static helpers that classify lists of
 * prefixes. A hard-coded prefix table seeds the database through EnsurePredefinedPlatformsExist
 * and feeds the Windows, Mac and Linux lists. Find, Save, GetPlatforms and RemoveUnusedPlatforms
 * read and write Platform rows through the shared DBCache.db connection. Fill turns DataRows into
 * instances, and the resulting ID drives the join queries that return associated vulnerabilities,
 * patches and products. Many database-facing methods catch exceptions and return null or false,
 * logging some of them to RollingLog.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;
    using CyviVia.ManagementSuite.Database;
    using CyviVia.ManagementSuite.Data;

    /// <summary>
    /// Supported Platform Object
    /// </summary>
    public class Platform
    {
        /// <summary>
        /// Database key read from Platform_Idn; it is 0 until the object is filled or saved. Save
        /// treats any value of 0 or below as unsaved and matches the row by FilePrefix instead. The
        /// association queries return null when the ID is -1.
        /// </summary>
        public int ID = 0;
        /// <summary>
        /// Backing value for Name, and the text that ToString returns.
        /// </summary>
        public string Text;
        /// <summary>
        /// Holds the Type exposed through SetListViewType; within this class only Clone reads it,
        /// to copy it.
        /// </summary>
        private Type _contentType = null;
        /// <summary>
        /// Set only through the FilePrefix property, so it is lowercase once assigned. It stays
        /// null on a platform built by the parameterless constructor until something assigns it.
        /// </summary>
        private string _filePrefix;
       
        // Prefixes
        private static string[] repairablePrefixes = { "win", "mac", "rh", "suse", "sles", "ubun", "cent", "ol" };

        /// <summary>
        /// Predefined platform file prefixes in mixed case. EnsurePredefinedPlatformsExist creates
        /// a database row for each one, stored lowercased by the FilePrefix setter.
        /// GetPlatformsStartingWith filters this table case-insensitively, so the spelling here
        /// only shows where the entries are returned as strings, as in AllWindowsPlatforms.
        /// </summary>
        private static readonly string[] prefixes = new string[]{ "AIX",
                                                                                "aix51", 
                                                                                "aix52",
                                                                                "aix53",
                                                                                "aix61",
                                                                                "aix63",
                                                                                "aix71",
                                                                                 "centos5_x86_64",
                                                                                 "centos6",                                                                                
                                                                                 "centos6_x86_64",
                                                                                 "centos7_x86_64",
                                                                                 
                                                                                "HPUX",
                                                                                "HP-UX11.11:S700",
                                                                                "HP-UX11.11:S800",
                                                                                "HP-UX11.00:S700", 
                                                                                "HP-UX11.00:S800", 
                                                                                "HP-UX11.04:S700", 
                                                                                "HP-UX11.04:S800",
                                                                                "HP-UX11.10:S700",
                                                                                "HP-UX11.10:S800",
                                                                                "HP-UX11.20:S700",
                                                                                "HP-UX11.20:S800", 
                                                                                "HP-UX11.22:S700",
                                                                                "HP-UX11.22:S800",
                                                                                "HP-UX11.23:S700",
                                                                                "HP-UX11.23:S800",
                                                                                "HP-UX11.23:IA",
                                                                                "HP-UX11.31:S700",
                                                                                "HP-UX11.31:S800",
                                                                                "HP-UX11.31:IA",
                                                                                
                                                                                "ldmga",

                                                                                "MacOSX",
                                                                                "MacOSXServer",

                                                                                "rhas3",
                                                                                "rhes3",
                                                                                "rhws3",
                                                                                "rhas4", 
                                                                                "rhes4", 
                                                                                "rhws4",
                                                                                "rhas4_x86_64",
                                                                                "rhws4_x86_64",
                                                                                "rhes4_x86_64",
                                                                                "rhas3_x86_64",
                                                                                "rhes3_x86_64",
                                                                                "rhel5",
                                                                                "rhel5_x86_64",
                                                                                "rhel5client",
                                                                                "rhel5client_x86_64",
                                                                                "rhel6",
                                                                                "rhel6_x86_64",
                                                                                "rhel7_x86_64",

                                                                                "sles9",
                                                                                "sles10",
                                                                                "sles9_x86_64",
                                                                                "sles10_x86_64",
                                                                                "sles11",
                                                                                "sles11_x86_64", 
                                                                                "sles12_x86_64",

                                                                                "sled10",
                                                                                "sled10_x86_64",

                                                                                "solaris7",
                                                                                "solaris8",
                                                                                "solaris9",
                                                                                "solaris10_sparc",
                                                                                "solaris10_x86_64",
                                                                                "solaris11_sparc",
                                                                                "solaris11_x86_64",

                                                                                "suse91",
                                                                                "suse93",
                                                                                "suse93_x86_64",
                                                                                "suse10",
                                                                                "opensuse102",
                                                                                "opensuse102_x86_64",

                                                                                "Ubuntu6.06LTS",
                                                                                "Ubuntu6.10",
                                                                                "ubuntu12_amd64",
                                                                                "ubuntu14_amd64",

                                                                                "winnt",
                                                                                "winxp",
                                                                                "win2k3",
                                                                                "win9x",
                                                                                "win2k",
                                                                                "winxp-x64",
                                                                                "win2k3-x64",
                                                                                "winvista",
																				"winvista-x64",
																				"win2008",
																				"win2008-x64", 
																				"win2008r2-x64", 
																				"win7", 
																				"win7-x64", 
                                                                                "win8Server-x64",
                                                                                "win8",
                                                                                "win8-x64",
                                                                                "win8.1Server-x64", 
                                                                                "win8.1", 
                                                                                "win8.1-x64", 
                                                                                "win10",
                                                                                "win10-x64", 
                                                                                "win10Server", 
                                                                                "win10Server-x64",
                                                                                "win11",
                                                                                "win11-x64",
                                                                                "win2019Server",
                                                                                "win2019Server-x64",
                                                                                "win2022Server",
                                                                                "win2022Server-x64"};

        /// <summary>
        /// Scans prefixes in array order and keeps the entries whose lowercased text starts with
        /// the lowercased argument, so 'Ubuntu' matches both 'Ubuntu6.10' and 'ubuntu12_amd64'. A
        /// new list is built on every call, so callers may append to it, as AllLinuxPlatforms does.
        /// </summary>
        private static List<string> GetPlatformsStartingWith(string prefix)
        {
            var toReturn = new List<string>();
            foreach (string s in prefixes)
            {
                if (s.ToLower().StartsWith(prefix.ToLower()))
                {
                    toReturn.Add(s);
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Only the hard-coded Windows prefixes, in their table spelling, e.g. 'win8Server-x64';
        /// nothing is read from the database.
        /// </summary>
        public static List<string> AllWindowsPlatforms
        {
            get { return GetPlatformsStartingWith("win"); }
        }

        /// <summary>
        /// Queries on every get for Platform rows whose prefix begins with 'win' in any case,
        /// passing 'win%' as a bound LIKE parameter. Prefixes come back as stored in the database.
        /// </summary>
        public static List<string> AllWindowsPlatformsFromDatabase
        {
            get
            {
                var result = new List<string>();
                CyviViaDatabase db = DBCache.db;
                var dt = db.ExecuteDataTableP("Select fileprefix from platform where lower(fileprefix) like lower(?)", "win%");
                foreach (DataRow dr in dt.Rows)
                {
                    result.Add(dr.GetString("fileprefix"));
                }
                return result;
            }
        }

        /// <summary>
        /// Merges the hard-coded and database Windows prefixes into one sorted list in which
        /// entries differing only in case appear once.
        /// </summary>
        public static List<string> AllWindowsPlatformsFromDatabaseAndHardcoded
        {
            get
            {
                var prefixesAndDbMap = new Dictionary<string, string>();
                foreach (var prefix in AllWindowsPlatforms)
                {
                    // Keys are lowercased, so 'win10Server' and 'win10server' share a single
                    // entry.
                    prefixesAndDbMap[prefix.ToLower()] = prefix;
                }
                foreach (var prefix in AllWindowsPlatformsFromDatabase)
                {
                    // The database loop runs second, so for a shared key its spelling replaces the
                    // hard-coded one.
                    prefixesAndDbMap[prefix.ToLower()] = prefix;
                }
                var result = new List<string>();
                result.AddRange(prefixesAndDbMap.Values);
                // Sorting happens after the merge, so hard-coded and database entries end up
                // interleaved by the default string comparer.
                result.Sort();
                return result;
            }
        }

        /// <summary>
        /// Returns true if the specified platform prefix is a Mac Platform
        /// </summary>
        /// <param name="prefix"></param>
        public static bool IsMacPlatform(string prefix)
        {
            // The test ignores case, so both 'MacOSX' and 'macosxserver' give true.
            return prefix.ToLower().StartsWith("mac");
        }

        public static List<string> AllMacPlatforms
        {
            // From the hard-coded table this yields 'MacOSX' and 'MacOSXServer'.
            get { return GetPlatformsStartingWith("mac"); }
        }

        public static List<string> AllLinuxPlatforms
        {
            get
            {
                // Concatenates five prefix searches in the order 'rh', 'sle', 'suse', 'opensuse',
                // 'Ubuntu'. No table entry starts with two of these, so nothing is listed twice.
                // Entries such as the 'centos' and 'solaris' ones match none of them.
                List<string> platforms = GetPlatformsStartingWith("rh");
                // 'sle' covers both the 'sles' and the 'sled' entries.
                platforms.AddRange(GetPlatformsStartingWith("sle"));
                platforms.AddRange(GetPlatformsStartingWith("suse"));
                platforms.AddRange(GetPlatformsStartingWith("opensuse"));
                platforms.AddRange(GetPlatformsStartingWith("Ubuntu"));
                return platforms;
            }
        }

        /// <summary>
        /// Name of the Platform
        /// </summary>
        public string Name
        {
            set
            {
                // Name simply wraps the public Text field, so writing either one changes what the
                // other returns.
                this.Text = value;
            }
            get
            {
                return Text;
            }
        }

        /// <summary>
        ///  Class name to define what content to put on the set form
        /// </summary>
        public Type SetListViewType
        {
            set
            {
                // The Type is stored and returned exactly as given, with no check here.
                this._contentType = value;
            }
            get
            {
                return _contentType;
            }
        }

        /// <summary>
        /// File prefix of the platform, stored in lower case
        /// </summary>
        public string FilePrefix
        {
            set
            {
                // The value is lowercased on assignment, so 'MacOSX' is stored as 'macosx'. Save's
                // comparison with an existing row and ContainsPlatform rely on this normalised
                // form. The value must not be null, because ToLower is called on it.
                _filePrefix = value.ToLower();
            }
            get
            {
                return _filePrefix;
            }
        }

        /// <summary>
        /// Create an empty Platform object
        /// </summary>
        public Platform()
        {
            Initialize();
        }

        /// <summary>
        /// Create an Platform object from a DataRow
        /// </summary>
        /// <param name="row"></param>
        public Platform(DataRow row)
        {
            // A row that Fill cannot read aborts construction with an exception instead of
            // producing a half-filled platform. GetPlatforms uses this constructor, so a single
            // unreadable row makes that whole call throw.
            if (!Fill(row))
            {
                throw new Exception("Platform constructor failed to fill from DataRow");
            }
            Initialize();
        }

        /// <summary>
        /// Builds an unsaved platform whose ID stays 0. A later Save therefore finds or inserts the
        /// row by file prefix.
        /// </summary>
        public Platform(string name, string filePrefix)
        {
            this.Name = name;
            this.FilePrefix = filePrefix;
            Initialize();
        }


        /// <summary>
        /// Do common initialization here
        /// </summary>
        protected void Initialize()
        {
        }

        /// <summary>
        /// Fills the platform object from a datarow
        /// </summary>
        /// <param name="row"></param>
        public bool Fill(DataRow row)
        {
            // Reads Name, Platform_Idn and FilePrefix and trims both strings. A missing column or
            // a non-numeric or DBNull ID is logged and turns into false. Fields assigned before
            // the failing step keep their new values.
            try
            {
                this.Name = row["Name"].ToString().Trim();
                this.ID = Convert.ToInt32(row["Platform_Idn"]);
                this.FilePrefix = row["FilePrefix"].ToString().Trim();
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Platform.Fill failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns Name, not FilePrefix. For this reason PlatformsAreRepairable and
        /// PlatformsAreWindows read FilePrefix directly when an item is a Platform.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

        public static bool RemoveUnusedPlatforms()
        {
            try
            {
                CyviViaDatabase db = DBCache.db;
                // Deletes every Platform row that is referenced by neither PatchToPlatform nor
                // CVResults. Any exception gives false and, unlike Save and Fill, nothing is
                // logged.
                db.ExecuteNonQuery("DELETE FROM Platform WHERE Platform_Idn not in (SELECT DISTINCT Platform_Idn from PatchToPlatform) AND Platform_Idn not in (SELECT DISTINCT Platform_Idn from CVResults)");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the platform into the database.  If an existing platform exists with the same FilePrefix, it uses that ID.  Otherwise a new platform record in the database is created.
        /// </summary>
        public bool Save()
        {
            try
            {
                // A null or empty prefix is rejected through the catch below, so the caller only
                // sees false and a log entry.
                if (FilePrefix == null || FilePrefix.Length == 0)
                {
                    throw new Exception("No FilePrefix specified during Platform.Save");
                }

                CyviViaDatabase db = DBCache.db;

                Platform existingPlatform;

                // this.ID is set to -1 if set directly from a collection, we still want to save
                if (this.ID <= 0)
                {
                    // With no stored ID, an existing row with the same prefix, matched
                    // case-insensitively, is adopted along with its ID. Saving a second object for
                    // 'win7' therefore updates that row rather than inserting another.
                    existingPlatform = Platform.Find(this.FilePrefix);
                    if (existingPlatform != null)
                        this.ID = existingPlatform.ID;
                }
                else
                    existingPlatform = Platform.Find(this.ID);

                // When no row is found, a new one is inserted and the ID the insert returns
                // replaces the current one. This also happens when a positive ID points at a row
                // that no longer exists, so the object receives a new ID.
                if (existingPlatform == null)
                {
                    this.ID = db.ExecuteInsertP("Platform", new[] {"Name", "FilePrefix"}, new object[] {Name, FilePrefix});
                }
                else if (Name != existingPlatform.Name || FilePrefix != existingPlatform.FilePrefix)
                {
                    // The update runs only when the name or the prefix differs from the stored
                    // row, using ordinary case-sensitive string equality, so an unchanged platform
                    // causes no write. Both prefixes are already lowercase, so only a real prefix
                    // change counts.
                    db.ExecuteUpdateP("Platform", new[] {"Name", "FilePrefix"}, new object[] {Name, FilePrefix}, ID);
                }
            }
            catch (Exception e)
            {
                // The full exception text, including the stack trace, goes to the log before false
                // is returned.
                RollingLog.Log("Platform.Save: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Return a Platform given a platform ID, will return null if not found
        /// </summary>
        /// <param name="id"></param>
        public static Platform Find(int id)
        {
            try
            {
                Platform obj = new Platform();

                CyviViaDatabase db = DBCache.db;

                // Fetches the row by its key. A missing row gives null quietly, while an
                // unreadable row or any database error gives null with a log entry. The return
                // value alone does not tell these cases apart.
                DataRow dr = db.ExecuteRow("Platform", id);

                if (dr == null)
                {
                    return null;
                }
                else if (!obj.Fill(dr))
                {
                    RollingLog.Log(string.Format("Platform.Find failed to fill row with record {0}", id));
                    return null;
                }
                return obj;
            }
            catch (Exception e)
            {
                RollingLog.Log(string.Format("Find by ID {0} failed. {1}", id, e.Message));
                return null;
            }
        }

        /// <summary>
        /// Return a Platform given the file prefix of the patch.
        /// </summary>
        /// <param name="FilePrefix"></param>
        public static Platform Find(string FilePrefix)
        {
            Platform obj = new Platform();

            CyviViaDatabase db = DBCache.db;

            // Prefixes are compared case-insensitively in SQL through a bound parameter, so
            // 'WinXP' finds a row stored as 'winxp'. Unlike Find(int), this method has no
            // try/catch, so a database exception reaches the caller; Save wraps it,
            // EnsurePredefinedPlatformsExist does not.
            DataRow dr = db.ExecuteRowP("Select * from Platform WHERE LOWER(FilePrefix) = LOWER(?)", FilePrefix);

            if (dr == null)
            {
                return null;
            }
            else if (!obj.Fill(dr))
            {
                RollingLog.Log(string.Format("Platform.Find failed to fill row with record {0}", FilePrefix));
                return null;
            }
            return obj;
        }

        /// <summary>
        /// Returns true if the array contains this platform.
        /// </summary>
        /// <param name="platforms"></param>
        /// <param name="filePrefix"></param>
        public static bool ContainsPlatform(ArrayList platforms, string filePrefix)
        {
            // Matching on FilePrefix ignores case, and an empty list gives false. Every element
            // must be a Platform, because foreach casts each item and any other type throws
            // InvalidCastException.
            foreach (Platform plat in platforms)
            {
                if (plat.FilePrefix.ToLower() == filePrefix.ToLower()) return true;
            }
            return false;
        }

        /// <summary>
        /// Get a list of Platform objects in the Database.
        /// </summary>
        public static ArrayList GetPlatforms()
        {
            // The empty filter selects every row, ordered by name.
            return GetPlatforms(string.Empty);
        }

        /// <summary>
        /// Get a list of Platform objects in the Database, applying a filter. 
        /// Filter is applied with a wildcard match, where * symbols are 
        /// replaced with the % wildcard symbol.
        /// </summary>
        /// <param name="strFilter"></param>
        public static ArrayList GetPlatforms(string strFilter)
        {
            string sql = string.Empty;
            string normalized = string.Empty;

            // Only the empty string counts as no filter. The filter is matched against Name, not
            // FilePrefix.
            if (strFilter == String.Empty)
            {
                sql = "Select * from Platform ORDER BY Platform.Name";
            }
            else
            {
                // Turns '*' wildcards into SQL ones, so 'Win*' becomes 'Win%'. Without a '*', LIKE
                // acts as an exact name match, apart from any '%' or '_' already present in the
                // text.
                normalized = strFilter.Replace('*', '%');
                sql = "Select * from Platform where Platform.Name like ? ORDER BY Platform.Name";
            }

            var platforms = new ArrayList();

            CyviViaDatabase db = DBCache.db;

            // The unfiltered query has no placeholder, so null is passed as the parameter in that
            // case.
            DataTable results = db.ExecuteDataTableP(sql, strFilter == String.Empty ? null : normalized);

            // A null table is treated the same as no rows and gives an empty list.
            if (results == null)
            {
                return platforms;
            }

            foreach (DataRow dr in results.Rows)
            {
                Platform pl = new Platform(dr);
                platforms.Add(pl);
            }

            return platforms;
        }

        /// <summary>
        /// Passes false for the enabled flag, so disabled vulnerabilities are included. A failed
        /// query yields a null table and therefore an empty list here, while an exception while
        /// building a Vulnerability gives null.
        /// </summary>
        public ArrayList GetAssociatedVulnerabilitiesByLanguageAndType(string lang, string types)
        {
            try
            {
                ArrayList vulns = new ArrayList();

                DataTable dt = this.GetAssociatedVulnerabilitiesByLanguageAndTypeDataTable(false, lang, types);
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        Vulnerability vul = new Vulnerability(dr);
                        vulns.Add(vul);
                    }
                }
                return vulns;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the vulnerability query for this platform by joining Vulnerability, Patch and
        /// PatchToPlatform on the platform ID. Filters are appended in a fixed order: status,
        /// language, type list, then sqlFilter. Only the language is a bound parameter; types,
        /// sqlFilter and orderBy are pasted into the SQL text. So types must already be a
        /// comma-separated list such as '1,2', and sqlFilter must carry its own leading AND.
        /// </summary>
        public DataTable GetAssociatedVulnerabilitiesByLanguageAndTypeDataTable(bool bEnabledOnly, string lang, string types, string sqlFilter, string orderBy)
        {
            // Only -1 is rejected here; an unsaved platform with ID 0 still runs the query, with 0
            // as the platform ID.
            if (ID == -1)
            {
                return null;
            }

            try
            {
                CyviViaDatabase db = DBCache.db;

                string enabledFilter = "";

                ArrayList parms = new ArrayList();
                if (bEnabledOnly)
                {
                    // Each clause ends with a space so that the next appended clause stays
                    // separate in the SQL text.
                    enabledFilter = "AND v.Status = 1 ";
                }

                if (lang != null && lang.Length > 0)
                {
                    enabledFilter += "AND v.Lang = ? ";
                    parms.Add(lang);
                }

                if (types != null && types.Length > 0)
                {
                    enabledFilter += string.Format("AND v.Type in ({0}) ", types);
                }

                DataTable ret;
                // On Oracle, the distinct vulnerability IDs are collected in a subquery and the
                // outer query selects the columns for each of those IDs. The other branch applies
                // DISTINCT to the full column list and adds (nolock) hints to every table. Both
                // branches end with ORDER BY orderBy.
                if (db.IsOracle)
                {
                    string sql = string.Format(@"SELECT " + Vulnerability.ColumnsToGet + @" FROM Vulnerability v WHERE v.VULNERABILITY_IDN in 
                                          ( 
                                              SELECT DISTINCT v.VULNERABILITY_IDN 
                                              FROM Vulnerability v, patchtoplatform ptop, patch
							                  WHERE v.vulnerability_Idn = patch.vulnerability_idn
							                  AND ptop.Patch_Idn = patch.Patch_Idn
							                  AND ptop.Platform_Idn = {1}
							                  {0} {2}
                                          )
							              ORDER by {3}", enabledFilter, ID, sqlFilter, orderBy);
                    // The language is the only placeholder, so the parameterised call is used only
                    // when a language clause was added.
                    ret = parms.Count > 0 ? db.ExecuteDataTableP(sql, parms.ToArray()) : db.ExecuteDataTable(sql);
                }
                else
                {
                    string sql = string.Format(@"SELECT DISTINCT " + Vulnerability.ColumnsToGet + @" FROM Vulnerability v (nolock), patchtoplatform ptop (nolock), patch (nolock)
							WHERE v.vulnerability_Idn = patch.vulnerability_idn
							AND ptop.Patch_Idn = patch.Patch_Idn
							AND ptop.Platform_Idn = {1}
							{0} {2}
							ORDER by {3}", enabledFilter, ID, sqlFilter, orderBy);
                    ret = parms.Count > 0 ? db.ExecuteDataTableP(sql, parms.ToArray()) : db.ExecuteDataTable(sql);
                }
                return ret;
            }
            catch
            {
                // Any failure, including a malformed sqlFilter or orderBy, yields null and nothing
                // is logged.
                return null;
            }
        }

        public DataTable GetAssociatedVulnerabilitiesByLanguageAndTypeDataTable(bool bEnabledOnly, string lang, string types)
        {
           // Defaults to no extra filter and orders by v.Vul_ID.
           return GetAssociatedVulnerabilitiesByLanguageAndTypeDataTable(bEnabledOnly, lang, types, string.Empty, "v.Vul_ID");
        }

        public ArrayList GetAssociatedVulnerabilitiesByLanguage(bool bEnabledOnly, string lang)
        {
            try
            {
                ArrayList vulns = new ArrayList();

                // Like GetAssociatedVulnerabilitiesByLanguageAndType, but honours bEnabledOnly and
                // applies no type filter. A failed query gives an empty list; null comes back only
                // when converting a row throws.
                DataTable dt = this.GetAssociatedVulnerabilitiesByLanguageDataTable(bEnabledOnly, lang);
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        Vulnerability vul = new Vulnerability(dr);
                        vulns.Add(vul);
                    }
                }
                return vulns;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public DataTable GetAssociatedVulnerabilitiesByLanguageDataTable(bool bEnabledOnly, string lang)
        {
            // Null types leaves out the type clause entirely.
            return GetAssociatedVulnerabilitiesByLanguageAndTypeDataTable(bEnabledOnly, lang, null);
        }

        public ArrayList GetAssociatedVulnerabilities(bool bEnabledOnly)
        {
            // A null language drops the language clause, so every vulnerability linked to this
            // platform is listed.
            return GetAssociatedVulnerabilitiesByLanguage(bEnabledOnly, null);
        }

        public DataTable GetAssociatedVulnerabilitiesDataTable(bool bEnabledOnly)
        {
            // Table form of GetAssociatedVulnerabilities, ordered by v.Vul_ID, with no language or
            // type filter.
            return GetAssociatedVulnerabilitiesByLanguageDataTable(bEnabledOnly, null);
        }

        /// <summary>
        /// Lists the Patch objects linked to this platform through PatchToPlatform, each joined to
        /// its vulnerability to supply Vul_ID and Lang. With bEnabledOnly, patches whose Ignore
        /// flag is not 0 are left out.
        /// </summary>
        public ArrayList GetAssociatedPatches(bool bEnabledOnly)
        {
            // As in the vulnerability queries, only -1 is rejected.
            if (ID == -1)
            {
                return null;
            }

            try
            {
                ArrayList results = new ArrayList();

                CyviViaDatabase db = DBCache.db;

                string enabledFilter = "";
                if (bEnabledOnly)
                {
                    enabledFilter = "AND patch.Ignore = 0";
                }

                DataTable dataTable = db.ExecuteDataTable(string.Format(@"SELECT distinct 
					patch.Patch_Idn, patch.Vulnerability_Idn, patch.UniqueFilename, patch.URL, patch.Name, patch.Ignore, patch.Hash, patch.CanRunSilent,
					v.Vul_ID, v.Vulnerability_idn, v.Lang, patch.DiscardPeriodHours
					FROM PatchToPlatform ptop, vulnerability v, patch   
					WHERE patch.patch_idn = ptop.patch_idn
					AND patch.Vulnerability_idn = v.Vulnerability_idn
					AND ptop.Platform_Idn = {0} {1}", ID, enabledFilter));

                // Unlike the vulnerability lists, a null table here gives null rather than an
                // empty list. Any exception also gives null, without logging.
                if (dataTable == null)
                {
                    return null;
                }

                foreach (DataRow dr in dataTable.Rows)
                {
                    Patch vuln = new Patch(dr);
                    results.Add(vuln);
                }

                return results;
            }
            catch
            {
                return null;
            }
        }

        public ArrayList GetAssociatedProducts()
        {
            // Needs a stored ID, so both 0 and negative values give null.
            if (ID <= 0)
            {
                return null;
            }
            try
            {
                ArrayList products = new ArrayList();

                CyviViaDatabase db = DBCache.db;

                // Products are reached through PatchToPlatform and then PatchToPatchProduct.
                // DISTINCT removes repeated rows when several of this platform's patches list the
                // same product, and results are ordered by Prod_ID.
                DataTable results = db.ExecuteDataTable(string.Format(@"Select DISTINCT " + PatchProduct.ColumnsToGet + @" from PatchToPlatform ptop, PatchToPatchProduct ptopp, PatchProduct pp  
														WHERE ptop.Platform_idn = {0} AND ptop.Patch_Idn = ptopp.Patch_Idn
														AND ptopp.PatchProduct_Idn = pp.PatchProduct_Idn ORDER BY pp.Prod_ID", ID));

                if (results == null)
                {
                    return null;
                }

                foreach (DataRow dr in results.Rows)
                {
                    PatchProduct prod = new PatchProduct(dr);
                    products.Add(prod);
                }
                return products;
            }
            catch (Exception e)
            {
                // Failures are logged and give null, as does a null table.
                RollingLog.Log("Platform.GetAssociatedProducts failed: " + e.Message);
                return null;
            }
        }

        public object Clone()
        {
            // Copies all four fields into a new Platform. FilePrefix passes through its setter
            // again, which leaves an already lowercase value unchanged. The copy is returned as
            // object, so callers cast it back.
            Platform p = new Platform();
            p._contentType = this._contentType;
            p.FilePrefix = this.FilePrefix;
            p.ID = this.ID;
            p.Name = this.Name;
            return p;
        }

        /// <summary>
        /// Returns whether any of the platforms is repairable
        /// </summary>
        /// <param name="platforms"></param>
        public static bool PlatformsAreRepairable(ArrayList platforms)
        {
            // Items may be Platform objects, whose FilePrefix is used, or anything else, whose
            // ToString() is taken as the prefix, such as plain strings. Returns true at the first
            // item that matches and false for an empty list. For ['solaris10_sparc', 'rhel6'], the
            // first item matches nothing and 'rhel6' matches 'rh', so the result is true.
            foreach (object o in platforms)
            {
                string s;
                if (o is Platform)
                {
                    s = ((Platform) o).FilePrefix;
                }
                else
                {
                    s = o.ToString();
                }
                foreach (string repairablePrefix in repairablePrefixes)
                {
                    // The repairablePrefixes entries are already lowercase, so only the item side
                    // is lowered. Matching is a plain prefix test, so 'ol' matches any value
                    // starting with those two letters.
                    if (s.ToLower().StartsWith(repairablePrefix))
                    {
                        return true;
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Unknown for an empty list, IsWindows or NotWindows when every item agrees, and Mixed
        /// otherwise.
        /// </summary>
        public enum PlatformTypeRet { NotWindows, IsWindows, Mixed, Unknown };
        public static PlatformTypeRet PlatformsAreWindows(ArrayList platforms)
        {
            // Starts at Unknown, and the first item sets IsWindows or NotWindows. A later item of
            // the other kind turns the state into Mixed, which no later item changes. For ['win7',
            // 'rhel6'] the state goes Unknown, then IsWindows, then Mixed.
            PlatformTypeRet retVal = PlatformTypeRet.Unknown;
            foreach (object o in platforms)
            {
                string s;
                if (o is Platform)
                {
                    s = ((Platform) o).FilePrefix;
                }
                else
                {
                    s = o.ToString();
                }
                // Items are read as in PlatformsAreRepairable, and a prefix counts as Windows when
                // it starts with 'win' in any case.
                if (s.ToLower().StartsWith("win"))
                {
                    switch (retVal)
                    {
                        case PlatformTypeRet.NotWindows:
                            retVal = PlatformTypeRet.Mixed;
                            break;
                        case PlatformTypeRet.Unknown:
                            retVal = PlatformTypeRet.IsWindows;
                            break;
                    }
                }
                else
                {
                    switch (retVal)
                    {
                        case PlatformTypeRet.IsWindows:
                            retVal = PlatformTypeRet.Mixed;
                            break;
                        case PlatformTypeRet.Unknown:
                            retVal = PlatformTypeRet.NotWindows;
                            break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Call this at the right time during product startup and this will
        /// guarantee that all the platform DB records are created for the common
        /// platform prefixes.  The platform prefix is the "key" here so it is not
        /// affected if the display "name" differs.
        /// </summary>
        public static void EnsurePredefinedPlatformsExist()
        {
            // Runs one Find per predefined prefix. A missing row is created with the resource text
            // for 'PlatformName.' plus the prefix as its name, and Save stores the prefix
            // lowercased. Save's result is not checked, and an exception from Find is not caught
            // here.
            foreach (string platformPrefix in Platform.prefixes)
            {
                Platform p = Platform.Find(platformPrefix);
                if (p == null)
                {
                    p = new Platform(PatchResources.GetStringNoMessage("PlatformName." + platformPrefix),
                                     platformPrefix);
                    p.Save();
                }
                else if (p.Name.StartsWith("PlatformName."))
                {
                    // A stored name that still begins with 'PlatformName.' is looked up again. It
                    // is replaced only when the lookup now returns text that does not begin with
                    // that key prefix. Other stored names are never touched, so edited display
                    // names survive.
                    string name = PatchResources.GetStringNoMessage("PlatformName." + platformPrefix);
                    if (!name.StartsWith("PlatformName."))
                    {
                        p.Name = name;
                        p.Save();
                    }
                }
            }
        }

       /// <summary>
       /// Turns an 'ol' or 'rh' prefix into a readable name. Inputs that are null, shorter than two
       /// characters, or start with any other pair, including 'RH' in capitals, come back
       /// unchanged.
       /// </summary>
       public static string GetSupportedLinuxPlatformName(string input)
        {
            var linuxPlatFormNames = new Dictionary<string, string>()
            {
                {"ol", "Oracle Linux "},
                {"rh", "Redhat Linux " }
            };
           if (string.IsNullOrEmpty(input) || input.Length < 2)
               return input;
            var startingLetters = input.Substring(0, 2);
            string formattedPlatformName;
            if (linuxPlatFormNames.TryGetValue(startingLetters, out formattedPlatformName))
            {
                // Replace changes every occurrence of the two letters, not only the leading pair,
                // and then the first underscore becomes a space. For example, 'rhel6_x86_64'
                // becomes 'Redhat Linux el6_x86_64' and then 'Redhat Linux el6 x86_64'.
                var formatted = input.Replace(startingLetters, formattedPlatformName);
                var underscoreIndex = formatted.IndexOf("_");
                if (underscoreIndex >= 0)
                    return formatted.Remove(underscoreIndex, 1).Insert(underscoreIndex, " ");             
            }
            return input;
        }
    }
}

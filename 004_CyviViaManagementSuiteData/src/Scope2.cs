/*
 * Loads scope records and works out which scopes and computers the current console user may see,
 * with per-user results kept in DBCache user data. UserScopeIDs holds the user's scope ids as a
 * comma-separated list. An empty list means the user is unscoped and may see everything, and a
 * ScopeType 1 assignment also empties it. GetUserAllowedScopes, FirstScope, CurrentScopeIdn and
 * AreAllMachinesInUserScopes are all built on that list. The selected scope id lives in a static
 * field and is persisted per user through PatchSettings.
 */
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;
using System.Linq;


namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Summary description for Scope.
    /// </summary>
    public class Scope2 : DBSaveable
    {
        #region Data Fields

        [EColumn()]
        public string Name;
        [EColumn()]
        public int ScopeType;


        #endregion

        /// <summary>
        /// Static, so the selected scope is shared process-wide; it stays null until the
        /// CurrentScopeIdn getter first runs and is not reloaded afterwards unless the setter
        /// changes it.
        /// </summary>
        private static int? _currentScopeIdn;
        private int _id;

        /// <summary>
        /// Returns the ids of scopes linked to the computer through ScopeComputer rows; an empty
        /// Scope_Idn reads as 0, and no rows give an empty list.
        /// </summary>
        public static List<int> GetMachineScopes(int computerIdn)
        {
            string query = "select Scope_Idn from ScopeComputer where Computer_Idn = ?";
            DataTable dt = DBCache.db.ExecuteDataTableP(query, computerIdn);

            List<int> result = new List<int>();
            foreach (DataRow row in dt.Rows)
            {
                result.Add(RowHelper.GetInt(row, "Scope_Idn", 0));
            }

            return result;
        }


        /// <summary>
        /// Lists every scope whose ScopeType is neither 0 nor 1, sorted by name; any exception is
        /// logged and turned into null, so callers must expect null.
        /// </summary>
        public static List<Scope2> GetAllNonDefaultScopes()
        {
            try
            {
                string query = "select Name, ScopeType, SCOPE_IDN from SCOPE where ScopeType not in (0,1) ORDER BY Name";
                return DB.Load<Scope2>(query, DBLoadSaveLevel.DerivedClass);
            }
            catch (Exception e)
            {
                CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("GetAllScopes had unexpected failure: " + e.Message);
                return null;

            }

        }

        /// <summary>
        /// Builds with cacheResults false because the GetUserDataItem call already stores the
        /// dictionary under "UserAllowedScopes".
        /// </summary>
        public static Dictionary<int, Scope2> GetUserAllowedScopesCached()
        {
            return DBCache.GetUserDataItem<Dictionary<int, Scope2>>("UserAllowedScopes", () =>
            {
                return ConvertScopeListToDictionary(GetUserAllowedScopes(false));
            }, 10);
        }


        /// <summary>
        /// Keys each scope by ID; if two scopes share an ID, the later one in the list wins.
        /// </summary>
        private static Dictionary<int, Scope2> ConvertScopeListToDictionary(List<Scope2> scopes)
        {
            Dictionary<int, Scope2> list = new Dictionary<int, Scope2>();
            foreach (Scope2 s in scopes)
            {
                list[s.ID] = s;
            }
            return list;
        }

        /// <summary>
        /// Collects scopes assigned to the user directly or to any group containing the user. A
        /// single ScopeType 1 row returns an empty list at once, which callers read as unscoped;
        /// for example, rows (5,2) and (7,1) yield an empty list.
        /// </summary>
        public static List<int> GetUserScopeIdns(int consoleUserIdn)
        {
            List<int> retVal = new List<int>();

            string scopeQuery = @"SELECT distinct (s.Scope_Idn), s.ScopeType FROM ConsoleUserScope cus, Scope s 
                where cus.Scope_Idn = s.Scope_Idn 
                AND (consoleUser_idn in (select group_idn from ConsoleUserGroup where User_idn = ?) OR ConsoleUser_Idn = ?)";
            // The user id is passed twice, once for the group subquery placeholder and once for
            // the direct-assignment placeholder.
            DataTable userScopes = DBCache.db.ExecuteDataTableP(scopeQuery, false, consoleUserIdn, consoleUserIdn);
            foreach (DataRow row in userScopes.Rows)
            {
                if (row.GetInt("ScopeType") == 1)
                {
                    return new List<int>();
                }
                else
                {
                    retVal.Add(row.GetInt("Scope_Idn"));
                }
            }

            return retVal;
        }

        public static string GetUserScopeIDs(int consoleUserIdn)
        {
            return GenericListTools.ListToCSV(GetUserScopeIdns(consoleUserIdn));
        }

        /// <summary>
        /// Current user's scope ids as CSV, computed once and then served from the per-user cache
        /// under "UserScopeIDs"; an empty string means no restriction.
        /// </summary>
        public static string UserScopeIDs
        {
            get
            {
                Func<string> load = () =>
                {
                    List<int> scopeIdns = Scope2.GetUserScopeIdns(DBConsoleUser.CurrentUser.ID);
                    string result = GenericListTools.ListToCSV<int>(scopeIdns);
                    return result;
                };
                return DBCache.GetUserDataItem<string>("UserScopeIDs", load, 10);
            }
        }


        /// <summary>
        /// Removing both entries forces the next access to requery; the "_firstScope" entry and
        /// _currentScopeIdn are left as they are.
        /// </summary>
        public static void ClearCache()
        {
            DBCache.UserData.Remove("UserAllowedScopes");
            DBCache.UserData.Remove("UserScopeIDs");
        }

        /// <summary>
        /// Loads the scopes the current user may use, sorted by name, and optionally caches them as
        /// an id-keyed dictionary; failures are logged and return null.
        /// </summary>
        public static List<CyviVia.ManagementSuite.Data.Scope2> GetUserAllowedScopes(bool cacheResults=true)
        {
            try
            {

                string ids = UserScopeIDs;
                List<Scope2> scopes;
                if (string.IsNullOrEmpty(ids))
                {
                    // No scopes?  You can only see public scopes.
                    scopes = GetAllNonDefaultScopes();
                }
                else
                {
                    // The ids are spliced into the SQL text because the IN list length varies with
                    // the user.
                    string query = String.Format("select Name, ScopeType, SCOPE_IDN from SCOPE where Scope_Idn in ({0}) ORDER BY Name", ids);
                    scopes = DB.Load<Scope2>(query, DBLoadSaveLevel.DerivedClass);
                    // With two or more scopes, the first ScopeType 0 scope found is removed; a
                    // lone scope is kept even when its type is 0.
                    if (scopes.Count > 1)
                    {
                        foreach (Scope2 scope in scopes)
                        {
                            if (scope.ScopeType == 0)
                            {
                                scopes.Remove(scope);
                                break; // list is edited, so we must break out.
                            }
                        }
                    }
                }

                // Off when called from GetUserAllowedScopesCached, whose cache helper stores the
                // result itself.
                if (cacheResults)
                {
                    DBCache.SetUserDataItem("UserAllowedScopes", ConvertScopeListToDictionary(scopes), 10);
                }

                return scopes;

            }
            catch (Exception e)
            {
                CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("GetAllScopes had unexpected failure: " + e.Message);
                return null;

            }
        }

        #region IDBScopes Members

        public override string ToString()
        {
            return Name;
        }

        #endregion

        /// <summary>
        /// Appends each item followed by a comma, then trims trailing commas; for example, [4,9]
        /// gives "4,9," and then "4,9", and empty input gives "".
        /// </summary>
        internal static string ConvertListToCommaDelimitedString<T>(ICollection<T> input)
        {

            string newString = "";
            foreach (T item in input)
            {
                newString += String.Format("{0},", item);
            }

            newString = newString.TrimEnd(',');

            return newString;
        }


        /// <summary>
        /// Use this method to quickly see if a machine is within your scope limitations.
        /// </summary>
        /// <returns>Returns true if the machine is visible, else returns false</returns>
        public static bool IsMachineInUserScopes(int computerIdn)
        {
            List<int> list = new List<int>();
            list.Add(computerIdn);
            return AreAllMachinesInUserScopes(list);
        }


        /// <summary>
        /// Use this method to quickly see if all machines are within your scope limitations.
        /// </summary>
        /// <returns>Returns true if the all machines are visible, else returns false</returns>
        public static bool AreAllMachinesInUserScopes(List<int> computerIdns)
        {
            // Unscoped users see every machine, so no query is needed.
            if (!IsCurrentUserScoped())
            {
                // I own this whole database, true story.
                return true;
            }

            // Lists over 100 ids are checked in slices of at most 100, stopping at the first slice
            // that fails; for example, 250 ids become ranges 0–99, 100–199 and 200–249.
            if (computerIdns.Count > 100)
            {
                // Recursize method call for very large id lists so we don't overflow SQL.
                for (int i = 0; i < computerIdns.Count; i += 100)
                {
                    if (!AreAllMachinesInUserScopes(computerIdns.GetRange(i, Math.Min(100, computerIdns.Count - i))))
                        return false;
                }

                return true;
            }

            // Counts the distinct computers that have a ScopeComputer row in any of the user's
            // scopes. The check passes only if that count reaches the number of ids passed in.
            string id = ConvertListToCommaDelimitedString(computerIdns.Distinct().ToList());

            // post-query the database to see if this list of computer_idns is within scope        
            string computerScopesCheckQuery = String.Format(
                "Select count(distinct(computer_idn)) from ScopeComputer where Computer_Idn in ({0}) AND Scope_Idn in ({1})",
                id, UserScopeIDs);

            int result = DBCache.db.ExecuteScalar(computerScopesCheckQuery);
            return result >= computerIdns.Count;
        }


        /// <summary>
        /// Scoped means the cached scope-id list is non-empty.
        /// </summary>
        public static bool IsCurrentUserScoped()
        {
            if (string.IsNullOrEmpty(UserScopeIDs))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Gets the DBScope for the given id.
        /// </summary>
        /// <param name="id">Id of the object</param>
        public static Scope2 Get(int id)
        {
            return DB.LoadWithColumnValue<Scope2>(DBLoadSaveLevel.Everything, "Scope_Idn", id);
        }

        /// <summary>
        /// Looks up a scope by its Name column instead of its id.
        /// </summary>
        public static Scope2 Get(string name)
        {
            return DB.LoadWithColumnValue<Scope2>(DBLoadSaveLevel.Everything, "Name", name);
        }


        /// <summary>
        /// Returns every scope id without filtering, or null after a logged failure.
        /// </summary>
        public static List<int> GetAllScopeIdns()
        {
            try
            {
                string query = "select SCOPE_IDN from SCOPE";
                System.Data.DataTable dt = DBCache.db.ExecuteDataTable(query);
                List<int> result = new List<int>();
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    result.Add(RowHelper.GetInt(row, "Scope_Idn", 0));
                }
                return result;
            }
            catch (Exception e)
            {
                CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("GetAllScopeIdns had unexpected failure: " + e.Message);
                return null;

            }

        }


        /// <summary>
        /// Forces a refresh of the DAL's internal list of scopes
        /// </summary>
        public static bool ResolveAllScopes()
        {
            try
            {
                // If this is null, the foreach throws, and the catch below logs it and returns
                // false.
                List<int> scopeIdns = GetAllScopeIdns();
                string connString = DBCache.db.ConnectionString;
                foreach (int scopeIdn in scopeIdns)
                {
                    // Each scope is resolved through DBCache.IDAL using the current connection
                    // string.
                    DBCache.IDAL.ResolveScope(connString, scopeIdn);
                }

                return true;
            }
            catch (Exception e)
            {
                CyviVia.ManagementSuite.Diagnostics.RollingLog.Log("ResolveAllScopes had unexpected failure: " + e.Message);
                return false;

            }

        }

        /// <summary>
        /// Returns null for unscoped users or when no scopes are allowed; otherwise returns the
        /// first scope in name order.
        /// </summary>
        private static Scope2 GetFirstScope()
        {
            if (!IsCurrentUserScoped()) return null;
            List<Scope2> scopes = GetUserAllowedScopes();
            if (scopes.Count == 0)
            {
                return null;
            }
            return scopes[0];
        }

        public static Scope2 FirstScope
        {
            get
            {
                // ContainsKey separates a stored null from a missing entry, so even a null result
                // is computed once and reused until the entry is removed.
                if (!DBCache.UserData.ContainsKey("_firstScope"))
                {
                    DBCache.UserData["_firstScope"] = GetFirstScope();
                }

                return (Scope2)DBCache.UserData["_firstScope"];
            }
        }

        /// <summary>
        /// Falls back to 0, which is also the id of the all-devices scope and means no filter in
        /// GetDALScopeFilter.
        /// </summary>
        public static int FirstScopeIdn
        {
            get
            {
                if (FirstScope != null)
                {
                    return FirstScope.ID;
                }
                return 0;
            }
        }


        /// <summary>
        /// 0 yields an empty filter; for example, 12 yields ` AND "Computer":"Scope"."ID" = 12` for
        /// appending to a DAL query.
        /// </summary>
        public static string GetDALScopeFilter(int ID)
        {
            if (ID == 0)
                return "";
            else
                return String.Format(" AND \"Computer\":\"Scope\".\"ID\" = {0}", ID);
        }

        public string DALScopeFilter
        {
            get
            {
                return GetDALScopeFilter(this.ID);
            }
        }


        /// <summary>
        /// Builds an unsaved scope with ID 0 that is named with the all-devices resource string, so
        /// that selecting it applies no scope filter.
        /// </summary>
        public static Scope2 CreateDummyAllUsersScope()
        {
            Scope2 result = new Scope2();
            result.Name = CyviVia.ManagementSuite.Data.DataStrings.Global_AllDevices;
            result.ID = 0;
            return result;
        }

        /// <summary>
        /// Scoped users get their first allowed scope; others get the ID-0 all-devices scope.
        /// </summary>
        public static Scope2 GetFirstOrDummyScope()
        {
            Scope2 result = FirstScope;
            if (result == null)
            {
                result = CreateDummyAllUsersScope();
            }

            return result;
        }

        public static int CurrentScopeIdn
        {
            get
            {
                if (_currentScopeIdn == null)
                {
                    // The settings key is per user; for example, user 42 reads
                    // "CurrentScopeIdn.42", defaulting to 0.
                    _currentScopeIdn = PatchSettings.GetIntValue("CurrentScopeIdn." + DBConsoleUser.CurrentUser.ID, 0);
                    // A scoped user with no saved choice starts at the first allowed scope.
                    if (_currentScopeIdn == 0 && IsCurrentUserScoped())
                    {
                        _currentScopeIdn = FirstScopeIdn;
                    }

                    // A positive saved id must still be among the allowed scopes; otherwise it
                    // falls back to FirstScopeIdn, which is 0 when there is none. An unscoped user
                    // keeps a saved 0.
                    if (_currentScopeIdn > 0)
                    {
                        bool found = false;
                        foreach (Scope2 scope in GetUserAllowedScopes())
                        {
                            if (_currentScopeIdn == scope.ID)
                            {
                                found = true; break;
                            }
                        }

                        if (!found)
                        {
                            _currentScopeIdn = FirstScopeIdn;
                        }
                    }


                }
                return _currentScopeIdn.Value;
            }

            set
            {
                // The setting is written only when the value changes; the first set before any get
                // compares against null and therefore always writes.
                if (value != _currentScopeIdn)
                {
                    _currentScopeIdn = value;
                    PatchSettings.SetIntValue("CurrentScopeIdn." + DBConsoleUser.CurrentUser.ID, _currentScopeIdn.Value);
                }
            }
        }
        /// <summary>
        /// IDBDataObject Implementation
        /// </summary>
        /// 
        #region IDBDataObject Members

        public int ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Table and key column names that the DB load and save helpers use for this type.
        /// </summary>
        public string TableName
        {
            get
            {
                return "Scope";
            }
        }

        public string IDColumnName
        {
            get
            {
                return "Scope_Idn";
            }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
        #endregion
    }
}

/*
 * Maps rows of the ConsoleUser table to DBConsoleUser objects and works out who the current
 * console user is, which teams a user belongs to, and which owned items a user may see. Rows with
 * UserType 1 are teams and the rest are users. Most loading goes through DB.Load with SQL, but
 * LoadTeams gets team membership by reflection from the User Management business assembly.
 * CurrentUser and MyTeams are cached through DBCache, and IsMine and GetMineAndPublic build on
 * them. IsTeam keeps its own static set of team ids, reloaded at most once every
 * LoadAllTeamsIntervalInSeconds seconds.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite;
using System.Data;
using System.IO;
using System.Reflection;
using CyviVia.ManagementSuite.Database;
using System.Web.UI.WebControls;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// The key is exposed through ID and IDColumnName; ConsoleUser_Idn itself carries no EColumn
    /// attribute.
    /// </summary>
    public class DBConsoleUser : DBSaveable
    {
        private string _email = string.Empty;
        [EColumn]
        public string Email
        {
            get
            {
                // A null or empty stored address reads back as null, so callers only need a null
                // check; setting "" and then reading gives null.
                if (string.IsNullOrEmpty(_email))
                    return null;
                return _email;
            }
            set { _email = value; }
        }

        /// <summary>
        /// Defaults to the time the object is constructed; GetOrCreate sets it again just before
        /// saving.
        /// </summary>
        [EColumn] public DateTime? LastLogin = DateTime.Now;
        [EColumn] public string DisplayName = "";

        public int ConsoleUser_Idn;
        [EColumn] public string UserName;
        [EColumn] public int Rights;
        [EColumn] public int ADRights;
        [EColumn] public string ObjectSid;
        [EColumn] public bool UseTimeFilter;
        [EColumn] public DateTime? StartHour;
        [EColumn] public DateTime? StopHour;
        [EColumn] public bool OnSunday;
        [EColumn] public bool OnMonday;
        [EColumn] public bool OnTuesday;
        [EColumn] public bool OnWednesday;
        [EColumn] public bool OnThursday;
        [EColumn] public bool OnFriday;
        [EColumn] public bool OnSaturday;
        [EColumn] public bool Zoned;
        /// <summary>
        /// 1 marks a team, as the queries in LoadAllTeams, LoadAllUsers and LoadAllTeamsIfNecessary
        /// show; LoadAllUsers treats a null value as a user.
        /// </summary>
        [EColumn] public int? UserType;
        [EColumn] public string Groups;

        #region DBSaveable Members

        const String SelectPrefix = "Select cu.* from ConsoleUser cu ";

        /// <summary>
        /// Returns the first matching row as a user, or null when no row has this id.
        /// </summary>
        static public DBConsoleUser Load(int id)
        {
            List<DBSaveable> results = DB.Load(SelectPrefix + "where cu.ConsoleUser_Idn = ?", DBLoadSaveLevel.Everything, typeof(DBConsoleUser), id);
            if (results.Count < 1)
            {
                return null;
            }
            else
            {
                return results[0] as DBConsoleUser;
            }
        }

        static public List<DBConsoleUser> GetMyTeams(int iConsoleUser)
        {
            // Finds teams by SQL: the ConsoleUser rows whose ids appear as ParentConsoleUser_Idn
            // in TeamConsoleUser for the given member. NOLOCK reads without shared locks, so
            // uncommitted rows can be seen. Unlike LoadTeams, this does not go through the User
            // Management assembly.
            return DB.Load<DBConsoleUser>("select * from ConsoleUser WITH(NOLOCK) where ConsoleUser_Idn in (select ParentConsoleUser_Idn from TeamConsoleUser WITH(NOLOCK) where ConsoleUser_Idn = ?)", DBLoadSaveLevel.Everything, iConsoleUser);
        }


        // load from UM
        static public List<DBConsoleUser> LoadTeams(int id)
        {
            // Loads UserManagement.Business.dll from DB.SetupPath and calls its static
            // GetUserTeamsDBConsole(id), expecting a DBConsoleUser array back. A null result, a
            // missing assembly, type or method, or any exception all end in an empty list, so
            // callers never get null. Failures are logged with the message, and the stack trace is
            // logged at debug level.
            try
            {
                string path = Path.Combine(DB.SetupPath, "UserManagement.Business.dll");
                Assembly myAsm = AssemblyHelper.LoadFile(path);

                Type dynClass = myAsm.GetType("CyviVia.ManagementSuite.UserManagement.Business.LDConsoleUser");

                MethodInfo mi = dynClass.GetMethod("GetUserTeamsDBConsole");
                List<object> paramList = new List<object>();
                paramList.Add(id);
                object returned = mi.Invoke(null, paramList.ToArray());
                if (returned != null)
                {
                    return new List<DBConsoleUser>((DBConsoleUser[])returned);
                }
            }
            catch (Exception e)
            {
                Database.RollingLog.Log("Failed to get teams from User Management: " + e.Message);
                Database.RollingLog.LogDebug(e.StackTrace);
            }
            return new List<DBConsoleUser>();
        }

        /// <summary>
        /// Lifetime of the team id set used by IsTeam; it is read on every refresh check, so a
        /// change takes effect on the next call.
        /// </summary>
        static public int LoadAllTeamsIntervalInSeconds = 10;
        /// <summary>
        /// Ids of team rows; only the keys matter, and every value is true. The dictionary is also
        /// the lock object for refreshes.
        /// </summary>
        static private Dictionary<int, bool> _allTeams = new Dictionary<int, bool>();
        static private DateTime _lastLoadedAllTeams = DateTime.MinValue;
        static private void LoadAllTeamsIfNecessary()
        {
            // The lock keeps concurrent callers from clearing and refilling the set at the same
            // time. _lastLoadedAllTeams starts at DateTime.MinValue, so the first call always
            // loads. With the default of 10: after a load at t = 0 s, calls up to t = 9 s return
            // early, and the first call from t = 10 s on queries again.
            lock (_allTeams)
            {
                // recently loaded?
                if (null != _allTeams &&
                    DateTime.Now - _lastLoadedAllTeams < new TimeSpan(0, 0, LoadAllTeamsIntervalInSeconds))
                    return;

                DataTable dt = DBCache.db.ExecuteDataTable("Select ConsoleUser_Idn from ConsoleUser where UserType = 1");
                // The set is cleared before refilling, so teams that no longer exist drop out.
                _allTeams.Clear();
                foreach (DataRow dr in dt.Rows)
                {
                    _allTeams[RowHelper.GetInt(dr, "ConsoleUser_Idn", 0)] = true;
                }
                _lastLoadedAllTeams = DateTime.Now;
            }
        }
        static public bool IsTeam(int id)
        {
            // Answers from the last refresh, so a team created within the current interval can
            // still report false.
            LoadAllTeamsIfNecessary();
            bool b;
            return _allTeams.TryGetValue(id, out b);
        }

        // This will get all TEAMS, not all admin users
        static public List<DBConsoleUser> LoadAllTeams()
        {
            List<DBSaveable> results = DB.Load("Select cu.* from ConsoleUser cu where cu.UserType = 1", DBLoadSaveLevel.Everything, typeof(DBConsoleUser));
            List<DBConsoleUser> users = new List<DBConsoleUser>();
            foreach (DBConsoleUser user in results)
                users.Add(user);

            return users;
        }

        // This will get all console USERS, not teams
        static public List<DBConsoleUser> LoadAllUsers()
        {
            // Returns rows whose UserType is null or anything other than 1, because the subquery
            // excludes only the ids of UserType 1 rows.
            List<DBSaveable> results = DB.Load("Select cu.* from ConsoleUser cu where ConsoleUser_Idn not in (select ConsoleUser_Idn from ConsoleUser where UserType = 1)", DBLoadSaveLevel.Everything, typeof(DBConsoleUser));
            List<DBConsoleUser> users = new List<DBConsoleUser>();
            foreach (DBConsoleUser user in results)
                users.Add(user);

            return users;
        }

// containing TEAMS
        static public List<DBConsoleUser> LoadAll()
        {
            // SelectPrefix with no where clause returns every row, teams and users alike.
            List<DBSaveable> results = DB.Load(SelectPrefix, DBLoadSaveLevel.Everything, typeof(DBConsoleUser));
            List<DBConsoleUser> users = new List<DBConsoleUser>();
            foreach (DBConsoleUser user in results)
                users.Add(user);

            return users;
        }

        public int ID
        {
            get
            {
                return ConsoleUser_Idn;
            }
            set
            {
                ConsoleUser_Idn = value;
            }
        }

        public string TableName
        {
            get
            {
                return "ConsoleUser";
            }
        }
        public string IDColumnName
        {
            get
            {
                return "ConsoleUser_Idn";
            }
        }
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        public void SetDefaultScope()
        {
            SetDefaultScope(ID);
        }

        /// <summary>
        /// Copies the scope assignments of console user 2 to the given id. Each Scope_Idn found for
        /// user 2 is inserted as a ConsoleUserScope row for id, with no check for an existing pair.
        /// ReassignUserToDefaultScope is the variant that checks first.
        /// </summary>
        public static void SetDefaultScope(int id)
        {
            String sql = String.Format("select Scope_Idn from ConsoleUserScope where ConsoleUser_Idn = ?");
            DataTable scopeTable = DBCache.db.ExecuteDataTableP(sql, 2);
            if (scopeTable != null)
            {
                foreach (DataRow scopeRow in scopeTable.Rows)
                {
                    DBCache.db.ExecuteInsertP("ConsoleUserScope", new string[] { "ConsoleUser_Idn", "Scope_Idn" }, new object[] { id, Convert.ToInt32(scopeRow["Scope_Idn"]) });
                }
            }
        }

        /// <summary>
        /// Reassign a user to the default scope if he has no permssion
        /// </summary>
        /// <param name="id">ConsoleUser_Idn</param>
        public static void ReassignUserToDefaultScope(int id)
        {
            String sql = String.Format("select Scope_Idn from ConsoleUserScope where ConsoleUser_Idn = ?");
            DataTable scopeTable = DBCache.db.ExecuteDataTableP(sql, 2);
            if (scopeTable != null)
            {
                foreach (DataRow scopeRow in scopeTable.Rows)
                {
                    // Only missing pairs are inserted, so repeated calls add nothing new. Example:
                    // if user 2 has scopes 5 and 7 and id already has 5, only (id, 7) is added.
                    String sql1 = String.Format("select ConsoleUserScope_Idn from ConsoleUserScope where ConsoleUser_Idn = ? and Scope_Idn = ?");
                    DataRow row = DBCache.db.ExecuteRowP(sql1, id, Convert.ToInt32(scopeRow["Scope_Idn"]));
                    if (row == null) //Missing User Scope
                        DBCache.db.ExecuteInsertP("ConsoleUserScope", new string[] { "ConsoleUser_Idn", "Scope_Idn" }, new object[] { id, Convert.ToInt32(scopeRow["Scope_Idn"]) });
                }
            }
        }

        static public DBConsoleUser GetOrCreate(string name)
        {
            // A null UserType lets Get also try the CoreName\ prefixed name, and a user that is
            // not found is built from the user 2 template.
            return GetOrCreate(name, null);
        }

        /// <summary>
        /// Find a user, possibly with DOMAIN\ substitutions. Will not create a new user if it's not found
        /// </summary>
        /// <param name="name">name of user</param>
        /// <param name="addCoreNameIfNecessary">Will search again with COREDNAME\ if name> doesn't contain '\'</param>
        static public DBConsoleUser Get(string name, bool addCoreNameIfNecessary)
        {
            // special name
            if (string.Compare(name, "1") == 0)
                return Load(1);

            DBConsoleUser user = null;
            //new search string
            try
            {
                string searchstring;
                string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // When the machine has a domain, any prefix up to the last backslash is dropped
                // and replaced. Example: with CoreName X and domain Y, the name A\alice is
                // searched as X.Y\alice.
                if (!string.IsNullOrEmpty(domain))
                {
                    //get the actual username, just to make sure we don't have DOMAIN\DOMAIN\username
                    string username = name;
                    //if there's a slash, that means there's a domain somewhere, so cut off the domain
                    if (name.Contains("\\"))
                        username = name.Substring(name.LastIndexOf("\\") + 1);
                    //set the expected domain
                    searchstring = DBCache.db.CoreName + "." + domain + "\\" + username;
                    user = DB.LoadWithColumnValue<DBConsoleUser>(DBLoadSaveLevel.Everything, "UserName", searchstring);
                    if (user != null)
                        return user;
                }
            }
            //sometimes this fails. ignore and continue
            catch (Exception ) { }

            // Any exception from the domain lookup or the query above has been swallowed, and the
            // exact name is tried here.
            user = DB.LoadWithColumnValue<DBConsoleUser>(DBLoadSaveLevel.Everything, "UserName", name);
            if (user != null)
                return user;

            // The non-short-circuit & evaluates both sides, but the outcome matches &&: the
            // prefixed search runs only for a name without a backslash when the flag is set.
            if (!name.Contains("\\") & addCoreNameIfNecessary)
            {
                string partialMatchName = DBCache.db.CoreName + "\\" + name;
                user = DB.LoadWithColumnValue<DBConsoleUser>(DBLoadSaveLevel.Everything, "UserName", partialMatchName);
                if (user != null)
                    return user;
            }

            return null;
        }

        static public DBConsoleUser CurrentUser
        {
            get
            {
                // Runs only when DBCache.GetUserDataItem needs a value for "CurrentUser". The name
                // comes from Exportable.CurrentUserName, and the CoreName\ fallback is allowed.
                Func<DBConsoleUser> getTask = () =>
                {
                    DBConsoleUser cu = Get(Exportable.CurrentUserName, true);
                    // An unknown user is not created. A placeholder with ID -1 and the login name
                    // is returned, and the error is logged except inside the CoreSync service.
                    if (cu == null)
                    {
                        if (!Exportable.I_Am_CoreSyncService)
                            RollingLog.Log("Error: Unable to find user '{0}' in the ConsoleUser table. ", Exportable.CurrentUserName);
                        cu = new DBConsoleUser();
                        cu.UserName = Exportable.CurrentUserName;
                        cu.ID = -1;
                    }

                    // Side effect: stores the resolved id under "CurrentUserIdn", including -1 for
                    // the placeholder.
                    DBCache.SetUserDataItem("CurrentUserIdn", cu.ID, 0);

                    return cu;
                };

                DBConsoleUser result = DBCache.GetUserDataItem<DBConsoleUser>("CurrentUser", getTask, 0);
                return result;
            }
        }

#endregion

        /// <summary>
        /// Returns the list of teams that the current user is a member of
        /// </summary>
        static public List<DBConsoleUser> MyTeams
        {
            get
            {
                // The team list comes from LoadTeams for CurrentUser.ID and is cached under
                // "teams". On failure LoadTeams returns an empty list, and that list is what
                // DBCache receives.
                Func<List<DBConsoleUser>> gettask = () => { return DBConsoleUser.LoadTeams(CurrentUser.ID); };
                return DBCache.GetUserDataItem<List<DBConsoleUser>>("teams", gettask, 10);
            }
        }

        /// <summary>
        /// Determine whether a given OwnerID matches a user or team that the current user is in. OwnerID refers to ConsoleUser.ConsoleUser_Idn  
        /// </summary>
        static public bool IsMine(int? ownerID)
        {
            // A null ownerID never equals an int, so a null owner returns false here and in the
            // team loop.
            if (CurrentUser.ID == ownerID)
                return true;
            foreach (DBConsoleUser team in MyTeams)
                if (team.ID == ownerID)
                    return true;
            return false;
        }

        /// <summary>
        /// The input is a list of un-scoped items, with OwnerIDs on them. This function will reduce the list to just the items
        /// that the current user and his teams own
        /// OwnerID refers to ConsoleUser.ConsoleUser_Idn
        /// </summary>
        static public List<Exportable> GetMineAndPublic(List<Exportable> input)
        {
            // Keeps items owned by the current user or one of the user's teams, plus every item
            // with OwnerID 1, in input order. Example: for user 12 in team 40, owners 12, 40 and 1
            // are kept, while 7 and null are dropped.
            List<Exportable> results = new List<Exportable>();
            foreach (Exportable e in input)
            {
                if (IsMine(e.OwnerID))
                    results.Add(e);
                else if (e.OwnerID == 1)
                    results.Add(e);
            }
            return results;
        }

        /// <summary>
        /// Determine whether a given OwnerID matches either a specififed user,  or a team  that the specifid user is a member of.
        /// OwnerID refers to ConsoleUser.ConsoleUser_Idn
        /// </summary>
        static public bool IsMine(int? ownerID, int SpecificConsoleUserId)
        {
            if (SpecificConsoleUserId == ownerID)
                return true;
            // Goes through LoadTeams on each call, without the MyTeams cache.
            foreach (DBConsoleUser team in LoadTeams(SpecificConsoleUserId))
                if (team.ID == ownerID)
                    return true;
            return false;
        }

        /// <summary>
        /// The input is a list of un-scoped items, with OwnerIDs on them. This function will reduce the list to just the items
        /// that the specified user and their teams are allowed to
        /// OwnerID refers to ConsoleUser.ConsoleUser_Idn
        /// </summary>
        static public List<Exportable> GetMineAndPublic(List<Exportable> input, int SpecificConsoleUserId)
        {
            List<Exportable> results = new List<Exportable>();
            foreach (Exportable e in input)
            {
                // IsMine runs once per item, so LoadTeams runs again for every item not owned by
                // the user itself.
                if (IsMine(e.OwnerID, SpecificConsoleUserId))
                    results.Add(e);
                else if (e.OwnerID == 1)
                    results.Add(e);
            }
            return results;
        }

        /// <summary>
        /// Given userName, if it exists return the user. If not, create a new user with given UserType
        /// </summary>
        static public DBConsoleUser GetOrCreate(string name, int? UserType)
        {
            // Passing UserType == null lets Get try the CoreName\ prefix only for untyped
            // requests.
            DBConsoleUser user = Get(name, UserType==null);
            if (user != null)
                return user;

            ProgressEvent.TriggerEvent(ProgressEventTypes.NormalMessage, String.Format(DataStrings.ProgressEvent_AddingUser, name));
            // A team starts blank. Any other type copies the stored console user with id 2, so
            // that row's rights, time filter and other loaded fields carry into the new user. ID
            // -1 and the fields set below override the template before DB.Save.
            if (UserType == 1)   //TEAM
                user = new DBConsoleUser();
            else
                user = DB.LoadWithID<DBConsoleUser>(DBLoadSaveLevel.Everything, 2);
            user.ID = -1;
            user.UserName = name;
            user.UserType = UserType;
            user.LastLogin = DateTime.Now;
            DB.Save(user);
            return user;
        }

        public override string ToString()
        {
            return UserName;
        }
    }
}

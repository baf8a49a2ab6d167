/*
 * Maps database rows for LDAP servers, LDAP policy queries, policy users, task content, scheduled
 * queries, command lines and task configurations onto DBSaveable objects, whose EColumn members
 * are persisted and whose ID, TableName and IDColumnName tell the DB layer which row and table to
 * use. The per-task save methods take a task id and the wanted list, load what the task already
 * has, reuse or update those rows and delete the ones left over. Saving an LDAP query first
 * resolves its server through a per-thread, time-limited cache. Task configurations are matched
 * against existing rows by name, executable and parameter bytes before a new one is saved.
 */
using System;
using System.Xml.Serialization;
using System.Data;
using System.IO;
using CyviVia.ManagementSuite.Database;
using CyviVia.Crypto;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// One row of APM_LDAP_Server; callers mostly need its ID, which LDAP queries store as
	/// LDAP_Server_DBID.
	/// </summary>
	public class APM_LDAP_Server : DBSaveable
	{
        [XmlIgnore]
        public int APM_LDAP_Server_Idn;
        [EColumn]
        public String LDAP_Server_URL;
        [EColumn]
        public int LDAP_Security;
        [EColumn]
        public string LDAP_Username;
        [EColumn]
        public string LDAP_Password;

        /// <summary>
        /// The cache is ThreadStatic, so each thread keeps its own last server, connection string
        /// and lookup time, and needs no locking.
        /// </summary>
        [ThreadStatic]
        private static APM_LDAP_Server currentLdapServer;
        [ThreadStatic]
        private static string connectionStringWhenLastLoaded;
        [ThreadStatic]
        private static DateTime lastLookedUpLdapServer;

        [XmlIgnore]
        public int ID
        {
            get
            {
                return APM_LDAP_Server_Idn;
            }
            set
            {
                APM_LDAP_Server_Idn = value;
            }
        }

        public string TableName
        {
            get
            {
                return "APM_LDAP_Server";
            }
        }

        public string IDColumnName
        {
            get
            {
                return "APM_LDAP_Server_Idn";
            }
        }

        /// <summary>
        /// Returns the server row whose URL equals url, or null when there is none. A cached hit is
        /// returned only if the connection string is unchanged, the last database load was at most
        /// five minutes ago, and the cached URL matches.
        /// </summary>
        public static APM_LDAP_Server Find(string url)
        {
            // Case-insensitive comparison. On a thread's first call the stored string is null, so
            // the cache is cleared unless the connection string is also null.
            if (string.Compare(DBCache.db.ConnectionString, connectionStringWhenLastLoaded, true) != 0)
            {
                currentLdapServer = null;
            }
            // The stored time starts at DateTime.MinValue on each thread, so the first call always
            // falls through to the database.
            if (DateTime.Now - lastLookedUpLdapServer > new TimeSpan(0, 5, 0))
            {
                currentLdapServer = null;
            }
            // Culture-sensitive and case-sensitive, so a URL that differs only in case is a miss
            // and causes a fresh load.
            if (currentLdapServer != null && string.Compare(currentLdapServer.LDAP_Server_URL, url, StringComparison.CurrentCulture) == 0)
            {
                return currentLdapServer;
            }
            List<DBSaveable> l = DB.Load("Select * from APM_LDAP_Server WHERE LDAP_Server_Url = ?", DBLoadSaveLevel.DerivedClass, typeof(APM_LDAP_Server), new object[] { url });
            // A miss leaves the cache fields as they were, so a later call for the previously
            // cached URL can still hit.
            if (l.Count < 1)
            {
                return null;
            }
            // The five-minute window is measured from this successful load, not from the last
            // cache hit.
            connectionStringWhenLastLoaded = DBCache.db.ConnectionString;
            lastLookedUpLdapServer = DateTime.Now;
            currentLdapServer = (APM_LDAP_Server)l[0];
            return currentLdapServer;
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

    }
	/// <summary>
	/// An LDAP query definition identified by Query_Name and linked to its server through
	/// LDAP_Server_DBID.
	/// </summary>
	public class APM_Policy_Query : DBSaveable
	{
		[XmlIgnore]
		public int APM_Policy_Query_Idn;
        [EColumn]
        public ETask.QueryType Query_Type;
        [EColumn]
        public string Query_Name;

		[XmlIgnore]
        [EColumn]
		public int LDAP_Server_DBID;
        /// <summary>
        /// Filled when loading through LoadApmQueries, whose SQL aliases the server URL to this
        /// name. Save reads it to find the server id.
        /// </summary>
        [EColumn("LDAPServerURL", true)]
        public string LDAPServerURL;
		[EColumn]
		public string QueryCmd;
        [EColumn]
        public string QueryRoot;
        [EColumn]
        public int? QueryFlags;
		[EColumn]
		public string QueryAttr;
		
		/// <summary>
		/// Looks up the row id by Query_Name, so saving a query whose name already exists updates
		/// that row. Returns whether the id found is positive.
		/// </summary>
		public bool LoadID()
		{
			ID = DBCache.db.ExecuteScalarP<int>("Select APM_Policy_Query_Idn from Apm_Policy_Query where Query_Name = ?",-1, Query_Name);
			return ID > 0;
		}

		[XmlIgnore]
		public int ID
		{
			get
			{
				return APM_Policy_Query_Idn;
			}
			set
			{
				APM_Policy_Query_Idn = value;
			}
		}
		public string TableName
		{
			get
			{
				return "APM_POLICY_QUERY";
			}
		}

		public string IDColumnName
		{
			get
			{
				return "APM_POLICY_QUERY_IDN";
			}
		}

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        /// <summary>
        /// Returns false and saves nothing when no APM_LDAP_Server row has LDAPServerURL. The error
        /// is reported through ProgressEvent rather than thrown.
        /// </summary>
        internal bool Save()
        {
            LoadID();
            APM_LDAP_Server server = APM_LDAP_Server.Find(this.LDAPServerURL);
            if (server == null)
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, "@@Failed to save LDAP query because there is no entry for LDAP server " + LDAPServerURL + " in Directory Manager");
                return false;
            }
            // Overwrites any earlier server id, so the stored link always follows the current URL.
            LDAP_Server_DBID = server.ID;
            DB.Save(this);
            return true;
        }
    }
    /// <summary>
    /// A user or directory object that tasks target. Task links live in LD_LDAP_Targets, so one
    /// user row can be shared by several tasks.
    /// </summary>
    public class APM_Policy_User : DBSaveable
    {
        [XmlIgnore]
        public int APM_POLICY_USERS_IDN;
        [EColumn]
        public string USER_NAME;
        [EColumn]
        public int OBJECT_TYPE;
        [EColumn]
        public string CANONICAL_NAME;

        /// <summary>
        /// Loads the users linked to taskid with source type User by selecting APM_Policy_Users
        /// rows through a subquery on LD_LDAP_Targets.
        /// </summary>
        public static List<APM_Policy_User> Get(int taskid)
        {
            List<APM_Policy_User> ret = new List<APM_Policy_User>();
            String sql = "Select * from APM_Policy_Users WHERE APM_Policy_Users_Idn in (Select APM_Policy_Users_Idn from LD_LDAP_Targets Where LD_Task_Idn = ? AND LDAP_SOURCE_TYPE = ?)";
            List<DBSaveable> users = DB.Load(sql, DBLoadSaveLevel.DerivedClass, typeof(APM_Policy_User), taskid, (int)EQuery.SourceType.User);
            foreach (APM_Policy_User user in users)
            {
                ret.Add(user);
            }
            return ret;
        }

        /// <summary>
        /// Finds an existing row by USER_NAME and stores its id on this object. The result is true
        /// only for a positive id.
        /// </summary>
        public bool LoadID()
        {
            ID = DBCache.db.ExecuteScalarP<int>("Select APM_Policy_Users_Idn from APM_Policy_Users where User_Name = ?", -1, USER_NAME);
            return ID > 0;
        }

        /// <summary>
        /// Makes the task's user links match list. Each user is found by name or newly saved, a
        /// link is inserted only if none exists for this task, and prior users whose names are
        /// absent are unlinked. A null list unlinks every prior user.
        /// </summary>
        public static void Save(int taskid, List<APM_Policy_User> list)
        {
            List<APM_Policy_User> prior = APM_Policy_User.Get(taskid);
            Dictionary<string, bool> current = new Dictionary<string, bool>();

            if (list != null)
            {
                foreach (APM_Policy_User user in list)
                {
                    // Only users whose name is not yet in the table get a new row. Other columns
                    // of an existing row are not updated.
                    if (!user.LoadID())
                    {
                        DB.Save(user);
                    }

                    // The count check keeps duplicate links from being inserted when the same user
                    // is saved twice for a task.
                    if ((0 >= (DBCache.db.ExecuteScalarP<int>("Select count(APM_Policy_Users_Idn) From LD_LDAP_Targets where APM_Policy_Users_Idn = ? AND LD_Task_Idn = ?", -1, user.APM_POLICY_USERS_IDN, taskid))))
                    {
                        DBCache.db.ExecuteNonQueryP("Insert into LD_LDAP_Targets (APM_POLICY_USERS_IDN, LD_TASK_IDN, LDAP_SOURCE_TYPE, LDAP_SOURCE_IDN) VALUES (?, ?, ?, ?)",  -1, user.APM_POLICY_USERS_IDN, taskid, (int)EQuery.SourceType.User, 0);
                    }
                    // Names are the key here, so two entries with the same USER_NAME count once.
                    current[user.USER_NAME] = true;
                }
            }
            // Prior users come from Get, which ran before any inserts, so users added in this call
            // are never examined here.
            foreach (APM_Policy_User user in prior)
            {
                bool doesExist = false;
                if (!current.TryGetValue(user.USER_NAME, out doesExist))
                {
                    user.DeleteFromTask(taskid);
                }
            }
        }

        /// <summary>
        /// Removes only this task's link, then deletes the user row itself if no link from any task
        /// still refers to it.
        /// </summary>
        public void DeleteFromTask(int taskid)
        {
            String sql = "delete LD_LDAP_Targets where LD_Task_Idn = ? AND APM_Policy_Users_Idn = ?";

            DBCache.db.ExecuteNonQueryP(sql, -1, taskid, this.ID);

            sql = "delete APM_Policy_Users where APM_POLICY_USERS_IDN = ? AND APM_POLICY_USERS_IDN not in (Select APM_POLICY_USERS_IDN from LD_LDAP_Targets)";
            DBCache.db.ExecuteNonQueryP(sql, -1, this.ID);
        }

        /// <summary>
        /// Drops every user link of the task. The second statement has no id condition, so it
        /// deletes every user row in the table that no task links to.
        /// </summary>
        public static void DeleteTaskUsers(int taskid)
        {
            String sql = "delete LD_LDAP_Targets where LD_Task_Idn = ?";

            DBCache.db.ExecuteNonQueryP(sql, -1, taskid);

            sql = "delete APM_Policy_Users where APM_POLICY_USERS_IDN not in (Select APM_POLICY_USERS_IDN from LD_LDAP_Targets)";
            DBCache.db.ExecuteNonQuery(sql);
        }

        [XmlIgnore]
        public int ID
        {
            get
            {
                return APM_POLICY_USERS_IDN;
            }
            set
            {
                APM_POLICY_USERS_IDN = value;
            }
        }
        public string TableName
        {
            get
            {
                return "APM_POLICY_USERS";
            }
        }

        public string IDColumnName
        {
            get
            {
                return "APM_POLICY_USERS_IDN";
            }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

    }
	/// <summary>
	/// Links a task to one content item by content type and id; ContentOrder is persisted but never
	/// set here.
	/// </summary>
	public class DBTaskContent : DBSaveable
	{
		public int TaskContent_Idn;
		[EColumn]
		public int LD_Task_Idn;
		[EColumn]
		public string ContentType;
		[EColumn]
		public int ContentIdn;
		[EColumn]
		public int ContentOrder;

		public DBTaskContent()
		{ }

		public DBTaskContent(int taskIdn, string contentType, int contentIdn)
		{
			LD_Task_Idn = taskIdn;
			ContentType = contentType;
			ContentIdn = contentIdn;
		}
		
		public int ID 
		{
			get
			{
				return TaskContent_Idn;
			}
			set
			{
				TaskContent_Idn = value;
			}
		}

		public string TableName
		{
			get
			{
				return "TaskContent";
			}
		}

		public string IDColumnName
		{
			get
			{
				return "TaskContent_Idn";
			}
		}
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
    }

    /// <summary>
    /// A row tying a task to one query of a given Query_Type. EQuery rows use EQuery.ThisType and
    /// LDAP policy queries use 2.
    /// </summary>
    public class DBScheduledQueries : DBSaveable
	{
		public int ScheduledQueries_Idn;
		[EColumn]
		public int LD_TASK_IDN;
        [EColumn]
        public int Query_Type;
        [EColumn]
        public int Query_Idn;

		public int ID 
		{
			get
			{
				return ScheduledQueries_Idn;
			}
			set
			{
				ScheduledQueries_Idn = value;
			}
		}

		public string TableName
		{
			get
			{
				return "ScheduledQueries";
			}
		}

		public string IDColumnName
		{
			get
			{
				return "ScheduledQueries_Idn";
			}
		}
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
        public DBScheduledQueries()
        {
        }

        public DBScheduledQueries(int taskIdn, int queryType, int QueryIdn)
        {
            this.LD_TASK_IDN = taskIdn;
            Query_Type = queryType;
            Query_Idn = QueryIdn;
        }

        /// <summary>
        /// Saves each EQuery and links it to the task, reusing the task's existing link rows in
        /// load order before creating new ones. Example: with 3 prior rows and 2 queries, the first
        /// two rows are rewritten with the new query ids and the third is deleted.
        /// </summary>
        internal static void SaveEQueries(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave, int taskid, List<EQuery> scheduledQueries)
        {
            List<DBSaveable> prior = DB.Load("Select * from ScheduledQueries where LD_Task_Idn = ? AND Query_Type = ?", DBLoadSaveLevel.DerivedClass, typeof(DBScheduledQueries), taskid, EQuery.ThisType);
            int priorIndex = 0;

            if (scheduledQueries != null)
            {
                foreach (var query in scheduledQueries)
                {
                    query.SaveToDB(failIfCoresDontMatch, whatToSave);

                    var dbschschedule = new DBScheduledQueries(taskid, EQuery.ThisType, query.ID);
                    if (priorIndex < prior.Count)
                    {
                        dbschschedule.ScheduledQueries_Idn = ((DBScheduledQueries)(prior[priorIndex++])).ScheduledQueries_Idn;
                    }
                    DB.Save(dbschschedule);
                }
            }

            // priorIndex counts the prior rows reused above. Every row after that point had no
            // query to hold and is deleted.
            for (int j = priorIndex; j < prior.Count; j++)
            {
                DB.Delete(prior[j]);
            }
        }

        /// <summary>
        /// Builds the SQL from the EQuery prototype's select prefix and filter and restricts it to
        /// query ids linked to taskid in ScheduledQueries.
        /// </summary>
        internal static List<EQuery> LoadEQueries(int taskid)
        {
            EQuery prototype = new EQuery();
            string sql = prototype.SelectPrefix + " WHERE e.Query_Idn in (Select Query_Idn from ScheduledQueries sq WHERE sq.LD_Task_Idn = ? AND sq.Query_Type = ?)" + prototype.And_EnumerateFilter;
            return Exportable.LoadFromDBWithSQL<EQuery>(sql, taskid, EQuery.ThisType);
        }

        internal static List<APM_Policy_Query> LoadApmQueries(int taskid)
        {
            // The left outer join keeps queries whose server row is gone. For them LDAPServerURL
            // loads as null.
            string sql = "Select q.*, s.LDAP_SERVER_URL as LDAPServerURL from APM_Policy_Query q LEFT OUTER JOIN APM_LDAP_Server s ON q.LDAP_Server_DBID = APM_LDAP_Server_IDN, ScheduledQueries sq WHERE sq.LD_Task_Idn = ? AND sq.Query_Type = ? AND sq.Query_Idn = q.Apm_Policy_Query_Idn";
            List<DBSaveable> queries = DB.Load(sql, DBLoadSaveLevel.DerivedClass, typeof(APM_Policy_Query), taskid, 2);
            List<APM_Policy_Query> ret = new List<APM_Policy_Query>();
            foreach (APM_Policy_Query query in queries)
            {
                ret.Add(query);
            }
            return ret;
        }

        /// <summary>
        /// Same row-reuse scheme as SaveEQueries, with type 2. A query whose Save fails consumes no
        /// prior row, so with 2 prior rows and 2 queries of which one fails, one row is reused and
        /// the other deleted.
        /// </summary>
        internal static void SaveLDAPQueries(int taskid, List<APM_Policy_Query> ldapQueries)
        {
            List<DBSaveable> prior = DB.Load("Select * from ScheduledQueries where LD_Task_Idn = ? AND Query_Type = ?", DBLoadSaveLevel.DerivedClass, typeof(DBScheduledQueries), taskid, 2);
            int priorIndex = 0;
            if (ldapQueries != null)
            {
                foreach (var query in ldapQueries)
                {
                    if (query.Save())
                    {   // returns false if there is no related LDAP server
                        var dbschschedule = new DBScheduledQueries(taskid, 2, query.ID);
                        if (priorIndex < prior.Count)
                        {
                            dbschschedule.ScheduledQueries_Idn = ((DBScheduledQueries)(prior[priorIndex++])).ScheduledQueries_Idn;
                        }
                        DB.Save(dbschschedule);
                    }
                }
            }

            for (int j = priorIndex; j < prior.Count; j++)
            {
                DB.Delete(prior[j]);
            }
        }
    }

	/// <summary>
	/// One command line for a task, kept per Version. Both ids start at -1 until set by a load or
	/// by Save.
	/// </summary>
	public class DBApmCommandline : DBSaveable
	{
		[XmlIgnore]
		public int ApmCommandLines_Idn = -1;
		[EColumn]
		public int Version;
		[EColumn, XmlIgnore]
		public int LD_TASK_IDN = -1;
		[EColumn]
		public string CmdLine;

        public DBApmCommandline()
        {
        }

        public DBApmCommandline(int taskIdn, int version, string cmdLine)
        {
            this.LD_TASK_IDN = taskIdn;
            this.Version = version;
            this.CmdLine = cmdLine;
        }

        [XmlIgnore]
        public int ID
        {
            get
            {
                return ApmCommandLines_Idn;
            }
            set
            {
                ApmCommandLines_Idn = value;
            }
        }

        public string TableName
        {
            get
            {
                return "ApmCommandLines";
            }
        }

        public string IDColumnName
        {
            get
            {
                return "ApmCommandLines_Idn";
            }
        }
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        /// <summary>
        /// Copies the rows with LD_TASK_IDN equal to the given task id into a new list.
        /// </summary>
        internal static List<DBApmCommandline> Get(int ID)
        {
            List<DBApmCommandline> l = DB.LoadMultipleWithColumnValue<DBApmCommandline>(DBLoadSaveLevel.DerivedClass, "LD_TASK_IDN", ID);
            List<DBApmCommandline> ret = new List<DBApmCommandline>();
            foreach (var c in l)
            {
                ret.Add(c);
            }
            return ret;
        }

        /// <summary>
        /// Matches each incoming line to an existing row of the same Version and reuses its id.
        /// Unmatched lines are saved with id -1, and existing rows no incoming line matched are
        /// deleted. Example: stored versions 1 and 2, incoming 2 and 3, so 2 updates its row, 3 is
        /// added and 1 is deleted.
        /// </summary>
        internal static void Save(int taskid, List<DBApmCommandline> apmCommandLines)
        {
            List<DBApmCommandline> l = DB.LoadMultipleWithColumnValue<DBApmCommandline>(DBLoadSaveLevel.DerivedClass, "LD_TASK_IDN", taskid);
            if (apmCommandLines != null)
            {
                foreach (DBApmCommandline c in apmCommandLines)
                {
                    c.LD_TASK_IDN = taskid;
                    foreach (DBApmCommandline exists in l)
                    {
                        // Reset on every pass, so the id stays -1 unless the row that matches sets
                        // it. Removing the matched row before break is safe because the loop ends
                        // at once.
                        c.ApmCommandLines_Idn = -1;
                        if (exists.Version == c.Version)
                        {
                            c.ApmCommandLines_Idn = exists.ApmCommandLines_Idn;
                            l.Remove(exists);
                            break;
                        }
                    }
                    DB.Save(c);
                }
            }
            // Only rows whose versions matched no incoming line are left in l.
            foreach (DBApmCommandline c in l)
            {
                DB.Delete(c);
            }
        }
    }

	/// <summary>
	/// A task configuration: a name, an executable reference and raw parameter bytes, stored in
	/// LD_TASK_CONFIG.
	/// </summary>
	public class DBTaskConfig : DBSaveable
	{
		[XmlIgnore]
		public int LD_Task_Config_Idn;
		[EColumn]
		public string Cfg_Name;

		/// <summary>
		/// Not serialized. ScheduleExeName carries the executable name in XML, and
		/// LD_Schedule_Exe_Idn is derived from this object.
		/// </summary>
		[XmlIgnore]
		public DBScheduleExe ScheduleExe = new DBScheduleExe();
		public string ScheduleExeName
		{
			get
			{
				// Loads the executable by id when the name is missing. A missing or non-positive
				// id, or a failed load, yields null.
				if (ScheduleExe == null || ScheduleExe.EXE_NAME == null)
				{
					if (LD_Schedule_Exe_Idn == null || LD_Schedule_Exe_Idn <= 0)
					{
						return null;
					}
					ScheduleExe = (DBScheduleExe)DB.LoadWithID<DBScheduleExe>(DBLoadSaveLevel.Everything, (int)LD_Schedule_Exe_Idn);
					if (ScheduleExe == null)
					{
						return null;
					}
				}
				return ScheduleExe.EXE_NAME;
			}
			set
			{
				// Replaces the executable object, so any id it held is dropped and is found again
				// by LoadID when needed.
				ScheduleExe = new DBScheduleExe();
				ScheduleExe.EXE_NAME = value;
			}
		}
		/// <summary>
		/// Reading this calls ScheduleExe.LoadID, so the persisted id is whatever that lookup gives
		/// for the current executable.
		/// </summary>
		[XmlIgnore]
		[EColumn]
		public int? LD_Schedule_Exe_Idn
		{
			get
			{
				if (ScheduleExe == null)
					return null;
				ScheduleExe.LoadID();
				return ScheduleExe.ID;
			}
			set
			{
				if (ScheduleExe == null)
					ScheduleExe = new DBScheduleExe();
				// Null is stored as -1.
				ScheduleExe.ID = value == null ? -1 : (int)value;
			}
		}

		private byte[] _cfg_params = null;
		/// <summary>
		/// Set only by OnLoadFromDB, so parameters assigned in code are never re-read.
		/// </summary>
		private bool _shouldReloadIfOracleTruncationBug = false;
		[EColumn]
		public byte[] Cfg_Params
		{
			get
			{
				// On Oracle, a saved config loaded with exactly 100 parameter bytes has them
				// re-read by a direct single-column query. Any other length, provider or unsaved
				// config returns the stored bytes.
				if (_shouldReloadIfOracleTruncationBug && ID > 0 && _cfg_params != null && _cfg_params.Length == 100 && DBCache.db.IsOracle)
				{
					// Cleared before the query, so the re-read happens at most once per load, even
					// if it returns no row.
					_shouldReloadIfOracleTruncationBug = false;
					DataRow row = (DataRow)DBCache.db.ExecuteRowP("Select Cfg_Params from LD_TASK_CONFIG Where LD_TASK_CONFIG_Idn = ?", ID);
					if (row != null)
						_cfg_params = row.GetByteArray("Cfg_Params");
				}
				return _cfg_params;
			}
			set
			{
				_shouldReloadIfOracleTruncationBug = false;
				_cfg_params = value;
			}
		}

		[XmlIgnore]
		public string Cfg_Params_AsString
		{
			// Decodes the parameters as UTF-8 and strips trailing NUL characters. Null parameters
			// make GetString throw, and the catch turns that into null.
			get
			{
				try
				{
					string ret = System.Text.Encoding.UTF8.GetString(Cfg_Params).TrimEnd(new Char[] { '\0' });
					return ret;
				}
				catch
				{
					return null;
				}
			}
		}

		[XmlIgnore]
		public int ID
		{
			get
			{
				return LD_Task_Config_Idn;
			}
			set
			{
				LD_Task_Config_Idn = value;
			}
		}

		/// <summary>
		/// Gives this config an id: an existing row with the same name, executable name and
		/// identical parameter bytes is adopted, or else this config is saved. Nothing happens if
		/// it already has a positive id or has no name.
		/// </summary>
		public void FindOrCreate()
		{
			if (ID > 0)
				return;
			if (String.IsNullOrEmpty(Cfg_Name))
				return;

			// load all with this name. We'll just look at them manually
			const String sql_LoadByName = "select c.*, x.* from LD_TASK_CONFIG c, LD_SCHEDULE_EXE x WHERE x.LD_Schedule_Exe_Idn = c.LD_Schedule_Exe_Idn AND c.CFG_NAME = ?";
			// The inner join returns only configs whose executable row exists, and the selected
			// exe columns let OnLoadFromDB build ScheduleExe from the same row.
			List<DBSaveable> configs = DB.Load(sql_LoadByName, DBLoadSaveLevel.Everything, typeof(DBTaskConfig), Cfg_Name);

			foreach (DBTaskConfig exists in configs)
			{
				// Candidates whose executable could not be built from the row are skipped.
				if (exists.ScheduleExe == null)
					continue;
				// String.Compare is culture-sensitive and case-sensitive. If the comparison
				// throws, the exception is swallowed and the candidate is not skipped, so only its
				// parameter bytes decide the match.
				try
				{
					if (String.Compare(exists.ScheduleExe.EXE_NAME, ScheduleExe.EXE_NAME) != 0)
						continue;
				}
				catch
				{
				}
				// Byte-for-byte equality, with both null counting as equal.
				if (0 == CompareByteArrays(Cfg_Params, (byte[])exists.Cfg_Params))
				{
					ID = exists.ID;
					ScheduleExe = exists.ScheduleExe;
					return;
				}
			}

			// Resolves the executable id before saving so the LD_Schedule_Exe_Idn column reflects
			// it.
			ScheduleExe.LoadID();
			DB.Save(this);
		}

		/// <summary>
		/// Returns 0 when both arrays are null or have equal length and contents, otherwise -1. It
		/// is an equality test, not an ordering.
		/// </summary>
		private int CompareByteArrays(byte[] p, byte[] p_2)
		{
			if (p == null)
			{
				if (p_2 == null)
				{
					return 0;
				}
				return -1;
			}
			if (p_2 == null)
			{
				return -1;
			}
			if (p.Length != p_2.Length)
				return -1;
			for (int i = 0; i < p.Length; i++)
			{
				if (p[i] != p_2[i])
					return -1;
			}
			return 0;
		}

		public string TableName
		{
			get
			{
				return "LD_TASK_CONFIG";
			}
		}

		public string IDColumnName
		{
			get
			{
				return "LD_TASK_CONFIG_IDN";
			}
		}

		/// <summary>
		/// Enables the one-time Cfg_Params re-read check for configs that came from the database.
		/// </summary>
		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
			_shouldReloadIfOracleTruncationBug = true;
			// Builds the executable from the same row, which requires the query to have selected
			// LD_SCHEDULE_EXE columns.
			ScheduleExe = (DBScheduleExe)DB.GetFromRow(typeof(DBScheduleExe), rh.Row, whatToLoad);
		}
	}

}

/*
 * Exposes the policy-management data layer as a COM-visible class. It creates, reads, updates and
 * deletes policy configurations, policy targets, the LDAP users and machines linked to targets,
 * LDAP servers, saved queries and policy status rows, using parameterized SQL against a
 * CyviViaDatabase. Multi-row reads follow a FindFirst/FindNext pattern: FindFirst runs the query,
 * stores the DataTable in one of the ThreadTable fields and delegates to FindNext, which hands
 * back one row per call and releases the stored table at IsEnd or on an error. Most public methods
 * catch exceptions, log them or pass them to ProcessException, and report failure as false, -1, 0
 * or null instead of throwing. Static helpers at the end resolve database queries, device groups
 * and scopes into computer lists or into ScheduledQueriesTemp, and share the static _table cursor
 * used by the client-policy lookups.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;

using System.Runtime.InteropServices;
using System.Text;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
  /// <summary>
  /// ClassInterfaceType.None stops COM from generating a class interface, so COM clients reach
  /// these members only through IAPMDBAPI; the fixed Guid keeps the CLSID stable across builds.
  /// </summary>
  [ComVisible(true),
  Guid("A84C68A4-92C7-4916-B59B-48D346DED455"),
  ClassInterface(ClassInterfaceType.None)]
  public class APMAPI : IAPMDBAPI
  {
    // index through multiple values
        ThreadTable _policyCfgTable = new ThreadTable();
        /// <summary>
        /// Holds the APM_POLICY_USERS rows between FindFirstUser and FindNextUser. Each cursor
        /// field here belongs to one FindFirst/FindNext family, and calling that family's FindFirst
        /// again replaces whatever table the field held, abandoning any walk in progress.
        /// </summary>
        ThreadTable _userTable = new ThreadTable();
        /// <summary>
        /// Filled by FindFirstPolTarget. PurgePolTargets drives the same cursor, so a purge started
        /// in the middle of a caller's own target walk replaces that walk's rows.
        /// </summary>
        ThreadTable _policyTargetTable = new ThreadTable();
        /// <summary>
        /// Shared by FindFirstTgUser and FindFirstTgUserWithStatus and by their Next methods;
        /// starting either family discards the other's rows.
        /// </summary>
        ThreadTable _tgUserTable =new ThreadTable();
        /// <summary>
        /// Id of the last user or machine handed out by FindNextTgUserWithStatus or
        /// FindNextTgMachineWithStatus. Both FindFirst...WithStatus methods reset it to -1, and
        /// both Next methods skip rows that repeat it, so only the first row per id comes back.
        /// Both the user walk and the machine walk use this single field.
        /// </summary>
        int lastReturnedUserWithStatus = -1;
        /// <summary>
        /// Rows for FindFirstDistTgUser and FindNextDistTgUser, which read it only inside
        /// lock(this).
        /// </summary>
        ThreadTable _distTgUserTable = new ThreadTable();
        /// <summary>
        /// Rows from LoadServers, walked by FindNextLdapServer.
        /// </summary>
        ThreadTable _ldapServerTable = new ThreadTable();
        /// <summary>
        /// Shared by FindFirstQuery and FindFirstQueryByServerUrl and, through FindFirstQuery, by
        /// FindFirstTargetedQuery; all of them advance it with FindNextQuery.
        /// </summary>
        ThreadTable _queryTable = new ThreadTable();
        /// <summary>
        /// Filled by either FindFirstPolicyForLDAPQuery or FindFirstPolicyForDBQuery and advanced
        /// by FindNextPolicyForQuery. DeleteQuery walks it while deleting targets.
        /// </summary>
        ThreadTable _policyForTargetTable = new ThreadTable();
        /// <summary>
        /// Shared by FindFirstTgMachine and FindFirstTgMachineWithStatus; the two Next methods read
        /// different columns from whatever table was loaded last.
        /// </summary>
        ThreadTable _tgMachineTable = new ThreadTable();
        /// <summary>
        /// Filled by both FindFirstStatusFromCfg and FindFirstStatusFromCfgInScope and walked by
        /// FindNextStatusFromCfg.
        /// </summary>
        ThreadTable _statusFromCfgTable = new ThreadTable();
        /// <summary>
        /// Rows for the per-machine status walk.
        /// </summary>
        ThreadTable _statusFromMachTable = new ThreadTable();
        /// <summary>
        /// Rows for the per-user status walk.
        /// </summary>
        ThreadTable _statusFromUserTable = new ThreadTable();

    /// <summary>
    /// Null when the instance was built with the parameterless constructor; the Database property
    /// then resolves a database on each access.
    /// </summary>
    private CyviViaDatabase  _database;

    /// <summary>
    /// Used for COM activation. It leaves _database null, so every call goes through
    /// CyviViaDatabase.Get().
    /// </summary>
    public APMAPI()
		{
		}

    /// <summary>
    /// Constructs an APMAPI object.
    /// </summary>
    /// <param name="connectionString">Pass a connection string to use for database connection outside the context of a "target".
    /// </param>
    public APMAPI( string connectionString)
    {
      // Opens a database of its own from the given connection string; the instance keeps it for
      // its lifetime and doesn't dispose it here.
      _database = CyviViaDatabase.NewOpen( connectionString);
    }

    /// <summary>
    /// Constructs an APMAPI object.
    /// </summary>
    /// <param name="database">The CyviViaDatabase to use for the APMAPI.</param>
    public APMAPI( CyviViaDatabase database)
    {
      // The caller keeps ownership of the database it passes in; this class stores the reference
      // and doesn't dispose it.
      _database = database;
    }

    /// <summary>
    /// Instances created through the parameterless COM constructor have no database of their own
    /// and fall back to CyviViaDatabase.Get() on every access.
    /// </summary>
    private CyviViaDatabase Database
    {
      get
      {
        if ( null == _database)
        {
          return CyviViaDatabase.Get();
        }
        return _database;
      }
    }


        #region Machines
    /// <summary>
    /// Resolves a saved database query into computer ids without changing the console user (the
    /// static overload passes -1). Returns the count, or -1 with computerIds left null on any
    /// failure.
    /// </summary>
    [MTAThread]
    public int GetMachines(int dbQueryId, out int[] computerIds)
    {
      return ResolveDbQueryMachines(Database, dbQueryId, out computerIds);
    }

    /// <summary>
    /// The result includes members of the group and of all its descendant groups, with each
    /// computer listed once.
    /// </summary>
    [MTAThread]
    public int GetDeviceGroupMachines(int groupId, out int[] computerIds)
    {
      return ResolveDeviceGroupMachines(Database, groupId, out computerIds);
    }
    #endregion

    #region POLICY CONFIGURATION

    /// <summary>
    /// Returns the new APM_POLICY_CFG_IDN from ExecuteInsertP, or -1 on an exception.
    /// cfgData.polcfgid is ignored here and isn't filled in on the caller's copy.
    /// </summary>
    [MTAThread]
    public int AddPolicyConfiguration(POLICY_CFG_DATA cfgData)
    {
      try
      {
				return Database.ExecuteInsertP("APM_POLICY_CFG",
					new String[]
					{
						"POLICY_GUID", "POLICY_NAME", "POLICY_INFO", 
					    "POLICY_PKG_TYPE", "POLICY_CAT", "POLICY_CMD_LINE"
					},
					new Object[]
					{
						cfgData.polguid, cfgData.polCfgName, cfgData.polCfgInfo,
						cfgData.polType, cfgData.polCat, cfgData.cmdLine
					});
      }
      catch (Exception e)
      {
        ProcessException( e);
      }
      return -1;
    }

    /// <summary>
    /// Sends the full exception text to the rolling log and keeps only the message in
    /// _sLastException.
    /// </summary>
    protected void ProcessException( Exception exp)
    {
      RollingLog.Log( "Exception: " + exp?.ToString());
      _sLastException = exp.Message;
    }

    /// <summary>
    /// Message of the most recent exception passed to ProcessException; later failures overwrite
    /// it.
    /// </summary>
    private String _sLastException;


    /// <summary>
    /// Deletes the configuration's targets together with their machine and user links before the
    /// configuration row. Returns false if the configuration delete throws.
    /// </summary>
    [MTAThread]
    public bool DeletePolicyConfiguration(int cfgid)
    {
      try
      {
        // Runs first so that no APM_TG_POLICIES row still refers to the configuration when its row
        // goes. It walks _policyTargetTable.
        PurgePolTargets( cfgid);
        Database.ExecuteNonQueryP("DELETE from APM_POLICY_CFG WHERE APM_POLICY_CFG_IDN = ?", -1, cfgid);
        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }


    /// <summary>
    /// Copies every configuration column into cfgData and trims the strings. A NULL
    /// APM_POLICY_CFG_IDN makes Convert.ToInt32 throw, which reaches the caller's catch. A null row
    /// returns false and leaves cfgData unchanged.
    /// </summary>
    private bool FillPolicyConfigFromRow( System.Data.DataRow row, ref POLICY_CFG_DATA cfgData)
    {
      if ( null == row)
      {
        return false;
      }
			cfgData.polguid = row["POLICY_GUID"].ToString().Trim();
			cfgData.polCfgName = row["POLICY_NAME"].ToString().Trim(); 
			cfgData.polCfgInfo = row["POLICY_INFO"].ToString().Trim();
			cfgData.polType = row["POLICY_PKG_TYPE"].ToString().Trim();
			cfgData.polCat = row["POLICY_CAT"].ToString().Trim();
			cfgData.cmdLine = row["POLICY_CMD_LINE"].ToString().Trim();
			cfgData.polcfgid = Convert.ToInt32(row["APM_POLICY_CFG_IDN"]);
      return true;
    }

    /// <summary>
    /// Takes the database explicitly and has no catch, so database errors propagate to the caller.
    /// Returns false when no row has that id.
    /// </summary>
    internal bool InnerGetPolicyConfiguration( CyviViaDatabase database, int cfgid, ref POLICY_CFG_DATA cfgData)
    {

      System.Data.DataRow row = database.ExecuteRowP("SELECT * from APM_POLICY_CFG where APM_POLICY_CFG_IDN = ?", cfgid);
      if ( null == row)
      {
        return false;
      }
      return FillPolicyConfigFromRow( row, ref cfgData);
    }

    /// <summary>
    /// cfgData is set to an empty struct first, so the out value is defined on every path,
    /// including exceptions.
    /// </summary>
    [MTAThread]
    public bool GetPolicyConfiguration(int cfgid, out POLICY_CFG_DATA cfgData)
    {
      cfgData = new POLICY_CFG_DATA();
      try
      {
        return InnerGetPolicyConfiguration( Database, cfgid, ref cfgData);
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Works on a fresh database that is disposed when the using block ends, not on the instance's
    /// Database. Only one row is read, even if several configurations share the name.
    /// </summary>
    [MTAThread]
    public bool GetPolicyCfgByName( string sPolicyName, out POLICY_CFG_DATA cfgData)
    {
      cfgData = new POLICY_CFG_DATA();
      try
      {
        using ( CyviViaDatabase database = CyviViaDatabase.GetFresh())
        {
          System.Data.DataRow row = database.ExecuteRowP("SELECT * from APM_POLICY_CFG where POLICY_NAME = ?", sPolicyName);
          if ( null == row)
          {
            return false;
          }

          return FillPolicyConfigFromRow( row, ref cfgData);
        }
      }
      catch( Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// Looks up the configuration by exact POLICY_GUID through the instance database; the GUID
    /// string is compared as passed, with no trimming.
    /// </summary>
    [MTAThread]
    public bool GetPolicyCfgByGuid( string sGuid, out POLICY_CFG_DATA cfgData)
    {
      cfgData = new POLICY_CFG_DATA();
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * from APM_POLICY_CFG where POLICY_GUID = ?", sGuid);
        if ( null == row)
        {
          return false;
        }

        return FillPolicyConfigFromRow( row, ref cfgData);
      }
      catch( Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// Overwrites all six columns of the row keyed by cfgData.polcfgid. Returns true whenever
    /// ExecuteUpdateP doesn't throw.
    /// </summary>
    [MTAThread]
    public bool ModifyPolicyConfiguration(POLICY_CFG_DATA cfgData)
    {
      try
      {
				Database.ExecuteUpdateP("APM_POLICY_CFG",
					new String[]
					{
						"POLICY_GUID", "POLICY_NAME", "POLICY_INFO", 
					    "POLICY_PKG_TYPE", "POLICY_CAT", "POLICY_CMD_LINE"
					},
					new Object[]
					{
						cfgData.polguid, cfgData.polCfgName, cfgData.polCfgInfo,
						cfgData.polType, cfgData.polCat, cfgData.cmdLine
					},
					cfgData.polcfgid);
				return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }


    /// <summary>
    /// Loads every configuration ordered by id and returns the first one. An empty table makes
    /// FindNext release the cursor and return false.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolicyConfiguration(out POLICY_CFG_DATA cfgData)
    {
      try
      {
        _policyCfgTable.Get().Table = Database.ExecuteDataTable("SELECT * from APM_POLICY_CFG order by APM_POLICY_CFG_IDN");
        return FindNextPolicyConfiguration(out cfgData); 
      }
      catch( Exception e)
      {
        _policyCfgTable.Release();
        cfgData = new POLICY_CFG_DATA();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Errors here are only logged and don't reach ProcessException, so _sLastException keeps its
    /// earlier value.
    /// </summary>
    [MTAThread]
    public bool FindNextPolicyConfiguration(out POLICY_CFG_DATA cfgData)
    {
      cfgData = new POLICY_CFG_DATA();
      try
      {
        // The end test comes before GetNextRow, and the cursor is released as soon as the rows run
        // out, so the caller needs no separate close call.
        if ( _policyCfgTable.Get().IsEnd)
        {
          _policyCfgTable.Release();
          return false;
        }
        System.Data.DataRow row =  _policyCfgTable.Get().GetNextRow();
        return FillPolicyConfigFromRow( row, ref cfgData);
      }
      catch(Exception e)
      {
        _policyCfgTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    #endregion

    #region USER POLICY TARGET

    /// <summary>
    /// Inserts a link between a target and a policy user with no check for an existing link; a
    /// failing insert is reported as false.
    /// </summary>
    [MTAThread]
    public bool AddTargetUser(int poltgid, int userid)
    {
      try
      {
        Database.ExecuteNonQueryP("Insert into APM_POL_TG_USERS (APM_TG_POLICIES_IDN, APM_POLICY_USERS_IDN) values (?, ?)", -1, poltgid, userid);
        return true;
      }
      catch(Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// Removes the link to this target, then every link of the user to any target, then the
    /// APM_POLICY_USERS row itself. The user is therefore gone from all targets, not only from
    /// poltgid.
    /// </summary>
    [MTAThread]
    public bool DeleteTgUser(int poltgid, int userid)
    {
      try
      {
        Database.ExecuteNonQueryP("DELETE FROM APM_POL_TG_USERS WHERE APM_TG_POLICIES_IDN = ? AND APM_POLICY_USERS_IDN = ?", -1, poltgid, userid);
        Database.ExecuteNonQueryP("DELETE FROM APM_POL_TG_USERS WHERE APM_POLICY_USERS_IDN = ?", -1, userid);
        Database.ExecuteNonQueryP("DELETE FROM APM_POLICY_USERS WHERE APM_POLICY_USERS_IDN = ?", -1, userid);
        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Wraps the lookup in a fresh database. If opening or disposing that database throws, errRet
    /// becomes ConnectedDbError and nothing is logged.
    /// </summary>
    [MTAThread]
    public bool GetUser( String tszDFQUsername, out USER_APM_DATA apmUserData, out int errRet)
    {
      errRet = 0;
      try
      {
        using( CyviViaDatabase myDb = CyviViaDatabase.GetFresh())
        {
          return GetUser( myDb, tszDFQUsername, out apmUserData, out errRet);
        }
      }
      catch(Exception)
      {
        errRet = API_RET.ConnectedDbError;
        apmUserData = new USER_APM_DATA();
        return false;
      }
    }

    /// <summary>
    /// On a false result errRet tells "not found" apart from "database unreachable": errRet stays 0
    /// when CanAccess is true and becomes ConnectedDbError otherwise. An exception with a reachable
    /// database is reported as InvalidParameterError.
    /// </summary>
    protected bool GetUser( CyviViaDatabase myDb, String tszDFQUsername, out USER_APM_DATA apmUserData, out int errRet)
    {
      apmUserData = new USER_APM_DATA();
      errRet = 0;
      try
      {
        // Matches USER_NAME exactly as passed.
        bool bRet = ApmLdapObjectGetUser(myDb, tszDFQUsername, out apmUserData);
        if (!bRet && !myDb.CanAccess)
          errRet = API_RET.ConnectedDbError;
        return bRet;
      }
      catch( Exception e)
      {
        if ( myDb.CanAccess)
        {
          errRet = API_RET.InvalidParameterError;
        }
        else
        {
          errRet = API_RET.ConnectedDbError;
        }
        ProcessException( e);
        return false;
      }
    }


    /// <summary>
    /// Fills only the name and id; objectType stays at its default, unlike the result of GetUser.
    /// </summary>
    [MTAThread]
    public bool GetUserByID(int uId, out USER_APM_DATA apmUserData)
    {
      apmUserData = new USER_APM_DATA();
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * FROM APM_POLICY_USERS WHERE APM_POLICY_USERS_IDN = ?", uId);
        if ( null == row)
        {
          return false;
        }
        apmUserData.szUserName = row["USER_NAME"].ToString().Trim();
        apmUserData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
        return true;
      }
      catch(Exception e)
      {
        ProcessException( e);
      }
      return false;
    }


    /// <summary>
    /// Returns the existing id when the name is already in APM_POLICY_USERS, otherwise the id of a
    /// new row. Returns -1 if lookup or insert throws.
    /// </summary>
    private int AddObjectToUserPolicyTable(string fqn, LDAP_OBJECT_TYPE objectType)
    {
      try
      {
        return ApmPolicyUsersAdd( Database, fqn, objectType);
      }
      catch(Exception e)
      {
        ProcessException( e);
      }
      return -1;
    }

    /// <summary>
    /// Machines are stored in the same APM_POLICY_USERS table as users and are told apart only by
    /// OBJECT_TYPE.
    /// </summary>
    [MTAThread]
    public int AddMachine(String fqMachineName)
    {
      return AddObjectToUserPolicyTable(fqMachineName, LDAP_OBJECT_TYPE.MACHINE);
    }

    [MTAThread]
    public int AddUser(String fqdnUsername)
    {
      return AddObjectToUserPolicyTable(fqdnUsername, LDAP_OBJECT_TYPE.USER);
    }


    /// <summary>
    /// Reads only the id and the trimmed name; OBJECT_TYPE isn't copied.
    /// </summary>
    private bool FillUserFromRow(System.Data.DataRow row, ref USER_APM_DATA apmUserData)
    {
      if ( null == row)
      {
        return false;
      }
      apmUserData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
      apmUserData.szUserName = row["USER_NAME"].ToString().Trim();
      return true;
    }

    /// <summary>
    /// Walks every policy user in id order, machines included.
    /// </summary>
    [MTAThread]
    public bool FindFirstUser(out USER_APM_DATA apmUserData)
    {
      try
      {
        _userTable.Get().Table = Database.ExecuteDataTable("SELECT * from APM_POLICY_USERS order by APM_POLICY_USERS_IDN");
        return FindNextUser(out apmUserData);
      }
      catch(Exception e)
      {
        _userTable.Release();
        apmUserData = new USER_APM_DATA();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Same end handling as the other cursors: the table is released on IsEnd or on an error.
    /// </summary>
    [MTAThread]
    public bool FindNextUser(out USER_APM_DATA apmUserData)
    {
      apmUserData = new USER_APM_DATA();
      try
      {
        if ( _userTable.Get().IsEnd)
        {
          _userTable.Release();
          return false;
        }
        System.Data.DataRow row = _userTable.Get().GetNextRow();
        return FillUserFromRow( row, ref apmUserData);
      }
      catch(Exception e)
      {
        _userTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Link rows are deleted before the user row so that no APM_POL_TG_USERS row refers to a
    /// missing user.
    /// </summary>
    [MTAThread]
    public bool DeleteUser(int userid)
    {
      try
      {
        Database.ExecuteNonQueryP("DELETE from APM_POL_TG_USERS WHERE APM_POLICY_USERS_IDN = ?", -1, userid);
        Database.ExecuteNonQueryP("DELETE from APM_POLICY_USERS WHERE APM_POLICY_USERS_IDN = ?", -1, userid);
        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    #endregion USER POLICY TARGET

    #region POLICY TARGET

    /// <summary>
    /// Returns the new APM_TG_POLICIES_IDN, or -1 on an exception. The creation time is converted
    /// with TimeTToDateTime before storing; FillTargetDataFromRow converts it back with
    /// DateTimeToTimeT.
    /// </summary>
    [MTAThread]
    public int AddTarget(POLICY_TARGET_DATA polTargetData)
    {
      try
      {
				return Database.ExecuteInsertP("APM_TG_POLICIES",
					new String[]
					{
					  "APM_POLICY_CFG_IDN", "POLICY_TG_NAME", "POLICY_TG_DATE_CREATED",
					  "POLICY_TG_TYPE", "POLICY_TG_FREQUENCY", "POLICY_TG_INTERVAL",
					  "TARGET_TYPE", "LDAP_QUERY_DBID", "MACH_QUERY_DBID", "DEVICE_GROUP_DBID",
					  "CONSOLEUSER_IDN"
					},
					new Object[]
					{
						polTargetData.polcfgid, polTargetData.szPolName, CyviViaDatabase.TimeTToDateTime( polTargetData.poldatecreated),
						polTargetData.poltype, polTargetData.polfreq, polTargetData.polinterval,
						polTargetData.target_type, polTargetData.ldap_query_dbid, polTargetData.mach_query_dbid,
						polTargetData.device_group_dbid,
						polTargetData.consoleuser_dbid
					});
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return -1;
    }

    /// <summary>
    /// Every numeric column goes through Convert.ToInt32, so a NULL in any of them, for example an
    /// unset DEVICE_GROUP_DBID, throws, and the caller's catch turns the read into false.
    /// </summary>
    private bool FillTargetDataFromRow( System.Data.DataRow row, ref POLICY_TARGET_DATA polTargetData)
    {
      if ( null == row)
      {
        return false;
      }
			polTargetData.polcfgid = Convert.ToInt32(row["APM_POLICY_CFG_IDN"]);
			polTargetData.szPolName = row["POLICY_TG_NAME"].ToString().Trim();
			DateTime dt = Convert.ToDateTime(row["POLICY_TG_DATE_CREATED"]);
			polTargetData.poldatecreated = CyviViaDatabase.DateTimeToTimeT( dt);
			polTargetData.poltype = Convert.ToInt32(row["POLICY_TG_TYPE"]);
			polTargetData.polfreq = Convert.ToInt32(row["POLICY_TG_FREQUENCY"]);
			polTargetData.polinterval = Convert.ToInt32(row["POLICY_TG_INTERVAL"]);
			polTargetData.target_type = Convert.ToInt32(row["TARGET_TYPE"]);
			polTargetData.ldap_query_dbid = Convert.ToInt32(row["LDAP_QUERY_DBID"]);
			polTargetData.mach_query_dbid = Convert.ToInt32(row["MACH_QUERY_DBID"]);
			polTargetData.device_group_dbid = Convert.ToInt32(row["DEVICE_GROUP_DBID"]);
			polTargetData.poltgid = Convert.ToInt32(row["APM_TG_POLICIES_IDN"]);
			polTargetData.consoleuser_dbid = Convert.ToInt32(row["CONSOLEUSER_IDN"]);

      return true;
    }


    /// <summary>
    /// Reads one target by its APM_TG_POLICIES_IDN; polTargetData is already set to an empty struct
    /// before the query, so a miss or an exception still leaves a defined value.
    /// </summary>
    [MTAThread]
    public bool GetTarget(int poltargetid, out POLICY_TARGET_DATA polTargetData)
    {
      polTargetData = new POLICY_TARGET_DATA();
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * from APM_TG_POLICIES where APM_TG_POLICIES_IDN = ?", poltargetid);
        if ( null == row)
        {
          return false;
        }

        return FillTargetDataFromRow( row, ref polTargetData);
      }
      catch( Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Keyed by polTargetData.poltgid. The creation date is rewritten too, so callers must pass
    /// back the value they read.
    /// </summary>
    [MTAThread]
    public bool UpdateTarget(POLICY_TARGET_DATA polTargetData)
    {
      try
      {
				Database.ExecuteUpdateP("APM_TG_POLICIES",
					new String[]
					{
					  "APM_POLICY_CFG_IDN", "POLICY_TG_NAME", "POLICY_TG_DATE_CREATED",
					  "POLICY_TG_TYPE", "POLICY_TG_FREQUENCY", "POLICY_TG_INTERVAL",
					  "TARGET_TYPE", "LDAP_QUERY_DBID", "MACH_QUERY_DBID", "DEVICE_GROUP_DBID",
					  "CONSOLEUSER_IDN"
					},
					new Object[]
					{
						polTargetData.polcfgid, polTargetData.szPolName, CyviViaDatabase.TimeTToDateTime(polTargetData.poldatecreated),
						polTargetData.poltype, polTargetData.polfreq, polTargetData.polinterval,
						polTargetData.target_type, polTargetData.ldap_query_dbid, polTargetData.mach_query_dbid,
						polTargetData.device_group_dbid,
						polTargetData.consoleuser_dbid
					},
					polTargetData.poltgid);

        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Deletes the machine links and user links before the target row so that neither link table
    /// refers to a removed target.
    /// </summary>
    [MTAThread]
    public bool DeletePolTarget(int targetid)
    {
      try
      {
        Database.ExecuteNonQueryP("DELETE from APM_POL_TG_MACHS WHERE APM_TG_POLICIES_IDN = ?", -1, targetid);
        Database.ExecuteNonQueryP("DELETE from APM_POL_TG_USERS WHERE APM_TG_POLICIES_IDN = ?", -1, targetid);
        Database.ExecuteNonQueryP("DELETE from APM_TG_POLICIES WHERE APM_TG_POLICIES_IDN = ?", -1, targetid);
        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }


    /// <summary>
    /// The target rows are loaded into _policyTargetTable before anything is deleted, so the
    /// deletes don't disturb the walk. The first DeletePolTarget failure stops the loop with false,
    /// and targets already deleted stay deleted.
    /// </summary>
    [MTAThread]
    public bool PurgePolTargets(int polcfgid)
    {
      try
      {
        POLICY_TARGET_DATA polTarget;
        bool bRet = FindFirstPolTarget( polcfgid, out polTarget);
        while( bRet)
        {
          if ( ! DeletePolTarget( polTarget.poltgid))
          {
            return false;
          }
          bRet = FindNextPolTarget( out polTarget);
        }
        return true;
      }
      catch( Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// Loads the targets of one configuration, ordered by target id, and returns the first.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolTarget(int polcfgid, out POLICY_TARGET_DATA polTargetData)
    {
      try
      {
        _policyTargetTable.Get().Table = Database.ExecuteDataTableP("SELECT * FROM APM_TG_POLICIES WHERE APM_POLICY_CFG_IDN = ? order by APM_TG_POLICIES_IDN", polcfgid);
        return FindNextPolTarget(out polTargetData);
      }
      catch( Exception e)
      {
        _policyTargetTable.Release();
        polTargetData = new POLICY_TARGET_DATA();
        ProcessException(e);
      }
      return false;
    }

    [MTAThread]
    public bool FindNextPolTarget(out POLICY_TARGET_DATA polTargetData)
    {
      polTargetData = new POLICY_TARGET_DATA();
      try
      {
        if ( _policyTargetTable.Get().IsEnd)
        {
          _policyTargetTable.Release();
          return false;
        }
        System.Data.DataRow row =  _policyTargetTable.Get().GetNextRow();
        return FillTargetDataFromRow( row, ref polTargetData);
      }
      catch(Exception e)
      {
        _policyTargetTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    /// <summary>
    /// lock(this) serializes this walk with the other locked methods of the same instance, though
    /// FindNextTgUserWithStatus shares _tgUserTable without taking the lock.
    /// </summary>
    [MTAThread]
    public bool FindFirstTgUser(int poltgid, out USER_APM_DATA apmUserData)
    {

      lock(this)
      {
        try
        {
          _tgUserTable.Get().Table = Database.ExecuteDataTableP(@"SELECT APM_POLICY_USERS.APM_POLICY_USERS_IDN, APM_POLICY_USERS.USER_NAME, APM_POLICY_USERS.OBJECT_TYPE
															FROM APM_POL_TG_USERS, APM_POLICY_USERS 
															WHERE APM_TG_POLICIES_IDN = ? AND 
															APM_POL_TG_USERS.APM_POLICY_USERS_IDN = APM_POLICY_USERS.APM_POLICY_USERS_IDN 
															ORDER BY APM_POLICY_USERS.APM_POLICY_USERS_IDN", poltgid);
          return FindNextTgUser(out apmUserData);
        }
        catch(Exception e)
        {
          _tgUserTable.Release();
          apmUserData = new USER_APM_DATA();
          ProcessException(e);
          // The exception is recorded twice: ProcessException logs it and keeps the message, and
          // this line adds a tagged log entry.
          RollingLog.Log("FindFirstTgUser: exiting, {0}", e.ToString());
        }
      }
      return false;
    }


    /// <summary>
    /// Unlike FillUserFromRow, this also reads OBJECT_TYPE and casts it to LDAP_OBJECT_TYPE.
    /// </summary>
    private bool FillTgUserDataFromRow(System.Data.DataRow row, ref USER_APM_DATA apmData)
    {
      if ( null == row)
      {
        return false;
      }
			apmData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
			apmData.szUserName = row["USER_NAME"].ToString().Trim();
			apmData.objectType = (LDAP_OBJECT_TYPE)Convert.ToInt32(row["OBJECT_TYPE"]);
      return true;
    }

    /// <summary>
    /// Advances the rows loaded by FindFirstTgUser under the same lock.
    /// </summary>
    [MTAThread]
    public bool FindNextTgUser(out USER_APM_DATA apmUserData)
    {
      lock(this)
      {
        apmUserData = new USER_APM_DATA();
        try
        {
          if ( _tgUserTable.Get().IsEnd)
          {
            _tgUserTable.Release();
            return false;
          }
          System.Data.DataRow row = _tgUserTable.Get().GetNextRow();
          return FillTgUserDataFromRow( row, ref apmUserData);
        }
        catch(Exception e)
        {
          _tgUserTable.Release();
          RollingLog.Log(e.ToString());
        }
        return false;
      }
    }

    /// <summary>
    /// Returns the users of a target together with their status for one configuration. Users with
    /// no status row still appear, through an outer join, with NULL status columns.
    /// </summary>
    [MTAThread]
    public bool FindFirstTgUserWithStatus(int policyid, int poltgid, out USER_APM_DATA_WITH_STATUS apmUserData)
    {
      lock(this)
      {

        //this method join the three tables to get all targets with the status on a given policy id
        RollingLog.Log("FindFirstTgUserWithStatus: poltgid={0}", poltgid);
          
        try
        {
          // Oracle gets its (+) outer-join syntax, with the target id first and the configuration
          // id second, in the order of the placeholders.
          if ( Database.IsOracle)
          {
            _tgUserTable.Get().Table = Database.ExecuteDataTableP(@"SELECT APM_POLICY_USERS.APM_POLICY_USERS_IDN, APM_POLICY_USERS.USER_NAME, APM_POLICY_USERS.OBJECT_TYPE, APM_POLICY_STATUS.POLICY_STATUS, APM_POLICY_STATUS.STATUS_DATE
							FROM APM_POL_TG_USERS, APM_POLICY_USERS, APM_POLICY_STATUS, APM_TG_POLICIES
							WHERE APM_TG_POLICIES.APM_TG_POLICIES_IDN = ? AND
							APM_POL_TG_USERS.APM_POLICY_USERS_IDN = APM_POLICY_USERS.APM_POLICY_USERS_IDN AND
							APM_POL_TG_USERS.APM_TG_POLICIES_IDN = APM_TG_POLICIES.APM_TG_POLICIES_IDN AND
							APM_POLICY_USERS.APM_POLICY_USERS_IDN = APM_POLICY_STATUS.APM_POLICY_USERS_IDN (+) and 
							APM_POLICY_STATUS.apm_policy_cfg_idn(+) = ?
							order by APM_POLICY_USERS.APM_POLICY_USERS_IDN ASC, APM_POLICY_STATUS.STATUS_DATE DESC
						", poltgid, policyid);
          }
          else
          {
            // The ANSI form puts the configuration filter in the join condition, so its
            // placeholder comes first and the argument order is swapped compared with the Oracle
            // branch.
            _tgUserTable.Get().Table = Database.ExecuteDataTableP(@"SELECT APM_POLICY_USERS.APM_POLICY_USERS_IDN, APM_POLICY_USERS.USER_NAME, APM_POLICY_USERS.OBJECT_TYPE, APM_POLICY_STATUS.POLICY_STATUS, APM_POLICY_STATUS.STATUS_DATE
							FROM APM_POL_TG_USERS, APM_POLICY_USERS left outer join APM_POLICY_STATUS on APM_POLICY_STATUS.APM_POLICY_USERS_IDN = APM_POLICY_USERS.APM_POLICY_USERS_IDN and APM_POLICY_STATUS.apm_policy_cfg_idn = ?, APM_TG_POLICIES
							WHERE APM_TG_POLICIES.APM_TG_POLICIES_IDN = ? AND
							APM_POL_TG_USERS.APM_POLICY_USERS_IDN = APM_POLICY_USERS.APM_POLICY_USERS_IDN AND
							APM_POL_TG_USERS.APM_TG_POLICIES_IDN = APM_TG_POLICIES.APM_TG_POLICIES_IDN 
							order by APM_POLICY_USERS.APM_POLICY_USERS_IDN ASC, APM_POLICY_STATUS.STATUS_DATE DESC
						", policyid, poltgid);
          }
          // Resetting to -1 makes sure the first row of the new result isn't skipped as a repeat
          // of the previous walk.
          lastReturnedUserWithStatus = -1;
          return FindNextTgUserWithStatus(out apmUserData);
        }
        catch(Exception e)
        {
          _tgUserTable.Release();
          apmUserData = new USER_APM_DATA_WITH_STATUS();
          ProcessException(e);
          RollingLog.Log("FindFirstTgUserWithStatus: exiting, {0}", e.ToString());
        }
      }
      return false;
    }

    /// <summary>
    /// A user with no status row has NULL STATUS_DATE and POLICY_STATUS. Convert.ToDateTime throws
    /// on DBNull, and the catch sets both fields to 0, so "no status" reads as date 0 and status 0.
    /// </summary>
    bool FillTgUserDataWithStatusFromRow(System.Data.DataRow row, ref USER_APM_DATA_WITH_STATUS apmData)
    {
      if ( null == row)
      {
        return false;
      }
      apmData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
      apmData.szUserName = row["USER_NAME"].ToString().Trim();
      apmData.objectType = (LDAP_OBJECT_TYPE)Convert.ToInt32(row["OBJECT_TYPE"]);
      try
      {
        apmData.statusDate = CyviViaDatabase.DateTimeToTimeT( Convert.ToDateTime(row["STATUS_DATE"]));
        apmData.policyStatus = Convert.ToInt32(row["POLICY_STATUS"]);
      }
      catch( Exception)
      {
        apmData.statusDate = 0;
        apmData.policyStatus = 0;
      }
      return true;
    }


    /// <summary>
    /// Rows are ordered by user id and then by newest STATUS_DATE, and the loop skips repeats of
    /// the last id. Example: rows for users 5, 5 and 7 yield user 5 with its newest status, then
    /// user 7, then false.
    /// </summary>
    [MTAThread]
    public bool FindNextTgUserWithStatus(out USER_APM_DATA_WITH_STATUS apmUserData)
    {
      apmUserData = new USER_APM_DATA_WITH_STATUS();
      try
      {
        int retId;

        System.Data.DataRow row;

        // A DBNull in APM_POLICY_USERS_IDN would make Convert.ToInt32 throw, which ends the walk
        // through the catch below.
        do
        {
          if ( _tgUserTable.Get().IsEnd)
          {
            _tgUserTable.Release();
            return false;
          }
          row = _tgUserTable.Get().GetNextRow();
          retId = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
        } 
        while (lastReturnedUserWithStatus == retId);

        lastReturnedUserWithStatus = retId;

        return FillTgUserDataWithStatusFromRow(row, ref apmUserData);
      }
      catch(Exception e)
      {
        _tgUserTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    /// <summary>
    /// True when any target of the configuration uses queryid as either its LDAP query or its
    /// machine query.
    /// </summary>
    [MTAThread]
    public bool IsTgQueryOnPolicy(int polcfgid, int queryid)
    {
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * FROM APM_TG_POLICIES WHERE APM_POLICY_CFG_IDN = ? AND (LDAP_QUERY_DBID = ? OR MACH_QUERY_DBID = ?)", polcfgid, queryid, queryid);
        if ( null == row)
        {
          return false;
        }
        return true;
      }
      catch(Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// Exact name match within one configuration, run under lock(this).
    /// </summary>
    [MTAThread]
    public bool IsTgNameOnPolicy(int polcfgid, string szTargetName)
    {
      lock(this)
      {
        try
        {

          System.Data.DataRow row = Database.ExecuteRowP("SELECT * FROM APM_TG_POLICIES WHERE APM_POLICY_CFG_IDN = ? AND POLICY_TG_NAME = ?", polcfgid, szTargetName);
          if ( null == row)
          {
            return false;
          }
          return true;
        }
        catch( Exception e)
        {
          ProcessException( e);
        }
        return false;
      }
    }


    /// <summary>
    /// A poltgid of 0 drops the target filter, so every user linked to any target comes back.
    /// DISTINCT collapses users linked to several targets into one row.
    /// </summary>
    [MTAThread]
    public bool FindFirstDistTgUser(int poltgid, out USER_APM_DATA apmUserData)
    {
      lock(this)
      {
        apmUserData = new USER_APM_DATA();
        try
        {
          StringBuilder querySql = new StringBuilder(@"SELECT DISTINCT APM_POLICY_USERS.APM_POLICY_USERS_IDN, APM_POLICY_USERS.USER_NAME, APM_POLICY_USERS.OBJECT_TYPE 
											FROM APM_POL_TG_USERS, APM_POLICY_USERS 
											WHERE APM_POL_TG_USERS.APM_POLICY_USERS_IDN = APM_POLICY_USERS.APM_POLICY_USERS_IDN");
          // The placeholder is added only for a nonzero poltgid.
          if ( 0 != poltgid)
          {
            querySql.AppendFormat(" AND APM_POL_TG_USERS.APM_TG_POLICIES_IDN = ?");
          }
          querySql.Append(" ORDER BY APM_POLICY_USERS.APM_POLICY_USERS_IDN");

          _distTgUserTable.Get().Table = Database.ExecuteDataTableP(querySql.ToString(), poltgid);
          return FindNextDistTgUser(out apmUserData);
        }
        catch(Exception e)
        {
          _distTgUserTable.Release();
          RollingLog.Log(e.ToString());
        }
        return false;
      }
    }

    /// <summary>
    /// The result of FillTgUserDataFromRow is ignored, so a row read here is reported as true.
    /// </summary>
    [MTAThread]
    public bool FindNextDistTgUser(out USER_APM_DATA apmUserData)
    {
      lock(this)
      {
        apmUserData = new USER_APM_DATA();
        try
        {
          if ( _distTgUserTable.Get().IsEnd)
          {
            _distTgUserTable.Release();
            return false;
          }
          System.Data.DataRow row = _distTgUserTable.Get().GetNextRow();
          FillTgUserDataFromRow( row, ref apmUserData);
          return true;
        }
        catch(Exception e)
        {
          _distTgUserTable.Release();
          RollingLog.Log(e.ToString());
        }
        return false;
      }
    }

    /// <summary>
    /// A poltgid of 0 asks whether the user is linked to any target. The args array is sized to
    /// match the one or two placeholders.
    /// </summary>
    [MTAThread]
    public bool IsUserOnTarget(int userid, int poltgid)
    {
      try
      {
        System.Data.DataRow row;
        object[] args = null;
        string query = "SELECT APM_POLICY_USERS.APM_POLICY_USERS_IDN, APM_POLICY_USERS.USER_NAME FROM APM_POL_TG_USERS, APM_POLICY_USERS WHERE APM_POL_TG_USERS.APM_POLICY_USERS_IDN = APM_POLICY_USERS.APM_POLICY_USERS_IDN AND APM_POL_TG_USERS.APM_POLICY_USERS_IDN = ?";
        if ( 0 != poltgid)
        {
          query += " AND APM_TG_POLICIES_IDN = ?";
          args = new object[2]{userid, poltgid};
        }
        else
        {
          args = new object[1]{userid};
        }
        row = Database.ExecuteRowP(query, args);

        if (null == row)
        {
          return false;
        }
        return true;
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Copies all user links from oritgid onto newtgid. newtgid is formatted into the SQL as an
    /// integer literal, and oritgid is passed as a parameter. Links the new target already has are
    /// kept.
    /// </summary>
    [MTAThread]
    public bool CloneTgUsers( int oritgid, int newtgid)
    {
      string query = null;
      try
      {
        query = string.Format("INSERT INTO APM_POL_TG_USERS(APM_TG_POLICIES_IDN, APM_POLICY_USERS_IDN) SELECT {0}, APM_POLICY_USERS_IDN FROM APM_POL_TG_USERS WHERE APM_TG_POLICIES_IDN = ?", newtgid);
        Database.ExecuteNonQueryP(query, -1, oritgid);
        return true;
      }
      catch (Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    #endregion POLICY TARGET

    #region LDAP SERVER
    // first strip up the data and then call when we have some

    private bool GetServerData( System.Data.DataRow row, out LDAP_SERVER_DATA serverData)
    {
      // The user name and password are copied untrimmed, unlike most string columns in this class.
      // A conversion failure goes to ProcessException and returns false with the fields read so
      // far already set.
      serverData = new LDAP_SERVER_DATA();
      try
      {
        serverData.ldap_security = Convert.ToInt32(row["LDAP_SECURITY"]);
        serverData.ldap_server_id = Convert.ToInt32(row["APM_LDAP_SERVER_IDN"]);
        serverData.ldap_user_name = row["LDAP_USERNAME"].ToString();
        serverData.ldap_user_passwd = row["LDAP_PASSWORD"].ToString();
        serverData.urlData = row["LDAP_SERVER_URL"].ToString();
      }
      catch(Exception e)
      {
        ProcessException( e);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns false with an empty struct both when the id is missing and on an exception.
    /// </summary>
    [MTAThread]
    public bool GetLdapServer(int ldapserverid, out LDAP_SERVER_DATA serverData)
    {
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * FROM APM_LDAP_SERVER WHERE APM_LDAP_SERVER_IDN = ?", ldapserverid);
        if ( null == row)
        {
          serverData = new LDAP_SERVER_DATA();
          return false;
        }

        return GetServerData( row, out serverData);
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      serverData = new LDAP_SERVER_DATA();
      return false;
    }

    /// <summary>
    /// Removes only the server row. Its queries stay in APM_POLICY_QUERY, but FindFirstQuery no
    /// longer lists them because it keeps only queries whose server still exists.
    /// </summary>
    [MTAThread]
    public bool DeleteLdapServer(int ldapServerId)
    {
      try
      {
        Database.ExecuteNonQueryP("DELETE FROM APM_LDAP_SERVER WHERE APM_LDAP_SERVER_IDN = ?", -1, ldapServerId);
        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// The rows come from the static LoadServers helper, ordered by server id.
    /// </summary>
    [MTAThread]
    public bool FindFirstLdapServer(out LDAP_SERVER_DATA serverData)
    {
      try
      {

        _ldapServerTable.Get().Table = LoadServers( Database);
        return FindNextLdapServer(out serverData);
      }
      catch(Exception e)
      {
        _ldapServerTable.Release();
        RollingLog.Log(e.ToString());
      }
      serverData = new LDAP_SERVER_DATA();
      return false;
    }

    /// <summary>
    /// A row that fails conversion in GetServerData returns false without releasing the table,
    /// while an exception thrown here does release it.
    /// </summary>
    [MTAThread]
    public bool FindNextLdapServer(out LDAP_SERVER_DATA serverData)
    {
      serverData = new LDAP_SERVER_DATA();
      try
      {
        if ( _ldapServerTable.Get().IsEnd)
        {
          _ldapServerTable.Release();
          return false;
        }
        System.Data.DataRow row = _ldapServerTable.Get().GetNextRow();

        return GetServerData( row, out serverData);
      }
      catch(Exception e)
      {
        _ldapServerTable.Release();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Inserts or updates depending on whether ldap_server_id already exists. Example: id 3 present
    /// updates that row and returns 3; id 0 absent inserts and returns the new id. Any exception
    /// returns -1.
    /// </summary>
    [MTAThread]
    public int AddLdapServer(LDAP_SERVER_DATA serverData)
    {

      try
      {
        // The result is cast directly to int, so this relies on ExecuteScalarP returning a boxed
        // int for COUNT(*).
        int count =  ( int)Database.ExecuteScalarP("SELECT COUNT(*) FROM APM_LDAP_SERVER WHERE APM_LDAP_SERVER_IDN = ?", serverData.ldap_server_id);

        if ( count > 0)
        {
					Database.ExecuteUpdateP("APM_LDAP_SERVER",
						new String[]
						{
						  "LDAP_SERVER_URL", "LDAP_SECURITY", "LDAP_USERNAME", "LDAP_PASSWORD"
						},
						new Object[]
						{
							serverData.urlData, serverData.ldap_security, serverData.ldap_user_name, serverData.ldap_user_passwd
						},
						Convert.ToInt32(serverData.ldap_server_id));
        }
        else
        {
					serverData.ldap_server_id = Database.ExecuteInsertP("APM_LDAP_SERVER",
						new String[]
						{
						  "LDAP_SERVER_URL", "LDAP_SECURITY", "LDAP_USERNAME", "LDAP_PASSWORD"
						},
						new Object[]
						{
							serverData.urlData, serverData.ldap_security, serverData.ldap_user_name, serverData.ldap_user_passwd
						});
				}
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
        return -1;
      }
      return Convert.ToInt32( serverData.ldap_server_id);
    }

    #endregion LDAP SERVER

    #region QUERY

    /// <summary>
    /// Overwrites all five query columns of the row keyed by queryid; true unless the update
    /// throws.
    /// </summary>
    [MTAThread]
    public bool ModifyQuery(QUERY_APM_DATA queryData)
    {
      try
      {
        Database.ExecuteUpdateP("APM_POLICY_QUERY",
          new String[]
          {
            "QUERY_TYPE", "QUERY_NAME", "LDAP_SERVER_DBID", "QUERYCMD", "QUERYROOT"
          },
          new Object[]
          {
            queryData.query_type, queryData.query_name, queryData.ldap_server_id, queryData.queryData, queryData.queryRootData
          },
          queryData.queryid);
        return true;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// A queryid of -1 means "new" and inserts a row. Any other value is treated as an existing
    /// row: ModifyQuery updates it and that same id is returned. -1 is returned on an exception.
    /// </summary>
    [MTAThread]
    public int AddQuery(QUERY_APM_DATA queryData)
    {
      try
      {
        int qid = -1;
        if (queryData.queryid == -1)
        {
          qid = Database.ExecuteInsertP("APM_POLICY_QUERY",
           new String[]
           {
             "QUERY_TYPE", "QUERY_NAME", "LDAP_SERVER_DBID", "QUERYCMD", "QUERYROOT"
           },
           new Object[]
           {
             queryData.query_type, queryData.query_name, queryData.ldap_server_id, queryData.queryData, queryData.queryRootData
           });
        }
        else
        {
          ModifyQuery(queryData);
          return queryData.queryid;
        }
        return qid;
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return -1;
    }

    /// <summary>
    /// Only queries whose LDAP_SERVER_DBID names an existing server are listed. Queries made by the
    /// Convert... methods store server id 0, so they appear here only if a server row with id 0
    /// exists.
    /// </summary>
    [MTAThread]
    public bool FindFirstQuery( out QUERY_APM_DATA queryData)
    {
      try
      {
        _queryTable.Get().Table = Database.ExecuteDataTable("SELECT * from APM_POLICY_QUERY where LDAP_SERVER_DBID in (select APM_LDAP_SERVER_IDN from APM_LDAP_SERVER) order by APM_POLICY_QUERY_IDN");
        return FindNextQuery( out queryData);
      }
      catch(Exception e)
      {
        _queryTable.Release();
        queryData = new QUERY_APM_DATA();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Limits the walk to queries of servers whose URL matches serverUrl exactly.
    /// </summary>
    [MTAThread]
    public bool FindFirstQueryByServerUrl( string serverUrl, out QUERY_APM_DATA queryData)
    {
      try
      {
        _queryTable.Get().Table = Database.ExecuteDataTableP("SELECT * from APM_POLICY_QUERY where LDAP_SERVER_DBID in(select APM_LDAP_SERVER_IDN from APM_LDAP_SERVER where LDAP_SERVER_URL=?) order by APM_POLICY_QUERY_IDN", serverUrl);
        return FindNextQuery( out queryData);
      }
      catch(Exception e)
      {
        _queryTable.Release();
        queryData = new QUERY_APM_DATA();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// A NULL in LDAP_SERVER_DBID, QUERY_TYPE or the key column makes Convert.ToInt32 throw; string
    /// columns are trimmed.
    /// </summary>
    bool FillQueryFromRow( System.Data.DataRow row, ref QUERY_APM_DATA qd)
    {
      if ( null == row)
      {
        return false;
      }
      qd.ldap_server_id = Convert.ToInt32(row["LDAP_SERVER_DBID"]);
      qd.query_name = row["QUERY_NAME"].ToString().Trim();
      qd.query_type = Convert.ToInt32(row["QUERY_TYPE"]);
      qd.queryData = row["QUERYCMD"].ToString().Trim();
      qd.queryid = Convert.ToInt32(row["APM_POLICY_QUERY_IDN"]);
      qd.queryRootData = row["QUERYROOT"].ToString().Trim();
      return true;
    }

    [MTAThread]
    public bool FindNextQuery( out QUERY_APM_DATA queryData)
    {
      queryData = new QUERY_APM_DATA();
      try
      {
        if ( _queryTable.Get().IsEnd)
        {
          _queryTable.Release();
          return false;
        }
        return FillQueryFromRow( _queryTable.Get().GetNextRow(), ref queryData);
      }
      catch(Exception e)
      {
        _queryTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    /// <summary>
    /// Deletes every target that uses this query through LDAP_QUERY_DBID, then the query row. A
    /// failed target delete is turned into an exception so the query row survives and the method
    /// returns false.
    /// </summary>
    [MTAThread]
    public bool DeleteQuery(int queryid)
    {
      try
      {
			  CLIENT_POL_DATA polClientData;
        bool bRet = FindFirstPolicyForLDAPQuery( queryid, out polClientData);
        while( bRet)
        {
          if ( ! DeletePolTarget(polClientData.apmTgPoliciesIdn))
          {
            throw new Exception("DeletePolTarget failed for APM_TG_POLICIES_IDN=" + polClientData.apmTgPoliciesIdn.ToString());
          }
          bRet = FindNextPolicyForQuery(out polClientData);
        }

        Database.ExecuteDelete("APM_POLICY_QUERY", queryid);
        return true;
      }
      catch( Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// Reads by primary key through ExecuteRow with the table name, unlike the other getters, which
    /// pass explicit SQL.
    /// </summary>
    [MTAThread]
    public bool GetQuery(int queryid, out QUERY_APM_DATA queryData)
    {
      queryData = new QUERY_APM_DATA();
      try
      {
        System.Data.DataRow row = Database.ExecuteRow("APM_POLICY_QUERY", queryid);
        if ( null == row)
        {
          return false;
        }

        return FillQueryFromRow( row, ref queryData);
      }
      catch( Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    /// <summary>
    /// A non-positive id returns false without querying. NULL or 0 flags return false, and any
    /// other value returns true. There is no catch, so database errors reach the caller.
    /// </summary>
    [MTAThread]
    public bool IsExtendedQuery(int queryId)
    {
      bool bRetVal = false;

      if (queryId > 0)
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT QUERYFLAGS FROM APM_POLICY_QUERY WHERE APM_POLICY_QUERY_IDN = ?", queryId);
        if (null != row)
        {
          object objFlags = row["QUERYFLAGS"];
          if (null != objFlags && DBNull.Value != objFlags)
          {
            int iVal = Convert.ToInt32(objFlags);
            bRetVal = (0 != iVal);
          }
        }
      }

      return bRetVal;
    }

    /// <summary>
    /// Wraps a custom device group as a device-group query: the group name becomes the query name
    /// and the group id, as text, goes into QUERYCMD. Returns 0 if the group is missing or on an
    /// exception, otherwise AddQuery's result.
    /// </summary>
    [MTAThread]
    public int ConvertDeviceGroupToApmQuery(int deviceGroupIdn)
    {
      try
      {
        System.Data.DataRow groupRow = Database.ExecuteRow("CUSTOMGROUP", deviceGroupIdn);
        if (null == groupRow)
        {
          return 0;
        }

        //Ok, now create a new apm query with all the goodies
        QUERY_APM_DATA newQuery = new QUERY_APM_DATA();
        newQuery.queryid = -1;
        newQuery.query_name = groupRow["NAME"].ToString().Trim();
        newQuery.query_type = APMQUERYTYPE.TYPE_DEVICEGROUP;
        newQuery.ldap_server_id = 0;// "LDAP_SERVER_DBID";
        newQuery.queryRootData = ""; //"QUERYROOT";
        newQuery.queryData = deviceGroupIdn.ToString(); //"QUERYCMD";

        return AddQuery(newQuery);
      }
      catch (Exception e)
      {
        ProcessException(e);
        return 0;
      }
    }

    /// <summary>
    /// Same as the device-group conversion, but reads the QUERY table and creates a TYPE_MACH query
    /// that holds the database query id as text.
    /// </summary>
    [MTAThread]
    public int ConvertDbQueryToApmQuery(int queryIdn)
    {
      try
      {
        System.Data.DataRow queryRow = Database.ExecuteRow("QUERY", queryIdn);
        if (null == queryRow)
        {
          return 0;
        }

        //Ok, now create a new apm query with all the goodies
        QUERY_APM_DATA newQuery = new QUERY_APM_DATA();
        newQuery.queryid = -1;
        newQuery.query_name = queryRow["NAME"].ToString().Trim();
        newQuery.query_type = APMQUERYTYPE.TYPE_MACH;
        newQuery.ldap_server_id = 0; // "LDAP_SERVER_DBID";
        newQuery.queryRootData = ""; //"QUERYROOT";
        newQuery.queryData = queryIdn.ToString(); //"QUERYCMD";

        return AddQuery(newQuery);
      }
      catch (Exception e)
      {
        ProcessException(e);
        return 0;
      }
    }

    /// <summary>
    /// Returns an empty string when no row matches and null on an exception. The direct string cast
    /// throws on a NULL UserName, which also ends in null.
    /// </summary>
    [MTAThread]
    public string GetConsoleUserNameFromID(int consoleUserIdn)
    {
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * From ConsoleUser WHERE ConsoleUser_Idn = ?", consoleUserIdn);
        if (null == row)
        {
          return "";
        }

        string userName = (string)row["UserName"];
        return userName;
      }
      catch(Exception e)
      {
        ProcessException(e);
        return null;
      }
    }

    /// <summary>
    /// Returns the Array that IDal.OpenQuery produces for the given query id, using this instance's
    /// connection string.
    /// </summary>
    private Array GetQueryInfo(int queryID)
    {
      return Database.IDal.OpenQuery(Database.ConnectionString, queryID);
    }

    /// <summary>
    /// Treats the cell at [1,3] as a nested two-dimensional array and collects its first row, one
    /// entry per column index up to the upper bound of dimension 1. A null cell gives an empty
    /// list.
    /// </summary>
    private ArrayList GetDisplayColumns(Array columnArray)
    {
      // Add a column list
      ArrayList columnList = new ArrayList();
      Array bnfList = (Array)columnArray.GetValue(1, 3);
      if (bnfList != null)
      {
        for (int i = 0; i <= bnfList.GetUpperBound(1); i++)
        {
          columnList.Add(bnfList.GetValue(0, i));
        }
      }
      return columnList;
    }

    /// <summary>
    /// Same walk as GetDisplayColumns but collects the second row, [1, i], of the nested array.
    /// </summary>
    private ArrayList GetColumnAliases(Array columnArray)
    {
      // Add a column list
      ArrayList columnList = new ArrayList();
      Array bnfList = (Array)columnArray.GetValue(1, 3);
      if (bnfList != null)
      {
        for (int i = 0; i <= bnfList.GetUpperBound(1); i++)
        {
          columnList.Add(bnfList.GetValue(1, i));
        }
      }
      return columnList;
    }

    /// <summary>
    /// Reads the nested array at [1,4] and collects the string at [0, i] for each i up to the upper
    /// bound of its first dimension.
    /// </summary>
    private ArrayList GetSortColumns(Array sortArray)
    {
      ArrayList sortList = new ArrayList();
      Array nameList = (Array)sortArray.GetValue(1, 4);
      if (nameList != null)
      {
        for (int i = 0; i <= nameList.GetUpperBound(0); i++)
        {
          string sortColumn = (string)nameList.GetValue(0, i);
          sortList.Add(sortColumn);
        }
      }
      return sortList;
    }



    /// <summary>
    /// Exact match on QUERY_NAME; only one row is read.
    /// </summary>
    [MTAThread]
    public bool GetQueryByName(string name, out QUERY_APM_DATA queryData)
    {
      queryData = new QUERY_APM_DATA();
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT * from APM_POLICY_QUERY WHERE QUERY_NAME = ?", name);
        if ( null == row)
        {
          return false;
        }
        return FillQueryFromRow(row, ref queryData);
      }
      catch( Exception e)
      {
        ProcessException( e);
      }
      return false;
    }

    #endregion QUERY

    #region POLICIES


    /// <summary>
    /// Fills the static _table, which every instance shares. On failure CloseFind releases that
    /// shared cursor.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolicyForUser(int user_dbid, out CLIENT_POL_DATA polClientData)
    {
      try
      {
        return FindFirstPolicyForUser(Database, user_dbid, out polClientData);
      }
      catch( Exception e)
      {
        polClientData = new CLIENT_POL_DATA();
        CloseFind();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// The DataTable is loaded while the fresh database is open but is a disconnected copy, so
    /// FindNextPolicyForUser can still walk it after the database is disposed. The inner catch
    /// classifies errors by CanAccess, and the outer catch covers failure to open the database.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolicyForUserWithComputerIdn( int user_dbid, int computer_dbid, out CLIENT_POL_DATA polClientData, out int errRet)
    {
      errRet = 0;
      try
      {
        using( CyviViaDatabase database = CyviViaDatabase.GetFresh())
        {
          try
          {
            return FindFirstPolicyForUserWithComputerIdn( database, user_dbid, computer_dbid, out polClientData);
          }
          catch(Exception e)
          {
            polClientData = new CLIENT_POL_DATA();
            if ( database.CanAccess)
            {
              errRet = API_RET.InvalidParameterError;
            }
            else
            {
              errRet = API_RET.ConnectedDbError;
            }
            CloseFind();
            ProcessException(e);
          }
          return false;
        }
      }
      catch( Exception)
      {
        polClientData = new CLIENT_POL_DATA();
        errRet = API_RET.ConnectedDbError;
        return false;
      }
    }

    /// <summary>
    /// Static so the static FindNext can use it. The eight columns match the select lists of every
    /// client-policy query in this class.
    /// </summary>
    static bool FillClientPolDataFromRow(System.Data.DataRow row, ref CLIENT_POL_DATA cd)
    {
      if ( null == row)
      {
        return false;
      }
			cd.cmdLineData = row["POLICY_CMD_LINE"].ToString().Trim();
			cd.polCfgInfo = row["POLICY_INFO"].ToString().Trim();
			cd.polCfgName = row["POLICY_NAME"].ToString().Trim();
			cd.polfrequency = Convert.ToInt32(row["POLICY_TG_FREQUENCY"]);
			cd.polinterval = Convert.ToInt32(row["POLICY_TG_INTERVAL"]);
			cd.poltype = Convert.ToInt32(row["POLICY_TG_TYPE"]);
			cd.apmPolicyCfgIdn = Convert.ToInt32(row["APM_POLICY_CFG_IDN"]);
			cd.apmTgPoliciesIdn = Convert.ToInt32(row["APM_TG_POLICIES_IDN"]);

      return true;

    }

    /// <summary>
    /// Continues whichever lookup last filled the static _table: user, user with computer, or
    /// machine. FindNextPolicyForMachine is only an alias for this method.
    /// </summary>
    [MTAThread]
    public bool FindNextPolicyForUser(out CLIENT_POL_DATA polClientData)
    {
      polClientData = new CLIENT_POL_DATA();
      try
      {
        return FindNext(out polClientData);
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
        CloseFind();
      }
      return false;
    }


    /// <summary>
    /// Finds the targets and configurations that use the query through LDAP_QUERY_DBID, ordered by
    /// target id.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolicyForLDAPQuery(int query_dbid, out CLIENT_POL_DATA polClientData)
    {
      try
      {
        string polLDAPQuery =
				  @"SELECT APM_TG_POLICIES.POLICY_TG_TYPE, APM_TG_POLICIES.POLICY_TG_FREQUENCY, APM_TG_POLICIES.POLICY_TG_INTERVAL, 
						APM_POLICY_CFG.POLICY_NAME, APM_POLICY_CFG.POLICY_INFO, APM_POLICY_CFG.POLICY_CMD_LINE,
						APM_TG_POLICIES.APM_TG_POLICIES_IDN, APM_POLICY_CFG.APM_POLICY_CFG_IDN
						FROM APM_TG_POLICIES, APM_POLICY_CFG, APM_POLICY_QUERY
						WHERE APM_POLICY_QUERY.APM_POLICY_QUERY_IDN = ?
						AND   APM_POLICY_QUERY.APM_POLICY_QUERY_IDN = APM_TG_POLICIES.LDAP_QUERY_DBID 
						AND APM_TG_POLICIES.APM_POLICY_CFG_IDN = APM_POLICY_CFG.APM_POLICY_CFG_IDN
						ORDER BY APM_TG_POLICIES_IDN";

        _policyForTargetTable.Get().Table = Database.ExecuteDataTableP(polLDAPQuery, query_dbid);
        return FindNextPolicyForQuery(out polClientData);
      }
      catch( Exception e)
      {
        polClientData = new CLIENT_POL_DATA();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Same shape as the LDAP variant but joins on MACH_QUERY_DBID; both fill
    /// _policyForTargetTable.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolicyForDBQuery(int query_dbid, out CLIENT_POL_DATA polClientData)
    {
      try
      {
        string polDBQuery =
				  @"SELECT APM_TG_POLICIES.POLICY_TG_TYPE, APM_TG_POLICIES.POLICY_TG_FREQUENCY, APM_TG_POLICIES.POLICY_TG_INTERVAL, 
						APM_POLICY_CFG.POLICY_NAME, APM_POLICY_CFG.POLICY_INFO, APM_POLICY_CFG.POLICY_CMD_LINE,
						APM_TG_POLICIES.APM_TG_POLICIES_IDN, APM_POLICY_CFG.APM_POLICY_CFG_IDN
						FROM APM_TG_POLICIES, APM_POLICY_CFG, APM_POLICY_QUERY
						WHERE APM_POLICY_QUERY.APM_POLICY_QUERY_IDN = ?
						AND   APM_POLICY_QUERY.APM_POLICY_QUERY_IDN = APM_TG_POLICIES.MACH_QUERY_DBID 
						AND   APM_TG_POLICIES.APM_POLICY_CFG_IDN = APM_POLICY_CFG.APM_POLICY_CFG_IDN
						ORDER BY APM_TG_POLICIES_IDN";

        _policyForTargetTable.Get().Table = Database.ExecuteDataTableP(polDBQuery, query_dbid);
        return FindNextPolicyForQuery(out polClientData);
      }
      catch( Exception e)
      {
        polClientData = new CLIENT_POL_DATA();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// IsEnd isn't tested here. The method returns FillClientPolDataFromRow's result, which is
    /// false for a null row, and an exception releases the table.
    /// </summary>
    [MTAThread]
    public bool FindNextPolicyForQuery(out CLIENT_POL_DATA polClientData)
    {
      polClientData = new CLIENT_POL_DATA();
      try
      {
        return FillClientPolDataFromRow( _policyForTargetTable.Get().GetNextRow(), ref polClientData);
      }
      catch(Exception e)
      {
        ProcessException(e);
        _policyForTargetTable.Release();
      }
      return false;
    }

    #endregion POLICY


    #region TARGET MACHINE

    /// <summary>
    /// A poltgid of -1 or lower removes the machine from every target. Example: (-1, 42) deletes
    /// all links of machine 42, while (7, 42) deletes only its link to target 7.
    /// </summary>
    [MTAThread]
    public bool DeleteTgMachine( int poltgid, int object_root_idn)
    {
      try
      {
        string delMachQuery;
        object[] args = null;
        if ( poltgid > -1)
        {
          delMachQuery = "DELETE FROM APM_POL_TG_MACHS WHERE APM_TG_POLICIES_IDN = ? AND OBJECT_ROOT_IDN = ?";
          args = new object[2] {poltgid, object_root_idn};
        }
        else
        {
          delMachQuery = "DELETE FROM APM_POL_TG_MACHS WHERE OBJECT_ROOT_IDN = ?";
          args = new object[1] {object_root_idn};
        }
        Database.ExecuteNonQueryP(delMachQuery, -1, args);
        return true;
      }
      catch( Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// The inner join with COMPUTER drops links whose computer row is missing. A poltgid of 0 lists
    /// machines of all targets, and a machine linked to two targets then appears twice because
    /// there is no DISTINCT.
    /// </summary>
    [MTAThread]
    public bool FindFirstTgMachine(int poltgid, out MACH_APM_DATA apmMachData)
    {
      apmMachData = new MACH_APM_DATA();
      try
      {
        System.Text.StringBuilder findMachQuery = new System.Text.StringBuilder
					(@"SELECT APM_POL_TG_MACHS.OBJECT_ROOT_IDN, DeviceId, DisplayName, DeviceName
					    FROM APM_POL_TG_MACHS, COMPUTER
						WHERE COMPUTER.COMPUTER_IDN = APM_POL_TG_MACHS.OBJECT_ROOT_IDN");

        if ( 0 != poltgid)
        {
          findMachQuery.AppendFormat(" AND APM_TG_POLICIES_IDN = ?");
        }
        findMachQuery.Append(" ORDER BY APM_POL_TG_MACHS.OBJECT_ROOT_IDN ASC");

        _tgMachineTable.Get().Table = Database.ExecuteDataTableP(findMachQuery.ToString(), poltgid);

        return FindNextTgMachine(out apmMachData);
      }
      catch( Exception e)
      {
        _tgMachineTable.Release();
        RollingLog.Log(e.ToString());
      }

      return false;
    }
    
    /// <summary>
    /// Copies the id and the three trimmed name columns; a NULL OBJECT_ROOT_IDN throws and ends the
    /// walk.
    /// </summary>
    [MTAThread]
    public bool FindNextTgMachine(out MACH_APM_DATA apmMachData)
    {
      apmMachData = new MACH_APM_DATA();
      try
      {
        if ( _tgMachineTable.Get().IsEnd)
        {
          _tgMachineTable.Release();
          return false;
        }
        System.Data.DataRow row = _tgMachineTable.Get().GetNextRow();
        apmMachData.obj_root_idn = Convert.ToInt32(row["OBJECT_ROOT_IDN"]);
        apmMachData.deviceId = row["DeviceId"].ToString().Trim();
        apmMachData.displayName = row["DisplayName"].ToString().Trim();
        apmMachData.deviceName = row["DeviceName"].ToString().Trim();
        return true;
      }
      catch(Exception e)
      {
        _tgMachineTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

        /// <summary>
        /// A console user with no scope ids sees every device. Otherwise the device counts as
        /// visible when at least one ScopeComputer row ties it to one of the user's scopes.
        /// </summary>
        [MTAThread]
        public bool IsMachineInUsersScope(int deviceid, int consoleuserid)
        {
            try
            {
                if (CanUserSeeAllDevices(consoleuserid))
                {
                    return true;
                }
                // Scope settings are read from the IDal of CyviViaDatabase.Get(), and UserID stays
                // changed after the call, while the count itself runs on this instance's Database.
                CyviViaDatabase.Get().IDal.UserID = consoleuserid;
                string query = string.Format("select count(Computer_Idn) from ScopeComputer where Computer_Idn = ? and Scope_Idn in ({0})", CyviViaDatabase.Get().IDal.UserScopeIDs);
                if (0 < (int)Database.ExecuteScalarP(query, deviceid))
                {
                    return true; // must be since count != 0
                }
                return false;
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return false;
        }

        #endregion TARGET

    #region TARGET MACHINE WITH STATUS

        /// <summary>
        /// A poltgid of 0 or less returns false without a query. Besides the outer join to status
        /// rows, the query keeps only targets whose CONSOLEUSER_IDN belongs to a console user who
        /// can see that computer, correlated through Computer.Computer_Idn.
        /// </summary>
        [MTAThread]
    public bool FindFirstTgMachineWithStatus(int policyid, int poltgid, out MACH_APM_DATA_WITH_STATUS apmMachData)
    {
      apmMachData = new MACH_APM_DATA_WITH_STATUS();
      if ( 0 >= poltgid)
      {
        return false;
      }
  
      string findMachQuery;
      object[] args = null;
      
      try
      {
        if ( Database.IsOracle)
        {
          findMachQuery = string.Format(@"SELECT APTM.OBJECT_ROOT_IDN, DeviceId, DisplayName, 
                            DeviceName, APS.POLICY_STATUS, APS.STATUS_DATE
						FROM APM_POL_TG_MACHS APTM, APM_TG_POLICIES ATP, COMPUTER, APM_POLICY_STATUS APS
						WHERE APTM.APM_TG_POLICIES_IDN = ? AND COMPUTER.COMPUTER_IDN = APTM.OBJECT_ROOT_IDN AND APS.OBJECT_ROOT_IDN (+) = COMPUTER.COMPUTER_IDN AND APS.apm_policy_cfg_idn (+) = ? AND APTM.APM_TG_POLICIES_IDN = ATP.APM_TG_POLICIES_IDN AND ATP.CONSOLEUSER_IDN IN ({0})
						ORDER BY COMPUTER.COMPUTER_IDN ASC, APS.STATUS_DATE DESC", ConsoleUsersWhoCanSeeComputer("Computer.Computer_Idn"));

          // Oracle's placeholders run target first, then configuration.
          args = new object[2] { poltgid, policyid }; 
        }
        else
        {
          findMachQuery = string.Format(@"SELECT APTM.OBJECT_ROOT_IDN, DeviceId, DisplayName, DeviceName, APS.POLICY_STATUS, APS.STATUS_DATE, COMPUTER.COMPUTER_IDN
						FROM APM_POL_TG_MACHS APTM, APM_TG_POLICIES ATP, COMPUTER LEFT OUTER JOIN APM_POLICY_STATUS APS ON APS.OBJECT_ROOT_IDN = COMPUTER.COMPUTER_IDN AND APS.APM_POLICY_CFG_IDN = ?
						WHERE COMPUTER.COMPUTER_IDN = APTM.OBJECT_ROOT_IDN AND APTM.APM_TG_POLICIES_IDN = ? AND APTM.APM_TG_POLICIES_IDN = ATP.APM_TG_POLICIES_IDN AND ATP.CONSOLEUSER_IDN IN ({0})
						ORDER BY COMPUTER.COMPUTER_IDN ASC, APS.STATUS_DATE DESC", ConsoleUsersWhoCanSeeComputer("Computer.Computer_Idn"));

          // The ANSI form has the configuration placeholder inside the join, so the order is
          // swapped.
          args = new object[2] { policyid, poltgid }; 
        }
        
        _tgMachineTable.Get().Table = Database.ExecuteDataTableP(findMachQuery, args);

        // Reuses the same last-id field as the user-with-status walk; a user walk and a machine
        // walk running together reset each other.
        lastReturnedUserWithStatus = -1;
  
        return FindNextTgMachineWithStatus(out apmMachData);
      }
      catch( Exception e)
      {
        _tgMachineTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Skips repeated OBJECT_ROOT_IDN values the same way FindNextTgUserWithStatus skips users, so
    /// each machine is returned once with its newest status.
    /// </summary>
    [MTAThread]
    public bool FindNextTgMachineWithStatus(out MACH_APM_DATA_WITH_STATUS apmMachData)
    {
      apmMachData = new MACH_APM_DATA_WITH_STATUS();
      try  
      {
        System.Data.DataRow row;
        int retId = -1;
        do
        {
          if ( _tgMachineTable.Get().IsEnd)
          {
            _tgMachineTable.Release();
            return false;
          }
          row = _tgMachineTable.Get().GetNextRow();
          retId = Convert.ToInt32(row["OBJECT_ROOT_IDN"]);
        } while (lastReturnedUserWithStatus == retId);

        lastReturnedUserWithStatus = retId;

        apmMachData.obj_root_idn = Convert.ToInt32(row["OBJECT_ROOT_IDN"]);
        apmMachData.deviceId = row["DeviceId"].ToString().Trim();
        apmMachData.displayName = row["DisplayName"].ToString().Trim();
        apmMachData.deviceName = row["DeviceName"].ToString().Trim();
        // NULL status columns from the outer join make the conversions throw; both fields then
        // become 0.
        try
        {
          apmMachData.statusDate = CyviViaDatabase.DateTimeToTimeT( Convert.ToDateTime(row["STATUS_DATE"]));
          apmMachData.policyStatus = Convert.ToInt32(row["POLICY_STATUS"]);
        }
        catch( Exception)
        {
          apmMachData.statusDate = 0;
          apmMachData.policyStatus = 0;
        }
        return true;
      }
      catch(Exception e)
      {
        _tgMachineTable.Release();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Reads a single computer by Computer_Idn; failures are logged and reported as false.
    /// </summary>
    [MTAThread]
    public bool GetMachineInfo(int root_idn, out MACH_APM_DATA macData)
    {
      macData = new MACH_APM_DATA();
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT Computer_Idn, DeviceId, DeviceName, DisplayName FROM Computer WHERE Computer_Idn = ?", root_idn);
        if ( null == row)
        {
          return false;
        }
        macData.obj_root_idn = Convert.ToInt32(row["Computer_Idn"]);
        macData.deviceId = row["DeviceId"].ToString().Trim();
        macData.deviceName = row["DeviceName"].ToString().Trim();
        macData.displayName = row["DisplayName"].ToString().Trim();
        return true;
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Existence test for one machine-to-target link.
    /// </summary>
    [MTAThread]
    public bool IsMachineOnTarget( int machid, int tgid)
    {
      try
      {
        System.Data.DataRow row = Database.ExecuteRowP("SELECT object_root_idn, apm_pol_tg_machs.apm_tg_policies_idn FROM apm_pol_tg_machs WHERE object_root_idn = ? AND apm_tg_policies_idn = ?", machid, tgid);
        if ( null == row)
        {
          return false;
        }
        return true;
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }



    /// <summary>
    /// Inserts the link without checking for an existing one; failures are only logged.
    /// </summary>
    [MTAThread]
    public bool AddTargetMachByObjId( int poltgid, int objRootId)
    {
      try
      {
        Database.ExecuteNonQueryP("INSERT INTO APM_POL_TG_MACHS(APM_TG_POLICIES_IDN, OBJECT_ROOT_IDN) VALUES (?, ?)", -1, poltgid, objRootId);
        return true;
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Copies all machine links of oritgid to newtgid. newtgid is formatted into the SQL as an
    /// integer and oritgid is a parameter, as in CloneTgUsers.
    /// </summary>
    [MTAThread]
    public bool CloneTgDevices( int oritgid, int newtgid)
    {
      string query = null;
      try
      {
        query = string.Format("INSERT INTO APM_POL_TG_MACHS(APM_TG_POLICIES_IDN, OBJECT_ROOT_IDN) SELECT {0}, OBJECT_ROOT_IDN FROM APM_POL_TG_MACHS WHERE APM_TG_POLICIES_IDN = ?", newtgid);
        Database.ExecuteNonQueryP(query, -1, oritgid);
        return true;
      }
      catch (Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    #endregion TARGET MACHINE

    #region POLICY STATUS

    /// <summary>
    /// Status rows of one configuration in status-id order, with no scope filtering.
    /// </summary>
    [MTAThread]
    public bool FindFirstStatusFromCfg(int polcfgid, out POLICY_STATUS polStatus)
    {
      try
      {
        _statusFromCfgTable.Get().Table = Database.ExecuteDataTableP("SELECT * from APM_POLICY_STATUS where APM_POLICY_CFG_IDN = ? order by APM_POLICY_STATUS_IDN", polcfgid);
        return FindNextStatusFromCfg( out polStatus);
      }
      catch(Exception e)
      {
        _statusFromCfgTable.Release();
        polStatus = new POLICY_STATUS();
        ProcessException(e);
      }
      return false;
    }

        /// <summary>
        /// Sets UserID on the shared IDal and treats null or empty UserScopeIDs as "sees all
        /// devices". The UserID change persists after the call.
        /// </summary>
        bool CanUserSeeAllDevices(int consoleUserID)
        {
            CyviViaDatabase.Get().IDal.UserID = consoleUserID;
            return string.IsNullOrEmpty(CyviViaDatabase.Get().IDal.UserScopeIDs);
        }

        /// <summary>
        /// Users who see all devices fall back to the unfiltered walk. Otherwise the status rows
        /// are joined to the user's scope computers, so a computer in two of the user's scopes
        /// yields its status rows twice.
        /// </summary>
        [MTAThread]
        public bool FindFirstStatusFromCfgInScope(int polcfgid, int consoleUserID, out POLICY_STATUS polStatus)
        {
            if (CanUserSeeAllDevices(consoleUserID))
            {
                return FindFirstStatusFromCfg(polcfgid, out polStatus);
            }
            try
            {
                CyviViaDatabase.Get().IDal.UserID = consoleUserID;
                string findStatusQuery = string.Format(@"select ScopeComputer.*, Apm_Policy_Status.* from ScopeComputer, Apm_Policy_Status
					where ScopeComputer.Scope_Idn in ({0}) and ScopeComputer.Computer_Idn = Apm_Policy_Status.Object_Root_Idn and Apm_Policy_Status.Apm_Policy_Cfg_Idn = ?
					order by Apm_Policy_Status.Apm_Policy_Status_Idn", CyviViaDatabase.Get().IDal.UserScopeIDs);
                _statusFromCfgTable.Get().Table = Database.ExecuteDataTableP(findStatusQuery, polcfgid);

                return FindNextStatusFromCfg(out polStatus);
            }
            catch (Exception e)
            {
                _statusFromCfgTable.Release();
                polStatus = new POLICY_STATUS();
                ProcessException(e);
            }
            return false;
        }

        /// <summary>
        /// Serves both the scoped and the unscoped variants, since both load _statusFromCfgTable.
        /// </summary>
        [MTAThread]
    public bool FindNextStatusFromCfg(out POLICY_STATUS polStatus)
    {
      try
      {
        if ( _statusFromCfgTable.Get().IsEnd)
        {
          polStatus = new POLICY_STATUS();
          _statusFromCfgTable.Release();
          return false;
        }
        System.Data.DataRow row = _statusFromCfgTable.Get().GetNextRow();
        polStatus = GetPolicyStatusFromRow(row);
        return true;
      }
      catch(Exception e)
      {
        _statusFromCfgTable.Release();
        polStatus = new POLICY_STATUS();
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    /// <summary>
    /// Status rows of one machine, across all configurations, in status-id order.
    /// </summary>
    [MTAThread]
    public bool FindFirstStatusFromMach(int object_root_idn, out POLICY_STATUS polStatus)
    {
      try
      {
        _statusFromMachTable.Get().Table = Database.ExecuteDataTableP("SELECT * from APM_POLICY_STATUS where OBJECT_ROOT_IDN = ? order by APM_POLICY_STATUS_IDN", object_root_idn);
        return FindNextStatusFromMach( out polStatus);
      }
      catch(Exception e)
      {
        _statusFromMachTable.Release();
        polStatus = new POLICY_STATUS();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// At the end this returns false without calling Release, unlike the other cursors, so the
    /// table stays stored until the next FindFirstStatusFromMach.
    /// </summary>
    [MTAThread]
    public bool FindNextStatusFromMach(out POLICY_STATUS polStatus)
    {
      try
      {
        if ( _statusFromMachTable.Get().IsEnd)
        {
          polStatus = new POLICY_STATUS();
          return false;
        }
        System.Data.DataRow row =  _statusFromMachTable.Get().GetNextRow();
        polStatus = GetPolicyStatusFromRow(row);
        return true;
      }
      catch(Exception e)
      {
        _statusFromMachTable.Release();
        polStatus = new POLICY_STATUS();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Status rows of one policy user across all configurations.
    /// </summary>
    [MTAThread]
    public bool FindFirstStatusFromUser(int user_dbid, out POLICY_STATUS polStatus)
    {
      try
      {
        _statusFromUserTable.Get().Table = Database.ExecuteDataTableP("SELECT * from APM_POLICY_STATUS where APM_POLICY_USERS_IDN = ? order by APM_POLICY_STATUS_IDN", user_dbid);
        return FindNextStatusFromUser( out polStatus);
      }
      catch(Exception e)
      {
        _statusFromUserTable.Release();
        polStatus = new POLICY_STATUS();
        ProcessException(e);
      }
      return false;
    }

    /// <summary>
    /// Releases the table at the end like most cursors.
    /// </summary>
    [MTAThread]
    public bool FindNextStatusFromUser(out POLICY_STATUS polStatus)
    {
      try
      {
        if ( _statusFromUserTable.Get().IsEnd)
        {
          _statusFromUserTable.Release();
          polStatus = new POLICY_STATUS();
          return false;
        }
        System.Data.DataRow row =  _statusFromUserTable.Get().GetNextRow();
        polStatus = GetPolicyStatusFromRow(row);
        return true;
      }
      catch(Exception e)
      {
        _statusFromUserTable.Release();
        polStatus = new POLICY_STATUS();
        RollingLog.Log(e.ToString());
      }
      return false;
    }


    /// <summary>
    /// Matches machine, configuration and user exactly; all three must equal the stored values. It
    /// runs on a fresh database and only logs failures.
    /// </summary>
    [MTAThread]
    public bool FindPolicyStatus( int objId, int polCfgId, int userId, out POLICY_STATUS polStatus)
    {
      try
      {
        using( CyviViaDatabase database = CyviViaDatabase.GetFresh())
        {
          System.Data.DataRow row = database.ExecuteRowP("SELECT * FROM APM_POLICY_STATUS WHERE OBJECT_ROOT_IDN = ? and APM_POLICY_CFG_IDN = ? and APM_POLICY_USERS_IDN = ?", objId, polCfgId, userId);
          if ( null == row)
          {
            polStatus = new POLICY_STATUS();
            return false;
          }
          polStatus = GetPolicyStatusFromRow( row);

          return true;
        }
      }
      catch(Exception e)
      {
        RollingLog.Log(e.ToString());
      }
      polStatus = new POLICY_STATUS();
      return false;
    }


    /// <summary>
    /// Has no NULL handling: a NULL in any of the six columns throws. Callers catch it, so such a
    /// row ends the walk with false.
    /// </summary>
    POLICY_STATUS GetPolicyStatusFromRow( System.Data.DataRow row)
    {
      POLICY_STATUS polStatus = new POLICY_STATUS();
      polStatus.statusid = Convert.ToInt32(row["APM_POLICY_STATUS_IDN"]);
      polStatus.polcfgid = Convert.ToInt32(row["APM_POLICY_CFG_IDN"]);
      polStatus.objectrootidn = Convert.ToInt32(row["OBJECT_ROOT_IDN"]);
      polStatus.userdbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
      polStatus.statusdate = CyviViaDatabase.DateTimeToTimeT( Convert.ToDateTime(row["STATUS_DATE"]));
      polStatus.policystatus = Convert.ToInt32(row["POLICY_STATUS"]);
      return polStatus;
    }

    /// <summary>
    /// Uses a fresh database and the non-P ExecuteInsert. The status time goes through
    /// TimeTToDateTime. Returns the new id or -1.
    /// </summary>
    [MTAThread]
    public int AddPolicyStatus( POLICY_STATUS polStatus)
    {
      try
      {
        using( CyviViaDatabase myDb = CyviViaDatabase.GetFresh())
        {
  				return myDb.ExecuteInsert("APM_POLICY_STATUS",
					  new String[]
					  {
						  "APM_POLICY_CFG_IDN", "OBJECT_ROOT_IDN", "APM_POLICY_USERS_IDN",
						  "STATUS_DATE", "POLICY_STATUS"
					  },
					  new Object[]
					  {
						  polStatus.polcfgid, polStatus.objectrootidn, polStatus.userdbid,
						  CyviViaDatabase.TimeTToDateTime( polStatus.statusdate), polStatus.policystatus
					  });
        }
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return -1;
    }

    /// <summary>
    /// Rewrites all five columns of the row keyed by statusid on a fresh database.
    /// </summary>
    [MTAThread]
    public bool UpdatePolicyStatus( POLICY_STATUS polStatus)
    {
      try
      {
        using( CyviViaDatabase myDb = CyviViaDatabase.GetFresh())
        {
				  myDb.ExecuteUpdate("APM_POLICY_STATUS",
					  new String[]
					  {
						  "APM_POLICY_CFG_IDN", "OBJECT_ROOT_IDN", "APM_POLICY_USERS_IDN",
						  "STATUS_DATE", "POLICY_STATUS"
					  },
					  new Object[]
					  {
						  polStatus.polcfgid, polStatus.objectrootidn, polStatus.userdbid,
						  CyviViaDatabase.TimeTToDateTime(polStatus.statusdate), polStatus.policystatus
					  },
					  polStatus.statusid);
          return true;
        }
      }
      catch(Exception e)
      {
        ProcessException(e);
      }
      return false;
    }

    #endregion POLICY STATUS


    /// <summary>
    /// The user rows are loaded into _tgUserTable first, so the deletes don't disturb the walk.
    /// DeleteTgUser removes each user from every target and from APM_POLICY_USERS, not just from
    /// poltgid. An exception rolls back the transaction.
    /// </summary>
    [MTAThread]
    public bool DeletePolTgUsers( int poltgid)
    {
      try
      {
        Database.BeginTransaction();
        USER_APM_DATA apmUserData;
        bool bFound = FindFirstTgUser( poltgid, out apmUserData);
        while( bFound)
        {
          DeleteTgUser( poltgid, apmUserData.user_dbid);
          bFound = FindNextTgUser( out apmUserData);
        } 
        Database.CommitTransaction();
        return true;
      }
      catch( Exception e)
      {
        Database.RollbackTransaction();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// One delete of all machine links of the target, inside its own transaction.
    /// </summary>
    [MTAThread]
    public bool DeletePolTgMachines( int poltgid)
    {
      try
      {
        Database.BeginTransaction();
        Database.ExecuteNonQueryP("delete from APM_POL_TG_MACHS where APM_TG_POLICIES_IDN = ?", -1, poltgid);
        Database.CommitTransaction();
        return true;
      }
      catch( Exception e)
      {
        Database.RollbackTransaction();
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Picks the target column that matches the query type and collects the ids of the targets that
    /// use the query. Example: a TYPE_MACH query 12 used by targets 4 and 9 gives policyTgtIds {4,
    /// 9} and true. No matching target or any error returns false.
    /// </summary>
    bool GetQueryTargets( ref QUERY_TGT_APM_DATA queryData)
    {
      System.Collections.ArrayList allTgts = new System.Collections.ArrayList();
      try
      {
      string fieldId;
      //First find out what kind of query it is
      switch (queryData.apmQuery.query_type)
      {
        case APMQUERYTYPE.TYPE_LDAP :
          fieldId = "LDAP_QUERY_DBID";
          break;
        case APMQUERYTYPE.TYPE_MACH :
          fieldId = "MACH_QUERY_DBID";
          break;
        case APMQUERYTYPE.TYPE_DEVICEGROUP :
          fieldId = "DEVICE_GROUP_DBID";
          break;
        default :
          // An unknown type is thrown so that it goes through the shared catch and the method
          // returns false.
          throw new Exception(string.Format("Invalid query type {0} return from FindFirstQuery/FindNextQuery",queryData.apmQuery.query_type));
      }

      //get the tgt ids search for them in Database
      System.Data.DataTable tgts = Database.ExecuteDataTableP(string.Format("SELECT APM_TG_POLICIES_IDN FROM APM_TG_POLICIES WHERE {0} = ?", fieldId), queryData.apmQuery.queryid);
      if (tgts != null && tgts.Rows.Count > 0)
      {
        foreach(System.Data.DataRow row in tgts.Rows)
        {
          allTgts.Add(Convert.ToInt32(row["APM_TG_POLICIES_IDN"]));
        }
        //then insert into queryData
        queryData.policyTgtIds = new int[allTgts.Count];
        allTgts.CopyTo(queryData.policyTgtIds);
        return true;
      }
      return false;
      }
      catch(Exception e)
      {
        ProcessException(e);
        RollingLog.Log(e.ToString());
      }
      return false;
    }

    /// <summary>
    /// Returns only queries used by at least one target. A query without targets is skipped by
    /// calling FindNextTargetedQuery, which recurses once per consecutive untargeted query.
    /// </summary>
    [MTAThread]
    public bool FindFirstTargetedQuery( out QUERY_TGT_APM_DATA queryData)
    {
      queryData = new QUERY_TGT_APM_DATA();
      bool bRet = FindFirstQuery(out queryData.apmQuery);
      if (!bRet)
      {
        return false;
      }
      // skip if no,  move to next one recursively
      return GetQueryTargets(ref queryData) || FindNextTargetedQuery(out queryData);
    }

    /// <summary>
    /// Advances _queryTable. When it runs out, FindNextQuery releases the table and this returns
    /// false.
    /// </summary>
    [MTAThread]
    public bool FindNextTargetedQuery( out QUERY_TGT_APM_DATA queryData)
    {
      queryData = new QUERY_TGT_APM_DATA();
      bool bRet = FindNextQuery(out queryData.apmQuery);
      if (!bRet)
      {
        return false;
      }
      // skip if no,  move to next one recursively
      return GetQueryTargets(ref queryData) || FindNextTargetedQuery(out queryData);
    }

    /// <summary>
    /// Static, so a single cursor is shared by every instance: the user, user-with-computer and
    /// machine policy lookups, FindNext and CloseFind all read or release it.
    /// </summary>
    static ThreadTable _table = new ThreadTable();

    /// <summary>
    /// The inner catch closes the shared cursor and classifies the error by CanAccess; the outer
    /// catch, reached when the fresh database can't be opened, reports ConnectedDbError.
    /// </summary>
    [MTAThread]
    public bool FindFirstPolicyForMachine( int obj_root_idn, out CLIENT_POL_DATA polClientData, out int errRet)
    {
      try
      {
        errRet = 0;
        using( CyviViaDatabase database = CyviViaDatabase.GetFresh())
        {
          try
          {
            return FindFirstForMachine( database, obj_root_idn, out polClientData);
          }
          catch(Exception e)
          {
            CloseFind();
            polClientData = new CLIENT_POL_DATA();
            ProcessException(e);
            if ( database.CanAccess)
            {
              errRet = API_RET.InvalidParameterError;
            }
            else
            {
              errRet = API_RET.ConnectedDbError;
            }

          }
          return false;
        }
      }
      catch(Exception e)
      {
        polClientData = new CLIENT_POL_DATA();
        ProcessException(e);
        errRet = API_RET.ConnectedDbError;
        return false;
      }
    }

    /// <summary>
    /// Delegates to FindNextPolicyForUser because the machine lookup fills the same static _table.
    /// </summary>
    [MTAThread]
    public bool FindNextPolicyForMachine( out CLIENT_POL_DATA polClientData)
    {
      return FindNextPolicyForUser( out polClientData);
    }


    #region codeToMove

    /// <summary>
    /// The first argument isn't read. Returns true even when the table is null, and taskIds is then
    /// null. There is no catch, so database errors propagate.
    /// </summary>
    [MTAThread]
    public bool GetLDAPAssociatedDistributionTaskIds(int ignore, int ldapQueryId, out int[] taskIds)
    {
      taskIds = null;
      System.Data.DataTable ldapTasks = Database.ExecuteDataTableP("select LD_TASK_IDN from scheduledqueries where query_type = ? and query_idn = ?", (int)QUERY.LDAPQUERYOBJECTID, ldapQueryId);
      if (ldapTasks != null)
      {
        taskIds = new int[ldapTasks.Rows.Count];
        int i = 0;
        foreach (System.Data.DataRow row in ldapTasks.Rows)
        {
          taskIds[i++] = Convert.ToInt32(row["LD_TASK_IDN"]);
        }
      }
      return true;
    }


		/// <summary>
		/// Returns an empty string when the task is missing and null on an exception; the name
		/// isn't trimmed.
		/// </summary>
		[MTAThread]
    public string GetTaskNameFromId(int taskId)
    {
      try
      {
				System.Data.DataRow row = Database.ExecuteRowP("SELECT TASK_NAME From LD_TASK WHERE LD_TASK_IDN = ?", taskId);
				if ( null == row)
				{
					return "";
				}

				string taskName = row["TASK_NAME"].ToString();
				return taskName;
      }
      catch(Exception e)
      {
        ProcessException(e);
				return null;
      }
    }


        /// <summary>
        /// Uses CyviViaDatabase.Get() directly rather than this instance's database. Returns
        /// trimmed names of enabled tasks tied to the LDAP query, or an empty array when the data
        /// table is null. Errors propagate.
        /// </summary>
        [MTAThread]
        public string[] FindPoliciesForLdapQueryTurbo(int ldapQueryId)
        {
            CyviViaDatabase myDb = CyviViaDatabase.Get();
            string sLDAPPolicyTgtQuery = "SELECT T.TASK_NAME "
              + "FROM LD_TASK T "
              + "WHERE T.QUERY_IDN = ? AND T.QUERY_TYPE = ? AND T.TASK_STATUS = ?";


            System.Data.DataTable data = myDb.ExecuteDataTableP(sLDAPPolicyTgtQuery, ldapQueryId, (int)QUERY.LDAPQUERYOBJECTID, TASK_STATUS.TASK_STATUS_ENABLED);
            if (null == data)
            {
                return new String[0];
            }

            ArrayList policyNames = new ArrayList();
            foreach (System.Data.DataRow row in data.Rows)
            {
                policyNames.Add(Convert.ToString(row["TASK_NAME"]).Trim());
            }
            return (String[])policyNames.ToArray(typeof(String));
        }

    /// <summary>
    /// Runs the static update on a fresh database and only logs failures.
    /// </summary>
    [MTAThread]
		public void UpdateLdapObject( USER_APM_DATA ldapObject)
		{
		  try
		  {
			using( CyviViaDatabase myDb = CyviViaDatabase.GetFresh())
			{
			  UpdateLdapObject( myDb, ldapObject);
			}
		  }
		  catch(Exception e)
		  {
			RollingLog.Log(e.ToString());
		  }
		}

    /// <summary>
    /// Passes -1 as the user id so the IDal's current UserID is left as it is.
    /// </summary>
    [MTAThread]
    public static int ResolveDbQueryMachines( CyviViaDatabase database, int dbQueryId, out int[] computerIds)
    {
      return ResolveDbQueryMachines( database, dbQueryId, -1, out computerIds);
    }

        /// <summary>
        /// Reads the saved Filter of the Query row, lets IDal.GetSQL build SQL sorted by computer
        /// id, runs it and collects Computer_Idn. Returns the count, or -1 on any error, including
        /// a missing query row. A positive userId changes IDal.UserID and leaves it changed.
        /// </summary>
        [MTAThread]
        public static int ResolveDbQueryMachines(CyviViaDatabase database, int dbQueryId, int userId, out int[] computerIds)
        {
            computerIds = null;
            try
            {
                System.Data.DataRow queryRow = database.ExecuteRow("Query", dbQueryId);
                string sFilter = queryRow["Filter"].ToString().Trim();
                object inColumns = new string[0];
                object inValues = new string[0];
                object sort = new string[] { Bnf.Computer.ID };
                if (userId > 0)
                {
                    database.IDal.UserID = userId;
                }
                string sqlStatement = database.IDal.GetSQL(database.ConnectionString, sFilter, ref inColumns, ref inValues, ref sort, 0);
                System.Data.DataTable machines = database.ExecuteDataTable(sqlStatement);
                computerIds = new int[machines.Rows.Count];
                int i = 0;
                foreach (System.Data.DataRow row in machines.Rows)
                {
                    computerIds[i++] = Convert.ToInt32(row["Computer_Idn"]);
                }
                return machines.Rows.Count;

            }
            catch (Exception e)
            {
                RollingLog.LogDebug(e.ToString());
                return -1;
            }

        }

        /// <summary>
        /// Materializes a saved query's computers into ScheduledQueriesTemp. It asks the IDAL for
        /// SQL with the computer id plus qualified columns, cuts the select list down to the
        /// computer id and two constant columns, and replaces this query's rows in one transaction.
        /// The console user id is restored on every exit path.
        /// </summary>
        public static void ResolveDbQueryMachines2(int dbQueryId, int userId)
        {
            int originalConsoleUserId = DBCache.IDAL.UserID;
            try
            {
                System.Data.DataRow queryRow = DBCache.db.ExecuteRow("Query", dbQueryId);
                string sFilter = queryRow["Filter"].ToString().Trim();
                object inColumns = new string[0];
                object inValues = new string[0];

                // Add the "ComputerIdn" to column list
                System.Collections.ArrayList columnList = new System.Collections.ArrayList();
                System.Collections.ArrayList columnQualifiers = new System.Collections.ArrayList();

                columnList.Add(Bnf.Computer.ID);

                string qualifierQuery = string.Empty;

                // Oracle stores an empty string as NULL, so only the other branch needs the
                // explicit empty-string test.
                if (DBCache.db.IsOracle)
                {
                    qualifierQuery = @"SELECT BNFFields, Qualifier FROM QueryFields WHERE Query_Idn = ? AND Qualifier IS NOT NULL";
                }
                else
                {
                    qualifierQuery = @"SELECT BNFFields, Qualifier FROM QueryFields WHERE Query_Idn = ? AND Qualifier IS NOT NULL AND Qualifier != ''";
                }

                System.Data.DataTable dt = DBCache.db.ExecuteDataTableP(qualifierQuery
                    , dbQueryId
                    );

                // An empty qualifier for the computer id column is added only when qualifier rows
                // exist, keeping both lists the same length. With no rows, the qualifier row of
                // the array stays null.
                if (dt != null && dt.Rows.Count > 0)
                {
                    columnQualifiers.Add("");
                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        columnList.Add(row["BNFFields"].ToString());
                        columnQualifiers.Add(row["Qualifier"].ToString());
                    }
                }

                // Builds the 2 × n array passed to GetSQL as the sort/column argument.
                object columnInfo = AddColumnQualifiers(columnList, columnQualifiers);
                if (userId > 0)
                {
                    DBCache.IDAL.UserID = userId;
                }
                //
                // our additional columns break the SELECT Count(*) FROM - the IDAL
                // specifically looks for that, and mucks about.
                //
                string sqlStatement = DBCache.IDAL.GetSQL(DBCache.db.ConnectionString, sFilter, ref inColumns, ref inValues, ref columnInfo, 0);
                // we now need to do the stomping thang
                const string sSelectLeftToken = "A0.COMPUTER_IDN";
                const string sSelectRightToken = " FROM ";

                // Both tokens are found at their first occurrence. Example: "SELECT
                // A0.COMPUTER_IDN, A1.X FROM T" becomes "SELECT A0.COMPUTER_IDN, <type> as
                // QueryType, <id> as QueryIdn FROM T", dropping the other columns.
                int iLeftIdx = sqlStatement.IndexOf(sSelectLeftToken);
                int iRightIdx = sqlStatement.IndexOf(sSelectRightToken);
                object[] argsx = new object[2] {ScheduleTargetType.DbQuery, dbQueryId};

                // If the generated SQL lacks either token, the method logs, restores UserID and
                // leaves ScheduledQueriesTemp unchanged.
                if (iLeftIdx < 0 || iRightIdx < 0)
                {
                    Diagnostics.RollingLog.Log("ResolveDbQueryMachines2: Failed to parse token:[{0}] in sql string:[{1}]", sSelectLeftToken, sqlStatement);
                    DBCache.IDAL.UserID = originalConsoleUserId;
                    return;
                }
                else
                {
                    iLeftIdx += sSelectLeftToken.Length;

                    string sLeftChunk = sqlStatement.Substring(0, iLeftIdx);
                    // The query type and id are written into the SQL text as literals, so the
                    // INSERT ... SELECT supplies all three target columns.
                    sLeftChunk = sLeftChunk.Replace(sSelectLeftToken, (sSelectLeftToken + string.Format(@", {0} as QueryType, {1} as QueryIdn", argsx)));

                    sqlStatement = sLeftChunk + sqlStatement.Substring(iRightIdx);
                }
                // record the data...


                DBCache.db.BeginTransaction();
                // The delete and the insert share a transaction, so readers see either the old set
                // of computers for this query or the new one.
                DBCache.db.ExecuteNonQueryP("delete from ScheduledQueriesTemp where Query_Type = ? and Query_Idn = ?", argsx);
                string tempInsert = string.Format("insert into ScheduledQueriesTemp (Target_Idn, Query_Type, Query_Idn) {0}", sqlStatement);
                DBCache.db.ExecuteNonQueryP(tempInsert, argsx);
                DBCache.db.CommitTransaction();
                // Restores the console user id.
                DBCache.IDAL.UserID = originalConsoleUserId;
            }
            catch (Exception e)
            {
                RollingLog.LogDebug("ResolveDbQueryMachines2: Got an exception resolving DAL query, exception was [{0}]", e.Message);
                DBCache.db.RollbackTransaction();
                DBCache.IDAL.UserID = originalConsoleUserId;
            }

        }

        /// <summary>
        /// Lets the IDAL fill ScopeComputer for the scope, then copies that scope's computers into
        /// ScheduledQueriesTemp within one transaction, removing its earlier rows first.
        /// </summary>
        public static void ResolveScope2(int iScopeID)
        {
            Diagnostics.RollingLog.Log("ResolveScope2: Resolving Scope ID:{0}", iScopeID);
            try
            {
                // fills the ScopeComputer table with all of the computers that meet the conditions
                DBCache.IDAL.ResolveScope(DBCache.db.ConnectionString, iScopeID);

                DBCache.db.BeginTransaction();
                DBCache.db.ExecuteNonQueryP("delete from ScheduledQueriesTemp where Query_Type = ? and Query_Idn = ?", ScheduleTargetType.Scope, iScopeID);
                // be paranoid and we have to set Query_Type as we are doing "insert into select"
                string tempInsert = "insert into ScheduledQueriesTemp (Target_Idn, Query_Type, Query_Idn) select computer_idn, ? as QueryType, Scope_Idn from ScopeComputer where Scope_Idn = ?";
                // The query type is passed as a parameter aliased as a column so the INSERT ...
                // SELECT supplies all three target columns.
                DBCache.db.ExecuteNonQueryP(tempInsert, ScheduleTargetType.Scope, iScopeID);
                DBCache.db.CommitTransaction();
            }
            catch (Exception e)
            {
                Diagnostics.RollingLog.Log("ResolveScope2: Exception resolving scope id:{0} message: {1}", iScopeID, e.Message);
                DBCache.db.RollbackTransaction();
            }
        }


        /// <summary>
        /// Row 0 holds the column names and row 1 the qualifiers at the same index. Example:
        /// columns {ID, Name} with qualifiers {"", "x"} give [[ID, Name], ["", "x"]]. More
        /// qualifiers than columns would run past the array and throw.
        /// </summary>
        protected static Array AddColumnQualifiers(System.Collections.ArrayList columnList, System.Collections.ArrayList columnQualifiers)
    {
      Array arr = new string[2,columnList.Count];
      int i = 0;
      // set along 0, columnList
      foreach(String s in columnList)
      {
        arr.SetValue(s, 0, i++);
      }

      i = 0;
      // set columns qualifiers along 1
      foreach(String q in columnQualifiers)
      {
        arr.SetValue( q, 1, i++);
      }

      return arr;
    }

    /// <summary>
    /// Appends every descendant group id, each followed by a comma, depth first. Example: group 1
    /// with children 2 and 3, where 3 has child 4, turns "1," into "1,2,3,4,". On an error it logs
    /// and returns false, keeping whatever was already appended.
    /// </summary>
    protected static bool AddChildGroupsToInClause(CyviViaDatabase database, int groupId, ref string groupInClause)
    {
      try
      {
        System.Data.DataTable dt = database.ExecuteDataTableP(@"select CustomGroup_Idn 
                    from CustomGroup 
                    where ParentCustomGroup_Idn = ?", groupId);

        foreach (System.Data.DataRow row in dt.Rows )
        {
          int childGroup = Convert.ToInt32(row["CustomGroup_Idn"]);
          groupInClause = groupInClause + string.Format("{0},", childGroup);
          AddChildGroupsToInClause(database, childGroup, ref groupInClause);
        }
        return true;
      }
      catch( Exception e)
      {
        RollingLog.LogDebug(e.ToString());
        return false;
      }
    }

    /// <summary>
    /// Collects members of the group and all its descendants; DISTINCT lists a computer in two of
    /// those groups once. Returns the count, or -1 with computerIds null on an error.
    /// </summary>
    [MTAThread]
    public static int ResolveDeviceGroupMachines( CyviViaDatabase database, int groupId, out int[] computerIds)
    {
      computerIds = null;
      try
      {
        // The clause starts with the group's own id so the group's direct members are included.
        string groupInClause = string.Format("{0},", groupId);
        AddChildGroupsToInClause( database, groupId, ref groupInClause);
        // trim the last comma of the in clause
        groupInClause = groupInClause.TrimEnd(new char[]{','});

        System.Data.DataTable machines = database.ExecuteDataTable( @"select distinct Member_Idn 
                        from CustomGroupComputer 
                        where CustomGroup_Idn in (" + groupInClause + ")");

        computerIds = new int[machines.Rows.Count];
        int i = 0;
        foreach (System.Data.DataRow row in machines.Rows)
        {
          computerIds[i++] = Convert.ToInt32(row["Member_Idn"]);
        }

        return machines.Rows.Count;
      }
      catch( Exception e )
      {
        RollingLog.LogDebug(e.ToString());
        return -1;
      }
    }

    /// <summary>
    /// Same group expansion, but the distinct members are written into ScheduledQueriesTemp under
    /// the device-group type, after this group's earlier rows are deleted in the same transaction.
    /// </summary>
    public static void ResolveDeviceGroupMachines2(int groupId)
    {
      try
      {
        string groupInClause = string.Format("{0},", groupId);
        AddChildGroupsToInClause(DBCache.db, groupId, ref groupInClause);
        // trim the last comma of the in clause
        groupInClause = groupInClause.TrimEnd(new char[] { ',' });

        // now populate the temp table
        object[] args = new object[] { ScheduleTargetType.DeviceGroup, groupId };

        DBCache.db.BeginTransaction();
        // clear the group first
        DBCache.db.ExecuteNonQueryP("delete from ScheduledQueriesTemp where Query_Type = ? and Query_Idn = ?", args);

        string tempInsert = string.Format("insert into ScheduledQueriesTemp (Target_Idn, Query_Type, Query_Idn) select distinct Member_Idn, ? as QueryType, ? as GroupID from CustomGroupComputer where CustomGroup_Idn in ({0})", groupInClause);
        DBCache.db.ExecuteNonQueryP(tempInsert, args);

        DBCache.db.CommitTransaction();

      }
      catch( Exception e )
      {
        RollingLog.LogDebug(e.ToString());
        DBCache.db.RollbackTransaction();
      }
    }
    #endregion codeToMove

    #region APM Database Utility routines

    /// <summary>
    /// Throws LdapObjectNotFoundException rather than returning null, which ApmPolicyUsersAdd
    /// relies on to decide whether to insert.
    /// </summary>
    static USER_APM_DATA ApmPolicyUsersGet( CyviViaDatabase database, string ldapObjectName)
    {
      USER_APM_DATA ldapData = new USER_APM_DATA();

			System.Data.DataRow row = database.ExecuteRowP("SELECT * FROM APM_POLICY_USERS WHERE USER_NAME = ?", ldapObjectName);
      if ( null == row)
      {
        throw new LdapObjectNotFoundException(ldapObjectName);
      }

			ldapData.szUserName = row["USER_NAME"].ToString().Trim();
			ldapData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
      return ldapData;
    }

    /// <summary>
    /// Get-or-insert: only the not-found exception leads to the insert, and any other exception
    /// reaches the caller. Returns the existing or new APM_POLICY_USERS_IDN.
    /// </summary>
    [MTAThread]
    public static int ApmPolicyUsersAdd( CyviViaDatabase database, string ldapObjectName, LDAP_OBJECT_TYPE ldapType)
    {
	  try
	  {
		USER_APM_DATA user = ApmPolicyUsersGet( database, ldapObjectName);
		return user.user_dbid;
	  }
	  catch(LdapObjectNotFoundException)
	  {
    //else catch not found exception and insert instead
      return database.ExecuteInsertP("APM_POLICY_USERS",
        new String[]
          {
            "USER_NAME", "OBJECT_TYPE"
          },
        new Object[]
          {
            ldapObjectName, Convert.ToInt32(ldapType)
          });
	  }
    }

    /// <summary>
    /// Returns false when no row matches. It has no catch, so database errors and NULL conversions
    /// propagate to the caller.
    /// </summary>
    [MTAThread]
    public static bool ApmLdapObjectGetUser( CyviViaDatabase database, string username, out USER_APM_DATA apmUserData)
    {
        apmUserData = new USER_APM_DATA();
        System.Data.DataRow row = database.ExecuteRowP("SELECT * FROM APM_POLICY_USERS WHERE USER_NAME = ?", username);
        if ( null == row)
        {
            return false;
        }
        apmUserData.szUserName = row["USER_NAME"].ToString().Trim();
        apmUserData.user_dbid = Convert.ToInt32(row["APM_POLICY_USERS_IDN"]);
        apmUserData.objectType = (LDAP_OBJECT_TYPE)Convert.ToInt32(row["OBJECT_TYPE"]);
        return true;
    }

    /// <summary>
    /// Returns every LDAP server row ordered by id, for FindFirstLdapServer.
    /// </summary>
    [MTAThread]
    public static System.Data.DataTable LoadServers( CyviViaDatabase database)
    {
        return database.ExecuteDataTable(@"SELECT * FROM APM_LDAP_SERVER 
                  ORDER BY APM_LDAP_SERVER_IDN ASC");
    }

    /// <summary>
    /// Rewrites the name and object type of the row with user_dbid; the name is stored as given,
    /// without trimming.
    /// </summary>
    [MTAThread]
		public static void UpdateLdapObject( CyviViaDatabase database, USER_APM_DATA apmLdapData) 
		{
			database.ExecuteNonQueryP(@"update APM_POLICY_USERS 
                set USER_NAME = ?, OBJECT_TYPE = ? 
                where APM_POLICY_USERS_IDN = ?", 
				apmLdapData.szUserName, (int)apmLdapData.objectType, apmLdapData.user_dbid);
		}

    /// <summary>
    /// The task id is passed as a string parameter.
    /// </summary>
    [MTAThread]
    public static void DeleteTaskPolicy( CyviViaDatabase database, int taskId)
    {
			database.ExecuteNonQueryP( @"delete from TaskPolicy where LD_TASK_IDN = ?", taskId.ToString());
    }

    /// <summary>
    /// Stores the canonical name upper-cased; a null canonicalName throws before the update.
    /// </summary>
    [MTAThread]
    public static void SetLdapObjectCanonicalName( CyviViaDatabase database, int ldapObjectId, string canonicalName)
    {
      database.ExecuteNonQueryP(@"update APM_POLICY_USERS 
                set CANONICAL_NAME = ? 
                where APM_POLICY_USERS_IDN = ?", 
				canonicalName.ToUpper(), ldapObjectId);
    }

    /// <summary>
    /// Builds SQL text and doesn't execute it. The argument goes into both halves, either as a
    /// column expression that correlates with an outer query or as a literal id. The result unions
    /// console users mapped through ConsoleUserGroup and console users whose own scopes contain the
    /// computer or have ScopeType 1.
    /// </summary>
    [MTAThread]
    public static string ConsoleUsersWhoCanSeeComputer(string computer)
    {
      string query = string.Format(
        @"select distinct User_Idn ConsoleUser_Idn from ConsoleUserGroup Where Group_Idn in (
					select ConsoleUserScope.ConsoleUser_Idn
					from ScopeComputer, ConsoleUserScope, Scope 
					where ScopeComputer.Scope_Idn = ConsoleUserScope.Scope_Idn
						AND Scope.Scope_Idn = ScopeComputer.Scope_Idn
						AND Computer_Idn = {0}
					union
						select ConsoleUserScope.ConsoleUser_Idn
						from ConsoleUserScope, Scope
						where Scope.Scope_Idn = ConsoleUserScope.Scope_Idn
							AND Scope.ScopeType = 1
					)
					union
						select ConsoleUserScope.ConsoleUser_Idn
						from ScopeComputer, ConsoleUserScope, Scope
						where ScopeComputer.Scope_Idn = ConsoleUserScope.Scope_Idn
							AND Scope.Scope_Idn = ScopeComputer.Scope_Idn
							AND Computer_Idn = {1}
					union
						select ConsoleUserScope.ConsoleUser_Idn
						from ConsoleUserScope, Scope
						where Scope.Scope_Idn = ConsoleUserScope.Scope_Idn
							AND Scope.ScopeType = 1"
        , computer, computer);

      return query;
    }

    /// <summary>
    /// DISTINCT removes repeated rows when the user is linked to a target more than once. The
    /// DataTable goes into the static _table for FindNext.
    /// </summary>
    [MTAThread]
    public static bool FindFirstPolicyForUser( CyviViaDatabase database, int user_dbid, out CLIENT_POL_DATA polClientData)
    {
      _table.Get().Table = database.ExecuteDataTableP(@"select distinct APM_TG_POLICIES.POLICY_TG_TYPE, APM_TG_POLICIES.POLICY_TG_FREQUENCY,
                    APM_TG_POLICIES.POLICY_TG_INTERVAL, APM_POLICY_CFG.POLICY_NAME, 
                    APM_POLICY_CFG.POLICY_INFO, APM_POLICY_CFG.POLICY_CMD_LINE,
				    APM_TG_POLICIES.APM_TG_POLICIES_IDN, APM_POLICY_CFG.APM_POLICY_CFG_IDN

				from APM_TG_POLICIES, 
                    APM_POLICY_CFG, 
                    APM_POL_TG_USERS 

				where APM_POL_TG_USERS.APM_POLICY_USERS_IDN = ? 
                    and APM_POL_TG_USERS.APM_TG_POLICIES_IDN = APM_TG_POLICIES.APM_TG_POLICIES_IDN 
				    and APM_TG_POLICIES.APM_POLICY_CFG_IDN = APM_POLICY_CFG.APM_POLICY_CFG_IDN 

				order by APM_TG_POLICIES.APM_TG_POLICIES_IDN", user_dbid);

      return FindNext(out polClientData);
    }

    /// <summary>
    /// Returns true whenever a row was read, since FillClientPolDataFromRow's result isn't checked.
    /// It releases _table and returns false at the end.
    /// </summary>
    [MTAThread]
    public static bool FindNext(out CLIENT_POL_DATA polClientData)
    {
      polClientData = new CLIENT_POL_DATA();
      if ( _table.Get().IsEnd)
      {
        _table.Release();
        return false;
      }

      FillClientPolDataFromRow( _table.Get().GetNextRow(), ref polClientData);
      return true;
    }

    /// <summary>
    /// Releases the shared static cursor, ending any client-policy walk in progress on every
    /// instance.
    /// </summary>
    [MTAThread]
    public static void CloseFind()
    {
      _table.Release();
    }

    /// <summary>
    /// Targets of the machine are kept only if their CONSOLEUSER_IDN is among the console users who
    /// can see this machine; the id is inserted into the SQL as a literal.
    /// </summary>
    [MTAThread]
    public static bool FindFirstForMachine( CyviViaDatabase database, int obj_root_idn, out CLIENT_POL_DATA polClientData)
    {
      _table.Get().Table = database.ExecuteDataTableP(
						@"
							SELECT ATP.POLICY_TG_TYPE,
								ATP.POLICY_TG_FREQUENCY,
								ATP.POLICY_TG_INTERVAL,
								APC.POLICY_NAME, 
								APC.POLICY_INFO, 
								APC.POLICY_CMD_LINE,
								ATP.APM_TG_POLICIES_IDN, 
								APC.APM_POLICY_CFG_IDN
							
							FROM APM_TG_POLICIES ATP, 
								APM_POLICY_CFG APC, 
								APM_POL_TG_MACHS APTM 
							
							WHERE APTM.OBJECT_ROOT_IDN = ? 
								AND APTM.APM_TG_POLICIES_IDN = ATP.APM_TG_POLICIES_IDN 
								AND ATP.APM_POLICY_CFG_IDN = APC.APM_POLICY_CFG_IDN
								AND ATP.CONSOLEUSER_IDN IN (" + ConsoleUsersWhoCanSeeComputer(obj_root_idn.ToString()) + @")
							ORDER BY ATP.APM_TG_POLICIES_IDN", obj_root_idn);
      return FindNext( out polClientData);
    }


    /// <summary>
    /// Like FindFirstPolicyForUser, but limited to targets whose console user can see
    /// computer_dbid. It has no DISTINCT, so a user linked to a target more than once gets repeated
    /// rows.
    /// </summary>
    [MTAThread]
    public static bool FindFirstPolicyForUserWithComputerIdn( CyviViaDatabase database, int user_dbid, int computer_dbid, out CLIENT_POL_DATA polClientData)
    {
      _table.Get().Table = database.ExecuteDataTableP(@"SELECT APM_TG_POLICIES.POLICY_TG_TYPE,
					APM_TG_POLICIES.POLICY_TG_FREQUENCY, 
					APM_TG_POLICIES.POLICY_TG_INTERVAL, 
					APM_POLICY_CFG.POLICY_NAME, 
					APM_POLICY_CFG.POLICY_INFO, 
					APM_POLICY_CFG.POLICY_CMD_LINE,
					APM_TG_POLICIES.APM_TG_POLICIES_IDN, 
					APM_POLICY_CFG.APM_POLICY_CFG_IDN

				FROM APM_TG_POLICIES, 
					APM_POLICY_CFG, 
					APM_POL_TG_USERS

				WHERE APM_POL_TG_USERS.APM_POLICY_USERS_IDN = ? 
					AND APM_POL_TG_USERS.APM_TG_POLICIES_IDN = APM_TG_POLICIES.APM_TG_POLICIES_IDN 
					AND APM_TG_POLICIES.APM_POLICY_CFG_IDN = APM_POLICY_CFG.APM_POLICY_CFG_IDN 
					AND APM_TG_POLICIES.CONSOLEUSER_IDN IN (" + ConsoleUsersWhoCanSeeComputer(computer_dbid.ToString()) + @" )
				ORDER BY APM_TG_POLICIES.APM_TG_POLICIES_IDN", user_dbid);

      return FindNext(out polClientData);
    }

    #endregion APM Database Utility routines
  }
}

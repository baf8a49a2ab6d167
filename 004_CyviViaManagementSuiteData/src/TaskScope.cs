/*
 * Turns a task's or a user's scope into SQL that limits which computers a query may return. The
 * task constructor finds the scope user, which is a console user id set on the class if there is
 * one and otherwise the task's ScopeUser_Idn, and gets that user's scope ids from Scope2.
 * GetScopeComputerSubQuery wraps those ids in a ScopeComputer subquery, or returns an empty string
 * when the id list is null or empty, which means no restriction.
 */
using System;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class TaskScope
    {
        public static void EnableUseConsoleUserID(int userId)
        {
            _consoleUserId = userId;
        }

        public static void DisableUseConsoleUserID()
        {
            _consoleUserId = -1;
        }

        /// <summary>
        /// This is static and not thread-local, so a value above zero overrides the scope user of
        /// every TaskScope built afterwards until DisableUseConsoleUserID sets it back to -1.
        /// </summary>
        private static int _consoleUserId = -1;
        private int _taskScopeUserID;
        private CyviViaDatabase _database;

        private int TaskScopeUserID
        {
            get
            {
                if (_consoleUserId > 0)
                {
                    return _consoleUserId;
                }

                // Zero means not loaded yet, so a task whose ScopeUser_Idn comes back as zero is
                // queried again on each read.
                if (_taskScopeUserID == 0)
                {
                    string sql = "select ScopeUser_Idn from ld_task where ld_task_idn = ?";

                    _taskScopeUserID = DB.ExecuteScalarP(sql, TaskID);
                }

                return _taskScopeUserID;
            }
        }

        [ThreadStatic]
        private static int _cachedownerId;

        public CyviViaDatabase DB
        {
            get { return _database; }
            set { _database = value; }
        }

        public static int CachedOwnerId
        {
            get { return _cachedownerId; }
            set { _cachedownerId = value; }
        }
        private string userScope;
        public string UserScope { get { return userScope; } }
        private int _taskID;
        public int TaskID { get { return _taskID; } set { _taskID = value; } }
        public TaskScope(CyviViaDatabase database, int taskID)
        {
            // DB and TaskID must be set before TaskScopeUserID is read, because its lookup uses
            // both.
            this.DB = database;
            TaskID = taskID;
            userScope = Scope2.GetUserScopeIDs(TaskScopeUserID);
        }

        public TaskScope(int userIdn)
        {
            this.DB = DBCache.db;
            this.userScope = Scope2.GetUserScopeIDs(userIdn);
        }

        public string GetScopeComputerSubQuery()
        {
            string scopeSql = string.Empty;

            if (!HasAllScope)
            {
                scopeSql = String.Format("select COMPUTER_IDN from ScopeComputer where Scope_Idn in ({0})", UserScope);
            }

            return scopeSql;
        }

        public bool HasAllScope
        {
            get { return string.IsNullOrEmpty(UserScope); }
        }

        public string ScopeIdSet { get { return UserScope; } }

        public string ZoneIdSet { get { return String.Empty; } }
    }
}

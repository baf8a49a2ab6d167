using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Summary description for Machines.
	/// </summary>
	[ComVisible(true), Guid("87CB39C5-4986-4633-83AE-56E36A1E0F59"), ClassInterface(ClassInterfaceType.None)]
	public class TaskMachineResolution : ITaskMachineResolution
	{
        /// <summary>
        /// Execute the specified sql statement and translate the result into an array of resolved task machines.
        /// </summary>
        /// <param name="sql">SQL statement of the form: select applies.
        /// <para>
        ///     select distinct LTUD.APM_POLICY_USERS_IDN, LTUD.Computer_Idn from LD_LDAP_TARGETS LT
        /// </para>
        /// where the results are placed in the pseudo-table called LTUD.
        /// </param>
        /// <returns>Array of the resolved task machines</returns>
        protected ResolvedTaskMachine[] ResolveLDAPObjects(string sql)
        {
            // Passing null parameters makes the query run unparameterized, so the statement must
            // carry no "?" placeholders.
            return ResolveLDAPObjects(sql, null);
        }

        /// <summary>
        /// Execute the specified sql statement and translate the result into an array of resolved task machines.
        /// </summary>
        /// <param name="sql">SQL statement of the form: select applies.
        /// <para>
        ///     select distinct LTUD.APM_POLICY_USERS_IDN, LTUD.Computer_Idn from LD_LDAP_TARGETS LT
        /// </para>
        /// where the results are placed in the pseudo-table called LTUD.
        /// </param>
        /// <param name="parameters">Array of task id's to be passed as parameters to the sql query.</param>
        /// <returns>Array of the resolved task machines</returns>
        protected ResolvedTaskMachine[] ResolveLDAPObjects(string sql, object[] parameters)
        {
            try
            {
                DataTable table = new DataTable();

                if ( parameters == null )
                {
                    // With no parameters the statement text is sent as is.
                    table = DBCache.db.ExecuteDataTable(sql);
                }
                else
                {
                    table = DBCache.db.ExecuteDataTableP(sql, parameters);
                }

                // The result set must expose columns named APM_POLICY_USERS_IDN and Computer_Idn;
                // column order does not matter because they are read by name.
                return table.AsEnumerable().Select(row =>
                {
                    ResolvedTaskMachine machine = new ResolvedTaskMachine();
                    machine.apmPolicyUsersIdn = row.GetInt("APM_POLICY_USERS_IDN");
                    machine.computerIdn = row.GetInt("Computer_Idn");
                    return machine;
                }).ToArray();
            }
            catch ( Exception sqle )
            {
                RollingLog.Log(sqle.ToString());
                return new ResolvedTaskMachine[0];
            }
        }

        /// <summary>
        /// Get the WHERE clause that can be inserted into a group resolution SQL statement that will return only machines that are within the scope
        /// defined as part of the task security.
        /// </summary>
        /// <param name="taskId">id of the task that we're getting additional data for</param>
        /// <returns>where clause that we can use for restricting machines in a security restricted resolution.</returns>
        protected string GetScopeWhereClause(int taskId)
        {
            // An empty string means the task owner has all scope and no restriction is appended.
            string scopesql = string.Empty;

            TaskScope scope = new TaskScope(DBCache.db, taskId);
            string scopeComputerSql = scope.GetScopeComputerSubQuery();
            if (scopeComputerSql != string.Empty)
            {
                // The clause starts with "and" and refers to alias C, so it can only be appended
                // after an existing WHERE condition in a query that aliases the computer table as
                // C.
                scopesql = string.Format("and (C.Computer_Idn in ({0}))", scopeComputerSql);
            }

            return scopesql;
        }

        /// <summary>
        /// Has the specified machine already been resolved for the task.
        /// </summary>
        /// <param name="computerId">Computer</param>
        /// <param name="taskId">Task</param>
        /// <returns>true if the machine has been resolved (prior to resolution)</returns>
        public bool IsMachineResolved(int computerId, int taskId)
        {
            string sql = "select count(*) from LD_TASK_MACHINE where LD_TASK_IDN = ? and COMPUTER_IDN = ?";

            // The count is compared with zero, so duplicate LD_TASK_MACHINE rows for the pair
            // still read as one resolved machine.
            return DBCache.db.ExecuteScalarP(sql, taskId, computerId) != 0;
        }

        /// <summary>
        /// Resolve the LDAP users's associated with a given task, as long as the machine is not already associated with that user.
        /// </summary>
        public ResolvedTaskMachine[] ResolveLDAPUsers(int taskId)
        {
            // Get the scope sql to apply to the resolution.
            //
            string sql = "select distinct LT.APM_POLICY_USERS_IDN, C.Computer_Idn from LD_LDAP_TARGETS LT, Computer C, APM_POLICY_USERS APU where " +
                         "(APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN) and (APU.USER_NAME = C.PrimaryOwner) and (LT.LD_TASK_IDN = ?) and " +
                         "C.Computer_Idn not in (SELECT LDAP.Computer_IDN FROM LD_LDAP_TARGETS LDAP WHERE LDAP.LD_TASK_IDN = ? AND LDAP.APM_POLICY_USERS_IDN = " +
                         "APU.APM_POLICY_USERS_IDN AND LDAP.COMPUTER_IDN = C.COMPUTER_IDN) "
                         + this.GetScopeWhereClause(taskId);

            // The second branch matches users by e-mail address through LDAPUserAttr instead of by
            // primary owner; UNION removes pairs found both ways.
            sql += " union select distinct LT.APM_POLICY_USERS_IDN, C.Computer_Idn from LD_LDAP_TARGETS LT, Computer C, LDAPUserAttr ATTR, APM_POLICY_USERS APU where " +
                   "APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and APU.USER_NAME = ATTR.EmailAddr and ATTR.Computer_Idn = C.Computer_Idn and LT.LD_TASK_IDN = ? and " +
                   "C.Computer_Idn not in (SELECT LDAP.Computer_IDN FROM LD_LDAP_TARGETS LDAP WHERE LDAP.LD_TASK_IDN = ? AND LDAP.APM_POLICY_USERS_IDN = " +
                   "APU.APM_POLICY_USERS_IDN AND LDAP.COMPUTER_IDN = C.COMPUTER_IDN) "
                   + this.GetScopeWhereClause(taskId);

            // Four placeholders, two per branch, all bound to the same task id; adding a "?" to
            // either branch means growing this array in the same order.
            return this.ResolveLDAPObjects(sql, new object[] { taskId, taskId, taskId, taskId });
        }

        /// <summary>
        /// Resolve the LDAP machines associated with a given task, as long as the machine is not already associated with that object.
        /// </summary>
        /// <param name="taskId">Id of the task that the machine resolving is associated with.</param>
        /// <param name="useCanonicalNames">whether or not to use canonical names when resolving</param>
        /// <returns>Array of resolved machines</returns>
        public ResolvedTaskMachine[] ResolveLDAPMachines(int taskId, bool useCanonicalNames)
        {
            string sql = this.GetScopeWhereClause(taskId);
            string resolutionsql = string.Empty;

            if (useCanonicalNames)
            {
                resolutionsql = TasksSql.TaskMachineCanonicalNameResolutionFormat;
            }
            else
            {
                resolutionsql = TasksSql.TaskMachineResolutionFormat;
            }

            // The scope clause fills the {0} slot at the end of the format string, and both format
            // strings take exactly two task-id placeholders.
            return ResolveLDAPObjects(string.Format(resolutionsql, sql), new object[] { taskId, taskId });
        }

        /// <summary>
        /// Resolve the LDAP groups's associated with a given task, as long as the machine is not already associated with that group.
        /// </summary>
        public ResolvedTaskMachine[] ResolveLDAPGroups(int taskId)
        {
            ArrayList arrayList = new ArrayList();

            // Each group query is a two-branch UNION with two placeholders per branch, hence four
            // task ids; the scope clause is appended to both branches through {0}.
            string sql = String.Format(TasksSql.ResolveLDAPMachineGroups, this.GetScopeWhereClause(taskId));

            // Machine-group and user-group results are concatenated without removing duplicates,
            // so a computer reached both ways appears twice.
            ResolvedTaskMachine[] machines = this.ResolveLDAPObjects(sql, new object[] { taskId, taskId, taskId, taskId });
            if (machines != null && machines.Length > 0)
            {
                arrayList.AddRange(machines);
            }


            sql = String.Format(TasksSql.ResolveLDAPUserGroups, this.GetScopeWhereClause(taskId));

            machines = this.ResolveLDAPObjects(sql, new object[] { taskId, taskId, taskId, taskId });
            if (machines != null && machines.Length > 0)
            {
                arrayList.AddRange(machines);
            }

            // Always returns an array, empty rather than null, when neither query found anything.
            if ( arrayList.Count == 0 )
            {
                return new ResolvedTaskMachine[0];
            }
            else
            {
                return (ResolvedTaskMachine[]) arrayList.ToArray(typeof (ResolvedTaskMachine));
            }
        }

        /// <summary>
        /// Within a given database, check to see if the specified computer needs to be resolved as an LDAP machine.
        /// </summary>
        /// <param name="database">CyviVia database to have the machine resolved from</param>
        /// <param name="apmPolicyUsersIdns">APM policy users IDs that we resolved this LDAP machine from</param>
        /// <param name="computerIdn">Computer we're trying to resolve</param>
        /// <param name="taskId">Task id that we're trying to resolve machines to</param>
        internal bool ShouldMachineBeResolved( CyviViaDatabase database, int[] apmPolicyUsersIdns, int computerIdn, int taskId )
        {
            // Builds a comma-separated list, e.g. {3, 7, 12} becomes "3,7,12"; an empty array
            // gives an empty string.
            string apmPolicyUsersIdQuery = string.Empty;

            foreach (int apmPolicyUsersIdn in apmPolicyUsersIdns)
            {
                apmPolicyUsersIdQuery += apmPolicyUsersIdn.ToString() + ",";
            }
            apmPolicyUsersIdQuery = apmPolicyUsersIdQuery.TrimEnd(new char[] { ',' });
            
            // Check to see if the computer is targeted on a different policy object.
            string sql = String.Format("SELECT count(*) from LD_LDAP_TARGETS where COMPUTER_IDN = ? and LD_TASK_IDN = ? and APM_POLICY_USERS_IDN in ({0})", apmPolicyUsersIdQuery);
            // The list of integer ids is placed in an IN clause so every policy object is matched;
            // an empty list skips this check.
            if (apmPolicyUsersIdQuery.Length > 0 && database.ExecuteScalarP(sql, computerIdn, taskId) != 0)
            {
                return false;
            }

            sql = "select count(*) from LD_LDAP_TARGETS where LD_TASK_IDN = ?";
            // The task id is bound to the single placeholder.
            return database.ExecuteScalarP(sql, taskId) != 0;           
        }

        protected bool IsLdapObjectAlreadyTargeted(CyviViaDatabase database, int computerIdn, int taskId)
        {

            string sql = "SELECT COUNT(*) FROM LD_LDAP_TARGETS WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?";

            // Any row for the task and computer counts, whatever policy object it came from.
            return database.ExecuteScalarP(sql, taskId, computerIdn) > 0;
        }

        /// <summary>
        /// Copies the source type and id from the first row for the task and policy object; both
        /// outputs stay 0 when no row exists.
        /// </summary>
        internal void GetCurrentLdapObjectSourceInfo(CyviViaDatabase database, int taskId, int apmPolicyUsersIdn, out int sourceType, out int sourceIdn )
        {
            sourceType = 0;
            sourceIdn = 0;

            string sql = "SELECT LDAP_SOURCE_TYPE, LDAP_SOURCE_IDN from LD_LDAP_TARGETS where LD_TASK_IDN = ? and APM_POLICY_USERS_IDN = ?";

            object[] parameters = new object[] { taskId.ToString(), apmPolicyUsersIdn.ToString() };

            DataTable dataTable = database.ExecuteDataTableP(sql, parameters);

            if (dataTable == null || dataTable.Rows == null || dataTable.Rows.Count == 0)
            {
                return;
            }

            sourceType = dataTable.Rows[0].GetInt("LDAP_SOURCE_TYPE");
            sourceIdn = dataTable.Rows[0].GetInt("LDAP_SOURCE_IDN");
        }

        /// <summary>
        /// Resolve the specified machine within the context of the specified task.
        /// </summary>
        /// <param name="database">CyviVia database to have the machine resolved into</param>
        /// <param name="apmPolicyUsersIdn">APM policy users that the machine is coming from</param>
        /// <param name="computerIdn">Computer to be resolved</param>
        /// <param name="taskId">Task that the machine we're resolving is a part of (previously resolved)</param>
        /// <returns>true if the machine insert was successful</returns>
        public bool InsertResolvedMachine(CyviViaDatabase database, int apmPolicyUsersIdn, int computerIdn, int taskId)
        {
            // A computer already targeted by the task under any policy object is reported as
            // success without any change.
            if ( IsLdapObjectAlreadyTargeted( database, computerIdn, taskId) )
            {
                // We're already targeting this ldap object, don't alter it.
                return true;
            }

            // One of the reasons to resolve a machine so many times is because we're slowly updating the place holders in the LD_LDAP_TARGETS table.
            if ( database.ExecuteScalarP("SELECT count(*) from LD_LDAP_TARGETS where COMPUTER_IDN is null and LD_TASK_IDN = ? and APM_POLICY_USERS_IDN = ? and LDAP_SOURCE_TYPE <> 4", taskId, apmPolicyUsersIdn) == 0 )
            {
                // Preset to 0 so a policy object with no existing row is inserted with source type
                // and id 0.
                int curSourceType = 0;
                int curSourceIdn = 0;

                // The new row inherits the source of an existing row for the same task and policy
                // object so all its rows report the same origin.
                GetCurrentLdapObjectSourceInfo(database, taskId, apmPolicyUsersIdn, out curSourceType, out curSourceIdn);


                // Ok, we should have some machine to update now.
                string sql = "INSERT INTO LD_LDAP_TARGETS (APM_POLICY_USERS_IDN, LD_TASK_IDN, COMPUTER_IDN, LDAP_SOURCE_TYPE, LDAP_SOURCE_IDN) VALUES (?, ?, ?, ?, ?)";

                database.ExecuteNonQueryP(sql, new object[] { apmPolicyUsersIdn.ToString(), taskId.ToString(), computerIdn.ToString(), curSourceType.ToString(), curSourceIdn.ToString() });
            }
            else
            {
                // Update the place holder.
                string sql = "UPDATE LD_LDAP_TARGETS SET COMPUTER_IDN = ? where (LD_TASK_IDN = ?) and (APM_POLICY_USERS_IDN = ?) and (COMPUTER_IDN is null)";

                // Fills every null placeholder for the pair, including any with source type 4 if
                // the count above found others.
                database.ExecuteNonQueryP(sql, computerIdn, taskId, apmPolicyUsersIdn);

            }
            return true;
        }
        /// <summary>
        /// Resolve the specified machine within the context of the specified task.
        /// </summary>
        /// <param name="apmPolicyUsersIdn">APM policy users that the machine is coming from</param>
        /// <param name="computerIdn">Computer to be resolved</param>
        /// <param name="taskId">Task that the machine we're resolving is a part of (previously resolved)</param>
        /// <returns>true if the machine insert was successful</returns>
        public bool InsertResolvedMachine(int apmPolicyUsersIdn, int computerIdn, int taskId)
        {
            try
            {
                // Any exception is turned into false, so callers only learn that the insert
                // failed, not why.
                return InsertResolvedMachine(DBCache.db, apmPolicyUsersIdn, computerIdn, taskId);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Remove LDAP machines that are no longer needed to resolve the task, since the computer object they reference is currently resolved.
        /// </summary>
        /// <param name="taskId">task that's currently being operated on</param>
        /// <param name="useCanonicalNames">check to see if orphans exist, based on canonical names</param>
        /// <returns>true if the machine cleanup completes successfully.</returns>
        public bool CleanupOrphanedLDAPTaskMachines(int taskId, bool useCanonicalNames)
        {
            // Returns false on any exception; rows processed before the failure stay changed
            // because no transaction wraps the loop.
            try
            {
                // Get the list of machines whose ldap group/user are orphaned from the task.
                //
                string sql = string.Empty;
                if (useCanonicalNames)
                {
                    sql = TasksSql.TaskMachineOrphansSqlWithCanonicalNames;
                }
                else
                {
                    sql = TasksSql.TaskMachineOrphansSql;
                }

                // Values bind positionally to the orphan query: task id, two MAC_STATUS values,
                // two MAC_RETCODE values, one SOURCE_TYPE value, then the task id again. Their
                // order must follow the placeholders in both orphan statements.
                object[] parameters = new object[] { taskId, 0,
                                                    4, 
                                                    0, 
                                                    1001,
                                                    5,
                                                    taskId };

                DataTable resolveLDAPMachinesTable = DBCache.db.ExecuteDataTableP(sql, parameters);

                TaskApi taskApi = new TaskApi();

                foreach ( DataRow row in resolveLDAPMachinesTable.Rows )
                {

                    // If we have more the one task target for this (user , computer) combination, just remove the duplicate ldap entry.
                    //
                    int computerIdn = row.GetInt("Computer_Idn");
                    int apmPolicyUsersIdn = row.GetInt("APM_POLICY_USERS_IDN");
                    // With more than one target row, the orphan row is deleted; with only one, it
                    // is kept as a placeholder with a null computer so the policy object stays on
                    // the task and can be resolved again.
                    sql = "select count(*) from LD_LDAP_TARGETS where LD_TASK_IDN = ? and APM_POLICY_USERS_IDN = ?";
                    if ( DBCache.db.ExecuteScalarP(sql, new object[] { taskId, apmPolicyUsersIdn }) > 1 )
                    {
                        sql = "delete from LD_LDAP_TARGETS where LD_TASK_IDN = ? and APM_POLICY_USERS_IDN = ? and COMPUTER_IDN = ?";
                        DBCache.db.ExecuteNonQueryP(sql, new object[] { taskId, apmPolicyUsersIdn, computerIdn });
                    }
                    else
                    {
                        sql = "update LD_LDAP_TARGETS set COMPUTER_IDN = null where LD_TASK_IDN = ? and APM_POLICY_USERS_IDN = ?";
                        DBCache.db.ExecuteNonQueryP(sql, new object[] { taskId, apmPolicyUsersIdn });
                    }

                    // The machine is removed from the task in both branches, after its LDAP target
                    // row is dealt with.
                    taskApi.RemoveMachineFromTaskWithObjid(taskId, computerIdn);
                }


                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool InsertStatusOnlyTaskMachine(int computerIdn, int taskId)
        {
            try
            {
                // Adds a single computer with fixed source and flag values; any exception becomes
                // false.
                TaskMachine.AddComputersToTask(DBCache.db, taskId, new int[] { computerIdn }, 5, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool InsertStatusOnlyTaskMachines(int[] computerIdns, int taskId)
        {
            try
            {
                TaskMachine.AddComputersToTask2(taskId, computerIdns);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a comma or semicolon separated distinguished name into domain plus path, reversing
        /// the path parts. For example "CN=PC1,OU=Sales,DC=corp,DC=local" gives
        /// "corp.local/Sales/PC1".
        /// </summary>
        public static string ConvertNameToCanonical(string name)
        {
            char[] delim = { ',', ';' };
            string[] names = name.Split(delim);
            string canonicalName = "";
            string domain = "";

            foreach ( string part in names )
            {
                string cleanName = part.Trim();
                // Empty pieces from doubled or trailing separators are skipped.
                if ( cleanName.Length == 0 )
                {
                    continue;
                }

                string separator = "/";
                string[] values = cleanName.Split(new char[] { '=' });
                // A piece with no "=" or more than one "=" is kept whole, key included.
                if (values.Length == 2)
                {
                    string partKey = values[0];
                    string partValue = values[1];

                    // What we want to do in this case is figure out the domain 
                    // the AD object resides in, and hand that back out as the domain part.
                    if (partKey.ToLower() == "dc")
                    {
                        // DC parts are joined with dots in the order they appear and go to the
                        // front of the result, not into the path.
                        if (domain.Length > 0)
                        {
                            domain += ".";
                        }
                        domain += partValue;
                        continue;
                    }
                    else
                    {
                        cleanName = partValue;
                    }
                }

                // Prepending reverses the order, so the last non-DC part comes first after the
                // domain.
                canonicalName = separator + cleanName + canonicalName;
            }

            // A name with no DC parts yields a result that starts with "/".
            return domain + canonicalName;
        }

        public bool ResolveCanonicalNamesForMachines( int taskid ) 
        {
            try
            {
                string sql = TasksSql.UnresolvedLDAPCanonicalNames;
                // The object type value 1 selects which policy objects get canonical names filled
                // in; only those whose canonical name is still null are returned.
                int canonicalName = 1;
                object[] parameters = new object[] { taskid.ToString(), canonicalName.ToString() };
                DataTable resolvedTable = DBCache.db.ExecuteDataTableP(sql, parameters);


                if (resolvedTable != null && resolvedTable.Rows != null && resolvedTable.Rows.Count > 0)
                {
                    foreach ( DataRow row in resolvedTable.Rows )
                    {
                        int apmPolicyUsersIdn = row.GetInt("APM_POLICY_USERS_IDN");
                        string name = row.GetString("USER_NAME");

                        // The result is stored without upper-casing, unlike the computer-side
                        // canonical names.
                        APMAPI.SetLdapObjectCanonicalName(DBCache.db, apmPolicyUsersIdn, ConvertNameToCanonical(name));

                    }

                }

                return true;
            }
            catch ( Exception e )
            {
                RollingLog.Log("Exception resolve canonical names for LDAP machines : " + e.ToString());
                return false;
            }
        }

        public bool ResolveCanonicalNamesForAllComputers()
        {
            try
            {
                RollingLog.Log("Resovling canonical LDAP location for the Computer table.");

                // Stale rows are deleted first so that the insert that follows recreates them from
                // the current location and device name.
                RemoveChangedCanonicalNamesForComputers();

                InsertMissingCanonicalNamesForComputers();

                RollingLog.Log("Resolution of canonical LDAP location for the computer table is complete.");

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("Exception resolving canonical names for Computer table.");
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        private void RemoveChangedCanonicalNamesForComputers()
        {
            string sql = TasksSql.DeleteChangedComputerCanonicalNames;

            DBCache.db.ExecuteNonQuery(sql);
        }

        private void InsertMissingCanonicalNamesForComputers()
        {
            string sql = string.Empty;

            // The Oracle statement supplies an explicit 0 id column and trims with RTRIM, unlike
            // the SQL Server statement.
            if (DBCache.db.IsOracle)
            {
                sql = TasksSql.Oracle.InsertMissingComputerCanonicalNames;
            }
            else
            {
                sql = TasksSql.SqlServer.InsertMissingComputerCanonicalNames;
            }

            DBCache.db.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Make sure that all canonical names in the system are upper case and trimmed.
        /// </summary>
        public bool UpgradeCanonicalNamesToUpperCase()
        {
            try
            {
                RollingLog.Log("Upgrading policy user canonical names to upper case.");

                String sql = TasksSql.UpgadePolicyUserCanonicalNames;

                DBCache.db.ExecuteNonQuery(sql);

                RollingLog.Log("Upgrading policy user canonical names is complete.");
                return true;
            }
            catch ( Exception e )
            {
                RollingLog.Log("Exception upgrading policy user canonical names.");
                RollingLog.Log(e.ToString());
                return false;
            }


        }
    }
}

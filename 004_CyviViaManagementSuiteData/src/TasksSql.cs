/*
 * Holds the SQL text used for task machine resolution, canonical name upkeep and task machine
 * status updates. Each '?' is a positional placeholder bound in order from the arguments passed to
 * ExecuteScalarP, ExecuteDataTableP or ExecuteNonQueryP, so the number and order of arguments must
 * match the text. A {0} slot receives the scope clause from GetScopeWhereClause through
 * string.Format and stays empty when the task has all scope. The fields are public, static and
 * writable.
 */
namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Summary description for TasksSql.
	/// </summary>
	public class TasksSql
	{
        /// <summary>
        /// At task setup we insert place holders into the LD_LDAP_TARGETS table.  This select statement
        /// finds unresolved LDAP OUs so we can make an LDAP call and populate the canonical name.
        /// </summary>
        public static string UnresolvedLDAPCanonicalNames =
            "select A.APM_POLICY_USERS_IDN, A.USER_NAME from LD_LDAP_TARGETS L, APM_POLICY_USERS A where L.LD_TASK_IDN = ? and " +
            "L.APM_POLICY_USERS_IDN = A.APM_POLICY_USERS_IDN and A.OBJECT_TYPE = ? and A.CANONICAL_NAME is null";

        /// <summary>
        /// Resolve LDAP groups into a list of machines.
        /// </summary>
        public static string ResolveLDAPMachineGroups = "select distinct C.Computer_Idn, LT.APM_POLICY_USERS_IDN from APM_POLICY_USERS APU " +
                    "inner join LD_LDAP_TARGETS LT on APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and APU.OBJECT_TYPE=2 and LT.LD_TASK_IDN= ? " +
                    "join LDAPMachineGroups C on C.Name = APU.USER_NAME where " +
                    "C.Computer_Idn not in (select LT2.COMPUTER_IDN from LD_LDAP_TARGETS LT2" +
                        "    inner join APM_POLICY_USERS APU2 on LT2.APM_POLICY_USERS_IDN = APU2.APM_POLICY_USERS_IDN and APU2.OBJECT_TYPE=2" +
                        "    and LT2.LD_TASK_IDN = ? and LT2.COMPUTER_IDN is not null) {0} " +
                    "union " +
                    "select distinct C.Computer_Idn, APU.APM_POLICY_USERS_IDN from APM_POLICY_USERS APU " +
                    "inner join LD_LDAP_TARGETS LT on APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and APU.OBJECT_TYPE=2 and LT.LD_TASK_IDN= ? " +
                    "join LDAPOUGroupLookup ol on APU.USER_NAME = ol.Name join LDAPGroups g on g.LDAPGroups_Idn = ol.LDAPGroups_Idn join LDAPMachineGroups C on C.Name = g.Name " +
                    "where C.Computer_Idn not in (select LT2.COMPUTER_IDN from LD_LDAP_TARGETS LT2" +
                        "    inner join APM_POLICY_USERS APU2 on LT2.APM_POLICY_USERS_IDN = APU2.APM_POLICY_USERS_IDN and APU2.OBJECT_TYPE=2 " +
                        "    and LT2.LD_TASK_IDN = ? and LT2.COMPUTER_IDN is not null) {0}";

        /// <summary>
        /// Resolve LDAP groups into a list of machines.
        /// </summary>
        public static string ResolveLDAPUserGroups = "select distinct C.Computer_Idn, LT.APM_POLICY_USERS_IDN from APM_POLICY_USERS APU " +
                    "inner join LD_LDAP_TARGETS LT on APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and APU.OBJECT_TYPE=2 and LT.LD_TASK_IDN= ? " +
                    "join LDAPUserGroups C on C.Name = APU.USER_NAME where " +
                    "C.Computer_Idn not in (select LT2.COMPUTER_IDN from LD_LDAP_TARGETS LT2" +
                        "    inner join APM_POLICY_USERS APU2 on LT2.APM_POLICY_USERS_IDN = APU2.APM_POLICY_USERS_IDN and APU2.OBJECT_TYPE=2" +
                        "    and LT2.LD_TASK_IDN = ? and LT2.COMPUTER_IDN is not null) {0} " +
                    "union " +
                    "select distinct C.Computer_Idn, APU.APM_POLICY_USERS_IDN from APM_POLICY_USERS APU " +
                    "inner join LD_LDAP_TARGETS LT on APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and APU.OBJECT_TYPE=2 and LT.LD_TASK_IDN= ? " +
                    "join LDAPOUGroupLookup ol on APU.USER_NAME = ol.Name join LDAPGroups g on g.LDAPGroups_Idn = ol.LDAPGroups_Idn join LDAPUserGroups C on C.Name = g.Name " +
                    "where C.Computer_Idn not in (select LT2.COMPUTER_IDN from LD_LDAP_TARGETS LT2" +
                        "    inner join APM_POLICY_USERS APU2 on LT2.APM_POLICY_USERS_IDN = APU2.APM_POLICY_USERS_IDN and APU2.OBJECT_TYPE=2 " +
                        "    and LT2.LD_TASK_IDN = ? and LT2.COMPUTER_IDN is not null) {0}";

        /// <summary>
        /// Removes mapping rows whose stored location or device name no longer equals the Computer
        /// row. InsertMissingComputerCanonicalNames only adds computers that have no mapping row,
        /// so this delete runs first and lets those computers be rebuilt with a fresh name. A row
        /// is not deleted if its computer is gone from Computer or if either compared value is
        /// NULL.
        /// </summary>
        public static string DeleteChangedComputerCanonicalNames = "delete from APM_POLICY_MACH_NAMES where " +
            "APM_POLICY_MACH_NAMES_IDN in (select A.APM_POLICY_MACH_NAMES_IDN from APM_POLICY_MACH_NAMES A, Computer C " +
            "where A.COMPUTER_IDN = C.COMPUTER_IDN and (A.COMPUTERLOCATION <> C.COMPUTERLOCATION or A.DEVICENAME <> C.DEVICENAME))";

        public class Oracle
        {
            /// <summary>
            /// The insert has no column list, so the selected columns must follow the table's
            /// column order, with the key given as the literal 0. Both parts are right-trimmed
            /// before they are joined and upper-cased, so location 'Sales/East  ' and device 'pc01'
            /// give 'SALES/EAST/PC01'.
            /// </summary>
            public static string InsertMissingComputerCanonicalNames = "insert into APM_POLICY_MACH_NAMES select 0 as APM_POLICY_MACH_NAMES_IDN, COMPUTER_IDN, COMPUTERLOCATION, DEVICENAME, " +
                                                                    "UPPER(RTRIM(COMPUTERLOCATION) || '/' || RTRIM(DEVICENAME)) as CANONICAL_NAME from Computer where "+
                                                                    "COMPUTER_IDN not in (select COMPUTER_IDN from APM_POLICY_MACH_NAMES)";
        }

        public class SqlServer
        {
            /// <summary>
            /// Supplies four columns and leaves out the key. The parts are joined with + and not
            /// trimmed, so 'Sales/East  ' and 'pc01' give 'SALES/EAST  /PC01'.
            /// </summary>
            public static string InsertMissingComputerCanonicalNames = "insert into APM_POLICY_MACH_NAMES select COMPUTER_IDN, COMPUTERLOCATION, DEVICENAME, " +
                                                                    "UPPER(COMPUTERLOCATION + '/' + DEVICENAME) as CANONICAL_NAME from Computer where "+
                                                                    "COMPUTER_IDN not in (select COMPUTER_IDN from APM_POLICY_MACH_NAMES)";
        }
        /// <summary>
        /// There is no WHERE clause, so every policy user row is rewritten. NULL names stay NULL,
        /// and running the statement again changes nothing.
        /// </summary>
        public static string UpgadePolicyUserCanonicalNames = "update APM_POLICY_USERS set CANONICAL_NAME = UPPER(RTRIM(CANONICAL_NAME))";
        
        /// <summary>
        /// Pairs each LDAP target of a task with computers whose ldapLocation equals the policy
        /// user's USER_NAME. Both placeholders take the task id. The NOT IN subquery returns the
        /// outer computer id only when a target row already links this policy user and computer for
        /// the task, so it works like NOT EXISTS and drops pairs that are already resolved.
        /// </summary>
        public static string TaskMachineResolutionFormat = "select distinct LT.APM_POLICY_USERS_IDN, C.Computer_Idn from LD_LDAP_TARGETS LT, Computer C, APM_POLICY_USERS APU where " +
                                                            "APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and LT.LD_TASK_IDN = ? and APU.USER_NAME = C.ldapLocation and " +
                                                            "C.Computer_Idn not in (SELECT C.Computer_Idn FROM LD_LDAP_TARGETS LDAP " +
                                                            "WHERE LDAP.LD_TASK_IDN = ? AND LDAP.APM_POLICY_USERS_IDN = APU.APM_POLICY_USERS_IDN " +
                                                            "AND LDAP.COMPUTER_IDN = C.COMPUTER_IDN) {0}";
        /// <summary>
        /// Matches a policy user's CANONICAL_NAME to a computer's stored name in
        /// APM_POLICY_MACH_NAMES. The count subquery must be 0, which drops pairs the task already
        /// targets. Both placeholders take the task id.
        /// </summary>
        public static string TaskMachineCanonicalNameResolutionFormat = "select distinct LT.APM_POLICY_USERS_IDN, C.COMPUTER_IDN from LD_LDAP_TARGETS LT, APM_POLICY_USERS APU, " +
                    "APM_POLICY_MACH_NAMES APMN, Computer c where " +
                    "APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and " +
                    "APMN.CANONICAL_NAME = APU.CANONICAL_NAME and " +
                    "c.Computer_Idn = APMN.COMPUTER_IDN and " +
                    "LT.LD_TASK_IDN = ? and 0 = (select COUNT(LD_TASK_IDN) from LD_LDAP_TARGETS ldap where " +
                    "LDAP.LD_TASK_IDN = ? and LDAP.APM_POLICY_USERS_IDN = APU.APM_POLICY_USERS_IDN and " +
                    "LDAP.COMPUTER_IDN = C.Computer_Idn) and (APU.USER_NAME = c.ComputerLocation or APU.CANONICAL_NAME = APMN.CANONICAL_NAME) {0}";

        /// <summary>
        /// The new time is bound first and the task id second.
        /// </summary>
        public static string SetLastRestartTimeForTask = "update LD_TASK set LAST_RESCHEDULE_TIMET = ? where LD_TASK_IDN = ?";

        /// <summary>
        /// Seven placeholders, in order: task id, two MAC_STATUS values, two MAC_RETCODE values,
        /// one SOURCE_TYPE value, task id. CleanupOrphanedLDAPTaskMachines passes taskId, 0, 4, 0,
        /// 1001, 5, taskId. A target row counts as an orphan unless its computer is a task machine
        /// with a status or return code outside those pairs, a source type other than 5, or a user
        /// name matching ldapLocation or PrimaryOwner. A machine with status 0, return code 1001
        /// and source type 5 whose names no longer match is therefore returned. Rows with a NULL
        /// Computer_Idn never satisfy NOT IN and are not returned.
        /// </summary>
        public static string TaskMachineOrphansSql = "select APM_POLICY_USERS_IDN, Computer_Idn from LD_LDAP_TARGETS where LD_TASK_IDN = ? " +
                                                "and Computer_Idn not in ( select C.Computer_Idn from LD_TASK_MACHINE TM, LD_LDAP_TARGETS LT, Computer C (nolock), " +
                                                "APM_POLICY_USERS APU " +
                                                " where TM.COMPUTER_IDN = LT.COMPUTER_IDN and " +
                                                "TM.LD_TASK_IDN = LT.LD_TASK_IDN and " +
                                                "TM.COMPUTER_IDN = C.COMPUTER_IDN and " +
                                                "APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and " +
                                                "((TM.MAC_STATUS <> ? AND TM.MAC_STATUS <> ?) OR (TM.MAC_RETCODE <> ? AND TM.MAC_RETCODE <> ?) or TM.SOURCE_TYPE <> ? " +
                                                    "or APU.USER_NAME = C.ldapLocation or APU.USER_NAME = C.PrimaryOwner) " +
                                                "and LT.LD_TASK_IDN = ?)";

        /// <summary>
        /// Uses the same seven placeholders as TaskMachineOrphansSql, and a matching canonical name
        /// is one more way for a target to be kept. The inner query joins APM_POLICY_MACH_NAMES, so
        /// a task machine with no mapping row is never kept.
        /// </summary>
        public static string TaskMachineOrphansSqlWithCanonicalNames = "select APM_POLICY_USERS_IDN, Computer_Idn from LD_LDAP_TARGETS where LD_TASK_IDN = ? " +
                                                "and Computer_Idn not in ( select C.Computer_Idn from LD_TASK_MACHINE TM, LD_LDAP_TARGETS LT, Computer C (nolock), " +
                                                "APM_POLICY_MACH_NAMES APMN, APM_POLICY_USERS APU " +
                                                " where TM.COMPUTER_IDN = LT.COMPUTER_IDN and " +
                                                "TM.LD_TASK_IDN = LT.LD_TASK_IDN and " +
                                                "TM.COMPUTER_IDN = C.COMPUTER_IDN and " +
                                                "C.COMPUTER_IDN = APMN.COMPUTER_IDN and " +
                                                "APU.APM_POLICY_USERS_IDN = LT.APM_POLICY_USERS_IDN and " +
                                                "((TM.MAC_STATUS <> ? AND TM.MAC_STATUS <> ?) OR (TM.MAC_RETCODE <> ? AND TM.MAC_RETCODE <> ?) or TM.SOURCE_TYPE <> ? " +
                                                    "or APU.USER_NAME = C.ldapLocation or APU.USER_NAME = C.PrimaryOwner or APU.CANONICAL_NAME = APMN.CANONICAL_NAME) " +
                                                " and LT.LD_TASK_IDN = ?)";
		
        public class TaskMachineSql
        {
            /// <summary>
            /// The clause is wrapped in parentheses so it can follow IN. Its four placeholders are
            /// a source type, the task id, the same source type again and the task id. It yields
            /// computers added by any other source, plus those added by that source that still have
            /// an LDAP target row for the task.
            /// </summary>
            public static string TargetedComputerClause = "(select computer_Idn from LD_TASK_MACHINE where Source_Type <> ? " +
                "and LD_TASK_IDN = ? union select M.computer_Idn from LD_TASK_MACHINE M, LD_LDAP_TARGETS L where M.Source_Type = ? " +
                "and M.LD_TASK_IDN = ? and M.LD_TASK_IDN = L.LD_TASK_IDN and M.COMPUTER_IDN = L.COMPUTER_IDN)";

            /// <summary>
            /// Seven placeholders: the new status, the task id, the status to match, then the four
            /// of TargetedComputerClause. Only machines currently in that status change, and their
            /// return code message is cleared.
            /// </summary>
            public static string UpdateWaitingMachineStatus = "update LD_TASK_MACHINE set MAC_STATUS = ?, RETCODE_MESSAGE = '' where LD_TASK_IDN = ? and MAC_STATUS = ? and COMPUTER_IDN in " + TargetedComputerClause;
            /// <summary>
            /// Six placeholders: the new status, the task id, then the four of
            /// TargetedComputerClause. Every targeted machine changes, whatever its current status.
            /// </summary>
            public static string UpdateAllMachineStatus = "update LD_TASK_MACHINE set MAC_STATUS = ? where LD_TASK_IDN = ? and COMPUTER_IDN in " + TargetedComputerClause;
        }
    }
}

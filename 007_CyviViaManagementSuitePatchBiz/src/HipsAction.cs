/*
 * Thin static wrappers that run SecurityAction's purge and query routines restricted to HIPS
 * actions. Each method forwards its arguments unchanged and adds TYPE_FILTER, a condition
 * excluding action codes 102, 103, 129 and 130. Only the two single-argument Purge overloads also
 * pass NAME_OF_TYPE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class HipsAction : SecurityAction
    {
        private const string NAME_OF_TYPE = "HIPS Actions";
        // Do not include monitor run session stuff in types or in the fetching functions
        public const string TYPE_FILTER = "(ActionCode != 102 AND ActionCode != 103 AND ActionCode != 129 AND ActionCode != 130)"; // to get only HIPS actions

        // This is to get only actions that occurred within a monitor run session
        public const string TYPE_ACTIONS_APP_STATISTICS = "(100, 104, 105, 106, 108, 109, 110, 111," +
            "113, 114, 126, 127, 132, 133)";

        public static void Purge(int computer_idn)
        {
            SecurityAction.Purge(NAME_OF_TYPE, computer_idn, TYPE_FILTER);
        }

        /// <summary>
        /// Unlike Purge(int), this overload passes no type name, only the computer, the cut-off
        /// date and the filter.
        /// </summary>
        public static void Purge(int computer_idn, DateTime cutOffDate)
        {
            SecurityAction.Purge(computer_idn, cutOffDate, TYPE_FILTER);
        }

        public static void PurgeAll()
        {
            SecurityAction.PurgeAll(TYPE_FILTER);
        }



        public static void Purge(DateTime cutOffDate)
        {
            SecurityAction.Purge(NAME_OF_TYPE, cutOffDate, TYPE_FILTER);
        }

        public static bool PurgeDateRange(DateTime startDate, DateTime endDate)
        {
            return SecurityAction.PurgeDateRange(startDate, endDate, TYPE_FILTER);
        }



        public static List<SecurityAction> GetApplications(string scopeList, ScopeApplier.ApplyScope scopeApplier)
        {
            return SecurityAction.GetApplications(scopeList, scopeApplier, TYPE_FILTER);
        }

        public static List<SecurityAction> GetActionCounts(string scopeList, ScopeApplier.ApplyScope scopeApplier)
        {
            return SecurityAction.GetActionCounts(scopeList, scopeApplier, TYPE_FILTER);
        }



        public static DataTable GetActionsForApplicationDataTable(string hash, bool orderByComputerThenActionCode, string scopeList, DateTime startDate, DateTime endDate)
        {
            return SecurityAction.GetActionsForApplicationDataTable(hash, orderByComputerThenActionCode, scopeList, TYPE_FILTER, startDate, endDate);
        }

        public static DataTable GetActionsForActionTypeDataTable(SecurityActionCode actionCode, SecurityActionType actionType, string scopeList, DateTime startDate, DateTime endDate)
        {
            return SecurityAction.GetActionsForActionTypeDataTable(actionCode, actionType, scopeList, TYPE_FILTER, startDate, endDate);
        }

        public static List<SecurityAction> GetActionRecords(int computer_idn, DateTime startDate, DateTime endDate,
            bool onlyGetLastActionRecord)
        {
            return SecurityAction.GetActionRecords(computer_idn, TYPE_FILTER, startDate, endDate, onlyGetLastActionRecord);
        }
    }
}

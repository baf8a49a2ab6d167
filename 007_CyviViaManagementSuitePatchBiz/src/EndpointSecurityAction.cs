/*
 * Narrows the generic SecurityAction purge and query helpers to endpoint security actions, meaning
 * records whose ActionCode is ExecutionBlocked or RunOnceExecutedWithScanFailures. Each public
 * static method forwards its arguments unchanged to the matching SecurityAction method and adds
 * TYPE_FILTER, and some overloads also add NAME_OF_TYPE. The class keeps no state beyond these two
 * values, and no call order is required.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;
using System.Data;
using System.Data.Common;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class EndpointSecurityAction : SecurityAction
    {
        /// <summary>
        /// Label passed only to Purge(int) and Purge(DateTime); the per-computer cutoff purge,
        /// PurgeAll and PurgeDateRange send the filter alone.
        /// </summary>
        private const string NAME_OF_TYPE = "Endpoint Security Actions";

        public static void Purge(int computer_idn)
        {
            SecurityAction.Purge(NAME_OF_TYPE, computer_idn, TYPE_FILTER);
        }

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
            // Returns whatever result SecurityAction.PurgeDateRange reports for the filtered
            // range.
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

        public static List<SecurityAction> GetActionRecords(int computer_idn, DateTime startDate, DateTime endDate, bool onlyGetLastActionRecord)
        {
            return SecurityAction.GetActionRecords(computer_idn, TYPE_FILTER, startDate, endDate, onlyGetLastActionRecord);
        }

        /// <summary>
        /// Built from the two enum values cast to int, giving a text condition of the form
        /// (ActionCode = a OR ActionCode = b). Every method in the class passes this same text, so
        /// changing it changes which records all of them purge or return.
        /// </summary>
        public static string TYPE_FILTER = string.Format("(ActionCode = {0} OR ActionCode = {1})", (int)SecurityActionCode.ExecutionBlocked, (int)SecurityActionCode.RunOnceExecutedWithScanFailures);
    }
}

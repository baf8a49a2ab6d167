/*
 * Holds one row of the RunStatus table in memory, with its ID, state, result code and timestamps,
 * and writes the state and code back with Save. Save updates the row whose RunStatus_Idn equals ID
 * and stamps LastUpdated with the database server's clock, using sysdate on Oracle and getdate()
 * otherwise. A missing ID or any exception is logged and returns false.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class RunStatus
    {
        public enum RunStatusState
        {
            RS_Requesting,
            RS_Running,
            RS_Failed,
            RS_Terminated,
            RS_TerminatedNoRV,
            RS_TimedOutWaiting
        }

        /// <summary>
        /// Stays -1 until set, and Save refuses any ID of zero or below.
        /// </summary>
        public int ID = -1;
        public RunStatusState State;
        public DateTime LastUpdated = DateTime.MinValue;
        public DateTime Created = DateTime.MinValue; // calculated/estimated cause we always get IDN instead of RunID
        public DateTime DatabaseTime = DateTime.MinValue;
        public int Code;

        /// <summary>
        /// With both times still at DateTime.MinValue this is zero, and it is negative when
        /// LastUpdated is later than DatabaseTime.
        /// </summary>
        public TimeSpan TimeSinceLastUpdate
        {
            get
            {
                try
                {
                    return DatabaseTime - LastUpdated;
                }
                catch
                {
                    return new TimeSpan();
                }
            }
        }

        public RunStatus(int id, RunStatusState state, int code)
        {
            this.ID = id;
            this.State = state;
            this.Code = code;
        }

        public bool Save()
        {
            try
            {
                if (this.ID <= 0)
                {
                    RollingLog.Log("RunStatus.Save: ID not set.  Failing.");
                    return false;
                }

                CyviViaDatabase ldd = DBCache.db;
                ArrayList parameters = new ArrayList();
                // The order must match the placeholders: State and Code for the SET clause, then
                // ID for the WHERE clause; State is stored as its enum number, so RS_Failed is 2.
                parameters.Add((int)State);
                parameters.Add(Code);
                parameters.Add(ID);

                string now = ldd.IsOracle ? "sysdate" : "getdate()";
                ldd.ExecuteNonQueryP(String.Format(
                    @"UPDATE RunStatus set 
                                                            State = ?, Code = ?, LastUpdated = {0}
                                                            WHERE RunStatus_Idn = ?", now), 30, parameters.ToArray());
                // True is returned even when no row matched, because the affected row count is not
                // checked.
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log("RunStatus.Save failed: {0}", e.Message);
                return false;
            }
        }
    }
}

/*
 * Stores computer naming templates in PROV_NAMING_TEMPLATES and hands out a running number for
 * each template. Each template row has a Sequence counter that starts at 0 on insert, and an IsDEP
 * flag that splits the templates into two lists. GetDeviceNamingSequence reads the counter, adds
 * one and writes it back inside one transaction, and returns -1 whenever that fails.
 */
using System;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class ComputerNaming
    {
        private static PRollingLog _log = new PRollingLog("ComputerNaming");
        /// <summary>
        /// Renames by matching the old template text exactly and returns the count of rows changed;
        /// the Sequence counter stays with the row.
        /// </summary>
        public static int UpdateNameTemplate(string newName, string oldName)
        {
            string sql = "UPDATE PROV_NAMING_TEMPLATES SET TEMPLATE = ? WHERE TEMPLATE = ?";
            return OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, newName, oldName);
        }

        public static int InsertNameTemplate(string nameTemplate, bool isDEP = false)
        {
            // IsDEP is stored as 0 or 1, so each inserted row turns up in exactly one of the two
            // list queries below.
            int isDep = isDEP ? 1 : 0;
            string sql = "INSERT INTO PROV_NAMING_TEMPLATES (Template,Sequence,IsDEP) VALUES (?,0,?)";
            return OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, nameTemplate, isDep);
        }

        public static void DeleteNameTemplate(string nameTemplate)
        {
            string sql = "DELETE FROM PROV_NAMING_TEMPLATES WHERE TEMPLATE = ?";
            OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, nameTemplate);
        }

        public static System.Data.DataTable GetAllNameTemplates()
        {
            // Rows whose IsDEP is NULL match neither this query nor the IsDEP = 1 one, because a
            // SQL comparison with NULL is never true.
            string sql = "select * from PROV_NAMING_TEMPLATES where IsDEP != 1";
            return OleDbHelper.ExecuteTable(sql, null);
        }

        public static System.Data.DataTable GetDEPNameTemplates()
        {
            string sql = "select * from PROV_NAMING_TEMPLATES where IsDEP = 1";
            return OleDbHelper.ExecuteTable(sql, null);
        }

        public static int GetDeviceNamingSequence(string nameTemplate)
        {
            int newSequence = -1;
            try
            {
                OleDbHelper.BeginTransaction();

                string sql = "select Sequence from PROV_NAMING_TEMPLATES where Template = ?";
                System.Data.DataTable table = OleDbHelper.ExecuteTable(sql, nameTemplate);

                // A template with no row makes Rows[0] throw, which lands in the catch and yields
                // -1. Example: a freshly inserted template holds 0, so its first call returns 1
                // and stores 1.
                newSequence = (int)table.Rows[0]["Sequence"];
                newSequence++;

                sql = "update PROV_NAMING_TEMPLATES set Sequence = ? where Template = ?";
                int numRows = OleDbHelper.ExecuteNonQuery(System.Data.CommandType.Text, sql, newSequence, nameTemplate);

                //should only affect one row
                if (numRows != 1)
                {
                    _log.Log(PRollingLog.logLevel.ERROR, "Problem incrementing sequence count");
                    newSequence = -1;
                    OleDbHelper.RollbackTransaction();
                }
                else
                    OleDbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                _log.Log(PRollingLog.logLevel.ERROR, "Problem retrieving sequence for nameTemplate: {0}, error: {1}",
                    nameTemplate, ex.Message);
                OleDbHelper.RollbackTransaction();
                newSequence = -1;
            }

            return newSequence;
        }
    }
}

using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// A reboot needed record
    /// </summary>
    public class CyviviaRebootNeeded : DBSaveable
    {
        /// <summary>
        /// Database ID
        /// </summary>
        int Cyvivia_Idn;
        /// <summary>
        /// Computer ID
        /// </summary>
        [EColumn]
        public int Computer_Idn;
        /// <summary>
        /// Reboot needed
        /// </summary>
        [EColumn]
        public bool RebootNeeded;
        /// <summary>
        /// Reboot needed on
        /// </summary>
        [EColumn]
        public DateTime? RebootNeededOn;
        /// <summary>
        /// The database id of this record
        /// </summary>
        public int ID
        {
            get
            {
                return Cyvivia_Idn;
            }
            set
            {
                Cyvivia_Idn = value;
            }
        }

        /// <summary>
        /// The ID column name
        /// </summary>
        public string IDColumnName
        {
            get
            {
                return "Cyvivia_Idn";
            }
        }

        /// <summary>
        /// Called when loading from the database
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {

        }

        /// <summary>
        /// Loads a rebootneeded record from the database
        /// </summary>
        /// <param name="computerIdn">Computer ID</param>
        public static CyviviaRebootNeeded LoadByComputerIdn(int computerIdn)
        {
            // Only the first matching row is returned if a computer has several.
            string sql = "Select Computer_Idn, Cyvivia_Idn, RebootNeeded, RebootNeededOn from CyviVia where Computer_Idn = ?";
            List<CyviviaRebootNeeded> rebootNeeded = DB.Load<CyviviaRebootNeeded>(sql, DBLoadSaveLevel.Minimal, computerIdn);
            if (rebootNeeded != null && rebootNeeded.Count > 0)
            {
                return rebootNeeded[0];
            }
            // Null when no row exists for the computer, so callers create a new record.
            return null;
        }

        /// <summary>
        /// Saves the object
        /// </summary>
        public int Save()
        {
            // Returns the ID from DB.Save.
            return DB.Save(this);
        }

        /// <summary>
        /// Gets the table name
        /// </summary>
        public string TableName
        {
            // The table name must match the one queried in LoadByComputerIdn.
            get { return "Cyvivia"; }
        }
    }
}

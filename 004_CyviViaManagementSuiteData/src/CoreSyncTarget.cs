/*
 * Loads the other cores that core sync sends to, one object per enabled CoreSyncTarget row, using
 * the table and key column named in the DBSaveable members below.
 */
using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>Another core that core sync sends changed objects to (the CoreSyncTarget table).</summary>
    public class CoreSyncTarget : DBSaveable
    {
        [EColumn]
        public string CoreName;

        [EColumn]
        public bool Enabled;

        public static List<CoreSyncTarget> GetAllEnabled()
        {
            // Only rows with Enabled = 1 are loaded, in ascending key order.
            return DB.Load<CoreSyncTarget>("SELECT * FROM CoreSyncTarget WHERE Enabled = 1 ORDER BY CoreSyncTarget_Idn", DBLoadSaveLevel.Everything);
        }

        #region DBSaveable

        public int ID { get; set; }

        public string TableName
        {
            get { return "CoreSyncTarget"; }
        }

        public string IDColumnName
        {
            get { return "CoreSyncTarget_Idn"; }
        }

        /// <summary>
        /// Adds nothing after a row is read.
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        #endregion
    }
}

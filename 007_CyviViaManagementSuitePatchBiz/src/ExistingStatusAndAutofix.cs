/*
 * Loads only the stored scan status and autofix flag of one row in the Vulnerability table, keyed
 * by Vulnerability_Idn. AuditPatch.Save compares these saved values with new ones to decide what
 * to audit. A row can be looked up either by definition id and language or by its numeric id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Database;
using System.Security.Cryptography;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class ExistingStatusAndAutofix : DBSaveable
    {
        // Override only Status and Autofix
        [EColumn]
        public Vulnerability.Statuses Status = Vulnerability.Statuses.Enabled; 
        [EColumn]
        public bool Autofix = false;

        #region DBSaveable

        private int id;
        public int ID { get { return id; } set { id = value; } }

        internal static ExistingStatusAndAutofix Load(string vul_id, string lang)
        {
            // If several rows match the id and language, the first one returned is used; no match
            // gives null.
            List<ExistingStatusAndAutofix> ExistingInfos = DB.Load<ExistingStatusAndAutofix>("Select Vulnerability_Idn, Status, Autofix from Vulnerability where Vul_ID = ? And Lang = ?",
                                                                                             DBLoadSaveLevel.AvailablePatch, vul_id, lang);
            if (ExistingInfos.Count > 0) { return ExistingInfos[0]; }
            return null;
        }
        internal static ExistingStatusAndAutofix Load(int vulnerabilityIdn)
        {
            return DB.LoadWithID<ExistingStatusAndAutofix>(DBLoadSaveLevel.AvailablePatch, vulnerabilityIdn);
        }

        public string IDColumnName { get { return "Vulnerability_Idn"; } }
        /// <summary>
        /// Nothing extra to do after a load; the EColumn fields cover everything this class reads.
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad) { }
        public string TableName { get { return "Vulnerability"; } }
        #endregion
    }
}

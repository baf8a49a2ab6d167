/*
 * Maps rows of the CrowdStrikeEndpoint table, keyed by CrowdStrikeEndpoint_Idn, through the DB
 * loader. GetById supplies the BaseUrl that the device merge passes to the connector.
 */
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.PatchBiz.CrowdStrike
{
    public class CrowdStrikeEndpoint : DBSaveable
    {
        public int ID { get; set; }

        [EColumn]
        public string Code { get; set; }

        [EColumn]
        public string BaseUrl { get; set; }

        /// <summary>
        /// Left empty, so nothing beyond the mapped columns is loaded.
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        public static List<CrowdStrikeEndpoint> GetAll()
        {
            return DB.Load<CrowdStrikeEndpoint>("SELECT * FROM CrowdStrikeEndpoint", DBLoadSaveLevel.HasIDsAndHasExtraData);
        }

        public static CrowdStrikeEndpoint GetById(int id)
        {
            return DB.LoadWithID<CrowdStrikeEndpoint>(DBLoadSaveLevel.HasIDsAndHasExtraData, id);
        }

        public string TableName { get; } = "CrowdStrikeEndpoint";
        public string IDColumnName { get; } = "CrowdStrikeEndpoint_Idn";
    }
}

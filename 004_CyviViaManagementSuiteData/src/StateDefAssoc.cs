/*
 * Stores and queries associations between content items and targets in the StateDefAssoc table,
 * each with an action type. Content items are packages, vulnerabilities or groups; targets are
 * machines, queries, device groups, LDAP queries or LDAP objects. Every loader appends a WHERE
 * clause to one shared SELECT that left-joins all content and target tables by type. DB.Load then
 * calls OnLoadFromDB on each row to copy the joined names and GUIDs that match the row's types.
 * Writes go through DB.Save, DB.Delete or direct DELETE statements, and AssociateContentWithTarget
 * reuses an existing row before creating one. AssocQuery is the id pair returned by the two
 * ArrayList queries.
 */
using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data.StateDefinition;
using System.Collections.Generic;
using System.Text;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Pairs an association row id with that row's Target_Idn; QueryID holds whatever target id the
    /// row has, whatever the requested target type.
    /// </summary>
    public class AssocQuery
    {
        public AssocQuery()
        { }
        public AssocQuery(int stateDefAssocId, int qryId)
        {
            this.StateDefAssocID = stateDefAssocId;
            this.QueryID = qryId;
        }
        public int StateDefAssocID { get; set; }
        public int QueryID { get; set; }
    }
    /// <summary>
    /// Properties without EColumn (ContentGuid, ContentName, TargetName, LDAPObjType) are filled
    /// from joined columns in OnLoadFromDB.
    /// </summary>
    public class StateDefAssoc : DBSaveable
    {
        #region DBSaveable implementation       
        /// <summary>
        /// Defaults to 0 on a new object, and Delete acts only when it is positive.
        /// </summary>
        private Int32 _id;
        public Int32 ID { get { return _id; } set { _id = value; } }
        [EColumn]
        public int Content_Idn { get; set; }
        [EColumn]
        public SDContentType ContentType { get; set; }
        [EColumn(isHardCoded:true)]
        public VulnerabilityType SubType { get; set; }
        public String ContentGuid { get; set; }
        [EColumn]
        public Int32 Target_Idn { get; set; }
        [EColumn]
        public SDTargetType TargetType { get; set; }
        [EColumn]
        public SDActionType ActionType { get; set; }
        public String ContentName { get; set; }
        public String TargetName { get; set; }

        public String TableName
        {
            get { return "StateDefAssoc"; }
        }
        public String IDColumnName
        {
            get { return "StateDefAssoc_Idn"; }
        }

        public int LDAPObjType { get; set; }

        /// <summary>
        /// Each join also tests a type column, so for a given row only the joins matching its
        /// ContentType and TargetType return values and the rest give nulls. For example, a
        /// Machine-target row matches Computer only, giving MachineName while QueryName and
        /// DeviceGroupName stay null. The enum values are inlined as numbers when the class
        /// initializes, and the trailing newline lets callers append WHERE directly.
        /// </summary>
        private static String mondoSQLBeforeWhereClause =
            "Select sda.*, c.DeviceName as MachineName, " +
            "q.Name as QueryName, v.Guid as VulGuid, v.Type as SubType, cg1.Name as ContentGroupName, " +
            "apq.QUERY_NAME as LDAPQueryName, lot.Path as LDAPObjectName, \r\n" +
            "lot.Type as LDAPObjType, p.Guid as PackageGuid, cg.Guid as DeviceGroupGuid, cg1.Guid as ContentGroupGuid, p.Name as PackageName, v.Title as VulName, cg.Name as DeviceGroupName " +
            "FROM StateDefAssoc sda \r\n" +
            "LEFT OUTER JOIN Computer c on TargetType = " + ((int)SDTargetType.Machine).ToString() + " AND Target_Idn = Computer_Idn\r\n" +
            "LEFT OUTER JOIN Query q on TargetType = " + ((int)SDTargetType.Query).ToString() + " AND Target_Idn = Query_Idn\r\n" +
            "LEFT OUTER JOIN CustomGroup cg on TargetType = " + ((int)SDTargetType.DeviceGroup).ToString() + " AND Target_Idn = cg.CustomGroup_Idn\r\n" +
            "LEFT OUTER JOIN CustomGroup cg1 on ContentType in (" + ((int)SDContentType.DeviceGroup).ToString() + "," +
                ((int)SDContentType.VulGroup).ToString() + ") AND Content_Idn = cg1.CustomGroup_Idn\r\n" +
            "LEFT OUTER JOIN Vulnerability v on ContentType = " + ((int)SDContentType.Vulnerability).ToString() 
                + " AND Content_Idn = Vulnerability_Idn\r\n" +
            "LEFT OUTER JOIN Package p on ContentType = " + ((int)SDContentType.Package).ToString() + " AND Content_Idn = Package_Idn\r\n" +
            "LEFT OUTER JOIN APM_POLICY_QUERY apq on TargetType = " + ((int)SDTargetType.LDAPQuery).ToString() +
                " AND Target_Idn = APM_POLICY_Query_Idn\r\n" +
            "LEFT OUTER JOIN LDAPObjTargets lot on TargetType = " + ((int)SDTargetType.LDAPObject).ToString() + 
                " AND Target_Idn = LDAPObjTargets_Idn\r\n";




        /// <summary>
        /// Relies on ContentType and TargetType already holding the row's values, since both
        /// switches read them.
        /// </summary>
        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            switch (ContentType)
            {
                case SDContentType.Package:
                    {
                        this.ContentGuid = rh.GetString("PackageGuid");
                        this.ContentName = rh.GetString("PackageName");
                        // Packages always get SubType SWPackage here, whatever the stored column
                        // holds.
                        this.SubType = VulnerabilityType.SWPackage;
                        break;
                    }
                case SDContentType.Vulnerability:
                    {
                        this.ContentGuid = rh.GetString("VulGuid");
                        string title = rh.GetString("VulName");
                        // With a title the name becomes "GUID - title", so GUID ABC and title
                        // Patch give "ABC - Patch"; without a title only the GUID is shown.
                        if( String.IsNullOrEmpty(title))
                        {
                            this.ContentName = this.ContentGuid;
                        }
                        else
                        {
                            ContentName = string.Format("{0} - {1}", this.ContentGuid, title);
                        }                        
                        break;
                    }
                case SDContentType.VulGroup:
                    {
                        // The two hard-coded groups take their names from DataStrings and get the
                        // fixed GUIDs "-1" and "-2" instead of joined values.
                        if (this.Content_Idn == (int)HardCodedGroup.Alert)
                        {
                            this.ContentName = DataStrings.HardCodedGroup_Alert;
                            this.ContentGuid = "-1";
                        }
                        else if (this.Content_Idn == (int)HardCodedGroup.Compliance)
                        {
                            this.ContentName = DataStrings.HardCodedGroup_Compliance;
                            this.ContentGuid = "-2";
                        }
                        else
                        {
                            this.ContentName = rh.GetString("ContentGroupName");
                            this.ContentGuid = rh.GetString("ContentGroupGuid");
                        }
                        break;
                    }
                // Any other content type, including DeviceGroup, reads the cg1 group columns and
                // sets SubType to AllTypes.
                default:
                    {
                        this.ContentGuid = rh.GetString("ContentGroupGuid");
                        this.ContentName = rh.GetString("ContentGroupName");                        
                        this.SubType = VulnerabilityType.AllTypes;
                        break;
                    }
            }

            // A target type with no case here leaves TargetName unset.
            switch (TargetType)
            {
                case SDTargetType.Machine:
                    {
                        this.TargetName = rh.GetString("MachineName");
                        break;
                    }
                case SDTargetType.DeviceGroup:
                    {
                        this.TargetName = rh.GetString("DeviceGroupName");
                        break;
                    }
                case SDTargetType.Query:
                    {
                        this.TargetName = rh.GetString("QueryName");
                        break;
                    }
                case SDTargetType.LDAPQuery:
                    {
                        this.TargetName = rh.GetString("LDAPQueryName");
                        break;
                    }
                case SDTargetType.LDAPObject:
                    {
                        this.TargetName = rh.GetString("LDAPObjectName");
                        // Only LDAP object targets read LDAPObjType, which comes from the lot.Type
                        // column.
                        LDAPObjType = rh.GetInt("LDAPObjType");
                        break;
                    }
            }
        }
        #endregion
               
        public void Delete()
        {
            if (this.ID > 0)
            {
                DB.Delete(this);
            }           
        }
        public void Save()
        {
            DB.Save(this);
        }
        public static List<StateDefAssoc> GetAssociationsForContent(Int32 contentIdn, SDContentType contentType)
        {
            // The values fill the ? placeholders by position, so their order must match the WHERE
            // clause.
            List<StateDefAssoc> list = DB.Load<StateDefAssoc>(mondoSQLBeforeWhereClause + "WHERE Content_Idn = ? AND ContentType = ?", DBLoadSaveLevel.Everything, new object[] { contentIdn, (int)contentType });
            return list;
        }        

        public static List<StateDefAssoc> GetAssociationsForQuery(Int32 queryIdn)
        {
            return GetAssociationsForTarget(queryIdn, SDTargetType.Query);
        }

        public static List<StateDefAssoc> GetAssociationsForDeviceGroup(Int32 deviceGroupIdn)
        {
            return GetAssociationsForTarget(deviceGroupIdn, SDTargetType.DeviceGroup);
        }

        public static List<StateDefAssoc> GetAssociationsForMachine(Int32 computerIdn)
        {
            return GetAssociationsForTarget(computerIdn, SDTargetType.Machine);
        }
        
        public static List<StateDefAssoc> GetAssociationsForTarget(Int32 targetIdn, SDTargetType targetType)
        {
            List<StateDefAssoc> list = DB.Load<StateDefAssoc>(mondoSQLBeforeWhereClause + "WHERE Target_Idn = ? AND TargetType = ?", DBLoadSaveLevel.Everything, new object[] { targetIdn, (int)targetType });
            return list;
        }

        /// <summary>
        /// Matches targets through the LDAPObjTargets Path rather than an id, so every target row
        /// with that path is included; targetType is still filtered separately.
        /// </summary>
        public static List<StateDefAssoc> GetAssociationsForLDAPObject(string path, SDTargetType targetType)
        {
            string sqlCommand = mondoSQLBeforeWhereClause +
                                "WHERE TargetType = ? AND Target_Idn in (select LDAPObjTargets_Idn from LDAPObjTargets where Path=?)";
            List<StateDefAssoc> list = DB.Load<StateDefAssoc>(sqlCommand, DBLoadSaveLevel.Everything, new object[] { (int)targetType, path });
            return list;
        }

        public static void DisassociateContentWithTarget(Int32 contentIdn, SDContentType contentType, Int32 targetIdn, SDTargetType targetType)
        {
           // A raw DELETE that removes every row matching all four keys, duplicates included,
           // without going through DB.Delete.
           Database.DBCache.db.ExecuteNonQueryP("Delete StateDefAssoc where Content_Idn = ? AND ContentType = ? AND Target_Idn = ? AND TargetType = ?",-1, contentIdn, (int)contentType, targetIdn, (int)targetType);            
        }

        public static void DisassociateTargetWithAllContent(Int32 targetIdn, SDTargetType targetType)
        {
           Database.DBCache.db.ExecuteNonQueryP("Delete StateDefAssoc where Target_Idn = ? AND TargetType = ?",-1, targetIdn, (int)targetType);            
        }

      
        public static void DisassociateContentWithAllTargets(Int32 contentIdn, SDContentType contentType)
        {
           Database.DBCache.db.ExecuteNonQueryP("Delete StateDefAssoc where Content_Idn = ? AND ContentType = ? ",-1, contentIdn, (int)contentType);            
        }

        /// <summary>
        /// Has a write side effect: it returns the first matching row and deletes the others from
        /// the database. Because the query has no ORDER BY, which row survives depends on the
        /// database's row order. Returns null when nothing matches.
        /// </summary>
        public static StateDefAssoc GetAssociation(Int32 contentIdn, SDContentType contentType, Int32 targetIdn, SDTargetType targetType)
        {
            StateDefAssoc table = null;
            List<StateDefAssoc> list = DB.Load<StateDefAssoc>(mondoSQLBeforeWhereClause + "where Content_Idn = ? AND ContentType = ? AND Target_Idn = ? AND TargetType = ?", DBLoadSaveLevel.Everything, new object[] { contentIdn, (int)contentType, targetIdn, (int)targetType });
            if (list.Count > 0)
            {   
                table = list[0];
                list.RemoveAt(0);  
                //there should only be one so delete all the other ones.
                foreach (StateDefAssoc table2 in list)
                {
                    DB.Delete(table2);
                }
                return table;
            }
            return null;
        }

        /// <summary>
        /// Lists every association of one target type as AssocQuery items. On an exception it logs
        /// and returns false, and idList keeps any items added before the failure.
        /// </summary>
        public static bool GetAssociatedTargetsByType(Database.CyviViaDatabase db, SDTargetType type, out System.Collections.ArrayList idList)
        {
            AssocQuery aq = null;
            idList = new System.Collections.ArrayList();

            try
            {
                System.Data.DataTable dt = db.ExecuteDataTable(string.Format("select StateDefAssoc_Idn, Target_Idn from StateDefAssoc where TargetType={0}", (int)type));
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    aq = new AssocQuery();
                    aq.StateDefAssocID = RowHelper.GetInt(r, "StateDefAssoc_Idn");
                    aq.QueryID = RowHelper.GetInt(r, "Target_Idn");
                    idList.Add(aq);
                }
                return true;
            }
            catch (Exception e)
            {                
                Database.RollingLog.Log("GetAssociatedTargetsByType: exception - {0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns an empty list when the row exists but has a different target type; Target_Idn is
        /// read by position as column 0.
        /// </summary>
        public static bool GetAssociatedTargetsByTypeAndAssocId(Database.CyviViaDatabase db, int stateDefAssocId, SDTargetType type, out System.Collections.ArrayList idList)
        {
            AssocQuery aq = null;
            idList = new System.Collections.ArrayList();

            try
            {
                System.Data.DataTable dt = db.ExecuteDataTable(string.Format("select Target_Idn from StateDefAssoc where StateDefAssoc_Idn={0} and TargetType={1}", 
                    stateDefAssocId, (int)type));
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    aq = new AssocQuery();
                    aq.StateDefAssocID = stateDefAssocId;
                    aq.QueryID = Convert.ToInt32(r[0]);
                    idList.Add(aq);
                }
                return true;
            }
            catch (Exception e)
            {                
                Database.RollingLog.Log("GetAssociatedTargetsByTypeAndAssocId: exception - {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// If a row already exists for the same four keys, it is reused and saved only when its
        /// action type differs; otherwise a new row is saved. Because GetAssociation deletes
        /// duplicates, at most one row remains for these keys afterwards.
        /// </summary>
        public static StateDefAssoc AssociateContentWithTarget(Int32 contentIdn, SDContentType contentType, Int32 targetIdn, SDTargetType targetType, SDActionType actionType)
        {
            StateDefAssoc assoc = GetAssociation(contentIdn, contentType, targetIdn, targetType);

            if (assoc != null)
            {
                if (assoc.ActionType != actionType)
                {
                    assoc.ActionType = actionType;
                    DB.Save(assoc);
                }
                return assoc;
            }
            // The new object's display fields stay unset; only a later load through the shared
            // SELECT fills them.
            assoc = new StateDefAssoc();
            assoc.Content_Idn = contentIdn;
            assoc.ContentType = contentType;
            assoc.Target_Idn = targetIdn;
            assoc.TargetType = targetType;
            assoc.ActionType = actionType;
            DB.Save(assoc);
            return assoc;
        }
    }    
}

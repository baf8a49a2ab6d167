/*
 * Maps rows of the BehaviorType table onto objects and serves three cached lookups built from that
 * table: every row keyed by its BehaviorType value, the distinct parent behavior types, and the
 * distinct parent custom group type values. Each lookup hands a builder lambda and a fixed key to
 * DBCache.GetUserDataItem, and Refresh removes those same three keys from DBCache.UserData.
 * Instances also supply the table name and ID column name used by the DBSaveable load and save
 * code. Two static checks report whether particular UI sections should be shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;
using System.Data;
using CyviVia.ManagementSuite.Diagnostics;

using CyviVia.ManagementSuite.KeyValue;


namespace CyviVia.ManagementSuite.Data
{
    public class DBBehaviorType : DBSaveable
    {
        /// <summary>
        /// Backing value for ID; it carries no EColumn attribute and is paired with the column name
        /// that IDColumnName returns.
        /// </summary>
        private int BehaviorType_Idn;
        [EColumn]
        public string Name;
        [EColumn]
        public int BehaviorType;
        [EColumn]
        public string ExportableClass;
        [EColumn]
        public string ProviderAssembly;
        [EColumn]
        public string ProviderClass;
        [EColumn]
        public string Prefix;
        [EColumn]
        public bool RequiredByClient;
        [EColumn]
        public bool CanBeAdaptive;
        [EColumn]
        public int? ParentCustomGroupTypeEnumType;
        [EColumn]
        public int? ParentBehaviorType;

        #region implemented functions
        public int ID
        {
            get
            {
                return BehaviorType_Idn;
            }
            set
            {
                BehaviorType_Idn = value;
            }
        }

        public string TableName
        {
            get
            {
                return "BehaviorType";
            }
        }

        public string IDColumnName
        {
            get
            {
                return "BehaviorType_Idn";
            }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            //nothing special to add
        }
        #endregion

        /// <summary>
        /// Removes the keys under which BehaviorTypes, ParentBehaviorTypes and
        /// ParentCustomGroupTypeEnumTypes store their results, so the next read of each hands its
        /// builder to DBCache.GetUserDataItem against an empty slot.
        /// </summary>
        public static void Refresh()
        {
            DBCache.UserData.Remove("BehaviorTypes");
            DBCache.UserData.Remove("ParentBehaviorTypes");
            DBCache.UserData.Remove("ParentCustomGroupTypeEnumTypes");
        }

        /// <summary>
        /// Adds an "ob:" prefix only for BehaviorType values above 16: with Prefix "abc", a type of
        /// 17 yields "ob:abc", while 16 and below return Prefix unchanged, even when it is null.
        /// </summary>
        public string GetOBPrefix()
        {
            // Client files start at 16
            if (BehaviorType > 16)
            {
                return string.Format( "ob:{0}" , Prefix );
            }
            return Prefix;
        }

        public static bool ShowGoogleEnterpriseUI()
        {
            return true;
        }

        public static bool ShowConditionalAccessUI()
        {
            KeyValue.KeyValue kvLDApp = new KeyValue.KeyValue();
            int ConditionalAccessEnabled = 0;
            // Any failure reading the setting is treated as disabled, and only a stored value of
            // exactly 1 turns the UI on, so 2 or -1 also give false.
            try
            {
                ConditionalAccessEnabled = kvLDApp.GetIntValue2(DBCache.idb, "MDMConfiguration", "ConditionalAccessEnabled");
            }
            catch
            {
                ConditionalAccessEnabled = 0;
            }
            return ConditionalAccessEnabled == 1 ? true : false;
        }

        public static Dictionary<int, DBBehaviorType> BehaviorTypes
        {
            get
            {
                // Builds the map from a full table load; keys come from the BehaviorType column,
                // not BehaviorType_Idn, so if two rows share a BehaviorType the row loaded later
                // replaces the earlier one.
                Func<Dictionary<int, DBBehaviorType>> getter = () =>
                {
                    Dictionary<int, DBBehaviorType> types = new Dictionary<int, DBBehaviorType>();

                    string query = string.Format("Select * from BehaviorType");
                    List<DBBehaviorType> bTypes = DB.Load<DBBehaviorType>(query, DBLoadSaveLevel.Everything);
                    foreach (DBBehaviorType bType in bTypes)
                    {
                        types[bType.BehaviorType] = bType;
                    }
                    return types;
                };

                return DBCache.GetUserDataItem<Dictionary<int, DBBehaviorType>>("BehaviorTypes", getter);
            }
        }

        public static ArrayList ParentBehaviorTypes
        {
            get
            {
                Func<ArrayList> getter = () =>
                {
                    ArrayList types = new ArrayList();

                    // Nulls are filtered out and DISTINCT removes repeats, so each parent appears
                    // once; a null DataTable leaves the list empty.
                    string sql = string.Format("select distinct(ParentBehaviorType) from BehaviorType where (ParentBehaviorType is not null)");
                    DataTable dbtable = DBCache.db.ExecuteDataTable(sql);
                    if (dbtable != null)
                    {
                        foreach (DataRow row in dbtable.Rows)
                        {
                            // Unlike the custom group list below, a value that fails to convert
                            // here is not caught, and the exception leaves the getter.
                            types.Add(Convert.ToInt32(row["ParentBehaviorType"]));
                        }
                    }
                    return types;
                };

                return DBCache.GetUserDataItem<ArrayList>("ParentBehaviorTypes", getter);
            }
        }

        /// <summary>
        /// This method checks if the behaviorType passed in is a parent behavior type
        /// </summary>
        /// <param name="behaviorType"></param>
        /// <returns>bool true if the passed in behavior type is a parent behavior type, false if this fails or if the behavior type is not a parent behavior type</returns>
        public static bool IsParentBehaviorType(int behaviorType)
        {
            // Linear scan over the cached list; the foreach unboxes each entry, and an empty list
            // gives false.
            foreach (int type in ParentBehaviorTypes)
            {
                if (type == behaviorType)
                {
                    return true;
                }
            }

            return false;
        }

        public static ArrayList ParentCustomGroupTypeEnumTypes
        {
            get
            {
                Func<ArrayList> getter = () =>
                {
                    ArrayList types = new ArrayList();

                    string sql = string.Format("select distinct(ParentCustomGroupTypeEnumType) from BehaviorType where (ParentCustomGroupTypeEnumType is not null)");
                    DataTable dbtable = DBCache.db.ExecuteDataTable(sql);
                    if (dbtable != null)
                    {
                        foreach (DataRow row in dbtable.Rows)
                        {
                            // A row whose value cannot be converted is logged with the offending
                            // value and skipped, so the remaining rows still reach the list.
                            try
                            {
                                types.Add(Convert.ToInt32(row["ParentCustomGroupTypeEnumType"]));
                            }
                            catch(Exception ex)
                            {
                                Diagnostics.RollingLog.Log("ParentCustomGroupTypeEnumTypes: ERROR: Failed to convert {0} to int: {1}", new object[] { row["ParentCustomGroupTypeEnumType"].ToString(), ex.ToString() });
                            }
                        }
                    }
                    return types;
                };

                return DBCache.GetUserDataItem<ArrayList>("ParentCustomGroupTypeEnumTypes", getter);
            }
        }
    }
}

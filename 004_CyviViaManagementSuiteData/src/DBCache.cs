/*
 * Maps DBSaveable objects to database rows by reflecting over members marked with EColumn. On
 * load, each type's lowercase column-name map is built once under a lock. Each object is created
 * through its parameterless constructor, then its matching fields or properties are filled from a
 * DataRow, its ID is set and OnLoadFromDB is called. On save, writable column names and values are
 * collected in matching order, then the row is updated when ID is positive or inserted and the
 * returned ID kept. Load uses DBCache.db; Save and Delete without a database argument use
 * DBCache.idb.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Reflection;
using System.Linq;
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.KeyValue;
using Microsoft.Win32;
using CyviVia.DataServices;

namespace CyviVia.ManagementSuite.Data {
    using Database = CyviVia.ManagementSuite.Database.Database;
    /// <summary>
    /// Per-type lookup from lowercased column name to the field or property that holds it;
    /// FillFromRow checks Fields before Properties.
    /// </summary>
    internal class EColumnsCacheEntry {
        internal Dictionary<String, FieldInfo> Fields = new Dictionary<string, FieldInfo>();
        internal Dictionary<String, PropertyInfo> Properties = new Dictionary<string, PropertyInfo>();
    }

    public class DB : DBCache {

        /// <summary>
        /// Shared across threads and filled once per runtime type; it also serves as the lock
        /// object for building entries.
        /// </summary>
        static Dictionary<Type, EColumnsCacheEntry> EColumnsCache = new Dictionary<Type, EColumnsCacheEntry>();

        /// <summary>
        /// Get/create an EColumnsCacheEntry based on the type of the DBSaveable object.
        /// </summary>
        /// <param name="o">Object to get/create the cache entry.</param>
        /// <returns>Dictionary of column names and the associated FieldInfo object.</returns>
        /// <remarks>
        /// It was knarly slow to do lots of reflection to do EColumn lookups.
        /// </remarks>
        private static EColumnsCacheEntry GetEColumnsCacheEntry(DBSaveable o) {
            // The lock covers both the lookup and the build, so two threads cannot build the same
            // type's entry at once.
            lock (EColumnsCache) {
                Type objectType = o.GetType();
                EColumnsCacheEntry dictionary;
                if (EColumnsCache.TryGetValue(objectType, out dictionary)) {
                    return dictionary;
                } else {
                    dictionary = new EColumnsCacheEntry();
                    FieldInfo[] fields = objectType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (FieldInfo fieldInfo in fields) {
                        try {
                            foreach (EColumn attribute in fieldInfo.GetCustomAttributes(typeof(EColumn), true)) {
                                // A blank ColumnName falls back to the member name, so a field
                                // named "Title" with no ColumnName maps to key "title". If two
                                // members map to the same key, the later one overwrites the
                                // earlier.
                                String columnName = String.IsNullOrEmpty(attribute.ColumnName) ? fieldInfo.Name : attribute.ColumnNameTrimmed;
                                dictionary.Fields[columnName.ToLower()] = fieldInfo;
                            }
                        }
                        catch (Exception e) {
                            RollingLog.Log(e.ToString());
                        }

                    }
                    PropertyInfo[] properties = objectType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);

                    foreach (PropertyInfo propertyInfo in properties) {
                        try {
                            foreach (EColumn attribute in propertyInfo.GetCustomAttributes(typeof(EColumn), true)) {
                                // A property named ID in any letter case is left out, because
                                // FillFromRow sets ID separately from IDColumnName.
                                if (String.Compare(propertyInfo.Name, "ID", true) != 0) {
                                    String columnName = String.IsNullOrEmpty(attribute.ColumnName) ? propertyInfo.Name : attribute.ColumnNameTrimmed;
                                    dictionary.Properties[columnName.ToLower()] = propertyInfo;
                                }
                            }
                        }
                        catch (Exception e) {
                            RollingLog.Log(e.ToString());
                        }
                    }
                    EColumnsCache[objectType] = dictionary;
                    return dictionary;
                }
            }
        }

        /// <summary>
        /// Needs a public parameterless constructor; without one GetConstructor returns null and
        /// the Invoke call throws.
        /// </summary>
        private static object New(Type type) {
            return type.GetConstructor(Type.EmptyTypes).Invoke(null);
        }

        /// <summary>
        /// Tries to convert data from a row to an object of 
        /// type.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="columnName"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        internal static object GetForType(DataRow row, String columnName, Type type) {
            RowHelper helper = new RowHelper(row);
            return helper.GetForType(columnName, type);
        }


        /// <summary>
        /// Builds a fresh instance of the given type and fills it; the type must derive from
        /// DBSaveable or the cast throws.
        /// </summary>
        public static DBSaveable GetFromRow(Type type, DataRow row, DBLoadSaveLevel whatToLoad) {
            DBSaveable o = (DBSaveable)New(type);
            FillFromRow(o, row, whatToLoad);
            return o;
        }

        public static void FillFromRow(DBSaveable o, DataRow row, DBLoadSaveLevel whatToLoad) {
            EColumnsCacheEntry fieldInfoDictionary = GetEColumnsCacheEntry(o);
            RowHelper helper = new RowHelper(row);
            // Only columns present in the row are visited, so members with no matching column keep
            // their constructor values.
            foreach (DataColumn column in row.Table.Columns) {
                string columnName = column.ColumnName.ToLower();
                FieldInfo myField;
                if (fieldInfoDictionary.Fields.TryGetValue(columnName, out myField)) {
                    // The original column name, not the lowercased key, is passed on so RowHelper
                    // can find the column in the row.
                    myField.SetValue(o, helper.GetForType(column.ColumnName, myField.FieldType));
                } else {
                    PropertyInfo myProperty;
                    if (fieldInfoDictionary.Properties.TryGetValue(columnName, out myProperty)) {
                        myProperty.SetValue(o, helper.GetForType(column.ColumnName, myProperty.PropertyType), null);
                    }
                }
            }
            // ID is read from the type's own ID column, with -1 passed as the fallback argument;
            // Save treats values of zero or less as unsaved.
            o.ID = helper.GetInt(o.IDColumnName, -1);

            // Runs last, so the hook sees every mapped member and the ID already set.
            o.OnLoadFromDB(helper, whatToLoad);
        }

        public static void Delete(IDatabase db, DBSaveable o) {
            // An ID of zero or less marks an object that was never inserted, so there is no row to
            // delete.
            if (o.ID <= 0)
                return; //Gracefully don't delete an object that hasn't been saved...
            // Table and column names are formatted into the SQL text, while the ID is passed as
            // the positional parameter.
            db.ExecuteNonQuery(string.Format("Delete from {0} Where {1} = ?", o.TableName,o.IDColumnName),o.ID); 
        }

        public static void Delete(DBSaveable o) {
            Delete(DBCache.idb, o);
        }

        public static int Save(IDatabase db, DBSaveable o) {
            if (o is DBSaveable2)
                ((DBSaveable2)o).OnSaveToDB(DBLoadSaveLevel.Everything);
            string[] columnNames; object[] objects;
            // Collects only writable columns, excluding the ID column, with values in the same
            // order as their names.
            GetColumns(o, out columnNames, out objects, false);
            if (0 < o.ID) {
                db.ExecuteUpdate(o.TableName, columnNames, objects, o.ID, o.IDColumnName);
            } else {
                // An insert returns the new key, which becomes the object's ID, so a second Save
                // of the same object updates that row.
                o.ID = db.ExecuteInsert(o.TableName, columnNames, objects);
            }
            return o.ID;
        }

        public static int Save(DBSaveable o) {
            return Save(DBCache.idb, o);
        }

        

        public static DBSaveable LoadWithID(Type t, DBLoadSaveLevel whatToLoad, int id) {
            // The instance exists only to read IDColumnName, which can differ per type.
            DBSaveable o = (DBSaveable)t.GetConstructor(Type.EmptyTypes).Invoke(null);
            return LoadWithColumnValue(t, whatToLoad, o.IDColumnName, id);
        }

        public static T LoadWithID<T>(DBLoadSaveLevel whatToLoad, int id) {
            return (T)(object)LoadWithID(typeof(T), whatToLoad, id);
        }

        public static DBSaveable LoadWithColumnValue(Type t, DBLoadSaveLevel whatToLoad, String columnName, object value) {
            List<DBSaveable> objects = LoadMultipleWithColumnValue(t, whatToLoad, columnName, value);
            // Returns the first matching row's object, or null when nothing matches.
            if (objects == null || objects.Count == 0)
                return null;
            return objects[0];
        }

        public static List<T> ConvertResultsToType<T>(System.Collections.ICollection collection) {
            List<T> converted = new List<T>();
            foreach (Object o in collection)
                converted.Add((T)o);
            return converted;
        }

        public static List<T> LoadMultipleWithColumnValue<T>(DBLoadSaveLevel whatToLoad, String columnName, object value) {
            List<DBSaveable> dbsaveables = LoadMultipleWithColumnValue(typeof(T), whatToLoad, columnName, value);
            if (dbsaveables == null)
                return null;
            return ConvertResultsToType<T>(dbsaveables);
        }

        public static List<DBSaveable> LoadMultipleWithColumnValue(Type t, DBLoadSaveLevel whatToLoad, String columnName, object value) {
            // Built only to get TableName for the query.
            DBSaveable o = (DBSaveable)t.GetConstructor(Type.EmptyTypes).Invoke(null);
            String sql = String.Empty;
            if (value is String) {
                sql = string.Format("SELECT * from {0} WITH(NOLOCK) WHERE {1} = ?",o.TableName,columnName);
            }
            else {
                sql = string.Format("SELECT * from {0} WITH(NOLOCK) WHERE {1} = ?", o.TableName, columnName); 
            }

            // String values are sent uppercased, so the match relies on the column storing
            // uppercase text or on a case-insensitive collation; other values are sent unchanged.
            List<DBSaveable> result = Load(sql, whatToLoad, t, value is String ? value.ToString().ToUpper() : value);
            return result; 
        }

        public static T LoadWithColumnValue<T>(DBLoadSaveLevel whatToLoad, String columnName, object value) {
            return (T)(object)LoadWithColumnValue(typeof(T), whatToLoad, columnName, value);
        }

        public static List<T> Load<T>(String sql) {
            return Load<T>(sql, DBLoadSaveLevel.Everything);
        }

        public static List<T> Load<T>(String sql, DBLoadSaveLevel whatToLoad, params object[] otherParams) {
            return ConvertResultsToType<T>(Load(sql, whatToLoad, typeof(T), otherParams));
        }

        public static List<DBSaveable> Load(String sql, DBLoadSaveLevel whatToLoad, Type t, params object[] otherParams) {
            List<DBSaveable> r = new List<DBSaveable>();
            // Each element of otherParams fills the next "?" placeholder in the SQL text.
            DataTable dt = ((Database)DBCache.db).ExecuteDataTableP(sql, otherParams);
            foreach (DataRow dr in dt.Rows)
                r.Add(DB.GetFromRow(t, dr, whatToLoad));
            return r;
        }

        /// <summary>
        /// With noValues false, returns names and values of writable columns, excluding ID, as
        /// parallel arrays. With noValues true, returns every EColumn name, read-only ones
        /// included, with the ID column appended last, and sets objects to null.
        /// </summary>
        internal static void GetColumns(DBSaveable o, out string[] columnNames, out object[] objects, bool noValues) {
            List<String> columnNameList = new List<string>();
            List<object> objectList = noValues ? null : new List<object>();
            FieldInfo[] fields = o.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance);
            foreach (FieldInfo fieldInfo in fields) {
                try {
                    foreach (EColumn attribute in fieldInfo.GetCustomAttributes(typeof(EColumn), true)) {
                        if (noValues || !attribute.ReadOnly) {
                            String columnName = String.IsNullOrEmpty(attribute.ColumnName) ? fieldInfo.Name : attribute.ColumnName;
                            // The ID column is never written as an ordinary value, because Save
                            // passes it separately to the update or gets it back from the insert.
                            if (String.Compare(columnName, o.IDColumnName, true) != 0) {
                                if (!noValues)
                                    objectList.Add(Massage(fieldInfo.GetValue(o)));
                                columnNameList.Add(columnName);
                            }
                        }
                    }
                }
                catch (Exception e) {
                    RollingLog.Log(e.ToString());
                }
            }
            PropertyInfo[] properties = o.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty | BindingFlags.Instance);
            foreach (PropertyInfo propertyInfo in properties) {
                try {
                    foreach (EColumn attribute in propertyInfo.GetCustomAttributes(typeof(EColumn), true)) {
                        if (noValues || !attribute.ReadOnly) {
                            String columnName = String.IsNullOrEmpty(attribute.ColumnName) ? propertyInfo.Name : attribute.ColumnName;
                            // Besides the ID column, a property named exactly "ID" is skipped.
                            if (String.Compare(columnName, o.IDColumnName, true) != 0 && String.Compare(propertyInfo.Name, "ID") != 0) {
                                if (!noValues)
                                    objectList.Add(Massage(propertyInfo.GetValue(o, null)));
                                columnNameList.Add(columnName);
                            }
                        }
                    }
                }
                catch (Exception e) {
                    RollingLog.Log(e.ToString());
                }
            }

            // Rows of the exportable table carry three extra columns taken from the Exportable
            // object, appended after the reflected ones in the same order as their values.
            if (String.Compare(o.TableName, "exportable", true) == 0) {
                columnNameList.Add("ClassName");
                columnNameList.Add("Assembly");
                columnNameList.Add("Data");

                if (!noValues) {
                    objectList.Add(((Exportable)o).ClassName);
                    objectList.Add(((Exportable)o).AssemblyName);
                    objectList.Add(((Exportable)o).Data);
                }
            }

            if (noValues)
                columnNameList.Add(o.IDColumnName);

            columnNames = columnNameList.ToArray();
            if (noValues) {
                objects = null;
            }
            else {
                objects = objectList.ToArray();
            }
        }

        /// <summary>
        /// DateTime.MinValue stands for an unset date and is written as null, so it becomes a
        /// database null.
        /// </summary>
        private static object Massage(object p) {
            if (p is DateTime && (DateTime)p == DateTime.MinValue)
                return null;
            return p;
        }

        /// <summary>
        /// If the current object.name is not unique, append (x) where x is an incrementing number until no item is found
        /// Uses the Full.Table.Name to determine what object type to do the compare
        /// </summary>
        /// <remarks> If there is only 1 item with the name of "NONE" you can create a new "NONE" because it will search the ID</remarks>
        public static bool MakeNameUnique(DBUniqueName o) {
            // An empty or null name needs no uniqueness check and counts as success.
            if (string.IsNullOrEmpty(o.Name))
                return true;

            string preMangledName = o.Name;
            string unMangledName = o.Name;
            int iCount = 1;

            // Strips an existing numeric suffix. "Report(3)" becomes base "Report" with iCount 3.
            // A suffix that does not parse, such as "Report(x)", is kept as part of the name and
            // iCount resets to 1. A '(' at position 0 is not treated as a suffix.
            if (unMangledName.EndsWith(")")) {
                int pos = unMangledName.LastIndexOf('(');
                if (0 < pos) {
                    string uniqueString = unMangledName.Substring(pos + 1, unMangledName.Length - pos - 2);
                    if (int.TryParse(uniqueString, out iCount)) {
                        unMangledName = unMangledName.Substring(0, pos);
                        o.Name = unMangledName;
                    }
                    else {
                        iCount = 1;
                    }
                }
            }


            try {
                // Loops until TryFindDuplicate returns null. Starting from "Report", a clash with
                // "Report" gives "Report(1)", and a clash with that gives "Report(2)".
                while (true) {
                    DBUniqueName r = o.TryFindDuplicate();
                    if (r == null) {
                        return true;
                    }
                    // Jumps past a clash only when its suffix has two or more digits. A clash
                    // named "Report(10)" is 4 characters longer than "Report", so iCount becomes
                    // 11 and the next try is "Report(11)". A one-digit suffix is only 3 characters
                    // longer and does not trigger the jump.
                    if (r.Name.EndsWith(")") && 3 < r.Name.Length - unMangledName.Length) {
                        int pos = r.Name.LastIndexOf('(');
                        if (-1 != pos) {
                            String number = r.Name.Substring(pos + 1, r.Name.Length - pos - 2);
                            iCount = Convert.ToInt32(number) + 1;
                        }
                    }

                    o.Name = String.Format("{0}({1})", unMangledName, iCount);
                    iCount++;

                }
            }
            catch (System.Exception) {
                // Any exception, including a suffix that Convert.ToInt32 cannot parse, restores
                // the original name and returns false.
                o.Name = preMangledName;
                RollingLog.Log(String.Format(DataStrings.Progress_MakeNameUniqueFailed, o.Name, o.Name));
                return false;
            }
        }


        public static string SetupPath {
            get {
                return ManagementSuite.Diagnostics.Utility.SetupPath;
            }
        }

        /// <summary>
        /// Both path properties read from DBCache.db cast to Database, so that cast must hold.
        /// </summary>
        public static string LDMainPath { get { return ((Database)DBCache.db).LDMainPath; } }
        public static string LDLogonPath { get { return ((Database)DBCache.db).LDLogonPath; } }
    }




}

using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// A class of exportable objects that core sync may copy to other cores, by assembly and class
    /// name; types of one GroupKey are synced together. The list is the CoreSyncType table.
    /// </summary>
    public class CoreSyncType : DBSaveable
    {
        [EColumn]
        public string AssemblyName;

        [EColumn]
        public string ClassName;

        [EColumn]
        public string GroupKey;

        [EColumn]
        public bool SyncEnabled;

        public string ClassNameShort
        {
            get
            {
                if (string.IsNullOrEmpty(ClassName))
                    return "";
                string[] parts = ClassName.Split('.');
                return parts[parts.Length - 1];
            }
        }

        /// <summary>The class itself, loaded by name; null when its assembly can't be had.</summary>
        public Type SampleType
        {
            get { return ExportableContainer.GetType(AssemblyName, ClassName); }
        }

        public static List<CoreSyncType> GetAll()
        {
            return DB.Load<CoreSyncType>("SELECT * FROM CoreSyncType ORDER BY CoreSyncType_Idn", DBLoadSaveLevel.Everything);
        }

        public static CoreSyncType FindType(int id)
        {
            return DB.LoadWithID<CoreSyncType>(DBLoadSaveLevel.Everything, id);
        }

        /// <summary>The type of the class of that full name.</summary>
        public static CoreSyncType FindType(string className)
        {
            List<CoreSyncType> l = DB.Load<CoreSyncType>("SELECT * FROM CoreSyncType WHERE ClassName = ?", DBLoadSaveLevel.Everything, className);
            return l.Count > 0 ? l[0] : null;
        }

        public static CoreSyncType FindType(string assemblyName, string className)
        {
            List<CoreSyncType> l = DB.Load<CoreSyncType>("SELECT * FROM CoreSyncType WHERE AssemblyName = ? AND ClassName = ?", DBLoadSaveLevel.Everything, assemblyName, className);
            return l.Count > 0 ? l[0] : null;
        }

        public static bool SyncIsEnabled(string assemblyName, string className)
        {
            CoreSyncType t = FindType(assemblyName, className);
            return t != null && t.SyncEnabled;
        }

        #region DBSaveable

        public int ID { get; set; }

        public string TableName
        {
            get { return "CoreSyncType"; }
        }

        public string IDColumnName
        {
            get { return "CoreSyncType_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        #endregion
    }
}

/*
 * Contracts for objects that load from and save to a database table keyed by an ID column.
 * DBLoadSaveLevel picks how much of an object is loaded or saved.
 */
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Many names share a value, so there are only five levels: -1 and 0 through 3. For example,
    /// Full, All, Complete and Everything are all 3, and ToString on a value may give any of its
    /// names.
    /// </summary>
    public enum DBLoadSaveLevel
    {
        ExportableOnly = 0,
        BaseClassOnly = 0,
        DerivedClass = 1,
        OneToManyRelationships = 2,
        Everything = 3,
        // Other names the callers use for these levels.
        None = -1,
        DB_SAVE_NONE = -1,
        Basic = 0,
        Shallow = 0,
        Minimal = 0,
        MinimumSet = 0,
        SrcTableOnly = 0,
        LoadImmutable = 0,
        FriendlyElement = 0,
        Core = 1,
        Normal = 1,
        Object = 1,
        HasIDsAndHasExtraData = 1,
        AvailablePatch = 1,
        MemberData = 2,
        Database = 2,
        Full = 3,
        All = 3,
        Complete = 3,
    }

    public interface DBSaveable
    {
        int ID { get; set; }
        string TableName { get; }
        string IDColumnName { get; }
        void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad);
    }

    public interface DBSaveable2 : DBSaveable
    {
        /// <summary>
        /// Callers that pass no level save at Everything (3).
        /// </summary>
        void OnSaveToDB(DBLoadSaveLevel whatToSave = DBLoadSaveLevel.Everything);
    }

    public interface DBUniqueName
    {
        string Name { get; set; }
        DBUniqueName TryFindDuplicate();
    }

    public delegate DataTable DataTableGetterDelegate(NameValueList parameters);
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// An object of the console that is kept in a table of the core database (TableName, keyed by
    /// IDColumn) and can be exported to XML and imported back, on this core or another. Each row
    /// carries Guid, Name, owner (ConsoleUser_Idn), SyncEnabled, Revision, LastSavedBy,
    /// LastSavedDate and SourceCore; classes that keep no table of their own are stored as XML in
    /// the Exportable table. Subclasses add their columns with [EColumn] and hook into the load,
    /// save, delete, export and import steps.
    /// </summary>
    public class Exportable : DBSaveable, DBUniqueName
    {
        const string FakeGuid = "fake";

        [ThreadStatic] static bool _exporting;
        [ThreadStatic] static bool _importing;
        static readonly Dictionary<string, int> _importedItems = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>XmlSerializers by type; cleared when the list of exportable types is reloaded.</summary>
        protected static readonly Dictionary<Type, XmlSerializer> deserializers = new Dictionary<Type, XmlSerializer>();

        string _name;
        int _revision;
        DateTime _lastSavedDate;
        SyncEnabledEnum _syncEnabled = SyncEnabledEnum.No;
        string _guid;
        bool _imported;

        /// <summary>The row as it stood before this save (null for a new row).</summary>
        [XmlIgnore]
        public Exportable _previousExportable;

        /// <summary>Objects of this class are written on the core only (a console sends them there).</summary>
        [XmlIgnore]
        public bool MustSaveAtCore;

        /// <summary>The machine of the console that saved the object.</summary>
        public string RemoteConsole = Environment.MachineName;

        /// <summary>Full names of the groups the object belongs to ("owner + group + subgroup").</summary>
        public List<string> Groups;

        /// <summary>Files named by [ExportableFile] members, carried along in an export.</summary>
        public List<FileBits> ReferencedFileBits;

        public Exportable()
        {
        }

        #region identity and columns

        [XmlIgnore]
        public int ID { get; set; } = -1;

        [EColumn]
        public virtual string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        [EColumn]
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlIgnore]
        [EColumn("ConsoleUser_Idn")]
        public int? OwnerID { get; set; }

        /// <summary>The owner's console user name; exports carry it in place of the owner's ID.</summary>
        [EColumn("cu.UserName as Owner", true)]
        public string Owner { get; set; }

        [XmlIgnore]
        public int OwnerIDAsInt
        {
            get { return OwnerID.HasValue ? OwnerID.Value : -1; }
        }

        /// <summary>The owner's name without its domain or core.</summary>
        [XmlIgnore]
        public string OwnerShort
        {
            get
            {
                if (string.IsNullOrEmpty(Owner))
                    return Owner;
                int i = Owner.LastIndexOf('\\');
                return i >= 0 ? Owner.Substring(i + 1) : Owner;
            }
        }

        [EColumn]
        public virtual SyncEnabledEnum SyncEnabled
        {
            get { return _syncEnabled; }
            set { _syncEnabled = value; }
        }

        [XmlAttribute]
        [EColumn]
        public virtual int Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        [EColumn]
        public string LastSavedBy { get; set; }

        [EColumn]
        public virtual DateTime LastSavedDate
        {
            get { return _lastSavedDate; }
            set { _lastSavedDate = value; }
        }

        /// <summary>The core the object was first saved on.</summary>
        [EColumn]
        public string SourceCore { get; set; }

        public virtual string Notes { get; set; }

        /// <summary>What kind of save this is (normal, sync, ...); groups save less during a sync.</summary>
        [XmlIgnore]
        public SaveTypeEnum SaveType { get; set; }

        public virtual string TableName
        {
            get { return "Exportable"; }
        }

        public virtual string IDColumn
        {
            get { return TableName + "_Idn"; }
        }

        [XmlIgnore]
        public string IDColumnName
        {
            get { return IDColumn; }
        }

        [XmlIgnore]
        public string ClassName
        {
            get { return GetType().FullName; }
        }

        [XmlIgnore]
        public string ClassNameShort
        {
            get { return GetType().Name; }
        }

        [XmlIgnore]
        public string ClassNameLocalized
        {
            get { return LocalizeClassname(ClassNameShort); }
        }

        [XmlIgnore]
        public string AssemblyName
        {
            get { return GetType().Assembly.GetName().Name; }
        }

        /// <summary>The object as XML, for rows of the Exportable table.</summary>
        [XmlIgnore]
        public string Data
        {
            get { return ExportToString(false); }
        }

        /// <summary>A saveable object has a real guid; "fake" marks objects that stand for no row.</summary>
        [XmlIgnore]
        public virtual bool IsSaveable
        {
            get { return string.Compare(Guid, FakeGuid, true) != 0; }
        }

        [XmlIgnore]
        public virtual bool HasImportRight
        {
            get { return true; }
        }

        [XmlIgnore]
        public virtual string FilenamePrefix
        {
            get { return Name; }
        }

        [XmlIgnore]
        public virtual GroupMemberType GroupMemberType
        {
            get { return GroupMemberType.None; }
        }

        /// <summary>The select list: every [EColumn] of the class, plain names taken from the table "e".</summary>
        [XmlIgnore]
        public virtual string EColumnNamesFormatted
        {
            get
            {
                string[] names;
                object[] unused;
                DB.GetColumns(this, out names, out unused, true);
                var sb = new StringBuilder();
                foreach (string n in names)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    if (n.IndexOf('.') < 0 && n.IndexOf(' ') < 0)
                        sb.Append("e.");
                    sb.Append(n);
                }
                return sb.ToString();
            }
        }

        /// <summary>SELECT ... FROM the table as "e", joined to the owner as "cu"; callers append WHERE.</summary>
        [XmlIgnore]
        public virtual string SelectPrefix
        {
            get
            {
                return string.Format("SELECT {0} FROM {1} e WITH(NOLOCK) LEFT OUTER JOIN ConsoleUser cu WITH(NOLOCK) ON e.{2} = cu.ConsoleUser_Idn ",
                    EColumnNamesFormatted, TableName, GetEColumnNameForProperty("OwnerID"));
            }
        }

        /// <summary>The condition that limits EnumerateInDB to objects of this kind ("" for none).</summary>
        [XmlIgnore]
        public virtual string EnumerateFilter
        {
            get { return TableName == "Exportable" ? string.Format("e.ClassName = '{0}'", ClassName) : ""; }
        }

        [XmlIgnore]
        public string And_EnumerateFilter
        {
            get
            {
                string f = EnumerateFilter;
                return string.IsNullOrEmpty(f) ? "" : " AND " + f;
            }
        }

        protected virtual string OrderBy
        {
            get { return ""; }
        }

        /// <summary>The column an [EColumn] member is kept in (its own name when the attribute names none).</summary>
        public string GetEColumnNameForProperty(string propertyName)
        {
            MemberInfo[] members = GetType().GetMember(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MemberInfo m in members)
                foreach (EColumn c in Attribute.GetCustomAttributes(m, typeof(EColumn), true))
                    return string.IsNullOrEmpty(c.ColumnName) ? m.Name : c.ColumnName;
            return propertyName;
        }

        #endregion

        #region who is working

        /// <summary>Set in the core sync service: saves then keep the incoming audit stamps and revision.</summary>
        public static bool I_Am_CoreSyncService { get; set; }

        public static string CurrentUserName
        {
            get { return DBCache.CurrentUserName; }
        }

        /// <summary>True on the thread while objects are being written out for export.</summary>
        public static bool Exporting
        {
            get { return _exporting; }
        }

        /// <summary>True on the thread while objects are being read from XML.</summary>
        public static bool Importing
        {
            get { return _importing; }
        }

        public static string LocalizeClassname(string classNameShort)
        {
            string s = null;
            try
            {
                s = DataStrings.ResourceManager.GetString("ClassName_" + classNameShort);
            }
            catch (Exception)
            {
            }
            return string.IsNullOrEmpty(s) ? classNameShort : s;
        }

        #endregion

        #region hooks

        public virtual void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        /// <summary>Runs before anything of the save is decided; subclasses prepare their columns here.</summary>
        protected virtual void BeforeSave(DBLoadSaveLevel whatToSave)
        {
        }

        /// <summary>Writes the row (insert or update by ID) and the group memberships named in Groups.</summary>
        protected virtual void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            if (!IsSaveable)
                return;
            if (_previousExportable != null && _previousExportable.ID == ID && !string.IsNullOrEmpty(_previousExportable.Guid)
                && string.Compare(_previousExportable.Guid, Guid, true) != 0)
            {
                // The row kept under another guid stays; references to ours are pointed at it.
                GuidMapper.Add(ClassNameShort, Guid, _previousExportable.Guid);
                Guid = _previousExportable.Guid;
            }
            DB.Save(DBCache.idb, this);
            SaveGroupMembership(false);
        }

        /// <summary>Runs after the row is deleted.</summary>
        public virtual void OnDeleteFromDB()
        {
        }

        public virtual void BeforeExport()
        {
            if (!ExportableSaveState.SavingToDB)
                ExportableFileInfo.PackageFiles(this);
        }

        public virtual void AfterExport()
        {
            ReferencedFileBits = null;
        }

        public virtual void AfterImport()
        {
            ExportableFileInfo.UnpackageFiles(this);
            ReferencedFileBits = null;
        }

        public static void BeforeExport(Exportable e)
        {
            e.BeforeExport();
        }

        /// <summary>Points references to other objects at the guids they were given in this import.</summary>
        protected virtual void OnHandleRemappedChildGuids()
        {
        }

        /// <summary>Another row of the same kind, name and owner, or null.</summary>
        public virtual Exportable FindDuplicate()
        {
            GetOwnerID();
            string sql = SelectPrefix + string.Format("WHERE e.{0} = ? AND e.{1} = ? AND e.{2} != ?", GetEColumnNameForProperty("Name"),
                GetEColumnNameForProperty("OwnerID"), IDColumn) + And_EnumerateFilter;
            List<Exportable> l = LoadFromDBWithSQL(GetType(), DBLoadSaveLevel.ExportableOnly, sql, Name, OwnerIDAsInt, ID);
            return l.Count > 0 ? l[0] : null;
        }

        DBUniqueName DBUniqueName.TryFindDuplicate()
        {
            return FindDuplicate();
        }

        public bool MakeNameUnique()
        {
            return DB.MakeNameUnique(this);
        }

        /// <summary>Reads the object's row again.</summary>
        public virtual bool Refresh()
        {
            if (!LoadID())
                return false;
            DataRow row = DBCache.db.ExecuteRowP(SelectPrefix + string.Format("WHERE e.{0} = ?", IDColumn), ID);
            if (row == null)
                return false;
            DB.FillFromRow(this, row, DBLoadSaveLevel.Everything);
            return true;
        }

        #endregion

        #region ids and owner

        /// <summary>Looks the ID up by guid when it is not known; true when the object has a row.</summary>
        public bool LoadID()
        {
            if (ID <= 0 && !string.IsNullOrEmpty(Guid) && IsSaveable)
                ID = GetIDFromGuid(GetType(), Guid);
            return ID > 0;
        }

        public int GetID()
        {
            LoadID();
            return ID;
        }

        public static int GetIDFromGuid(Type type, string guid)
        {
            Exportable sample = New(type);
            string sql = string.Format("SELECT e.{0} FROM {1} e WHERE e.{2} = ?", sample.IDColumn, sample.TableName, sample.GetEColumnNameForProperty("Guid"));
            return DBCache.db.ExecuteScalarP(sql, -1, guid);
        }

        /// <summary>The owner's ID: as set, else the ID of the owner named, else the current user's.</summary>
        public int GetOwnerID()
        {
            if (!(OwnerID > 0) && !string.IsNullOrEmpty(Owner))
            {
                int id = DBCache.db.ExecuteScalarP("SELECT ConsoleUser_Idn FROM ConsoleUser WHERE UserName = ?", -1, Owner);
                if (id > 0)
                    OwnerID = id;
            }
            if (!OwnerID.HasValue)
                OwnerID = DBConsoleUser.CurrentUser.ID;
            return OwnerIDAsInt;
        }

        /// <summary>Follows the sync setting of the group the object is put in.</summary>
        public void InheritSyncState(SyncEnabledEnum parentState)
        {
            if (parentState > 0 && SyncEnabled == SyncEnabledEnum.No)
                SyncEnabled = SyncEnabledEnum.InheritedYes;
            else if (parentState <= 0 && SyncEnabled == SyncEnabledEnum.InheritedYes)
                SyncEnabled = SyncEnabledEnum.No;
        }

        public virtual List<ECustomGroup> FindGroupsMemberBelongsTo()
        {
            if (GroupMemberType == GroupMemberType.None || !LoadID())
                return new List<ECustomGroup>();
            return ECustomGroup.FindGroupsMemberBelongsTo(GroupMemberType, ID);
        }

        /// <summary>Puts the object into each group named in Groups, creating missing groups; force re-adds it where it already is.</summary>
        public void SaveGroupMembership(bool force)
        {
            if (Groups == null || Groups.Count == 0 || GroupMemberType == GroupMemberType.None || ID <= 0)
                return;
            foreach (string fullName in Groups)
            {
                if (string.IsNullOrEmpty(fullName))
                    continue;
                ECustomGroup group = ECustomGroup.FindOrCreateGroup(GroupMemberType, fullName, true);
                if (group == null || (!force && group.ContainsMember(ID)))
                    continue;
                try
                {
                    group.NewMember(ID);
                }
                catch (DuplicateNameException)
                {
                }
            }
        }

        #endregion

        #region save and delete

        public string SaveToDB()
        {
            return SaveToDB(false, DBLoadSaveLevel.Everything);
        }

        public string SaveToDB(DBLoadSaveLevel whatToSave)
        {
            return SaveToDB(false, whatToSave);
        }

        /// <summary>
        /// Saves the object: a known guid (or ID) updates its row, else a new row and guid are made.
        /// Returns the guid.
        /// </summary>
        public string SaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            bool outermost = !ExportableSaveState.SavingToDB;
            SaveTypeEnum oldType = ExportableSaveState.GlobalSaveType;
            if (outermost)
                ExportableSaveState.GlobalSaveType = SaveType;
            ExportableSaveState.SavingToDB = true;
            bool mapping = GuidMapper.Enabled;
            try
            {
                if (_imported && !HasImportRight)
                    throw new UnauthorizedAccessException(string.Format("No right to import {0} '{1}'", ClassNameLocalized, Name));
                string key = ClassName + "|" + Guid;
                if (mapping && IsSaveable && !string.IsNullOrEmpty(Guid))
                {
                    lock (_importedItems)
                    {
                        int savedId;
                        if (_importedItems.TryGetValue(key, out savedId))
                        {
                            ID = savedId;
                            return Guid;
                        }
                    }
                }

                BeforeSave(whatToSave);
                FindPrevious();
                if (failIfCoresDontMatch && _previousExportable != null && !string.IsNullOrEmpty(_previousExportable.SourceCore)
                    && !string.IsNullOrEmpty(SourceCore) && string.Compare(_previousExportable.SourceCore, SourceCore, true) != 0)
                    throw new InvalidOperationException(string.Format("{0} '{1}' belongs to core {2}, not {3}", ClassNameLocalized, Name, _previousExportable.SourceCore, SourceCore));
                StampForSave();
                if (mapping)
                    OnHandleRemappedChildGuids();
                OnSaveToDB(failIfCoresDontMatch, whatToSave);

                if (mapping && IsSaveable && !string.IsNullOrEmpty(Guid))
                    lock (_importedItems)
                        _importedItems[key] = ID;
                if (IsSaveable && ID > 0)
                    CoreSyncRequest.Add(this, CoreSyncActionEnum.Save);
                return Guid;
            }
            finally
            {
                if (outermost)
                {
                    ExportableSaveState.SavingToDB = false;
                    ExportableSaveState.GlobalSaveType = oldType;
                }
            }
        }

        /// <summary>Saves through the given core: in its database, or by its web service.</summary>
        public string SaveToDB(string coreName, bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave, SaveMethod method)
        {
            if (method == SaveMethod.WebService)
            {
                string guid = GetCoreRequest(coreName).SaveExportableToDatabase(ExportToByteArray(), AssemblyName, ClassName, failIfCoresDontMatch, (int)whatToSave);
                if (!string.IsNullOrEmpty(guid))
                    Guid = guid;
                LoadID();
                return guid;
            }
            return SaveToDB(failIfCoresDontMatch, whatToSave);
        }

        /// <summary>The core's request web service.</summary>
        public static Core_Request.CoreRequest GetCoreRequest(string coreName)
        {
            return new Core_Request.CoreRequest(coreName);
        }

        void FindPrevious()
        {
            _previousExportable = null;
            if (!IsSaveable)
                return;
            if (string.IsNullOrEmpty(Guid))
            {
                if (ID > 0)
                    _previousExportable = LoadFromDB(GetType(), DBLoadSaveLevel.ExportableOnly, ID);
                if (_previousExportable == null)
                {
                    ID = -1;
                    Guid = System.Guid.NewGuid().ToString();
                }
                else
                    Guid = _previousExportable.Guid;
                return;
            }
            _previousExportable = LoadFromDB(GetType(), DBLoadSaveLevel.ExportableOnly, Guid);
            ID = _previousExportable == null ? -1 : _previousExportable.ID;
        }

        void StampForSave()
        {
            if (!IsSaveable)
                return;
            if (string.IsNullOrEmpty(SourceCore))
                SourceCore = DBCache.db.CoreName;
            if (I_Am_CoreSyncService)
                return;
            GetOwnerID();
            LastSavedBy = ExportableChange.AuditUsername;
            LastSavedDate = DateTime.Now;
            if (_previousExportable != null)
                Revision = Math.Max(Revision, _previousExportable.Revision) + 1;
        }

        /// <summary>Deletes the object's row; subclasses delete what hangs on it in OnDeleteFromDB.</summary>
        public void DeleteFromDB()
        {
            if (!LoadID())
                return;
            DB.Delete(DBCache.idb, this);
            OnDeleteFromDB();
            CoreSyncRequest.Add(this, CoreSyncActionEnum.Delete);
        }

        #endregion

        #region load

        /// <summary>A new object of the type, made by its parameterless constructor.</summary>
        public static Exportable New(Type type)
        {
            return (Exportable)Activator.CreateInstance(type, true);
        }

        /// <summary>The object of the row; rows of the Exportable table are read from their XML.</summary>
        public static Exportable GetFromRow(Type type, DataRow row, DBLoadSaveLevel whatToLoad)
        {
            Exportable o = null;
            if (row.Table.Columns.Contains("Data") && row.Table.Columns.Contains("ClassName") && row["Data"] != DBNull.Value
                && New(type).TableName == "Exportable")
                o = ImportFromString(row["Data"].ToString(), type);
            if (o == null)
                o = New(type);
            DB.FillFromRow(o, row, whatToLoad);
            return o;
        }

        public static Exportable LoadFromDB(Type type, int id)
        {
            return LoadFromDB(type, DBLoadSaveLevel.Everything, id);
        }

        public static Exportable LoadFromDB(Type type, string guid)
        {
            return LoadFromDB(type, DBLoadSaveLevel.Everything, guid);
        }

        public static Exportable LoadFromDB(Type type, DBLoadSaveLevel whatToLoad, int id)
        {
            Exportable sample = New(type);
            List<Exportable> l = LoadFromDBWithSQL(type, whatToLoad, sample.SelectPrefix + string.Format("WHERE e.{0} = ?", sample.IDColumn), id);
            return l.Count > 0 ? l[0] : null;
        }

        public static Exportable LoadFromDB(Type type, DBLoadSaveLevel whatToLoad, string guid)
        {
            Exportable sample = New(type);
            guid = GuidMapper.Lookup(sample.ClassNameShort, guid);
            List<Exportable> l = LoadFromDBWithSQL(type, whatToLoad, sample.SelectPrefix + string.Format("WHERE e.{0} = ?", sample.GetEColumnNameForProperty("Guid")), guid);
            return l.Count > 0 ? l[0] : null;
        }

        public static List<Exportable> LoadFromDBByColumn(Type type, string column, object value)
        {
            Exportable sample = New(type);
            return LoadFromDBWithSQL(type, DBLoadSaveLevel.Everything,
                sample.SelectPrefix + string.Format("WHERE e.{0} = ?", column) + sample.And_EnumerateFilter + " " + sample.OrderBy, value);
        }

        public static List<Exportable> LoadFromDBByFilter(Type type, DBLoadSaveLevel whatToLoad, string filter, params object[] args)
        {
            return LoadFromDBByFilter(New(type), whatToLoad, filter, args);
        }

        /// <summary>The objects of the sample's kind (its EnumerateFilter) that pass the filter.</summary>
        public static List<Exportable> LoadFromDBByFilter(Exportable sample, DBLoadSaveLevel whatToLoad, string filter, params object[] args)
        {
            string sql = sample.SelectPrefix + "WHERE " + filter + sample.And_EnumerateFilter + " " + sample.OrderBy;
            return LoadFromDBWithSQL(sample.GetType(), whatToLoad, sql, args);
        }

        public static Exportable LoadFromDBByNameAndOwner(Type type, string name, int ownerID)
        {
            Exportable sample = New(type);
            string sql = sample.SelectPrefix + string.Format("WHERE e.{0} = ? AND e.{1} = ?", sample.GetEColumnNameForProperty("Name"),
                sample.GetEColumnNameForProperty("OwnerID")) + sample.And_EnumerateFilter;
            List<Exportable> l = LoadFromDBWithSQL(type, DBLoadSaveLevel.Everything, sql, name, ownerID);
            return l.Count > 0 ? l[0] : null;
        }

        public static List<Exportable> LoadFromDBWithSQL(Type type, string sql, params object[] args)
        {
            return LoadFromDBWithSQL(type, DBLoadSaveLevel.Everything, sql, args);
        }

        public static List<Exportable> LoadFromDBWithSQL(Type type, DBLoadSaveLevel whatToLoad, string sql, params object[] args)
        {
            var result = new List<Exportable>();
            DataTable dt = DBCache.db.ExecuteDataTableP(sql, args ?? new object[0]);
            foreach (DataRow row in dt.Rows)
                result.Add(GetFromRow(type, row, whatToLoad));
            return result;
        }

        public static List<T> LoadFromDBWithSQL<T>(string sql, params object[] args) where T : Exportable
        {
            return LoadFromDBWithSQL(typeof(T), DBLoadSaveLevel.Everything, sql, args).ConvertAll(e => (T)e);
        }

        /// <summary>All objects of this one's kind.</summary>
        public List<Exportable> EnumerateInDB()
        {
            return EnumerateInDB(this, DBLoadSaveLevel.Everything);
        }

        public static List<Exportable> EnumerateInDB(Type type)
        {
            return EnumerateInDB(New(type), DBLoadSaveLevel.Everything);
        }

        public static List<Exportable> EnumerateInDB(Type type, DBLoadSaveLevel whatToLoad)
        {
            return EnumerateInDB(New(type), whatToLoad);
        }

        static List<Exportable> EnumerateInDB(Exportable sample, DBLoadSaveLevel whatToLoad)
        {
            string filter = sample.EnumerateFilter;
            string sql = sample.SelectPrefix + (string.IsNullOrEmpty(filter) ? "" : "WHERE " + filter) + " " + sample.OrderBy;
            return LoadFromDBWithSQL(sample.GetType(), whatToLoad, sql);
        }

        #endregion

        #region export and import

        /// <summary>A StringWriter that declares UTF-8 in the XML it is given.</summary>
        public class UTF8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        /// <summary>
        /// The serializer for the type, knowing every exportable type of the core (CoreSyncType),
        /// so lists of Exportable hold objects of any of them.
        /// </summary>
        public static XmlSerializer GetSerializer(Type type)
        {
            lock (deserializers)
            {
                XmlSerializer s;
                if (deserializers.TryGetValue(type, out s))
                    return s;
                var extra = new List<Type>();
                if (typeof(Exportable).IsAssignableFrom(type) || type == typeof(ExportableChange))
                {
                    try
                    {
                        foreach (Type t in ExportableContainer.PossibleExportableTypes ?? new Type[0])
                            if (t != type && !extra.Contains(t))
                                extra.Add(t);
                    }
                    catch (Exception e)
                    {
                        RollingLog.Log("GetSerializer: exportable types not known: {0}", e.Message);
                    }
                }
                s = new XmlSerializer(type, extra.ToArray());
                deserializers[type] = s;
                return s;
            }
        }

        static void ForEach(Exportable root, Action<Exportable> action)
        {
            action(root);
            ExportableContainer c = root as ExportableContainer;
            if (c != null)
                foreach (Exportable item in c.Items)
                    if (item != null)
                        ForEach(item, action);
        }

        /// <summary>The object as XML. exporting marks it as going out of this core (members meant only for export are written).</summary>
        public string ExportToString(bool exporting)
        {
            bool old = _exporting;
            _exporting = exporting;
            try
            {
                ForEach(this, e => e.BeforeExport());
                XmlSerializer s = GetSerializer(GetType());
                using (StringWriter sw = new UTF8StringWriter())
                {
                    using (XmlTextWriter w = new XmlTextWriter(sw))
                    {
                        w.Formatting = Formatting.Indented;
                        lock (s)
                            s.Serialize(w, this);
                    }
                    return sw.ToString();
                }
            }
            finally
            {
                ForEach(this, e => e.AfterExport());
                _exporting = old;
            }
        }

        public byte[] ExportToByteArray()
        {
            return Encoding.UTF8.GetBytes(ExportToString(true));
        }

        public void ExportToFile(string path)
        {
            File.WriteAllBytes(path, ExportToByteArray());
        }

        /// <summary>
        /// Imports the objects of an exported file. Saves that follow take part in the import
        /// (guids remapped, each item saved once, import rights checked) until
        /// ClearImportedItemCache.
        /// </summary>
        public static Exportable Import(Stream stream, Type type)
        {
            Exportable e;
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                e = ImportFromString(reader.ReadToEnd(), type);
            if (e != null)
            {
                GuidMapper.Enabled = true;
                ForEach(e, x => x._imported = true);
            }
            return e;
        }

        public static Exportable ImportFromByteArray(byte[] data, Type type)
        {
            if (data == null)
                return null;
            return ImportFromString(Encoding.UTF8.GetString(data), type);
        }

        /// <summary>Reads an object of the type from XML and runs the AfterImport of it and its items.</summary>
        public static Exportable ImportFromString(string xml, Type type)
        {
            XmlSerializer s = GetSerializer(type);
            Exportable e;
            bool old = _importing;
            _importing = true;
            try
            {
                using (var reader = new StringReader(xml.TrimStart('\uFEFF')))
                    lock (s)
                        e = (Exportable)s.Deserialize(reader);
            }
            finally
            {
                _importing = old;
            }
            if (e != null)
                ForEach(e, x => x.AfterImport());
            return e;
        }

        /// <summary>Ends the import: forgets the items saved and the guids remapped.</summary>
        public static void ClearImportedItemCache()
        {
            lock (_importedItems)
                _importedItems.Clear();
            GuidMapper.Clear();
            GuidMapper.Enabled = false;
        }

        /// <summary>A copy of the object, as an export and import would make it, with no row yet.</summary>
        public Exportable MakeCompleteCopy()
        {
            Exportable copy = ImportFromByteArray(ExportToByteArray(), GetType());
            if (copy == null)
                return null;
            copy.ID = -1;
            copy.Guid = null;
            copy._previousExportable = null;
            return copy;
        }

        #endregion
    }
}

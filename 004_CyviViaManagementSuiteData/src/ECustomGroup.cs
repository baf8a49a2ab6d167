/*
 * Models a tree of custom groups stored in the CustomGroup table, where each row has a type, an
 * owner, an optional parent row and a separate link table that ties member records to the group.
 * Derived classes supply the group type, the link table and a sample member instance. This base
 * class builds the SQL, walks parent chains into " + " paths, finds or creates roots and child
 * groups by name, and links, unlinks and re-owns members. Saving a group also saves its loaded
 * members and subgroups. The static passes near the end carry sync-enabled state from groups down
 * to subgroups, members and packages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CyviVia.ManagementSuite.Database;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections;
using System.ComponentModel;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// A custom group row with lazily loaded Members and SubGroups caches. The parent link is held
    /// twice, as parentID and as _parentGuid, and the guid wins: changing parentGuid clears
    /// parentID, so LoadParentGroupIdn resolves it again before the next save.
    /// </summary>
    public class ECustomGroup : Exportable
    {
        /// <summary>
        /// Persisted read-only flag. Add sets it, and FindSubGroups filters children by it when
        /// SubGroupsShouldMatchReadOnlyState is overridden to return true.
        /// </summary>
        [EColumn]
        public bool ReadOnly;

        /// <summary>
        /// Database key of the parent group. A value of -1 means not resolved yet, and 0 marks a
        /// root set through a dummy parent. Any value of 0 or less is written as NULL through
        /// __parentIDNullWhenNegative.
        /// </summary>
        [XmlIgnore]
        public int parentID = -1;
        /// <summary>
        /// Backing store for the parent's guid. It may hold null after SetParent with a dummy
        /// parent, which the parentGuid getter reports as an empty string.
        /// </summary>
        private string _parentGuid = "";

        /// <summary>
        /// Maps parentID to the nullable ParentCustomGroup_Idn column. For example, parentID 0 or
        /// -1 saves as NULL and parentID 42 saves as 42, while a NULL loaded from the database
        /// becomes -1.
        /// </summary>
        [XmlIgnore]
        [EColumn("ParentCustomGroup_Idn")]
        protected int? __parentIDNullWhenNegative { get { return (parentID <= 0) ? null : (int?)parentID; } set { if(value != null)parentID = value.Value; else parentID = -1; } }

        public override string TableName
        {
            get { return "CustomGroup"; }
        }
        /// <summary>
        /// The link table holding CustomGroup_Idn and Member_Idn pairs for this group type. Every
        /// membership query below formats it into its SQL, and the base getter throws, so a derived
        /// class with members must override it.
        /// </summary>
        public virtual string MemberTable
        {
            get { throw new Exception("MemberTable was not overridden in ECustomGroup class"); }
        }

        [XmlIgnore]
        public virtual string MemberDBTableName
        {
            get
            {
                // Unlike MemberTable this does not throw: it logs and returns a placeholder name.
                // Callers such as IncrementMemberRevision and
                // ChangeMemberOwnerAndIncrementRevision then build their SQL against that
                // placeholder instead of stopping.
                string error = string.Format("MemberDBTableName was not overridden by {0}. Trying to drag and drop on a custom group?",ClassName);
                RollingLog.Log(error);
                return "MemberDBTableName_was_not_overridden"; 
            }
        }

        [XmlIgnore]
        public virtual string MemberDBIDColumnName
        {
            // Derived from the member table name: if MemberDBTableName returned Foo this gives
            // Foo_Idn, the key column used by the revision and owner updates.
            get { return string.Format("{0}_Idn", MemberDBTableName); }
        }

        /// <summary>
        /// Owner column on the member table that ChangeMemberOwnerAndIncrementRevision compares and
        /// updates.
        /// </summary>
        [XmlIgnore]
        public virtual string MemberDBOwnerColumn { get { return "ConsoleUser_Idn"; } }


        /// <summary>
        /// Filled from the ParentGroup join added in SelectPrefix when a row is loaded. Its setter,
        /// unlike the parentGuid setter, leaves parentID untouched, so setting it during a load
        /// does not reset parentID to -1.
        /// </summary>
        [XmlIgnore]
        [EColumn("parentGroup.Guid as ParentGuid", true)]
        public string __parentGuidNoResetParentIDWhenSetting
        {
            get
            {
                return _parentGuid;
            }
            set
            {
                _parentGuid = value;
            }
        }

        /// <summary>
        /// Public parent guid; reads never return null. Setting a different value resets parentID
        /// to -1, so LoadParentGroupIdn looks the key up again from the guid. Setting the same
        /// value keeps the known parentID.
        /// </summary>
        public string parentGuid
        {
            get
            {
                return (_parentGuid != null) ? _parentGuid : "";
            }
            set
            {
                if( 0 != string.Compare(_parentGuid, value) )
                {
                    parentID = -1;
                    _parentGuid = value;
                }
            }
        }

        /// <summary>
        /// Value written to the Type column: GroupType with the GroupIsReadOnly flag masked off.
        /// The setter discards loaded values, so the type always comes from the derived class and
        /// not from the row.
        /// </summary>
        [EColumn("Type")]
        protected GroupMemberType __GroupType
        {
            get { return GroupType & ~GroupMemberType.GroupIsReadOnly; }
            set { return; }
        }

        /// <summary>
        /// Instance of the member class, used to read its select prefix, table name and ID column.
        /// The base getter throws, so GetMembers and OnSetOwner work only when a derived class
        /// overrides it.
        /// </summary>
        public virtual Exportable MemberSampleInstance
        {
            get { throw new Exception("CustomGroup derived class did not implement MemberSampleInstance property"); }
        }

        /// <summary>
        /// Group type of the derived class. The base throws, and many queries, the factory in New
        /// and the root lookups depend on it.
        /// </summary>
        public virtual GroupMemberType GroupType
        {
            get { throw new Exception(string.Format("GroupType was not overridden in class {0}", GetType().Name)); }
        }

        public List<Exportable> Members
        {
            // Lazy cache of member objects. It returns null during a Sync save and whenever
            // CopyToCore.DeferExport reports that the list should be deferred. The list is loaded
            // on the first read unless Importing is set, so during an import it stays as assigned.
            // Assigning null forces a reload on the next read.
            get
            {
                if (ExportableSaveState.GlobalSaveType == SaveTypeEnum.Sync)
                    return null;

                if (_members == null && !Importing)
                    _members = GetMembers();
                if (CopyToCore.DeferExport(_members))
                {
                    return null;
                }
                return _members;
            }
            set { _members = value; }
        }

        public List<Exportable> GetMembers()
        {
            return GetMembers(null);
        }

        virtual public List<Exportable> GetMembers(string additionalFilter)
        {
            // The base MemberSampleInstance throws before this null check is reached, so the check
            // only catches overrides that return null.
            if (MemberSampleInstance == null)
                throw new Exception("You must override GetMembers or else implement MemberSampleInstance");

            // Selects members through the member class's own select prefix, keeping rows whose key
            // is linked to this group's ID in MemberTable. An additionalFilter such as
            // e.SyncEnabled = 0 is joined on with AND.
            string sql = MemberSampleInstance.SelectPrefix + string.Format(" WHERE e.{0} in (SELECT Member_Idn from {1} where CustomGroup_Idn = ?)", 
                MemberSampleInstance.IDColumnName, this.MemberTable);
            if (!string.IsNullOrEmpty(additionalFilter))
                sql += " AND " + additionalFilter;
            return LoadFromDBWithSQL(MemberSampleInstance.GetType(),  DBLoadSaveLevel.Everything,sql, ID);
        }
        protected List<Exportable> _members;
        /// <summary>
        /// True once a member list has been loaded or assigned. The save paths check it so that
        /// saving never triggers a lazy member load.
        /// </summary>
        protected virtual bool MembersLoaded
        {
            get
            {
                return _members != null;
            }
        }

        private List<ECustomGroup> _subGroups;
        public List<ECustomGroup> SubGroups
        {
            // Lazy cache of the direct child groups from FindSubGroups, with the same Sync and
            // Importing rules as Members. It stays null while this group has no Guid, and then
            // queries again on each read. OnSaveToDB saves the list as assigned, so children added
            // to it before a save are created.
            get
            {
                if( ExportableSaveState.GlobalSaveType == SaveTypeEnum.Sync )
                    return null;

                if (_subGroups == null && !Importing)
                    _subGroups = FindSubGroups();
                return _subGroups;
            }
            set
            {
                _subGroups = value;
            }
        }

        public override string SelectPrefix
        {
            get
            {
                // Adds the ParentGroup alias as an outer join, so root rows, which have no parent,
                // still load. The parent guid column and the filter in FindSubgroupsOfAllRoots
                // both read that alias.
                return base.SelectPrefix + " LEFT OUTER JOIN CustomGroup ParentGroup on e.ParentCustomGroup_Idn = ParentGroup.CustomGroup_Idn ";
            }
        }

        public override string EnumerateFilter
        {
            get
            {
                // Restricts enumeration to rows whose Type equals this group type cast to its
                // number. The All type returns an empty filter, which means no restriction.
                GroupMemberType filterVal = GroupType;
                if(filterVal == GroupMemberType.All)
                    return "";
                return string.Format("e.Type = {0}", (int)GroupType);
            }
        }

        public List<ECustomGroup> GetCustomGroupList()
        {
            // Builds the path from the top-most ancestor down to this group, using only groups of
            // this class owned by the same owner. All of them are loaded once into a dictionary
            // keyed by Guid, and the chain is then followed through parentGuid.
            string sql = SelectPrefix + "WHERE e.ConsoleUser_Idn = ?";
            GetOwnerID();
            List<Exportable> groups = LoadFromDBWithSQL(GetType(), DBLoadSaveLevel.DerivedClass, sql, OwnerID);
            Dictionary<string, ECustomGroup> guids = new Dictionary<string, ECustomGroup>();
            foreach (ECustomGroup group in groups)
                guids[group.Guid] = group;

            List<ECustomGroup> groupList = new List<ECustomGroup>();

            // Each pass inserts the current group at the front, then looks up its parent. The walk
            // ends when the parent guid is not in the dictionary: a root with an empty parentGuid,
            // or a parent owned by someone else. It also ends when the found parent names itself
            // as its own parent, and that parent is then not added. Example: C under B under root
            // A gives [A, B, C].
            ECustomGroup parent = this;
            string parentOld;
            do
            {
                groupList.Insert(0, parent);
                parentOld = parent.parentGuid;
            } while (guids.TryGetValue(parent.parentGuid, out parent) && parentOld != parent.parentGuid); 

            
            // root task user groups should show computer/user tasks as part of the 
            // "path" even though the tasks are not really members of that group.
            if ((this is ETaskUserGroup) && OwnerIDAsInt > 0)
                groupList.Insert(0, GetRoot(GroupMemberType.RootTasksGroup,OwnerIDAsInt));

            return groupList;
        }

        public List<string> GetFullNameList()
        {
            // Turns the path into display segments. The first group contributes its OwnerShort and
            // every later one its Name, so root A, B, C gives [A.OwnerShort, B.Name, C.Name]. For
            // a task user group, the prepended root tasks group supplies that owner segment
            // instead.
            List<ECustomGroup> customGroupList = GetCustomGroupList();
            List<string> fullGroupList = new List<string>();

            foreach (ECustomGroup group in customGroupList)
            {
                if (fullGroupList.Count == 0)
                    fullGroupList.Add(group.OwnerShort);
                else
                    fullGroupList.Add(group.Name);
            }

            return fullGroupList;
        }

        private string _fullNameCached;
        /// <summary>
        /// Caches the first GetFullName result for the life of this object, so later renames or
        /// moves do not show here. GetFullName queries again on every call.
        /// </summary>
        public string GetFullNameCached()
        {
            if (_fullNameCached == null)
                _fullNameCached = GetFullName();
            return _fullNameCached;
        }

        public string GetFullName()
        {
            // Joins the segments with " + ", the format that SplitGroupNames and FindOrCreateGroup
            // parse. Segments [x, A, B] build " + x + A + B", and the trim leaves "x + A + B". The
            // trim strips every leading space and plus sign, including any at the start of the
            // first segment.
            string name = "";
            List<string> segments = GetFullNameList();

            foreach (string n in segments)
                name = string.Format("{0} + {1}", name, n);

            name = name.TrimStart(new char[] { ' ', '+' });
            return name;
        }

        /// <summary>
        /// works only when current user has access to the specified root group or when full path includes the owner that should be used
        /// </summary>
        /// <param name="groupType"></param>
        /// <param name="fullPath"></param>
        /// <param name="allowDifferentOwner"></param>
        /// <returns></returns>
        public static ECustomGroup FindOrCreateGroup(GroupMemberType groupType, string fullPath, bool allowDifferentOwner)
        {
            // Starts from the current console user's root of groupType. The first path segment may
            // then switch the walk to another owner's root.
            ECustomGroup root = ECustomGroup.GetRoot(groupType, DBConsoleUser.CurrentUser.ID);
            return root.FindOrCreateGroup(fullPath, allowDifferentOwner);
        }

        /// <summary>
        /// " + " delimited string for identifying group names (not including this group name)
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public ECustomGroup FindOrCreateGroup(string fullPath, bool allowDifferentOwner)
        {
            // The first segment names an owner. When allowDifferentOwner is set and a user with
            // that name exists and differs from this group's owner, the walk restarts at that
            // user's root of the same type; otherwise the segment is skipped. Each later segment
            // is found or created under the current group, so "owner + A + B" returns B, creating
            // A and B where they are missing.
            string[] names = SplitGroupNames(fullPath);
            int cnt = 0;
            ECustomGroup cur = this;
            foreach (string n in names)
            {
                if (cnt++ == 0)
                {
                    if (allowDifferentOwner)
                    {
                        DBConsoleUser user = DBConsoleUser.Get(n, true);
                        if (user != null && user.ID != OwnerIDAsInt)
                            cur = GetRoot(GroupType, user.ID);
                    }
                }
                else
                {
                    cur = cur.NewGroup(n);
                }
            }
            return cur;
        }

        
        /// <summary>
        /// works only when current user has access to the specified root group or when full path includes the owner that should be used
        /// </summary>
        /// <param name="groupType"></param>
        /// <param name="fullPath"></param>
        /// <param name="allowDifferentOwner"></param>
        /// <returns></returns>
        public static ECustomGroup FindGroup(GroupMemberType groupType, string fullPath, bool allowDifferentOwner)
        {
            // Chooses the root the same way as the static FindOrCreateGroup, but nothing is
            // created.
            ECustomGroup root = ECustomGroup.GetRoot(groupType, DBConsoleUser.CurrentUser.ID);
            return root.FindGroup(fullPath, allowDifferentOwner);
        }

        /// <summary>
        /// " + " delimited string for identifying group names (not including this group name) returns null when not found
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public ECustomGroup FindGroup(string fullPath, bool allowDifferentOwner)
        {
            // Parses the path like FindOrCreateGroup, owner segment first, but uses FindChild for
            // each later segment. It returns null as soon as one segment is missing. A path with
            // only the owner segment returns the starting root itself.
            string[] names = SplitGroupNames(fullPath);
            int cnt = 0;
            ECustomGroup cur = this;
            foreach (string n in names)
            {
                if (cnt++ == 0)
                {
                    if (allowDifferentOwner)
                    {
                        DBConsoleUser user = DBConsoleUser.Get(n, true);
                        if (user != null && user.ID != OwnerIDAsInt)
                            cur = GetRoot(GroupType, user.ID);
                    }
                }
                else
                {
                    cur = cur.FindChild(n);
                    if (cur == null)
                        return null;
                }
            }
            return cur;
        }

        /// <summary>
        /// Loads all custom groups regardless of who owner is
        /// </summary>
        /// <param name="type">type of the derived CustomGroup being found (ECustomGroup derived)</param>
        /// <returns></returns>
        public static List<ECustomGroup> LoadCustomGroups(Type type)
        {
            // A sample of the requested class supplies the select prefix and the group type. Every
            // group of that type is then loaded whatever its owner, and a null table from the
            // database gives null.
            ECustomGroup custom = (ECustomGroup)New(type);
            List<ECustomGroup> ret = new List<ECustomGroup>();
            CyviViaDatabase db = DBCache.db;

            string sql = custom.SelectPrefix +  " WHERE e.type = ?";
            
            DataTable table = db.ExecuteDataTableP(sql, (int)custom.GroupType);
            if (table == null) return null;

            // With no rows yet, the root for owner 1, which GetRootName labels with the Public
            // text, is fetched or created and returned alone. Task user groups skip this and
            // return an empty list.
            if (table.Rows.Count == 0 && !(custom is ETaskUserGroup))
            {
                ret.Add(GetRoot(db, custom.GroupType, 1, true));
                return ret;
            }


            foreach (DataRow row in table.Rows)
            {
                ECustomGroup group = ECustomGroup.New(type, row);
                ret.Add(group);
            }

            return ret;
        }
        public override string FilenamePrefix
        {
            get
            {
                // Exported file names start with the group's Name.
                return Name;
            }
        }
        /// <summary>
        /// changes the owner of this custom group and saves it to the db
        /// as well as all members and subgroups recursively
        /// will not change owner of the parent groups or the parent group member group
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool SetOwner(string username, int consoleUser_Idn)
        {
            // don't allow anyone to set a group to a different owner
            // than the group they're part of
            ECustomGroup parent = GetParent();
            // When the parent belongs to a different positive owner, the group is moved under the
            // new owner's root instead. SetParent then re-owns it through SetOwnerInternal with
            // that root's owner, so username is not used on this path.
            if (parent != null && parent.OwnerID > 0 && parent.OwnerID != consoleUser_Idn)
            {
                parent = GetRoot(GroupType,consoleUser_Idn);
                return SetParent(parent);
            }
               
            return SetOwnerInternal(username,consoleUser_Idn);
        }

        public virtual ECustomGroup GetParent()
        {

            // Returns null for a root with an empty parentGuid, for the "fake" placeholder
            // (compared case-insensitively), and whenever the load throws. Otherwise the parent is
            // loaded as the same class as this group.
            try
            {
                if (String.IsNullOrEmpty(parentGuid) || 0 == string.Compare(parentGuid,"fake",true))
                    return null;

                return (ECustomGroup)ECustomGroup.LoadFromDB(GetType(), parentGuid);
            }
            catch
            {
                return null;
            }

        }

        protected bool SetOwnerInternal(string username, int consoleUser_Idn)
        {
            // Sets the owner in memory and, when consoleUser_Idn is 0 or less, resolves the ID
            // from username; false is returned if that still gives 0 or less. Member owners are
            // updated through OnSetOwner before the group row itself. Subgroups are re-owned
            // afterwards through SetOwner, so one failing subgroup makes the result false without
            // undoing the others.
            Owner = username;
            OwnerID = consoleUser_Idn;

            if (OwnerID <= 0)
                OwnerID = DBCache.db.ExecuteScalarP("Select ConsoleUser_Idn from ConsoleUser where username = ?", username);

            if (OwnerID <= 0)
                return false;

            CyviViaDatabase db = DBCache.db;
            OnSetOwner();
            string sql = "update CustomGroup set ConsoleUser_Idn = ? Where guid = ?";
            bool ret = true;

            try
            {
                // If this update throws, false is returned before any subgroup is touched,
                // although the members were already re-owned by OnSetOwner.
                db.ExecuteNonQueryP(sql, OwnerID, Guid);
            } catch 
            {
                return false;
            }

            foreach (ECustomGroup g in FindSubGroups())
                if (!g.SetOwner(Owner, OwnerID.Value))
                    ret = false;

            return ret;
        }

        protected virtual void OnSetOwner()
        {
            // Sets the owner column of every member linked to this group in one update. The column
            // name comes from this group's mapping for OwnerID and is applied to the member's
            // table, and the member rows are picked through MemberTable by this group's ID.
            if (MemberSampleInstance == null)
                return;

            string tableName = MemberSampleInstance.TableName;
            string colName = this.GetEColumnNameForProperty("OwnerID");
            string idCol = MemberSampleInstance.IDColumnName;

            DBCache.db.ExecuteNonQueryP(
                string.Format("Update {0} set {1} = ? where {2} in \r\n\t\t\t\t\t\t\t\t(select Member_Idn from {3} where CustomGroup_Idn = ?)",
                tableName, colName, idCol,MemberTable), -1, OwnerID, ID);
        }

        /// <summary>
        /// sets the parent loading the ECustomGroup from db by guid - also sets owner
        /// parent must not be one of the subgroups belonging to this group otherwise circular reference will result
        /// </summary>
        /// <param name="guid"></param>
        public bool SetParent(string guid)
        {
            // Loads the new parent as the same class as this group. A guid that loads nothing, or
            // any load error, gives false.
            try
            {
                ECustomGroup group = (ECustomGroup)ECustomGroup.LoadFromDB(GetType(), guid);
                if (group == null)
                    return false;

                return SetParent(group);
            } catch
            {
                return false;
            }
        }
        /// <summary>
        /// parent must not be one of the subgroups belonging to this group otherwise circular reference will result
        /// </summary>
        /// <param name="parent"></param>
        public bool SetParent(ECustomGroup parent)
        {
            // Points this group at parent and saves it. A dummy parent makes this a root with
            // parentID 0 and a null guid, so ParentCustomGroup_Idn is saved as NULL. Sync state
            // and owner then follow the parent, and the save is at ExportableOnly level. On
            // failure the error is logged, the transaction is rolled back and false is returned,
            // while the in-memory parent fields keep their new values.
            string origGuid = this._parentGuid;

            // allows null as a valid parent
            if (parent is EDummyCustomGroup)
            {
                parentID = 0;
                _parentGuid = null;
            } else {
                parentID = parent.ID;
                _parentGuid = parent.Guid;
            }

            CyviViaDatabase db = DBCache.db;

            try
            {
                InheritSyncState(parent.SyncEnabled);
                SetOwnerInternal(parent.Owner, parent.OwnerID.Value);
                SaveToDB(false, DBLoadSaveLevel.ExportableOnly);
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                db.RollbackTransaction();
                return false;
            }

            return true;
        }

        public static int GetGroupIdnFromPossibleGuid(string guid)
        {
            // Accepts either a numeric key or a guid. "42" converts directly to 42, and a null
            // string converts to 0 without a query. Any string that Convert.ToInt32 rejects falls
            // through to a lookup by Guid.
            try
            {   // maybe the guid is actually an int already
                return Convert.ToInt32(guid);
            }
            catch {}

            int idn = DBCache.db.ExecuteScalarP("SELECT cg.CustomGroup_Idn from CustomGroup cg WHERE cg.Guid = ?", -1, guid);
            return idn;
        }

        protected override void BeforeSave(Data.DBLoadSaveLevel whatToSave)
        {
            // Resolves parentID from the parent guid first, so the parent key is known before the
            // base class continues the save.
            LoadParentGroupIdn();
            base.BeforeSave(whatToSave);
        }

        /// <summary>
        /// clears out guid information so that this object can start a fresh tree on a new Save operation
        /// will cause child objects to not be updated in the db (only this and child objects)
        /// </summary>
        public void ClearGuids(bool includeMembers)
        {
            // Members and SubGroups are read before this group's Guid is cleared, because
            // FindSubGroups returns null for a group without a Guid, and reading afterwards would
            // skip the children. Members are touched only when includeMembers is true; they are
            // loaded first if not cached. Clearing then recurses through every subgroup.
            List<Exportable> members = includeMembers ? Members : null;
            if (members != null)
                foreach (Exportable e in members)
                    e.Guid = null;

            List<ECustomGroup> subGroups = SubGroups;
            Guid = null;

            if (subGroups != null)
                foreach (ECustomGroup g in subGroups)
                    g.ClearGuids(includeMembers);
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            // After the base fill, every root row other than a task user group has its Name
            // replaced by the localized text from GetRootName, so a root's stored name is never
            // shown.
            if (string.IsNullOrEmpty(parentGuid) && !(this is ETaskUserGroup))
                Name = GetRootName();
        }

        /// <summary>
        /// Gets the name which should be used for a root group such as All Scripts, Foo\'s Scripts, or Public Scripts
        /// if owner is null, group is seen as all or public
        /// </summary>
        /// <returns></returns>
        public virtual string GetRootName()
        {
            // Picks the label from the owner ID: -1 or 0 gives the All text, 1 the Public text,
            // the current user the My text, and any other owner the Team text with that user's
            // name. Each case first looks up a resource named after ClassNameShort, such as
            // X_RootText_Public for a class whose short name is X. If that is missing it falls
            // back to the shared ECustomGroup_ text formatted with ClassNameLocalized, and logs
            // the miss except for agent behavior groups.
            string ret = "";
            string resourceName = "";
            int owner = OwnerIDAsInt;
            switch (owner)
            {
                case -1:
                case 0:
                    resourceName = string.Format("{0}_RootText_All", ClassNameShort);
                    ret = DataStrings.ResourceManager.GetString(resourceName);
                    if (string.IsNullOrEmpty(ret))
                    {
                        if (!(this is EAgentBehaviorBaseGroup))
                            RollingLog.Log("Resource tag not found: '{0}'", resourceName);

                        ret = string.Format(DataStrings.ResourceManager.GetString("ECustomGroup_RootText_All"), ClassNameLocalized);
                    }
                    break;
                case 1:
                    resourceName = string.Format("{0}_RootText_Public", ClassNameShort);
                    ret = DataStrings.ResourceManager.GetString(resourceName);
                    if (string.IsNullOrEmpty(ret))
                    {
                        if (!(this is EAgentBehaviorBaseGroup))
                            RollingLog.Log("Resource tag not found: '{0}'", resourceName);

                        ret = string.Format(DataStrings.ResourceManager.GetString("ECustomGroup_RootText_Public"), ClassNameLocalized);
                    }
                    break;
                default:
                    if (OwnerIDAsInt == DBConsoleUser.CurrentUser.ID)
                    {
                        resourceName = string.Format("{0}_RootText_My", ClassNameShort);
                        ret = DataStrings.ResourceManager.GetString(resourceName);
                        if (string.IsNullOrEmpty(ret))
                        {
                            if (!(this is EAgentBehaviorBaseGroup))
                                RollingLog.Log("Resource tag not found: '{0}'", resourceName);

                            ret = string.Format(DataStrings.ResourceManager.GetString("ECustomGroup_RootText_My"), ClassNameLocalized);
                        }
                    }
                    else
                    {
                        // The owner's numeric ID stands in for the name when no user record loads.
                        // A class-specific Team text that throws while formatting is ignored, and
                        // the shared fallback is used instead.
                        string ownerName = OwnerIDAsInt.ToString();
                        DBConsoleUser user = DBConsoleUser.Load(OwnerIDAsInt);
                        if (user != null)
                            ownerName = user.UserName;

                        try
                        {
                            resourceName = string.Format("{0}_RootText_Team", ClassNameShort);
                            string format = DataStrings.ResourceManager.GetString(resourceName);
                            if (format != null)
                                ret = string.Format(format, ownerName);
                        }
                        catch
                        {  
                        }

                        if (string.IsNullOrEmpty(ret))
                        {
                            if (!(this is EAgentBehaviorBaseGroup))
                                RollingLog.Log("Resource tag not found: '{0}'", resourceName);

                            ret = string.Format(DataStrings.ResourceManager.GetString("ECustomGroup_RootText_Team"), ownerName, ClassNameLocalized);
                        }
                    }
                    break;
            }

            return ret;
        }

        public override bool Refresh()
        {
            // Drops both caches, so the next read of SubGroups or Members reloads them from the
            // database.
            SubGroups = null;
            Members = null;
            return base.Refresh();
        }

        public override void BeforeExport()
        {
            // Exports that are not going to the database reload members and subgroups fresh.
            // During a database save the in-memory lists are kept, because OnSaveToDB writes them.
            if (!ExportableSaveState.SavingToDB)
            {
                SubGroups = null;
                Members = null;
            }
            base.BeforeExport();
        }

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // if we are importing a root custom group we might need to change its ID in certain scenarios in order to preserve important relationships
            // if the root node's guid is not specified OR it doesn't match an existing root node, checks the existing root nodes for a similar type and owner
            // this ID fix is used primarily in agent settings groups, packages, and workflow instance groups, though might also be used in other group types for safety's sake
            if ((this).IsSaveable &&
                string.IsNullOrEmpty(parentGuid) &&
                GroupType != GroupMemberType.TaskUserGroup &&
                GroupType != GroupMemberType.Role) // Roles currently do not support multiple groups, so the "root node" should be the same for each table
            {
                // Looks up without creating. When a root of the same type and owner already
                // exists, its ID is taken over, so this save updates that row instead of adding a
                // second root.
                _previousExportable = ECustomGroup.GetRoot(DBCache.db, GroupType, OwnerIDAsInt, false);
                if (_previousExportable != null)
                {
                    ID = _previousExportable.ID;
                } 
            }

            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            // This is only logged; the save has already happened and carries on.
            if (parentID == ID)
            {
                RollingLog.Log(string.Format("Error: parent points to self! {0}", parentID));
            }

            // Members and subgroups are written only for non-Sync saves at DerivedClass or any
            // level ordered above it.
            if (SaveType == SaveTypeEnum.Sync || whatToSave < DBLoadSaveLevel.DerivedClass)
                return;

            OnBeforeSaveMembersToDB();
            OnSaveMembersToDB();

            if (_subGroups != null)
            {
                // Each assigned child takes this group's owner, audit fields and sync state, and
                // is pointed at this group's Guid, or made a root when this is a dummy group,
                // before being saved at the same level. When the guid changes, the parentGuid
                // setter resets the child's parentID, so its BeforeSave looks this group up again
                // by guid.
                foreach (ECustomGroup group in _subGroups)
                {
                    group.Owner = this.Owner;
                    group.OwnerID = this.OwnerID;
                    if (this is EDummyCustomGroup)
                        group.parentGuid = "";
                    else
                        group.parentGuid = Guid;
                    group.SourceCore = this.SourceCore;
                    group.LastSavedBy = this.LastSavedBy;
                    group.LastSavedDate = this.LastSavedDate;
                    group.InheritSyncState(SyncEnabled);
                    group.SaveToDB(false, whatToSave);
                }
            }
        }

        protected virtual void OnBeforeSaveMembersToDB()
        {
            // Stamps each loaded member with this group's owner and a Groups list of one entry.
            // That entry is the " + " path from GetFullName, which starts with the owner segment
            // that FindOrCreateGroup expects.
            if (MembersLoaded)
            {
                foreach (Exportable e in Members)
                {
                    e.Owner = Owner;
                    e.OwnerID = OwnerID;
                    e.Groups = new List<string>(new string[] { GetFullName() });
                }
            }
        }

        protected virtual void OnSaveMembersToDB()
        {
            // Saves every loaded member in full, then links it to this group. NewMember raises
            // DuplicateNameException for any failed insert, and that is ignored here so a member
            // that is already linked does not stop the save.
            if (MembersLoaded)
            {
                foreach (Exportable member in Members)
                {
                    member.InheritSyncState(SyncEnabled);
                    member.SaveToDB(false, DBLoadSaveLevel.Everything);
                    try
                    {
                        NewMember(member.ID);
                    }
                    catch (DuplicateNameException) { }
                }
            }
        }

        private void LoadParentGroupIdn()
        {
            // A known parentID is kept, and a root or the "fake" placeholder needs no key.
            // Otherwise the guid is resolved. If no such group exists, the owner's root is used
            // (created if missing); when Groups carries a " + " path, the group found or created
            // along that path from the root takes its place.
            if (parentID > 0)
                return;
            if (string.IsNullOrEmpty(parentGuid) || string.Compare(parentGuid, "fake") == 0)
                return;

            parentID = GetGroupIdnFromGuid(ClassNameShort, parentGuid);
            if (parentID <= 0)
            {
                ECustomGroup root = GetRoot(GroupType, OwnerIDAsInt);
                parentID = root.ID;
                _parentGuid = root.Guid;
                if (Groups != null && Groups.Count > 0)
                {
                    ECustomGroup parent = root.FindOrCreateGroup(Groups[0], true);
                    if (parent != null)
                    {
                        parentID = parent.ID;
                        _parentGuid = parent.Guid;
                    }
                }
            }

            // Reached only when the guid lookup, the root and the path all failed to give a
            // positive key.
            if (parentID <= 0)
                throw new Exception(string.Format("Unable to find or create root for group type {0}, owner {1}", GroupType, OwnerIDAsInt));
        }

        protected static int GetGroupIdnFromGuid(string classNameShort, string guid)
        {
            // Returns 0 for an empty or "fake" guid without querying. Otherwise the guid is first
            // passed through GuidMapper for this class and then matched against CustomGroup. The
            // SQL Server (nolock) hint is removed for Oracle, which does not accept it.
            if (string.IsNullOrEmpty(guid) || string.Compare(guid, "fake") == 0)
                return 0;

            guid = GuidMapper.Lookup(classNameShort, guid);

            string sql = "select CustomGroup_Idn from CustomGroup (nolock) where Guid = ?";
            if (DBCache.db.IsOracle)
                sql = sql.Replace("(nolock)", "");
            return DBCache.db.ExecuteScalarP(sql, guid);
        }

        protected override string OrderBy
        {
            get
            {
                // FindSubGroups appends this clause, so children come back sorted by name.
                return "order by e.name asc";
            }
        }

        /// <summary>
        /// Creates a new group at only one level above this group (does not create whole chain if multiple levels supplied)
        /// passes false to readOnly param and null to notes param
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ECustomGroup NewGroup(string name)
        {
            // Calls the three-argument NewGroup with readOnly false and no notes, and that
            // overload also accepts a " + " path.
            return NewGroup(name, false, null);
        }

        public static ECustomGroup GetRoot(GroupMemberType groupType, int ownerID)
        {
            CyviViaDatabase db = DBCache.db;
            return GetRoot(db, groupType, ownerID);
        }

        public static ECustomGroup GetRoot(CyviViaDatabase db, GroupMemberType groupType, int ownerID)
        {
            // Asks for the root to be created when none is found.
            return GetRoot(db, groupType, ownerID, true);
        }

        public static List<ECustomGroup> GetRoots(GroupMemberType groupType, int ownerID)
        {
            return GetRoots(DBCache.db, groupType, ownerID);
        }

        /// <summary>
        /// returns all roots where root is owned by ownerID param (worker nodes only returned with consoleUserAdmin)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="groupType"></param>
        /// <param name="ownerID"></param>
        /// <returns></returns>
        public static List<ECustomGroup> GetRoots(CyviViaDatabase db, GroupMemberType groupType, int ownerID)
        {
            // Roots of task user groups are stored with the root tasks group type, so they are
            // looked up with that type. The query keeps rows with no parent whose type matches
            // with GroupIsReadOnly masked off. An ownerID above 0 adds an owner condition, while 0
            // or less returns the roots of every owner.
            if (groupType == GroupMemberType.TaskUserGroup)
                groupType = GroupMemberType.RootTasksGroup;

            List<ECustomGroup> groups = new List<ECustomGroup>();
            ECustomGroup sampleInstance = ECustomGroup.New(groupType);
            ArrayList bindableParams = new ArrayList();
            string sql = sampleInstance.SelectPrefix + " WHERE e.ParentCustomGroup_Idn is NULL AND e.Type = ? ";
            bindableParams.Add(groupType & ~GroupMemberType.GroupIsReadOnly);
            if (ownerID > 0)
            {
                sql = sql + "AND cu.ConsoleUser_Idn = ? ";
                bindableParams.Add(ownerID);
            }
            DataTable dt = db.ExecuteDataTableP(sql, false, bindableParams.ToArray());
            foreach (DataRow dr in dt.Rows)
            {
                ECustomGroup group = New(sampleInstance.GetType(), dr);
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// Gets the root node or creates it if no root node exists for groupType,ownerID, and db
        /// </summary>
        /// <param name="db"></param>
        /// <param name="groupType"></param>
        /// <param name="ownerID"></param>
        /// <returns></returns>
        public static ECustomGroup GetRoot(CyviViaDatabase db,  GroupMemberType groupType, int ownerID, bool createIfNotFound)
        {
            // Only a positive ownerID is searched, and the first root found is returned. An
            // ownerID of 0 or less always goes to the create path, where Add returns an unsaved
            // root with Guid "fake" because there is no owner. For example, GetRoot(type, 0)
            // yields an in-memory root labelled with the All text, which FindSubGroups handles
            // separately.
            if (ownerID > 0)
            {
                List<ECustomGroup> groups = GetRoots(db, groupType, ownerID);
                if (groups.Count >= 1)
                    return groups[0];

            }

            if (!createIfNotFound)
                return null;

            // The new root is first named after its type, but Add replaces that name with
            // GetRootName because no parent is given. Name uniqueness is not enforced for roots.
            ECustomGroup sampleInstance = ECustomGroup.New(groupType);

            // note this is probably not thread safe, but probably not a big deal
            return ECustomGroup.Add(db, null, sampleInstance.GetType(), GetGroupTypeName(sampleInstance.GroupType), ownerID,  false, null, false);
               
        }

        /// <summary>
        /// finds subgroups of all the root groups matching type returns in a list (note: does not include public or team root groups, only the Everyone root groups)
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<ECustomGroup> FindSubgroupsOfAllRoots(Type type)
        {
            // Loads the groups whose parent is a top-level group of this type, across every owner,
            // by filtering on the ParentGroup alias from SelectPrefix.
            ECustomGroup example = (ECustomGroup)Exportable.New(type);
            string sql = example.SelectPrefix + " WHERE ParentGroup.Type = ? AND ParentGroup.ParentCustomGroup_Idn is NULL";
            List<Exportable> subGroups = LoadFromDBWithSQL(type, DBLoadSaveLevel.DerivedClass, sql, (int)example.GroupType);
            List<ECustomGroup> groups = new List<ECustomGroup>();
            foreach (ECustomGroup eg in subGroups)
            {
                groups.Add(eg);
            }
            return groups;
        }

        public static string GetGroupTypeName(GroupMemberType groupType)
        {
            // The enum overload goes straight to the table lookup. The int overload below tries a
            // CustomGroup_AgentSettings_ resource first, so a caller passing an int gets the
            // resource text when one exists.
            return GetGroupTypeNameInternal((int)groupType);
        }

        internal static string GetGroupTypeNameInternal(int type)
        {
            // Reads the Name column of CustomGroupTypeEnum for the type, trimmed, or "Unknown"
            // when no row exists.
            DataRow row = DBCache.db.ExecuteRowP("Select Name from CustomGroupTypeEnum where Type = ?", type);
            if (row == null)
            {
                return "Unknown";
            }
            string name = row["Name"].ToString().Trim();
            return name;
        }

        public static string GetGroupTypeName(int type)
        {
            string res = DataResources.GetString(string.Format("CustomGroup_AgentSettings_{0}", type));
            if (!string.IsNullOrEmpty(res))
                return res;
            return GetGroupTypeNameInternal(type);
        }


        internal static string[] SplitGroupNames(string group)
        {
            //.Net splitting doesn't understand the idea of an entire string being a spacer string, so we need to
            //change delimiter patterns like + into a single character and split on that.
            string splitDelim = group.Replace(" + ", "\n");
            // Example: "x + A + B" becomes "x\nA\nB" and splits into [x, A, B]. A string without "
            // + " gives a single element, and a name that itself contains a newline is split there
            // as well.
            string[] names = splitDelim.Split(new char[] { '\n' });
            return names;
        }


        /// <summary>
        /// creates the chain of groups named in group below this group, reusing children that already exist
        /// <param name="group">single or " + " delimited string of group names</param>
        /// <param name="readOnly"></param>
        /// <param name="notes"></param>
        /// </summary>
        public virtual ECustomGroup NewGroup(string group, bool readOnly, string notes)
        {
            // Walks the " + " path one segment at a time, reusing the first child with that name
            // and creating any missing one under the current parent. Example: "A + B" finds or
            // creates A under this group, then finds or creates B under A, and returns B. If a
            // creation fails, Add returns null, the loop stops and the result is null.
            ECustomGroup parent = this;
            string[] names = SplitGroupNames(group);
            foreach (string n in names)
            {
                if (parent == null)
                    break;
                ECustomGroup child = parent.FindChild(n);
                if (child == null)
                    parent = parent.NewGroupInternal(n, readOnly, notes);
                else
                    parent = child;
            }
            return parent;
        }

        internal ECustomGroup NewGroupInternal(string name, bool readOnly, string notes)
        {
            // Rejects null, empty and whitespace-only names. The child takes this group's class
            // and owner. It is saved with shouldMakeNameUnique false, so it keeps the exact name
            // that NewGroup searches for later.
            if (name == null || name.Trim() == string.Empty)
                throw new ArgumentException("invalid (empty) name specified creating a new group");

            string g = name;

            return Add(DBCache.db, this, GetType(), g, OwnerIDAsInt, readOnly, notes, false);
        }

        /// <summary>
        /// finds a child group with the given name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ECustomGroup FindChild(string name)
        {
            // Searches this group's children using its type, guid and owner. Under a "fake" root
            // the owner must be positive, otherwise the search logs and returns null.
            return FindChild(this.GroupType, name, this.Guid,this.OwnerID);
        }

        /// <summary>
        /// finds a child the public root called name
        /// </summary>
        /// <param name="groupType"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static ECustomGroup FindInPublic(GroupMemberType groupType, string name)
        {
            // Public groups are the children of owner 1's root, which is created here if it does
            // not exist yet.
            ECustomGroup root = GetRoot(groupType, 1);
            return FindChild(groupType, name, root.Guid);
        }

        public static ECustomGroup FindChild(GroupMemberType groupType, string name, string parentGuid)
        {
            return FindChild(groupType, name, parentGuid, null);
        }
        /// <summary>
        /// finds a group with the given name from its parent or root if the parent is blank
        /// returns null 
        /// Warning: Multiple sibling groups can have the same name so this method
        ///             only returns the first match and is not appropriate for use
        ///             where data integrity is important.
        /// </summary>
        /// <param name="groupType"></param>
        /// <param name="name"></param>
        /// <param name="parentGuid"></param>
        /// <returns></returns>
        public static ECustomGroup FindChild(GroupMemberType groupType, string name, string parentGuid, int? ownerid)
        {
            // A parent key of 0, from an empty or "fake" guid, means top level: ownerid must then
            // be positive, and rows with that owner and a 0 or NULL parent match. The name may be
            // a " + " path, with each segment searched under the previous match. The first row on
            // each level is taken, and any miss returns null. Errors, including a missing owner,
            // are logged and give null.
            try
            {
                ECustomGroup sampleInstance = ECustomGroup.New(groupType);
                int parentID = GetGroupIdnFromGuid(sampleInstance.ClassNameShort, parentGuid);
                ECustomGroup found = null;

                string[] names = ECustomGroup.SplitGroupNames(name);
                foreach (string n in names)
                {
                    string sql = sampleInstance.SelectPrefix;
                    object[] parms;

                    if (parentID == 0)
                    {
                        if(! (ownerid > 0))
                            throw new Exception("ECustomGroup.FindChild cannot find a unique root group unless owner id is specified");

                        sql += "WHERE e.Name = ? AND (e.ParentCustomGroup_Idn = ? OR e.ParentCustomGroup_Idn is NULL) AND e.ConsoleUser_Idn = ?";
                        parms = new object[] { n, parentID, ownerid };
                    }
                    else
                    {
                        sql += "WHERE e.Name = ? AND e.ParentCustomGroup_Idn = ?";
                        parms = new object[] { n, parentID };
                    }

                    DataTable index = DBCache.db.ExecuteDataTableP(sql, parms);
                    if (index == null || index.Rows.Count < 1)
                        return null;
                    found = ECustomGroup.New(sampleInstance.GetType(), index.Rows[0]);
                    if (found == null)
                        return null;
                    parentID = found.ID;
                }
                return found;
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return null;
        }

        public static ECustomGroup Find(string guid)
        {
            try
            {
                // A plain ECustomGroup is used only for its select prefix. LoadFromRow then builds
                // the class that matches the row's Type column, so a group of any type can be
                // found by guid.
                ECustomGroup sampleInstance = new ECustomGroup();
                string sql = sampleInstance.SelectPrefix + "WHERE e.Guid = ?";
                DataTable index = DBCache.db.ExecuteDataTableP(sql, guid);
                if (index == null || index.Rows.Count < 1)
                    return null;
                return (ECustomGroup)LoadFromRow(index.Rows[0]);
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                return null;
            }
        }

        public static ECustomGroup Find(int customGroup_Idn)
        {
            try
            {
                // Same as Find(string), but matched on the CustomGroup_Idn key.
                ECustomGroup sampleInstance = new ECustomGroup();
                string sql = sampleInstance.SelectPrefix + "WHERE e.CustomGroup_Idn = ?";
                DataTable index = DBCache.db.ExecuteDataTableP(sql, customGroup_Idn);
                if (index == null || index.Rows.Count < 1)
                    return null;
                return (ECustomGroup)LoadFromRow(index.Rows[0]);
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return null;
        }

        private static ECustomGroup LoadFromRow(DataRow row)
        {
            try
            {
                if (row == null)
                    return null;

                // The class is chosen through New(GroupMemberType) from the Type column, then
                // every column is filled. A Type that New does not map throws; the exception is
                // logged and null is returned.
                GroupMemberType memberType = (GroupMemberType)RowHelper.GetInt(row, "Type", 0);
                ECustomGroup group = New(memberType);
                DB.FillFromRow(group, row, DBLoadSaveLevel.Everything);
                return group;
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return null;
        }

        public override Exportable FindDuplicate()
        {
            try
            {
                // A duplicate is another row with the same name and owner under the same parent,
                // or also at top level when parentID is 0 or less. The bound values follow the
                // placeholders in order: Name, OwnerID, ID, then parentID when present. Only the
                // first match is returned, loaded at ExportableOnly level, and errors give null.
                String prefixOwner = GetEColumnNameForProperty("OwnerID");
                ArrayList bindableParams = new ArrayList(new object[] { Name, OwnerID, ID });
                string sql = SelectPrefix + String.Format("WHERE e.Name = ? AND e.{1} = ? AND e.{0} != ?", IDColumn, prefixOwner);
                if (parentID <= 0)
                    sql += " AND  e.ParentCustomGroup_Idn is NULL ";
                else
                {
                    bindableParams.Add(parentID);
                    sql += "  AND e.ParentCustomGroup_Idn = ? ";
                }

                DataTable index = DBCache.db.ExecuteDataTableP(sql, bindableParams.ToArray());
                if (index == null || index.Rows.Count < 1)
                    return null;
                return GetFromRow(GetType(), index.Rows[0], DBLoadSaveLevel.ExportableOnly);
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return null;
        }

        protected virtual bool SubGroupsShouldMatchReadOnlyState
        {
            get 
            { 
                // Off by default. A derived class returning true makes FindSubGroups return only
                // children whose ReadOnly matches this group's, with NULL counted as not
                // read-only.
                return false; 
            }
        }

        /// <summary>
        /// Loads all groups under the current group
        /// </summary>
        /// <returns></returns>
        public virtual List<ECustomGroup> FindSubGroups()
        {
            // An unsaved group without a Guid gives null, not an empty list. The "fake" root of a
            // patch group lists the children of all top-level patch roots, and other fake roots
            // give an empty list. Otherwise the direct children are loaded by parent key,
            // optionally filtered by read-only state and ordered by OrderBy. Errors are logged,
            // and whatever was collected is returned.
            if (string.IsNullOrEmpty(Guid))
                return null;

            List<ECustomGroup> ret = new List<ECustomGroup>();

            if (0 == string.Compare(Guid, "fake"))
            {
                if (GroupType == GroupMemberType.Patch)
                    return FindSubgroupsOfAllRoots(GetType());

                // regular domain object cant have team or public root groups
                return ret;
            }
            try
            {
                string sql = SelectPrefix +  "WHERE e.ParentCustomGroup_Idn = ?";
                if (this.SubGroupsShouldMatchReadOnlyState)
                {
                    if (this.ReadOnly)
                    {
                        sql += " AND e.ReadOnly = 1";
                    }
                    else
                    {
                        sql += " AND (e.ReadOnly = 0 OR e.ReadOnly Is NULL)";
                    }
                }
                if (!String.IsNullOrEmpty(this.OrderBy))
                {
                    sql += " " + this.OrderBy;
                }
                DataTable index = DBCache.db.ExecuteDataTableP(sql, ID);

                if (index == null || index.Rows.Count < 1)
                    return ret;

                foreach (DataRow row in index.Rows)
                {
                    ECustomGroup group = New(GetType(), row);
                    if (group != null)
                        ret.Add(group);
                }
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
            return ret;
        }

        public static ECustomGroup Add(ECustomGroup parentCustomGroup, Type type, string name, int ownerID, bool readOnly)
        {
            return Add(parentCustomGroup, type, name, ownerID, readOnly, null);
        }

        public static ECustomGroup Add(ECustomGroup parentCustomGroup, Type type, string name, int ownerID)
        {
            return Add(parentCustomGroup, type, name, ownerID, false, null);
        }

        public static ECustomGroup Add(ECustomGroup parentCustomGroup, Type type, string name, int ownerID, bool readOnly, string notes)
        {
            // The overloads without shouldMakeNameUnique make the name unique only for writable
            // groups: readOnly false passes true.
            return ECustomGroup.Add(DBCache.db, parentCustomGroup, type, name, ownerID, readOnly, notes, !readOnly);
        }

        public static ECustomGroup Add(CyviViaDatabase database, ECustomGroup parentCustomGroup, Type type, string name, int ownerID, bool readOnly, string notes)
        {
            return ECustomGroup.Add(database, parentCustomGroup, type, name, ownerID, readOnly, notes, !readOnly);
        }

        /// <summary>
        /// creates the group and saves it to the db, unless no owner is given
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="ownerID"></param>
        /// <param name="readOnly"></param>
        /// <param name="notes"></param>
        /// <returns></returns>
        public static ECustomGroup Add(CyviViaDatabase database, ECustomGroup parentCustomGroup, Type type, string name, int ownerID, bool readOnly, string notes, bool shouldMakeNameUnique)
        {
            // A group without a parent becomes a root named by GetRootName, so the name argument
            // is not used for roots. An ownerID of 0 or less yields the in-memory "fake" group,
            // which is returned unsaved. Other groups are renamed to be unique when asked and
            // saved at DerivedClass level. Any failure raises an error progress event and returns
            // null.
            ECustomGroup newGroup = ECustomGroup.New(type, name, ownerID);

            try
            {
                newGroup.ReadOnly = readOnly;
                newGroup.Notes = notes;
                newGroup.OwnerID = ownerID;

                if (parentCustomGroup == null)
                {
                    newGroup.parentGuid = "";
                    newGroup.Name = newGroup.GetRootName();
                }
                else
                {
                    // Both parent fields are set directly, so the parentGuid setter cannot reset
                    // parentID. A parent that has no key yet leaves parentID at 0 or less, and
                    // LoadParentGroupIdn resolves it during the save.
                    newGroup._parentGuid = parentCustomGroup.Guid;
                    newGroup.parentID = parentCustomGroup.ID;
                }

                if (ownerID <= 0)
                    newGroup.Guid = "fake";

                // "we're faking it" ie: accessing the root for this ownerID
                if (0 == string.Compare(newGroup.Guid, "fake", true))
                    return newGroup;

                if (shouldMakeNameUnique)
                    newGroup.MakeNameUnique();

                newGroup.SaveToDB(false, DBLoadSaveLevel.DerivedClass);
                                
                return newGroup;
            }
            catch (Exception e)
            {
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.Progress_FailedToCreateCustomGroup, name, type, ownerID, newGroup.parentID, e.Message));  // newGroup.parentID may not have been set correctly above due to the exception
                RollingLog.Log(e.ToString());
                return null;
            }
        }

        public static ECustomGroup New(Type type, string name, int ownerID)
        {
            // Creates the class for type and presets its name and owner, without saving.
            ECustomGroup group = (ECustomGroup)ECustomGroup.New(type);
            group.Name = name;
            group.OwnerID = ownerID;
            return group;
        }

        public static ECustomGroup New(GroupMemberType groupType, DataRow row)
        {
            // The group type only chooses the class; the row then fills it.
            ECustomGroup obj = ECustomGroup.New(groupType);
            return ECustomGroup.New(obj.GetType(), row);
        }

        public static ECustomGroup New(Type type, DataRow row)
        {
            ECustomGroup obj = (ECustomGroup) GetFromRow(type, row, DBLoadSaveLevel.Everything);
            return obj;
        }

        public static ECustomGroup New(GroupMemberType type)
        {
            // Maps a group type to its group class. The GroupIsReadOnly flag is removed before
            // matching and only changes the class chosen for Patch. A type among the hundred
            // values starting at AgentBehaviorDetectorTriggerAdd selects a behavior by its offset,
            // so AgentBehaviorDetectorTriggerAdd + 5 builds the group for behavior 5. Several
            // classes are created by name from other assemblies, and an unmatched type throws.
            bool readOnly = false;
            if ((type & GroupMemberType.GroupIsReadOnly) != 0)
            {
                type &= ~GroupMemberType.GroupIsReadOnly;
                readOnly = true;
            }
            if (type >= GroupMemberType.AgentBehaviorDetectorTriggerAdd && type <= GroupMemberType.AgentBehaviorDetectorTriggerAdd + 99)
            {
                return EAgentBehavior.New((int)type - (int)GroupMemberType.AgentBehaviorDetectorTriggerAdd).NewGroup();
            }
            switch (type)
            {
                case GroupMemberType.BootEnvironmentGroup:
                    return new EBootEnvironmentGroup();
                case GroupMemberType.ChassisGroup:
                    return new EChassisGroup();
                case GroupMemberType.ColumnSet:
                    return new EColumnSetGroup();
                case GroupMemberType.Computer:
                    return new EComputerGroup();
                case GroupMemberType.DynamicGroup:
                    return new EDynamicGroup();
                case GroupMemberType.OSDGroup:
                    return new EOSDGroup();
                case GroupMemberType.PackageGroup:
                    return new EPackageGroup();
                case GroupMemberType.Patch:
                    // The as casts give null when the created object is not an ECustomGroup.
                    if(!readOnly)
                        return AssemblyHelper.CreateInstance("patchbiz", "CyviVia.ManagementSuite.PatchBiz.CustomVulnerabilityGroup").Unwrap() as ECustomGroup;
                    else
                        return AssemblyHelper.CreateInstance("patchbiz", "CyviVia.ManagementSuite.PatchBiz.CustomVulnerabilityGroupReadOnly").Unwrap() as ECustomGroup;
                case GroupMemberType.Product:
                    return new EProductGroup();
                case GroupMemberType.ProvisioningTemplateGroup:
                    return new EProvisioningTemplateGroup();
                case GroupMemberType.Query:
                    return new EQueryGroup();
                case GroupMemberType.ClientConfig:
                    return AssemblyHelper.CreateInstance("PanelManager", "ClientConfig.EClientConfigGroup").Unwrap() as ECustomGroup;
                case GroupMemberType.Report:
                    return new EReportGroup();
                case GroupMemberType.WorkflowInstance:
                    return AssemblyHelper.CreateInstance("MAP.Workflow.WinUI", "MAP.Workflow.WinUI.EWorkflowInstanceGroup").Unwrap() as ECustomGroup;
                case GroupMemberType.WorkflowDefinition:
                    return AssemblyHelper.CreateInstance("MAP.Workflow.WinUI", "MAP.Workflow.WinUI.Definitions.EWorkflowDefinitionGroup").Unwrap() as ECustomGroup;
                case GroupMemberType.Script:
                    return new EScriptGroup();
                case GroupMemberType.SLMProductGrouping:
                    return new ESLMProductGroup();
                case GroupMemberType.StaticGroup:
                    return new EStaticGroup();
                case GroupMemberType.TaskUserGroup:
                    return new ETaskUserGroup();
                case GroupMemberType.VOSHostGroup:
                    return new EVOSHostGroup();
                case GroupMemberType.RootTasksGroup:
                    return new ERootTasksGroup();
                case GroupMemberType.RootTaskTemplateGroup:
                    return new ERootTaskTemplateGroup();
                case GroupMemberType.PowerManagementGroup:
                    return new EPowerManagementGroup();
                case GroupMemberType.MacPowerManagementGroup:
                    return new EMacPowerManagementGroup();
                case GroupMemberType.Workflow:
                    return new CyviVia.ManagementSuite.Data.Workflow.EWorkflowGroup();
                case GroupMemberType.Dashboard:
                    return new CyviVia.ManagementSuite.Data.ChartData.EDashboardGroup();
                default:
                    throw new Exception(string.Format("Unexpected group type {0} creating new custom group", type));
            }
        }

        public static List<ECustomGroup> FindGroupsMemberBelongsTo(GroupMemberType memberType, int id)
        {
            List<ECustomGroup> ret = new List<ECustomGroup>();

            // A member ID of 0 or less gives an empty list without querying. Otherwise the groups
            // of memberType's class whose key is linked to that Member_Idn in its MemberTable are
            // returned, and one member can appear in several of them.
            if (id <= 0)
                return ret;

            ECustomGroup sampleInstance = New(memberType);
            string sql = sampleInstance.SelectPrefix + string.Format("WHERE e.CustomGroup_Idn in (select CustomGroup_Idn from {0} where Member_Idn = ?)",
                sampleInstance.MemberTable);

            List<Exportable> groups = LoadFromDBWithSQL(sampleInstance.GetType(), DBLoadSaveLevel.DerivedClass,sql, id);
            if (groups == null || groups.Count == 0)
                return ret;

            foreach (ECustomGroup group in groups)
                ret.Add(group);

            return ret;
        }

        public bool ContainsMember(int memberIdn)
        {
            // Looks for a link row through the link table's own key column, named after the table
            // with _Idn appended. A positive key means the member is linked to this group.
            string sql = string.Format("Select {0}_Idn from {0} Where member_idn = ? AND CustomGroup_Idn = ?", MemberTable);
            int index = DBCache.db.ExecuteScalarP(sql, -1, memberIdn,ID);
            return index > 0;
        }

        public virtual List<int> FindMembers()
        {
            // Returns only the member keys from the link table, without loading the member objects
            // that GetMembers builds.
            string sql = string.Format("Select Member_Idn from {0} where CustomGroup_Idn = ?", MemberTable);
            DataTable index = DBCache.db.ExecuteDataTableP(sql, ID);
            List<int> retval = new List<int>();
            foreach (DataRow row in index.Rows)
                retval.Add(Convert.ToInt32(row["Member_Idn"]));
            return retval;
        }

        /// <summary>
        /// Attempts to delete this group member from this group and returns false
        /// if unsuccessful, example: to delete a computer from a group, you 
        /// would call group.DeleteMember(computer.ID)
        /// </summary>
        /// <param name="memberIdn"></param>
        /// <returns></returns>
        public bool DeleteMember(int memberIdn)
        {
            // Wraps the single key in a list for DeleteMembers.
            List<int> toDelete = new List<int>();
            toDelete.Add(memberIdn);
            return DeleteMembers(toDelete);
        }

        protected virtual bool DeleteMembersWithInClause(string inClause)
        {
            // Removes the link rows for this group and the listed keys, then bumps those members'
            // revisions. It returns true or throws, and DeleteMembers turns an exception into
            // false.
            string sql = string.Format("Delete {0} where CustomGroup_Idn = {1} and Member_Idn in ({2})",
                    MemberTable, ID, inClause);

            DBCache.db.ExecuteNonQuery(sql);
            IncrementMemberRevision(inClause);
            return true;
        }

        public virtual void DeleteAllMembers()
        {
            // Deletes only the link rows; the member records and their revisions are left as they
            // are.
            string sql = string.Format("DELETE FROM {0} WHERE CustomGroup_Idn = ?", MemberTable);
            DBCache.db.ExecuteNonQueryP(sql, -1, ID);
        }

        /// <summary>
        /// Attempts to delete all group members specified in the param list from this group
        /// and returns false if any cannot be deleted or do not exist in the group
        /// </summary>
        /// <param name="memberIdnsToDelete"></param>
        /// <returns></returns>
        public bool DeleteMembers(List<int> memberIdnsToDelete)
        {
            // Works in batches of 100 keys, each joined with commas, so 250 keys make batches of
            // 100, 100 and 50. An empty list runs no batch and returns true. Batches that were
            // already deleted stay deleted when a later batch fails.
            try
            {
                //Construct a list of int like: &,&,&,&) and feed it to the query
                //this simplifies the code and should be more efficient for SQL

                for (int i = 0; i < memberIdnsToDelete.Count; i += 100)
                {
                    StringBuilder inClause = new StringBuilder();
                    for (int j = i; j < Math.Min(i + 100, memberIdnsToDelete.Count); j++)
                    {
                        inClause.Append(memberIdnsToDelete[j].ToString() + ",");
                    }
                    // Drops the comma left after the last key.
                    inClause.Remove(inClause.Length - 1, 1);

                    if(!DeleteMembersWithInClause(inClause.ToString()))
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Adds a new group member by its member idn - presumably the member already exists
        /// if you are creating a new member from scratch use this: Memeber = SomeGroupMemberExportableClass.New();  Member.IDN = NewMember(Member.Idn)
        /// </summary>
        /// <param name="memberIdn">the Idn of the member in the member's table</param>
        /// <returns></returns>
        public virtual int NewMember(int memberIdn)
        {
            // Resolves this group's key from its Guid when the key is not set, and returns -1 when
            // that gives 0. The link is made with memberHasOwner true and allowMultipleGroups
            // false. The member is therefore first removed from every other group in MemberTable,
            // and then takes this group's owner.
            if (ID <= 0)
                ID = GetGroupIdnFromGuid(ClassNameShort, Guid);

            if (ID == 0)
                return -1;

            int ret = NewMember(MemberTable, ID, memberIdn, true, false);
            return ret;
        }

        public virtual int NewMember(string MemberTable, int groupIdn, int memberIdn,
            bool memberHasOwner, bool allowMultipleGroups)
        {

            // Unless allowMultipleGroups is set, every existing link of the member in that table
            // is deleted first, so afterwards it is linked only here. Any insert failure is
            // reported as DuplicateNameException. After the insert, either the owner is changed
            // together with the revision, or only the revision is bumped.
            if (!allowMultipleGroups)
            {
                if (GetGroupCount(MemberTable, memberIdn) > 0)
                    RemoveAllGroupReferences(MemberTable, memberIdn);

            }
            int ret = -1;
            try
            {
                ret = DBCache.db.ExecuteInsertP(MemberTable,
                    new string[] { "CustomGroup_Idn", "Member_Idn" }, groupIdn, memberIdn);
            }
            catch
            {
                throw new DuplicateNameException();
            }

            if (memberHasOwner)
                ChangeMemberOwnerAndIncrementRevision(memberIdn);
            else
                IncrementMemberRevision(memberIdn);

            return ret;
        }

        internal virtual void IncrementMemberRevision(int memberIdn)
        {
            try
            {
                // Bumps the member's revision only for rows whose SyncEnabled is 0 or more.
                // Failures are logged and not thrown.
                string sql = string.Format("Update {0} set Revision = Revision + 1 Where {1} = ? And SyncEnabled >= ?", MemberDBTableName, MemberDBIDColumnName);
                DBCache.db.ExecuteNonQueryP(sql, -1,
                     memberIdn, 0);
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
        }

        internal virtual void IncrementMemberRevision(string inClause)
        {
            try
            {
                // Batch form for a comma-separated key list, with the same SyncEnabled condition
                // and the same logging on failure.
                DBCache.db.ExecuteNonQuery(string.Format("Update {0} set Revision = Revision + 1 Where {1} in ({2}) AND SyncEnabled >= 0",
                   MemberDBTableName, MemberDBIDColumnName, inClause));
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
            }
        }

        internal static int GetGroupCount(string MemberTable, int memberIdn)
        {
            // Counts every link of the member across all groups that share this link table.
            string sql = string.Format("Select count(*) from {0} where Member_Idn = ?", MemberTable);
            return DBCache.db.ExecuteScalarP(sql, -1, memberIdn);
        }

        internal static void RemoveAllGroupReferences(string MemberTable, int memberIdn)
        {
            string sql = string.Format("Delete from {0} where Member_Idn = ?", MemberTable);
            DBCache.db.ExecuteNonQueryP(sql, -1, memberIdn);
        }

        /// <summary>
        /// Indicates if this group can contain an export of potentialMember based
        /// on its dependency (like queries can only contain computer forms - you
        /// cannot add a query to a static computer group)
        /// </summary>
        /// <param name="potentialMember"></param>
        /// <returns></returns>
        public virtual bool CanHaveMember(Exportable potentialMember)
        {
            // Accepts a candidate only when its member type equals this group's type exactly.
            if (this.GroupType != potentialMember.GroupMemberType)
                return false;

            return true;
        }

        /// <summary>
        /// Sets the member's owner to this group's owner
        /// </summary>
        /// <param name="memberIdn">ID of this group's member to be changed</param>
        internal void ChangeMemberOwnerAndIncrementRevision(int memberIdn)
        {
            try
            {
                // The member is read only if its owner differs from this group's owner, so a
                // member that already matches is left alone and keeps its revision. A member that
                // is not Synced also has its revision bumped along with the owner change. If the
                // query or the update throws, the member is instead loaded and saved with the new
                // owner through the normal save.
                string sql = string.Format("Select SyncEnabled from {0} where {1} != ? and {2} = ?", MemberDBTableName, MemberDBOwnerColumn, MemberDBIDColumnName);
                DataTable table = DBCache.db.ExecuteDataTableP(sql, false, OwnerIDAsInt, memberIdn);
                if (table.Rows.Count > 0)
                {
                    SyncEnabledEnum syncEnabled = (SyncEnabledEnum)RowHelper.GetInt(table.Rows[0], "SyncEnabled", 0);
                    string revision = "";
                    if (syncEnabled != SyncEnabledEnum.Synced)
                        revision = ", Revision = Revision + 1";

                    // we need to update the member owner to match this group.  Not sure that this
                    // is great behavior, but we previously imposed the constraint in the UI, so
                    // we need it here to preserve this constraint set. 
                    string update = string.Format("Update {0} set {1} = ?{3} where {2} = ?", MemberDBTableName, MemberDBOwnerColumn, MemberDBIDColumnName, revision);
                    DBCache.db.ExecuteNonQueryP(update, -1,
                        OwnerIDAsInt, memberIdn);
                }
            }
            catch
            {
                // race condition between items of same name in multiple groups being imported, we'll have to move each one
                try
                {
                    if (MemberSampleInstance != null)
                    {

                        RollingLog.Log("ChangeMemberOwner: name is likely not unique when changing owner to {0} for group {1} type {2}",
                            new object[] { OwnerID, Name, ClassNameLocalized });
                        Exportable member = (Exportable)LoadFromDB(MemberSampleInstance.GetType(), DBLoadSaveLevel.ExportableOnly, memberIdn);
                        if (member == null)
                        {
                            RollingLog.Log("ChangeMemberOwner error: Failed to load exportable of type {0} with id {1}", new object[] { MemberSampleInstance.ClassNameLocalized, memberIdn});
                            return;
                        }
                        member.Owner = Owner;
                        member.OwnerID = OwnerID;
                        member.SaveToDB(false, DBLoadSaveLevel.ExportableOnly);
                    }

                    else
                        RollingLog.Log("Failed to change member owner for member of group {0} type {1}.  MemberSampleInstance was null.", new object[] { Name, ClassNameLocalized });

                }
                catch (Exception e)
                {
                    RollingLog.Log("ChangeMemberOwner failed: {0}", new object[] { e.ToString() });
                }
            }
        }

        public bool Delete()
        {
            return Delete(DBCache.db);
        }

        public bool Delete(CyviViaDatabase db)
        {
            try
            {
                // Any exception from DeleteFromDB is logged and reported as false.
                DeleteFromDB();
                return true;
            }
            catch (Exception e)
            {
                RollingLog.Log(e.ToString());
                return false;
            }
        }

        public override void OnDeleteFromDB()
        {
            CyviViaDatabase db = DBCache.db;
            // Resolves the key from the Guid when needed, and does nothing if there is none.
            // Subgroups are deleted first, depth first. The first failure raises a progress
            // message and returns, leaving this group, its member links and any remaining
            // subgroups in place.
            if (ID <= 0)
                ID = GetGroupIdnFromGuid(ClassNameShort, Guid);

            if (ID <= 0)
                return;

            List<ECustomGroup> subGroups = FindSubGroups();
            foreach (ECustomGroup subGroup in subGroups)
                if (!subGroup.Delete(db))
                {
                    ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.Progress_CantDeleteSubgroup, Name, ID, subGroup.Name, subGroup.ID));
                    return;
                }


            // Member links go before this row. The row is matched on both type and key, and a
            // failure rolls back the transaction and reports a progress message instead of
            // throwing.
            DeleteAllMembers();
            try
            {
                string sql = "DELETE FROM CustomGroup where Type = ? AND CustomGroup_Idn = ?";
                object[] parms = { GroupType, ID };
                db.ExecuteNonQueryP(sql, parms);
            }
            catch (Exception e)
            {
                db.RollbackTransaction();
                ProgressEvent.TriggerEvent(ProgressEventTypes.ErrorMessage, string.Format(DataStrings.Progress_DeleteSubgroupException, Name, ID, e.ToString()));
            }
        }

        public static void InheritRootTaskSyncState()
        {
            // Aligns every top-level root tasks group with the sync state of a row of the combined
            // VulnerabilityGroup and DependencyCalculatedOnDemand type owned by the same console
            // user. The first update sets roots stored as InheritedYes to No when that row is No.
            // The second sets roots stored as No to InheritedYes when that row is Synced. Both
            // updates bump Revision.
            string sql = "update CustomGroup set Revision = Revision + 1, SyncEnabled = ? Where " +
            "CustomGroup_Idn in (Select c.CustomGroup_Idn from CustomGroup c, CustomGroup dummy where c.type = ? AND c.ParentCustomGroup_Idn is NULL AND " +
            "c.ConsoleUser_Idn = dummy.ConsoleUser_Idn AND dummy.Type = ? AND dummy.SyncEnabled = ? AND c.SyncEnabled = ?)";
            DBCache.db.ExecuteNonQueryP(sql, -1,
                                (int)SyncEnabledEnum.No, (int)GroupMemberType.RootTasksGroup, (int)(GroupMemberType.VulnerabilityGroup | GroupMemberType.DependencyCalculatedOnDemand),
                                (int)SyncEnabledEnum.No, (int)SyncEnabledEnum.InheritedYes);
            DBCache.db.ExecuteNonQueryP(sql, -1,
                                (int)SyncEnabledEnum.InheritedYes, (int)GroupMemberType.RootTasksGroup, (int)(GroupMemberType.VulnerabilityGroup | GroupMemberType.DependencyCalculatedOnDemand),
                                (int)SyncEnabledEnum.Synced, (int)SyncEnabledEnum.No);

        }

        public static void InheritSyncStateForDummyGroupMembers()
        {
            // Turns each enum value outside the agent behavior range into a group, and keeps only
            // dummy groups that have a member class; a type that New cannot build is skipped. All
            // stored groups of each kept class are then processed, followed by the groups of every
            // non-negative behavior type.
            foreach (GroupMemberType type in Enum.GetValues(typeof(GroupMemberType)))
            {
                if ((type >= GroupMemberType.AgentBehaviorDetectorTriggerAdd) && (type <= GroupMemberType.AgentBehaviorDetectorTriggerAdd + 99))
                    continue;
                ECustomGroup dummyGroup;
                try
                {
                    dummyGroup = ECustomGroup.New(type);
                    if (!(dummyGroup is EDummyCustomGroup))
                        continue;
                    if (dummyGroup.MemberSampleInstance == null)
                        continue;
                }
                catch
                {
                    continue;
                }
                // in our scheme a dummy group has the guid of the real group and needs to
                // match up with all real groups in the db of its type.
                    List<ECustomGroup> groups = ECustomGroup.LoadCustomGroups(dummyGroup.GetType());
                    InheritSyncStateForGroupsMembers(groups);
            }

            foreach (int behaviorType in DBBehaviorType.BehaviorTypes.Keys)
            {
                if (behaviorType < 0) continue;
                EAnyBehaviorTypeGroup grp = new EAnyBehaviorTypeGroup(behaviorType);
                List<Exportable> exports = grp.EnumerateInDB();
                if (exports == null) continue;
                List<ECustomGroup> groups = new List<ECustomGroup>();
                foreach (ECustomGroup group in exports)
                {
                    groups.Add(group);
                }
                InheritSyncStateForGroupsMembers(groups);
            }
        }

        private static void InheritSyncStateForGroupsMembers(List<ECustomGroup> groups)
        {
            foreach (ECustomGroup group in groups)
            {
                string filter;
                SyncEnabledEnum newSyncState;
                // A group with SyncEnabled above 0 turns members stored with SyncEnabled 0 into
                // InheritedYes. Any other group turns members stored with 2 into No. Each changed
                // member is saved at ExportableOnly level.
                if (group.SyncEnabled > 0)
                {
                    filter = "e.SyncEnabled = 0";
                    newSyncState = SyncEnabledEnum.InheritedYes;
                }
                else
                {
                    filter = "e.SyncEnabled = 2";
                    newSyncState = SyncEnabledEnum.No;
                }
                List<Exportable> members = group.GetMembers(filter);

                if (members != null)
                {
                    foreach (Exportable member in members)
                    {
                        member.SyncEnabled = newSyncState;
                        member.SaveToDB(DBLoadSaveLevel.ExportableOnly);
                    }
                }
            }
        }

        public static void InheritSyncStateForGroupMembers()
        {
            // if we add a member to a group that is sync enabled then, the member should not remain no-sync
            // conversely, if we add a sync enabled member to a non-sync group and it was already no-sync
            // it should inherit the no-sync value
                // examples of a group with members that "roll-up" to each member are:
                // -package dependency group
                // -dynamic group
                // -query
                // -task user group
                // -vulnerability group

            InheritSyncStateForDummyGroupMembers();

            // For every other non-dummy type with a member class, members are first demoted to No
            // and then promoted to InheritedYes, so the promotion query sees the demoted values.
            // Package groups are skipped here, and any error for a type is swallowed.
            foreach (GroupMemberType type in Enum.GetValues(typeof(GroupMemberType)))
            {
                if (type == GroupMemberType.PackageGroup) // these are handled elsewhere
                    continue;
                try
                {
                    ECustomGroup sample = ECustomGroup.New(type);
                    if (sample is EDummyCustomGroup)
                        continue;
                    if (sample.MemberSampleInstance == null)
                        continue;

                    // Demotes members stored with 2 that belong to no group with SyncEnabled above
                    // 0. For task user groups the rule is membership in any group with SyncEnabled
                    // 0 or less instead.
                    string qry = string.Format("e.SyncEnabled = 2 AND e.{0} not in (Select Member_Idn from {1} Where CustomGroup_Idn in (select CustomGroup_Idn from CustomGroup Where SyncEnabled > 0))",
                                 sample.MemberSampleInstance.IDColumnName, sample.MemberTable);
                    if (sample.GroupType == GroupMemberType.TaskUserGroup)
                        qry = string.Format("e.SyncEnabled = 2 AND e.{0} in (Select Member_Idn from {1} Where CustomGroup_Idn in (select CustomGroup_Idn from CustomGroup Where SyncEnabled <= 0))",
                                 sample.MemberSampleInstance.IDColumnName, sample.MemberTable);
                    List<Exportable> members = Exportable.LoadFromDBByFilter(sample.MemberSampleInstance,DBLoadSaveLevel.ExportableOnly, qry);
                    foreach (Exportable member in members)
                    {
                        member.SyncEnabled = SyncEnabledEnum.No;
                        member.SaveToDB(DBLoadSaveLevel.ExportableOnly);
                    }
                    members = null;

                    if (sample.GroupType == GroupMemberType.Patch)
                    {
                        // note sandbox null properties could inherit accordingly, but at this point it is not possible
                        // to expect the less common null to be updated to a more accurate value
                        // this is not a trivial solution anyway because the MemberSurrogate string is actually made of several
                        // properties, so there are separate instances of the same vulnerability object for each null vs not null
                        // combination.
                        string sql = @"UPDATE vulnerability set LastSerialized = #CURRENT_DATE#, Revision = Revision + 1 
WHERE vulnerability_idn in (SELECT Vulnerability_Idn from Vulnerability v, CustomGroupVuln cgv, CustomGroup cg WHERE
v.Vulnerability_Idn = cgv.Member_Idn AND cgv.CustomGroup_Idn = cg.CustomGroup_Idn AND cg.SyncEnabled > 0 AND
v.SyncEnabled > 0 AND v.LastSerialized < cg.LastSavedDate and cg.LastSavedDate <= #CURRENT_DATE#)";
                       // note there is no where clause using the destination group
                        DBCache.db.ExecuteNonQuery(sql);
                    }

                    // Promotes members stored with 0 that are linked to any group with SyncEnabled
                    // above 0.
                    qry = string.Format("e.SyncEnabled = 0 AND e.{0} in (Select Member_Idn from {1} Where CustomGroup_Idn in (select CustomGroup_Idn from CustomGroup Where SyncEnabled > 0))",
                                sample.MemberSampleInstance.IDColumnName, sample.MemberTable);
                    members = Exportable.LoadFromDBByFilter(sample.MemberSampleInstance, DBLoadSaveLevel.ExportableOnly, qry);

                    foreach (Exportable member in members)
                    {
                        member.SyncEnabled = SyncEnabledEnum.InheritedYes;
                        member.SaveToDB(DBLoadSaveLevel.ExportableOnly);
                    }
                }
                catch { }
            }
        }

        public static void InheritSyncStateForPackages()
        {
            // fix any errant packages (these can happen when one package is added multiple times to a group).
            // note a batch proc should handle this better, but this is simpler for testing right now.
            // we'll be filtering these out with db.exec for now -- also note that the 20 loop is just to prevent
            // any possibility of an infinite loop.
            // update 2012.3 fix, example this error was caused by a package P being in 2 places at once
            // a group with revision 1 part with syncenabled = 0, and a group with revision 1 part with syncenabled = 2
            // in that scenarion we need: pkg->sync true+rev 2 => dep->sync false;  pkg->sync false+rev 1 => dep->sync rev 1  i.e. =| not =>
            // there are 20 iterations because one iteration would get the pkg->dep pairing -> the dep->pkg pairing (since its now fixed)
            // each subsequent iteration would process the second level dep's and so-on until all pairings are corrected.
            for (int i = 0; i < 20; i++)
                DBCache.db.ExecuteNonQuery(@"update package set syncEnabled = 0, revision = revision + 1 where syncEnabled = 2 AND package_idn NOT in
(
	select needed.package_idn
	from PACKAGE needy, PACKAGE_DEPENDENCIES pd, PACKAGE needed where
    pd.CHILD_PACKAGE_IDN = needed.PACKAGE_IDN
	and pd.PACKAGE_IDN = needy.PACKAGE_IDN
	and needy.SyncEnabled  > 0
)");

            // The opposite direction: packages stored with 0 that are a dependency of a
            // sync-enabled package are set to 2, again one dependency level per pass.
            for (int i = 0; i < 20; i++)
                DBCache.db.ExecuteNonQuery(@"update package set syncEnabled = 2, revision = revision + 1 where syncEnabled = 0 AND package_idn in
(
	select needed.package_idn
	from PACKAGE needy, PACKAGE_DEPENDENCIES pd, PACKAGE needed where
	needed.PACKAGE_IDN = pd.CHILD_PACKAGE_IDN
	and needy.PACKAGE_IDN = pd.PACKAGE_IDN
	and needy.SyncEnabled  > 0
)");
        }

        public static void InheritSyncState()
        {
            // Runs the whole propagation in order: root tasks groups, group trees, group members,
            // then packages. This way the member passes read group states that are already
            // settled.
            InheritRootTaskSyncState();
         
            for (int i = 0; i < 20; i++)
            {
                // Each pass sets to No the groups stored with 2 whose parent is stored with 0 and
                // has the same ReadOnly value. Rows where either ReadOnly is NULL never satisfy
                // that SQL equality. A pass only reaches children of already changed parents, so
                // it moves one tree level deeper each time, and stops early when nothing matches
                // or after 20 passes.
                DataTable pool = DBCache.db.ExecuteDataTableP("select e.*, ParentGroup.Guid as parentGuid, cu.* from CustomGroup e LEFT OUTER JOIN ConsoleUser cu on e.ConsoleUser_Idn = cu.ConsoleUser_Idn LEFT OUTER JOIN CustomGroup ParentGroup on e.ParentCustomGroup_Idn = ParentGroup.CustomGroup_Idn where e.SyncEnabled = ? AND e.ReadOnly = ParentGroup.ReadOnly AND e.ParentCustomGroup_Idn in (Select CustomGroup_Idn from CustomGroup where SyncEnabled = ?)",
                    2, 0);
                if (pool.Rows.Count == 0)
                    break;
                foreach (DataRow row in pool.Rows)
                {
                    RowHelper helper = new RowHelper(row);
                    GroupMemberType type = (GroupMemberType)helper.GetInt("Type");
                    ECustomGroup group = ECustomGroup.New(type, row);
                    if (group != null)
                    {
                        RollingLog.Log("Setting group {0} to not auto-sync", group.Name);
                        group.SyncEnabled = SyncEnabledEnum.No;
                        group.SaveToDB(false, DBLoadSaveLevel.ExportableOnly);
                    }
                }
            }

            for (int i = 0; i < 20; i++)
            {
                // The reverse pass: groups stored as No whose parent's SyncEnabled is above No
                // become InheritedYes, again one level per pass and at most 20 passes.
                DataTable pool = DBCache.db.ExecuteDataTableP("select e.*, ParentGroup.Guid as parentGuid, cu.* from CustomGroup e LEFT OUTER JOIN ConsoleUser cu on e.ConsoleUser_Idn = cu.ConsoleUser_Idn LEFT OUTER JOIN CustomGroup ParentGroup on e.ParentCustomGroup_Idn = ParentGroup.CustomGroup_Idn WHERE e.SyncEnabled = ? AND e.ReadOnly = ParentGroup.ReadOnly AND e.ParentCustomGroup_Idn in (Select CustomGroup_Idn from CustomGroup where SyncEnabled > ?)",
                    (int)SyncEnabledEnum.No, (int)SyncEnabledEnum.No);
                if (pool.Rows.Count == 0)
                    break;
                foreach (DataRow row in pool.Rows)
                {
                    RowHelper helper = new RowHelper(row);
                    GroupMemberType type = (GroupMemberType)helper.GetInt("Type");
                    ECustomGroup group = ECustomGroup.New(type, row);
                    if (group != null)
                    {
                        RollingLog.Log("Setting group {0} to inherit auto-sync", group.Name);
                        group.SyncEnabled = SyncEnabledEnum.InheritedYes;
                        group.SaveToDB(false, DBLoadSaveLevel.ExportableOnly);
                    }
                }
            }

            InheritSyncStateForGroupMembers();
            InheritSyncStateForPackages();
            
        }

        public string GetDistinguishedName()
        {
            // Walks up through GetParent, one database load per level, putting each name in front
            // with a backslash: C under B under root A gives A\B\C.
            ECustomGroup current = this;
            string name = "";
            while (current != null)
            {
                string curName = current.Name;
                if (string.IsNullOrEmpty(name))
                    name = curName;
                else
                    name = curName + "\\" + name;
                current = current.GetParent();
            }

            return name;
        }

    }
}

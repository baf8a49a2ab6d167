using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// Represents a list of targets.
    /// </summary>
    public class ETargets: Exportable
    {
        /// <summary>
        /// A single target.
        /// </summary>
        [Serializable]
        public class Target
        {
            /// <summary>
            /// Gets or sets the name of the target.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Gets or sets the Id of the target.
            /// </summary>
            public int Id { get; set; }
            /// <summary>
            /// Gets or sets the machine icon type.
            /// </summary>
            public string machineIconType { get; set; }
            /// <summary>
            /// Gets or sets the type of target.
            /// </summary>
            public string TypeOfTarget { get; set; }
        }


        /// <summary>
        /// Description of a target.
        /// </summary>
        public class TargetInfo
        {
            /// <summary>
            /// Target Id.
            /// </summary>
            public int Id;
            /// <summary>
            /// Target name.
            /// </summary>
            public string Name;
            /// <summary>
            /// Name of target owner.
            /// </summary>
            public string User;
        }

        /// <summary>
        /// True if need to save this target.
        /// </summary>
        private bool _needSave;
        /// <summary>
        /// True if the target list has to be rebuilt from the targeted query lists.
        /// </summary>
        private bool _needToBuildTargetList;
        /// <summary>
        /// Gets a value indicating whether this target set is not referenced by any task template or workflow step.
        /// </summary>
        [XmlIgnore]
        public bool CanDelete
            => DBCache.db.ExecuteScalarP("select (select count(*) from LD_TASK_TEMPLATE where LD_TARGETS_IDN=?) + (select count(*) from WorkflowStep where LD_TARGETS_IDN=?)", new object[] { ID, ID }) == 0;
        /// <summary>
        /// Gets a value indicating whether name of target has changed.
        /// </summary>
        [XmlIgnore]
        public bool NameChanged { get; set; }
        /// <summary>
        /// Gets a value indicating whether to save this target.
        /// </summary>
        [XmlIgnore]
        public bool ShouldSave { get => _needSave; set => _needSave = value; }

        /// <summary>
        /// Serialized representation of target set.
        /// </summary>
        [EColumn]
        [XmlIgnore]
        public string TargetBlob { get; set; }

        /// <inheritdoc />
        public override string TableName
            => "LD_TARGETS";

        /// <summary>
        /// List of database queries targetted.
        /// </summary>
        public List<EQuery> TargetedDBQueries
        {
            get
            {
                if (_targetedDBQueries == null)
                {
                    // The query list is filled lazily from the current targets and then kept, so
                    // targets added or removed later do not show here until the property is set to
                    // null again.
                    var dbQueryIds = _targetList.Where(tar => tar.TypeOfTarget == "DbQuery").Select(t => t.Id).ToList();
                    _targetedDBQueries = new List<EQuery>();
                    dbQueryIds.ForEach(id =>
                    {
                        // Each DbQuery id costs one database load; ids that no longer resolve add
                        // whatever LoadFromDB returns for them.
                        _targetedDBQueries.Add((EQuery)LoadFromDB(typeof(EQuery), id));
                    });
                }
                return _targetedDBQueries;
            }
            set => _targetedDBQueries = value;
        }
        private List<EQuery> _targetedDBQueries;

        /// <summary>
        /// List of LDAP queries targetted.
        /// </summary>
        public List<APM_Policy_Query> TargetedLDAPQueries
           {
            get
            {
                if (_targetedLDAPQueries == null)
                {
                    var ldapQueryIds = _targetList.Where(tar => tar.TypeOfTarget == "LdapQuery").Select(t => t.Id).ToList();
                    // An empty IN list would be invalid SQL, so "0" stands in and the query
                    // returns no rows. The ids are ints, which keeps the formatted text to digits
                    // and commas.
                    var querySql = string.Format("Select q.*, s.LDAP_SERVER_URL as LDAPServerURL from APM_Policy_Query q LEFT OUTER JOIN APM_LDAP_Server s ON q.LDAP_Server_DBID = APM_LDAP_Server_IDN WHERE q.Apm_Policy_Query_Idn in ({0})",
                        ldapQueryIds.Count() <= 0 ? "0" : GenericListTools.ListToCSV(ldapQueryIds));
                    var list = DB.Load(querySql, DBLoadSaveLevel.DerivedClass, typeof(APM_Policy_Query));
                    // The "as" cast turns rows of any other type into null entries instead of
                    // throwing.
                    _targetedLDAPQueries = list.Select(t => t as APM_Policy_Query).ToList();
                }
                return _targetedLDAPQueries;
            }
            set => _targetedLDAPQueries = value;
        }
        private List<APM_Policy_Query> _targetedLDAPQueries;

        /// <summary>
        /// True if targets are non-empty.
        /// </summary>
        public bool HasTarget
        {
            get
            {
                BuildTargetListIfNecessary();
                return _targetList.Count > 0;
            }
        }

        /// <summary>
        /// The targets of this set.
        /// </summary>
        private List<Target> _targetList = new List<Target>();

        /// <summary>
        /// All targets, serialized for comparison purposes.
        /// </summary>
        /// <returns>Serialized form of targets.</returns>
        public string ToStringForComparing()
        {
            StringBuilder sb = new StringBuilder();

            // The rebuild has to run before the loop, or the comparison would reflect stale
            // pre-import entries. The string lists type=Id pairs in list order, so the same
            // targets in a different order compare as different.
            BuildTargetListIfNecessary();

            foreach (var target in _targetList)
            {
                sb.AppendFormat("{0}={1}.", target.TypeOfTarget, target.Id);
            }

            return sb.ToString();
        }

        /// <summary>
        /// All targets, serialized into a list of xml elements.
        /// </summary>
        /// <returns></returns>
        public string ToXmlString()
        {
            try
            {
                XmlSerializer xs = GetSerializer(typeof(List<Target>));
                // When there is no serializer, the result is an empty string. Callers that save it
                // will store an empty blob.
                if (xs != null)
                {
                    StringWriter sw = new StringWriter();
                    // Update _targetList so it will be in-sync with the targeted query lists
                    BuildTargetListIfNecessary();
                    // Serialize
                    xs.Serialize(sw, _targetList);
                    return sw.ToString();
                }
                RollingLog.Log("ETargets.ToXmlString: GetSerializer failed");
                return string.Empty;
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETargets.ToXmlString: exception - {0}", ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Create an empty target set.
        /// </summary>
        public ETargets()
        {
            NameChanged = false;
        }

        /// <summary>
        /// Deserialize targets.
        /// </summary>
        /// <returns></returns>
        internal bool FromXmlString()
        {
            try
            {
                XmlSerializer xs = GetSerializer(typeof(List<Target>));
                if (xs != null)
                {
                    // This replaces the whole list and cancels any rebuild or save still pending,
                    // so the blob becomes the only source of truth. A null TargetBlob throws here,
                    // is logged, and the method returns false with the list unchanged.
                    _targetList = (List<Target>)xs.Deserialize(new StringReader(TargetBlob));
                    _needToBuildTargetList = false;
                    _needSave = false;
                    return true;
                }
                RollingLog.Log("ETargets.FromString: GetSerializer failed");
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETargets.FromString: exception - {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Make sure target names are up-to-date.
        /// </summary>
        internal void UdpateTargetNames()
        {
            // Names are looked up again each time so that renamed devices, queries, groups and
            // scopes display correctly. E-mail addresses and unknown types keep their stored
            // names.
            Func<Target, string> UpdateName = t =>
            {
                string sql;
                switch (t.TypeOfTarget)
                {
                    case "Machine":
                        sql = "select DisplayName as Name from Computer where Computer_Idn=?";
                        break;
                    case "LdapObject":
                        sql = "select USER_NAME as Name from APM_POLICY_USERS where APM_POLICY_USERS_IDN=?";
                        break;
                    case "DbQuery":
                        sql = "select Name from Query where Query_Idn=?";
                        break;
                    case "LdapQuery":
                        sql = "SELECT QUERY_NAME as Name FROM APM_POLICY_QUERY WHERE APM_POLICY_QUERY_IDN = ?";
                        break;
                    case "DeviceGroup":
                        sql = "select Name from CustomGroup where CustomGroup_Idn=?";
                        break;
                    case "Scope":
                        sql = "select Name from Scope where Scope_Idn=?";
                        break;
                    default:
                        return t.Name;
                }
                try
                {
                    // A lookup that fails or returns an empty name keeps the stored name, so a
                    // deleted object still shows its last known name instead of blanking the
                    // entry.
                    var row = DBCache.db.ExecuteRowP(sql, -1, t.Id);
                    if (row != null)
                    {
                        var name = row.GetString("Name");
                        if (name != null && name.Length > 0)
                        {
                            return name;
                        }
                        RollingLog.Log("ETargets.UdpateTargetNames: empty name for type={0}, id={1}", t.TypeOfTarget,
                            t.Id);
                    }
                }
                catch (Exception ex)
                {
                    RollingLog.Log("ETargets.UdpateTargetNames: exception - {0}", ex.Message);
                }
                return t.Name;
            };
            _targetList.ForEach(t => t.Name = UpdateName(t));
        }

        /// <summary>
        /// Store serialized targets into database.
        /// </summary>
        /// <param name="failIfCoresDontMatch">If true, mark targets as broken, if template is from the Core-based server and this environment is not (or vice versa).</param>
        /// <param name="whatToSave">Level of save.</param>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            // Queries are saved first because the blob written next refers to them by id.
            if (whatToSave >= DBLoadSaveLevel.DerivedClass)
            {
                // Save queries
                SaveImportedQueries();
            }
            // Save targets
            TargetBlob = ToXmlString();
            // TargetBlob is assigned before the base save, which persists the EColumn-marked
            // properties. If serialization fails, the blob is saved as an empty string.
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
        }

        /// <summary>
        /// Load serialized target set from database.
        /// </summary>
        /// <param name="rh"></param>
        /// <param name="whatToLoad"></param>
        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            base.OnLoadFromDB(rh, whatToLoad);
            // Names are refreshed only when the blob parsed. On failure the list keeps whatever it
            // held before the load.
            if (FromXmlString())
            {
                UdpateTargetNames();
            }
            else
            {
                RollingLog.Log("ETargets.OnLoadFromDB: failed deserialize to targets");
            }
        }

        /// <summary>
        /// Delete target set, if possible.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            try
            {
                // This is checked against both tables just before the delete. A referenced set is
                // kept and the refusal is only logged, so callers are not told about it.
                if (CanDelete)
                {
                    DBCache.db.ExecuteNonQueryP("delete from LD_TARGETS where LD_TARGETS_IDN=?", -1, ID);
                }
                else
                {
                    RollingLog.Log("Cannot delete LD_TARGETS id={0}, it is referenced in either LD_TASK_TEMPLATE or WorkflowStep table.", ID);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("ETargets.OnDeleteFromDB: exception - {0}", ex.Message);
            }
        }

        /// <inheritdoc />
        public override void AfterImport()
        {
            base.AfterImport();
            // After an import the ids inside the blob belong to the source database. The flags
            // force a rebuild from the imported query objects and a later save.
            _needSave = true;
            _needToBuildTargetList = true;
        }

        /// <summary>
        /// Add one target but save target uniqueness, first one in wins.
        /// </summary>
        /// <param name="tar">Target to add.</param>
        private void AddOneAndEnsureUniqueness(Target tar)
        {
            BuildTargetListIfNecessary();

            // The set is kept unique by type plus Id. When a match exists, its name takes the new
            // value and the other fields of the incoming target are ignored.
            var targetList = _targetList.Where(t =>
                t.TypeOfTarget == tar.TypeOfTarget && t.Id == tar.Id).ToList();
            if (targetList.Count > 0)
            {
                // Target with same type and id already exists, so don't add another one of it. Instead, update name.
                targetList[0].Name = tar.Name;
                // Duplicates can come from blobs stored earlier or from RefreshTargets with a
                // scope. Only the first match stays; the later ones are removed from the live list
                // by reference.
                if (targetList.Count > 1)
                {
                    // Remove any of the duplicates
                    targetList.RemoveAt(0);
                    targetList.ForEach(t => _targetList.Remove(t));
                }
            }
            else
            {
                // This target doesn't exist yet, so add' er in.
                _targetList.Add(tar);
            }
        }

        /// <summary>
        /// Add one target to target set.
        /// </summary>
        /// <param name="name">Target name.</param>
        /// <param name="id">Target id.</param>
        /// <param name="imageType">Icon to use for display purpose.</param>
        /// <param name="targetType">Target type.</param>
        internal void AddTarget(string name, int id, string imageType, string targetType)
        {
            Target t = new Target
            {
                Name = name,
                Id = id, machineIconType = imageType, TypeOfTarget = targetType
            };

            AddOneAndEnsureUniqueness(t);
            _needSave = true;
        }

        /// <summary>
        /// Add a list of targets to target set.
        /// </summary>
        /// <param name="targets"></param>
        internal void AddTargets(List<Target> targets)
        {
            // Helper to test if target is already in list
            Func<Target, bool> NotInList = t =>
                _targetList.Where(item => item.TypeOfTarget == t.TypeOfTarget && item.Id == t.Id).Count() <= 0;

            // De-dup newly adding entities and Add them to user device cache
            var uniqueTargetList = targets.GroupBy(t => new { TargetType = t.TypeOfTarget, MachineId = t.Id })
                .Select(item => item.FirstOrDefault())
                .ToList();
            // Add targets that are not existing already
            var newTargetList = uniqueTargetList.Where(p => NotInList(p)).ToList();
            // If a rebuild is still pending, it runs inside AddOneAndEnsureUniqueness and clears
            // everything appended here. Only the targets passed to AddOneAndEnsureUniqueness would
            // survive.
            _targetList.AddRange(newTargetList);
            // Remove already added list from unique list
            newTargetList.ForEach(t => uniqueTargetList.Remove(t));

            // Add and ensure uniqueness for remaining targets
            if (uniqueTargetList.Count > 0)
            {
                uniqueTargetList.ForEach(t => AddOneAndEnsureUniqueness(t));
            }

            _needSave = true;
        }

        /// <summary>
        /// Updates the given targets with the given new names and state.
        /// </summary>
        /// <param name="targets">The list of targets to update.</param>
        /// <param name="consoleUserId">ConsoleUserID</param>
        private void DoRefreshTargets(List<Target> targets, int consoleUserId)
        {
            // A new list of targets that will contain the refreshed elements.
            List<Target> additionalTargetList = null;
            // Duplicates by Id and type are collapsed and the first one in the incoming order
            // wins, which matches the rule in AddOneAndEnsureUniqueness.
            List<Target> refreshedList = targets.GroupBy(t => new { Id = t.Id, TypeOfTarget = t.TypeOfTarget })
                .Select(i => i.FirstOrDefault()).ToList();

            // With a console user, the caller only sees and edits the machines in that user's
            // scope. Machine targets outside the scope are kept and re-added after the refreshed
            // list, so an edit of a scoped view does not drop devices the user cannot see. Without
            // a scope (null) or with no user (-1), the incoming list replaces everything.
            if (consoleUserId > 0)
            {
                List<int> scopedMachineIds = GetScopedMachineIds(consoleUserId);
                if (scopedMachineIds != null)
                {
                    // This is computed from the old list before it is cleared; moving it below the
                    // Clear would lose the out-of-scope machines.
                    additionalTargetList = _targetList.Where(t => t.TypeOfTarget == "Machine" && !scopedMachineIds.Contains(t.Id)).ToList();
                }
            }

            // Remove old target list and add new list
            _targetList.Clear();
            _targetList.AddRange(refreshedList);
            if (additionalTargetList != null)
            {
                // The out-of-scope machines come after the refreshed entries. If the caller passed
                // one of them back as well, it shows up twice.
                _targetList.AddRange(additionalTargetList);
            }

            _needSave = true;
        }

        /// <summary>
        /// Updates the given targets with the given new names and state.
        /// </summary>
        /// <param name="targets">The list of targets to update.</param>
        public void RefreshTargets(List<Target> targets)
        {
            DoRefreshTargets(targets, -1);
        }

        /// <summary>
        /// Updates the given targets with the given new names and state.
        /// </summary>
        /// <param name="targets">The list of targets to update.</param>
        /// <param name="consoleUserId">ConsoleUserID</param>
        internal void RefreshTargetsForConsoleDisplay(List<Target> targets, int consoleUserId)
        {
            DoRefreshTargets(targets, consoleUserId);
        }

        /// <summary>
        /// Remove one target from target set.
        /// </summary>
        /// <param name="id">Target Id.</param>
        /// <param name="targetType">Type of target.</param>
        internal void RemoveTarget(int id, string targetType)
        {
            // Remove one target from target list.
            _targetList.RemoveAll(t => t.Id == id && t.TypeOfTarget == targetType);
            _needSave = true;
        }

        /// <summary>
        /// If target is no good, convert serialized target to target list
        /// based on _targetedDBQueries/_targetedLDAPQueries lists.
        /// Effectively disposes _targetedDBQueries/_targetedLDAPQueries list.
        /// </summary>
        private void BuildTargetListIfNecessary()
        {
            // Only an import sets this flag, and the rebuild reads the query lists loaded through
            // the TargetedDBQueries and TargetedLDAPQueries getters, so those lists must have been
            // read or assigned before any member that calls this method runs; if they are still
            // null the ForEach calls throw.
            if (!_needToBuildTargetList)
            {
                return;
            }
            // The flag is cleared before the rebuild so that a rebuild that throws halfway is not
            // retried on the next call.
            _needToBuildTargetList = false;
            _needSave = true;

            // Clearing drops every machine, e-mail, directory object, group and scope target, so
            // after an import the set holds only DbQuery and LdapQuery entries; the imported
            // queries carry the ids that the next save writes.
            _targetList.Clear();

            // Add back DB query as target
            _targetedDBQueries.ForEach(dbQuery =>
            {
                _targetList.Add(new Target() { Id = dbQuery.ID, Name = dbQuery.Name, TypeOfTarget = "DbQuery" });
            });

            // Add back LDAP query as target
            _targetedLDAPQueries.ForEach(ldapQuery =>
            {
                _targetList.Add(new Target() { Id = ldapQuery.ID, Name = ldapQuery.Query_Name, TypeOfTarget = "LdapQuery" });
            });
        }

        /// <summary>
        /// Save imported queries, if any.
        /// </summary>
        private void SaveImportedQueries()
        {
            // Save DB queries.
            _targetedDBQueries?.ForEach(dbQuery => { dbQuery.SaveToDB(DBLoadSaveLevel.DerivedClass); });

            // Save LDAP queries.
            _targetedLDAPQueries?.ForEach(q => q.Save());
        }

        /// <summary>
        /// Return a list of targets of specified type.
        /// </summary>
        /// <param name="typeOfTarget">Target type.</param>
        /// <returns>List of targets.</returns>
        private List<Target> GetTargets(string typeOfTarget)
        {
            return _targetList.Where(t => t.TypeOfTarget == typeOfTarget).ToList();
        }

        /// <summary>
        /// Get Machine Ids that fall into user's scope
        /// </summary>
        /// <param name="userId">User Id</param>
        /// <returns>Machine Ids</returns>
        private List<int> GetScopedMachineIds(int userId)
        {
            string scopeIds = Scope2.GetUserScopeIDs(userId);
            if (string.IsNullOrEmpty(scopeIds))
            {
                return null;
            }

            // Entries that do not parse as ints are skipped, so "3, x,7" yields 3 and 7.
            List<int> scopeIdList = scopeIds.Split(',')
                .Select(s => int.TryParse(s.Trim(), out int scopeId) ? (int?)scopeId : null)
                .Where(i => i.HasValue).Select(i => i.Value).ToList();
            // As with the LDAP query, "0" keeps the IN list valid when no ids parse, and the
            // result is then an empty list rather than null. An empty list means the user sees no
            // machines, while null means no scope filter at all.
            string sql = string.Format("select Computer_Idn from ScopeComputer where Scope_Idn in ({0})",
                scopeIdList.Count <= 0 ? "0" : string.Join(",", scopeIdList));
            return DBCache.db.ExecuteDataTable(sql).AsEnumerable()
                .Select(r => r.GetInt("Computer_Idn")).ToList();
        }

        /// <summary>
        /// Return a list of targets of specified type, limited by scope from a user.
        /// </summary>
        /// <param name="typeOfTarget">Target type.</param>
        /// <param name="userId">User Id</param>
        /// <returns>List of targets.</returns>
        private List<Target> GetTargets(string typeOfTarget, int userId)
        {
            List<int> scopedIds = GetScopedMachineIds(userId);
            // A user without scope ids is not filtered at all. For types other than Machine, the
            // scoped path still compares the target Id with computer ids, so EmailAddress targets
            // are kept only where their ids happen to match scoped machine ids.
            if (scopedIds == null)
            {
                return _targetList.Where(t => t.TypeOfTarget == typeOfTarget).ToList();
            }
            
            return _targetList.Where(t => t.TypeOfTarget == typeOfTarget && scopedIds.Contains(t.Id)).ToList();
        }

        /// <summary>
        /// Return list of machine targets.
        /// </summary>
        /// <returns>List of machine targets.</returns>
        public List<Target> GetMachineTargets()
        {
            return GetTargets("Machine");
        }

        /// <summary>
        /// Return list of machine targets.
        /// </summary>
        /// <param name="consoleUserId">ConsoleUserID</param>
        /// <returns>List of machine targets.</returns>
        public List<Target> GetMachineTargetsForConsoleDisplay(int consoleUserId)
        {
            return GetTargets("Machine", consoleUserId);
        }

        /// <summary>
        /// Return list of email address targets.
        /// </summary>
        /// <returns>List of email address targets.</returns>
        public List<Target> GetEmailAddressTargets()
        {
            return GetTargets("EmailAddress");
        }

        /// <summary>
        /// Return list of email address targets.
        /// </summary>
        /// <param name="consoleUserId">ConsoleUserID</param>
        /// <returns>List of email address targets.</returns>
        public List<Target> GetEmailAddressTargetsForConsoleDisplay(int consoleUserId)
        {
            return GetTargets("EmailAddress", consoleUserId);
        }

        /// <summary>
        /// Return list of LDAP object targets.
        /// </summary>
        /// <returns>List of LDAP object targets.</returns>
        public List<Target> GetLdapObjects()
        {
            return GetTargets("LdapObject");
        }

        /// <summary>
        /// Return list of LDAP query targets.
        /// </summary>
        /// <returns>List of LDAP query targets.</returns>
        public List<Target> GetLdapQuery()
        {
            return GetTargets("LdapQuery");
        }

        /// <summary>
        /// Return list of scope targets.
        /// </summary>
        /// <returns>List of scope targets.</returns>
        public List<Target> GetScopeTargets()
        {
            return GetTargets("Scope");
        }

        /// <summary>
        /// Return list of device group targets.
        /// </summary>
        /// <returns>List of device group targets.</returns>
        public List<Target> GetGroupTargets()
        {
            return GetTargets("DeviceGroup");
        }

        /// <summary>
        /// Return list of all targeted queries - DB Query, LDAP Query, custom group and scope.
        /// </summary>
        /// <returns></returns>
        public List<Target> GetTargetedQueries()
        {
            return _targetList.Where(t => t.TypeOfTarget == "DbQuery" || t.TypeOfTarget == "LdapQuery" ||
                t.TypeOfTarget == "DeviceGroup" || t.TypeOfTarget == "Scope").ToList();
        }

        /// <summary>
        /// Determine if given target is targeted in this target list.
        /// </summary>
        /// <param name="type">Target type.</param>
        /// <param name="id">Target id.</param>
        /// <returns>True if targeted.</returns>
        internal bool IsTargeted(string type, int id)
        {
            return _targetList.Where(t => t.TypeOfTarget == type && t.Id == id).ToList().Count > 0;
        }

        /// <summary>
        /// Determine if given target is targeted in any of the targets in LD_TASK_TEMPLATE.
        /// </summary>
        /// <param name="type">Target type.</param>
        /// <param name="id">Target id.</param>
        /// <returns>True if targeted.</returns>
        internal static bool IsTemplateTarget(string type, int id)
        {
            // The blobs are parsed one row at a time and the scan stops at the first match. With
            // no templates, the result is false.
            List<string> targetBlobList = DBCache.db.ExecuteDataTable("select TargetBlob from LD_TARGETS t inner join LD_TASK_TEMPLATE tt on t.LD_TARGETS_IDN = tt.LD_TARGETS_IDN").AsEnumerable()
                .Select(r => r.GetString("TargetBlob")).ToList();

            foreach (string targetBlob in targetBlobList)
            {
                ETargets targets = new ETargets { TargetBlob = targetBlob };
                // A blob that does not parse counts as not targeting the item.
                if (targets.FromXmlString() && targets.IsTargeted(type, id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Return list of all targeted item info.
        /// </summary>
        /// <returns></returns>
        public static List<TargetInfo> GetAllTargetInfo()
        {
            DataTable dt = DBCache.db.ExecuteDataTableP("select t.LD_TARGETS_IDN, t.Name, u.UserName from LD_TARGETS t left join ConsoleUser u on t.CONSOLEUSER_IDN = u.ConsoleUser_Idn order by t.Name");
            // The left join gives a null User when a set has no console user.
            return dt.AsEnumerable().Select(r => new TargetInfo { Id = r.GetInt("LD_TARGETS_IDN"), Name = r.GetString("Name"), User = r.GetString("UserName") }).ToList();
        }
    }
}

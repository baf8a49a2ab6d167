/*
 * Maps a row of LD_TASK_TEMPLATE onto an ETask subclass, adding a TemplateType bit field and an
 * optional link to a separately stored ETargets set. TemplateType packs the template kind into its
 * low 16 bits and a default flag into bit 31; RemoveCurrentDefault, the Set methods and the SQL
 * filters all depend on that layout. Saving writes the targets first, so TargetsId is known before
 * the template row is stored, and loading follows TargetsId to fetch the targets again. Target
 * edits save the ETargets straight away and keep LD_TARGETS_IDN in step. NewETaskFromTemplate and
 * CreateTaskTarget copy a template's settings and targets into a real task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// parallel of table LD_TASK_TEMPLATE in database (LDMain)
    /// </summary>
    public class ETaskTemplate : ETask
    {
        /// <summary>
        /// The low 16 bits hold a TaskTemplateType value and bit 31 holds the DEFAULT_TEMPLATE
        /// flag. For example, a default patch template stores 0x80000002, which is negative when
        /// read as an int.
        /// </summary>
        [EColumn]
        public int TemplateType { get; set; }

        // nullable foreign key to TARGETS table
        [EColumn("LD_TARGETS_IDN")]
        [XmlIgnore]
        public int? TargetsId { get; set; }

        #region Defines

        /// <summary>
        /// These are sequential codes compared against the low 16 bits of TemplateType, not flags,
        /// so combining them with OR would produce a different type.
        /// </summary>
        public enum TaskTemplateType
        {
            NOT_TEMPLATE = 0x0,
            SWD_TEMPLATE = 0x0001,
            PATCH_TEMPLATE = 0x0002,
            WORKSPACE_TEMPLATE = 0x0003,
        }

        public enum DefaultTemplate
        {
            NOT_DEFAULT = 0x0,
            /// <summary>
            /// The unchecked cast is required because 0x80000000 exceeds int.MaxValue; the result
            /// is int.MinValue, which is just the sign bit.
            /// </summary>
            DEFAULT_TEMPLATE = unchecked((int)0x80000000),
        }

        #endregion // Defines

        #region Property

        [XmlIgnore]
        public override bool IsTemplate
        {
            get { return true; }
        }

        [XmlIgnore]
        public bool IsDefaultTemplate
        {
            // Tests bit 31 alone, whatever type sits in the low bits.
            get { return (TemplateType & (int)DefaultTemplate.DEFAULT_TEMPLATE) != 0; }
        }

        public override string IDColumn
        {
            get
            {
                // This is the key column that the delete and update statements below use to find
                // this template's row.
                return "LD_TASK_IDN";
            }
        }

        /// <summary>
        /// In-memory target set, whose database id is mirrored in TargetsId. The save, load and
        /// refresh paths below keep the two in step.
        /// </summary>
        public ETargets Targets { get; set; }

        #endregion // Property

        #region Constructor/Init.
        public ETaskTemplate()
        {
        }

        // this ctor is special for replace tasks
        public ETaskTemplate(ETask e)
        {
            this.ID = -1;       // ensure even if coming from another object, had the same ID, we'll give ourselves an invalid one to create a new one
            this.taskName = ETask.MakeNameUnique(DataStrings.DefaultTemplateName);
            this.OwnerID = DBCache.CurrentUserIdn;
            // Only the task config, type, overrides and client policy come from e. Targets,
            // package and query are not copied, and the new template starts on hold under the
            // current user.
            this.LD_TASK_CONFIG_IDN = e.LD_TASK_CONFIG_IDN;
            this.TaskType = e.TaskType;
            this.taskStatus = STATUS.HOLD;
            this.Overrides = e.Overrides;
            this.ClientPolicy = e.ClientPolicy;
        }

        public override string TableName
        {
            get { return "LD_TASK_TEMPLATE"; }
        }

        /// <summary>
        /// Rewrites TemplateType to its low 16 bits for every stored template of the same type that
        /// has the default flag set, so the template about to be saved replaces them as the
        /// default. For example, saving a default SWD template (0x80000001) turns any flagged row
        /// with low bits 1 back into 1. Failures are logged and swallowed, so the save carries on.
        /// </summary>
        private void RemoveCurrentDefault()
        {
            try
            {
                string sql = "update LD_TASK_TEMPLATE set TemplateType=? where TemplateType&0x80000000 != 0 and TemplateType&0x0000FFFF = ?";
                // If the db object is not a Database.Database, this as-cast yields null; the
                // resulting exception is caught and logged below.
                Database.Database db = DBCache.db as Database.Database;
                // fix for 51814; update TEMPLATETYPE to be previous value only, so the TaskType is there
                db.ExecuteNonQueryP(sql, new object[] { (int)TemplateType & 0x0000FFFF, (int)TemplateType & 0x0000FFFF });
            }
            catch (Exception e)
            {
                Diagnostics.RollingLog.Log("RemoveCurrentDefault: exception - {0}", e.Message );
            }
        }

        /// <summary>
        /// Order matters here. Existing defaults of this type are cleared first, then the targets
        /// are saved, and the base save runs last so the row is written with the current TargetsId.
        /// </summary>
        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            if (this.IsDefaultTemplate)
            {
                RemoveCurrentDefault();
            }
            // Linked case: the targets already have a database id. That id is forced onto the
            // object, and consoleuserid becomes its owner, before a save that runs only if
            // ShouldSave is true.
            if (this.TargetsId.HasValue && this.Targets != null)
            {
                this.Targets.ID = this.TargetsId.Value;
                this.Targets.OwnerID = this.consoleuserid;
                if (this.Targets.ShouldSave)
                {
                    this.Targets.SaveToDB(whatToSave);
                }
            }
            else
            if (this.Targets != null && this.Targets.ShouldSave)
            {
                // fix for 46870; make sure targets has a name when it gets saved, need placeholder before Task is saved...
                if (String.IsNullOrEmpty(this.Targets.Name))
                    this.Targets.Name = this.Name;
                // Unlinked case: the id given to the targets by this save is copied into
                // TargetsId, so the base save below stores it in LD_TARGETS_IDN.
                this.Targets.SaveToDB(whatToSave);
                this.TargetsId = this.Targets.ID;
            }
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // The base load fills the columns, including TargetsId, before the linked targets are
            // fetched.
            base.OnLoadFromDB(rh, whatToLoad);
            if (TargetsId.HasValue)
            {
                this.Targets = (ETargets)Exportable.LoadFromDB(typeof(ETargets), TargetsId.Value);
                // A missing targets row is only logged; Targets stays null and the template still
                // loads.
                if (this.Targets == null)
                {
                    Diagnostics.RollingLog.Log("ETaskTemplate.OnLoadFromDB: failed to load targets");
                }
                else
                {
                    this.Targets.UdpateTargetNames();
                }
            }
        }

        /// <summary>
        /// Deletes the template row by LD_TASK_IDN, then the linked targets when they are loaded
        /// and allow deletion. Any exception is logged rather than rethrown.
        /// </summary>
        public override void OnDeleteFromDB()
        {
            try
            {
                // fix for 51466;
                ((Database.Database)DBCache.db).ExecuteNonQueryP("delete from LD_TASK_TEMPLATE where LD_TASK_IDN=?", -1, this.ID);
                // A null TargetsId makes this comparison false, so an unlinked template skips
                // deleting targets.
                if (this.TargetsId > 0 && this.Targets != null && this.Targets.CanDelete)
                {
                    this.Targets.DeleteFromDB();
                }
            }
            catch (Exception e)
            {
                Diagnostics.RollingLog.Log("ETaskTemplate.OnDeleteFromDB: exception - {0}", e.Message);
            }
        }

        #endregion // Constructor/Init.

        #region Methods

        /// <summary>
        /// For example, TemplateType 0x80000002 masks to 2, so IsTemplateTypeOf(PATCH_TEMPLATE) is
        /// true whether or not the default flag is set.
        /// </summary>
        public bool IsTemplateTypeOf(TaskTemplateType type)
        {
            return ((TemplateType & 0x0000FFFF) == (int)type);
        }

        public void SetTemplateType(TaskTemplateType type)
        {
            // Keeps the upper 16 bits, including the default flag, and replaces only the type. For
            // example, 0x80000001 set to PATCH_TEMPLATE becomes 0x80000002.
            TemplateType &= unchecked((int)0xFFFF0000);
            TemplateType |= (int)type;
        }

        /// <summary>
        /// SWD and Provisioning policies map to SWD_TEMPLATE, and every other item type maps to
        /// PATCH_TEMPLATE. When the policy or its info is missing, the type is left unchanged and a
        /// log line is written.
        /// </summary>
        public void SetTemplateTypeByPolicyItemType()
        {
            if (this.ClientPolicy == null || this.ClientPolicy.PolicyInfo == null)
            {
                Diagnostics.RollingLog.Log("SetTemplateTypeByPolicyItemType: ClientInfo not set yet");
            }
            else if (this.ClientPolicy.PolicyInfo.ItemType == PolicyItemType.SWD || this.ClientPolicy.PolicyInfo.ItemType == PolicyItemType.Provisioning)
            {
                SetTemplateType(TaskTemplateType.SWD_TEMPLATE);
            }
            else
            {
                SetTemplateType(TaskTemplateType.PATCH_TEMPLATE);
            }
        }

        public void SetTemplateAsDefault(Boolean bDefault)
        {
            if (bDefault)
            {
                // Masking to the low 16 bits first clears every high bit, so the result is exactly
                // the type ORed with 0x80000000.
                TemplateType &= unchecked((int)0x0000FFFF);
                TemplateType |= (int)DefaultTemplate.DEFAULT_TEMPLATE;
            }
            else
            {
                TemplateType &= unchecked((int)0x0000FFFF);
            }
        }

        /// <summary>
        /// create a new task ETask from this template ETaskTemplate
        /// </summary>
        /// <returns></returns>
        public virtual ETask NewETaskFromTemplate()
        {
            // Builds the task in memory only, on hold under the current user. Targets are not
            // copied here; CreateTaskTarget writes them once the task has an id.
            ETask task = new ETask();
            // The name is a unique variant of "Task", not the template's own name.
            task.Name = ETask.MakeNameUnique("Task");
            task.OwnerID = DBCache.CurrentUserIdn;
            task.TaskType = this.TaskType;
            task.LD_TASK_CONFIG_IDN = LD_TASK_CONFIG_IDN;
            task.taskStatus = STATUS.HOLD;
            task.packageid = this.packageid;
            task.package = this.package;
            task.queryIdn = this.queryIdn;
            task.queryType = this.queryType;
            task.query = this.query;
            task.wakeMachines = this.wakeMachines;

            // set UI binding xml file
            if ((this.TemplateType & 0xFFFF) == 1)
            {
                // Low bits 1 is SWD_TEMPLATE and 2 is PATCH_TEMPLATE. Any other type, such as
                // WORKSPACE_TEMPLATE, leaves task.UI as the new ETask set it.
                task.UI = "Task.Distribution.xml";
            }
            else if ((this.TemplateType & 0xFFFF) == 2)
            {
                task.UI = "PatchRepairProperties.xml";
            }
            //begin 43594
            task.Overrides = this.Overrides;
            task.ClientPolicy = this.ClientPolicy;
            // fix for 42536 & 42514; fill in the deliverymethod
            task.deliverymethodid = this.deliverymethodid;
            task.deliveryMethod = this.deliveryMethod;
            //fix for 49604: add the scheduled repeat
            task.repeatInterval = this.repeatInterval;
            //end 43594
            return task;
        }

        #region Targets

        /// <summary>
        /// Loads lazily: the targets are fetched only when a link exists and nothing is loaded yet,
        /// so in-memory changes to Targets are kept.
        /// </summary>
        private void LoadTargets()
        {
            if (TargetsId.HasValue)
            {
                if (this.Targets == null)
                {
                    this.Targets = (ETargets)Exportable.LoadFromDB(typeof(ETargets), TargetsId.Value);
                }
            }
        }

        /// <summary>
        /// A brand-new set (id not above zero) is saved at once to obtain an id. An existing set is
        /// changed in memory only, and the write is left to a later save of the template.
        /// </summary>
        public void AddTarget(string name, int id, string iconType, string typeOfTarget)
        {
            if (this.Targets == null)
            {
                this.Targets = new ETargets();
            }
            this.Targets.AddTarget(name, id, iconType, typeOfTarget);
            if (this.Targets.ID <= 0)
            {
                this.Targets.SaveToDB();
            }
        }

        /// <summary>
        /// Follows the same save rule as AddTarget, applied to a whole list.
        /// </summary>
        public void AddTargets(List<ETargets.Target> targets)
        {
            if (this.Targets == null)
            {
                this.Targets = new ETargets();
            }
            this.Targets.AddTargets(targets);
            if (this.Targets.ID <= 0)
            {
                this.Targets.SaveToDB();
            }
        }

        /// <summary>
        /// Applies the given list through ETargets' refresh and persists the result at once. A set
        /// without an id is named after the template, saved and linked by updating LD_TARGETS_IDN.
        /// A stored set left with no targets is unlinked, and its row is deleted. A stored,
        /// non-empty set is simply saved again. A positive consoleUserId selects the
        /// console-display refresh variant.
        /// </summary>
        private void DoRefreshTargets(List<ETargets.Target> targets, int consoleUserId)
        {
            if ( this.Targets == null )
            {
                // Calling Count() on a null list throws, so targets must not be null. An empty
                // list with no existing set creates nothing.
                if ( targets.Count() <= 0 ) // fix for 47814, it could be null already, don't create an unnessary object
                    return;
                this.Targets = new ETargets(); // sometimes it could be null
            }
            
            if ( (consoleUserId > 0 ) )
                this.Targets.RefreshTargetsForConsoleDisplay(targets, consoleUserId);
            else
                this.Targets.RefreshTargets(targets);

            if (this.Targets.ID <= 0)
            {
                //begin case 39190
                //as soon as we lose our task targets, everything hinges on this one row - and it is the only one
                //not created through an Exportable - it had the potential to not receive the same settings as
                //the rest of our tasks....  In fixing this case, we're making the target set be used for templates
                //to more closely mimic how it was in the past.
                this.Targets.Name = this.Name;
                //end case 39190
                this.Targets.SaveToDB(false, DBLoadSaveLevel.DerivedClass);
                // This path does not go through the template's own save, so the new link is
                // written to the template row directly.
                this.TargetsId = this.Targets.ID;
                DBCache.db.ExecuteNonQueryP("update LD_TASK_TEMPLATE set LD_TARGETS_IDN=? where LD_TASK_IDN=?", this.TargetsId, this.ID);
            }
            else
                //begin  45805: if one of our targets turned out to be the last target, we need to delete it and make us target free
                if (this.Targets.HasTarget == false)
                {
                    // The link is cleared in memory and in the template row before the targets row
                    // is deleted and Targets is dropped.
                    this.TargetsId = null;
                    DBCache.db.ExecuteNonQueryP("update LD_TASK_TEMPLATE set LD_TARGETS_IDN=null where LD_TASK_IDN=?", new object[] { this.ID });
                    this.Targets.DeleteFromDB();
                    this.Targets = null;
                }
                else
                //end 45805
                if (this.Targets != null && this.TargetsId != null && this.TargetsId > 0)
                {
                    // Saves at DerivedClass level without the cores check, matching the save of a
                    // new set above.
                    this.Targets.SaveToDB(false, DBLoadSaveLevel.DerivedClass);
                }
        }

        public void RefreshTargets(List<ETargets.Target> targets)
        {
            DoRefreshTargets(targets, -1);
        }

        public void RefreshTargetsForConsoleDisplay(List<ETargets.Target> targets, int consoleUserId)
        {
            DoRefreshTargets(targets, consoleUserId);
        }

        #region helpers

        /// <summary>
        /// Maps a target kind string to the integer code used in MACHINE_DATA.sourceType and
        /// ScheduledQueries.Query_Type. Unknown or null strings give 0. The query codes 1, 2, 3 and
        /// 401 are the ones QueryExists checks.
        /// </summary>
        public static int TypeOfTargetToInt(string type)
        {
            switch (type)
            {
                case "Machine":
                    return 4;

                case "EmailAddress":
                    return 6;

                case "LdapObject":
                    return 100;
                
                case "DbQuery":
                    return 1;

                case "LdapQuery":
                    return 2;

                case "DeviceGroup":
                    return 3;

                case "Scope":
                    return 401;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Lists machine targets followed by email-address targets, each tagged with this
        /// template's id, and uses "Computer" when no icon type is set. With no linked targets, the
        /// array is empty.
        /// </summary>
        private MACHINE_DATA[] DoGetMachineTargets(int consoleUserId)
        {
            LoadTargets();
            List<ETargets.Target> list;
            if (this.Targets != null)
            {
                if (consoleUserId > 0)
                {
                    list = this.Targets.GetMachineTargetsForConsoleDisplay(consoleUserId);
                    list.AddRange(this.Targets.GetEmailAddressTargetsForConsoleDisplay(consoleUserId));
                } else
                {
                    list = this.Targets.GetMachineTargets();
                    list.AddRange(this.Targets.GetEmailAddressTargets());
                }
            }
            else
                list = new List<ETargets.Target>();
            MACHINE_DATA[] machines = list.Select(t => new MACHINE_DATA
            {
                szDisplayName = t.Name,
                objid = t.Id,
                taskid = this.ID,
                szType = (t.machineIconType == null) ? "Computer" : t.machineIconType,
                sourceType = TypeOfTargetToInt(t.TypeOfTarget)
            }).ToArray();
            return machines;
        }

        public MACHINE_DATA[] GetMachineTargets()
        {
            return DoGetMachineTargets(-1);
        }

        public MACHINE_DATA[] GetMachineTargetsForConsoleDisplay()
        {
            // Filters by the current database user's id, whereas the id-list variant takes the
            // user id as a parameter.
            return DoGetMachineTargets(Database.DBCache.CurrentUserIdn);
        } 

        /// <summary>
        /// LDAP objects fill the apmPolicyUser fields of MACHINE_DATA instead of the display name
        /// and object id.
        /// </summary>
        public MACHINE_DATA[] GetLdapObjects()
        {
            LoadTargets();
            List<ETargets.Target> list;
            if (this.Targets != null)
                list = this.Targets.GetLdapObjects();
            else
                list = new List<ETargets.Target>();
            MACHINE_DATA[] objects = list.Select(t => new MACHINE_DATA
            {
                apmPolicyUserObjectName = t.Name,
                apmPolicyUserId = t.Id,
                taskid = this.ID
            }).ToArray();
            return objects;
        }
        public System.Data.DataTable GetTargetedQueries()
        {
            LoadTargets();
            List<ETargets.Target> list;
            if (this.Targets != null)
                list = this.Targets.GetTargetedQueries();
            else
                list = new List<ETargets.Target>();
            // Builds one (Query_Type, Query_Idn) row per targeted query. For example, a DbQuery
            // target with id 12 gives the row (1, 12).
            System.Data.DataTable tab = new System.Data.DataTable();
            tab.Columns.Add(new System.Data.DataColumn("Query_Type", typeof(int)));
            tab.Columns.Add(new System.Data.DataColumn("Query_Idn", typeof(int)));
            list.ForEach(t =>
            {
                tab.Rows.Add(new object[] { TypeOfTargetToInt(t.TypeOfTarget), t.Id });
            });
            return tab;
        }

        private List<int> DoGetMachineTargetIdList(int consoleUserId)
        {
            LoadTargets();
            if (this.Targets != null)
            {
                // Zero or negative ids return the unfiltered machine list; positive ids return the
                // console-display list for that user.
                if (consoleUserId <= 0)
                    return this.Targets.GetMachineTargets().Select(t => t.Id).ToList();
                else
                    return this.Targets.GetMachineTargetsForConsoleDisplay(consoleUserId).Select(t => t.Id).ToList();
            }
            else
                return new List<int>();
        }

        public List<int> GetMachineTargetIdList()
        {
            return DoGetMachineTargetIdList(-1);
        }

        public List<int> GetMachineTargetIdListForConsoleDisplay(int consoleUserId)
        {
            return DoGetMachineTargetIdList(consoleUserId);
        }

        /// <summary>
        /// Checks that the referenced row still exists in the table for its kind: 3 is CUSTOMGROUP,
        /// 1 is QUERY, 2 is APM_POLICY_QUERY and 401 is Scope. Any other code returns false.
        /// </summary>
        private bool QueryExists(int type, int queryId)
        {
            switch (type)
            {
                case 3:
                    return ((Database.Database)DBCache.db).ExecuteScalarP("SELECT COUNT(CUSTOMGROUP_IDN) FROM CUSTOMGROUP WHERE CUSTOMGROUP_IDN = ?", -1, queryId) != 0;

                case 1:
                    return ((Database.Database)DBCache.db).ExecuteScalarP("SELECT COUNT(QUERY_IDN) FROM QUERY WHERE QUERY_IDN = ?", -1, queryId) != 0;

                case 2:
                    return ((Database.Database)DBCache.db).ExecuteScalarP("SELECT COUNT(APM_POLICY_QUERY_IDN) FROM APM_POLICY_QUERY WHERE APM_POLICY_QUERY_IDN = ?", -1, queryId) != 0;

                case 401:
                    return ((Database.Database)DBCache.db).ExecuteScalarP("SELECT COUNT(Scope_Idn) FROM Scope WHERE Scope_Idn = ?", -1, queryId) != 0;
            }
            return false;
        }

        /// <summary>
        /// Copies this template's targets onto the task with the given id: machines and LDAP
        /// objects through TaskMachine, and each query whose source row still exists as a
        /// ScheduledQueries row. Targets is not loaded here, so nothing happens when it is null. An
        /// exception is only logged, which can leave the task with some of its targets already
        /// written.
        /// </summary>
        public void CreateTaskTarget(int taskId)
        {
            try
            {
                if (this.Targets != null)
                {
                    int[] computerIds = this.Targets.GetMachineTargets().Select(t => t.Id).ToArray();
                    CyviVia.ManagementSuite.Data.TaskMachine.AddComputersToTask(DBCache.db, taskId, computerIds);

                    computerIds = this.Targets.GetLdapObjects().Select(t => t.Id).ToArray();
                    CyviVia.ManagementSuite.Data.TaskMachine.AddLdapObjects(4, DBCache.db, taskId,
                                                                               computerIds, 4, 0);

                    string[] queryFields = new string[] { "LD_TASK_IDN", "Query_Type", "Query_Idn" };
                    List<ETargets.Target> queries = this.Targets.GetTargetedQueries();
                    foreach (ETargets.Target query in queries)
                    {
                        int type = TypeOfTargetToInt(query.TypeOfTarget);
                        // Queries whose source row has been deleted are skipped without any log
                        // entry.
                        if (QueryExists(type, query.Id))
                        {
                            object[] queryValues = new object[] { taskId, type, query.Id };
                            ((Database.Database)DBCache.db).ExecuteInsertP("ScheduledQueries", queryFields, queryValues);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Diagnostics.RollingLog.Log("ETaskTemplate.CreateTaskTarget: exception - {0}", e.Message);
            }
        }

        #endregion // helpers
        #endregion // Targets

        /// <summary>
        /// Filters on the low 16 bits matching type and, when bDefaultOnly is set, on bit 31 being
        /// set. For example, PATCH_TEMPLATE with bDefaultOnly matches 0x80000002 but not 2.
        /// </summary>
        private static List<ETaskTemplate> GetTemplatesByType(bool bDefaultOnly, TaskTemplateType type, DBLoadSaveLevel whatToLoad)
        {
            string sql = "select * from LD_TASK_TEMPLATE where TemplateType&0x0000FFFF = ?";

            if(bDefaultOnly)
            {
                sql += " and TemplateType&0x80000000 != 0";
            }

            return Exportable.LoadFromDBWithSQL(typeof(ETaskTemplate), whatToLoad, sql, (int)type).Cast<ETaskTemplate>().ToList<ETaskTemplate>();
        }

        public static List<ETaskTemplate> GetTemplatesByType(TaskTemplateType type)
        {
            return GetTemplatesByType(false, type, DBLoadSaveLevel.Everything);
        }

        public static ETaskTemplate GetDefaultTemplateByType(TaskTemplateType type)
        {
            // If more than one row carries the flag, the first one returned is used; no match
            // gives null.
            List<ETaskTemplate> retVal = GetTemplatesByType(true, type, DBLoadSaveLevel.Everything);
            if (retVal != null && retVal.Count > 0)
            {
                return retVal[0];
            }
            return null;
        }

        public static List<ETaskTemplate> GetTemplates()
        {
            // Loads every template at DerivedClass level, whereas GetTemplatesByType loads at
            // Everything level.
            return Exportable.LoadFromDBWithSQL(typeof(ETaskTemplate), DBLoadSaveLevel.DerivedClass, "select * from LD_TASK_TEMPLATE").Cast<ETaskTemplate>().ToList<ETaskTemplate>();
        }

        public static ETaskTemplate Find(int id)
        {
            try
            {
                // Any exception from the load is turned into null, not only a missing row.
                return (ETaskTemplate)Exportable.LoadFromDB(typeof(ETaskTemplate), DBLoadSaveLevel.DerivedClass, id);
            }
            catch
            {
                // not found - fail silently
                return null;
            }
        }

        /// <summary>
        /// look into template file to see if target contains ldap query belonged to ldap type (LDAP_QUERY) 
        /// </summary>
        /// <param name="id"> LDAP_QUERY::LDAP_QUERY_IDN </param>
        public static bool IsTargetedLdapQuery(int id)
        {
            return ETargets.IsTemplateTarget("LdapQuery", id);
        }

        public static int GetAssociatedPackageId(string taskTemplateGuid)
        {
            // Loads the full template by its guid just to read its package id.
            ETaskTemplate task = (ETaskTemplate)Exportable.LoadFromDB(typeof(ETaskTemplate), taskTemplateGuid);
            return task.packageid;
        }

        public static bool IsTemplateExists(string guid)
        {
            // Counts rows with this Guid; true when at least one exists.
            return (int)DBCache.db.ExecuteScalarP("select count(*) from LD_TASK_TEMPLATE where Guid=?", guid) > 0;
        }

        #endregion // Methods     
    } // ETaskTemplate
} // CyviVia.ManagementSuite.Data

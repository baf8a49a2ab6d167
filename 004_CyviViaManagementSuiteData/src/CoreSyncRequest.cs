using System;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// A pending sync of one item to one target; at most one is kept per type, target and guid
	/// because Update overwrites any existing match.
	/// </summary>
	public class CoreSyncRequest : DBSaveable
	{
		[EColumn]
		public int Target_Idn;

		[EColumn(true)]
		public string CoreName;

		[EColumn]
		public string ExportableGuid;

        [EColumn]
		public int Type_Idn;

		[EColumn]
		public CoreSyncActionEnum RequestedAction;

		[EColumn]
		public int Revision;

		[EColumn]
		public DateTime RequestDate;

		[EColumn(true)]
		public string AssemblyName;

		[EColumn(true)]
		public string ClassName;

        [EColumn]
        public string DisplayName;

        // This select is always the same, so we can use it for all save/load operations
        private const string SelectPrefix = @"Select r.*, t.AssemblyName, t.ClassName, target.CoreName from CoreSyncRequest r 
			LEFT OUTER JOIN CoreSyncTarget target ON r.Target_Idn = target.CoreSyncTarget_Idn 
			LEFT OUTER JOIN CoreSyncType t ON r.Type_Idn = t.CoreSyncType_Idn ";

        public string ClassNameShort
        {
            get
            {
                if (string.IsNullOrEmpty(ClassName))
                    return "";

                string[] splitString = ClassName.Split(new char[] { '.' });
                return splitString[splitString.Length - 1];
            }
        }

        public string ClassNameLocalized
        {
            get
            {
                return Exportable.LocalizeClassname(ClassNameShort);
            }
        }

		/// <summary>
		/// Adds all of the missing sync requests for modified items
		/// </summary>
		public static void AddMissingRequests()
        {
            AddMissingRequests(0);
        }

        /// <summary>
		/// Adds all of the missing sync requests for modified items
		/// </summary>
        public static void AddMissingRequests(int ExecutionTime)
		{
            List<CoreSyncTarget> targets = CoreSyncTarget.GetAllEnabled();
			List<CoreSyncType> types = CoreSyncType.GetAll();

            // ExecutionTime is a work slice in milliseconds; zero or less disables throttling.
            bool sleep = ExecutionTime > 0;
            DateTime executionStart = DateTime.Now.AddMilliseconds(ExecutionTime);
            // Sleep fills the rest of a one-second cycle, e.g. 200 ms of work gives 800 ms of
            // sleep. An ExecutionTime of 1000 or more gives zero or negative; Thread.Sleep throws
            // for negatives other than -1.
            int sleepTime = 1000 - ExecutionTime;

			foreach (CoreSyncTarget target in targets)
			{
                foreach (CoreSyncType checkType in types)
				{
                    // Types without a sample type are skipped because the sample is needed to find
                    // the table to query.
                    if (!checkType.SyncEnabled || checkType.SampleType == null)
                        continue;

                    Exportable sampleObject = Exportable.New(checkType.SampleType);
                    // Selects sync-enabled items whose current revision has neither a pending
                    // request nor a history row for this type and target, so items already queued
                    // or attempted at that revision are not added again.
                    string filter = string.Format("e.SyncEnabled > 0 AND e.guid not in (select csr.ExportableGuid from CoreSyncRequest csr, {0} e where Type_Idn = ? AND csr.ExportableGuid = e.Guid AND csr.Revision = e.Revision AND csr.Target_Idn = ?) AND e.guid not in (select csh.ExportableGuid from CoreSyncHistory csh, {0} e where Type_Idn = ? AND csh.ExportableGuid = e.Guid AND csh.Revision = e.Revision AND csh.Target_Idn = ?)", sampleObject.TableName);
                    // Parameters follow the order of the placeholders in the filter: type, target,
                    // type, target.
                    List<Exportable> l = Exportable.LoadFromDBByFilter(checkType.SampleType, DBLoadSaveLevel.ExportableOnly, filter, checkType.ID, target.ID, checkType.ID, target.ID);

                    // Add a sync request for these objects
                    foreach (Exportable e in l)
                    {
						Diagnostics.RollingLog.Log("Adding core sync request for core '{0}', item type '{1}', name '{2}'", target.CoreName, checkType.ClassNameShort, e.Name);

                        // If a DB write and sleep was requested, do so
                        if (sleep && DateTime.Now >= executionStart)
                        {
                            // This thread is lower priority so it is OK for it to sleep for a bit
                            System.Threading.Thread.Sleep(sleepTime);

                            executionStart = DateTime.Now.AddMilliseconds(ExecutionTime);
                        }

                        // This queues the item for every enabled target, not only the target of
                        // the current loop, so an item missing on one target is re-queued on all
                        // of them.
                        Add(e, CoreSyncActionEnum.Save);
                    }                
                }
			}
		}

		/// <summary>
		/// Gets all of the sync requests
		/// </summary>
		public static List<CoreSyncRequest> FindAllForCore(int coreIdn)
		{
            List<DBSaveable> l = DB.Load(SelectPrefix + @"WHERE Target_Idn = ? ", DBLoadSaveLevel.Everything, typeof(CoreSyncRequest), coreIdn);
			List<CoreSyncRequest> remoteCoreSyncRequests = new List<CoreSyncRequest>();
			foreach (CoreSyncRequest c in l)
				remoteCoreSyncRequests.Add(c);

			return remoteCoreSyncRequests;
		}

		/// <summary>
		/// Deletes all of the sync requests for a core
		/// </summary>
		public static void DeleteAllForCore(int coreIdn)
		{
			Database.DBCache.db.ExecuteNonQueryP("Delete From CoreSyncRequest where Target_Idn = ?", -1, coreIdn);
		}

		/// <summary>
		/// Gets all of the sync requests for a type
		/// </summary>
		public static List<CoreSyncRequest> FindAllForType(int typeIdn)
		{
			return FindAllForType(typeIdn, false);
		}

		/// <summary>
		/// Gets all of the sync requests for a type, optionally including the related types of the same group
		/// </summary>
		public static List<CoreSyncRequest> FindAllForType(int typeIdn, bool includeRelatedTypes)
		{
			List<DBSaveable> l = null;
            if (includeRelatedTypes)
            {
                CoreSyncType type = CoreSyncType.FindType(typeIdn);
                if (type != null)
                    l = DB.Load(SelectPrefix + @"where type_idn in (select coresynctype_idn from coresynctype where GroupKey = ?)", DBLoadSaveLevel.Everything, typeof(CoreSyncRequest), type.GroupKey);
            }
            else
                l = DB.Load(SelectPrefix + @"WHERE Type_Idn = ? ", DBLoadSaveLevel.Everything, typeof(CoreSyncRequest), typeIdn);

			if (l == null)
				return new List<CoreSyncRequest>();
			
			List<CoreSyncRequest> remoteCoreSyncRequests = new List<CoreSyncRequest>();
			foreach (CoreSyncRequest c in l)
				remoteCoreSyncRequests.Add(c);

			return remoteCoreSyncRequests;
		}

		/// <summary>
		/// Deletes all of the sync requests for a type
		/// </summary>
		public static void DeleteAllForType(int typeIdn)
		{
			Database.DBCache.db.ExecuteNonQueryP("Delete From CoreSyncRequest where Type_Idn = ?", -1, typeIdn);
		}

		/// <summary>
		/// Gets the current count of sync requests for this core uses custom SQL for performance
		/// </summary>
		public static int GetCountForCore(int coreIdn)
		{
			return Database.DBCache.db.ExecuteScalarP("select count(*) as requestCount from coresyncrequest where target_idn = ?", 0, coreIdn);
		}

		/// <summary>
		/// Gets the current count of sync requests for this type, uses custom SQL for performance
		/// </summary>
		public static int GetCountForType(int typeIdn)
		{
			return Database.DBCache.db.ExecuteScalarP("select count(*) as requestCount from coresyncrequest where type_idn = ?", 0, typeIdn);
		}

		public static void Add(Exportable e, CoreSyncActionEnum action)
		{
            // We do not want to queue up SyncEnabled = 0 items, but we do want to unsync it if we already got it (as long as the previous version existed)
            if (e.SyncEnabled == SyncEnabledEnum.Local || e.SyncEnabled == SyncEnabledEnum.Synced)
            {
                // Items that are not synced by the central server are only queued when their sync
                // setting just changed; new items or unchanged settings are ignored.
                if (e._previousExportable == null || e._previousExportable.SyncEnabled == e.SyncEnabled)
                    return;

				// Only a save turns into an unsync; other actions such as a delete keep their
				// action.
				if (action == CoreSyncActionEnum.Save)
					action = CoreSyncActionEnum.Unsync;
            }

			if (!CoreSyncType.SyncIsEnabled(e.AssemblyName, e.ClassName))
				return;
				
			List<CoreSyncTarget> targets = CoreSyncTarget.GetAllEnabled();
			foreach (CoreSyncTarget target in targets)
				Add(target.ID, e, action);
		}

		public static CoreSyncRequest Add(int coreIdn, Exportable e, CoreSyncActionEnum action)
		{
            return Add(coreIdn, e.Guid, e.AssemblyName, e.ClassName, action, e.Revision, e.Name);
		}

        public static CoreSyncRequest Add(int coreIdn, string guid, string assemblyName, string className, CoreSyncActionEnum action, int revision, string DisplayName)
        {
            CoreSyncType type = CoreSyncType.FindType(assemblyName, className);
            // Items whose class has no sync type are not queued and null is returned.
            if (type == null)
                return null;

			return Add(coreIdn, guid, type.ID, action, revision, DisplayName);
        }

        public static CoreSyncRequest Add(int coreIdn, string guid, int exportableType, CoreSyncActionEnum action, int revision, string DisplayName)
		{
			CoreSyncRequest r = new CoreSyncRequest();
			r.Target_Idn = coreIdn;
			r.ExportableGuid = guid;
			r.Type_Idn = exportableType;
			r.RequestedAction = action;
			r.Revision = revision;
            r.DisplayName = DisplayName;
			r.Add();
			return r;
		}

		public bool Add()
		{
			// The request date is reset on every add, so a re-queued item gets the time of the
			// latest change.
			RequestDate = DateTime.Now;
			return Update();
		}

		public bool Update()
		{
			// Any existing request for the same type, target and guid is overwritten by taking
			// over its id.
			CoreSyncRequest existingRequest = Find(Type_Idn, Target_Idn, ExportableGuid);
			if (existingRequest != null)
			{
				// If we have any history items, they will no longer be valid since this request comes after
				List<CoreSyncHistory> histories = CoreSyncHistory.Find(Target_Idn, Type_Idn, ExportableGuid);
				foreach (CoreSyncHistory h in histories)
					h.Delete();

				ID = existingRequest.ID;
			}
			DB.Save(this);
			return true;
		}

		public static CoreSyncRequest Find(int type, int coreIdn, string guid)
		{
            List<DBSaveable> l = DB.Load(SelectPrefix + "WHERE Type_Idn = ? AND Target_Idn = ? AND ExportableGuid = ?", DBLoadSaveLevel.Everything, typeof(CoreSyncRequest), type, coreIdn, guid);
			if (l.Count == 0)
				return null;
            // If duplicates exist only the first loaded row is used.
            return l[0] as CoreSyncRequest;
		}

		public void Delete()
		{
			DB.Delete(this);
		}

        #region IDBSaveable Members

        private int _id;
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string TableName
        {
            get { return "CoreSyncRequest"; }
        }

        public string IDColumnName
        {
            get { return "CoreSyncRequest_Idn"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }

        #endregion
    }
}

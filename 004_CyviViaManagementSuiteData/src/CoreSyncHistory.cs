/*
 * Stores and looks up the recorded outcome of core sync requests, one row per target core and
 * exported item, using a shared select that joins in the core name and type class name. The static
 * Find methods load rows by core, by type or type group, or by id above a known value, and copy
 * them into typed lists. The Add overloads build a record and pass it to the instance
 * Add(CoreSyncRequest). When the record has no id yet, that method takes the id of an existing
 * matching row. It counts Sent and Failed attempts, and once MaxTries is reached it marks the
 * record FailedPermanent and deletes the related request.
 */
using System;
using CyviVia.ManagementSuite.Database;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data
{
	public class CoreSyncHistory : DBSaveable
	{
		[EColumn]
		public int Target_Idn;

		/// <summary>
		/// Filled from the joined CoreSyncTarget row in SelectPrefix, not from the history table's
		/// own columns.
		/// </summary>
		[EColumn("CoreName", true)]
		public string CoreName;

		[EColumn]
		public string ExportableGuid;

		/// <summary>
		/// Null when the entry is not tied to an item type, as with the core-level Add overload.
		/// Add(CoreSyncRequest) then matches an existing row on Type_Idn IS NULL and the target
		/// only, ignoring ExportableGuid.
		/// </summary>
		[EColumn]
		public int? Type_Idn;

		[EColumn]
		public CoreSyncActionEnum RequestedAction;

		[EColumn]
		public int Revision;

		[EColumn]
		public CoreSyncStatusEnum Status;

		[EColumn]
		public DateTime RequestDate;

		[EColumn]
		public DateTime CompletionDate;

		[EColumn]
		public string Message;

		/// <summary>
		/// Filled from the joined CoreSyncType row in SelectPrefix.
		/// </summary>
		[EColumn(true)]
		public string ClassName;

        [EColumn]
        public string DisplayName;

        /// <summary>
		/// The number of times this item has been attempted to be synced
		/// </summary>
		[EColumn]
		public int TryCount;

        /// <summary>
        /// Read through GetUserDataItem under the given key, with the delegate supplying the value.
        /// The delegate asks the KeyValue store for the CoreSyncService retry count and returns 5
        /// if that read throws.
        /// </summary>
        public static int MaxTries
        {
            get
            {
				Func<int> summaryDataGet = delegate ()
                {
                    try
                    {
						KeyValue.KeyValue kv = new KeyValue.KeyValue();
						return kv.GetIntValue2(Database.DBCache.idb, "CoreSyncService", "MaxSyncRetryCount");
                    }
                    catch
                    {
                        return 5;
                    }
                };
                return Database.DBCache.GetUserDataItem<int>("CoreSyncService_MaxTries", summaryDataGet, 0);
            }
        }

		// This select is always the same, so we can use it for all save/load operations
		private const string SelectPrefix = @"Select h.*, target.CoreName, type.ClassName from CoreSyncHistory h 
					LEFT OUTER JOIN CoreSyncTarget target ON h.Target_Idn = target.CoreSyncTarget_Idn 
					LEFT OUTER JOIN CoreSyncType type ON h.Type_Idn = type.CoreSyncType_Idn ";

        /// <summary>
        /// Returns the text after the last dot, so "A.B.Widget" gives "Widget". A name without dots
        /// comes back whole, and a null or empty ClassName gives "".
        /// </summary>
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
                return Exportable.LocalizeClassname(ClassName);
            }
        }

		/// <summary>
		/// Gets all of the sync requests
		/// </summary>
		public static List<CoreSyncHistory> FindAllForCore(int coreIdn)
		{
			string query = SelectPrefix + "where Target_Idn = ?";
			List<DBSaveable> l = DB.Load(query, DBLoadSaveLevel.Everything, typeof(CoreSyncHistory), coreIdn);
			List<CoreSyncHistory> remoteCoreSyncHistories = new List<CoreSyncHistory>();
			// Each loaded DBSaveable is cast to CoreSyncHistory, and a row of any other type would
			// throw InvalidCastException here.
			foreach (CoreSyncHistory c in l)
				remoteCoreSyncHistories.Add(c);

			return remoteCoreSyncHistories;
		}

		/// <summary>
		/// Gets all of the sync requests
		/// </summary>
		public static List<CoreSyncHistory> FindAllForType(int typeIdn)
		{
			return FindAllForType(typeIdn, false);
		}

		/// <summary>
		/// Gets all of the sync requests for a type, optionally including the related types of the same group
		/// </summary>
		public static List<CoreSyncHistory> FindAllForType(int typeIdn, bool includeRelatedTypes)
		{
			List<DBSaveable> l = null;
			// Looks up the type's GroupKey and loads history for every type sharing it. If the
			// type is not found, l stays null and an empty list is returned below.
			if(includeRelatedTypes)
			{
				CoreSyncType type = CoreSyncType.FindType(typeIdn);
				if(type != null)
					l = DB.Load(SelectPrefix + "where type_idn in (select coresynctype_idn from coresynctype where GroupKey = ?)", DBLoadSaveLevel.Everything, typeof(CoreSyncHistory), type.GroupKey);
			}
			else
				l = DB.Load(SelectPrefix + "where Type_Idn = ?", DBLoadSaveLevel.Everything, typeof(CoreSyncHistory), typeIdn);

			if(l == null)
				return new List<CoreSyncHistory>();
			
			List<CoreSyncHistory> remoteCoreSyncHistories = new List<CoreSyncHistory>();
			foreach (CoreSyncHistory c in l)
				remoteCoreSyncHistories.Add(c);

			return remoteCoreSyncHistories;
		}

		/// <summary>
		/// Gets all of the sync requests
		/// </summary>
		public static List<CoreSyncHistory> FindAllNewForCore(int coreIdn, int lastHistoryIdn)
		{
			// Only ids above lastHistoryIdn are returned, so passing 40 yields rows 41 and up for
			// that core.
			string query = SelectPrefix + "where Target_Idn = ? AND CoreSyncHistory_Idn > ?";
			List<DBSaveable> l = DB.Load(query, DBLoadSaveLevel.Everything, typeof(CoreSyncHistory), coreIdn, lastHistoryIdn);
			List<CoreSyncHistory> remoteCoreSyncHistories = new List<CoreSyncHistory>();
			foreach (CoreSyncHistory c in l)
				remoteCoreSyncHistories.Add(c);

			return remoteCoreSyncHistories;
		}

		/// <summary>
		/// Gets all of the sync requests for a type
		/// </summary>
		public static List<CoreSyncHistory> FindAllNewForType(int typeIdn, int lastHistoryIdn)
		{
			List<DBSaveable> l = DB.Load(SelectPrefix + "where Type_Idn = ? AND CoreSyncHistory_Idn > ?", DBLoadSaveLevel.Everything, typeof(CoreSyncHistory), typeIdn, lastHistoryIdn);
			List<CoreSyncHistory> remoteCoreSyncHistories = new List<CoreSyncHistory>();
			foreach (CoreSyncHistory c in l)
				remoteCoreSyncHistories.Add(c);

			return remoteCoreSyncHistories;
		}

		public static bool Add(CoreSyncRequest request, CoreSyncStatusEnum status)
		{
			// Passes the request itself so that reaching MaxTries can delete it.
			return Add(request.Target_Idn, request.ExportableGuid, request.Type_Idn, request.RequestedAction, request.Revision, status, request.RequestDate, null, request.DisplayName, request);
		}
        public static bool Add(CoreSyncRequest request, CoreSyncStatusEnum status, string message)
        {
            return Add(request.Target_Idn, request.ExportableGuid, request.Type_Idn, request.RequestedAction, request.Revision, status, request.RequestDate, message, request.DisplayName, request);
        }
		/// <summary>
		/// Core-level entry with no guid or type, action Unknown, revision 0 and the current time
		/// as request date.
		/// </summary>
		public static bool Add(int coreIdn, CoreSyncStatusEnum status, string message, string DisplayName)
		{
			return Add(coreIdn, null, null, CoreSyncActionEnum.Unknown, 0, status, DateTime.Now, message, DisplayName);
		}
        public static bool Add(int coreIdn, string guid, int? exportableType, CoreSyncActionEnum action, int revision, CoreSyncStatusEnum status, DateTime requestDate, string message, string DisplayName)
        {
            return Add(coreIdn, guid, exportableType, action, revision, status, requestDate, message, DisplayName, null);
        }

        public static bool Add(int coreIdn, string guid, int? exportableType, CoreSyncActionEnum action, int revision, CoreSyncStatusEnum status, DateTime requestDate, string message, string DisplayName, CoreSyncRequest relatedPendingRequest)
		{
			CoreSyncHistory c =new CoreSyncHistory();
			c.Target_Idn = coreIdn;
			c.ExportableGuid = guid;
			c.Type_Idn = exportableType;
			c.RequestedAction = action;
			c.RequestDate = requestDate;
			c.Revision = revision;
			c.Status = status;
			c.Message = message;
            c.DisplayName = DisplayName;
            return c.Add(relatedPendingRequest);
		}

        public bool Add()
        {
            return Add(null);
        }

        public bool Add(CoreSyncRequest relatedRequest)
        {
            // Looks for an existing row only when this object has no id yet; a loaded object keeps
            // its own id and TryCount.
            if (ID <= 0)
            {
                // See if we already have this object in the history
                string sql =
                @"Select TryCount, CoreSyncHistory_Idn, Revision from CoreSyncHistory Where ";
                System.Collections.ArrayList parms = new System.Collections.ArrayList();
                // With a type set, a row matches on type, guid and target. Without one, it matches
                // on a null type and the target.
                if (Type_Idn != null)
                {
                    sql += @"Type_Idn = ? AND ExportableGuid = ? AND ";
                    parms.Add(Type_Idn);
                    parms.Add(ExportableGuid);
                }
                else
                    sql += @"Type_Idn is NULL AND ";

                parms.Add(Target_Idn);
                sql += @"Target_Idn = ?";
                System.Data.DataTable dt = Database.DBCache.db.ExecuteDataTableP(sql, false, parms.ToArray());
                // When several rows match, only the first is used.
                if (dt.Rows.Count > 0)
                {
                    // Get the id
                    ID = RowHelper.GetInt(dt.Rows[0], "CoreSyncHistory_Idn", -1);

                    // Only update the try count if the revision is the same
                    if (Revision == RowHelper.GetInt(dt.Rows[0], "Revision", 0))
                        TryCount = RowHelper.GetInt(dt.Rows[0], "TryCount", 0);
                }
            }

            // Update the completion date
            CompletionDate = DateTime.Now;
            // A Sent or a Failed status both count as one attempt. Example: MaxTries 5 and a
            // stored TryCount of 4 at the same revision give 5, which turns the status into
            // FailedPermanent. With a different revision, TryCount starts from the object's 0 and
            // becomes 1.
            if (Status == CoreSyncStatusEnum.Sent || Status == CoreSyncStatusEnum.Failed)
                TryCount++;

            if (Status == CoreSyncStatusEnum.Sent || Status == CoreSyncStatusEnum.Failed)
            {
                // If we have retried a max number of time, do not retry anymore
                if (TryCount >= MaxTries)
                {
                    // Changed before the save below, so the stored row records the permanent
                    // failure.
                    Status = CoreSyncStatusEnum.FailedPermanent;

                    // Delete any matching requests
                    if (relatedRequest != null)
                    {
                        Database.RollingLog.Log("Max request retry count reached for request: {0} target idn: {1}, canceling request", relatedRequest.DisplayName, relatedRequest.Target_Idn);
                        relatedRequest.Delete();
                    }
                    else
                        Database.RollingLog.Log("Max request retry count reached, but request object was null for request: {0} target idn: {1}, unable to cancel request", DisplayName, Target_Idn);
                }
            }

			// The method returns true whichever branch ran above.
			DB.Save(this);
			return true;
		}

		/// <summary>
		/// Arguments are passed in placeholder order: type, guid, then coreID.
		/// </summary>
		public static List<CoreSyncHistory> Find(int coreID, int type, string guid)
		{
			List<DBSaveable> l = DB.Load(SelectPrefix + "where Type_Idn = ? AND ExportableGuid = ? AND Target_Idn = ?", DBLoadSaveLevel.Everything, typeof(CoreSyncHistory), type, guid, coreID);
			List<CoreSyncHistory> remoteCoreSyncHistories = new List<CoreSyncHistory>();
			foreach (CoreSyncHistory c in l)
				remoteCoreSyncHistories.Add(c);

			return remoteCoreSyncHistories;
		}

		public void Delete()
		{
			DB.Delete(this);
		}

		#region IDBSaveable Members

        /// <summary>
        /// Zero or below means the record has not been matched or saved yet, which
        /// Add(CoreSyncRequest) checks before searching.
        /// </summary>
        private int _id;
		public int ID
		{
			get { return _id; }
			set { _id = value; }
		}

		public string TableName
		{
			get { return "CoreSyncHistory"; }
		}

		public string IDColumnName
		{
			get { return "CoreSyncHistory_Idn"; }
		}

		public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
		}

		#endregion
	}
}

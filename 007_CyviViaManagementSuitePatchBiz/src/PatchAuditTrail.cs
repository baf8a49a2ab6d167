/*
 * Records patch-related events as rows of the PatchAuditTrail table, and reads, writes and deletes
 * them. An instance holds one row's columns in public fields. It is built empty, from event
 * values, from a DataRow via Fill, or by id through FindRow and then Fill. Save inserts a new row
 * through the shared DBCache.db connection and stores the returned key in ID. The static methods
 * query rows by event type, or delete them by date range, by cut-off day or all at once. Fill,
 * Save and the delete methods catch failures and return false or log them instead of throwing.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml.Serialization;

using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class PatchAuditTrail
	{
		/// <summary>
		/// AllTypes is -1, so the other members count up from 0: ContentDownloadStarted is 0,
		/// ContentDownloadEnded is 1 and AVOutbreak is 2. These ints are what the EventType column
		/// holds.
		/// </summary>
		public enum EventTypeEnum
		{
            AllTypes = -1,
            ContentDownloadStarted,
			ContentDownloadEnded,
			AVOutbreak,
		}
		
		#region Fields
		/// <summary>
		/// Alias for ID under the table's key column name; Fill and Save set the key through this
		/// property.
		/// </summary>
		public int PatchAuditTrail_Idn
		{
			get
			{
				return this.ID;
			}
			set
			{
				this.ID = value;
			}
		}
		/// <summary>
		/// Stays -1 until Fill reads a key or Save stores the key of the row it inserted.
		/// </summary>
		public int ID = -1; 
		public string Text;
		public EventTypeEnum EventType;
		public bool Succeeded;
		public int EventData1;
		public int EventData2;
		public DateTime EventDate;
		public string Message;
		/// <summary>
		/// The event-value constructor sets 0, and Fill passes 0 as the default to
		/// GlobalBiz.GetOptionalRowIntValue.
		/// </summary>
		public int Workflow;
		#endregion Fields

		#region Constructors
		public PatchAuditTrail()
		{
			this.Initialize();
		}
		
		/// <summary>
		/// Builds an unsaved event; ID stays -1 until Save inserts it.
		/// </summary>
		public PatchAuditTrail(EventTypeEnum eventType, bool succeeded, int eventData1, int eventData2, DateTime eventDate, string message)
		{
			this.EventType = eventType;
			this.Succeeded = succeeded;
			this.EventData1 = eventData1;
			this.EventData2 = eventData2;
			this.EventDate = eventDate;
			this.Message = message;
			this.Workflow = 0;
			Initialize();
		}

		/// <summary>
		/// Throws when Fill returns false, whether for a null row or for a key or EventDate that
		/// cannot be converted.
		/// </summary>
		public PatchAuditTrail(DataRow row)
		{
			if (!Fill(row))
				throw new Exception("PatchAuditTrail constructor for DataRow cannot fill record for " + row);
			Initialize();
		}

		/// <summary>
		/// FindRow and Fill do the work; Fill returning false makes this throw with the id in the
		/// message.
		/// </summary>
		public PatchAuditTrail(int id)
		{
			DataRow row = FindRow(id);
			if (!Fill(row))
				throw new Exception("PatchAuditTrail constructor cannot fill record for id " + id);
			Initialize();
		}

		/// <summary>
		/// Called last by each constructor; it does nothing here.
		/// </summary>
		protected void Initialize()
		{
		}
		#endregion Constructors
		#region Methods
		/// <summary>
		/// PatchAuditTrail_Idn and EventDate are read directly, so a missing column or DBNull there
		/// makes Convert throw, and the catch logs it and returns false. Fields assigned before the
		/// failure keep their new values.
		/// </summary>
		public virtual bool Fill(DataRow row)
		{
			try
			{
				if (row == null)
					return false;
				this.PatchAuditTrail_Idn = Convert.ToInt32(row["PatchAuditTrail_Idn"]);
				// The stored int is cast straight to the enum, so 0 gives ContentDownloadStarted
				// and 2 gives AVOutbreak.
				this.EventType = (EventTypeEnum)GlobalBiz.GetOptionalRowIntValue(row,"EventType", 0);
				// The column is read as an int: 0 gives false and any other value gives true.
				this.Succeeded = Convert.ToBoolean(GlobalBiz.GetOptionalRowIntValue(row, "Succeeded", 0));
				this.EventData1 = GlobalBiz.GetOptionalRowIntValue(row, "EventData1", 0);
				this.EventData2 = GlobalBiz.GetOptionalRowIntValue(row, "EventData2", 0);
				this.EventDate = Convert.ToDateTime(row["EventDate"]);
				this.Message = GlobalBiz.GetOptionalRowStringValue(row, "Message");
                this.Workflow = GlobalBiz.GetOptionalRowIntValue(row, "Workflow", 0);
				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchAuditTrail.Fill Exception: " + e);
				return false;
			}
		}

        /// <summary>
        /// Deletes the row whose key equals ID. True means only that no exception occurred, not
        /// that a row was removed.
        /// </summary>
        public bool RemoveFromDB()
        {
            try
            {
                var database = DBCache.db;
                ArrayList parameters = new ArrayList();
                parameters.Add(this.PatchAuditTrail_Idn);
                database.ExecuteNonQueryP("DELETE from PatchAuditTrail where PatchAuditTrail_Idn = ?", parameters.ToArray());
                return true;
            }
            catch
            {
                return false;
            }
        }

		/// <summary>
		/// An exception raised here, such as one from reading DBCache.db, is logged and gives
		/// false.
		/// </summary>
		public bool Save()
		{
			try
			{
				CyviViaDatabase database = DBCache.db;
				return this.Save(database);
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchAuditTrail.Save: " + e);
				return false;
			}
		}

		/// <summary>
		/// Always inserts a new row, even when ID already holds a key from Fill, and then replaces
		/// ID with the key ExecuteInsertP returns. An EventDate before 1 Jan 1972, such as an unset
		/// DateTime.MinValue, is replaced by the database clock first.
		/// </summary>
		public bool Save(CyviViaDatabase database)
		{
			try
			{
				// Create time of this event
				if (this.EventDate < new DateTime(1972,1,1))
					this.EventDate = database.GetDate();

				// EventType is written as its int value, so AVOutbreak is stored as 2, which
				// matches the cast Fill uses when reading it back.
				this.PatchAuditTrail_Idn = database.ExecuteInsertP("PatchAuditTrail",new string[] {"EventType", "Succeeded", "EventData1", "EventData2", "EventDate", "Message", "Workflow" },
																				new object[] {Convert.ToInt32(this.EventType), this.Succeeded, this.EventData1, this.EventData2, this.EventDate, this.Message, this.Workflow });
				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchAuditTrail.Save: " + e);
				return false;
			}
		}

		/// <summary>
		/// Delete PatchAuditTrail from given start and end date
		/// </summary>
		/// <param name="startDate">start date</param>
		/// <param name="endDate">end date</param>
		/// <returns>bool value if delete was successful</returns>
		public static bool DeleteDateRange(DateTime startDate, DateTime endDate)
		{
			// Both bounds are inclusive, so an endDate at midnight leaves out later events on that
			// day.
			try
			{
				CyviViaDatabase database = DBCache.db;
				database.ExecuteNonQueryP("Delete from PatchAuditTrail where EventDate >= ? AND EventDate <= ?", new object[] {startDate, endDate});
				return true;
			}
			catch(Exception e)
			{
				RollingLog.Log("PatchAuditTrail.DeleteDateRange failed: " + e.Message);
				return false;
			}
		}
		
		/// <summary>
		/// The int key is formatted straight into the SQL text. ph is the table alias that
		/// ColumnsToGet's ph.* relies on.
		/// </summary>
		private DataRow FindRow(int PatchAuditTrail_Idn)
		{
			CyviViaDatabase database = DBCache.db;
			DataRow row = database.ExecuteRow(
				string.Format(@"SELECT " + ColumnsToGet + @" FROM PatchAuditTrail ph
					WHERE ph.PatchAuditTrail_Idn = {0}", PatchAuditTrail_Idn));
			return row;
		}

		/// <summary>
		/// The trailing space after ph.* is needed: GetPatchAuditTrailDataTable appends "FROM" with
		/// no leading space.
		/// </summary>
		public static string ColumnsToGet
		{
			get
			{
				return @"ph.* ";
			}
		}

		#region Static PatchAuditTrail Methods

		/// <summary>
		/// Save logs its own failures and Add discards the result, so the caller never learns of a
		/// failed insert.
		/// </summary>
		public static void Add(EventTypeEnum eventType, bool succeeded, int eventData1, int eventData2, DateTime eventDate, string message)
		{
			new PatchAuditTrail(eventType, succeeded, eventData1, eventData2, eventDate, message).Save();
		}

		/// <summary>
		/// AllTypes leaves out the WHERE clause; any other type filters on its int, so
		/// ContentDownloadEnded gives WHERE EventType = 1. Database errors are not caught here.
		/// </summary>
		public static DataTable GetPatchAuditTrailDataTable(EventTypeEnum type)
		{
			CyviViaDatabase database = DBCache.db;
			string SQL;
			string wherePortion = "";
			if (type != EventTypeEnum.AllTypes)
				wherePortion = String.Format(" WHERE EventType = {0}", Convert.ToInt32(type));
			SQL = @"SELECT " + ColumnsToGet + @"FROM PatchAuditTrail ph" + wherePortion;

			return database.ExecuteDataTable(SQL);
		}

		/// <summary>
		/// Returns an empty list for a null table. A row that Fill rejects makes its constructor
		/// throw, which ends the whole call.
		/// </summary>
		public static ArrayList GetPatchAuditTrail(EventTypeEnum type)
		{
			ArrayList a = new ArrayList();
			DataTable table = GetPatchAuditTrailDataTable(type);
			if (table == null)
				return a;
			foreach(DataRow row in table.Rows)
			{
                PatchAuditTrail ph = new PatchAuditTrail(row);
				a.Add(ph);
			}
			return a;
		}

		/// <summary>
		/// Deletes every row with no filter, the same statement PurgeAll runs; failures are logged,
		/// not thrown.
		/// </summary>
		public static void Purge()
		{
			try
			{
				CyviViaDatabase database = null;
				database = DBCache.db;
				database.ExecuteNonQuery("DELETE from PatchAuditTrail");
			}
			catch(Exception e)
			{
				RollingLog.Log("Purge failed: " + e);
			}
		}

		public static void PurgeAll()
		{
			try
			{
				CyviViaDatabase database = null;
				database = DBCache.db;
				database.ExecuteNonQuery("DELETE from PatchAuditTrail");
			}
			catch(Exception e)
			{
				RollingLog.Log("Purge failed: " + e);
			}
		}

		/// <summary>
		/// The cut-off is truncated to midnight of its day, so events dated that day are kept. A
		/// cut-off of 15:30 deletes only events before 00:00 of the same day.
		/// </summary>
		public static void Purge(DateTime cutOffDate)
		{
			try
			{
				CyviViaDatabase database = null;
				database = DBCache.db;

				DateTime d = new DateTime(cutOffDate.Year, cutOffDate.Month, cutOffDate.Day);
				database.ExecuteNonQueryP("DELETE from PatchAuditTrail WHERE EventDate < ?", new object[] {d});
			}
			catch(Exception e)
			{
				RollingLog.Log("Purge failed: " + e);
			}
		}

		#endregion Static PatchAuditTrail methods

		#endregion Methods
	}
}

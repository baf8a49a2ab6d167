/*
 * Reads and writes the history of provisioning runs: one PROV_HISTORY_TASK row per run of a
 * template on a device, PROV_HISTORY_ENTRY rows for its actions, PROV_HISTORY_VARIABLE rows for
 * variables tied to an entry, and PROV_RETRY_ACTION overrides for retries. The objects are
 * read-only snapshots built from records through ProvisioningTable.Read and ReadOne. Every change
 * goes through static methods that write by Idn, so an object already loaded does not see later
 * updates. A run is inserted with state 0 and no entry. Its entries are inserted with zeroed
 * results, later filled in by SetStatus, while UpdateRow on the task records which entry was last
 * reported.
 */
using System;
using System.Linq;
using System.Data;

namespace CyviVia.Provisioning.Data
{
	/// <summary>The state of one action of a provisioning run.</summary>
	public enum HistoryEntryStateType
	{
		UNKNOWN = 0,
		PENDING = 1,
		SUCCESS = 2,
		FAILED = 3,
		SKIPPING = 4,
		REBOOTING = 5,
		NEED_REBOOT = 6,
		MIGHT_REBOOT = 7,
		WAITINGONSWD = 8
	}

	/// <summary>
	/// Shares the numbers 1 and 3 with VariableTransform, so a Sensitive variable keeps value 3
	/// when copied into history; there is no 2 here.
	/// </summary>
	public enum HistoryVariableTransform
	{
		Unknown = 0,
		None = 1,
		Sensitive = 3,
		/// <summary>A sensitive value is a password, kept encrypted (PScriptPublish decrypts it).</summary>
		Password = Sensitive
	}

	/// <summary>Well-known console users of the variable lookups.</summary>
	public enum UserEnum
	{
		CURRENT_CONSOLE_USER = 0,
		Admin = 1
	}

	/// <summary>
	/// A run of a template on a device for a scheduled task: a row of PROV_HISTORY_TASK. Its
	/// entries (HistoryEntry) are the template's actions as they ran.
	/// </summary>
	public class HistoryTask
	{
		public int IDN { get; private set; }
		public int ComputerIdn { get; private set; }
		public int LdTaskIdn { get; private set; }
		public int TemplateDefIdn { get; private set; }
		public int RetryNumber { get; private set; }
		/// <summary>
		/// A plain int: InsertRow starts it at 0 and the one-argument UpdateRow sets it.
		/// </summary>
		public int State { get; private set; }
		/// <summary>The entry the device last reported on.</summary>
		public int HistoryEntryIdn { get; private set; }
		/// <summary>
		/// Kept in UTC as OleDbHelper.Date reads it; MarkAccessed fills it once and never moves it.
		/// </summary>
		public DateTime FirstActionQueryDate { get; private set; }
		public DateTime LastActionStatusDate { get; private set; }

		/// <summary>
		/// Private, so instances come only from the static readers here.
		/// </summary>
		HistoryTask(IDataRecord r)
		{
			IDN = OleDbHelper.Int(r, "PROV_HISTORY_TASK_IDN");
			ComputerIdn = OleDbHelper.Int(r, "COMPUTER_IDN");
			LdTaskIdn = OleDbHelper.Int(r, "LD_TASK_IDN");
			TemplateDefIdn = OleDbHelper.Int(r, "PROV_TEMPLATE_DEF_IDN");
			RetryNumber = OleDbHelper.Int(r, "RETRY_NUMBER");
			State = OleDbHelper.Int(r, "STATE");
			HistoryEntryIdn = OleDbHelper.Int(r, "PROV_HISTORY_ENTRY_IDN");
			FirstActionQueryDate = OleDbHelper.Date(r, "FIRST_ACTION_QUERY_DATE");
			LastActionStatusDate = OleDbHelper.Date(r, "LAST_ACTION_STATUS_DATE");
		}

		/// <summary>
		/// Callers pass the condition without WHERE and may append ORDER BY to it; the arguments go
		/// in as query parameters.
		/// </summary>
		static HistoryTask[] Where(string where, params object[] args)
		{
			return ProvisioningTable.Read(r => new HistoryTask(r), "SELECT * FROM PROV_HISTORY_TASK WHERE " + where, args);
		}

		public static HistoryTask Get(int idn)
		{
			return Where("PROV_HISTORY_TASK_IDN = ?", idn).FirstOrDefault();
		}

		public static HistoryTask[] GetByComputerIdn(int computerIdn)
		{
			return Where("COMPUTER_IDN = ? ORDER BY PROV_HISTORY_TASK_IDN", computerIdn);
		}

		public static HistoryTask[] GetByTemplateDefIdn(int templateIdn)
		{
			return Where("PROV_TEMPLATE_DEF_IDN = ? ORDER BY PROV_HISTORY_TASK_IDN", templateIdn);
		}

		/// <summary>The newest run of the task on the device, or null.</summary>
		public static HistoryTask GetLast(int computerIdn, int ldTaskIdn)
		{
			// Sorting Idns in descending order and taking the first gives the row with the highest
			// Idn, or null when the device never ran the task.
			return Where("COMPUTER_IDN = ? AND LD_TASK_IDN = ? ORDER BY PROV_HISTORY_TASK_IDN DESC", computerIdn, ldTaskIdn).FirstOrDefault();
		}

		/// <summary>
		/// A new run starts with STATE 0 and PROV_HISTORY_ENTRY_IDN 0. Neither date column is
		/// written here.
		/// </summary>
		public static int InsertRow(int computerIdn, int ldTaskIdn, int templateIdn, int retryNumber)
		{
			return OleDbHelper.Insert("PROV_HISTORY_TASK", new[] { "COMPUTER_IDN", "LD_TASK_IDN", "PROV_TEMPLATE_DEF_IDN", "RETRY_NUMBER", "STATE", "PROV_HISTORY_ENTRY_IDN" },
				new object[] { computerIdn, ldTaskIdn, templateIdn, retryNumber, 0, 0 });
		}

		/// <summary>Sets the state; the rows changed.</summary>
		public static int UpdateRow(int idn, int state)
		{
			// Changes only STATE and returns the row count, so 0 means no run has that Idn.
			return OleDbHelper.Update("PROV_HISTORY_TASK", "PROV_HISTORY_TASK_IDN", idn, new[] { "STATE" }, new object[] { state });
		}

		/// <summary>Sets the entry last reported on and when; the rows changed.</summary>
		public static int UpdateRow(int idn, int historyEntryIdn, DateTime lastActionStatusUtc)
		{
			// The date goes through OleDbHelper.DbDate; the returned count lets the caller spot a
			// missing run.
			return OleDbHelper.Update("PROV_HISTORY_TASK", "PROV_HISTORY_TASK_IDN", idn, new[] { "PROV_HISTORY_ENTRY_IDN", "LAST_ACTION_STATUS_DATE" },
				new object[] { historyEntryIdn, OleDbHelper.DbDate(lastActionStatusUtc) });
		}

		/// <summary>Notes that the device asked for the task now (the first time is kept).</summary>
		public static void MarkAccessed(int idn)
		{
			// coalesce keeps a date that is already set. A first call at 10:00 sets both columns;
			// a later call at 10:05 moves only LAST_ACCESS_DATE, a column this class does not read
			// back. DateTime.UtcNow is read twice, so the two values can differ slightly.
			OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"UPDATE PROV_HISTORY_TASK SET FIRST_ACTION_QUERY_DATE = coalesce(FIRST_ACTION_QUERY_DATE, ?), LAST_ACCESS_DATE = ? WHERE PROV_HISTORY_TASK_IDN = ?",
				OleDbHelper.DbDate(DateTime.UtcNow), OleDbHelper.DbDate(DateTime.UtcNow), idn);
		}

		/// <summary>The names around a history task: its device, scheduled task, template and their owners.</summary>
		public class Helper
		{
			public int HistoryTaskIdn { get; private set; }
			public string ComputerDeviceName { get; private set; }
			public string LdTaskName { get; private set; }
			public int LdTaskOwnerIdn { get; private set; }
			public string LdTaskOwnerName { get; private set; }
			public string TemplateName { get; private set; }
			public string TemplateDescription { get; private set; }
			public int TemplateOwnerIdn { get; private set; }
			public string TemplateOwnerName { get; private set; }

			/// <summary>
			/// Every join is a LEFT JOIN, so the row still comes back when the device, scheduled
			/// task, template or either owner is gone, with those columns NULL.
			/// </summary>
			public static Helper Get(int historyTaskIdn)
			{
				return ProvisioningTable.ReadOne(r => new Helper
				{
					HistoryTaskIdn = historyTaskIdn,
					ComputerDeviceName = OleDbHelper.Str(r, "DEVICENAME"),
					LdTaskName = OleDbHelper.Str(r, "TASK_NAME"),
					LdTaskOwnerIdn = OleDbHelper.Int(r, "TASK_OWNER"),
					LdTaskOwnerName = OleDbHelper.Str(r, "TASK_OWNER_NAME"),
					TemplateName = OleDbHelper.Str(r, "TEMPLATE_NAME"),
					TemplateDescription = OleDbHelper.Str(r, "TEMPLATE_DESCRIPTION"),
					TemplateOwnerIdn = OleDbHelper.Int(r, "TEMPLATE_OWNER"),
					TemplateOwnerName = OleDbHelper.Str(r, "TEMPLATE_OWNER_NAME")
				},
				"SELECT c.DeviceName AS DEVICENAME, lt.TASK_NAME, lt.CONSOLEUSER_IDN AS TASK_OWNER, tu.UserName AS TASK_OWNER_NAME, " +
				"t.NAME AS TEMPLATE_NAME, t.DESCRIPTION AS TEMPLATE_DESCRIPTION, t.OWNER_IDN AS TEMPLATE_OWNER, ou.UserName AS TEMPLATE_OWNER_NAME " +
				"FROM PROV_HISTORY_TASK h LEFT JOIN Computer c ON c.Computer_Idn = h.COMPUTER_IDN " +
				"LEFT JOIN LD_TASK lt ON lt.LD_TASK_IDN = h.LD_TASK_IDN LEFT JOIN ConsoleUser tu ON tu.ConsoleUser_Idn = lt.CONSOLEUSER_IDN " +
				"LEFT JOIN PROV_TEMPLATE_DEF t ON t.PROV_TEMPLATE_DEF_IDN = h.PROV_TEMPLATE_DEF_IDN LEFT JOIN ConsoleUser ou ON ou.ConsoleUser_Idn = t.OWNER_IDN " +
				"WHERE h.PROV_HISTORY_TASK_IDN = ?", historyTaskIdn);
			}
		}
	}

	/// <summary>An action of a provisioning run as it ran: a row of PROV_HISTORY_ENTRY.</summary>
	public class HistoryEntry
	{
		public int HistoryEntryIdn { get; private set; }
		public int HistoryTaskIdn { get; private set; }
		/// <summary>The section, or for the actions inside a condition the condition's flow entry.</summary>
		public int SectionDefIdn { get; private set; }
		public int Order { get; private set; }
		public int ActionDefIdn { get; private set; }
		public int ConditionDefIdn { get; private set; }
		public int BlobDefIdn { get; private set; }
		/// <summary>
		/// Stored as an int; its values are those of HistoryEntryStateType, with 0 as InsertRow
		/// writes it.
		/// </summary>
		public int ActionState { get; private set; }
		public int InternalRetval { get; private set; }
		public int ExternalRetval { get; private set; }
		public DateTime ExecutionTimestampUTC { get; private set; }

		HistoryEntry(IDataRecord r)
		{
			HistoryEntryIdn = OleDbHelper.Int(r, "PROV_HISTORY_ENTRY_IDN");
			HistoryTaskIdn = OleDbHelper.Int(r, "PROV_HISTORY_TASK_IDN");
			SectionDefIdn = OleDbHelper.Int(r, "PROV_SECTION_DEF_IDN");
			Order = OleDbHelper.Int(r, "ACTION_ORDER");
			ActionDefIdn = OleDbHelper.Int(r, "PROV_ACTION_DEF_IDN");
			ConditionDefIdn = OleDbHelper.Int(r, "PROV_CONDITION_DEF_IDN");
			BlobDefIdn = OleDbHelper.Int(r, "PROV_BLOB_DEF_IDN");
			ActionState = OleDbHelper.Int(r, "ACTION_STATE");
			InternalRetval = OleDbHelper.Int(r, "INTERNAL_RETVAL");
			ExternalRetval = OleDbHelper.Int(r, "EXTERNAL_RETVAL");
			ExecutionTimestampUTC = OleDbHelper.Date(r, "EXECUTION_TIMESTAMP");
		}

		/// <summary>
		/// The same pattern as HistoryTask.Where: the condition text is appended after WHERE and
		/// the values are bound as parameters.
		/// </summary>
		static HistoryEntry[] Where(string where, params object[] args)
		{
			return ProvisioningTable.Read(r => new HistoryEntry(r), "SELECT * FROM PROV_HISTORY_ENTRY WHERE " + where, args);
		}

		public static HistoryEntry Get(int idn)
		{
			return Where("PROV_HISTORY_ENTRY_IDN = ?", idn).FirstOrDefault();
		}

		/// <summary>The run's entries in a section (or condition), in their order.</summary>
		public static HistoryEntry[] Get(int historyTaskIdn, int sectionIdn)
		{
			// ACTION_ORDER comes first, and the entry Idn breaks ties, so entries with equal order
			// come out in insertion order.
			return Where("PROV_HISTORY_TASK_IDN = ? AND PROV_SECTION_DEF_IDN = ? ORDER BY ACTION_ORDER, PROV_HISTORY_ENTRY_IDN", historyTaskIdn, sectionIdn);
		}

		public static HistoryEntry[] GetAll(int historyTaskIdn)
		{
			return Where("PROV_HISTORY_TASK_IDN = ? ORDER BY ACTION_ORDER, PROV_HISTORY_ENTRY_IDN", historyTaskIdn);
		}

		/// <summary>
		/// Results start zeroed: no BLOB, state 0, both return values 0; EXECUTION_TIMESTAMP is
		/// left for SetStatus.
		/// </summary>
		public static int InsertRow(int historyTaskIdn, int sectionIdn, int order, int actionIdn, int conditionIdn)
		{
			return OleDbHelper.Insert("PROV_HISTORY_ENTRY",
				new[] { "PROV_HISTORY_TASK_IDN", "PROV_SECTION_DEF_IDN", "ACTION_ORDER", "PROV_ACTION_DEF_IDN", "PROV_CONDITION_DEF_IDN", "PROV_BLOB_DEF_IDN", "ACTION_STATE", "INTERNAL_RETVAL", "EXTERNAL_RETVAL" },
				new object[] { historyTaskIdn, sectionIdn, order, actionIdn, conditionIdn, 0, 0, 0, 0 });
		}

		public static bool SetStatus(int idn, int blobIdn, int state, int internalRetval, int externalRetval, DateTime executionUtc)
		{
			// Writes all results at once, and is true only when exactly one row changed.
			return OleDbHelper.Update("PROV_HISTORY_ENTRY", "PROV_HISTORY_ENTRY_IDN", idn,
				new[] { "PROV_BLOB_DEF_IDN", "ACTION_STATE", "INTERNAL_RETVAL", "EXTERNAL_RETVAL", "EXECUTION_TIMESTAMP" },
				new object[] { blobIdn, state, internalRetval, externalRetval, OleDbHelper.DbDate(executionUtc) }) == 1;
		}

		public static bool ChangeOrder(int idn, int order)
		{
			// Changes only ACTION_ORDER, which moves the entry in the ordering used by the readers
			// above.
			return OleDbHelper.Update("PROV_HISTORY_ENTRY", "PROV_HISTORY_ENTRY_IDN", idn, new[] { "ACTION_ORDER" }, new object[] { order }) == 1;
		}
	}

	/// <summary>A variable as a provisioning run had it at one of its entries: a row of PROV_HISTORY_VARIABLE.</summary>
	public class HistoryVariable
	{
		public int HistoryVariableIdn { get; private set; }
		public int HistoryTaskIdn { get; private set; }
		public int HistoryEntryIdn { get; private set; }
		public string Key { get; private set; }
		public string Value { get; private set; }
		public HistoryVariableTransform TransformType { get; private set; }

		/// <summary>
		/// Internal, so only this assembly can build one from a record; TRANSFORM_TYPE is cast
		/// without a range check.
		/// </summary>
		internal HistoryVariable(IDataRecord r)
		{
			HistoryVariableIdn = OleDbHelper.Int(r, "PROV_HISTORY_VARIABLE_IDN");
			HistoryTaskIdn = OleDbHelper.Int(r, "PROV_HISTORY_TASK_IDN");
			HistoryEntryIdn = OleDbHelper.Int(r, "PROV_HISTORY_ENTRY_IDN");
			Key = OleDbHelper.Str(r, "VAR_KEY");
			Value = OleDbHelper.Str(r, "VAR_VALUE");
			TransformType = (HistoryVariableTransform)OleDbHelper.Int(r, "TRANSFORM_TYPE");
		}

		/// <summary>
		/// Internal so that HistoryVariableFactory can use it; callers supply the condition after
		/// WHERE.
		/// </summary>
		internal static HistoryVariable[] Where(string where, params object[] args)
		{
			return ProvisioningTable.Read(r => new HistoryVariable(r), "SELECT * FROM PROV_HISTORY_VARIABLE WHERE " + where, args);
		}

		/// <summary>The run's variables set before the entry (those of the run itself, entry 0, first).</summary>
		public static HistoryVariable[] GetAllBeforeEntry(int historyTaskIdn, int historyEntryIdn)
		{
			// Compares entry Idns, so before means a smaller Idn, not a smaller ACTION_ORDER. With
			// entry 42, it returns the run's variables of entries 0 through 41, grouped by entry
			// and then by variable Idn.
			return Where("PROV_HISTORY_TASK_IDN = ? AND PROV_HISTORY_ENTRY_IDN < ? ORDER BY PROV_HISTORY_ENTRY_IDN, PROV_HISTORY_VARIABLE_IDN", historyTaskIdn, historyEntryIdn);
		}

		public static HistoryVariable[] GetAllIncludingEntry(int historyTaskIdn, int historyEntryIdn)
		{
			// The same as GetAllBeforeEntry but with <=, so with entry 42 the variables set at
			// entry 42 are included last.
			return Where("PROV_HISTORY_TASK_IDN = ? AND PROV_HISTORY_ENTRY_IDN <= ? ORDER BY PROV_HISTORY_ENTRY_IDN, PROV_HISTORY_VARIABLE_IDN", historyTaskIdn, historyEntryIdn);
		}

		public static HistoryVariable[] GetAllForEntry(int historyEntryIdn)
		{
			// Filters by entry alone, without the run's Idn.
			return Where("PROV_HISTORY_ENTRY_IDN = ? ORDER BY PROV_HISTORY_VARIABLE_IDN", historyEntryIdn);
		}

		public static int InsertRow(int historyTaskIdn, int historyEntryIdn, string key, string value, HistoryVariableTransform transform)
		{
			// The transform is stored as its int. Passing entry 0 ties the variable to the run
			// itself.
			return OleDbHelper.Insert("PROV_HISTORY_VARIABLE", new[] { "PROV_HISTORY_TASK_IDN", "PROV_HISTORY_ENTRY_IDN", "VAR_KEY", "VAR_VALUE", "TRANSFORM_TYPE" },
				new object[] { historyTaskIdn, historyEntryIdn, key, value, (int)transform });
		}
	}

	public static class HistoryVariableFactory
	{
		/// <summary>
		/// Gives null when no variable has that Idn.
		/// </summary>
		public static HistoryVariable fetchInstance(int historyVariableIdn)
		{
			return HistoryVariable.Where("PROV_HISTORY_VARIABLE_IDN = ?", historyVariableIdn).FirstOrDefault();
		}
	}

	/// <summary>
	/// A change to how a retried provisioning task runs an action of its template: 0 runs it
	/// again from there, 10 skips it. A row of PROV_RETRY_ACTION, per scheduled task and device.
	/// </summary>
	public class ProvisioningRetryActionEntry
	{
		public int ProvSectionDefIdn { get; private set; }
		public int ActionOrder { get; private set; }
		public int ConditionalActionOrder { get; private set; }
		/// <summary>
		/// Read as a plain int.
		/// </summary>
		public int ActionStateOverride { get; private set; }

		public static ProvisioningRetryActionEntry[] Get(int ldTaskIdn, int computerIdn)
		{
			// Rows come in PROV_RETRY_ACTION_IDN order; the result is empty when the task has no
			// overrides for the device.
			return ProvisioningTable.Read(r => new ProvisioningRetryActionEntry
			{
				ProvSectionDefIdn = OleDbHelper.Int(r, "PROV_SECTION_DEF_IDN"),
				ActionOrder = OleDbHelper.Int(r, "ACTION_ORDER"),
				ConditionalActionOrder = OleDbHelper.Int(r, "CONDITIONAL_ACTION_ORDER"),
				ActionStateOverride = OleDbHelper.Int(r, "ACTION_STATE_OVERRIDE")
			}, "SELECT * FROM PROV_RETRY_ACTION WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ? ORDER BY PROV_RETRY_ACTION_IDN", ldTaskIdn, computerIdn);
		}

		/// <summary>Deletes the task's entries for the device; how many there were.</summary>
		public static int DeleteRow(int ldTaskIdn, int computerIdn)
		{
			// Returns the number of deleted rows, which is 0 when there were none.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text, "DELETE FROM PROV_RETRY_ACTION WHERE LD_TASK_IDN = ? AND COMPUTER_IDN = ?", ldTaskIdn, computerIdn);
		}
	}
}

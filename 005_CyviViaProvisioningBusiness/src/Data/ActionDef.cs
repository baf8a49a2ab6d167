/*
 * Maps the action-definition side of provisioning onto its tables: action definitions, BLOBs of
 * large data, action types, the section rows that allow each action type, and variables. The table
 * classes build an object either from values, passing (true, 0) to ProvisioningTable, or from a
 * data record, passing (false, the row's Idn). Each one gives its column list and a matching array
 * of values from PackageParameters to the shared insert and update helpers. The singleton
 * factories create these objects or read them back through ProvisioningTable.Read and ReadOne.
 * ActionType, ActionSections and ActionTypeSection write through OleDbHelper directly.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;
using CyviVia.Provisioning.Business;

namespace CyviVia.Provisioning.Data
{
	/// <summary>
	/// Kept as an int in STATUS_ACTION; the record constructor casts it back without a range check,
	/// so a stored 7 becomes an unnamed ActionStatusType value.
	/// </summary>
	public enum ActionStatusType
	{
		Continue = 0,
		StopOnFail = 1,
		Success = 2,
		Failed = 3
	}

	/// <summary>An action definition as the action editors change it.</summary>
	public interface IAction
	{
		string Name { get; set; }
		string Description { get; set; }
		string ParamString { get; set; }
		int ParamVersion { get; set; }
		ActionStatusType StatusAction { get; set; }
		int Write();
		/// <summary>Freezes the action now: from then on it can't be changed.</summary>
		bool FreezeDB();
	}

	/// <summary>An action definition: a row of PROV_ACTION_DEF.</summary>
	public class ActionDef : ProvisioningTable, IAction
	{
		/// <summary>
		/// The eight names line up by position with the eight values PackageParameters returns;
		/// adding or moving a column means changing both together.
		/// </summary>
		static readonly string[] WriteColumns = { "NAME", "DESCRIPTION", "ACTION_TYPE", "PARAM_VERSION", "PARAM_STRING", "STATUS_ACTION", "PROV_BLOB_DEF_IDN", "FROZEN_DATE" };

		public override string TableName { get { return "PROV_ACTION_DEF"; } }
		public override string IdnName { get { return "PROV_ACTION_DEF_IDN"; } }

		/// <summary>
		/// Read-only view of the base class's Idn; there is no setter here.
		/// </summary>
		public int ActionIdn { get { return Idn; } }
		public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Holds the action type's ENUM_VALUE, not its PROV_ACTION_TYPE_IDN, as the join in
		/// ActionFactory.count shows.
		/// </summary>
		public int ActionType { get; set; }
		public int ParamVersion { get; set; }
		public string ParamString { get; set; }
		public ActionStatusType StatusAction { get; set; }
		/// <summary>The BLOB holding the parameters when they are kept there (0: in ParamString).</summary>
		public int BlobDefIdn { get; set; }
		/// <summary>
		/// Set by FreezeDB. A new definition starts at OleDbHelper.Epoch rather than DateTime's
		/// default.
		/// </summary>
		public DateTime FrozenDateUTC { get; set; }

		/// <summary>
		/// Builds an unsaved definition; BlobDefIdn is left at 0, so the parameters are taken to be
		/// in ParamString.
		/// </summary>
		internal ActionDef(string name, string description, int actionType, int paramVersion, string paramString, ActionStatusType status)
			: base(true, 0)
		{
			Name = name;
			Description = description;
			ActionType = actionType;
			ParamVersion = paramVersion;
			ParamString = paramString;
			StatusAction = status;
			FrozenDateUTC = OleDbHelper.Epoch;
		}

		/// <summary>
		/// Loads every write column plus the Idn from a PROV_ACTION_DEF record, the counterpart of
		/// PackageParameters.
		/// </summary>
		internal ActionDef(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_ACTION_DEF_IDN"))
		{
			Name = OleDbHelper.Str(r, "NAME");
			Description = OleDbHelper.Str(r, "DESCRIPTION");
			ActionType = OleDbHelper.Int(r, "ACTION_TYPE");
			ParamVersion = OleDbHelper.Int(r, "PARAM_VERSION");
			// Read directly, not through OleDbHelper.Str, so a database NULL stays null here; any
			// other value is cast to string.
			ParamString = r["PARAM_STRING"] == DBNull.Value ? null : (string)r["PARAM_STRING"];
			StatusAction = (ActionStatusType)OleDbHelper.Int(r, "STATUS_ACTION");
			BlobDefIdn = OleDbHelper.Int(r, "PROV_BLOB_DEF_IDN");
			FrozenDateUTC = OleDbHelper.Date(r, "FROZEN_DATE");
		}

		/// <summary>
		/// The order must match WriteColumns; the status goes out as its int and the frozen date
		/// through OleDbHelper.DbDate.
		/// </summary>
		protected override object[] PackageParameters()
		{
			return new object[] { Name, Description, ActionType, ParamVersion, ParamString, (int)StatusAction, BlobDefIdn, OleDbHelper.DbDate(FrozenDateUTC) };
		}

		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }

		/// <summary>
		/// The date is set in memory before Write runs, so if the write fails the object still
		/// carries the new FrozenDateUTC; the result is whatever OleDbHelper.IsValidIdnRange says
		/// of Write's return value.
		/// </summary>
		public bool FreezeDB()
		{
			FrozenDateUTC = DateTime.UtcNow;
			return OleDbHelper.IsValidIdnRange(Write());
		}
	}

	/// <summary>
	/// Single shared instance, created once in the static field and handed out by getInstance.
	/// </summary>
	public class ActionFactory
	{
		static readonly ActionFactory _instance = new ActionFactory();

		public static ActionFactory getInstance()
		{
			return _instance;
		}

		/// <summary>
		/// Only builds the object; nothing reaches the database until Write is called on it.
		/// </summary>
		public IAction create(string name, string description, int actionType, int paramVersion, string paramString, ActionStatusType status)
		{
			return new ActionDef(name, description, actionType, paramVersion, paramString, status);
		}

		public IAction fetch(int actionIdn)
		{
			return ProvisioningTable.ReadOne(r => new ActionDef(r), "SELECT * FROM PROV_ACTION_DEF WHERE PROV_ACTION_DEF_IDN = ?", actionIdn);
		}

		/// <summary>How many action definitions are of the action type (by its Idn).</summary>
		public int count(int actionTypeIdn)
		{
			// Counts through the type's ENUM_VALUE. For example, if action type Idn 7 has
			// ENUM_VALUE 3, this counts the PROV_ACTION_DEF rows whose ACTION_TYPE is 3.
			return Convert.ToInt32(OleDbHelper.ExecuteScalar(
				"SELECT count(*) FROM PROV_ACTION_DEF d, PROV_ACTION_TYPE t WHERE d.ACTION_TYPE = t.ENUM_VALUE AND t.PROV_ACTION_TYPE_IDN = ?", actionTypeIdn));
		}
	}

	/// <summary>Large data of an action or history entry: a row of PROV_BLOB_DEF.</summary>
	public class Blob : ProvisioningTable
	{
		public override string TableName { get { return "PROV_BLOB_DEF"; } }
		public override string IdnName { get { return "PROV_BLOB_DEF_IDN"; } }

		public byte[] BlobData { get; set; }

		/// <summary>
		/// Protected, so new BLOBs are made through BlobDef.
		/// </summary>
		protected Blob(byte[] data) : base(true, 0)
		{
			BlobData = data;
		}

		internal Blob(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_BLOB_DEF_IDN"))
		{
			// A NULL column becomes an empty array, so BlobData is never null for a BLOB read from
			// the table.
			BlobData = r["BLOB_DATA"] == DBNull.Value ? new byte[0] : (byte[])r["BLOB_DATA"];
		}

		/// <summary>
		/// Also guards a null BlobData, which the value constructor allows; in that case it decodes
		/// an empty array and returns an empty string.
		/// </summary>
		public string GetString(Encoding encoding)
		{
			return encoding.GetString(BlobData ?? new byte[0]);
		}

		protected override object[] PackageParameters() { return new object[] { BlobData }; }
		/// <summary>
		/// The table has one write column, BLOB_DATA, paired with the single value from
		/// PackageParameters.
		/// </summary>
		protected override int Insert(object[] parameters) { return InsertColumns(new[] { "BLOB_DATA" }, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(new[] { "BLOB_DATA" }, parameters); }
	}

	/// <summary>
	/// The concrete BLOB type that BlobFactory.fetch returns.
	/// </summary>
	public class BlobDef : Blob
	{
		public BlobDef(byte[] data) : base(data)
		{
		}

		internal BlobDef(IDataRecord r) : base(r)
		{
		}
	}

	public class BlobFactory
	{
		static readonly BlobFactory _instance = new BlobFactory();

		public static BlobFactory getInstance()
		{
			return _instance;
		}

		public Blob fetch(int blobIdn)
		{
			return ProvisioningTable.ReadOne(r => new BlobDef(r), "SELECT * FROM PROV_BLOB_DEF WHERE PROV_BLOB_DEF_IDN = ?", blobIdn);
		}
	}

	/// <summary>An action type: a row of PROV_ACTION_TYPE.</summary>
	public class ActionType
	{
		/// <summary>
		/// These equal the ENUM_VALUE numbers of the listed types, because each one is cast from
		/// Action_Types.
		/// </summary>
		public const int ACTION_TYPE_EXECUTE_CAPTURE_PROFILE = (int)Action_Types.Capture_profile;
		public const int ACTION_TYPE_DOWNLOAD_FROM_PREFERRED = (int)Action_Types.Download_fromPreferred;
		public const int ACTION_TYPE_MAP_TO_PREFERRED = (int)Action_Types.Map_toPreferred;
		public const int ACTION_TYPE_DEVICE_NAME_PROMPT = (int)Action_Types.DeviceNamePrompt;
		public const int ACTION_TYPE_WINDOWS_REFRESH = (int)Action_Types.WindowsRefresh;

		/// <summary>
		/// Shared by InsertRow and Update, whose value arrays follow this same order.
		/// </summary>
		static readonly string[] WriteColumns = { "NAME", "DESCRIPTION", "INTERNAL_NAME", "ENUM_VALUE", "MIGHT_REBOOT", "PLUGIN_PATH" };

		public int ActionTypeIdn { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string InternalName { get; private set; }
		public int EnumValue { get; private set; }
		public bool MightReboot { get; private set; }
		public string PluginPath { get; private set; }

		internal ActionType(IDataRecord r)
		{
			ActionTypeIdn = OleDbHelper.Int(r, "PROV_ACTION_TYPE_IDN");
			Name = OleDbHelper.Str(r, "NAME");
			Description = OleDbHelper.Str(r, "DESCRIPTION");
			InternalName = OleDbHelper.Str(r, "INTERNAL_NAME");
			EnumValue = OleDbHelper.Int(r, "ENUM_VALUE");
			// Stored as an int; any non-zero value reads as true, and the writers store 1 or 0.
			MightReboot = OleDbHelper.Int(r, "MIGHT_REBOOT") != 0;
			PluginPath = OleDbHelper.Str(r, "PLUGIN_PATH");
		}

		/// <summary>
		/// The text is appended after the FROM clause as it stands, while the arguments go in as
		/// query parameters.
		/// </summary>
		static ActionType[] Where(string where, params object[] args)
		{
			return ProvisioningTable.Read(r => new ActionType(r), "SELECT * FROM PROV_ACTION_TYPE " + where, args);
		}

		public static ActionType[] Get()
		{
			return Where("ORDER BY ENUM_VALUE");
		}

		public static ActionType GetByIdn(int idn)
		{
			// Null when no row has that Idn; if several match, the first one returned wins.
			return Where("WHERE PROV_ACTION_TYPE_IDN = ?", idn).FirstOrDefault();
		}

		public static ActionType GetByEnum(int enumValue)
		{
			return Where("WHERE ENUM_VALUE = ?", enumValue).FirstOrDefault();
		}

		public static ActionType GetByInternalName(string internalName)
		{
			// A null name is sent as an empty string, so the parameter is never null.
			return Where("WHERE INTERNAL_NAME = ?", internalName ?? string.Empty).FirstOrDefault();
		}

		/// <summary>All action types by their internal name.</summary>
		public static Hashtable GetInternalNameHashtable()
		{
			var ht = new Hashtable();
			// Get orders by ENUM_VALUE and the indexer overwrites, so when two types share an
			// internal name the one with the higher ENUM_VALUE is kept.
			foreach (ActionType t in Get())
				ht[t.InternalName] = t;
			return ht;
		}

		public static int InsertRow(string name, string description, string internalName, int enumValue, bool mightReboot, string pluginPath)
		{
			// MIGHT_REBOOT goes in as 1 or 0. The result is OleDbHelper.Insert's return value.
			return OleDbHelper.Insert("PROV_ACTION_TYPE", WriteColumns,
				new object[] { name, description, internalName, enumValue, mightReboot ? 1 : 0, pluginPath });
		}

		public bool Update(string name, string description, string internalName, int enumValue, bool mightReboot, string pluginPath)
		{
			// True only when exactly one row changed; zero rows, or more than one, gives false.
			return OleDbHelper.Update("PROV_ACTION_TYPE", "PROV_ACTION_TYPE_IDN", ActionTypeIdn, WriteColumns,
				new object[] { name, description, internalName, enumValue, mightReboot ? 1 : 0, pluginPath }) == 1;
		}
	}

	public class ActionTypeFactory
	{
		static readonly ActionTypeFactory _instance = new ActionTypeFactory();

		public static ActionTypeFactory getInstance()
		{
			return _instance;
		}

		/// <summary>
		/// Typed as object. It gives null when ActionType.GetByIdn finds no row.
		/// </summary>
		public object fetch(int actionTypeIdn)
		{
			return ActionType.GetByIdn(actionTypeIdn);
		}
	}

	/// <summary>An action type allowed in a section: a row of PROV_ACTION_SECTIONS.</summary>
	public class ActionTypeSection : IProvNonIdnTable
	{
		/// <summary>
		/// The pair is the whole key of the row; there is no Idn column, so an instance is fixed to
		/// one pair.
		/// </summary>
		readonly int _actionTypeIdn;
		readonly int _sectionIdn;

		internal ActionTypeSection(int actionTypeIdn, int sectionIdn)
		{
			_actionTypeIdn = actionTypeIdn;
			_sectionIdn = sectionIdn;
		}

		public bool Add()
		{
			// Inserts the pair with no check for an existing row, and is true only when exactly
			// one row went in.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"INSERT INTO PROV_ACTION_SECTIONS (PROV_ACTION_TYPE_IDN, PROV_SECTION_DEF_IDN) VALUES (?, ?)", _actionTypeIdn, _sectionIdn) == 1;
		}

		public bool Delete()
		{
			// True when at least one row was removed, so duplicate rows for the pair are all
			// deleted.
			return ActionSections.DeleteRow(_actionTypeIdn, _sectionIdn);
		}
	}

	public class ActionTypeSectionFactory
	{
		static readonly ActionTypeSectionFactory _instance = new ActionTypeSectionFactory();

		public static ActionTypeSectionFactory getInstance()
		{
			return _instance;
		}

		public ActionTypeSection create(int actionTypeIdn, int sectionIdn)
		{
			return new ActionTypeSection(actionTypeIdn, sectionIdn);
		}

		/// <summary>The Idns of the action types allowed in the section.</summary>
		public int[] fetchBySection(int sectionIdn)
		{
			// Gives an empty array when the section allows no action types.
			return _ProvisioningBaseTable.Ints("SELECT PROV_ACTION_TYPE_IDN FROM PROV_ACTION_SECTIONS WHERE PROV_SECTION_DEF_IDN = ?", sectionIdn);
		}

		/// <summary>The Idns of the sections that allow the action type.</summary>
		public int[] fetchByActionType(int actionTypeIdn)
		{
			return _ProvisioningBaseTable.Ints("SELECT PROV_SECTION_DEF_IDN FROM PROV_ACTION_SECTIONS WHERE PROV_ACTION_TYPE_IDN = ?", actionTypeIdn);
		}
	}

	public static class ActionSections
	{
		/// <summary>
		/// True when one or more rows match, so a duplicated pair still counts as allowed.
		/// </summary>
		public static bool IsAllowed(int actionTypeIdn, int sectionIdn)
		{
			return Convert.ToInt32(OleDbHelper.ExecuteScalar(
				"SELECT count(*) FROM PROV_ACTION_SECTIONS WHERE PROV_ACTION_TYPE_IDN = ? AND PROV_SECTION_DEF_IDN = ?", actionTypeIdn, sectionIdn)) > 0;
		}

		public static bool DeleteRow(int actionTypeIdn, int sectionIdn)
		{
			// Counts any deleted row as success, so it is false only when the pair was absent.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"DELETE FROM PROV_ACTION_SECTIONS WHERE PROV_ACTION_TYPE_IDN = ? AND PROV_SECTION_DEF_IDN = ?", actionTypeIdn, sectionIdn) > 0;
		}
	}

	/// <summary>
	/// Stored as an int in ENTRY_TYPE, together with ENTRY_IDN, to say which kind of row the
	/// variable belongs to.
	/// </summary>
	public enum VariableType
	{
		Unknown = 0,
		Template = 1,
		/// <summary>Variables of an entry of a template's flow (an action or an included template).</summary>
		Action_Variable = 2,
		/// <summary>
		/// FlowEntry and Template_Variable share the value 2 with Action_Variable, so all three
		/// compare equal.
		/// </summary>
		FlowEntry = Action_Variable,
		Template_Variable = Action_Variable,
		Device = 3,
		LdTask = 4,
		ConsoleUser = 5
	}

	/// <summary>
	/// HistoryVariableTransform uses the same numbers for Unknown, None and Sensitive, but has no
	/// DbLookup.
	/// </summary>
	public enum VariableTransform
	{
		Unknown = 0,
		None = 1,
		DbLookup = 2,
		Sensitive = 3
	}

	public interface IVariable
	{
		string Key { get; }
		string Value { get; set; }
	}

	/// <summary>A variable of a template, flow entry, device, task or user: a row of PROV_VARIABLE_DEF.</summary>
	public class VariableDef : ProvisioningTable, IVariable
	{
		/// <summary>
		/// Matched by position to PackageParameters: type and transform go out as ints.
		/// </summary>
		static readonly string[] WriteColumns = { "ENTRY_TYPE", "ENTRY_IDN", "VAR_KEY", "VAR_VALUE", "TRANSFORM_TYPE" };

		public override string TableName { get { return "PROV_VARIABLE_DEF"; } }
		public override string IdnName { get { return "PROV_VARIABLE_DEF_IDN"; } }

		public int VariableDefIdn { get { return Idn; } }
		public VariableType EntryType { get; private set; }
		public int EntryIdn { get; private set; }
		/// <summary>
		/// The owner, the entry and the key can't change after construction; only Value and
		/// TransformType can.
		/// </summary>
		public string Key { get; private set; }
		public string Value { get; set; }
		public VariableTransform TransformType { get; set; }

		/// <summary>
		/// Builds an unsaved variable of the given entry; nothing is written until the base class
		/// writes it.
		/// </summary>
		internal VariableDef(VariableType entryType, int entryIdn, string key, string value, VariableTransform transform) : base(true, 0)
		{
			EntryType = entryType;
			EntryIdn = entryIdn;
			Key = key;
			Value = value;
			TransformType = transform;
		}

		internal VariableDef(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_VARIABLE_DEF_IDN"))
		{
			EntryType = (VariableType)OleDbHelper.Int(r, "ENTRY_TYPE");
			EntryIdn = OleDbHelper.Int(r, "ENTRY_IDN");
			Key = OleDbHelper.Str(r, "VAR_KEY");
			Value = OleDbHelper.Str(r, "VAR_VALUE");
			TransformType = (VariableTransform)OleDbHelper.Int(r, "TRANSFORM_TYPE");
		}

		protected override object[] PackageParameters() { return new object[] { (int)EntryType, EntryIdn, Key, Value, (int)TransformType }; }
		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }
	}

	/// <summary>
	/// Unlike the other factories, this one has no shared instance and callers create it with new.
	/// </summary>
	public class VariableFactory
	{
		public IVariable create(VariableType entryType, int entryIdn, string key, string value, VariableTransform transform)
		{
			return new VariableDef(entryType, entryIdn, key, value, transform);
		}

		public IVariable fetch(int variableIdn)
		{
			return ProvisioningTable.ReadOne(r => new VariableDef(r), "SELECT * FROM PROV_VARIABLE_DEF WHERE PROV_VARIABLE_DEF_IDN = ?", variableIdn);
		}

		/// <summary>The variables of an entry, by name.</summary>
		public IVariable[] fetch(VariableType entryType, int entryIdn)
		{
			// Sorted by VAR_KEY. The result is empty when the entry has no variables.
			return ProvisioningTable.Read(r => new VariableDef(r),
				"SELECT * FROM PROV_VARIABLE_DEF WHERE ENTRY_TYPE = ? AND ENTRY_IDN = ? ORDER BY VAR_KEY", (int)entryType, entryIdn);
		}
	}
}

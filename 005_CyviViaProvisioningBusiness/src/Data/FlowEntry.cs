using System;
using System.Data;

namespace CyviVia.Provisioning.Data
{
	/// <summary>What an entry of a template's flow (PROV_ACTION_ORDER) points at.</summary>
	public enum FlowEntryType
	{
		Unknown = 0,
		Action = 1,
		PACKAGE = Action,
		Template = 2,
		TEMPLATE_PLACEHOLDER = Template,
		If = 3,
		CONDITION = If,
		CONDITION_NODE = If
	}

	/// <summary>
	/// An entry of a template's flow: in template TemplateIdn, section SectionIdn (for the nodes
	/// of a condition: the condition's own flow entry), at position Order, the action, included
	/// template or condition EntryIdn. A row of PROV_ACTION_ORDER.
	/// </summary>
	public abstract class FlowEntry : ProvisioningTable
	{
		static readonly string[] WriteColumns = { "PROV_TEMPLATE_DEF_IDN", "PROV_SECTION_DEF_IDN", "ACTION_ORDER", "ENTRY_TYPE", "ENTRY_IDN" };

		public override string TableName { get { return "PROV_ACTION_ORDER"; } }
		public override string IdnName { get { return "PROV_ACTION_ORDER_IDN"; } }

		public int FlowEntryIdn { get { return Idn; } }
		public int TemplateIdn { get; set; }
		public int SectionIdn { get; set; }
		public int Order { get; set; }
		public FlowEntryType EntryType { get; set; }
		public int EntryIdn { get; set; }

		protected FlowEntry(int templateIdn, int sectionIdn, int order, FlowEntryType entryType, int entryIdn) : base(true, 0)
		{
			TemplateIdn = templateIdn;
			SectionIdn = sectionIdn;
			Order = order;
			EntryType = entryType;
			EntryIdn = entryIdn;
		}

		protected FlowEntry(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_ACTION_ORDER_IDN"))
		{
			TemplateIdn = OleDbHelper.Int(r, "PROV_TEMPLATE_DEF_IDN");
			SectionIdn = OleDbHelper.Int(r, "PROV_SECTION_DEF_IDN");
			Order = OleDbHelper.Int(r, "ACTION_ORDER");
			EntryType = (FlowEntryType)OleDbHelper.Int(r, "ENTRY_TYPE");
			EntryIdn = OleDbHelper.Int(r, "ENTRY_IDN");
		}

		protected override object[] PackageParameters() { return new object[] { TemplateIdn, SectionIdn, Order, (int)EntryType, EntryIdn }; }
		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }
	}

	/// <summary>A flow entry as the templates use it.</summary>
	public class ActionOrder : FlowEntry
	{
		internal ActionOrder(int templateIdn, int sectionIdn, int order, FlowEntryType entryType, int entryIdn)
			: base(templateIdn, sectionIdn, order, entryType, entryIdn)
		{
		}

		internal ActionOrder(IDataRecord r) : base(r)
		{
		}

		/// <summary>Inserts the new entries together; false as soon as one fails.</summary>
		public static bool InsertSets(FlowEntry[] entries)
		{
			foreach (FlowEntry e in entries)
				if (!OleDbHelper.IsValidIdnRange(e.Insert()))
					return false;
			return true;
		}

		/// <summary>The flow entry of the template that points at the entry, or 0.</summary>
		public static int GetActionOrderIdnFromEntryIdn(int templateIdn, int entryIdn, FlowEntryType entryType)
		{
			object id = OleDbHelper.ExecuteScalar("SELECT PROV_ACTION_ORDER_IDN FROM PROV_ACTION_ORDER WHERE PROV_TEMPLATE_DEF_IDN = ? AND ENTRY_IDN = ? AND ENTRY_TYPE = ?",
				templateIdn, entryIdn, (int)entryType);
			return id == null ? 0 : Convert.ToInt32(id);
		}
	}

	public class FlowEntryFactory
	{
		static readonly FlowEntryFactory _instance = new FlowEntryFactory();

		public static FlowEntryFactory getInstance()
		{
			return _instance;
		}

		public FlowEntry create(int templateIdn, int sectionIdn, int order, FlowEntryType entryType, int entryIdn)
		{
			return new ActionOrder(templateIdn, sectionIdn, order, entryType, entryIdn);
		}

		public FlowEntry fetch(int flowEntryIdn)
		{
			return ProvisioningTable.ReadOne(r => new ActionOrder(r), "SELECT * FROM PROV_ACTION_ORDER WHERE PROV_ACTION_ORDER_IDN = ?", flowEntryIdn);
		}

		/// <summary>The entries of a template's section (or condition), in their order.</summary>
		public FlowEntry[] fetch(int templateIdn, int sectionIdn)
		{
			return ProvisioningTable.Read<FlowEntry>(r => new ActionOrder(r),
				"SELECT * FROM PROV_ACTION_ORDER WHERE PROV_TEMPLATE_DEF_IDN = ? AND PROV_SECTION_DEF_IDN = ? ORDER BY ACTION_ORDER, PROV_ACTION_ORDER_IDN",
				templateIdn, sectionIdn);
		}
	}

	public enum Condition_Type
	{
		IF = 0,
		Else = 1
	}

	/// <summary>An if/else node of a template's flow: a row of PROV_CONDITION_DEF.</summary>
	public class Condition
	{
		/// <summary>
		/// The lowest flow-entry Idn a condition node may have: the nodes inside a condition are
		/// kept with the condition's flow-entry Idn in place of a section Idn, so it must lie
		/// above every section's Idn.
		/// </summary>
		public const int MinimumOrderId = 100;

		public int ConditionIdn { get; private set; }
		public string Description { get; private set; }
		public int ActionIdn { get; private set; }
		public int ConditionType { get; private set; }
		public bool Not { get; private set; }

		public static Condition Get(int conditionIdn)
		{
			return ProvisioningTable.ReadOne(r => new Condition
			{
				ConditionIdn = OleDbHelper.Int(r, "PROV_CONDITION_DEF_IDN"),
				Description = OleDbHelper.Str(r, "DESCRIPTION"),
				ActionIdn = OleDbHelper.Int(r, "PROV_ACTION_DEF_IDN"),
				ConditionType = OleDbHelper.Int(r, "CONDITION_TYPE"),
				Not = OleDbHelper.Int(r, "NOT_FLAG") != 0
			}, "SELECT * FROM PROV_CONDITION_DEF WHERE PROV_CONDITION_DEF_IDN = ?", conditionIdn);
		}

		/// <summary>Writes the condition (a new one when conditionIdn is 0); its Idn.</summary>
		public static int Write(int conditionIdn, string description, int actionIdn, int conditionType, bool not)
		{
			string[] columns = { "DESCRIPTION", "PROV_ACTION_DEF_IDN", "CONDITION_TYPE", "NOT_FLAG" };
			object[] values = { description, actionIdn, conditionType, not ? 1 : 0 };
			if (conditionIdn > 0 && OleDbHelper.Update("PROV_CONDITION_DEF", "PROV_CONDITION_DEF_IDN", conditionIdn, columns, values) > 0)
				return conditionIdn;
			return OleDbHelper.Insert("PROV_CONDITION_DEF", columns, values);
		}

		public static bool Delete(int conditionIdn)
		{
			return _ProvisioningBaseTable.DeleteRow("PROV_CONDITION_DEF", "PROV_CONDITION_DEF_IDN", conditionIdn);
		}
	}

	public enum SectionType
	{
		Unknown = 0,
		SystemMigration = 1,
		SystemMigrationSection = SystemMigration,
		PreOsInstall = 2,
		PreOSPrepSection = PreOsInstall,
		OsInstall = 3,
		OSInstallSection = OsInstall,
		PostOsInstall = 4,
		PostOSPrepSection = PostOsInstall,
		SystemConfiguration = 5,
		SystemConfigurationSection = SystemConfiguration
	}

	/// <summary>Where a section's actions run.</summary>
	public enum SectionEnvironmentType
	{
		Any = 0,
		PE = 1
	}

	/// <summary>A section of every template's flow.</summary>
	public class Section : ProvisioningTable
	{
		protected static readonly string[] WriteColumns = { "SECTION_ORDER", "NAME", "DESCRIPTION", "ENUM_VALUE", "REQUIRED_PREBOOT" };

		public override string TableName { get { return "PROV_SECTION_DEF"; } }
		public override string IdnName { get { return "PROV_SECTION_DEF_IDN"; } }

		public int SectionIdn { get { return Idn; } }

		protected Section(bool isNew, int idn) : base(isNew, idn)
		{
		}

		protected override object[] PackageParameters() { return null; }
		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }
	}

	/// <summary>A section definition: a row of PROV_SECTION_DEF.</summary>
	public class SectionDef : Section
	{
		public int Order { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public SectionType EnumValue { get; set; }
		/// <summary>The preboot environment the section's actions need (SectionEnvironmentType).</summary>
		public int RequiredPreboot { get; set; }

		internal SectionDef(int order, string name, string description, SectionType type, int requiredPreboot) : base(true, 0)
		{
			Order = order;
			Name = name;
			Description = description;
			EnumValue = type;
			RequiredPreboot = requiredPreboot;
		}

		internal SectionDef(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_SECTION_DEF_IDN"))
		{
			Order = OleDbHelper.Int(r, "SECTION_ORDER");
			Name = OleDbHelper.Str(r, "NAME");
			Description = OleDbHelper.Str(r, "DESCRIPTION");
			EnumValue = (SectionType)OleDbHelper.Int(r, "ENUM_VALUE");
			RequiredPreboot = OleDbHelper.Int(r, "REQUIRED_PREBOOT");
		}

		protected override object[] PackageParameters() { return new object[] { Order, Name, Description, (int)EnumValue, RequiredPreboot }; }

		public static bool UpdateRow(int sectionIdn, int order, string name, string description, SectionType type, int requiredPreboot)
		{
			return OleDbHelper.Update("PROV_SECTION_DEF", "PROV_SECTION_DEF_IDN", sectionIdn, WriteColumns,
				new object[] { order, name, description, (int)type, requiredPreboot }) == 1;
		}
	}

	public class SectionFactory
	{
		static readonly SectionFactory _instance = new SectionFactory();

		public static SectionFactory getInstance()
		{
			return _instance;
		}

		public Section create(int order, string name, string description, SectionType type, int requiredPreboot)
		{
			return new SectionDef(order, name, description, type, requiredPreboot);
		}

		/// <summary>All sections, in their order.</summary>
		public Section[] fetch()
		{
			return ProvisioningTable.Read<Section>(r => new SectionDef(r), "SELECT * FROM PROV_SECTION_DEF ORDER BY SECTION_ORDER");
		}

		public Section fetchByIdn(int sectionIdn)
		{
			return ProvisioningTable.ReadOne(r => new SectionDef(r), "SELECT * FROM PROV_SECTION_DEF WHERE PROV_SECTION_DEF_IDN = ?", sectionIdn);
		}

		public Section fetchByOrderIndex(int order)
		{
			return ProvisioningTable.ReadOne(r => new SectionDef(r), "SELECT * FROM PROV_SECTION_DEF WHERE SECTION_ORDER = ?", order);
		}
	}
}

/*
 * Row access for templates, the links that include one template in another, template groups and a
 * template's place in them, and the nodes of the console's template tree. TemplateDef and
 * TemplateRelationship derive from ProvisioningTable and write through its Write and Insert. The
 * other classes issue their SQL directly through OleDbHelper. Dates are read with the Utc kind,
 * with NULL read as the Epoch, and written through DbDate. A template in the oubliette keeps its
 * row but is left out of GetByOwnerIdn. PresentationNode maps a type-and-entry pair to a lasting
 * id and inserts the row on first request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CyviVia.Provisioning.Data
{
	/// <summary>A template definition: a row of PROV_TEMPLATE_DEF.</summary>
	public class TemplateDef : ProvisioningTable
	{
		/// <summary>
		/// Used only in SELECTs. It starts with the Idn, which WriteColumns leaves out because the
		/// insert returns it.
		/// </summary>
		const string Columns = "PROV_TEMPLATE_DEF_IDN, OWNER_IDN, NAME, DESCRIPTION, PREBOOT_OS, FINAL_OS, LAST_MODIFIED_DATE, FROZEN_DATE, IN_OUBLIETTE, LUID, FLATTENED_ID";
		/// <summary>
		/// Same order as PackageParameters and as the values of InsertRow.
		/// </summary>
		static readonly string[] WriteColumns = { "OWNER_IDN", "NAME", "DESCRIPTION", "PREBOOT_OS", "FINAL_OS", "LAST_MODIFIED_DATE", "FROZEN_DATE", "IN_OUBLIETTE", "LUID", "FLATTENED_ID" };

		public override string TableName { get { return "PROV_TEMPLATE_DEF"; } }
		public override string IdnName { get { return "PROV_TEMPLATE_DEF_IDN"; } }

		public int TemplateIdn { get { return Idn; } }
		public int OwnerIdn { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int PrebootOS { get; set; }
		public int FinalOS { get; set; }
		/// <summary>
		/// Holds the Epoch when the column is NULL.
		/// </summary>
		public DateTime LastModifiedDateUTC { get; set; }
		public DateTime FrozenDateUTC { get; set; }
		public bool InOubliette { get; set; }
		public string LUID { get; set; }
		public int FlattenedID { get; set; }
		/// <summary>
		/// A NULL FROZEN_DATE reads as the Epoch, so the template counts as not frozen. A freeze
		/// time set by FreezeRow is later than the Epoch, so it counts as frozen.
		/// </summary>
		public bool IsFrozen { get { return OleDbHelper.IsFrozen(FrozenDateUTC); } }

		/// <summary>
		/// Private: rows become objects only through Make.
		/// </summary>
		TemplateDef(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_TEMPLATE_DEF_IDN"))
		{
			OwnerIdn = OleDbHelper.Int(r, "OWNER_IDN");
			Name = OleDbHelper.Str(r, "NAME");
			Description = OleDbHelper.Str(r, "DESCRIPTION");
			PrebootOS = OleDbHelper.Int(r, "PREBOOT_OS");
			FinalOS = OleDbHelper.Int(r, "FINAL_OS");
			LastModifiedDateUTC = OleDbHelper.Date(r, "LAST_MODIFIED_DATE");
			FrozenDateUTC = OleDbHelper.Date(r, "FROZEN_DATE");
			// Stored as an integer; any nonzero value reads as true.
			InOubliette = OleDbHelper.Int(r, "IN_OUBLIETTE") != 0;
			LUID = OleDbHelper.Str(r, "LUID");
			FlattenedID = OleDbHelper.Int(r, "FLATTENED_ID");
		}

		/// <summary>
		/// DbDate converts Local times to UTC and marks them Unspecified. The flag goes as 1 or 0,
		/// the same form the reader expects.
		/// </summary>
		protected override object[] PackageParameters()
		{
			return new object[] { OwnerIdn, Name, Description, PrebootOS, FinalOS, OleDbHelper.DbDate(LastModifiedDateUTC),
				OleDbHelper.DbDate(FrozenDateUTC), InOubliette ? 1 : 0, LUID, FlattenedID };
		}

		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }

		/// <summary>
		/// A named method, so it can be passed as the Func that Read and ReadOne take.
		/// </summary>
		static TemplateDef Make(IDataRecord r) { return new TemplateDef(r); }
		/// <summary>
		/// The where text is appended as it is. Every caller here passes fixed text with `?` and
		/// sends its values as arguments.
		/// </summary>
		static string Select(string where) { return "SELECT " + Columns + " FROM PROV_TEMPLATE_DEF WHERE " + where; }

		public static TemplateDef Get(int templateIdn)
		{
			return ReadOne(Make, Select("PROV_TEMPLATE_DEF_IDN = ?"), templateIdn);
		}

		/// <summary>The owner's template with the given guid (LUID), or null.</summary>
		public static TemplateDef Get(int ownerIdn, string luid)
		{
			// The LUID is looked up within the owner, so the same guid under another owner is not
			// found.
			return ReadOne(Make, Select("OWNER_IDN = ? AND LUID = ?"), ownerIdn, luid);
		}

		public static TemplateDef[] Get(int[] templateIdns)
		{
			// Runs one query per Idn and drops the ones not found, so the result can be shorter
			// than the input and positions need not line up. For example, [3, 9, 12] with 9
			// missing gives two templates, for 3 and 12, in that order.
			return templateIdns.Select(Get).Where(t => t != null).ToArray();
		}

		public static TemplateDef GetByOwnerAndTemplateName(int ownerIdn, string name)
		{
			// With no ORDER BY, if several templates share the name, which one ReadOne returns is
			// up to the database.
			return ReadOne(Make, Select("OWNER_IDN = ? AND NAME = ?"), ownerIdn, name);
		}

		public static TemplateDef[] GetByOwnerIdn(int ownerIdn)
		{
			// Templates in the oubliette are left out.
			return Read(Make, Select("OWNER_IDN = ? AND IN_OUBLIETTE = 0 ORDER BY NAME"), ownerIdn);
		}

		/// <summary>For each template, whether its flow holds any entry in the section.</summary>
		public static bool[] HasActionsInSection(int[] templateIdns, int sectionIdn)
		{
			// Runs one count query per template. The result lines up with templateIdns by
			// position: [5, 8], where only 5 has entries in the section, gives [true, false].
			return templateIdns.Select(t => Convert.ToInt32(OleDbHelper.ExecuteScalar(
				"SELECT count(*) FROM PROV_ACTION_ORDER WHERE PROV_TEMPLATE_DEF_IDN = ? AND PROV_SECTION_DEF_IDN = ?", t, sectionIdn)) > 0).ToArray();
		}

		public static int InsertRow(int ownerIdn, string name, string description, int prebootOS, int finalOS,
			DateTime lastModifiedUTC, DateTime frozenUTC, bool inOubliette, string luid, int flattenedId)
		{
			// Values go in WriteColumns order. The result is the new Idn, to be checked with
			// IsGoodInsertReturnValue.
			return OleDbHelper.Insert("PROV_TEMPLATE_DEF", WriteColumns, new object[] { ownerIdn, name, description, prebootOS, finalOS,
				OleDbHelper.DbDate(lastModifiedUTC), OleDbHelper.DbDate(frozenUTC), inOubliette ? 1 : 0, luid, flattenedId });
		}

		public static bool DeleteRow(int templateIdn)
		{
			// Deletes only the definition row. Links, groupings and tree nodes are not touched
			// here.
			return _ProvisioningBaseTable.DeleteRow("PROV_TEMPLATE_DEF", "PROV_TEMPLATE_DEF_IDN", templateIdn);
		}

		/// <summary>Freezes the template now: from then on it can't be changed.</summary>
		public static bool FreezeRow(int templateIdn)
		{
			// Stamps the current UTC time, so freezing again moves the date forward. True only
			// when exactly one row changed.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"UPDATE PROV_TEMPLATE_DEF SET FROZEN_DATE = ? WHERE PROV_TEMPLATE_DEF_IDN = ?", OleDbHelper.DbDate(DateTime.UtcNow), templateIdn) == 1;
		}

		/// <summary>Moves the template to the oubliette: kept for its history, no longer listed.</summary>
		public bool ThrowInOublietteDB()
		{
			// Sets the flag before Write so that the written row carries it. Write updates a row
			// read from the table and inserts a new one. It returns -1 when the update changed no
			// row, so this is true only for a positive Idn.
			InOubliette = true;
			return OleDbHelper.IsValidIdnRange(Write());
		}
	}

	/// <summary>A template included in another: a row of PROV_TEMPLATE_REL.</summary>
	public class TemplateRelationship : ProvisioningTable
	{
		/// <summary>
		/// Parent first, then child, as in PackageParameters.
		/// </summary>
		static readonly string[] WriteColumns = { "PARENT_TEMPLATE_DEF_IDN", "PROV_TEMPLATE_DEF_IDN" };

		public override string TableName { get { return "PROV_TEMPLATE_REL"; } }
		public override string IdnName { get { return "PROV_TEMPLATE_REL_IDN"; } }

		public int ParentTemplateIdn { get; private set; }
		public int ChildTemplateIdn { get; private set; }

		/// <summary>
		/// A new link: Insert or Write adds it and keeps its Idn.
		/// </summary>
		public TemplateRelationship(int parentTemplateIdn, int childTemplateIdn) : base(true, 0)
		{
			ParentTemplateIdn = parentTemplateIdn;
			ChildTemplateIdn = childTemplateIdn;
		}

		TemplateRelationship(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_TEMPLATE_REL_IDN"))
		{
			ParentTemplateIdn = OleDbHelper.Int(r, "PARENT_TEMPLATE_DEF_IDN");
			ChildTemplateIdn = OleDbHelper.Int(r, "PROV_TEMPLATE_DEF_IDN");
		}

		protected override object[] PackageParameters() { return new object[] { ParentTemplateIdn, ChildTemplateIdn }; }
		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }

		public bool Add()
		{
			// True when the insert returned a positive Idn.
			return OleDbHelper.IsValidIdnRange(Insert());
		}

		/// <summary>Deletes the link between the parent and the child.</summary>
		public override bool Delete()
		{
			// Matches on the parent and child, not on the Idn, so it also works for a link built
			// with the public constructor, whose Idn stays 0. It removes every row with that pair.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"DELETE FROM PROV_TEMPLATE_REL WHERE PARENT_TEMPLATE_DEF_IDN = ? AND PROV_TEMPLATE_DEF_IDN = ?", ParentTemplateIdn, ChildTemplateIdn) > 0;
		}

		public static TemplateRelationship[] ReadAllUsingParentIdn(int parentIdn)
		{
			// Ordered by the link's Idn, the same order GetChildIdnArrayUsingParentIdn gives.
			return Read(r => new TemplateRelationship(r), "SELECT * FROM PROV_TEMPLATE_REL WHERE PARENT_TEMPLATE_DEF_IDN = ? ORDER BY PROV_TEMPLATE_REL_IDN", parentIdn);
		}

		public static int[] GetChildIdnArrayUsingParentIdn(int parentIdn)
		{
			return _ProvisioningBaseTable.Ints("SELECT PROV_TEMPLATE_DEF_IDN FROM PROV_TEMPLATE_REL WHERE PARENT_TEMPLATE_DEF_IDN = ? ORDER BY PROV_TEMPLATE_REL_IDN", parentIdn);
		}

		/// <summary>The templates that include the child; the root (0), which every template hangs under, is no template and is left out.</summary>
		public static int[] GetParentIdnArrayUsingChildIdn(int childIdn)
		{
			// The PARENT_TEMPLATE_DEF_IDN > 0 condition is what leaves the root out.
			return _ProvisioningBaseTable.Ints("SELECT PARENT_TEMPLATE_DEF_IDN FROM PROV_TEMPLATE_REL WHERE PROV_TEMPLATE_DEF_IDN = ? AND PARENT_TEMPLATE_DEF_IDN > 0 ORDER BY PROV_TEMPLATE_REL_IDN", childIdn);
		}
	}

	/// <summary>A template's place in a template group: a row of PROV_TEMPLATE_GROUPING.</summary>
	public class TemplateGrouping
	{
		/// <summary>
		/// A grouping has no Idn; the group and the template pair identify the row.
		/// </summary>
		readonly int _groupIdn;
		readonly int _templateIdn;

		public TemplateGrouping(int groupIdn, int templateIdn)
		{
			_groupIdn = groupIdn;
			_templateIdn = templateIdn;
		}

		public bool Add()
		{
			// Does not look for an existing pair first. True only when exactly one row was
			// written.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"INSERT INTO PROV_TEMPLATE_GROUPING (PROV_TEMPLATE_GROUP_DEF_IDN, PROV_TEMPLATE_DEF_IDN) VALUES (?, ?)", _groupIdn, _templateIdn) == 1;
		}

		/// <summary>
		/// No ORDER BY, so the order is whatever the database returns.
		/// </summary>
		public static int[] GetGroupIdnArrayUsingTemplateIdn(int templateIdn)
		{
			return _ProvisioningBaseTable.Ints("SELECT PROV_TEMPLATE_GROUP_DEF_IDN FROM PROV_TEMPLATE_GROUPING WHERE PROV_TEMPLATE_DEF_IDN = ?", templateIdn);
		}

		public static int[] GetTemplateIdnArrayUsingGroupIdn(int groupIdn)
		{
			return _ProvisioningBaseTable.Ints("SELECT PROV_TEMPLATE_DEF_IDN FROM PROV_TEMPLATE_GROUPING WHERE PROV_TEMPLATE_GROUP_DEF_IDN = ?", groupIdn);
		}

		public static bool RemoveSingleTemplateReference(int groupIdn, int templateIdn)
		{
			// Removes every row with this group and template.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				"DELETE FROM PROV_TEMPLATE_GROUPING WHERE PROV_TEMPLATE_GROUP_DEF_IDN = ? AND PROV_TEMPLATE_DEF_IDN = ?", groupIdn, templateIdn) > 0;
		}

		public static bool RemoveTemplateReferences(int templateIdn)
		{
			// The row count is not checked, so this is true even when the template was in no
			// group.
			OleDbHelper.ExecuteNonQuery(CommandType.Text, "DELETE FROM PROV_TEMPLATE_GROUPING WHERE PROV_TEMPLATE_DEF_IDN = ?", templateIdn);
			return true;
		}
	}

	/// <summary>A template group (folder) of an owner: a row of PROV_TEMPLATE_GROUP_DEF.</summary>
	public class TemplateGroupDef
	{
		public int GroupIdn { get; private set; }
		public int OwnerIdn { get; private set; }
		public int ParentGroupIdn { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }

		/// <summary>
		/// Private: groups are built only from rows, through Make.
		/// </summary>
		TemplateGroupDef(IDataRecord r)
		{
			GroupIdn = OleDbHelper.Int(r, "PROV_TEMPLATE_GROUP_DEF_IDN");
			OwnerIdn = OleDbHelper.Int(r, "OWNER_IDN");
			ParentGroupIdn = OleDbHelper.Int(r, "PARENT_GROUP_IDN");
			Name = OleDbHelper.Str(r, "NAME");
			Description = OleDbHelper.Str(r, "DESCRIPTION");
		}

		static TemplateGroupDef Make(IDataRecord r) { return new TemplateGroupDef(r); }

		public static TemplateGroupDef Get(int groupIdn)
		{
			// Null when there is no such group.
			return ProvisioningTable.ReadOne(Make, "SELECT * FROM PROV_TEMPLATE_GROUP_DEF WHERE PROV_TEMPLATE_GROUP_DEF_IDN = ?", groupIdn);
		}

		/// <summary>The owner's groups under the parent group (0: the top-level ones), by name.</summary>
		public static TemplateGroupDef[] GetChildren(int ownerIdn, int parentGroupIdn)
		{
			return ProvisioningTable.Read(Make, "SELECT * FROM PROV_TEMPLATE_GROUP_DEF WHERE OWNER_IDN = ? AND PARENT_GROUP_IDN = ? ORDER BY NAME", ownerIdn, parentGroupIdn);
		}

		public static int InsertRow(int ownerIdn, int parentGroupIdn, string name, string description)
		{
			// Returns the new group's Idn.
			return OleDbHelper.Insert("PROV_TEMPLATE_GROUP_DEF", new[] { "OWNER_IDN", "PARENT_GROUP_IDN", "NAME", "DESCRIPTION" },
				new object[] { ownerIdn, parentGroupIdn, name, description });
		}

		/// <summary>Rewrites the group; the rows changed.</summary>
		public static int UpdateRow(int groupIdn, int ownerIdn, int parentGroupIdn, string name, string description)
		{
			// All four columns are rewritten, so the caller must pass the current values of any it
			// does not change.
			return OleDbHelper.Update("PROV_TEMPLATE_GROUP_DEF", "PROV_TEMPLATE_GROUP_DEF_IDN", groupIdn,
				new[] { "OWNER_IDN", "PARENT_GROUP_IDN", "NAME", "DESCRIPTION" }, new object[] { ownerIdn, parentGroupIdn, name, description });
		}

		public static bool DeleteRow(int groupIdn)
		{
			// Deletes only this group's row; its child groups and its groupings are not touched.
			return _ProvisioningBaseTable.DeleteRow("PROV_TEMPLATE_GROUP_DEF", "PROV_TEMPLATE_GROUP_DEF_IDN", groupIdn);
		}
	}

	/// <summary>
	/// A node of the template tree as the console shows it: what it stands for (its type) and the
	/// row or owner behind it (EntryIdn). Each node has a unique id, kept in PROV_PRESENTATION_NODE.
	/// </summary>
	public class PresentationNode
	{
		/// <summary>
		/// The numbers are what ENTRY_TYPE stores. 5 and 6 are not defined, and a stored number
		/// outside the enum casts to that number.
		/// </summary>
		public enum Type
		{
			Unknown = 0,
			ProvisioningRoot = 1,
			Base = 2,
			Users = 3,
			User = 4,
			/// <summary>A template group: a row of PROV_TEMPLATE_GROUP_DEF (the templates name it DynamicAccount).</summary>
			TemplateGroupDef = 7,
			DynamicAccount = TemplateGroupDef,
			/// <summary>All the templates of an owner (the templates name it Database).</summary>
			AllTemplatesUnderOwnerIdn = 8,
			Database = AllTemplatesUnderOwnerIdn
		}

		public Type EntryType { get; private set; }
		public int EntryIdn { get; private set; }
		/// <summary>
		/// Set only by Get. A node made with the public constructor has 0 here.
		/// </summary>
		public int UniqueId { get; private set; }

		public PresentationNode(Type entryType, int entryIdn)
		{
			EntryType = entryType;
			EntryIdn = entryIdn;
		}

		/// <summary>The node with the unique id; throws when there is none.</summary>
		public static PresentationNode Get(int uniqueId)
		{
			// The object initializer sets UniqueId after the constructor has run.
			PresentationNode pn = ProvisioningTable.ReadOne(r => new PresentationNode((Type)OleDbHelper.Int(r, "ENTRY_TYPE"), OleDbHelper.Int(r, "ENTRY_IDN"))
				{ UniqueId = OleDbHelper.Int(r, "PROV_PRESENTATION_NODE_IDN") },
				"SELECT * FROM PROV_PRESENTATION_NODE WHERE PROV_PRESENTATION_NODE_IDN = ?", uniqueId);
			if (pn == null)
				throw new ArgumentOutOfRangeException("uniqueId", uniqueId, "No such presentation node");
			return pn;
		}

		/// <summary>The unique id of the node for the type and entry; made the first time it is asked for.</summary>
		public static int GetUniqueId(Type entryType, int entryIdn)
		{
			// Looks the pair up first. For example, the first call for (User, 12) finds no row and
			// inserts one, and every later call finds that row and returns the same id.
			object id = OleDbHelper.ExecuteScalar("SELECT PROV_PRESENTATION_NODE_IDN FROM PROV_PRESENTATION_NODE WHERE ENTRY_TYPE = ? AND ENTRY_IDN = ?",
				(int)entryType, entryIdn);
			if (id != null)
				return Convert.ToInt32(id);
			// The new row's Idn becomes the unique id.
			return OleDbHelper.Insert("PROV_PRESENTATION_NODE", new[] { "ENTRY_TYPE", "ENTRY_IDN" }, new object[] { (int)entryType, entryIdn });
		}

		public bool Delete()
		{
			// Matches on type and entry, not on UniqueId, so a node built with the constructor can
			// be deleted too.
			return OleDbHelper.ExecuteNonQuery(CommandType.Text, "DELETE FROM PROV_PRESENTATION_NODE WHERE ENTRY_TYPE = ? AND ENTRY_IDN = ?",
				(int)EntryType, EntryIdn) > 0;
		}

		/// <summary>The Idns of all console users, each of whom owns a branch of the tree.</summary>
		public static int[] GetConsoleUserIdnArray()
		{
			// Ordered by Idn.
			return _ProvisioningBaseTable.Ints("SELECT ConsoleUser_Idn FROM ConsoleUser ORDER BY ConsoleUser_Idn");
		}
	}
}

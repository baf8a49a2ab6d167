/*
 * Reads operating-system definitions and scripted-install scripts from the provisioning tables
 * through ProvisioningTable.Read and ReadOne, which run a `?`-parameterised query through
 * OleDbHelper and build one object per row. PLuggableOS is read-only and is built from a row.
 * PLuggableOSFactory wraps the list read so that any exception becomes a PError and an empty
 * array. ScriptedOsScript is a writable row: its six values are packed in WriteColumns order and
 * written by the base class's Insert or Update. The factories are stateless singletons.
 */
using System;
using System.Data;
using CyviVia.Provisioning.Business;

namespace CyviVia.Provisioning.Data
{
	/// <summary>An operating system provisioning knows: a row of PROV_OPERATINGSYSTEM_DEF.</summary>
	public interface IOperatingSystem
	{
		int OperatingSystemIdn { get; }
		string Name { get; }
	}

	/// <summary>
	/// An installed operating-system definition as the OS lists show it. A major version of -1
	/// marks a primary entry (a whole OS family, e.g. a preboot environment).
	/// </summary>
	public class PLuggableOS : IOperatingSystem
	{
		public int OSID { get; private set; }
		public string Name { get; private set; }
		public POSFamily Family { get; private set; }
		public POSVendor Vendor { get; private set; }
		public int MajorVer { get; private set; }
		public int MinorVer { get; private set; }
		public POSArchitecture Architecture { get; private set; }
		public POSType Type { get; private set; }
		public int OperatingSystemIdn { get { return OSID; } }

		/// <summary>
		/// Reads each column by name, so column order in the query does not matter. A NULL column
		/// gives 0 or an empty string. The enum casts do not check the number, so an undefined
		/// value stays as that number.
		/// </summary>
		internal PLuggableOS(IDataRecord r)
		{
			OSID = OleDbHelper.Int(r, "PROV_OPERATINGSYSTEM_DEF_IDN");
			Name = OleDbHelper.Str(r, "NAME");
			Family = (POSFamily)OleDbHelper.Int(r, "FAMILY");
			Vendor = (POSVendor)OleDbHelper.Int(r, "VENDOR");
			MajorVer = OleDbHelper.Int(r, "MAJOR_VER");
			MinorVer = OleDbHelper.Int(r, "MINOR_VER");
			Architecture = (POSArchitecture)OleDbHelper.Int(r, "ARCHITECTURE");
			Type = (POSType)OleDbHelper.Int(r, "OS_TYPE");
		}

		internal static PLuggableOS[] All()
		{
			// Ordered by Idn so that repeated reads list the systems in the same order.
			return ProvisioningTable.Read(r => new PLuggableOS(r), "SELECT * FROM PROV_OPERATINGSYSTEM_DEF ORDER BY PROV_OPERATINGSYSTEM_DEF_IDN");
		}
	}

	public static class PLuggableOSFactory
	{
		public static PLuggableOS[] GetAllInstalled(out PError err)
		{
			// Set before the try so that the out parameter is null whenever the read succeeds.
			err = null;
			try
			{
				return PLuggableOS.All();
			}
			catch (Exception e)
			{
				// The exception message is appended to PBL.DEBUGLOC. The caller gets an empty
				// array, never null, so it can loop over the result and must check err to tell a
				// failure from an empty table.
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, null);
				return new PLuggableOS[0];
			}
		}
	}

	public class OperatingSystemFactory
	{
		static readonly OperatingSystemFactory _instance = new OperatingSystemFactory();

		public static OperatingSystemFactory getInstance()
		{
			return _instance;
		}

		public IOperatingSystem fetch(int osIdn)
		{
			// ReadOne gives null when no row has this Idn, so callers must check for null.
			return ProvisioningTable.ReadOne(r => new PLuggableOS(r), "SELECT * FROM PROV_OPERATINGSYSTEM_DEF WHERE PROV_OPERATINGSYSTEM_DEF_IDN = ?", osIdn);
		}

		public IOperatingSystem[] fetch()
		{
			return PLuggableOS.All();
		}
	}

	/// <summary>A scripted-install script (kickstart, autoyast, unattend) as listed.</summary>
	public class ScriptedOsScript : ProvisioningTable
	{
		/// <summary>
		/// The order must match PackageParameters, because Insert and Update pair columns and
		/// values by position.
		/// </summary>
		protected static readonly string[] WriteColumns = { "OWNER_IDN", "NAME", "DESCRIPTION", "TARGET_OS_IDN", "PROV_BLOB_DEF_IDN", "LUID" };

		public override string TableName { get { return "PROV_SCRIPTED_OS_DEF"; } }
		public override string IdnName { get { return "PROV_SCRIPTED_OS_DEF_IDN"; } }

		public int ScriptedOsDefIdn { get { return Idn; } }
		public int OwnerIdn { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int TargetOsIdn { get; set; }
		/// <summary>The BLOB that holds the script text.</summary>
		public int ScriptIdn { get; set; }
		public string LUID { get; protected set; }

		/// <summary>
		/// Used by derived classes that make new rows: with isNew true, Write inserts instead of
		/// updating.
		/// </summary>
		protected ScriptedOsScript(bool isNew, int idn) : base(isNew, idn)
		{
		}

		/// <summary>
		/// Built from a stored row: isNew false and a positive Idn make Write update that row.
		/// </summary>
		internal ScriptedOsScript(IDataRecord r) : base(false, OleDbHelper.Int(r, "PROV_SCRIPTED_OS_DEF_IDN"))
		{
			OwnerIdn = OleDbHelper.Int(r, "OWNER_IDN");
			Name = OleDbHelper.Str(r, "NAME");
			Description = OleDbHelper.Str(r, "DESCRIPTION");
			TargetOsIdn = OleDbHelper.Int(r, "TARGET_OS_IDN");
			ScriptIdn = OleDbHelper.Int(r, "PROV_BLOB_DEF_IDN");
			LUID = OleDbHelper.Str(r, "LUID");
		}

		/// <summary>
		/// LUID is written on every update too; its setter is protected, so it keeps the value read
		/// or the one the subclass made.
		/// </summary>
		protected override object[] PackageParameters() { return new object[] { OwnerIdn, Name, Description, TargetOsIdn, ScriptIdn, LUID }; }
		protected override int Insert(object[] parameters) { return InsertColumns(WriteColumns, parameters); }
		protected override int Update(object[] parameters) { return UpdateColumns(WriteColumns, parameters); }
	}

	/// <summary>A scripted-install script as it is written: a row of PROV_SCRIPTED_OS_DEF.</summary>
	public class ScriptedOsDef : ScriptedOsScript
	{
		public int IDN { get { return Idn; } }

		/// <summary>A new script; it gets its own guid (LUID).</summary>
		public ScriptedOsDef(int ownerIdn, string name, string description, int targetOsIdn, int scriptIdn) : base(true, 0)
		{
			OwnerIdn = ownerIdn;
			Name = name;
			Description = description;
			TargetOsIdn = targetOsIdn;
			ScriptIdn = scriptIdn;
			// Format "B" gives the 32 hex digits with hyphens inside braces.
			LUID = Guid.NewGuid().ToString("B");
		}

		internal ScriptedOsDef(IDataRecord r) : base(r)
		{
		}
	}

	public class ScriptedOsScriptFactory
	{
		static readonly ScriptedOsScriptFactory _instance = new ScriptedOsScriptFactory();

		public static ScriptedOsScriptFactory getInstance()
		{
			return _instance;
		}

		public ScriptedOsScript fetch(int idn)
		{
			// Builds ScriptedOsDef, so callers get the derived type behind the base return type.
			// The result is null when nothing matches.
			return ProvisioningTable.ReadOne(r => new ScriptedOsDef(r), "SELECT * FROM PROV_SCRIPTED_OS_DEF WHERE PROV_SCRIPTED_OS_DEF_IDN = ?", idn);
		}

		public ScriptedOsScript fetch(string luid)
		{
			// A null luid is sent as an empty string, never as a null parameter.
			return ProvisioningTable.ReadOne(r => new ScriptedOsDef(r), "SELECT * FROM PROV_SCRIPTED_OS_DEF WHERE LUID = ?", luid ?? string.Empty);
		}

		public ScriptedOsScript[] fetch()
		{
			// The explicit type argument makes the array element type ScriptedOsScript, though
			// each element is a ScriptedOsDef.
			return ProvisioningTable.Read<ScriptedOsScript>(r => new ScriptedOsDef(r), "SELECT * FROM PROV_SCRIPTED_OS_DEF ORDER BY NAME");
		}
	}

	/// <summary>The section whose actions run in the newly installed OS.</summary>
	public enum ApplianceType
	{
		/// <summary>
		/// The number is taken from SectionType.PostOsInstall, so it follows any change to that
		/// value.
		/// </summary>
		NEW_OS = SectionType.PostOsInstall
	}
}

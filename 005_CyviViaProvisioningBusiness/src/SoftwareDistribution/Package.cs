/*
 * Loads software-distribution packages and their settings from the database and writes the
 * settings back. A Package reads its name row and builds a PackageData, which holds the settings
 * in stored row order. Callers change settings through PackageData, then call CommitNoValidate,
 * which replaces all stored settings of the package in one transaction. All reads every package
 * ordered by name, and each row runs its own settings query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.SoftwareDistribution.Business
{
	/// <summary>A software-distribution package (PACKAGE) with its settings (PACKAGE_SETTING).</summary>
	public class Package
	{
		public int Id { get; private set; }
		public string Name { get; private set; }
		public PackageData _PackageData { get; private set; }

		public Package(int id)
		{
			DataRow row = DBCache.db.ExecuteRowP("SELECT PACKAGE_IDN, NAME FROM PACKAGE WHERE PACKAGE_IDN = ?", id);
			// An unknown id fails here, before any settings are read.
			if (row == null)
				throw new ArgumentOutOfRangeException("id", id, "No such package");
			Id = id;
			Name = Convert.ToString(row["NAME"]);
			_PackageData = new PackageData(id);
		}

		/// <summary>
		/// Used by All: the id and name come from the row already fetched, not a second query.
		/// </summary>
		Package(DataRow row)
		{
			Id = Convert.ToInt32(row["PACKAGE_IDN"]);
			Name = Convert.ToString(row["NAME"]);
			_PackageData = new PackageData(Id);
		}

		internal static Package[] All()
		{
			var list = new List<Package>();
			foreach (DataRow r in DBCache.db.ExecuteDataTable("SELECT PACKAGE_IDN, NAME FROM PACKAGE ORDER BY NAME").Rows)
				list.Add(new Package(r));
			return list.ToArray();
		}

		/// <summary>Writes the package's settings as they are now.</summary>
		public void CommitNoValidate()
		{
			CyviViaDatabase db = DBCache.db;
			db.BeginTransaction();
			try
			{
				// Delete-then-insert makes the table match the in-memory list exactly, including
				// removals and duplicates; on any failure the rollback keeps the old settings.
				db.ExecuteNonQueryExact("DELETE FROM PACKAGE_SETTING WHERE PACKAGE_IDN = ?", Id);
				foreach (KeyValuePair<string, string> s in _PackageData.Settings)
					db.ExecuteInsert("PACKAGE_SETTING", new[] { "PACKAGE_IDN", "NAME", "VALUE" }, Id, s.Key, s.Value);
				db.CommitTransaction();
			}
			catch
			{
				db.RollbackTransaction();
				throw;
			}
		}
	}

	/// <summary>A package's settings by name.</summary>
	public class PackageData
	{
		/// <summary>
		/// A list rather than a dictionary keeps load order and duplicate names; FindSetting
		/// returns the first match.
		/// </summary>
		internal readonly List<KeyValuePair<string, string>> Settings = new List<KeyValuePair<string, string>>();

		internal PackageData(int packageIdn)
		{
			foreach (DataRow r in DBCache.db.ExecuteDataTableP("SELECT NAME, VALUE FROM PACKAGE_SETTING WHERE PACKAGE_IDN = ? ORDER BY PACKAGE_SETTING_IDN", packageIdn).Rows)
				Settings.Add(new KeyValuePair<string, string>(Convert.ToString(r["NAME"]), Convert.ToString(r["VALUE"])));
		}

		/// <summary>The value of the first setting of the name, or null.</summary>
		public string FindSetting(string name)
		{
			foreach (KeyValuePair<string, string> s in Settings)
				if (string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase))
					return s.Value;
			return null;
		}

		public void AddSetting(string name, string value)
		{
			Settings.Add(new KeyValuePair<string, string>(name, value));
		}

		public void RemoveSetting(string name)
		{
			// Drops every setting of that name, ignoring case; nothing is stored until
			// CommitNoValidate.
			Settings.RemoveAll(s => string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	public class PackageTypes
	{
		/// <summary>Every package of the core, by name.</summary>
		public Package[] LoadAllPackages()
		{
			return Package.All();
		}
	}
}

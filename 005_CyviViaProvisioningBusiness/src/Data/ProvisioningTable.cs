using System;
using System.Collections.Generic;
using System.Data;

namespace CyviVia.Provisioning.Data
{
	/// <summary>A provisioning table row that is kept by its Idn.</summary>
	public interface IProvTable
	{
		/// <summary>Inserts a new row or updates the stored one; the row's Idn, or 0 or less on failure.</summary>
		int Write();
		/// <summary>Inserts the row; its new Idn, or 0 or less on failure.</summary>
		int Insert();
		bool Delete();
	}

	/// <summary>A provisioning table row without an Idn of its own (a link between two rows).</summary>
	public interface IProvNonIdnTable
	{
		bool Add();
		bool Delete();
	}

	/// <summary>
	/// Base of the provisioning table classes: a row of TableName keyed by IdnName. A derived
	/// class packs its column values (PackageParameters) and writes them (Insert, Update).
	/// </summary>
	public abstract class ProvisioningTable : IProvTable
	{
		/// <summary>Passed as the validation Idn when any row may be read.</summary>
		public const int DEFAULT_VALIDATION_IDN = 0;

		protected ProvisioningTable(bool isNew, int idn)
		{
			IsNew = isNew;
			Idn = idn;
		}

		public int Idn { get; protected set; }
		protected bool IsNew { get; set; }

		public abstract string TableName { get; }
		public abstract string IdnName { get; }
		protected abstract object[] PackageParameters();
		/// <summary>Writes a new row; its Idn.</summary>
		protected abstract int Insert(object[] parameters);
		/// <summary>Writes the stored row; the rows changed.</summary>
		protected abstract int Update(object[] parameters);

		public virtual int Write()
		{
			if (IsNew || Idn <= 0)
				return Insert();
			return OleDbHelper.IsGoodUpdateReturnValue(Update(PackageParameters())) ? Idn : -1;
		}

		public virtual int Insert()
		{
			int idn = Insert(PackageParameters());
			if (OleDbHelper.IsValidIdnRange(idn))
			{
				Idn = idn;
				IsNew = false;
			}
			return idn;
		}

		public virtual bool Delete()
		{
			return _ProvisioningBaseTable.DeleteRow(TableName, IdnName, Idn);
		}

		/// <summary>Inserts columns with values into this table; the new Idn.</summary>
		protected int InsertColumns(string[] columns, object[] values)
		{
			return OleDbHelper.Insert(TableName, columns, values);
		}

		protected int UpdateColumns(string[] columns, object[] values)
		{
			return OleDbHelper.Update(TableName, IdnName, Idn, columns, values);
		}

		/// <summary>Rows of a query made into table objects.</summary>
		internal static T[] Read<T>(Func<IDataRecord, T> make, string sql, params object[] args)
		{
			var list = new List<T>();
			using (IDataReader r = OleDbHelper.ExecuteReader(sql, args))
				while (r.Read())
					list.Add(make(r));
			return list.ToArray();
		}

		internal static T ReadOne<T>(Func<IDataRecord, T> make, string sql, params object[] args) where T : class
		{
			T[] all = Read(make, sql, args);
			return all.Length > 0 ? all[0] : null;
		}
	}

	/// <summary>The table access that all provisioning tables share.</summary>
	public static class _ProvisioningBaseTable
	{
		public static IDataReader GetReader(string sql)
		{
			return OleDbHelper.ExecuteReader(sql);
		}

		public static bool DeleteRow(string table, string idnName, int idn)
		{
			return OleDbHelper.ExecuteNonQuery(CommandType.Text,
				string.Format("DELETE FROM {0} WHERE {1} = ?", table, idnName), idn) > 0;
		}

		internal static int[] Ints(string sql, params object[] args)
		{
			var list = new List<int>();
			using (IDataReader r = OleDbHelper.ExecuteReader(sql, args))
				while (r.Read())
					list.Add(OleDbHelper.IntHelper(r, 0));
			return list.ToArray();
		}
	}
}

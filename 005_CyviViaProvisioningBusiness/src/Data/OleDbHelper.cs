using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Data
{
	/// <summary>
	/// The provisioning tables' access to the core database: the thread's shared database
	/// (DBCache.db), so that every table class of one thread works inside the same transaction.
	/// SQL takes its values through `?` placeholders.
	/// </summary>
	public static class OleDbHelper
	{
		/// <summary>The "not set" date of the provisioning tables (1970-01-01 UTC).</summary>
		public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		internal static CyviViaDatabase Db
		{
			get
			{
				CyviViaDatabase db = DBCache.db;
				if (db == null)
					throw new NullReaderException("No core database is set up.");
				return db;
			}
		}

		public static string CurrentLanguage
		{
			get { return Db.CurrentLanguage; }
		}

		public static void BeginTransaction()
		{
			Db.BeginTransaction();
		}

		public static void CommitTransaction()
		{
			Db.CommitTransaction();
		}

		public static void RollbackTransaction()
		{
			Db.RollbackTransaction();
		}

		/// <summary>The rows of a query, read whole, so other commands may run while it is read.</summary>
		public static DataTable ExecuteTable(string sql, params object[] args)
		{
			return Db.ExecuteDataTableP(sql, (object)(args ?? new object[0]));
		}

		public static IDataReader ExecuteReader(string sql, params object[] args)
		{
			return ExecuteTable(sql, args).CreateDataReader();
		}

		public static int ExecuteNonQuery(CommandType commandType, string sql, params object[] args)
		{
			return Db.ExecuteNonQueryExact(sql, args ?? new object[0]);
		}

		public static object ExecuteScalar(string sql, params object[] args)
		{
			return Db.ExecuteScalarPObj(sql, null, (object)(args ?? new object[0]));
		}

		/// <summary>
		/// Inserts a row of the named columns (the parameters' names and values); true when one
		/// row was written. Any provider's parameter objects will do: Mono has no OLE DB ones.
		/// </summary>
		public static bool InsertRow(string table, params DbParameter[] parameters)
		{
			string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table,
				string.Join(", ", parameters.Select(p => p.ParameterName)),
				string.Join(", ", parameters.Select(p => "?")));
			return Db.ExecuteNonQueryExact(sql, parameters.Select(p => p.Value).ToArray()) == 1;
		}

		/// <summary>Inserts a row and returns its new Idn.</summary>
		internal static int Insert(string table, string[] columns, object[] values)
		{
			return Db.ExecuteInsert(table, columns, (object)values);
		}

		internal static int Update(string table, string idnName, int idn, string[] columns, object[] values)
		{
			return Db.ExecuteUpdate(table, columns, values, idn, idnName);
		}

		public static bool IsValidIdnRange(int idn)
		{
			return idn > 0;
		}

		public static bool IsGoodInsertReturnValue(int idn)
		{
			return idn > 0;
		}

		/// <summary>An update is good when it changed at least one row.</summary>
		public static bool IsGoodUpdateReturnValue(int rows)
		{
			return rows > 0;
		}

		/// <summary>A stored UTC time as local time; the Epoch stays as it is.</summary>
		public static DateTime LocalTime(DateTime utc)
		{
			if (utc == Epoch)
				return utc;
			return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
		}

		/// <summary>Frozen means a freeze date later than the Epoch.</summary>
		public static bool IsFrozen(DateTime frozenDateUtc)
		{
			return frozenDateUtc > Epoch;
		}

		public static int IntHelper(IDataRecord record, int i)
		{
			return record.IsDBNull(i) ? 0 : Convert.ToInt32(record.GetValue(i));
		}

		public static string StringHelper(IDataRecord record, int i)
		{
			return record.IsDBNull(i) ? string.Empty : Convert.ToString(record.GetValue(i));
		}

		public static string StringNullHelper(object o)
		{
			return o == null || o == DBNull.Value ? null : o.ToString();
		}

		// Column readers by name, for the table classes.
		internal static int Int(IDataRecord r, string column)
		{
			object o = r[column];
			return o == DBNull.Value ? 0 : Convert.ToInt32(o);
		}

		internal static string Str(IDataRecord r, string column)
		{
			object o = r[column];
			return o == DBNull.Value ? string.Empty : o.ToString();
		}

		internal static DateTime Date(IDataRecord r, string column)
		{
			object o = r[column];
			return o == DBNull.Value ? Epoch : DateTime.SpecifyKind(Convert.ToDateTime(o), DateTimeKind.Utc);
		}

		internal static object DbDate(DateTime d)
		{
			return DateTime.SpecifyKind(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d, DateTimeKind.Unspecified);
		}
	}

	/// <summary>Thrown when the database can't be read at all.</summary>
	public class NullReaderException : ApplicationException
	{
		public NullReaderException(string message) : base(message)
		{
		}
	}
}

/*
 * Hands out IDatabase and IKeyValue objects for the data services. DatabaseInstance forwards each
 * call to a CyviViaDatabase and decides on Dispose whether to close it. Both factory methods pass
 * owned = true, so the caller's using block closes the connection. An instance made with owned =
 * false leaves the database open.
 */
using System;
using System.Data;
using System.Data.Common;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.DataServices
{
    public static class DBProvider
    {
        /// <summary>A database of the caller's own on the thread's connection string; the caller disposes it.</summary>
        public static IDatabase GetDatabaseInstance()
        {
            return new DatabaseInstance(CyviViaDatabase.GetFresh(), true);
        }

        public static IDatabase GetDatabaseInstance(string connectionString)
        {
            return new DatabaseInstance(CyviViaDatabase.NewOpen(connectionString), true);
        }

        /// <summary>The key-value settings on the thread's connection.</summary>
        public static IKeyValue GetKeyValueInstance()
        {
            return new ManagementSuite.KeyValue.KeyValue(DBCache.idb);
        }
    }

    /// <summary>IDatabase over a CyviViaDatabase; disposing closes it only when it was made for this instance.</summary>
    public class DatabaseInstance : IDatabase
    {
        readonly CyviViaDatabase _db;
        readonly bool _owned;

        public DatabaseInstance(CyviViaDatabase db, bool owned)
        {
            _db = db;
            _owned = owned;
        }

        public CyviViaDatabase Database { get { return _db; } }
        public string CoreName { get { return _db.CoreName; } }

        /// <summary>
        /// Casting args to object passes the whole array as one argument to the underlying params
        /// call, instead of spreading its values. ExecuteNonQuery passes args as they are.
        /// </summary>
        public DataTable ExecuteDataTable(string sql, params object[] args) { return _db.ExecuteDataTableP(sql, (object)args); }
        public DbDataReader ExecuteDbReader(string sql, params object[] args) { return (DbDataReader)_db.ExecuteReaderP(sql, (object)args); }
        public int ExecuteNonQuery(string sql, params object[] args) { return _db.ExecuteNonQueryExact(sql, args); }
        public object ExecuteScalar(string sql, params object[] args) { return _db.ExecuteScalarPObj(sql, null, (object)args); }
        /// <summary>
        /// A null result becomes 0 before conversion, and a scalar of 7L or "7" gives 7.
        /// </summary>
        public int ExecuteScalarEX(string sql, params object[] args) { return Convert.ToInt32(ExecuteScalar(sql, args) ?? 0); }
        public DataRow ExecuteRow(string sql, params object[] args) { return _db.ExecuteRowP(sql, (object)args); }
        public int ExecuteInsert(string table, string[] columns, object[] values) { return _db.ExecuteInsert(table, columns, (object)values); }
        public int ExecuteUpdate(string table, string[] columns, object[] values, int id, string keyColumn = null) { return _db.ExecuteUpdate(table, columns, values, id, keyColumn); }
        public DateTime GetDate() { return _db.GetDate(); }
        public void BeginTransaction() { _db.BeginTransaction(); }
        public void CommitTransaction() { _db.CommitTransaction(); }
        public void RollbackTransaction() { _db.RollbackTransaction(); }

        /// <summary>
        /// Without ownership the wrapped database is left for whoever made it to close.
        /// </summary>
        public void Dispose()
        {
            if (_owned)
                _db.Dispose();
        }
    }
}

/*
 * The contracts the data services program against. IDatabase runs SQL with ? placeholders and
 * transactions and is disposed by its holder. IKeyValue reads and writes settings by application
 * and key.
 */
using System;
using System.Data;
using System.Data.Common;

namespace CyviVia.DataServices
{
    /// <summary>The core database for the data services: SQL with `?` placeholders bound to the values given.</summary>
    public interface IDatabase : IDisposable
    {
        string CoreName { get; }
        DataTable ExecuteDataTable(string sql, params object[] args);
        DbDataReader ExecuteDbReader(string sql, params object[] args);
        int ExecuteNonQuery(string sql, params object[] args);
        object ExecuteScalar(string sql, params object[] args);
        /// <summary>
        /// Like ExecuteScalar, but as an int; DatabaseInstance turns a null result into 0.
        /// </summary>
        int ExecuteScalarEX(string sql, params object[] args);
        DataRow ExecuteRow(string sql, params object[] args);
        int ExecuteInsert(string table, string[] columns, object[] values);
        int ExecuteUpdate(string table, string[] columns, object[] values, int id, string keyColumn = null);
        DateTime GetDate();
        /// <summary>
        /// BeginTransaction must come before CommitTransaction or RollbackTransaction, which end
        /// the transaction.
        /// </summary>
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }

    /// <summary>Settings by application and key.</summary>
    public interface IKeyValue
    {
        int GetIntValue(string app, string key);
        string GetStringValue(string app, string key);
        void SetIntValue(string app, string key, int value);
        void SetStringValue(string app, string key, string value);
    }
}

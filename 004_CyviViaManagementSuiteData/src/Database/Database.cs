using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Stubs.SqlServer;

namespace CyviVia.ManagementSuite.Database
{
    public enum DatabaseType { SqlServer, Oracle }

    /// <summary>
    /// An open connection to the core database. SQL is written with positional `?` placeholders,
    /// which are bound in order to the values given. Rows are keyed by a `Table_Idn` column.
    /// </summary>
    public partial class Database : IDisposable
    {
        internal const string SetupKey = @"SOFTWARE\CyviVia\ManagementSuite\Setup";
        internal const string ConnectionsKey = @"SOFTWARE\CyviVia\ManagementSuite\Core\Connections\Local";

        DbConnection _connection;
        DbTransaction _transaction;
        int _transactionDepth;

        public Database(string connectionString)
        {
            ConnectionString = connectionString;
            _connection = SqlServerOnPostgres.Open(connectionString);
        }

        public string ConnectionString { get; private set; }
        public DbConnection Connection { get { return _connection; } }
        /// <summary>Command timeout in seconds; 0 leaves the provider's default.</summary>
        public int Timeout { get; set; }
        public bool LogExceptions { get; set; } = true;
        public DatabaseType DatabaseType { get { return DatabaseType.SqlServer; } }
        public bool IsOracle { get { return DatabaseType == DatabaseType.Oracle; } }
        public bool IsUnicode { get { return true; } }
        public bool CanAccess { get { return _connection != null && _connection.State == ConnectionState.Open; } }

        /// <summary>True when the connection is the one this core is set up with.</summary>
        public bool IsCore
        {
            get { return string.Equals(ConnectionString, RegistryString(ConnectionsKey, "ConnectionString"), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>A rollup core has Rollup=1 under Core\Connections\Local.</summary>
        public bool IsRollup
        {
            get { return Convert.ToInt32(RegistryValue(ConnectionsKey, "Rollup") ?? 0) == 1; }
        }

        public string CoreName { get { return RegistryString(ConnectionsKey, "CoreName") ?? Environment.MachineName; } }
        public string CoreShortName { get { return CoreName.Split('.')[0]; } }
        public string CoreFQDN
        {
            get
            {
                try { return System.Net.Dns.GetHostEntry(CoreName).HostName; }
                catch (Exception) { return CoreName; }
            }
        }
        public string CoreIpAddress
        {
            get
            {
                try
                {
                    foreach (var a in System.Net.Dns.GetHostAddresses(CoreName))
                        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            return a.ToString();
                }
                catch (Exception) { }
                return "127.0.0.1";
            }
        }

        public string LDMainPath
        {
            get { return Diagnostics.Utility.SetupPath; }
        }
        public string LDLogonPath { get { return System.IO.Path.Combine(LDMainPath, "ldlogon") + System.IO.Path.DirectorySeparatorChar; } }

        /// <summary>The console's language (ENU, DEU, ...), from Software\CyviVia\ManagementSuite\CurrentLanguage.</summary>
        public string CurrentLanguage
        {
            get { return RegistryString(@"SOFTWARE\CyviVia\ManagementSuite", "CurrentLanguage") ?? "ENU"; }
        }

        public DateTime DatabaseDateNow { get { return GetDate(); } }

        public DateTime GetDate()
        {
            return Convert.ToDateTime(Scalar("SELECT getdate()", null));
        }

        internal static object RegistryValue(string key, string name)
        {
            try
            {
                lock (RegistryLock)
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                        return k == null ? null : k.GetValue(name);
            }
            catch (Exception) { return null; }
        }

        internal static string RegistryString(string key, string name)
        {
            object v = RegistryValue(key, name);
            return v == null ? null : v.ToString();
        }

        #region Time_t and literals

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime TimeTToDateTime(long timeT)
        {
            return Epoch.AddSeconds(timeT).ToLocalTime();
        }

        public static DateTime TimeTToDateTime(int timeT)
        {
            return TimeTToDateTime((long)timeT);
        }

        public static int DateTimeToTimeT(DateTime dt)
        {
            // No time_t before 1970: earlier dates (DateTime.MinValue for "never") give 0.
            if (dt.Year < 1970)
                return 0;
            return (int)(dt.ToUniversalTime() - Epoch).TotalSeconds;
        }

        /// <summary>A date as a SQL literal for the database in use.</summary>
        public static string PrepDateTime(DateTime dt, bool isOracle, bool isUnicode = false)
        {
            string s = dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return isOracle ? "to_date('" + s + "', 'YYYY-MM-DD HH24:MI:SS')" : "'" + s + "'";
        }

        /// <summary>A string as a quoted SQL literal.</summary>
        public string PrepToString(string s)
        {
            return s == null ? "NULL" : (IsUnicode ? "N'" : "'") + s.Replace("'", "''") + "'";
        }

        public string PrepToString(DateTime dt)
        {
            return PrepDateTime(dt, IsOracle, IsUnicode);
        }

        #endregion

        #region Commands

        /// <summary>Number of `?` placeholders in the SQL, outside quoted text.</summary>
        public static int CountPlaceholders(string sql)
        {
            int n = 0;
            char quote = '\0';
            foreach (char c in sql ?? "")
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"' || c == '[') quote = c == '[' ? ']' : c;
                else if (c == '?') n++;
            }
            return n > 0 ? n : NumberedCount(sql);
        }

        static object[] Flatten(object[] args)
        {
            if (args == null)
                return new object[0];
            // A single array or list handed as the values is the list of values.
            if (args.Length == 1 && IsList(args[0]))
                return ((ICollection)args[0]).Cast<object>().ToArray();
            return args;
        }

        /// <summary>
        /// Splits the leading value off when one more value is given than the SQL has placeholders:
        /// it is then the call's option (a timeout, or the value to return for no result).
        /// </summary>
        static bool IsList(object o)
        {
            return o is ICollection && !(o is byte[]) && !(o is string);
        }

        static bool SplitLeading(string sql, ref object[] args, out object leading)
        {
            leading = null;
            if (args != null && args.Length == 2 && IsList(args[1]))
            {
                leading = args[0];
                args = ((ICollection)args[1]).Cast<object>().ToArray();
                return true;
            }
            args = Flatten(args);
            if (args.Length == CountPlaceholders(sql) + 1)
            {
                leading = args[0];
                args = args.Skip(1).ToArray();
                return true;
            }
            return false;
        }

        protected DbCommand Command(string sql, IList<object> args, int timeout = 0)
        {
            sql = Numbered(sql, ref args);
            return SqlServerOnPostgres.Command(_connection, _transaction, sql, args, timeout > 0 ? timeout : Timeout);
        }

        T Run<T>(string sql, Func<T> f)
        {
            try
            {
                return f();
            }
            catch (Exception e)
            {
                if (LogExceptions)
                    RollingLog.Log("SQL failed: {0}: {1}", sql, e.Message);
                throw;
            }
        }

        DataTable Table(string sql, IList<object> args, int timeout = 0)
        {
            return Run(sql, () =>
            {
                using (DbCommand cmd = Command(sql, args, timeout))
                using (DbDataAdapter da = SqlServerOnPostgres.NewAdapter(cmd))
                {
                    var dt = new DataTable();
                    da.Fill(dt);
                    return dt;
                }
            });
        }

        int NonQuery(string sql, IList<object> args, int timeout = 0)
        {
            return Run(sql, () =>
            {
                using (DbCommand cmd = Command(sql, args, timeout))
                    return cmd.ExecuteNonQuery();
            });
        }

        object Scalar(string sql, IList<object> args, int timeout = 0)
        {
            return Run(sql, () =>
            {
                using (DbCommand cmd = Command(sql, args, timeout))
                {
                    object o = cmd.ExecuteScalar();
                    return o == DBNull.Value ? null : o;
                }
            });
        }

        static int ToInt(object o, int whenNull)
        {
            if (o == null || o == DBNull.Value)
                return whenNull;
            int i;
            if (o is string && !int.TryParse((string)o, out i))
                return whenNull;
            return Convert.ToInt32(o);
        }

        public DataTable ExecuteDataTable(string sql)
        {
            return Table(sql, null);
        }

        public DataTable ExecuteDataTableP(string sql, params object[] args)
        {
            return Table(sql, Flatten(args));
        }

        /// <param name="logErrors">Whether a failing statement is written to the log.</param>
        public DataTable ExecuteDataTableP(string sql, bool logErrors, params object[] args)
        {
            args = Flatten(args);
            if (args.Length + 1 == CountPlaceholders(sql))
                return Table(sql, new object[] { logErrors }.Concat(args).ToList());
            bool log = LogExceptions;
            LogExceptions = logErrors;
            try { return Table(sql, Flatten(args)); }
            finally { LogExceptions = log; }
        }

        public DataTable ExecuteDataTableParameters(string sql, ArrayList args)
        {
            return Table(sql, args == null ? null : args.Cast<object>().ToList());
        }

        /// <summary>The result in a data set, its table named after the table it reads (FROM name).</summary>
        public DataSet ExecuteDataSet(string sql)
        {
            var ds = new DataSet();
            DataTable dt = Table(sql, null);
            Match from = Regex.Match(sql, @"\bFROM\s+\[?(\w+)", RegexOptions.IgnoreCase);
            if (from.Success)
                dt.TableName = from.Groups[1].Value;
            ds.Tables.Add(dt);
            return ds;
        }

        public IDataReader ExecuteReader(string sql)
        {
            return ExecuteReaderP(sql);
        }

        /// <summary>
        /// A reader over the result. Outside a transaction it reads on a connection of its own, so
        /// other commands can run while it is open; disposing the reader closes that connection.
        /// </summary>
        public IDataReader ExecuteReaderP(string sql, params object[] args)
        {
            return Run(sql, () =>
            {
                if (_transaction != null)
                    return Command(sql, Flatten(args)).ExecuteReader();
                DbConnection own = SqlServerOnPostgres.Open(ConnectionString);
                try
                {
                    DbCommand cmd = SqlServerOnPostgres.Command(own, null, sql, Flatten(args), Timeout);
                    return cmd.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch
                {
                    own.Dispose();
                    throw;
                }
            });
        }

        public int ExecuteNonQuery(string sql)
        {
            return NonQuery(sql, null);
        }

        public int ExecuteNonQuery(string sql, int timeout)
        {
            return NonQuery(sql, null, timeout);
        }

        /// <summary>
        /// Runs a statement with its values. A leading value beyond the placeholders is the timeout
        /// in seconds (-1 or 0: the default).
        /// </summary>
        public void ExecuteNonQueryP(string sql, params object[] args)
        {
            ExecuteNonQueryP_RowsAffected(sql, args);
        }

        public int ExecuteNonQueryP_RowsAffected(string sql, params object[] args)
        {
            object timeout;
            SplitLeading(sql, ref args, out timeout);
            return NonQuery(sql, args, timeout is int ? (int)timeout : 0);
        }

        /// <summary>Runs a statement binding every value given to a placeholder.</summary>
        public int ExecuteNonQueryExact(string sql, params object[] args)
        {
            return NonQuery(sql, Flatten(args));
        }

        public int ExecuteNonQueryStringParameters(string sql, ArrayList args)
        {
            return NonQuery(sql, args == null ? null : args.Cast<object>().ToList());
        }

        /// <summary>The first column of the first row as an int; 0 for none.</summary>
        public int ExecuteScalar(string sql)
        {
            return ToInt(Scalar(sql, null), 0);
        }

        public int ExecuteScalar(string sql, int whenNull)
        {
            return ToInt(Scalar(sql, null), whenNull);
        }

        /// <summary>
        /// The first column of the first row as an int. A leading value beyond the placeholders is
        /// what to return when there is no row or the value is null (else 0).
        /// </summary>
        public int ExecuteScalarP(string sql, params object[] args)
        {
            object whenNull;
            SplitLeading(sql, ref args, out whenNull);
            return ToInt(Scalar(sql, args), whenNull == null ? 0 : Convert.ToInt32(whenNull));
        }

        /// <summary>The first column of the first row as T, or whenNull when there is none.</summary>
        public T ExecuteScalarP<T>(string sql, T whenNull, params object[] args) where T : struct
        {
            object[] all = new object[] { whenNull }.Concat(Flatten(args)).ToArray();
            object leading;
            if (!SplitLeading(sql, ref all, out leading))
                leading = default(T);   // whenNull was the first value
            object o = Scalar(sql, all);
            if (o == null)
                return (T)leading;
            return (T)Convert.ChangeType(o, typeof(T));
        }

        /// <summary>The first column of the first row as it is, or whenNull.</summary>
        public object ExecuteScalarPObj(string sql, object whenNull, params object[] args)
        {
            return Scalar(sql, Flatten(args)) ?? whenNull;
        }

        public int ExecuteScalarStringParameters(string sql, int whenNull, ArrayList args)
        {
            return ToInt(Scalar(sql, args == null ? null : args.Cast<object>().ToList()), whenNull);
        }

        static DataRow First(DataTable dt)
        {
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        static bool IsSql(string s)
        {
            return s.Trim().IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) > 0;
        }

        /// <summary>The first row of a query, or null.</summary>
        public DataRow ExecuteRow(string sql)
        {
            return First(Table(sql, null));
        }

        /// <summary>The row of table with Table_Idn = id (or with the given key column), or null.</summary>
        public DataRow ExecuteRow(string table, int id, string keyColumn = null)
        {
            if (IsSql(table))
                return ExecuteRowP(table, id);
            return First(Table(string.Format("SELECT * FROM {0} WHERE {1} = ?", table, keyColumn ?? table + "_Idn"), new object[] { id }));
        }

        public DataRow ExecuteRowP(string sql, params object[] args)
        {
            return First(Table(sql, Flatten(args)));
        }

        /// <summary>Inserts a row and returns its new Table_Idn (0 when the table has none).</summary>
        public int ExecuteInsert(string table, string[] columns, params object[] values)
        {
            values = Flatten(values);
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", columns),
                string.Join(", ", columns.Select(c => "?")));
            return Run(sql, () =>
            {
                NonQuery(sql, values);
                return ToInt(Scalar("SELECT @@IDENTITY", null), 0);
            });
        }

        public int ExecuteInsertP(string table, string[] columns, params object[] values)
        {
            return ExecuteInsert(table, columns, values);
        }

        public int ExecuteUpdate(string table, string[] columns, object[] values, int id, string keyColumn = null)
        {
            string sql = string.Format("UPDATE {0} SET {1} WHERE {2} = ?", table,
                string.Join(", ", columns.Select(c => c + " = ?")), keyColumn ?? table + "_Idn");
            return NonQuery(sql, values.Concat(new object[] { id }).ToList());
        }

        public int ExecuteUpdate(string table, string column, object value, int id)
        {
            return ExecuteUpdate(table, new[] { column }, new[] { value }, id);
        }

        public int ExecuteUpdateP(string table, string[] columns, object[] values, int id, string keyColumn = null)
        {
            return ExecuteUpdate(table, columns, values, id, keyColumn);
        }

        public int ExecuteUpdateP(string table, string column, object value, int id)
        {
            return ExecuteUpdate(table, column, value, id);
        }

        public int ExecuteDelete(string table, int id)
        {
            return NonQuery(string.Format("DELETE FROM {0} WHERE {0}_Idn = ?", table), new object[] { id });
        }

        public int ExecuteDelete(string table, int[] ids)
        {
            int n = 0;
            foreach (int id in ids)
                n += ExecuteDelete(table, id);
            return n;
        }

        /// <summary>Runs the statement once for each row, binding the row's values in column order.</summary>
        public int ExecuteBulkInsert(DataTable rows, string sql)
        {
            return Bulk(rows, sql);
        }

        public int ExecuteBulkUpdate(DataTable rows, string sql)
        {
            return Bulk(rows, sql);
        }

        int Bulk(DataTable rows, string sql)
        {
            bool own = _transaction == null;
            if (own) BeginTransaction();
            try
            {
                int n = 0;
                foreach (DataRow r in rows.Rows)
                    n += NonQuery(sql, r.ItemArray);
                if (own) CommitTransaction();
                return n;
            }
            catch
            {
                if (own) RollbackTransaction();
                throw;
            }
        }

        public bool DoesColumnExist(string table, string column)
        {
            return ToInt(Scalar("SELECT count(*) FROM information_schema.columns WHERE lower(table_name) = lower(?) AND lower(column_name) = lower(?)",
                new object[] { table, column }), 0) > 0;
        }

        #endregion

        #region Transactions

        /// <summary>Starts a transaction; a nested call opens a savepoint in the one already open.</summary>
        public void BeginTransaction()
        {
            if (_transactionDepth++ == 0)
                _transaction = _connection.BeginTransaction();
            else
                NonQuery("SAVEPOINT nested" + _transactionDepth, new object[0]);
        }

        public void CommitTransaction()
        {
            if (_transactionDepth > 0 && --_transactionDepth == 0)
            {
                _transaction.Commit();
                _transaction = null;
            }
            else if (_transactionDepth > 0)
                NonQuery("RELEASE SAVEPOINT nested" + (_transactionDepth + 1), new object[0]);
        }

        /// <summary>A nested call undoes only what was written since its own BeginTransaction.</summary>
        public void RollbackTransaction()
        {
            if (_transactionDepth > 1)
            {
                NonQuery("ROLLBACK TO SAVEPOINT nested" + _transactionDepth--, new object[0]);
                return;
            }
            if (_transaction != null)
                _transaction.Rollback();
            _transaction = null;
            _transactionDepth = 0;
        }

        #endregion

        public virtual void Close()
        {
            if (_transaction != null)
                RollbackTransaction();
            if (_connection != null)
                _connection.Dispose();
            _connection = null;
        }

        public virtual void Dispose()
        {
            Close();
        }
    }
}

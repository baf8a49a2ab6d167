// Stand-in for System.Data.SQLite (the served System.Data.SQLite.Core package ships no Arm build):
// its classes as the HII driver library (drivers.db3) calls them, over the Microsoft.Data.Sqlite
// package with SQLitePCLRaw's bundle_sqlite3, which uses the system's SQLite library (Debian's
// libsqlite3-0, on x86 and Arm alike). Like System.Data.SQLite: the connection string may carry
// Version=3 and a Data Source with one extra leading backslash; a command joins the
// connection's open transaction by itself; parameters may be named without their prefix; a value
// comes as its column's declared type makes it (INT an Int32, INTEGER an Int64, ...).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SQLite
{
    public class SQLiteConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;
        internal SQLiteTransaction Current;

        public SQLiteConnection(string connectionString)
        {
            Inner = new SqliteConnection(Translate(connectionString));
        }

        static string Translate(string cs)
        {
            var parts = new List<string>();
            foreach (string part in (cs ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                    continue;
                string key = part.Substring(0, eq).Trim(), value = part.Substring(eq + 1).Trim();
                if (key.Equals("Version", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    value = FilePath(value);
                parts.Add(key + "=" + value);
            }
            return string.Join(";", parts);
        }

        static string FilePath(string value)
        {
            if (value.StartsWith("\\"))
                value = value.Substring(1);
            if (Path.DirectorySeparatorChar == '/')
                value = value.Replace('\\', '/');
            return value;
        }

        /// <summary>Makes an empty database file.</summary>
        public static void CreateFile(string path)
        {
            using (File.Create(FilePath(path))) { }
        }

        public void Open() { Inner.Open(); }
        public void Close() { Inner.Close(); }

        public SQLiteTransaction BeginTransaction()
        {
            Current = new SQLiteTransaction(this, Inner.BeginTransaction());
            return Current;
        }

        public void Dispose() { Inner.Dispose(); }
    }

    public class SQLiteTransaction : IDisposable
    {
        readonly SQLiteConnection _conn;
        internal readonly SqliteTransaction Inner;
        bool _done;

        internal SQLiteTransaction(SQLiteConnection conn, SqliteTransaction inner)
        {
            _conn = conn;
            Inner = inner;
        }

        public void Commit() { Inner.Commit(); End(); }
        public void Rollback() { Inner.Rollback(); End(); }

        void End()
        {
            _done = true;
            if (_conn.Current == this)
                _conn.Current = null;
        }

        public void Dispose()
        {
            if (!_done)
                Rollback();
            Inner.Dispose();
        }
    }

    public class SQLiteParameter
    {
        public SQLiteParameter(string name) { ParameterName = name; }
        public SQLiteParameter(string name, object value) { ParameterName = name; Value = value; }
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class SQLiteParameterCollection : List<SQLiteParameter>
    {
        public SQLiteParameter AddWithValue(string name, object value)
        {
            var p = new SQLiteParameter(name, value);
            Add(p);
            return p;
        }
    }

    public class SQLiteCommand : IDisposable
    {
        readonly SQLiteConnection _conn;
        static readonly Regex Names = new Regex(@"[:@$]([A-Za-z_][A-Za-z0-9_]*)");

        public SQLiteCommand(SQLiteConnection connection)
        {
            _conn = connection;
            Parameters = new SQLiteParameterCollection();
        }

        public string CommandText { get; set; }
        public SQLiteParameterCollection Parameters { get; private set; }

        SqliteCommand Make()
        {
            SqliteCommand cmd = _conn.Inner.CreateCommand();
            cmd.CommandText = CommandText;
            if (_conn.Current != null)
                cmd.Transaction = _conn.Current.Inner;
            // A name given without its prefix takes the prefix the SQL uses for it.
            var used = Names.Matches(CommandText ?? "").Cast<Match>().GroupBy(m => m.Groups[1].Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
            foreach (SQLiteParameter p in Parameters)
            {
                string name = p.ParameterName;
                string bare = name.TrimStart(':', '@', '$');
                string inSql;
                if (used.TryGetValue(bare, out inSql))
                    name = inSql;
                cmd.Parameters.AddWithValue(name, p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = Make())
                return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand cmd = Make())
            using (SqliteDataReader r = cmd.ExecuteReader())
                return r.Read() && r.FieldCount > 0 ? SQLiteDataReader.Typed(r, 0) : null;
        }

        public SQLiteDataReader ExecuteReader()
        {
            SqliteCommand cmd = Make();
            return new SQLiteDataReader(cmd, cmd.ExecuteReader());
        }

        public void Dispose() { }
    }

    public class SQLiteDataReader : IDisposable
    {
        readonly SqliteCommand _cmd;
        readonly SqliteDataReader _r;

        internal SQLiteDataReader(SqliteCommand cmd, SqliteDataReader r)
        {
            _cmd = cmd;
            _r = r;
        }

        public bool HasRows { get { return _r.HasRows; } }
        public bool Read() { return _r.Read(); }
        public int GetInt32(int i) { return _r.GetInt32(i); }
        public string GetString(int i) { return _r.GetString(i); }
        public bool IsDBNull(int i) { return _r.IsDBNull(i); }
        public object this[string name] { get { return Typed(_r, _r.GetOrdinal(name)); } }
        public object this[int i] { get { return Typed(_r, i); } }

        /// <summary>
        /// An integer value as System.Data.SQLite types it by the column's declared type (its name
        /// before any "(size)"): INT and INT32 give Int32, SMALLINT Int16, TINYINT Byte, BIT and
        /// BOOLEAN Boolean, INTEGER and any other Int64.
        /// </summary>
        internal static object Typed(SqliteDataReader r, int i)
        {
            object value = r.GetValue(i);
            if (!(value is long))
                return value;
            switch (r.GetDataTypeName(i).Split('(')[0].Trim().ToUpperInvariant())
            {
                case "INT": case "INT32": return Convert.ToInt32(value);
                case "SMALLINT": return Convert.ToInt16(value);
                case "TINYINT": return Convert.ToByte(value);
                case "BIT": case "BOOLEAN": return (long)value != 0;
                default: return value;
            }
        }

        public void Close()
        {
            _r.Close();
            _cmd.Dispose();
        }

        public void Dispose() { Close(); }
    }
}

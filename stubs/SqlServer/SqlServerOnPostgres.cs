// Stand-in for the core database's SQL Server: PostgreSQL, reached through Npgsql, takes its place.
// This file opens the connection and rewrites the few SQL Server forms that no PostgreSQL function
// can give (WITH(NOLOCK), TOP n, [bracketed] names, DELETE without FROM, @@IDENTITY, the `?`
// placeholders); the functions that SQL Server has and PostgreSQL lacks are in functions.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Stubs.SqlServer
{
    public static class SqlServerOnPostgres
    {
        /// <summary>Opens a connection; the connection string is Npgsql's (Host=...;Database=...).</summary>
        public static DbConnection Open(string connectionString)
        {
            var conn = new NpgsqlConnection(connectionString);
            conn.Open();
            return conn;
        }

        public static DbDataAdapter NewAdapter(DbCommand select)
        {
            return new NpgsqlDataAdapter((NpgsqlCommand)select);
        }

        /// <summary>A command for the given SQL Server text with its `?` placeholders bound, in order, to args.</summary>
        public static DbCommand Command(DbConnection conn, DbTransaction tx, string sql, IList<object> args, int timeoutSeconds)
        {
            var cmd = new NpgsqlCommand(Rewrite(sql), (NpgsqlConnection)conn, (NpgsqlTransaction)tx);
            if (timeoutSeconds > 0)
                cmd.CommandTimeout = timeoutSeconds;
            int n = 0;
            foreach (object a in args ?? new object[0])
                cmd.Parameters.Add(Parameter("p" + n++, a));
            return cmd;
        }

        static NpgsqlParameter Parameter(string name, object value)
        {
            if (value == null || value == DBNull.Value)
                return new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = DBNull.Value };
            if (value is Enum)
                value = Convert.ToInt32(value);
            if (value is bool)
                return new NpgsqlParameter(name, NpgsqlDbType.Integer) { Value = (bool)value ? 1 : 0 };
            if (value is string && DateOnlyInSqlServer.IsMatch((string)value))
                // '' and a time of day, which SQL Server stores in a date column as that time on
                // 1900-01-01: sent as text, so functions.sql's cast from text does so.
                return new NpgsqlParameter(name, NpgsqlDbType.Text) { Value = value };
            if (value is string || value is char || value is Guid)
                // Sent untyped, as SQL Server converts a string to the type of what it is compared with.
                return new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value.ToString() };
            if (value is DateTime)
                return new NpgsqlParameter(name, NpgsqlDbType.Timestamp) { Value = value };
            if (value is uint || value is long || value is ulong)
                return new NpgsqlParameter(name, NpgsqlDbType.Bigint) { Value = Convert.ToInt64(value) };
            if (value is byte || value is sbyte || value is short || value is ushort)
                return new NpgsqlParameter(name, NpgsqlDbType.Integer) { Value = Convert.ToInt32(value) };
            return new NpgsqlParameter(name, value);
        }

        static readonly Regex DateOnlyInSqlServer = new Regex(@"^(\s*|\d{1,2}:\d{2}(:\d{2})?)$");

        static readonly Regex NoLock = new Regex(@"\s*\bWITH\s*\(\s*NOLOCK\s*\)|\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex Top = new Regex(@"^TOP\s*(\(\s*(\d+|@p\d+)\s*\)|(\d+|@p\d+))\s*", RegexOptions.IgnoreCase);
        static readonly Regex DeleteNoFrom = new Regex(@"^(DELETE)\s+(?!FROM\b)", RegexOptions.IgnoreCase);
        static readonly Regex Identity = new Regex(@"@@IDENTITY|SCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex NVarChar = new Regex(@"\bN(VARCHAR|CHAR|TEXT)\s*\(\s*MAX\s*\)|\bN(VARCHAR|CHAR|TEXT)\b|\bVARCHAR\s*\(\s*MAX\s*\)|\bDATETIME\b", RegexOptions.IgnoreCase);

        static readonly Regex Dbo = new Regex(@"\bdbo\.", RegexOptions.IgnoreCase);
        static readonly Regex QuotedAlias = new Regex(@"(\S+)(\s+)\u0001(\d+)\u0002(?=\s*(?:,|\bFROM\b|$))", RegexOptions.IgnoreCase);
        static readonly string[] NotBeforeAlias = { "SELECT", "LIKE", "THEN", "ELSE", "WHEN", "AND", "OR", "NOT", "IN", "IS",
            "ON", "WHERE", "SET", "VALUES", "BY", "RETURN", "CASE", "ESCAPE", "DEFAULT", "DISTINCT", "BETWEEN", "ALL", "ANY",
            "FROM", "JOIN" };

        static readonly Regex OutputInserted = new Regex(@"\s+OUTPUT\s+(INSERTED\.\w+(?:\s*,\s*INSERTED\.\w+)*)", RegexOptions.IgnoreCase);

        // INSERT ... OUTPUT inserted.col VALUES (...) gives the new row's columns: RETURNING col.
        static string Output(string s)
        {
            Match m = OutputInserted.Match(s);
            if (!m.Success)
                return s;
            string cols = Regex.Replace(m.Groups[1].Value, @"INSERTED\.", "", RegexOptions.IgnoreCase);
            s = s.Remove(m.Index, m.Length).TrimEnd();
            bool semi = s.EndsWith(";");
            return (semi ? s.Substring(0, s.Length - 1) : s) + " RETURNING " + cols + (semi ? ";" : "");
        }

        // DATEADD(hour, ...), DATEDIFF(day, ...), DATEPART(year, ...): the part is a name in SQL Server, text in functions.sql.
        static readonly Regex DatePartName = new Regex(@"\b(DATEADD|DATEDIFF|DATEPART)\s*\(\s*([A-Za-z]+)\s*,", RegexOptions.IgnoreCase);

        static readonly Regex Convert_ = new Regex(@"\bCONVERT\s*\(", RegexOptions.IgnoreCase);
        static readonly Regex BinaryType = new Regex(@"^\s*(VARBINARY|BINARY|IMAGE)\b(\s*\([^)]*\))?\s*$", RegexOptions.IgnoreCase);

        // CONVERT(type, expr[, style]) is CAST(expr AS type); binary types are bytea.
        static string Converts(string s)
        {
            Match m;
            int from = 0;
            while ((m = Convert_.Match(s, from)).Success)
            {
                int depth = 0, comma1 = -1, comma2 = -1, end = -1;
                for (int i = m.Index + m.Length; i < s.Length && end < 0; i++)
                {
                    char c = s[i];
                    if (c == '(') depth++;
                    else if (c == ')') { if (depth == 0) end = i; else depth--; }
                    else if (c == ',' && depth == 0) { if (comma1 < 0) comma1 = i; else if (comma2 < 0) comma2 = i; }
                }
                if (end < 0 || comma1 < 0)
                    return s;
                string type = s.Substring(m.Index + m.Length, comma1 - m.Index - m.Length).Trim();
                string expr = s.Substring(comma1 + 1, (comma2 < 0 ? end : comma2) - comma1 - 1).Trim();
                if (BinaryType.IsMatch(type))
                    type = "bytea";
                string cast = "CAST(" + expr + " AS " + type + ")";
                s = s.Substring(0, m.Index) + cast + s.Substring(end + 1);
                from = m.Index + 5;
            }
            return s;
        }

        // SQL Server takes a 'quoted' column alias (expr 'Name' or expr AS 'Name'); PostgreSQL wants "Name".
        // An alias in the outermost SELECT's columns names a result column and keeps its case, as in
        // SQL Server; any other is folded, as the plain names that refer to it are.
        static string AliasOrLiteral(Match m, string s, List<string> quoted, HashSet<int> kept)
        {
            string before = m.Groups[1].Value;
            int n = int.Parse(m.Groups[3].Value);
            char last = before[before.Length - 1];
            if (!(char.IsLetterOrDigit(last) || last == '_' || last == ')' || last == '\u0002'))
                return m.Value;
            string word = Regex.Match(before, @"[A-Za-z_]+$").Value.ToUpperInvariant();
            if (before.Length == word.Length && Array.IndexOf(NotBeforeAlias, word) >= 0
                || Regex.IsMatch(s.Substring(0, m.Groups[2].Index), @"\bTOP\s*(\(\s*)?(\d+|@p\d+)\s*\)?$", RegexOptions.IgnoreCase))
                return m.Value;
            if (quoted[n].StartsWith("'"))
                quoted[n] = "\"" + quoted[n].Substring(1, quoted[n].Length - 2).Replace("''", "'") + "\"";
            if (InOuterSelectList(s.Substring(0, m.Groups[2].Index)))
                kept.Add(n);
            return m.Value;
        }

        // Whether text ends in the column list of the outermost SELECT (not in parentheses, after no FROM).
        static bool InOuterSelectList(string before)
        {
            string p = before, q;
            while ((q = Regex.Replace(p, @"\([^()]*\)", "")) != p)
                p = q;
            Match last = Regex.Match(p, @"\b(SELECT|FROM)\b", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
            return p.IndexOf('(') < 0 && last.Success && last.Value.ToUpperInvariant() == "SELECT";
        }

        /// <summary>Rewrites SQL Server text for PostgreSQL, leaving string literals as they are.</summary>
        public static string Rewrite(string sql)
        {
            // Split into code and quoted pieces; only code pieces are rewritten.
            var code = new StringBuilder();
            var quoted = new List<string>();
            int p = 0, n = 0;
            while (p < sql.Length)
            {
                char c = sql[p];
                if (c == '\'' || c == '"')
                {
                    int e = p + 1;
                    while (e < sql.Length && (sql[e] != c || (e + 1 < sql.Length && sql[e + 1] == c && ++e > 0)))
                        e++;
                    string q = sql.Substring(p, Math.Min(e + 1, sql.Length) - p);
                    quoted.Add(q);
                    code.Append('\u0001').Append(quoted.Count - 1).Append('\u0002');
                    p = e + 1;
                }
                else if (c == '[')
                {
                    int e = sql.IndexOf(']', p);
                    if (e < 0) e = sql.Length;
                    code.Append(sql, p + 1, e - p - 1);
                    p = e + 1;
                }
                else if (c == '?')
                {
                    code.Append("@p").Append(n++);
                    p++;
                }
                else
                {
                    code.Append(c);
                    p++;
                }
            }
            string s = code.ToString();
            s = s.Replace("#CURRENT_DATE#", "getdate()"); // the data layer's macro for the server's date and time
            s = NoLock.Replace(s, "");
            s = Identity.Replace(s, "at_at_identity()");
            s = NVarChar.Replace(s, m => m.Value.ToUpperInvariant().StartsWith("DATETIME") ? "timestamp"
                : m.Value.ToUpperInvariant().Contains("MAX") ? "text" : m.Value.Substring(1));
            s = Dbo.Replace(s, "");
            s = UnionOrderBy(HexLiteral.Replace(s, HexNumber));
            s = DatePartName.Replace(s, "$1('$2',");
            s = Converts(s);
            s = Output(s);
            var kept = new HashSet<int>();
            s = QuotedAlias.Replace(s, m => AliasOrLiteral(m, s, quoted, kept));
            s = RewriteStatements(s);
            // Any other "quoted" name is folded as PostgreSQL folds plain names: SQL Server's are caseless.
            return Regex.Replace(s, "\u0001(\\d+)\u0002", m =>
            {
                int i = int.Parse(m.Groups[1].Value);
                return quoted[i].StartsWith("\"") && !kept.Contains(i) ? quoted[i].ToLowerInvariant() : quoted[i];
            });
        }

        // A hex literal (TemplateType & 0x0000FFFF) is binary that SQL Server turns into the
        // number of its bytes where it meets a number: an int for up to 4 bytes, a bigint for 8.
        static readonly Regex HexLiteral = new Regex(@"(?<![\w@\u0002])0x([0-9A-Fa-f]{1,16})\b");

        static string HexNumber(Match m)
        {
            string hex = m.Groups[1].Value;
            long n = hex.Length <= 8 ? unchecked((int)Convert.ToUInt32(hex, 16)) : unchecked((long)Convert.ToUInt64(hex, 16));
            return n < 0 ? "(" + n + ")" : n.ToString();
        }

        // SQL Server orders a UNION by the names of its first SELECT (ORDER BY vt.Name); PostgreSQL
        // takes only the result's column names there, so the table's name or alias is dropped.
        static readonly Regex Qualifier = new Regex(@"\b[A-Za-z_]\w*\.(?=[A-Za-z_\u0001])");

        static string UnionOrderBy(string s)
        {
            var unions = new HashSet<int>();
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool wordStart = i == 0 || !(char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_');
                if (c == '(') depth++;
                else if (c == ')') unions.Remove(depth--);
                else if (c == ';') unions.Clear();
                else if (wordStart && (IsWord(s, i, "UNION") || IsWord(s, i, "EXCEPT") || IsWord(s, i, "INTERSECT")))
                    unions.Add(depth);
                else if (wordStart && IsWord(s, i, "ORDER") && unions.Contains(depth))
                {
                    int e = i, d = 0;
                    for (; e < s.Length && s[e] != ';' && d >= 0; e++)
                        d += s[e] == '(' ? 1 : s[e] == ')' ? -1 : 0;
                    if (d < 0) e--;
                    string orderBy = Qualifier.Replace(s.Substring(i, e - i), "");
                    s = s.Substring(0, i) + orderBy + s.Substring(e);
                    i += orderBy.Length - 1;
                }
            }
            return s;
        }

        // Walks the text by parenthesis depth: moves TOP n of each SELECT to a LIMIT at the end of
        // that SELECT, and puts FROM after a DELETE that lacks it.
        static string RewriteStatements(string s)
        {
            var sb = new StringBuilder();
            var pending = new Stack<KeyValuePair<int, string>>(); // depth -> LIMIT to add
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool wordStart = i == 0 || !(char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_' || s[i - 1] == '@');
                if (wordStart && IsWord(s, i, "SELECT"))
                {
                    sb.Append(s, i, 6);
                    i += 6;
                    int j = i;
                    while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                    string distinct = "";
                    if (IsWord(s, j, "DISTINCT"))
                    {
                        distinct = " DISTINCT";
                        j += 8;
                        while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                    }
                    Match m = Top.Match(s.Substring(j));
                    if (m.Success)
                    {
                        string count = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                        pending.Push(new KeyValuePair<int, string>(depth, " LIMIT " + count));
                        sb.Append(distinct).Append(' ');
                        i = j + m.Length - 1;
                    }
                    else
                        i--;
                    continue;
                }
                if (wordStart && IsWord(s, i, "DELETE"))
                {
                    Match m = DeleteNoFrom.Match(s.Substring(i));
                    if (m.Success)
                    {
                        sb.Append("DELETE FROM ");
                        i += m.Length - 1;
                        continue;
                    }
                }
                if (c == '(')
                    depth++;
                else if (c == ')' || c == ';')
                {
                    CloseLimits(sb, pending, c == ')' ? depth : depth);
                    if (c == ')') depth--;
                }
                else if (wordStart && (IsWord(s, i, "UNION") || IsWord(s, i, "EXCEPT") || IsWord(s, i, "INTERSECT")))
                    CloseLimits(sb, pending, depth);
                sb.Append(c);
            }
            CloseLimits(sb, pending, 0);
            return sb.ToString();
        }

        static void CloseLimits(StringBuilder sb, Stack<KeyValuePair<int, string>> pending, int depth)
        {
            while (pending.Count > 0 && pending.Peek().Key >= depth)
                sb.Append(pending.Pop().Value).Append(' ');
        }

        static bool IsWord(string s, int i, string w)
        {
            if (i + w.Length > s.Length || string.Compare(s, i, w, 0, w.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            int e = i + w.Length;
            return e == s.Length || !(char.IsLetterOrDigit(s[e]) || s[e] == '_');
        }
    }
}

// Stand-in for the IDALLib COM object (the core's query/BNF translator), the side that 004 calls.
// The translator reads the inventory's metadata from the core database (MetaObjects: the table of
// each class of the BNF tree; MetaObjAttrRelations: the column, type and display mask of each
// attribute; MetaTranslation: the names in other languages) and turns query text such as
//   "Computer"."OS"."Name" = "Linux" AND "Computer"."Display Name" LIKE "web%"
// into SQL over those tables, limited to the devices in the scopes of the console user (UserID).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Stubs.SqlServer;

namespace IDALLib
{
    public partial class IDALRecordsetClass
    {
        const string DefaultLanguage = "DEF";

        /// <summary>A class of the BNF tree and the table its attributes live in.</summary>
        class MetaClass
        {
            public int ID;
            public string Path;          // "Computer"."Network"."TCPIP"
            public string Table;
            public string JoinColumn;    // the column holding the Computer_Idn
        }

        class MetaAttribute
        {
            public int ID;
            public MetaClass Class;
            public string Name;
            public string Column;
            public string DataType;
            public string DisplayMask;
            public bool PrimaryKey;
            public bool UserDefined;
            public string Bnf { get { return Class.Path + ".\"" + Name + "\""; } }
        }

        class Metadata
        {
            public readonly Dictionary<string, MetaClass> Classes = new Dictionary<string, MetaClass>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, MetaAttribute> Attributes = new Dictionary<string, MetaAttribute>(StringComparer.OrdinalIgnoreCase);
            // language -> (default name -> name in that language), and back
            public readonly Dictionary<string, Dictionary<string, string>> ToLang = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, Dictionary<string, string>> FromLang = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        }

        static readonly Dictionary<string, Metadata> _metadata = new Dictionary<string, Metadata>();
        string _lastConnectionString;
        string _userScopeIDs;
        int _userScopeIDsFor = int.MinValue;

        #region database

        static DataTable Select(string connectionString, string sql, params object[] args)
        {
            using (DbConnection conn = SqlServerOnPostgres.Open(connectionString))
            using (DbCommand cmd = SqlServerOnPostgres.Command(conn, null, sql, args, 0))
            using (DbDataAdapter da = SqlServerOnPostgres.NewAdapter(cmd))
            {
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        static int Execute(string connectionString, string sql, params object[] args)
        {
            using (DbConnection conn = SqlServerOnPostgres.Open(connectionString))
            using (DbCommand cmd = SqlServerOnPostgres.Command(conn, null, sql, args, 0))
                return cmd.ExecuteNonQuery();
        }

        static string Str(DataRow r, string c)
        {
            return r[c] == DBNull.Value ? null : r[c].ToString();
        }

        Metadata Meta(string connectionString)
        {
            _lastConnectionString = connectionString;
            lock (_metadata)
            {
                Metadata m;
                if (_metadata.TryGetValue(connectionString, out m))
                    return m;
                m = new Metadata();
                foreach (DataRow r in Select(connectionString, "SELECT * FROM MetaObjects").Rows)
                {
                    var c = new MetaClass { ID = Convert.ToInt32(r["MetaObjects_Idn"]), Path = Normalize(Str(r, "Bnf")), Table = Str(r, "TableName"), JoinColumn = Str(r, "JoinColumn") ?? "Computer_Idn" };
                    m.Classes[c.Path] = c;
                }
                var byId = m.Classes.Values.ToDictionary(c => c.ID);
                foreach (DataRow r in Select(connectionString, "SELECT * FROM MetaObjAttrRelations ORDER BY MetaObjAttrRelations_Idn").Rows)
                {
                    MetaClass c;
                    if (!byId.TryGetValue(Convert.ToInt32(r["MetaObjects_Idn"]), out c))
                        continue;
                    var a = new MetaAttribute
                    {
                        ID = Convert.ToInt32(r["MetaObjAttrRelations_Idn"]), Class = c, Name = Str(r, "Name"), Column = Str(r, "ColumnName"),
                        DataType = Str(r, "DataType") ?? "VARCHAR", DisplayMask = Str(r, "DisplayMask") ?? "",
                        PrimaryKey = r["PrimaryKey"] != DBNull.Value && Convert.ToInt32(r["PrimaryKey"]) != 0,
                        UserDefined = r["UserDefined"] != DBNull.Value && Convert.ToInt32(r["UserDefined"]) != 0,
                    };
                    m.Attributes[a.Bnf] = a;
                }
                foreach (DataRow r in Select(connectionString, "SELECT Lang, Name, LangName FROM MetaTranslation").Rows)
                {
                    string lang = Str(r, "Lang");
                    if (!m.ToLang.ContainsKey(lang))
                    {
                        m.ToLang[lang] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        m.FromLang[lang] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    m.ToLang[lang][Str(r, "Name")] = Str(r, "LangName");
                    m.FromLang[lang][Str(r, "LangName")] = Str(r, "Name");
                }
                _metadata[connectionString] = m;
                return m;
            }
        }

        static void Forget(string connectionString)
        {
            lock (_metadata)
                _metadata.Remove(connectionString);
        }

        #endregion

        #region BNF text

        /// <summary>The quoted parts of a path ("A"."B" or "A":"B" or A%B).</summary>
        static List<string> Parts(string bnf)
        {
            var parts = new List<string>();
            if (string.IsNullOrEmpty(bnf))
                return parts;
            if (bnf.IndexOf('"') < 0)
            {
                parts.AddRange(bnf.Split('%', '.').Select(p => p.Trim()));
                return parts;
            }
            int i = 0;
            while (i < bnf.Length)
            {
                if (bnf[i] == '"')
                {
                    int e = bnf.IndexOf('"', i + 1);
                    if (e < 0) e = bnf.Length;
                    parts.Add(bnf.Substring(i + 1, e - i - 1));
                    i = e + 1;
                }
                else
                    i++;
            }
            return parts;
        }

        static string Join(IEnumerable<string> parts)
        {
            return string.Join(".", parts.Select(p => "\"" + p + "\""));
        }

        static string Normalize(string bnf)
        {
            return Join(Parts(bnf));
        }

        /// <summary>Each part of a path in the other language (names without a translation stay).</summary>
        string TranslatePath(Metadata m, string bnf, string srcLang, string destLang)
        {
            var parts = Parts(bnf).Select(p => TranslateName(m, p, srcLang, destLang));
            return Join(parts);
        }

        static string TranslateName(Metadata m, string name, string srcLang, string destLang)
        {
            Dictionary<string, string> d;
            string def = name;
            if (!IsDefault(srcLang) && m.FromLang.TryGetValue(srcLang, out d) && d.ContainsKey(name))
                def = d[name];
            if (!IsDefault(destLang) && m.ToLang.TryGetValue(destLang, out d) && d.ContainsKey(def))
                return d[def];
            return def;
        }

        static bool IsDefault(string lang)
        {
            return string.IsNullOrEmpty(lang) || string.Compare(lang, DefaultLanguage, true) == 0 || string.Compare(lang, "ENU", true) == 0;
        }

        enum TokenKind { Path, Text, Word, Symbol, Sql }

        struct Token
        {
            public TokenKind Kind;
            public string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>Splits query text: paths of quoted parts, other quoted text, words and numbers, symbols.</summary>
        static List<Token> Tokens(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '"')
                {
                    var parts = new List<string>();
                    while (i < text.Length && text[i] == '"')
                    {
                        int e = text.IndexOf('"', i + 1);
                        if (e < 0) e = text.Length;
                        parts.Add(text.Substring(i + 1, e - i - 1));
                        i = e + 1;
                        if (i < text.Length && (text[i] == '.' || text[i] == ':') && i + 1 < text.Length && text[i + 1] == '"')
                            i++;
                        else
                            break;
                    }
                    tokens.Add(new Token { Kind = parts.Count > 1 ? TokenKind.Path : TokenKind.Text, Text = parts.Count > 1 ? Join(parts) : parts[0] });
                    continue;
                }
                if (c == '\'')
                {
                    int e = text.IndexOf('\'', i + 1);
                    if (e < 0) e = text.Length;
                    tokens.Add(new Token { Kind = TokenKind.Text, Text = text.Substring(i + 1, e - i - 1) });
                    i = e + 1;
                    continue;
                }
                if (c == '(' && SubselectAt(text, i))
                {
                    // A SQL subselect in the filter, e.g. "Computer"."ID" IN (select ...), stays SQL.
                    int s = i, depth = 0;
                    for (char q = '\0'; i < text.Length && (depth > 0 || i == s); i++)
                    {
                        if (q != '\0') { if (text[i] == q) q = '\0'; }
                        else if (text[i] == '\'' || text[i] == '"') q = text[i];
                        else if (text[i] == '(') depth++;
                        else if (text[i] == ')') depth--;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Sql, Text = text.Substring(s, i - s) });
                    continue;
                }
                if ("(),".IndexOf(c) >= 0) { tokens.Add(new Token { Kind = TokenKind.Symbol, Text = c.ToString() }); i++; continue; }
                if ("=<>!".IndexOf(c) >= 0)
                {
                    int s = i++;
                    while (i < text.Length && "=<>".IndexOf(text[i]) >= 0) i++;
                    string op = text.Substring(s, i - s);
                    tokens.Add(new Token { Kind = TokenKind.Symbol, Text = op == "!=" ? "<>" : op });
                    continue;
                }
                int st = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && "(),=<>!\"'".IndexOf(text[i]) < 0) i++;
                tokens.Add(new Token { Kind = TokenKind.Word, Text = text.Substring(st, i - st) });
            }
            return tokens;
        }

        static bool SubselectAt(string text, int i)
        {
            string rest = text.Substring(i + 1).TrimStart();
            return rest.StartsWith("select", StringComparison.OrdinalIgnoreCase) && (rest.Length == 6 || !char.IsLetterOrDigit(rest[6]));
        }

        static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "AND", "OR", "NOT", "LIKE", "IN", "IS", "NULL", "EXISTS", "BETWEEN" };

        #endregion

        #region SQL

        /// <summary>The tables a statement reads, each under its alias (A0 is Computer).</summary>
        class Joins
        {
            readonly Metadata _m;
            public readonly List<string> From = new List<string>();
            readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Joins(Metadata m)
            {
                _m = m;
                From.Add("Computer A0");
                _aliases["Computer|Computer_Idn"] = "A0";
            }

            /// <summary>The SQL column of an attribute path, joining its table; null when the path names no attribute.</summary>
            public string Column(string bnf)
            {
                MetaAttribute a;
                if (!_m.Attributes.TryGetValue(Normalize(bnf), out a))
                    return null;
                // Classes kept in one table (joined on one column) read the same rows: one alias.
                string key = a.UserDefined ? a.Class.Path + "#" + a.ID : a.Class.Table + "|" + a.Class.JoinColumn;
                string alias;
                if (!_aliases.TryGetValue(key, out alias))
                {
                    alias = "A" + _aliases.Count;
                    _aliases[key] = alias;
                    string on = string.Format("{0}.{1} = A0.Computer_Idn", alias, a.Class.JoinColumn);
                    if (a.UserDefined)
                        on += string.Format(" AND {0}.MetaObjAttrRelations_Idn = {1}", alias, a.ID);
                    From.Add(string.Format("LEFT OUTER JOIN {0} {1} ON {2}", a.Class.Table, alias, on));
                }
                return alias + "." + a.Column;
            }
        }

        static string Literal(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        /// <summary>The WHERE condition for query text, in the default language.</summary>
        static string Condition(Joins joins, string filter)
        {
            var sb = new StringBuilder();
            foreach (Token t in Tokens(filter ?? ""))
            {
                string piece;
                switch (t.Kind)
                {
                    case TokenKind.Path:
                        piece = joins.Column(t.Text);
                        if (piece == null)
                            throw new ArgumentException("Unknown attribute in query: " + t.Text);
                        break;
                    case TokenKind.Text:
                        piece = Literal(t.Text);
                        break;
                    case TokenKind.Word:
                        double d;
                        if (Keywords.Contains(t.Text))
                            piece = t.Text.ToUpperInvariant();
                        else if (double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                            piece = t.Text;
                        else
                            piece = Literal(t.Text);
                        break;
                    default:
                        piece = t.Text;
                        break;
                }
                if (sb.Length > 0 && piece != "," && piece != ")" && !sb.ToString().EndsWith("("))
                    sb.Append(' ');
                sb.Append(piece);
            }
            return sb.ToString();
        }

        static IEnumerable<string> Strings(object list)
        {
            var a = list as Array;
            if (a == null)
                yield break;
            if (a.Rank == 2)
            {
                for (int i = 0; i < a.GetLength(1); i++)
                    yield return a.GetValue(0, i) as string;
            }
            else
                foreach (object o in a)
                    yield return o as string;
        }

        /// <summary>
        /// The SQL for query text: the columns asked for (a list of paths, or [path, qualifier]
        /// pairs; the device's id is A0.COMPUTER_IDN), the devices passing the filter and in the
        /// scopes of UserID, sorted by the sort columns.
        /// </summary>
        public string GetSQL(string connectionString, string filter, ref object sortColumns, ref object sortIndex, ref object columns, int flags)
        {
            Metadata m = Meta(connectionString);
            var joins = new Joins(m);
            var select = new List<string>();
            foreach (string bnf in Strings(columns))
            {
                if (string.IsNullOrEmpty(bnf))
                    continue;
                string col = joins.Column(bnf);
                if (col == null)
                    throw new ArgumentException("Unknown attribute in query columns: " + bnf);
                if (string.Compare(col, "A0.Computer_Idn", true) == 0)
                    select.Add("A0.COMPUTER_IDN");
                else
                    select.Add(string.Format("{0} AS \"{1}\"", col, Parts(bnf).Last()));
            }
            if (select.Count == 0)
                select.Add("A0.COMPUTER_IDN");
            string where = Condition(joins, filter);
            var order = new List<string>();
            foreach (string bnf in Strings(sortColumns))
            {
                if (string.IsNullOrEmpty(bnf))
                    continue;
                string col = joins.Column(bnf);
                if (col != null)
                    order.Add(col + Direction(bnf));
            }
            string scopes = UserScopeIDsOn(connectionString);
            var sql = new StringBuilder("SELECT ");
            sql.Append(string.Join(", ", select)).Append(" FROM ").Append(string.Join(" ", joins.From));
            var conditions = new List<string>();
            if (!string.IsNullOrEmpty(where))
                conditions.Add("(" + where + ")");
            if (!string.IsNullOrEmpty(scopes))
                conditions.Add(string.Format("A0.COMPUTER_IDN IN (SELECT Computer_Idn FROM ScopeComputer WHERE Scope_Idn IN ({0}))", scopes));
            if (conditions.Count > 0)
                sql.Append(" WHERE ").Append(string.Join(" AND ", conditions));
            if (order.Count > 0)
                sql.Append(" ORDER BY ").Append(string.Join(", ", order));
            sortIndex = order.Count;
            return sql.ToString();
        }

        /// <summary>The direction that follows a sort column's path ("Computer"."Display Name" DESC), as SQL.</summary>
        static string Direction(string bnf)
        {
            string tail = bnf.Substring(bnf.LastIndexOf('"') + 1).Trim();
            return string.Compare(tail, "DESC", true) == 0 || string.Compare(tail, "ASC", true) == 0 ? " " + tail.ToUpperInvariant() : "";
        }

        /// <summary>The display masks of the columns, as a [1, n] array.</summary>
        public Array GetMasks(string connectionString, ref object columns)
        {
            Metadata m = Meta(connectionString);
            List<string> bnfs = Strings(columns).ToList();
            var masks = new object[1, bnfs.Count];
            for (int i = 0; i < bnfs.Count; i++)
            {
                MetaAttribute a;
                masks[0, i] = bnfs[i] != null && m.Attributes.TryGetValue(Normalize(bnfs[i]), out a) ? a.DisplayMask : "";
            }
            return masks;
        }

        #endregion

        #region languages

        public string TranslateBNF(string connectionString, string bnf, string srcLang, string destLang)
        {
            return TranslatePath(Meta(connectionString), bnf, srcLang, destLang) + Direction(bnf ?? "");
        }

        /// <summary>A column's display name in the other language.</summary>
        public string TranslateDisplayName(string connectionString, string name, string srcLang, string destLang)
        {
            return string.IsNullOrEmpty(name) ? name : TranslateName(Meta(connectionString), name, srcLang, destLang);
        }

        /// <summary>Query text with its paths in the other language.</summary>
        public string TranslateQueryFilter(string connectionString, string filter, string srcLang, string destLang)
        {
            if (string.IsNullOrEmpty(filter))
                return filter;
            Metadata m = Meta(connectionString);
            var sb = new StringBuilder();
            foreach (Token t in Tokens(filter))
            {
                if (sb.Length > 0) sb.Append(' ');
                if (t.Kind == TokenKind.Path)
                    sb.Append(TranslatePath(m, t.Text, srcLang, destLang));
                else if (t.Kind == TokenKind.Text)
                    sb.Append('"').Append(t.Text).Append('"');
                else
                    sb.Append(t.Text);
            }
            return sb.ToString();
        }

        /// <summary>Makes the names of another language known (read again from MetaTranslation).</summary>
        public void LoadLanguage(string connectionString, string lang)
        {
            Forget(connectionString);
            Meta(connectionString);
        }

        #endregion

        #region scopes

        /// <summary>
        /// The scopes of UserID (its own and its groups'), comma separated; empty when the user
        /// sees every device (no scope, or a scope of type 1).
        /// </summary>
        public string UserScopeIDs
        {
            get { return UserScopeIDsOn(_lastConnectionString ?? RegistryConnectionString()); }
        }

        static string RegistryConnectionString()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Core\Connections\Local"))
                return k == null ? null : k.GetValue("ConnectionString") as string;
        }

        string UserScopeIDsOn(string connectionString)
        {
            if (_userScopeIDsFor != UserID || _userScopeIDs == null)
                ResolveUserScopes(connectionString, UserID);
            return _userScopeIDs;
        }

        public void ResolveUserScopes(string connectionString, int userID)
        {
            _lastConnectionString = connectionString;
            UserID = userID;
            var ids = new List<string>();
            if (userID > 0 && connectionString != null)
            {
                DataTable dt = Select(connectionString, @"SELECT DISTINCT s.Scope_Idn, s.ScopeType FROM ConsoleUserScope cus, Scope s
                    WHERE cus.Scope_Idn = s.Scope_Idn AND (cus.ConsoleUser_Idn IN (SELECT Group_Idn FROM ConsoleUserGroup WHERE User_Idn = ?) OR cus.ConsoleUser_Idn = ?)", userID, userID);
                foreach (DataRow r in dt.Rows)
                {
                    if (r["ScopeType"] != DBNull.Value && Convert.ToInt32(r["ScopeType"]) == 1)
                    {
                        ids.Clear();
                        break;
                    }
                    ids.Add(r["Scope_Idn"].ToString());
                }
            }
            _userScopeIDs = string.Join(",", ids);
            _userScopeIDsFor = userID;
        }

        /// <summary>Fills ScopeComputer with the devices that pass the scope's query (all devices for type 1).</summary>
        public void ResolveScope(string connectionString, int scopeID)
        {
            DataTable dt = Select(connectionString, "SELECT ScopeType, BNF FROM Scope WHERE Scope_Idn = ?", scopeID);
            if (dt.Rows.Count == 0)
                throw new ArgumentException("No scope " + scopeID);
            string filter = Str(dt.Rows[0], "BNF");
            bool all = dt.Rows[0]["ScopeType"] != DBNull.Value && Convert.ToInt32(dt.Rows[0]["ScopeType"]) == 1;
            string devices = "SELECT Computer_Idn FROM Computer";
            if (!all && !string.IsNullOrEmpty(filter))
            {
                var joins = new Joins(Meta(connectionString));
                string where = Condition(joins, filter);
                devices = "SELECT A0.Computer_Idn FROM " + string.Join(" ", joins.From) + " WHERE " + where;
            }
            Execute(connectionString, "DELETE FROM ScopeComputer WHERE Scope_Idn = ?", scopeID);
            Execute(connectionString, string.Format("INSERT INTO ScopeComputer (Scope_Idn, Computer_Idn) SELECT DISTINCT ?, d.Computer_Idn FROM ({0}) d", devices), scopeID);
            Execute(connectionString, "UPDATE Scope SET LastResolution = getdate() WHERE Scope_Idn = ?", scopeID);
        }

        #endregion

        #region the tree

        /// <summary>The name of the root class in the console's language.</summary>
        public string GetComputerI18NName(string connectionString)
        {
            return TranslateName(Meta(connectionString), "Computer", DefaultLanguage, language);
        }

        /// <summary>The classes right below the given one ("Computer", "Computer"."Network", ...).</summary>
        public Array OpenComponentSet(string connectionString, string component)
        {
            Metadata m = Meta(connectionString);
            List<string> parent = Parts(component);
            return m.Classes.Values.Select(c => Parts(c.Path))
                .Where(p => p.Count == parent.Count + 1 && p.Take(parent.Count).SequenceEqual(parent, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Last()).Distinct().ToArray();
        }

        /// <summary>The attributes of the given class.</summary>
        public Array OpenAttributeSet(string connectionString, string component)
        {
            Metadata m = Meta(connectionString);
            string path = Normalize(component);
            return m.Attributes.Values.Where(a => string.Compare(a.Class.Path, path, true) == 0).Select(a => a.Name).ToArray();
        }

        /// <summary>The tables that hold device data by Computer_Idn, as a [1, n] array.</summary>
        public Array GetTableArray(string connectionString)
        {
            string[] tables = Meta(connectionString).Classes.Values.Where(c => string.Compare(c.JoinColumn, "Computer_Idn", true) == 0)
                .Select(c => c.Table).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var a = new object[1, tables.Length];
            for (int i = 0; i < tables.Length; i++)
                a[0, i] = tables[i];
            return a;
        }

        static Array AttributeArray(IEnumerable<MetaAttribute> attributes)
        {
            List<MetaAttribute> l = attributes.ToList();
            var a = new object[7, l.Count];
            for (int i = 0; i < l.Count; i++)
            {
                a[0, i] = l[i].Bnf;
                a[1, i] = l[i].PrimaryKey;
                a[2, i] = l[i].UserDefined ? "DataString" : l[i].Column;
                a[3, i] = l[i].DataType;
                a[4, i] = l[i].DisplayMask;
                a[5, i] = l[i].ID;
                a[6, i] = l[i].UserDefined;
            }
            return a;
        }

        /// <summary>The attributes kept in a table: [bnf, primary key, column, type, mask, id, user-defined] per attribute.</summary>
        public Array GetTableBnfs(string connectionString, string table)
        {
            return AttributeArray(Meta(connectionString).Attributes.Values.Where(a => !a.UserDefined && string.Compare(a.Class.Table, table, true) == 0));
        }

        public Array ListUserDefinedAttributes(string connectionString)
        {
            return AttributeArray(Meta(connectionString).Attributes.Values.Where(a => a.UserDefined));
        }

        /// <summary>
        /// Sets a device's value of a user-defined attribute, adding the attribute (and its class)
        /// when it is new. Returns the attribute's path.
        /// </summary>
        public string CreateUserDefinedAttribute(string connectionString, int computerId, string component, string attribute,
            string dataType, string displayMask, string primaryKeyValue, string value)
        {
            string classPath = Normalize(component.StartsWith("\"") || component.IndexOf('%') >= 0 ? component : Join(component.Split('.').Select(p => p.Trim('"'))));
            string bnf = classPath + ".\"" + attribute + "\"";
            Metadata m = Meta(connectionString);
            MetaAttribute a;
            if (!m.Attributes.TryGetValue(bnf, out a))
            {
                MetaClass c;
                if (!m.Classes.TryGetValue(classPath, out c))
                {
                    Execute(connectionString, "INSERT INTO MetaObjects (Bnf, TableName, JoinColumn) VALUES (?, 'UnmodeledData', 'Computer_Idn')", classPath);
                }
                Execute(connectionString, @"INSERT INTO MetaObjAttrRelations (MetaObjects_Idn, Name, ColumnName, DataType, DisplayMask, PrimaryKey, UserDefined)
                    SELECT MetaObjects_Idn, ?, 'DataString', ?, ?, 0, 1 FROM MetaObjects WHERE Bnf = ?", attribute, dataType, displayMask, classPath);
                Forget(connectionString);
                m = Meta(connectionString);
                a = m.Attributes[bnf];
            }
            Execute(connectionString, "DELETE FROM UnmodeledData WHERE Computer_Idn = ? AND MetaObjAttrRelations_Idn = ?", computerId, a.ID);
            Execute(connectionString, "INSERT INTO UnmodeledData (Computer_Idn, MetaObjAttrRelations_Idn, DataString) VALUES (?, ?, ?)", computerId, a.ID, value);
            return bnf;
        }

        /// <summary>Deletes the devices (by Computer_Idn) with their rows in every device table.</summary>
        public void DeleteDevices(string connectionString, ref object ids)
        {
            Metadata m = Meta(connectionString);
            foreach (object o in (Array)ids)
            {
                int id = Convert.ToInt32(o);
                foreach (MetaClass c in m.Classes.Values.Where(c => string.Compare(c.Table, "Computer", true) != 0).GroupBy(c => c.Table + "|" + c.JoinColumn).Select(g => g.First()))
                    Execute(connectionString, string.Format("DELETE FROM {0} WHERE {1} = ?", c.Table, c.JoinColumn), id);
                Execute(connectionString, "DELETE FROM Computer WHERE Computer_Idn = ?", id);
            }
        }

        /// <summary>
        /// A saved query as [name, value] pairs: Name, Filter, QueryType, the columns as
        /// [bnf, display name] pairs, and the sort columns.
        /// </summary>
        public Array OpenQuery(string connectionString, int queryID)
        {
            DataTable q = Select(connectionString, "SELECT Name, Filter, QueryType FROM Query WHERE Query_Idn = ?", queryID);
            if (q.Rows.Count == 0)
                return null;
            DataTable fields = Select(connectionString, "SELECT BNFFields, DispName FROM QueryFields WHERE Query_Idn = ? ORDER BY QueryFields_Idn", queryID);
            DataTable sorts = Select(connectionString, "SELECT BNFSort FROM QuerySort WHERE Query_Idn = ? ORDER BY QuerySort_Idn", queryID);
            var cols = new object[2, fields.Rows.Count];
            for (int i = 0; i < fields.Rows.Count; i++)
            {
                cols[0, i] = Str(fields.Rows[i], "BNFFields");
                cols[1, i] = Str(fields.Rows[i], "DispName");
            }
            var sort = new object[1, sorts.Rows.Count];
            for (int i = 0; i < sorts.Rows.Count; i++)
                sort[0, i] = Str(sorts.Rows[i], "BNFSort");
            return new object[2, 5]
            {
                { "Name", "Filter", "QueryType", "Columns", "Sort" },
                { Str(q.Rows[0], "Name"), Str(q.Rows[0], "Filter"), q.Rows[0]["QueryType"], cols, sort },
            };
        }

        #endregion
    }
}

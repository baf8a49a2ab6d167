using System.Collections.Generic;
using System.Text;

namespace CyviVia.ManagementSuite.Database
{
    public partial class Database
    {
        /// <summary>Mono's registry gives null to readers on several threads at once, so reads take turns.</summary>
        internal static readonly object RegistryLock = new object();

        /// <summary>The count of values SQL that names them @1, @2, ... takes (the highest n).</summary>
        static int NumberedCount(string sql)
        {
            var args = new List<object>();
            for (int n = 1; n <= 99; n++)
                args.Add(n);
            IList<object> bound = args;
            int most = 0;
            if (Numbered(sql, ref bound) != sql)
                foreach (object n in bound)
                    most = System.Math.Max(most, (int)n);
            return most;
        }

        /// <summary>
        /// SQL that names its values @1, @2, ... (1-based, as the values are bound) instead of `?`:
        /// each @n becomes a `?` bound to the n-th value. SQL with `?` is returned as it is.
        /// </summary>
        static string Numbered(string sql, ref IList<object> args)
        {
            if (sql == null || sql.IndexOf('@') < 0)
                return sql;
            var sb = new StringBuilder();
            var bound = new List<object>();
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"' || c == '[') quote = c == '[' ? ']' : c;
                else if (c == '?')
                    return sql;
                else if (c == '@' && i + 1 < sql.Length && char.IsDigit(sql[i + 1]) && (i == 0 || sql[i - 1] != '@'))
                {
                    int e = i + 1;
                    while (e < sql.Length && char.IsDigit(sql[e])) e++;
                    int n = int.Parse(sql.Substring(i + 1, e - i - 1));
                    if (n < 1 || n > args.Count)
                        return sql;
                    bound.Add(args[n - 1]);
                    sb.Append('?');
                    i = e - 1;
                    continue;
                }
                sb.Append(c);
            }
            if (bound.Count == 0)
                return sql;
            args = bound;
            return sb.ToString();
        }
    }
}

// Stand-in for the INF-file reader of the suite's native diagnostics library (a wrapper over the
// Windows setup API: SetupOpenInfFile, SetupFindFirstLine, SetupGetStringField, ...). It reads the
// INF text itself: [sections], "key = value, value" lines, ';' comments, quoted values, '\'
// line continuations and %name% strings from [Strings]. Results follow the setup API: 0 means
// success, field 0 is a line's key and fields 1.. its values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CyviVia.ManagementSuite.Diagnostics
{
    public class InfFile : IDisposable
    {
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_LINE_NOT_FOUND = 0x20102;

        readonly string _path;
        internal readonly Dictionary<string, List<InfLine.Entry>> Sections = new Dictionary<string, List<InfLine.Entry>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The message of the last failed call.</summary>
        public string _lastMessage = string.Empty;

        public InfFile(string path)
        {
            _path = path;
        }

        /// <summary>Reads the file; 0, or the error number.</summary>
        public int Open()
        {
            if (!File.Exists(_path))
            {
                _lastMessage = "The INF file " + _path + " does not exist.";
                return ERROR_FILE_NOT_FOUND;
            }
            List<InfLine.Entry> current = null;
            var raw = new List<KeyValuePair<List<InfLine.Entry>, string>>();
            string pending = null;
            foreach (string fileLine in File.ReadAllLines(_path, Encoding.Default))
            {
                string line = StripComment(fileLine).Trim();
                if (pending != null)
                {
                    line = pending + line;
                    pending = null;
                }
                if (line.EndsWith("\\"))
                {
                    pending = line.Substring(0, line.Length - 1);
                    continue;
                }
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("[") && line.IndexOf(']') > 0)
                {
                    string name = line.Substring(1, line.IndexOf(']') - 1).Trim();
                    if (!Sections.TryGetValue(name, out current))
                        Sections[name] = current = new List<InfLine.Entry>();
                    continue;
                }
                if (current != null)
                    raw.Add(new KeyValuePair<List<InfLine.Entry>, string>(current, line));
            }
            List<InfLine.Entry> strings;
            if (Sections.TryGetValue("Strings", out strings))
                Sections.Remove("Strings");
            foreach (var r in raw)
            {
                InfLine.Entry e = Parse(r.Value);
                if (r.Key == strings)
                    _strings[e.Key] = e.Values.Count > 0 ? e.Values[0] : string.Empty;
                else
                    r.Key.Add(e);
            }
            foreach (List<InfLine.Entry> section in Sections.Values)
                foreach (InfLine.Entry e in section)
                {
                    e.Key = Expand(e.Key);
                    for (int i = 0; i < e.Values.Count; i++)
                        e.Values[i] = Expand(e.Values[i]);
                    e.Text = Expand(e.Text);
                }
            return 0;
        }

        static string StripComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                    quoted = !quoted;
                else if (line[i] == ';' && !quoted)
                    return line.Substring(0, i);
            }
            return line;
        }

        static InfLine.Entry Parse(string line)
        {
            var e = new InfLine.Entry();
            int eq = -1;
            bool quoted = false;
            for (int i = 0; i < line.Length && eq < 0; i++)
            {
                if (line[i] == '"')
                    quoted = !quoted;
                else if (line[i] == '=' && !quoted)
                    eq = i;
            }
            string values = eq < 0 ? line : line.Substring(eq + 1);
            e.Text = values.Trim();
            e.Values = SplitFields(values);
            e.Key = eq < 0 ? (e.Values.Count > 0 ? e.Values[0] : string.Empty) : Unquote(line.Substring(0, eq).Trim());
            e.HasKey = eq >= 0;
            return e;
        }

        static List<string> SplitFields(string s)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char c in s)
            {
                // A doubled quote inside a quoted value only toggles quoting twice here, so it
                // adds nothing to the field. The Windows setup API reads it as one literal quote
                // character.
                if (c == '"')
                    quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    fields.Add(sb.ToString().Trim());
                    sb.Clear();
                }
                else
                    sb.Append(c);
            }
            if (fields.Count > 0 || sb.ToString().Trim().Length > 0)
                fields.Add(sb.ToString().Trim());
            return fields;
        }

        static string Unquote(string s)
        {
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        string Expand(string s)
        {
            if (s == null || s.IndexOf('%') < 0)
                return s;
            var sb = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int a = s.IndexOf('%', i);
                int b = a < 0 ? -1 : s.IndexOf('%', a + 1);
                if (a < 0 || b < 0)
                {
                    sb.Append(s, i, s.Length - i);
                    break;
                }
                sb.Append(s, i, a - i);
                string name = s.Substring(a + 1, b - a - 1);
                string value;
                if (name.Length == 0)
                    sb.Append('%');
                else if (_strings.TryGetValue(name, out value))
                    sb.Append(value);
                else
                    sb.Append(s, a, b - a + 1);
                i = b + 1;
            }
            return sb.ToString();
        }

        /// <summary>The first line of the section, or null.</summary>
        public InfLine FindFirstLine(string section)
        {
            List<InfLine.Entry> lines;
            if (!Sections.TryGetValue(section ?? "", out lines) || lines.Count == 0)
            {
                _lastMessage = "The INF file has no lines in section [" + section + "].";
                return null;
            }
            return new InfLine(lines, 0);
        }

        /// <summary>The first line of the section with the key, or null.</summary>
        public InfLine FindFirstKey(string section, string key)
        {
            InfLine line = FindFirstLine(section);
            if (line == null)
                return null;
            // A null key never matches in this stub, so the call returns null. SetupFindFirstLine,
            // given no key, returns the section's first line.
            if (line.Matches(key) || line.FindNextMatchLine(key) == 0)
                return line;
            _lastMessage = "The INF file has no key " + key + " in section [" + section + "].";
            return null;
        }

        public void Dispose()
        {
            Sections.Clear();
        }

        internal static int NotFound { get { return ERROR_LINE_NOT_FOUND; } }
    }

    /// <summary>A line of an INF section, able to move on through the section.</summary>
    public class InfLine
    {
        internal class Entry
        {
            public string Key;
            public bool HasKey;
            public List<string> Values;
            public string Text;
        }

        readonly List<Entry> _lines;
        int _index;

        internal InfLine(List<Entry> lines, int index)
        {
            _lines = lines;
            _index = index;
        }

        Entry Current { get { return _lines[_index]; } }

        internal bool Matches(string key)
        {
            return Current.HasKey && string.Equals(Current.Key, key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Moves to the next line of the section; 0, or the error number at its end.</summary>
        public int FindNextLine()
        {
            if (_index + 1 >= _lines.Count)
                return InfFile.NotFound;
            _index++;
            return 0;
        }

        /// <summary>Moves to the next line with the key; 0, or the error number when there is none.</summary>
        public int FindNextMatchLine(string key)
        {
            for (int i = _index + 1; i < _lines.Count; i++)
            {
                if (_lines[i].HasKey && string.Equals(_lines[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    _index = i;
                    return 0;
                }
            }
            return InfFile.NotFound;
        }

        /// <summary>The number of values on the line (the key not counted).</summary>
        public int GetFieldCount()
        {
            return Current.Values.Count;
        }

        /// <summary>Field 0 is the key, 1.. the values; an empty string past the last field.</summary>
        public string GetString(int field)
        {
            if (field == 0)
                return Current.Key;
            return field <= Current.Values.Count ? Current.Values[field - 1] : string.Empty;
        }

        /// <summary>The line's values as written; 0.</summary>
        public int GetLineText(out string text)
        {
            text = Current.Text;
            return 0;
        }
    }
}

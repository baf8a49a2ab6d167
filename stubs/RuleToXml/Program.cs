// Stand-in for the outside programs alertrule2xml.exe and monitorrule2xml.exe, which write a
// ruleset from the core database as an XML file for the alert and monitoring services. One
// program answers to both names: started as monitorrule2xml.exe it reads the monitor tables.
//
//   alertrule2xml.exe -i=<ruleset id> -f="<setup>LDLOGON\alertrules\" -l="<setup>LDLOGON\"
//
// It writes <folder>/<RulesetInternalName>.xml (the id when the ruleset has no internal name):
// the ruleset's row and its rules' rows. The database is the core's (the registry's connection
// string). -l (the LDLOGON folder) is taken and not used.
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using CyviVia.ManagementSuite.Database;

namespace Stubs.RuleToXml
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Windows paths ending in \" reach us with the quotes taken as text: read the whole line.
            string line = string.Join(" ", args);
            Match id = Regex.Match(line, @"-i=(\d+)");
            if (!id.Success)
            {
                Console.Error.WriteLine("usage: -i=<ruleset id> -f=<folder> -l=<ldlogon folder>");
                return 2;
            }
            bool monitor = Path.GetFileName(Assembly.GetEntryAssembly().Location).StartsWith("monitor", StringComparison.OrdinalIgnoreCase);
            string kind = monitor ? "Monitor" : "Alert";
            Match f = Regex.Match(line, @"-f=(.*?)(\s+-l=|$)");
            string folder = f.Success ? f.Groups[1].Value.Trim(' ', '"').Replace('\\', '/')
                : Path.Combine(Path.Combine(CyviVia.ManagementSuite.Diagnostics.Utility.SetupPath, "LDLOGON"), kind.ToLower() + "rules");
            try
            {
                CyviViaDatabase db = CyviViaDatabase.Get();
                if (db == null)
                    throw new InvalidOperationException("No database connection string is set up.");
                int rulesetId = int.Parse(id.Groups[1].Value);
                var ds = new DataSet(kind + "Ruleset");
                DataTable ruleset = db.ExecuteDataTableP(string.Format("SELECT * FROM {0}Rulesets WHERE {0}Rulesets_Idn = ?", kind), rulesetId);
                if (ruleset.Rows.Count == 0)
                    throw new ArgumentException("No ruleset " + rulesetId);
                ruleset.TableName = "Ruleset";
                ds.Tables.Add(ruleset);
                DataTable rules = db.ExecuteDataTableP(string.Format("SELECT * FROM {0}Rules WHERE {0}Rulesets_Idn = ? ORDER BY {0}Rules_Idn", kind), rulesetId);
                rules.TableName = "Rule";
                ds.Tables.Add(rules);

                string name = ruleset.Rows[0]["RulesetInternalName"].ToString();
                Directory.CreateDirectory(folder);
                ds.WriteXml(Path.Combine(folder, (name.Length > 0 ? name : rulesetId.ToString()) + ".xml"), XmlWriteMode.IgnoreSchema);
                CyviViaDatabase.Close();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}

// Stand-in for the agent scanner vulscan.exe, in the two ways the core starts it:
//
//   vulscan.exe /DumpSpyware /AppDataDir="<spyware folder>" /noupdate /noxml /showui=false /ceapi=true
//     Reads the spyware engine's content in the folder (ceapi.dat names the content files of each
//     core version with their update versions; the files of the newest core version are read in
//     update order, a later one replacing the threats of the same ID) and writes there
//     spyware.xml (one element per threat: ID, TAC, Category, Description), signatures.xml (the
//     counts of families and of signatures by kind) and vulscan.CCP: "CP_OK" when every content
//     file could be read, else what was missing (exit code 1).
//     The content files of this stand-in are XML: <Threats><Threat ID=".."><TAC>..</TAC>
//     <Category>..</Category><Description>..</Description><Signatures><registry>..</registry>
//     <filename>..</filename>...</Signatures></Threat>...</Threats>.
//
//   vulscan.exe /manifest="<content folder>" /o="<manifest file>" /force
//     Writes the manifest of the state-management content: every file under the folder with its
//     path (relative, with '/'), size and SHA-256. Without /force an existing manifest is kept.
//
// Windows paths ending in \" reach a program with the quote taken as text, so the whole command
// line is read and the values are taken up to the next " /" switch; '\' in them is read as '/'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Stubs.VulScan
{
    static class Program
    {
        static readonly string[] SignatureKinds = { "registry", "filehash", "filename", "deepregistry", "folder", "host", "process" };

        static int Main(string[] args)
        {
            string line = " " + string.Join(" ", args);
            try
            {
                if (Regex.IsMatch(line, @"\s/DumpSpyware\b", RegexOptions.IgnoreCase))
                    return DumpSpyware(Value(line, "AppDataDir"));
                if (Value(line, "manifest") != null)
                    return Manifest(Value(line, "manifest"), Value(line, "o"), Regex.IsMatch(line, @"\s/force\b", RegexOptions.IgnoreCase));
                Console.Error.WriteLine("usage: /DumpSpyware /AppDataDir=<folder> | /manifest=<folder> /o=<file> [/force]");
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        static string Value(string line, string name)
        {
            Match m = Regex.Match(line, @"\s/" + name + @"=(.*?)(?=\s+/\w|$)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim().Trim('"').Replace('\\', '/') : null;
        }

        static int DumpSpyware(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                throw new ArgumentException("/AppDataDir is missing");
            string ccp = Path.Combine(folder, "vulscan.CCP");
            XElement index = XDocument.Load(Path.Combine(folder, "ceapi.dat")).Root;
            List<XElement> files = index.Elements("Definitions").Elements("File").ToList();
            uint core = files.Select(f => (uint)f.Attribute("CoreVersion")).DefaultIfEmpty(0u).Max();
            var threats = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (XElement f in files.Where(f => (uint)f.Attribute("CoreVersion") == core).OrderBy(f => (uint)f.Attribute("UpdateVersion")))
            {
                string path = Path.Combine(folder, (string)f.Attribute("URI"));
                if (!File.Exists(path))
                {
                    File.WriteAllText(ccp, "CP_CONTENT_MISSING " + (string)f.Attribute("URI"));
                    return 1;
                }
                foreach (XElement t in XDocument.Load(path).Root.Elements("Threat"))
                {
                    string id = (string)t.Attribute("ID");
                    if (!threats.ContainsKey(id))
                        order.Add(id);
                    threats[id] = t;
                }
            }

            new XDocument(new XElement("Spyware", order.Select(id => new XElement("Threat", new XAttribute("ID", id),
                new XElement("TAC", (string)threats[id].Element("TAC") ?? ""),
                new XElement("Category", (string)threats[id].Element("Category") ?? ""),
                new XElement("Description", (string)threats[id].Element("Description") ?? "")))))
                .Save(Path.Combine(folder, "spyware.xml"));
            var counts = new XElement("Counts", SignatureKinds.Select(k => new XElement(k,
                threats.Values.Sum(t => t.Elements("Signatures").Elements(k).Count()))));
            counts.Add(new XElement("family", threats.Count));
            new XDocument(counts).Save(Path.Combine(folder, "signatures.xml"));
            File.WriteAllText(ccp, "CP_OK");
            return 0;
        }

        static int Manifest(string folder, string output, bool force)
        {
            if (string.IsNullOrEmpty(output))
                throw new ArgumentException("/o is missing");
            if (File.Exists(output) && !force)
                return 0;
            string root = Path.GetFullPath(folder).TrimEnd('/') + "/";
            var manifest = new XElement("Manifest");
            using (SHA256 sha = SHA256.Create())
                foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                    manifest.Add(new XElement("File", new XAttribute("Path", path.Substring(root.Length)),
                        new XAttribute("Size", new FileInfo(path).Length),
                        new XAttribute("SHA256", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""))));
            new XDocument(manifest).Save(output);
            return 0;
        }
    }
}

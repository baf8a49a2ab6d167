// Stand-in for the agent on a monitored server: the device that the ServerInfo console (part 001)
// reads live data from through CyviVia.WebConsole.ClientComm. It is an HTTP server on 127.0.0.1
// that answers the provider pages (/health, /CPUInfo, /process, /DRAC/users, ...) with LDPROV
// documents in the shapes the console's pages read, runs jobs that bundle several pages, takes
// the posts the pages send, takes the remote commands (test alert, which the core's alert log
// also gets; reboot, power off and on, which only change its power state and last start, shown at /power), and serves PERFCGI.exe for the performance graphs. Figures this machine has (CPU, memory, drives, network,
// processes) are read from /proc and /sys at each request; hardware it lacks (sensors, fans,
// power, chassis, RAID, remote-access card, BIOS log, services, logs, counters) comes from the
// settings file agent.xml, held in memory so that posts change what later reads show.
// Start: mono stubs/Agent/bin/Agent.exe [settings.xml]; port: <port> of the settings, or the
// environment variable CYVIVIA_AGENT_PORT.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace CyviVia.AgentStandIn
{
	/// <summary>A form body (or query) as ordered pairs; lookups ignore the case of names.</summary>
	class Form
	{
		public readonly List<KeyValuePair<string, string>> Pairs = new List<KeyValuePair<string, string>>();

		public Form(string s)
		{
			foreach (string part in (s ?? "").TrimStart('?').Split('&'))
			{
				if (part == "") continue;
				int i = part.IndexOf('=');
				Pairs.Add(new KeyValuePair<string, string>(HttpUtility.UrlDecode(i < 0 ? part : part.Substring(0, i)), i < 0 ? "" : HttpUtility.UrlDecode(part.Substring(i + 1))));
			}
		}

		public string this[string name]
		{
			get { foreach (var kv in Pairs) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value; return null; }
		}

		public IEnumerable<string> All(string name) { return Pairs.Where(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value); }
	}

	/// <summary>Thrown by a page when the item its query names does not exist (answers 404).</summary>
	class Missing : Exception { }

	class Job { public string Status = "running"; public readonly List<XmlDocument> Docs = new List<XmlDocument>(); }

	static partial class Agent
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		/// <summary>Guards the settings document, which is the agent's state.</summary>
		static readonly object Gate = new object();
		static XmlDocument Cfg, Orig;
		static readonly Dictionary<string, Action<XmlElement, Form>> Pages = new Dictionary<string, Action<XmlElement, Form>>();
		static readonly Dictionary<string, Func<Form, int>> Posts = new Dictionary<string, Func<Form, int>>();
		static readonly Dictionary<int, Job> Jobs = new Dictionary<int, Job>();
		static int lastJob;
		/// <summary>The port the agent answers on.</summary>
		static int Port;

		static void Main(string[] args)
		{
			string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "agent.xml");
			Cfg = new XmlDocument();
			Cfg.Load(file);
			Orig = (XmlDocument)Cfg.CloneNode(true);
			string port = Environment.GetEnvironmentVariable("CYVIVIA_AGENT_PORT");
			if (string.IsNullOrEmpty(port)) port = Text(Cfg.DocumentElement, "port", "8091");
			Port = int.Parse(port);

			Register();
			Sampler.Tick = SampleCounters;
			Sampler.Start();

			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("agent stand-in on http://127.0.0.1:" + port + "/ (settings " + Path.GetFullPath(file) + ")");
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
			}
		}

		static void Serve(HttpListenerContext ctx)
		{
			int status = 200;
			string type = "text/xml; charset=utf-8", body;
			string path = ctx.Request.Url.AbsolutePath, query = ctx.Request.Url.Query;
			try
			{
				Form form = null;
				if (ctx.Request.HttpMethod == "POST")
					using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) form = new Form(r.ReadToEnd());
				if (path.EndsWith("/PERFCGI.exe") || path.EndsWith("/PerfCounterData.cgi"))
				{
					type = "text/plain; charset=utf-8";
					body = PerfCgi(new Form(query), out status);
				}
				else if (path == "/jobs")
					body = form != null ? StartJob(form, out status) : JobDoc(new Form(query)["id"], out status);
				else if (form != null)
					body = Post(path, form.Pairs.Count > 0 ? form : new Form(query), out status);
				else
					body = Build(path + query, out status).OuterXml;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(path + ": " + e);
				status = 500;
				body = Result(path, 500);
			}
			Console.WriteLine("{0} {1}{2} -> {3}", ctx.Request.HttpMethod, path, query, status);
			try
			{
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = type;
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
			catch (Exception e) { Console.Error.WriteLine(path + ": reply not sent: " + e.Message); }
		}

		/// <summary>The LDPROV document of one page ("/path?query"); unknown pages and items give
		/// ERROR 404, the active counters ERROR 503 until the first sample is taken.</summary>
		static XmlDocument Build(string page, out int status)
		{
			int q = page.IndexOf('?');
			string path = q < 0 ? page : page.Substring(0, q);
			var doc = new XmlDocument();
			XmlElement root = doc.CreateElement("LDPROV");
			doc.AppendChild(root);
			Add(root, "PAGE", path);
			Action<XmlElement, Form> build;
			status = 200;
			if (!Pages.TryGetValue(path, out build)) status = 404;
			else if (path == "/pfcounters/active" && !Sampler.Ready) status = 503;
			else
			{
				try { lock (Gate) build(root, new Form(q < 0 ? "" : page.Substring(q))); }
				catch (Missing) { status = 404; }
				catch (Exception e) { Console.Error.WriteLine(page + ": " + e); status = 500; }
			}
			if (status != 200)
			{
				while (root.ChildNodes.Count > 1) root.RemoveChild(root.LastChild);
				Add(root, "ERROR", status);
			}
			return doc;
		}

		static string Post(string path, Form form, out int status)
		{
			Func<Form, int> post;
			int error = 404;
			if (Posts.TryGetValue(path, out post))
				lock (Gate) error = post(form);
			status = post == null ? 404 : 200;
			return Result(path, error);
		}

		static string Result(string path, int error)
		{
			var doc = new XmlDocument();
			XmlElement root = doc.CreateElement("LDPROV");
			doc.AppendChild(root);
			Add(root, "PAGE", path);
			Add(root, error == 0 ? "RESULT" : "ERROR", error);
			return doc.OuterXml;
		}

		static string PathOf(string page) { int q = page.IndexOf('?'); return q < 0 ? page : page.Substring(0, q); }

		static string StartJob(Form form, out int status)
		{
			List<string> pages = (form["pages"] ?? "").Split(',').Select(p => p.Trim()).Where(p => p != "").ToList();
			if (pages.Count == 0 || pages.Any(p => !Pages.ContainsKey(PathOf(p))))
			{
				status = 404;
				return Result("/jobs", 404);
			}
			var job = new Job();
			int id;
			lock (Jobs)
			{
				id = ++lastJob;
				Jobs[id] = job;
				Jobs.Remove(id - 500);
			}
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var docs = new List<XmlDocument>();
				bool ok = true;
				foreach (string p in pages)
				{
					int st;
					docs.Add(Build(p, out st));
					ok &= st == 200;
				}
				lock (Jobs) { job.Docs.AddRange(docs); job.Status = ok ? "complete" : "failed"; }
			});
			status = 200;
			return "<LDPROV><PAGE>/jobs</PAGE><JOBID>" + id + "</JOBID></LDPROV>";
		}

		static string JobDoc(string id, out int status)
		{
			int n;
			Job job;
			lock (Jobs)
			{
				if (!int.TryParse(id, out n) || !Jobs.TryGetValue(n, out job))
				{
					status = 404;
					return Result("/jobs", 404);
				}
				var doc = new XmlDocument();
				XmlElement root = doc.CreateElement("PROVJOBDOC");
				doc.AppendChild(root);
				root.SetAttribute("id", id);
				root.SetAttribute("status", job.Status);
				foreach (XmlDocument d in job.Docs) root.AppendChild(doc.ImportNode(d.DocumentElement, true));
				status = 200;
				return doc.OuterXml;
			}
		}

		// ---- XML helpers ----

		static XmlElement Add(XmlNode parent, string name, object text = null)
		{
			XmlElement e = (parent.OwnerDocument ?? (XmlDocument)parent).CreateElement(name);
			if (text != null) e.InnerText = Convert.ToString(text, Inv);
			parent.AppendChild(e);
			return e;
		}

		/// <summary>Sets the text of a child element, adding it when missing.</summary>
		static void Set(XmlNode parent, string name, object text)
		{
			XmlNode n = parent.SelectSingleNode(name) ?? Add(parent, name);
			n.InnerText = Convert.ToString(text, Inv);
		}

		static void CopyChildren(XmlNode to, XmlNode from)
		{
			if (from == null) return;
			foreach (XmlNode n in from.ChildNodes)
				if (n.NodeType == XmlNodeType.Element) to.AppendChild(to.OwnerDocument.ImportNode(n, true));
		}

		static string Text(XmlNode n, string xpath, string def = "")
		{
			XmlNode x = n == null ? null : n.SelectSingleNode(xpath);
			return x == null ? def : x.InnerText.Trim();
		}

		static double Num(string s)
		{
			double v;
			return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : double.NaN;
		}

		static int Pct(long part, long whole) { return whole > 0 ? (int)Math.Round(100.0 * part / whole) : 0; }

		/// <summary>The settings' element for a page: &lt;page name="/fans"&gt;.</summary>
		static XmlElement P(string name) { return Cfg.DocumentElement.SelectNodes("page").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("name") == name); }

		static IEnumerable<XmlElement> Elements(XmlNode n, string xpath) { return n == null ? Enumerable.Empty<XmlElement>() : n.SelectNodes(xpath).Cast<XmlElement>(); }

		static XmlElement Find(XmlNode n, string xpath, string child, string value)
		{
			return Elements(n, xpath).FirstOrDefault(e => string.Equals(Text(e, child), (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
		}
	}
}

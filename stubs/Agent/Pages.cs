// Part of the agent stand-in (see Agent.cs): the provider pages, the posts that change the
// agent's state, the health summary and the performance counters.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.AgentStandIn
{
	static partial class Agent
	{
		static readonly string[] Limits = { "LowerCritical", "LowerNonCritical", "UpperNonCritical", "UpperCritical", "NormalMin", "NormalMax" };
		static readonly Dictionary<string, string> SensorPages = new Dictionary<string, string> { { "/temperatures", "Temperature" }, { "/voltages", "Voltage" }, { "/fans", "Fan" }, { "/current", "Current" } };
		static readonly Dictionary<string, int> LastHealth = new Dictionary<string, int>();
		static readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
		static readonly Dictionary<string, List<KeyValuePair<long, double>>> History = new Dictionary<string, List<KeyValuePair<long, double>>>();
		static readonly Dictionary<string, DateTime> LastSample = new Dictionary<string, DateTime>();
		static Timer identifyTimer;
		static int identifyTurn;

		/// <summary>A top-level section of the settings (logs, bios, raid, alerts, pfcounters, health).</summary>
		static XmlElement S(string name) { return Cfg.DocumentElement[name] ?? (XmlElement)Cfg.DocumentElement.AppendChild(Cfg.CreateElement(name)); }

		static void Register()
		{
			// This machine's own figures.
			Pages["/health"] = (r, q) => Health(r);
			Pages["/CPUInfo"] = (r, q) => CpuInfo(r);
			Pages["/CPUUsage"] = (r, q) => CpuUsage(r);
			Pages["/memory"] = (r, q) => Memory(r, false);
			Pages["/vmemory/monitor"] = (r, q) => Memory(r, true);
			Pages["/drives/usage"] = (r, q) => DiskUsage(r, false);
			Pages["/drives/usage/monitor"] = (r, q) => DiskUsage(r, true);
			Pages["/drives/physical"] = (r, q) => PhysicalDrives(r);
			Pages["/network/stats"] = (r, q) => NetworkStats(r);
			Pages["/network/mounts"] = (r, q) => NetworkMounts(r);
			Pages["/process"] = (r, q) => Processes(r);
			// Hardware from the settings.
			foreach (string page in SensorPages.Keys.ToList())
			{
				Pages[page] = (r, q) => SensorPage(r, page);
				Posts[page + "/thresholds"] = f => SensorPost(page, f);
			}
			Pages["/sensors"] = (r, q) => Sensors(r);
			Pages["/logs/list"] = (r, q) => LogList(r);
			Pages["/logs"] = (r, q) => LogEntries(r, q);
			Pages["/bios/clear"] = (r, q) => Add(r, "Supported", S("bios").GetAttribute("supported") == "0" ? 0 : 1);
			Pages["/bios/data"] = (r, q) => BiosData(r);
			Pages["/alerts/log"] = (r, q) => AlertLog(r, q);
			Pages["/DRAC/tree"] = (r, q) => RaidTree(r, q["view"] == "physical");
			Pages["/DRAC/controllers"] = (r, q) => RaidItems(r, "controllers", "controller", q, "controllerId:id");
			Pages["/DRAC/virtualdisks"] = (r, q) => RaidItems(r, "virtualdisks", "array", q, "controllerId:controllerId", "arrayId:id");
			Pages["/DRAC/arraydisks"] = (r, q) => RaidItems(r, "arraydisks", "disk", q, "controllerId:controllerId", "channelId:channelId", "enclosureId:enclosureId", "diskId:id");
			Pages["/DRAC/enclosures"] = (r, q) => RaidItems(r, "enclosures", "enclosure", q, "controllerId:controllerId", "enclosureId:id");
			Pages["/pfcounters"] = (r, q) => CounterCatalogue(r);
			Pages["/pfcounters/active"] = (r, q) => CopyChildren(Add(r, "counters"), S("pfcounters")["active"]);
			// Every other <page name="..."> of the settings is served as it stands there.
			foreach (XmlElement p in Cfg.DocumentElement.SelectNodes("page"))
			{
				string name = p.GetAttribute("name");
				if (!Pages.ContainsKey(name)) Pages[name] = (r, q) => CopyChildren(r, P(name));
			}

			Posts["/vmemory/monitor"] = f => SetThresholds(Elements(P("/vmemory/monitor"), ".//alert_config").FirstOrDefault(c => f["config"] == null || c.GetAttribute("name") == f["config"]), f["hiwarn"], f["hicrit"]);
			Posts["/drives/usage/monitor"] = DriveThresholds;
			Posts["/process"] = KillProcess;
			Posts["/services"] = ServiceCommand;
			Posts["/chassis"] = ChassisReset;
			Posts["/chassisIdentify"] = ChassisIdentify;
			Posts["/logs"] = ClearLog;
			Posts["/bios/clear"] = Posts["/bios/data"] = ClearBiosLog;
			Posts["/DRAC/raclog"] = f => f["action"] != "clear" ? 400 : Remove(Elements(P("/DRAC/raclog"), ".//LogEntry"));
			Posts["/DRAC/users"] = CardUser;
			Posts["/pfcounters/active"] = CounterPost;
			Posts["/remote/alert"] = RemoteAlert;
			Posts["/remote/reboot"] = f => Power("on", true);
			Posts["/remote/poweron"] = f => Power("on", false);
			Posts["/remote/poweroff"] = f => Power("off", false);
		}

		/// <summary>The power commands as the machine takes them: a reboot starts it again, power-on
		/// starts it when it is off, power-off stops it; the /power page shows its state and last start.</summary>
		static int Power(string state, bool restart)
		{
			XmlNode power = P("/power").SelectSingleNode("power");
			if (restart || (state == "on" && Text(power, "state") != "on"))
				Set(power, "lastBoot", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv));
			Set(power, "state", state);
			return 0;
		}

		static int Remove(IEnumerable<XmlElement> items)
		{
			foreach (XmlElement e in items.ToList()) e.ParentNode.RemoveChild(e);
			return 0;
		}

		/// <summary>Waits (at most 3 s, only just after start) for the sampler's first CPU figures.</summary>
		static void WaitReady() { for (int i = 0; i < 30 && !Sampler.Ready; i++) Thread.Sleep(100); }

		// ---- this machine ----

		static void CpuInfo(XmlElement r)
		{
			List<Dictionary<string, string>> cpus = Machine.CpuInfo();
			XmlElement info = Add(r, "CPUInfo");
			foreach (var c in cpus)
			{
				XmlElement e = Add(info, "CPU");
				e.SetAttribute("index", V(c, "processor"));
				Add(e, "modelname", V(c, "model name"));
				Add(e, "vendor", V(c, "vendor_id"));
				Add(e, "cpuMHz", V(c, "cpu MHz"));
				long max = Machine.Long(Machine.Read("/sys/devices/system/cpu/cpu" + V(c, "processor") + "/cpufreq/cpuinfo_max_freq"));
				Add(e, "maxMHz", max > 0 ? (max / 1000).ToString(Inv) : V(c, "cpu MHz"));
			}
			XmlElement p = Add(Add(r, "CPUData"), "processor");
			Add(p, "logical", cpus.Count);
			Add(p, "physical", Math.Max(1, cpus.Select(c => V(c, "physical id")).Distinct().Count()));
		}

		static string V(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

		static void CpuUsage(XmlElement r)
		{
			WaitReady();
			double[] load = Sampler.Cpu;
			XmlElement u = Add(r, "CPUUsage");
			for (int i = 1; i < load.Length; i++)
			{
				XmlElement e = Add(u, "CPU");
				e.SetAttribute("index", (i - 1).ToString(Inv));
				Add(e, "percentProcessorTime", Math.Round(load[i]));
			}
			if (load.Length > 0) Add(u, "TotalPercentProcessorTime", Math.Round(load[0]));
		}

		static void Memory(XmlElement r, bool monitor)
		{
			Dictionary<string, long> m = Machine.MemInfo();
			long tp = Machine.Get(m, "MemTotal"), fp = Machine.Get(m, "MemAvailable"), ts = Machine.Get(m, "SwapTotal"), fs = Machine.Get(m, "SwapFree");
			long[][] rows = { new[] { tp, tp - fp, fp }, new[] { tp + ts, tp + ts - fp - fs, fp + fs }, new[] { ts, ts - fs, fs } };
			string[] kinds = { "Physical", "Virtual", "Swap" };
			for (int i = 0; i < 3; i++)
			{
				Add(r, "Total" + kinds[i] + "Memory", rows[i][0]);
				Add(r, "Used" + kinds[i] + "Memory", rows[i][1]);
				Add(r, "Free" + kinds[i] + "Memory", rows[i][2]);
				Add(r, "Used" + kinds[i] + "MemoryPercent", Pct(rows[i][1], rows[i][0]));
			}
			Add(r, "MemoryCached", Machine.Get(m, "Cached"));
			Add(r, "MemoryBuffered", Machine.Get(m, "Buffers"));
			if (monitor) CopyChildren(r, P("/vmemory/monitor"));
		}

		static void DiskUsage(XmlElement r, bool monitor)
		{
			XmlElement du = Add(r, "diskusage");
			foreach (Mount m in Machine.Mounts(false))
			{
				XmlElement d = Add(du, "device");
				Add(d, "fileSystem", m.Type);
				Add(d, "mountName", m.Dir);
				Add(d, "deviceName", m.Device);
				Add(d, "driveType", m.Type == "iso9660" || m.Type == "udf" ? 5 : 3);
				Add(d, "capacity", m.Size);
				Add(d, "bytesUsed", m.Used);
				Add(d, "bytesAvailable", m.Avail);
				Add(d, "percentAvailable", Pct(m.Avail, m.Size));
			}
			if (monitor) CopyChildren(r, P("/drives/usage/monitor"));
		}

		static void PhysicalDrives(XmlElement r)
		{
			XmlElement pd = Add(r, "physicaldrive");
			foreach (string[] disk in Machine.Disks())
			{
				XmlElement d = Add(pd, "device");
				Add(d, "name", disk[0]);
				Add(d, "model", disk[1]);
				Add(d, "size", disk[2]);
				Add(d, "interfaceType", disk[3]);
			}
		}

		static void NetworkStats(XmlElement r)
		{
			foreach (string[] n in Machine.NetDev())
			{
				XmlElement e = Add(r, "networkStats");
				Add(e, "name", n[0]);
				Add(e, "curBandWidth", Machine.NetSpeed(n[0]));
				Add(e, "bytesReceived", n[1]);
				Add(e, "bytesSent", n[4]);
				Add(e, "pktsReceived", n[2]);
				Add(e, "pktsSent", n[5]);
				Add(e, "pktsReceivedErrors", n[3]);
				Add(e, "pktsSentErrors", n[6]);
			}
		}

		static void NetworkMounts(XmlElement r)
		{
			foreach (Mount m in Machine.Mounts(true))
			{
				XmlElement e = Add(r, "networkMount");
				string user = m.Options.Split(',').Where(o => o.StartsWith("user=") || o.StartsWith("username=")).Select(o => o.Substring(o.IndexOf('=') + 1)).FirstOrDefault();
				Add(e, "AuthName", user ?? "");
				Add(e, "RemoteName", m.Device);
				Add(e, "MountPoint", m.Dir);
				Add(e, "Type", m.Type);
				Add(e, "Size", m.Size);
			}
		}

		static void Processes(XmlElement r)
		{
			XmlElement list = Add(r, "processes");
			foreach (Proc p in Machine.Processes())
			{
				XmlElement e = Add(list, "process");
				Add(e, "name", p.Name);
				Add(e, "user", p.User);
				Add(e, "cputime", p.CpuTime);
				Add(e, "memUsage", p.RssKB + " KB");
				Add(e, "virtSize", p.VszKB + " KB");
				Add(e, "pid", p.Pid);
			}
		}

		/// <summary>pName, pID: ends the process when its name is the one given.</summary>
		static int KillProcess(Form f)
		{
			int pid;
			if (!int.TryParse(f["pID"], out pid)) return 400;
			Proc p = Machine.Processes().FirstOrDefault(x => x.Pid == pid);
			if (p == null || !string.Equals(p.Name, (f["pName"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return 404;
			return Machine.Kill(pid);
		}

		// ---- thresholds of memory and drives ----

		static string Threshold(XmlNode cfg, string severity) { return Text(cfg, "thresholds/threshold[severity='" + severity + "']/set"); }

		/// <summary>Sets the warning (severity 3) and critical (severity 4) thresholds of an alert_config.</summary>
		static int SetThresholds(XmlElement cfg, string warn, string crit)
		{
			if (cfg == null) return 404;
			if (warn == null && crit == null) return 400;
			foreach (string v in new[] { warn, crit })
				if (v != null && !(Num(v) >= 0 && Num(v) <= 100)) return 400;
			string[][] sets = { new[] { "3", warn }, new[] { "4", crit } };
			foreach (string[] s in sets)
			{
				if (s[1] == null) continue;
				XmlNode set = cfg.SelectSingleNode("thresholds/threshold[severity='" + s[0] + "']/set");
				if (set == null)
				{
					XmlElement t = Add(cfg["thresholds"] ?? Add(cfg, "thresholds"), "threshold");
					Add(t, "severity", s[0]);
					set = Add(t, "set");
					Add(t, "clear", 0);
					Add(t, "upIndicator", 0);
				}
				set.InnerText = s[1].Trim();
			}
			return 0;
		}

		/// <summary>The drive's alert_config: the one naming its mount, else the one for every
		/// instance ("*"), else the first.</summary>
		static XmlElement DriveConfig(string mount)
		{
			List<XmlElement> configs = Elements(P("/drives/usage/monitor"), ".//alert_config").ToList();
			return configs.FirstOrDefault(c => Elements(c, "instances/instance").Any(i => i.InnerText == mount))
				?? configs.FirstOrDefault(c => Elements(c, "instances/instance").Any(i => i.InnerText == "*"))
				?? configs.FirstOrDefault();
		}

		/// <summary>target=mount&amp;hiwarn=n&amp;hicrit=n, repeated for each drive.</summary>
		static int DriveThresholds(Form f)
		{
			var sets = new List<string[]>();
			foreach (var kv in f.Pairs)
			{
				string k = kv.Key.ToLowerInvariant();
				if (k == "target") sets.Add(new[] { kv.Value, null, null });
				else if (sets.Count > 0 && k == "hiwarn") sets[sets.Count - 1][1] = kv.Value;
				else if (sets.Count > 0 && k == "hicrit") sets[sets.Count - 1][2] = kv.Value;
			}
			if (sets.Count == 0) return 400;
			foreach (string[] s in sets)
			{
				int error = SetThresholds(DriveConfig(s[0]), s[1], s[2]);
				if (error != 0) return error;
			}
			return 0;
		}

		// ---- sensors ----

		/// <summary>2 normal, 3 warning, 4 critical from the reading against its thresholds; 0 when
		/// the sensor has no reading.</summary>
		static int SensorState(XmlNode s)
		{
			if (Text(s, "Unavailable") == "1") return 0;
			double v = Num(Text(s, "CurrentReading"));
			Func<string, bool, bool> past = (limit, upper) => { double l = Num(Text(s, limit, "x")); return !double.IsNaN(l) && (upper ? v > l : v < l); };
			if (past("UpperCritical", true) || past("LowerCritical", false)) return 4;
			if (past("UpperNonCritical", true) || past("LowerNonCritical", false) || past("NormalMax", true) || past("NormalMin", false)) return 3;
			return 2;
		}

		static string StateName(int state) { return state == 4 ? "Critical" : state == 3 ? "Warning" : state == 2 ? "OK" : "Unknown"; }

		static IEnumerable<XmlElement> SensorsOf(string page) { return Elements(P(page), ".//" + SensorPages[page]); }

		/// <summary>The sensors as the settings hold them, with CurrentState worked out, LastValue, and
		/// on each threshold ThresholdDelta, its change from the settings file's value.</summary>
		static void SensorPage(XmlElement r, string page)
		{
			CopyChildren(r, P(page));
			XmlElement orig = Orig.DocumentElement.SelectNodes("page").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("name") == page);
			foreach (XmlElement s in Elements(r, ".//" + SensorPages[page]))
			{
				Set(s, "CurrentState", StateName(SensorState(s)));
				if (s["LastValue"] == null) Add(s, "LastValue", Text(s, "CurrentReading"));
				XmlElement o = Find(orig, ".//" + SensorPages[page], "SensorID", Text(s, "SensorID"));
				foreach (string limit in Limits)
				{
					XmlElement t = s[limit];
					if (t == null) continue;
					double delta = Num(t.InnerText) - Num(Text(o, limit, t.InnerText));
					t.SetAttribute("ThresholdDelta", (double.IsNaN(delta) ? 0 : delta).ToString("0.00", Inv));
				}
			}
		}

		/// <summary>sensorid=id and one or more thresholds (names as in the document, any case).</summary>
		static int SensorPost(string page, Form f)
		{
			XmlElement s = Find(P(page), ".//" + SensorPages[page], "SensorID", f["sensorid"]);
			if (f["sensorid"] == null) return 400;
			if (s == null) return 404;
			var sets = f.Pairs.Select(kv => new { Limit = Limits.FirstOrDefault(l => l.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)), kv.Value }).Where(x => x.Limit != null).ToList();
			if (sets.Count == 0 || sets.Any(x => double.IsNaN(Num(x.Value)))) return 400;
			foreach (var x in sets) Set(s, x.Limit, x.Value.Trim());
			return 0;
		}

		/// <summary>Two tables: discrete sensors (name, type, state) and numeric ones (name, type,
		/// state, value, unit code 1 = degrees C, 2 = RPM, 3 = millivolts).</summary>
		static void Sensors(XmlElement r)
		{
			XmlElement discrete = Add(r, "table"), numeric = Add(r, "table");
			foreach (XmlElement c in Elements(P("/chassis"), ".//ChassisIntrusion"))
				Row(discrete, Text(c, "SensorName", "Chassis Intrusion"), "Intrusion", Text(c, "CurrentState"));
			foreach (XmlElement p in Elements(P("/PowerSupplies"), ".//PowerSupply"))
				Row(discrete, p.GetAttribute("Name"), p.GetAttribute("Type"), string.Join(", ", Elements(p, "EventInfo").Select(e => e.InnerText)));
			string[] pages = { "/temperatures", "/fans", "/voltages" };
			for (int i = 0; i < pages.Length; i++)
				foreach (XmlElement s in SensorsOf(pages[i]).Where(x => Text(x, "Unavailable") != "1"))
					Row(numeric, Text(s, "SensorName", Text(s, "Description")), SensorPages[pages[i]], StateName(SensorState(s)), Text(s, "CurrentReading"), i + 1);
		}

		static void Row(XmlElement table, params object[] cells)
		{
			XmlElement tr = Add(table, "tr");
			foreach (object c in cells) Add(tr, "td", c);
		}

		// ---- health and alerts ----

		/// <summary>The state of each health button (2 normal, 3 warning, 4 critical) from this
		/// machine's load and usage against the thresholds and from the sensors; a state that rises
		/// to warning or critical goes into the alert log.</summary>
		static void Health(XmlElement r)
		{
			WaitReady();
			var states = new List<Tuple<string, int, string>>();
			XmlElement h = S("health");
			double cpu = Sampler.Cpu.Length > 0 ? Sampler.Cpu[0] : 0;
			states.Add(Tuple.Create("cpu", Level(cpu, Num(Text(h, "cpu/@warn")), Num(Text(h, "cpu/@crit"))), string.Format(Inv, "CPU load {0:0}%", cpu)));

			Dictionary<string, long> m = Machine.MemInfo();
			long total = Machine.Get(m, "MemTotal") + Machine.Get(m, "SwapTotal");
			int used = Pct(total - Machine.Get(m, "MemAvailable") - Machine.Get(m, "SwapFree"), total);
			XmlElement mc = Elements(P("/vmemory/monitor"), ".//alert_config").FirstOrDefault();
			states.Add(Tuple.Create("memory", Level(used, Num(Threshold(mc, "3")), Num(Threshold(mc, "4"))), string.Format(Inv, "Virtual memory {0}% used", used)));

			Tuple<string, int, string> storage = Tuple.Create("storage", 2, "Drives within their thresholds");
			foreach (Mount d in Machine.Mounts(false))
			{
				XmlElement dc = DriveConfig(d.Dir);
				int pct = 100 - Pct(d.Avail, d.Size), level = Level(pct, Num(Threshold(dc, "3")), Num(Threshold(dc, "4")));
				if (d.Size > 0 && level > storage.Item2) storage = Tuple.Create("storage", level, string.Format(Inv, "Drive {0} {1}% used", d.Dir, pct));
			}
			states.Add(storage);
			states.Add(WorstSensor("cooling", "/fans", "/temperatures"));
			states.Add(WorstSensor("power", "/voltages", "/current"));

			Tuple<string, int, string> chassis = Tuple.Create("chassis", 2, "Chassis closed");
			foreach (XmlElement c in Elements(P("/chassis"), ".//ChassisIntrusion"))
			{
				string st = Text(c, "CurrentState");
				int level = st == "OK" ? 2 : st == "Critical" || st == "Fatal" ? 4 : 3;
				if (level > chassis.Item2) chassis = Tuple.Create("chassis", level, Text(c, "SensorName", "Chassis intrusion") + ": " + st);
			}
			states.Add(chassis);
			bool up = Machine.NetDev().Any(n => n[0] != "lo" && Machine.NetUp(n[0]));
			states.Add(Tuple.Create("network", up ? 2 : 4, up ? "Network connected" : "No network interface up"));

			XmlElement info = Add(r, "health_info");
			Add(Add(info, "health"), "current", states.Max(s => s.Item2));
			XmlElement asserts = Add(info, "asserts");
			foreach (var s in states)
			{
				string button = "internal.monitoring.button." + s.Item1;
				XmlElement a = Add(asserts, "assert", s.Item3);
				a.SetAttribute("id", s.Item1);
				a.SetAttribute("state", s.Item2.ToString(Inv));
				a.SetAttribute("button", button);
				int before;
				LastHealth.TryGetValue(s.Item1, out before);
				if (s.Item2 >= 3 && s.Item2 > before) AddAlert(s.Item3, s.Item2, StateName(s.Item2) + ": " + s.Item3, button);
				LastHealth[s.Item1] = s.Item2;
			}
		}

		static int Level(double v, double warn, double crit)
		{
			if (crit > 0 && v >= crit) return 4;
			return warn > 0 && v >= warn ? 3 : 2;
		}

		static Tuple<string, int, string> WorstSensor(string id, params string[] pages)
		{
			var worst = Tuple.Create(id, 2, "Sensors normal");
			foreach (string page in pages)
				foreach (XmlElement s in SensorsOf(page))
				{
					int st = SensorState(s);
					if (st > worst.Item2) worst = Tuple.Create(id, st, Text(s, "SensorName", Text(s, "Description")) + " " + StateName(st).ToLowerInvariant() + " (" + Text(s, "CurrentReading") + " " + Text(s, "Units") + ")");
				}
			return worst;
		}

		static void AddAlert(string name, int state, string render, string button)
		{
			XmlElement alerts = S("alerts"), a = Add(alerts, "alert");
			Add(a, "alert_name", name);
			Add(a, "alert_state", state);
			Add(a, "alert_localTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv));
			Add(a, "alert_render", render);
			Add(a, "button", button);
			while (alerts.ChildNodes.Count > 500) alerts.RemoveChild(alerts.FirstChild);
		}

		/// <summary>Newest first; index (from 1) and count page the list; button keeps the alerts of
		/// that health button and those of none (test alerts).</summary>
		static void AlertLog(XmlElement r, Form q)
		{
			string button = q["button"] ?? "";
			List<XmlElement> all = Elements(S("alerts"), "alert").Reverse().Where(a =>
			{
				string b = Text(a, "button");
				return button == "" || b == "" || b.Contains(button) || button.Contains(b);
			}).ToList();
			int index, count;
			if (!int.TryParse(q["index"], out index) || index < 1) index = 1;
			if (!int.TryParse(q["count"], out count) || count < 0) count = all.Count;
			XmlElement list = Add(r, "alerts");
			list.SetAttribute("total", all.Count.ToString(Inv));
			foreach (XmlElement a in all.Skip(index - 1).Take(count)) list.AppendChild(r.OwnerDocument.ImportNode(a, true));
		}

		/// <summary>args = the alert command line: [-r -q -n] -s state -p"name=value"... alertId "instance".</summary>
		static int RemoteAlert(Form f)
		{
			var tokens = new List<string>();
			var cur = new System.Text.StringBuilder();
			bool quoted = false, any = false;
			foreach (char c in (f["args"] ?? "") + " ")
			{
				if (c == '"') { quoted = !quoted; any = true; }
				else if (char.IsWhiteSpace(c) && !quoted) { if (any) tokens.Add(cur.ToString()); cur.Clear(); any = false; }
				else { cur.Append(c); any = true; }
			}
			string state = "0";
			var pairs = new List<string>();
			var bare = new List<string>();
			for (int i = 0; i < tokens.Count; i++)
			{
				string t = tokens[i];
				if (t == "-s" && i + 1 < tokens.Count) state = tokens[++i];
				else if (t.StartsWith("-p")) pairs.Add(t.Length > 2 ? t.Substring(2) : i + 1 < tokens.Count ? tokens[++i] : "");
				else if (!t.StartsWith("-")) bare.Add(t);
			}
			if (bare.Count == 0) return 400;
			int st;
			int.TryParse(state, out st);
			string instance = bare.Count > 1 ? bare[1] : "";
			AddAlert(bare[0], st, bare[0] + (instance == "" ? "" : " (" + instance + ")") + ": " + string.Join(", ", pairs), "");
			LogToCore(bare[0], st, instance, pairs);
			return 0;
		}

		/// <summary>The alert reaches the core, whose alert service logs it: an AlertLog row with its
		/// AlertParameters for each device whose agent this is (127.0.0.1 and this port), in the core
		/// database of the registry's connection string (none set up: not logged).</summary>
		static void LogToCore(string alertId, int state, string instance, List<string> pairs)
		{
			string cs = CyviViaDatabase.CurrentConnectionString;
			if (string.IsNullOrEmpty(cs)) return;
			using (CyviViaDatabase db = CyviViaDatabase.NewOpen(cs))
				foreach (DataRow d in db.ExecuteDataTableP("SELECT s.Computer_Idn FROM LDSystemManager s JOIN TCP t ON t.Computer_Idn = s.Computer_Idn " +
					"WHERE s.Installed = '1' AND s.Port = ? AND t.Address = '127.0.0.1'", Port).Rows)
				{
					int id = db.ExecuteInsert("AlertLog", new[] { "AlertId", "GMTTime", "State", "EffectiveState", "Instance", "HostName", "RemoteAddr", "Computer_Idn" },
						alertId, DateTime.UtcNow, state, state, instance, Dns.GetHostName(), "127.0.0.1", d["Computer_Idn"]);
					foreach (string p in pairs)
					{
						int eq = p.IndexOf('=');
						db.ExecuteInsert("AlertParameters", new[] { "AlertLog_Idn", "ParamName", "ParamValue" }, id, eq < 0 ? p : p.Substring(0, eq), eq < 0 ? "" : p.Substring(eq + 1));
					}
				}
		}

		// ---- services, chassis, logs, card ----

		/// <summary>name, command=start|stop|restart.</summary>
		static int ServiceCommand(Form f)
		{
			XmlElement s = Find(P("/services"), ".//service", "name", f["name"]) ?? Find(P("/services"), ".//service", "displayName", f["name"]);
			string cmd = (f["command"] ?? "").ToLowerInvariant();
			if (s == null) return 404;
			if (cmd != "start" && cmd != "stop" && cmd != "restart") return 400;
			// Only the service's entry in the settings changes; no service on this machine is
			// started or stopped, and restart leaves the same running state as start.
			Set(s, "status", cmd == "stop" ? "stopped" : "running");
			Set(s, "started", cmd == "stop" ? "False" : "True");
			return 0;
		}

		/// <summary>COMMAND=RESET&amp;TARGET=sensor id: acknowledges an intrusion.</summary>
		static int ChassisReset(Form f)
		{
			if (!string.Equals(f["COMMAND"], "RESET", StringComparison.OrdinalIgnoreCase)) return 400;
			XmlElement c = Find(P("/chassis"), ".//ChassisIntrusion", "SensorID", f["TARGET"]);
			if (c == null) return 404;
			Set(c, "CurrentState", "OK");
			return 0;
		}

		/// <summary>cmd=on|off turns the identify light on or off; mesw=n lights it for n seconds.</summary>
		static int ChassisIdentify(Form f)
		{
			XmlNode state = P("/chassisIdentify") == null ? null : P("/chassisIdentify").SelectSingleNode(".//ChassisIdentify/ChassisState");
			string cmd = f["cmd"];
			int secs = 0;
			if (state == null) return 404;
			if (cmd != "on" && cmd != "off" && !int.TryParse(f["mesw"], out secs)) return 400;
			int turn = ++identifyTurn;
			// No light is driven: only ChassisState in the settings turns on or off, and for mesw
			// a timer sets it back to off.
			state.InnerText = cmd ?? "on";
			if (cmd == null)
				identifyTimer = new Timer(_ => { lock (Gate) if (turn == identifyTurn) state.InnerText = "off"; }, null, secs * 1000, Timeout.Infinite);
			return 0;
		}

		static XmlElement Log(string name) { return Elements(S("logs"), "log").FirstOrDefault(l => l.GetAttribute("name") == name); }

		static void LogList(XmlElement r)
		{
			XmlElement list = Add(r, "logs");
			foreach (XmlElement l in Elements(S("logs"), "log"))
				Add(list, "log", l.GetAttribute("name")).SetAttribute("records", l.SelectNodes("entry").Count.ToString(Inv));
		}

		/// <summary>log=name&amp;begin=n&amp;end=m (1-based, inclusive; an end below begin reads to the end).</summary>
		static void LogEntries(XmlElement r, Form q)
		{
			XmlElement log = Log(q["log"]);
			if (log == null) throw new Missing();
			List<XmlElement> entries = Elements(log, "entry").ToList();
			int begin, end;
			if (!int.TryParse(q["begin"], out begin) || begin < 1) begin = 1;
			if (!int.TryParse(q["end"], out end) || end < begin) end = entries.Count;
			XmlElement list = Add(r, "entries");
			list.SetAttribute("log", log.GetAttribute("name"));
			list.SetAttribute("records", entries.Count.ToString(Inv));
			foreach (XmlElement e in entries.Skip(begin - 1).Take(end - begin + 1)) list.AppendChild(r.OwnerDocument.ImportNode(e, true));
		}

		/// <summary>cmd=clear&amp;target=log name.</summary>
		static int ClearLog(Form f)
		{
			if (f["cmd"] != "clear") return 400;
			XmlElement log = Log(f["target"]);
			return log == null ? 404 : Remove(Elements(log, "entry"));
		}

		static void BiosData(XmlElement r)
		{
			if (S("bios").GetAttribute("supported") == "0") Add(r, "Error").SetAttribute("id", "1");
			else CopyChildren(Add(r, "EventLog"), S("bios")["EventLog"]);
		}

		static int ClearBiosLog(Form f)
		{
			if (f["cmd"] != "clear") return 400;
			if (S("bios").GetAttribute("supported") == "0") return 501;
			return Remove(Elements(S("bios"), "EventLog/Entry"));
		}

		/// <summary>action=add (user, password), change (index, password, user), delete (index).
		/// Passwords are kept but never shown.</summary>
		static int CardUser(Form f)
		{
			XmlElement page = P("/DRAC/users");
			if (page == null) return 404;
			List<XmlElement> users = Elements(page, ".//RAC_users").ToList();
			string user = f["user"], index = f["index"];
			XmlElement u = users.FirstOrDefault(x => x.GetAttribute("index") == index);
			switch (f["action"])
			{
				case "add":
					if (string.IsNullOrEmpty(user)) return 400;
					if (users.Any(x => Text(x, "username") == user)) return 409;
					if (users.Count >= 16) return 413;
					index = (users.Select(x => (int)Machine.Long(x.GetAttribute("index"))).DefaultIfEmpty(0).Max() + 1).ToString(Inv);
					XmlElement e = Add(users.Count > 0 ? users[0].ParentNode : page, "RAC_users");
					e.SetAttribute("index", index);
					Add(e, "username", user);
					Passwords[index] = f["password"] ?? "";
					return 0;
				case "change":
					if (u == null) return 404;
					if (!string.IsNullOrEmpty(user)) Set(u, "username", user);
					if (f["password"] != null) Passwords[index] = f["password"];
					return 0;
				case "delete":
					if (u == null) return 404;
					u.ParentNode.RemoveChild(u);
					Passwords.Remove(index);
					return 0;
			}
			return 400;
		}

		// ---- RAID ----

		/// <summary>Controllers, then arrays (or with view=physical enclosures), then their disks.
		/// Node types: 1 array, 2 controller, 3 enclosure, 4 disk.</summary>
		static void RaidTree(XmlElement r, bool physical)
		{
			XmlElement tree = Add(r, "storageTree"), raid = S("raid");
			foreach (XmlElement c in Elements(raid, "controller"))
			{
				string cid = Text(c, "id");
				XmlElement cn = TreeNode(tree, c, 2);
				Set(cn, "controllerId", cid);
				foreach (XmlElement g in Elements(raid, physical ? "enclosure" : "array").Where(x => Text(x, "controllerId") == cid))
				{
					XmlElement gn = TreeNode(cn, g, physical ? 3 : 1);
					foreach (XmlElement d in Elements(raid, "disk").Where(x => Text(x, "controllerId") == cid && Text(x, physical ? "enclosureId" : "arrayId") == Text(g, "id")))
						TreeNode(gn, d, 4);
				}
			}
		}

		static XmlElement TreeNode(XmlElement parent, XmlElement item, int type)
		{
			XmlElement n = Add(parent, "node");
			Add(n, "name", Text(item, "Name"));
			Add(n, "id", Text(item, "id"));
			Add(n, "type", type);
			Add(n, "status", Text(item, "Status"));
			Add(n, "state", Text(item, "State"));
			foreach (string k in new[] { "controllerId", "channelId", "enclosureId" })
				if (item[k] != null) Add(n, k, Text(item, k));
			return n;
		}

		/// <summary>The RAID items whose fields match the query ("param:field" pairs; an empty or
		/// missing param matches all); none gives 404.</summary>
		static void RaidItems(XmlElement r, string wrap, string item, Form q, params string[] map)
		{
			XmlElement list = Add(r, wrap);
			foreach (XmlElement e in Elements(S("raid"), item))
				if (map.All(m => string.IsNullOrEmpty(q[m.Split(':')[0]]) || Text(e, m.Split(':')[1]) == q[m.Split(':')[0]]))
					list.AppendChild(r.OwnerDocument.ImportNode(e, true));
			if (!list.HasChildNodes) throw new Missing();
		}

		// ---- performance counters ----

		static List<string> Instances(string kind)
		{
			var list = new List<string>();
			if (kind == "cpu") { list.Add("_Total"); list.AddRange(Enumerable.Range(0, Math.Max(0, Sampler.Cpu.Length - 1)).Select(i => i.ToString(Inv))); }
			else if (kind == "net") { list.Add("_Total"); list.AddRange(Machine.NetDev().Select(n => n[0])); }
			return list;
		}

		static void NameOf(XmlElement parent, string s)
		{
			XmlElement n = Add(parent, "name");
			Add(n, "string", s);
			Add(n, "localstring", s);
		}

		/// <summary>The objects, their instances on this machine and their counters.</summary>
		static void CounterCatalogue(XmlElement r)
		{
			WaitReady();
			XmlElement service = Add(Add(r, "performance-counters"), "service");
			service.SetAttribute("name", "ldpfcntrs");
			foreach (XmlElement o in Elements(S("pfcounters"), "object"))
			{
				XmlElement oe = Add(service, "object");
				NameOf(oe, o.GetAttribute("name"));
				List<string> instances = Instances(o.GetAttribute("instances"));
				if (instances.Count > 0)
				{
					XmlElement ie = Add(oe, "instances");
					foreach (string i in instances) Add(ie, "name", i);
				}
				foreach (XmlElement c in Elements(o, "counter")) NameOf(Add(oe, "counter"), c.GetAttribute("name"));
			}
		}

		/// <summary>target=Object(Instance(Counter [intervalSeconds, historyDays, loThreshold,
		/// hiThreshold]) adds or changes a monitored counter; action=delete|acknowledge with one or more
		/// keyword= removes it or clears its alerts.</summary>
		static int CounterPost(Form f)
		{
			XmlElement active = S("pfcounters")["active"] ?? Add(S("pfcounters"), "active");
			if (f["target"] != null)
			{
				string[] t = f["target"].Split('(');
				XmlElement o = t.Length != 3 ? null : Elements(S("pfcounters"), "object").FirstOrDefault(x => x.GetAttribute("name") == t[0]);
				if (t.Length != 3) return 400;
				List<string> instances = o == null ? null : Instances(o.GetAttribute("instances"));
				if (o == null || !Elements(o, "counter").Any(c => c.GetAttribute("name") == t[2]) || (instances.Count > 0 ? !instances.Contains(t[1]) : t[1] != "")) return 404;
				string[] fields = { "intervalSeconds", "historyDays", "loThreshold", "hiThreshold" };
				if (fields.Any(k => f[k] != null && f[k].Trim() != "" && double.IsNaN(Num(f[k])))) return 400;
				string keyword = t[0] + (t[1] == "" ? "" : "(" + t[1] + ")") + "\\" + t[2];
				XmlElement e = Find(active, "counter", "keyword", keyword);
				if (e == null)
				{
					e = Add(active, "counter");
					Add(e, "keyword", keyword);
					Add(e, "description", keyword);
					Add(e, "intervalSeconds", 5);
					Add(e, "historyDays", 86400);
					Add(e, "alertCount", 0);
					Add(e, "loThreshold", "");
					Add(e, "hiThreshold", "");
					Add(e, "health", 2);
				}
				foreach (string k in fields)
					if (f[k] != null) Set(e, k, f[k].Trim());
				return 0;
			}
			string action = (f["action"] ?? "").ToLowerInvariant();
			List<XmlElement> counters = f.All("keyword").Select(k => Find(active, "counter", "keyword", k)).ToList();
			if (counters.Count == 0 || (action != "delete" && action != "acknowledge")) return 400;
			if (counters.Contains(null)) return 404;
			foreach (XmlElement c in counters)
			{
				if (action == "delete")
				{
					active.RemoveChild(c);
					History.Remove(Text(c, "keyword"));
				}
				else
				{
					Set(c, "alertCount", 0);
					Set(c, "health", 2);
				}
			}
			return 0;
		}

		/// <summary>The value of a counter keyword ("Object(Instance)\Counter" or "Object\Counter")
		/// from this machine, by the source its settings name.</summary>
		static double Metric(string keyword)
		{
			int slash = keyword.LastIndexOf('\\');
			if (slash < 0) return double.NaN;
			string obj = keyword.Substring(0, slash), counter = keyword.Substring(slash + 1), inst = "";
			int p = obj.IndexOf('(');
			if (p >= 0 && obj.EndsWith(")")) { inst = obj.Substring(p + 1, obj.Length - p - 2); obj = obj.Substring(0, p); }
			XmlElement o = Elements(S("pfcounters"), "object").FirstOrDefault(x => x.GetAttribute("name") == obj);
			XmlElement c = Elements(o, "counter").FirstOrDefault(x => x.GetAttribute("name") == counter);
			if (c == null) return double.NaN;
			double[] rate;
			switch (c.GetAttribute("source"))
			{
				case "cpu":
					int i = inst == "" || inst == "_Total" ? 0 : (int)Machine.Long(inst) + 1;
					return i < Sampler.Cpu.Length ? Sampler.Cpu[i] : double.NaN;
				case "memfree":
					return Machine.Get(Machine.MemInfo(), "MemAvailable");
				case "memused":
					Dictionary<string, long> m = Machine.MemInfo();
					return Pct(Machine.Get(m, "MemTotal") - Machine.Get(m, "MemAvailable"), Machine.Get(m, "MemTotal"));
				case "netrx":
				case "nettx":
					return Sampler.NetRate.TryGetValue(inst == "" ? "_Total" : inst, out rate) ? rate[c.GetAttribute("source") == "netrx" ? 0 : 1] : double.NaN;
				case "procs":
					return Directory.GetDirectories("/proc").Count(d => Machine.Long(Path.GetFileName(d)) > 0);
				case "load":
					return Machine.LoadAverage();
			}
			return double.NaN;
		}

		/// <summary>Each second (from the sampler): samples the monitored counters whose interval has
		/// passed, keeps their history and counts the samples outside their thresholds.</summary>
		static void SampleCounters()
		{
			lock (Gate)
			{
				DateTime now = DateTime.UtcNow;
				long ms = (long)(now - new DateTime(1970, 1, 1)).TotalMilliseconds;
				foreach (XmlElement c in Elements(S("pfcounters")["active"], "counter"))
				{
					string keyword = Text(c, "keyword");
					double interval = Math.Max(1, Num(Text(c, "intervalSeconds", "5"))), keep = Num(Text(c, "historyDays", "86400"));
					DateTime last;
					if (LastSample.TryGetValue(keyword, out last) && (now - last).TotalSeconds < interval - 0.5) continue;
					double v = Metric(keyword);
					if (double.IsNaN(v)) continue;
					LastSample[keyword] = now;
					List<KeyValuePair<long, double>> h;
					if (!History.TryGetValue(keyword, out h)) History[keyword] = h = new List<KeyValuePair<long, double>>();
					h.Add(new KeyValuePair<long, double>(ms, v));
					h.RemoveAll(x => x.Key < ms - (double.IsNaN(keep) ? 86400 : keep) * 1000);
					if (h.Count > 1000) h.RemoveRange(0, h.Count - 1000);
					double lo = Num(Text(c, "loThreshold")), hi = Num(Text(c, "hiThreshold"));
					bool outside = v < lo || v > hi;
					if (outside) Set(c, "alertCount", Machine.Long(Text(c, "alertCount")) + 1);
					Set(c, "health", outside ? 4 : 2);
				}
			}
		}

		/// <summary>The counter name as the console puts it in a PERFCGI.exe query.</summary>
		static string CgiName(string keyword)
		{
			var sb = new System.Text.StringBuilder();
			foreach (char c in keyword)
				sb.Append(":/<>|*?\"\\".IndexOf(c) >= 0 ? "_" : c == '#' ? "|||" : c.ToString());
			return sb.ToString();
		}

		/// <summary>counter=name&amp;interval=0 gives the value now, another interval the kept
		/// history: "name=value,epoch-ms" pairs joined by &amp;.</summary>
		static string PerfCgi(Form q, out int status)
		{
			string name = q["counter"] ?? "";
			lock (Gate)
			{
				XmlElement c = Elements(S("pfcounters")["active"], "counter").FirstOrDefault(x => CgiName(Text(x, "keyword")) == name);
				status = c == null ? 404 : 200;
				if (c == null) return "";
				string keyword = Text(c, "keyword");
				List<KeyValuePair<long, double>> h;
				if (q["interval"] != "0" && History.TryGetValue(keyword, out h) && h.Count > 0)
					return string.Join("&", h.Select(x => name + "=" + Math.Round(x.Value, 2).ToString(Inv) + "," + x.Key));
				long ms = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
				return name + "=" + Math.Round(Metric(keyword), 2).ToString(Inv) + "," + ms;
			}
		}
	}
}

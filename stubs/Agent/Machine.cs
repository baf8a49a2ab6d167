// Part of the agent stand-in (see Agent.cs): this machine's own figures, read from /proc and /sys
// at each request, and a one-second sampler for the CPU load, network rates and the performance
// counters being monitored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CyviVia.AgentStandIn
{
	class Mount { public string Device, Dir, Type, Options; public long Size, Used, Avail; }
	class Proc { public int Pid; public string Name, User, CpuTime; public long RssKB, VszKB; }

	static class Machine
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		[DllImport("libc", SetLastError = true)] static extern int statvfs(string path, [Out] ulong[] buf);
		[DllImport("libc", SetLastError = true)] static extern long readlink(string path, byte[] buf, long size);
		[DllImport("libc", SetLastError = true)] static extern int kill(int pid, int sig);

		public static string Read(string path)
		{
			try { return File.ReadAllText(path); } catch (Exception) { return null; }
		}

		public static long Long(string s)
		{
			long v;
			return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out v) ? v : 0;
		}

		/// <summary>One dictionary per logical processor of /proc/cpuinfo.</summary>
		public static List<Dictionary<string, string>> CpuInfo()
		{
			var cpus = new List<Dictionary<string, string>>();
			foreach (string block in (Read("/proc/cpuinfo") ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				var d = new Dictionary<string, string>();
				foreach (string line in block.Split('\n'))
				{
					int i = line.IndexOf(':');
					if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
				}
				if (d.ContainsKey("processor")) cpus.Add(d);
			}
			return cpus;
		}

		/// <summary>/proc/meminfo in bytes.</summary>
		public static Dictionary<string, long> MemInfo()
		{
			var m = new Dictionary<string, long>();
			foreach (string line in (Read("/proc/meminfo") ?? "").Split('\n'))
			{
				int i = line.IndexOf(':');
				if (i > 0) m[line.Substring(0, i)] = Long(line.Substring(i + 1).Replace("kB", "")) * 1024;
			}
			if (!m.ContainsKey("MemAvailable")) m["MemAvailable"] = Get(m, "MemFree") + Get(m, "Cached") + Get(m, "Buffers");
			return m;
		}

		public static long Get(Dictionary<string, long> m, string k) { long v; return m.TryGetValue(k, out v) ? v : 0; }

		static readonly string[] NetworkTypes = { "nfs", "nfs4", "cifs", "smb3", "smbfs", "fuse.sshfs", "afs", "ceph", "glusterfs", "9p" };

		/// <summary>Mounted file systems: local ones (a /dev device other than a loop, or the root) or
		/// network ones, with their usage from statvfs.</summary>
		public static List<Mount> Mounts(bool network)
		{
			var list = new List<Mount>();
			foreach (string line in (Read("/proc/mounts") ?? "").Split('\n'))
			{
				string[] f = line.Split(' ');
				if (f.Length < 3) continue;
				var m = new Mount { Device = Unoct(f[0]), Dir = Unoct(f[1]), Type = f[2], Options = f.Length > 3 ? f[3] : "" };
				bool isNet = NetworkTypes.Contains(m.Type);
				bool isLocal = (m.Device.StartsWith("/dev/") && !m.Device.StartsWith("/dev/loop")) || m.Dir == "/";
				if ((network ? !isNet : (isNet || !isLocal)) || list.Any(x => x.Dir == m.Dir)) continue;
				var b = new ulong[16];
				if (statvfs(m.Dir, b) == 0)
				{
					long frsize = (long)(b[1] != 0 ? b[1] : b[0]);
					m.Size = (long)b[2] * frsize;
					m.Used = ((long)b[2] - (long)b[3]) * frsize;
					m.Avail = (long)b[4] * frsize;
				}
				list.Add(m);
			}
			return list;
		}

		static string Unoct(string s) { return s.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\134", "\\"); }

		/// <summary>Block devices of /sys/block that are disks (no loop, ram or device-mapper):
		/// name, model, size in bytes, interface.</summary>
		public static List<string[]> Disks()
		{
			var list = new List<string[]>();
			if (!Directory.Exists("/sys/block")) return list;
			foreach (string dir in Directory.GetFileSystemEntries("/sys/block").OrderBy(x => x))
			{
				string name = Path.GetFileName(dir);
				if (name.StartsWith("loop") || name.StartsWith("ram") || name.StartsWith("zram") || name.StartsWith("dm-")) continue;
				string model = ((Read(dir + "/device/vendor") ?? "").Trim() + " " + (Read(dir + "/device/model") ?? "").Trim()).Trim();
				var buf = new byte[1024];
				long n = readlink(dir, buf, buf.Length);
				string link = n > 0 ? Encoding.UTF8.GetString(buf, 0, (int)n) : "";
				string bus = link.Contains("/usb") ? "USB" : link.Contains("nvme") ? "NVMe" : link.Contains("virtio") ? "Virtio" : link.Contains("/ata") ? "ATA" : "SCSI";
				list.Add(new[] { name, model == "" ? name : model, (Long(Read(dir + "/size")) * 512).ToString(Inv), bus });
			}
			return list;
		}

		/// <summary>/proc/net/dev: name, bytes/packets/errors received, bytes/packets/errors sent.</summary>
		public static List<string[]> NetDev()
		{
			var list = new List<string[]>();
			foreach (string line in (Read("/proc/net/dev") ?? "").Split('\n').Skip(2))
			{
				int i = line.IndexOf(':');
				if (i < 0) continue;
				string[] f = line.Substring(i + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length >= 11) list.Add(new[] { line.Substring(0, i).Trim(), f[0], f[1], f[2], f[8], f[9], f[10] });
			}
			return list;
		}

		/// <summary>Running processes. A zombie (state Z) has ended and waits only for its parent to
		/// collect it, so it is not listed.</summary>
		public static List<Proc> Processes()
		{
			var users = new Dictionary<string, string>();
			foreach (string line in (Read("/etc/passwd") ?? "").Split('\n'))
			{
				string[] f = line.Split(':');
				if (f.Length > 2 && !users.ContainsKey(f[2])) users[f[2]] = f[0];
			}
			var list = new List<Proc>();
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				int pid;
				if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
				string stat = Read(dir + "/stat"), status = Read(dir + "/status");
				if (stat == null || status == null) continue;
				int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
				string[] f = stat.Substring(close + 2).Split(' ');
				if (f[0] == "Z") continue;
				var p = new Proc { Pid = pid, Name = stat.Substring(open + 1, close - open - 1) };
				long secs = (Long(f[11]) + Long(f[12])) / 100;
				p.CpuTime = string.Format(Inv, "{0}:{1:00}:{2:00}", secs / 3600, secs / 60 % 60, secs % 60);
				foreach (string line in status.Split('\n'))
				{
					string[] kv = line.Split(new[] { ':' }, 2);
					if (kv.Length < 2) continue;
					string v = kv[1].Trim();
					if (kv[0] == "Uid") { string uid = v.Split('\t')[0]; p.User = users.ContainsKey(uid) ? users[uid] : uid; }
					else if (kv[0] == "VmRSS") p.RssKB = Long(v.Replace("kB", ""));
					else if (kv[0] == "VmSize") p.VszKB = Long(v.Replace("kB", ""));
				}
				list.Add(p);
			}
			return list;
		}

		/// <summary>Ends a process at once (SIGKILL). 0, or 404 when there is no such process, 403 when
		/// this user may not end it.</summary>
		public static int Kill(int pid)
		{
			if (kill(pid, 9) == 0) return 0;
			return Marshal.GetLastWin32Error() == 1 ? 403 : 404;
		}

		public static double LoadAverage()
		{
			double v;
			double.TryParse((Read("/proc/loadavg") ?? "0").Split(' ')[0], NumberStyles.Float, Inv, out v);
			return v;
		}

		public static string NetSpeed(string nic)
		{
			long mbps = Long(Read("/sys/class/net/" + nic + "/speed"));
			return mbps > 0 ? (mbps * 1000000).ToString(Inv) : "";
		}

		public static bool NetUp(string nic) { return (Read("/sys/class/net/" + nic + "/operstate") ?? "").Trim() == "up"; }
	}

	/// <summary>Samples /proc once a second: CPU load per processor (index 0 = all), bytes per second
	/// per network interface ("_Total" = all), and calls the tick hook (the performance counters).</summary>
	static class Sampler
	{
		public static volatile bool Ready;
		public static double[] Cpu = new double[0];
		public static Dictionary<string, double[]> NetRate = new Dictionary<string, double[]>();
		public static Action Tick;

		static long[][] lastCpu;
		static Dictionary<string, long[]> lastNet;
		static DateTime lastTime;

		public static void Start()
		{
			new Thread(() =>
			{
				while (true)
				{
					try { Sample(); Ready = Cpu.Length > 0; if (Tick != null) Tick(); }
					catch (Exception e) { Console.Error.WriteLine("sampler: " + e.Message); }
					Thread.Sleep(1000);
				}
			}) { IsBackground = true }.Start();
		}

		static void Sample()
		{
			DateTime now = DateTime.UtcNow;
			var cpu = (Machine.Read("/proc/stat") ?? "").Split('\n').Where(l => l.StartsWith("cpu"))
				.Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(Machine.Long).ToArray())
				.Select(v => new[] { v.Sum(), v[3] + (v.Length > 4 ? v[4] : 0) }).ToArray();
			var net = Machine.NetDev().ToDictionary(n => n[0], n => new[] { Machine.Long(n[1]), Machine.Long(n[4]) });
			net["_Total"] = new[] { net.Values.Sum(v => v[0]), net.Values.Sum(v => v[1]) };
			if (lastCpu != null && lastCpu.Length == cpu.Length)
			{
				var load = new double[cpu.Length];
				for (int i = 0; i < cpu.Length; i++)
				{
					long total = cpu[i][0] - lastCpu[i][0], idle = cpu[i][1] - lastCpu[i][1];
					load[i] = total > 0 ? Math.Round(100.0 * (total - idle) / total, 1) : 0;
				}
				double secs = (now - lastTime).TotalSeconds;
				var rates = new Dictionary<string, double[]>();
				foreach (var kv in net)
					if (lastNet.ContainsKey(kv.Key))
						rates[kv.Key] = new[] { Math.Round((kv.Value[0] - lastNet[kv.Key][0]) / secs), Math.Round((kv.Value[1] - lastNet[kv.Key][1]) / secs) };
				Cpu = load;
				NetRate = rates;
			}
			lastCpu = cpu;
			lastNet = net;
			lastTime = now;
		}
	}
}

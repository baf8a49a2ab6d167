// Stand-in for the core's alerting service client (CyviVia.Core.Alerting). A raised alert is
// written, one line each, to alerts.log in the run folder (CYVIVIA_RUN, else the temp folder):
// its id, level, whether it is a core alert, its pairs and its overrides. Nothing else receives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyviVia.Core.Alerting
{
    public class Alerts
    {
        readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
        readonly Dictionary<string, string> overrides = new Dictionary<string, string>();

        public Alerts(string alertId)
        {
            AlertId = alertId;
        }

        public string AlertId { get; private set; }
        public int AlertLevel { get; set; }
        public bool IsCoreAlert { get; set; }

        public void AddPair(string name, string value)
        {
            pairs.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddOverride(string name, string value)
        {
            overrides[name] = value;
        }

        public void RaiseAlert()
        {
            string folder = Environment.GetEnvironmentVariable("CYVIVIA_RUN");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Path.GetTempPath();
            string line = string.Format("{0:u}\t{1}\tlevel={2}\tcore={3}\t{4}\t{5}", DateTime.UtcNow, AlertId, AlertLevel, IsCoreAlert,
                string.Join(";", pairs.Select(p => p.Key + "=" + p.Value)),
                string.Join(";", overrides.Select(p => p.Key + "=" + p.Value)));
            lock (typeof(Alerts))
                File.AppendAllLines(Path.Combine(folder, "alerts.log"), new[] { line });
        }
    }
}

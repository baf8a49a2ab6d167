// Stand-in for the suite's telemetry service client. Events are queued in memory and written,
// one line each, to telemetry.log in the run folder (CYVIVIA_RUN, else the temp folder) when
// BackgroundTasks runs; nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quamenia.ManagementSuite.Telemetry
{
    public static class Telemetry
    {
        public enum Component { Administration, Patching, PatchManager, PatchEvaluation, SoftwareDistribution }

        public enum Functionality { AVPreferenceChanged, ApplicationMonitor, ClientSetupTaskCreatedAndRun, Patch_Management }

        public enum FunctionalityAction { None, Run, Report, AddFilter, UpdateFilter, DeleteFilter }

        static readonly List<string> _pending = new List<string>();

        public static void TrackEvent(Component component, Functionality functionality, FunctionalityAction action, Dictionary<string, string> properties)
        {
            string props = properties == null ? "" : string.Join(";", properties.Select(p => p.Key + "=" + p.Value));
            lock (_pending)
                _pending.Add(string.Format("{0:u}\t{1}\t{2}\t{3}\t{4}", DateTime.UtcNow, component, functionality, action, props));
        }

        /// <summary>Writes the queued events to the local telemetry log.</summary>
        public static void BackgroundTasks()
        {
            string[] lines;
            lock (_pending)
            {
                lines = _pending.ToArray();
                _pending.Clear();
            }
            if (lines.Length == 0)
                return;
            string folder = Environment.GetEnvironmentVariable("CYVIVIA_RUN");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Path.GetTempPath();
            File.AppendAllLines(Path.Combine(folder, "telemetry.log"), lines);
        }
    }
}

/*
 * RollingLog appends timestamped lines to a per-process log file under the suite's install folder
 * and rotates it once it grows past 1 MB. Utility.SetupPath supplies that folder from the
 * registry, or else from the running assembly's folder. Audit writes one row per console change
 * through a fresh database connection.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CyviVia.ManagementSuite.Diagnostics
{
    /// <summary>
    /// The process's log file, &lt;SetupPath&gt;log/&lt;process&gt;.log; at 1 MB it is moved to .old
    /// and a new one begun.
    /// </summary>
    public static class RollingLog
    {
        const long MaxBytes = 1024 * 1024;
        static readonly object _lock = new object();
        static string _path;

        public static string LogPath
        {
            get
            {
                // The path is built on the first read and then kept, so later changes to SetupPath
                // don't move the log; the setter can replace it.
                if (_path == null)
                {
                    string name;
                    // If the process name can't be read, a fixed name is used.
                    try { name = Process.GetCurrentProcess().ProcessName; }
                    catch (Exception) { name = "CyviVia"; }
                    _path = Path.Combine(Utility.SetupPath, "log", name + ".log");
                }
                return _path;
            }
            set { _path = value; }
        }

        public static void Log(string message)
        {
            Write(message);
        }

        public static void Log(string format, params object[] args)
        {
            // With no arguments, the format text is written as it is, so a plain message that
            // contains braces can't make string.Format throw.
            Write(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void LogDebug(string format, params object[] args)
        {
            Write("Debug: " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }

        static void Write(string message)
        {
            try
            {
                lock (_lock)
                {
                    string path = LogPath;
                    // The folder is created on every write, so deleting the log folder doesn't
                    // stop logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var fi = new FileInfo(path);
                    // The size is checked before the append, so a file can exceed 1 MB by one
                    // message before the next write rotates it.
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        // File.Move throws when the target exists, so the previous .old is deleted
                        // first.
                        File.Delete(path + ".old");
                        File.Move(path, path + ".old");
                    }
                    File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} ({1}) {2}{3}", DateTime.Now,
                        System.Threading.Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
                // A log that can't be written must not stop the caller.
            }
        }
    }

    public static class Utility
    {
        /// <summary>
        /// The suite's install folder, ending with a separator: HKLM\SOFTWARE\CyviVia\ManagementSuite\Setup
        /// LdmainPath, else the folder this assembly runs from.
        /// </summary>
        public static string SetupPath
        {
            get
            {
                string p = Database.Database.RegistryString(Database.Database.SetupKey, "LdmainPath");
                if (string.IsNullOrEmpty(p))
                    p = AppDomain.CurrentDomain.BaseDirectory;
                // A trailing separator is ensured, so "C:\Suite" becomes "C:\Suite\".
                return p.EndsWith("\\") || p.EndsWith("/") ? p : p + Path.DirectorySeparatorChar;
            }
        }
    }

    /// <summary>The audit trail of console changes, in the Audit table.</summary>
    public static class Audit
    {
        public static void Add(string userName, string machineName, string feature, string eventName, string itemName,
            string oldValue, string newValue, string data, string coreName)
        {
            // The connection is disposed right after the single insert, and AuditDate takes the
            // local time.
            using (var db = Database.CyviViaDatabase.GetFresh())
                db.ExecuteInsert("Audit",
                    new[] { "UserName", "MachineName", "Feature", "EventName", "ItemName", "OldValue", "NewValue", "Data", "CoreName", "AuditDate" },
                    new object[] { userName, machineName, feature, eventName, itemName, oldValue, newValue, data, coreName, DateTime.Now });
        }
    }
}

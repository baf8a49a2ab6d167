using System;
using System.Collections.Generic;
using System.Threading;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>
    /// The core database. Each thread has a current connection string (set by Open, copied to a
    /// new thread by DBCache.CopyConnectionString, else the registry's
    /// HKLM\SOFTWARE\CyviVia\ManagementSuite\Core\Connections\Local\ConnectionString) and one shared
    /// open database for it (Get); GetFresh and NewOpen give a database of the caller's own.
    /// </summary>
    public partial class CyviViaDatabase : Database
    {
        [ThreadStatic] static string _threadConnectionString;
        [ThreadStatic] static CyviViaDatabase _shared;
        static readonly Dictionary<int, string> _copiedConnectionStrings = new Dictionary<int, string>();
        // The shared databases by thread, so that those of threads that have ended get closed.
        static readonly List<KeyValuePair<Thread, CyviViaDatabase>> _sharedByThread = new List<KeyValuePair<Thread, CyviViaDatabase>>();

        IDALLib.IDALRecordsetClass _idal;

        protected CyviViaDatabase(string connectionString) : base(connectionString)
        {
        }

        /// <summary>The query translator working on this database.</summary>
        public IDALLib.IDALRecordsetClass IDal
        {
            get { return _idal ?? (_idal = new IDALLib.IDALRecordsetClass()); }
        }

        /// <summary>The current thread's connection string, or null when none is set up.</summary>
        public static string CurrentConnectionString
        {
            get
            {
                if (_threadConnectionString == null)
                {
                    lock (_copiedConnectionStrings)
                    {
                        string cs;
                        if (_copiedConnectionStrings.TryGetValue(Thread.CurrentThread.ManagedThreadId, out cs))
                        {
                            _copiedConnectionStrings.Remove(Thread.CurrentThread.ManagedThreadId);
                            _threadConnectionString = cs;
                        }
                    }
                }
                return _threadConnectionString ?? RegistryString(ConnectionsKey, "ConnectionString");
            }
        }

        internal static void CopyConnectionString(Thread to)
        {
            lock (_copiedConnectionStrings)
                _copiedConnectionStrings[to.ManagedThreadId] = CurrentConnectionString;
        }

        /// <summary>The thread's shared database, opened on first use; null when no connection string is set up.</summary>
        public static CyviViaDatabase Get()
        {
            if (_shared != null && _shared.Connection == null)
                _shared = null;
            if (_shared == null)
            {
                string cs = CurrentConnectionString;
                if (string.IsNullOrEmpty(cs))
                    return null;
                _shared = new CyviViaDatabase(cs);
                lock (_sharedByThread)
                {
                    foreach (var e in _sharedByThread.FindAll(e => !e.Key.IsAlive))
                        e.Value.CloseConnection();
                    _sharedByThread.RemoveAll(e => !e.Key.IsAlive || e.Key == Thread.CurrentThread);
                    _sharedByThread.Add(new KeyValuePair<Thread, CyviViaDatabase>(Thread.CurrentThread, _shared));
                }
            }
            return _shared;
        }

        /// <summary>A new database on the thread's connection string; the caller disposes it.</summary>
        public static CyviViaDatabase GetFresh()
        {
            string cs = CurrentConnectionString;
            if (string.IsNullOrEmpty(cs))
                throw new InvalidOperationException("No database connection string is set up.");
            return new CyviViaDatabase(cs);
        }

        /// <summary>A new database on the given connection string; the caller disposes it.</summary>
        public static CyviViaDatabase NewOpen(string connectionString)
        {
            return new CyviViaDatabase(connectionString);
        }

        /// <summary>Makes the connection string the thread's current one and opens its shared database.</summary>
        public static CyviViaDatabase Open(string connectionString)
        {
            if (_shared != null && _shared.ConnectionString != connectionString)
                Close();
            _threadConnectionString = connectionString;
            return Get();
        }

        /// <summary>Opens the thread's shared database on the registry's connection string.</summary>
        public static bool OpenFromRegistry()
        {
            string cs = RegistryString(ConnectionsKey, "ConnectionString");
            if (string.IsNullOrEmpty(cs))
                return false;
            try
            {
                return Open(cs) != null;
            }
            catch (Exception e)
            {
                RollingLog.Log("OpenFromRegistry failed: {0}", e.Message);
                return false;
            }
        }

        /// <summary>Closes the thread's shared database; the next Get opens it again.</summary>
        public static new void Close()
        {
            if (_shared != null)
                _shared.CloseConnection();
            _shared = null;
        }

        void CloseConnection()
        {
            base.Close();
        }

        public override void Dispose()
        {
            // Disposing the shared database (a `using` round Get) keeps it open for the thread.
            if (this != _shared)
                base.Close();
        }
    }
}

/*
 * Keeps objects in memory with an expiry time per item, and gives access to the thread's shared
 * database through CyviViaDatabase.Get. DataCache stores each item with its expiry time under one
 * lock and drops an expired item when it is read. DBCache holds three kinds of cache: one per user
 * on a connection, one for the whole core, and one per connection string. The per-user and
 * per-connection caches are created the first time they are asked for. Loaders handed to the Get
 * methods run only when the key is missing or expired, and their result is stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CyviVia.DataServices;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>Items kept for a while, each with its own expiry.</summary>
    public class DataCache
    {
        /// <summary>
        /// Each key maps to its item and the time after which it no longer counts;
        /// DateTime.MaxValue means it never expires.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<object, DateTime>> _items = new Dictionary<string, KeyValuePair<object, DateTime>>();

        public object this[string key]
        {
            get
            {
                lock (_items)
                {
                    KeyValuePair<object, DateTime> e;
                    if (!_items.TryGetValue(key, out e))
                        return null;
                    // Expired items are removed only when they are read here, so until then they
                    // stay in memory.
                    if (e.Value < DateTime.Now)
                    {
                        _items.Remove(key);
                        return null;
                    }
                    return e.Key;
                }
            }
            // Assigning through the indexer stores the item with no expiry.
            set { Set(key, value, 0); }
        }

        /// <summary>Stores an item; minutes of 0 or less keep it until it is removed.</summary>
        public void Set(string key, object value, int minutes)
        {
            // For example, minutes = 5 at 10:00 makes the item expire at 10:05, and minutes = 0
            // makes it never expire.
            lock (_items)
                _items[key] = new KeyValuePair<object, DateTime>(value, minutes > 0 ? DateTime.Now.AddMinutes(minutes) : DateTime.MaxValue);
        }

        public bool ContainsKey(string key)
        {
            lock (_items)
            {
                KeyValuePair<object, DateTime> e;
                // Unlike the indexer, this check does not remove an expired entry.
                return _items.TryGetValue(key, out e) && e.Value >= DateTime.Now;
            }
        }

        public bool Remove(string key)
        {
            lock (_items)
                return _items.Remove(key);
        }

        internal T Get<T>(string key, Func<T> load, int minutes)
        {
            // A cached default or null value counts as present, so load does not run again for it.
            if (ContainsKey(key))
                return (T)this[key];
            // Without a loader, a missing key gives default(T) and nothing is stored.
            if (load == null)
                return default(T);
            T value = load();
            Set(key, value, minutes);
            return value;
        }
    }

    /// <summary>
    /// The thread's database and the data cached per console user, per core and per connection.
    /// </summary>
    public partial class DBCache
    {
        static readonly Dictionary<string, DataCache> _userData = new Dictionary<string, DataCache>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys here are compared case-sensitively, while user keys ignore case.
        /// </summary>
        static readonly Dictionary<string, DataCache> _connectionData = new Dictionary<string, DataCache>();
        static readonly DataCache _coreData = new DataCache();

        /// <summary>The thread's shared database (null when none is set up).</summary>
        public static CyviViaDatabase db
        {
            get { return CyviViaDatabase.Get(); }
        }

        /// <summary>The thread's shared database through the data-services interface.</summary>
        public static IDatabase idb
        {
            // A new wrapper is built on each read, and it is created with false.
            get { return db == null ? null : new DatabaseInstance(db, false); }
        }

        public static IDALLib.IDALRecordsetClass IDAL
        {
            get { return db.IDal; }
        }

        public static void Close()
        {
            CyviViaDatabase.Close();
        }

        /// <summary>Hands the current thread's connection string to a thread about to start.</summary>
        public static void CopyConnectionString(Thread thread)
        {
            // CyviViaDatabase keys the copy by thread id, and the target thread takes it on its
            // first read of CurrentConnectionString.
            CyviViaDatabase.CopyConnectionString(thread);
        }

        /// <summary>The console user the thread works for: its principal, else the process's user.</summary>
        public static string CurrentUserName
        {
            get
            {
                var p = Thread.CurrentPrincipal;
                if (p != null && p.Identity != null && !string.IsNullOrEmpty(p.Identity.Name))
                    return p.Identity.Name;
                return Environment.UserDomainName + "\\" + Environment.UserName;
            }
        }

        /// <summary>The current console user's ConsoleUser_Idn, -1 when the user is not in ConsoleUser.</summary>
        public static int CurrentUserIdn
        {
            get
            {
                // The result is cached per user and connection with no expiry, so -1 for an
                // unknown user stays until the entry is removed.
                return GetUserDataItem("CurrentUserIdn",
                    () => db.ExecuteScalarP<int>("SELECT ConsoleUser_Idn FROM ConsoleUser WHERE UserName = ?", -1, CurrentUserName), 0);
            }
        }

        static DataCache For(Dictionary<string, DataCache> all, string key)
        {
            lock (all)
            {
                DataCache c;
                // A null key is stored as "", so every thread without a connection string shares
                // one cache.
                if (!all.TryGetValue(key ?? "", out c))
                    all[key ?? ""] = c = new DataCache();
                return c;
            }
        }

        /// <summary>The current user's cached data (on the current connection).</summary>
        public static DataCache UserData
        {
            get { return For(_userData, CyviViaDatabase.CurrentConnectionString + "|" + CurrentUserName); }
        }

        public static DataCache CoreData
        {
            get { return _coreData; }
        }

        static DataCache ConnectionData
        {
            get { return For(_connectionData, CyviViaDatabase.CurrentConnectionString); }
        }

        public static T GetUserDataItem<T>(string key, Func<T> load = null, int minutes = 0)
        {
            return UserData.Get(key, load, minutes);
        }

        public static void SetUserDataItem(string key, object value, int minutes = 0)
        {
            UserData.Set(key, value, minutes);
        }

        public static T GetCoreDataItem<T>(string key, Func<T> load = null, int minutes = 0)
        {
            return CoreData.Get(key, load, minutes);
        }

        public static void SetCoreDataItem(string key, object value, int minutes = 0)
        {
            CoreData.Set(key, value, minutes);
        }

        public static T GetConnectionDataItem<T>(string key, Func<T> load, int minutes = 0)
        {
            return ConnectionData.Get(key, load, minutes);
        }
    }
}

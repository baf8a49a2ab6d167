/*
 * Reads and writes per-application settings held in the KeyValue table, each row found by AppName
 * and KeyName. The methods ending in 2 work on a database the caller owns, the connection-string
 * methods open and dispose one per call, and the IKeyValue members use the database given to the
 * internal constructor. Every read that finds a value and every write stores that value in a
 * process-wide cache, which GetStringValueFromCache2 checks before going to the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyviVia.DataServices;

namespace CyviVia.ManagementSuite.KeyValue
{
    /// <summary>
    /// Settings of the suite's applications, kept in the KeyValue table by application and key.
    /// Reading a key that was never set throws KeyNotFoundException.
    /// </summary>
    public class KeyValue : IKeyValue
    {
        /// <summary>
        /// Shared by all instances and threads, hence the locks; keys are app + "/" + key, compared
        /// without regard to case.
        /// </summary>
        static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly IDatabase _db;

        public KeyValue()
        {
        }

        /// <summary>
        /// Only this constructor sets _db; the public one leaves it null.
        /// </summary>
        internal KeyValue(IDatabase db)
        {
            _db = db;
        }

        public string GetStringValue2(IDatabase db, string app, string key)
        {
            object v = db.ExecuteScalar("SELECT Value FROM KeyValue WHERE AppName = ? AND KeyName = ?", app, key);
            // A null scalar can mean two things, so a second query tells a missing row
            // (KeyNotFoundException) from a row whose value is null, which returns null and is not
            // cached.
            if (v == null)
            {
                DataRow r = db.ExecuteRow("SELECT KeyValue_Idn FROM KeyValue WHERE AppName = ? AND KeyName = ?", app, key);
                if (r == null)
                    throw new KeyNotFoundException(app + "/" + key);
                return null;
            }
            lock (_cache)
                _cache[app + "/" + key] = v.ToString();
            return v.ToString();
        }

        /// <summary>The value as last read or written by this process, else from the table.</summary>
        public string GetStringValueFromCache2(IDatabase db, string app, string key)
        {
            string v;
            // Values written as null are cached too, so a hit can return null without the table
            // being read.
            lock (_cache)
                if (_cache.TryGetValue(app + "/" + key, out v))
                    return v;
            return GetStringValue2(db, app, key);
        }

        public int GetIntValue2(IDatabase db, string app, string key)
        {
            // Convert.ToInt32 turns a null value into 0 and throws FormatException on text that is
            // not a number.
            return Convert.ToInt32(GetStringValue2(db, app, key));
        }

        public void SetStringValue2(IDatabase db, string app, string key, string value)
        {
            // Insert when no row has this app and key; otherwise update the found row's Value by
            // its KeyValue_Idn.
            DataRow r = db.ExecuteRow("SELECT KeyValue_Idn FROM KeyValue WHERE AppName = ? AND KeyName = ?", app, key);
            if (r == null)
                db.ExecuteInsert("KeyValue", new[] { "AppName", "KeyName", "Value" }, new object[] { app, key, value });
            else
                db.ExecuteUpdate("KeyValue", new[] { "Value" }, new object[] { value }, Convert.ToInt32(r["KeyValue_Idn"]), "KeyValue_Idn");
            // The cache changes only after the write returned, so a write that throws leaves the
            // cache as it was.
            lock (_cache)
                _cache[app + "/" + key] = value;
        }

        public void SetIntValue2(IDatabase db, string app, string key, int value)
        {
            SetStringValue2(db, app, key, value.ToString());
        }

        public int GetIntValue(string connectionString, string app, string key)
        {
            using (IDatabase db = DBProvider.GetDatabaseInstance(connectionString))
                return GetIntValue2(db, app, key);
        }

        public void SetIntValue(string connectionString, string app, string key, int value)
        {
            using (IDatabase db = DBProvider.GetDatabaseInstance(connectionString))
                SetIntValue2(db, app, key, value);
        }

        // IKeyValue: on the database this instance was made for.
        int IKeyValue.GetIntValue(string app, string key) { return GetIntValue2(_db, app, key); }
        string IKeyValue.GetStringValue(string app, string key) { return GetStringValue2(_db, app, key); }
        void IKeyValue.SetIntValue(string app, string key, int value) { SetIntValue2(_db, app, key, value); }
        void IKeyValue.SetStringValue(string app, string key, string value) { SetStringValue2(_db, app, key, value); }
    }
}

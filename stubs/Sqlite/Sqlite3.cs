// Stand-in for Community.CsharpSqlite (a managed port of SQLite that no package serves here): the
// few Sqlite3 calls the code makes, handed to SQLitePCLRaw (the bundle_sqlite3 package, over the
// system's SQLite library, Debian's libsqlite3-0, which loads on both x86 and Arm).
using SQLitePCL;

namespace Community.CsharpSqlite
{
    public static class Sqlite3
    {
        public const int SQLITE_OK = 0;
        public const int SQLITE_ROW = 100;
        public const int SQLITE_DONE = 101;

        /// <summary>An open database.</summary>
        public class sqlite3
        {
            internal SQLitePCL.sqlite3 Handle;
        }

        /// <summary>A prepared statement.</summary>
        public class Vdbe
        {
            internal sqlite3_stmt Handle;
        }

        static Sqlite3()
        {
            Batteries_V2.Init();
        }

        /// <summary>
        /// Opens (creating when missing) the database file. The managed library opens it through
        /// the framework's file classes, which under Mono's MONO_IOMAP take a Windows path
        /// (ldlogon\AgentBehaviors\...); the native library is handed that file's full path.
        /// </summary>
        public static int sqlite3_open(string filename, ref sqlite3 db)
        {
            SQLitePCL.sqlite3 h;
            int rc = raw.sqlite3_open_v2(System.IO.Path.GetFullPath(filename), out h, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
            db = new sqlite3 { Handle = h };
            return rc;
        }

        /// <summary>Prepares the first statement of zSql.</summary>
        public static int sqlite3_prepare(sqlite3 db, string zSql, int nBytes, ref Vdbe stmt, ref string tail)
        {
            sqlite3_stmt h;
            int rc = raw.sqlite3_prepare_v2(db.Handle, zSql, out h);
            stmt = new Vdbe { Handle = h };
            tail = string.Empty;   // the callers run one statement per call
            return rc;
        }

        public static int sqlite3_step(Vdbe stmt)
        {
            return stmt == null || stmt.Handle == null || stmt.Handle.IsInvalid ? SQLITE_DONE : raw.sqlite3_step(stmt.Handle);
        }

        public static int sqlite3_finalize(Vdbe stmt)
        {
            if (stmt == null || stmt.Handle == null || stmt.Handle.IsInvalid)
                return SQLITE_OK;
            int rc = raw.sqlite3_finalize(stmt.Handle);
            stmt.Handle = null;
            return rc;
        }

        public static int sqlite3_close(sqlite3 db)
        {
            if (db == null || db.Handle == null || db.Handle.IsInvalid)
                return SQLITE_OK;
            int rc = raw.sqlite3_close_v2(db.Handle);
            db.Handle = null;
            return rc;
        }
    }
}

// Stand-in for Community.CsharpSqlite (a managed port of SQLite that no package serves here): the
// few Sqlite3 calls the code makes, passed to the system's SQLite library (Debian's libsqlite3-0,
// which loads on both x86 and Arm).
using System;
using System.Runtime.InteropServices;
using System.Text;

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
            internal IntPtr Handle;
        }

        /// <summary>A prepared statement.</summary>
        public class Vdbe
        {
            internal IntPtr Handle;
        }

        const string Lib = "libsqlite3.so.0";

        [DllImport(Lib, EntryPoint = "sqlite3_open_v2")]
        static extern int open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Lib, EntryPoint = "sqlite3_prepare_v2")]
        static extern int prepare_v2(IntPtr db, byte[] sql, int nBytes, out IntPtr stmt, out IntPtr tail);
        [DllImport(Lib, EntryPoint = "sqlite3_step")]
        static extern int step(IntPtr stmt);
        [DllImport(Lib, EntryPoint = "sqlite3_finalize")]
        static extern int finalize(IntPtr stmt);
        [DllImport(Lib, EntryPoint = "sqlite3_close")]
        static extern int close(IntPtr db);

        static byte[] Utf8z(string s)
        {
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        /// <summary>Opens (creating when missing) the database file.</summary>
        public static int sqlite3_open(string filename, ref sqlite3 db)
        {
            IntPtr h;
            const int ReadWriteCreate = 0x2 | 0x4;
            int rc = open_v2(Utf8z(filename), out h, ReadWriteCreate, IntPtr.Zero);
            db = new sqlite3 { Handle = h };
            return rc;
        }

        /// <summary>Prepares the first statement of zSql.</summary>
        public static int sqlite3_prepare(sqlite3 db, string zSql, int nBytes, ref Vdbe stmt, ref string tail)
        {
            byte[] sql = Utf8z(zSql);
            IntPtr h, t;
            int rc = prepare_v2(db.Handle, sql, -1, out h, out t);
            stmt = new Vdbe { Handle = h };
            tail = string.Empty;   // the callers run one statement per call
            return rc;
        }

        public static int sqlite3_step(Vdbe stmt)
        {
            return stmt == null || stmt.Handle == IntPtr.Zero ? SQLITE_DONE : step(stmt.Handle);
        }

        public static int sqlite3_finalize(Vdbe stmt)
        {
            if (stmt == null || stmt.Handle == IntPtr.Zero)
                return SQLITE_OK;
            int rc = finalize(stmt.Handle);
            stmt.Handle = IntPtr.Zero;
            return rc;
        }

        public static int sqlite3_close(sqlite3 db)
        {
            if (db == null || db.Handle == IntPtr.Zero)
                return SQLITE_OK;
            int rc = close(db.Handle);
            db.Handle = IntPtr.Zero;
            return rc;
        }
    }
}

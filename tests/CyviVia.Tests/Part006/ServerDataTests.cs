/*
 * Checks server-information data access against the test database: reading inventory rows by
 * device and in pages, turning null text into empty strings, inserting then updating asset info, a
 * long statement with its own timeout, and deleting hardware log entries. Rows are inserted
 * through the Db helpers. Data objects are made inside a fake web request whose session holds the
 * helper dictionary, which PageData sets up before each use, while HardwareLogData takes the
 * dictionary directly.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using CyviVia.ServerInfo.Data;
using CyviVia.Tests.Part003;
using Xunit;

namespace CyviVia.Tests.Part006
{
    public class ServerDataTests
    {
        /// <summary>
        /// The dictionary is created once for each test instance and shared by every Data object
        /// made in that test.
        /// </summary>
        readonly HybridDictionary dict = Db.Dictionary();

        /// <summary>Data as a console page makes it: inside a request whose session holds the dictionary.</summary>
        Data PageData()
        {
            // The request is for a console page with no query string, and its response discards
            // all output.
            var context = new HttpContext(new HttpRequest("", "http://localhost/serverHome.aspx", ""), new HttpResponse(TextWriter.Null));
            var items = new SessionStateItemCollection();
            items["Dictionary"] = dict;
            // The session is attached in-process under id s, with a timeout of 20 and the
            // dictionary in its items.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", items,
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // HttpContext.Current is set before the Data object is made, so the object is created
            // within the fake request.
            HttpContext.Current = context;
            return new Data();
        }

        /// <summary>
        /// Reads one column of each row as an int, keeping the row order.
        /// </summary>
        static int[] Ids(DataRow[] rows, string column)
        {
            return rows.Select(r => Convert.ToInt32(r[column])).ToArray();
        }

        [Fact]
        public void InventoryIsReadByDeviceAndInPages()
        {
            int cidn = Db.Computer("{" + Guid.NewGuid() + "}", "db01", "192.0.2.30");
            // Three memory slots are inserted, and their ids are kept in insert order.
            int[] slots = Enumerable.Range(0, 3).Select(i => Db.Insert("MemorySlot", new[] { "Computer_Idn" }, cidn)).ToArray();
            Db.Insert("LDSystemManager", new[] { "Computer_Idn", "Installed", "Version" }, cidn, "1", "9.6");
            Data data = PageData();

            Assert.Equal(slots, Ids(data.getTableRows(SqlQueries.MemoryModules, new object[] { cidn.ToString() }), "MemorySlot_Idn").OrderBy(i => i));
            string all = "select * from MemorySlot where Computer_Idn = " + cidn;
            int total = 0;
            // Sorted descending, the ids run slots[2], slots[1], slots[0]. With 2 and 2 the call
            // returns the first two, and with 2 and 3 the second and third, so the last number
            // marks the last row of the window. The lower-case desc is accepted too, and total
            // receives the full count of 3.
            Assert.Equal(new[] { slots[2], slots[1] }, Ids(data.getTableRowsLong(all, "MemorySlot_Idn", "DESC", 2, 2, ref total, "ENU"), "MemorySlot_Idn"));
            Assert.Equal(3, total);
            Assert.Equal(new[] { slots[1], slots[0] }, Ids(data.getTableRowsLong(all, "MemorySlot_Idn", "desc", 2, 3, ref total, "ENU"), "MemorySlot_Idn"));
            total = 0;
            // The xd variant sorted ascending with 2 and 2 gives slots[0] then slots[1], and sets
            // total to 3 again after it was reset to 0.
            Assert.Equal(new[] { slots[0], slots[1] }, Ids(data.getTableRowsxdLong(all, "MemorySlot_Idn", "ASC", 2, 2, ref total, "ENU"), "MemorySlot_Idn"));
            Assert.Equal(3, total);

            // ComputerInfo takes the database kind and yields a format string, which is filled
            // with the device id. The row carries the inserted address and the system manager
            // version.
            DataRow info = data.getTable(string.Format(SqlQueries.ComputerInfo(data.isOracle()), cidn)).Rows[0];
            Assert.Equal("192.0.2.30", info["Address"]);
            Assert.Equal("9.6", info["LSMMonitoringVersion"]);
        }

        [Fact]
        public void NullTextInRowsBecomesEmpty()
        {
            int cidn = Db.Computer("{" + Guid.NewGuid() + "}", "db02", "192.0.2.33");
            Db.Insert("MemorySlot", new[] { "Computer_Idn" }, cidn);
            Data data = PageData();
            DataRow[] rows = data.getTableRows(SqlQueries.MemoryModules, new object[] { cidn.ToString() });
            // After makeSafeDataRows, the null SlotNo becomes an empty string, while InstalledSize
            // stays DBNull.
            data.makeSafeDataRows(ref rows);
            Assert.Equal("", rows[0]["SlotNo"]);
            Assert.Equal(DBNull.Value, rows[0]["InstalledSize"]);
        }

        [Fact]
        public void AssetInfoIsInsertedThenUpdated()
        {
            int cidn = Db.Computer("{" + Guid.NewGuid() + "}", "app01", "192.0.2.31");
            Data data = PageData();
            // The first call inserts the asset row and the second updates it, so a single row
            // remains, holding the second call's values.
            Assert.True(data.updateAssetInfo("Ann", "Admin", "555-0100", "Lab", "IT", cidn.ToString(), "T-1"));
            Assert.True(data.updateAssetInfo("Bob", "Admin", "555-0100", "Lab", "IT", cidn.ToString(), "T-2"));
            DataRow asset = data.getTableRows("select * from SMAssetInfo where Computer_idn = ?", new object[] { cidn }).Single();
            Assert.Equal("Bob", asset["Designation"]);
            Assert.Equal("T-2", asset["AssetTag"]);
        }

        [Fact]
        public void StatementLongerThanTenSecondsRunsWithinTheTimeoutGiven()
        {
            // pg_sleep(11) waits eleven seconds on PostgreSQL, and with 60 given as the timeout
            // the call still returns true.
            Assert.True(PageData().ExecuteNonQuery("select pg_sleep(11)", "select 1", 60));
        }

        [Fact]
        public void ArchivedHardwareLogEntriesAreDeleted()
        {
            int cidn = Db.Computer("{" + Guid.NewGuid() + "}", "bmc02", "192.0.2.32");
            // Three SELBackup rows are made for one device: deleting by id removes one of them,
            // and deleting for the device removes the other two.
            int[] ids = Enumerable.Range(0, 3).Select(i => Db.Insert("SELBackup", new[] { "Computer_Idn" }, cidn)).ToArray();
            var log = new HardwareLogData(dict);
            string sel = "select * from SELBackup where Computer_Idn = " + cidn;
            log.DeleteArchivedEntries(new[] { ids[0] });
            Assert.Equal(2, log.GetSelTable(sel).Rows.Count);
            log.DeleteSELEntriesForDevice(cidn);
            Assert.Empty(log.GetSelTable(sel).Rows);
        }
    }
}

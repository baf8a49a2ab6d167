using System;
using System.Data;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Core
{
    // Against the PostgreSQL database that test.sh sets up; the connection string comes from the registry.
    public class DataAccessTests
    {
        [Fact]
        public void RowInsertedThroughDataServicesIsReadBackByItsNewIdn()
        {
            string name = "user-" + Guid.NewGuid();
            using (IDatabase db = DBProvider.GetDatabaseInstance())
            {
                int id = db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, new object[] { name });
                Assert.True(id > 0);
                DataRow row = db.ExecuteRow("SELECT UserName FROM ConsoleUser WHERE ConsoleUser_Idn = ?", id);
                Assert.Equal(name, row["UserName"]);
                Assert.Equal(1, db.ExecuteUpdate("ConsoleUser", new[] { "UserName" }, new object[] { name + "x" }, id));
                Assert.Equal(name + "x", db.ExecuteScalar("SELECT UserName FROM ConsoleUser WHERE ConsoleUser_Idn = ?", id));
            }
        }

        [Fact]
        public void ScalarTakesALeadingDefaultBeyondThePlaceholders()
        {
            CyviViaDatabase db = DBCache.db;
            Assert.Equal(-1, db.ExecuteScalarP("SELECT ConsoleUser_Idn FROM ConsoleUser WHERE UserName = ?", -1, "nobody-" + Guid.NewGuid()));
            int id = db.ExecuteInsertP("ConsoleUser", new[] { "UserName" }, "CORE\\Someone-" + runSuffix);
            // SQL Server's forms in the given SQL run as written, and names compare without case.
            Assert.Equal(id, db.ExecuteScalarP("SELECT TOP 1 ConsoleUser_Idn FROM ConsoleUser WITH(NOLOCK) WHERE UserName = ? ORDER BY ConsoleUser_Idn", "core\\someone-" + runSuffix));
        }

        static readonly string runSuffix = Guid.NewGuid().ToString("N");

        [Fact]
        public void TokenRightsAreReadAgainAfterAFailedLookup()
        {
            CyviViaDatabase db = DBCache.db;
            db.BeginTransaction();
            // A failed statement makes every query fail until the transaction is rolled back.
            Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("SELECT 1/0"));
            AssemblyHelper.ClearCache();
            Assert.ThrowsAny<Exception>(() => TrustedToken.GetTokenRights("*"));
            db.RollbackTransaction();
            Assert.Equal(TokenRights.CanLoad, TrustedToken.GetTokenRights("*"));
        }

        [Fact]
        public void ANestedRollbackUndoesOnlyWhatItWrote()
        {
            CyviViaDatabase db = DBCache.db;
            string before = "before-" + runSuffix, inner = "inner-" + runSuffix, after = "after-" + runSuffix;
            db.BeginTransaction();
            db.ExecuteInsertP("ConsoleUser", new[] { "UserName" }, before);
            db.BeginTransaction();
            db.ExecuteInsertP("ConsoleUser", new[] { "UserName" }, inner);
            db.RollbackTransaction();
            db.ExecuteInsertP("ConsoleUser", new[] { "UserName" }, after);
            db.RollbackTransaction();
            Assert.Equal(0, db.ExecuteScalarP("SELECT count(*) FROM ConsoleUser WHERE UserName IN (?, ?, ?)", before, inner, after));
        }

        [Fact]
        public void KeyValueSettingsAreKeptAndAMissingKeyThrows()
        {
            IKeyValue kv = DBProvider.GetKeyValueInstance();
            kv.SetIntValue("Tests", "Answer", 41);
            kv.SetIntValue("Tests", "Answer", 42);
            Assert.Equal(42, kv.GetIntValue("tests", "ANSWER"));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => kv.GetStringValue("Tests", "Never-" + runSuffix));
        }
    }
}

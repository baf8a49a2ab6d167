using System;
using System.Data;
using CyviVia.AlertManager.Data;
using CyviVia.Tests.Part003;
using Xunit;

namespace CyviVia.Tests.Part002
{
    public class ServletDataTests
    {
        readonly ServletData data = new ServletData(Db.ConnectionString);

        /// <summary>
        /// Only the id is a parameter; the table name is formatted into the SQL, and its key column
        /// is that name plus _Idn. Rows[0] throws if no row matched.
        /// </summary>
        DataRow Row(string table, int id)
        {
            return data.GetDataTableP(string.Format("SELECT * FROM {0} WHERE {0}_Idn = ?", table), new object[] { id }).Rows[0];
        }

        [Fact]
        public void InsertAndUpdateStampTheExportFields()
        {
            int id = data.ExecuteInsert("AlertActionFilters", new[] { "DisplayName" }, new object[] { "night" });
            DataRow row = Row("AlertActionFilters", id);
            // Inserting stamps Guid as the row's SourceCore, an underscore and the new id, and
            // sets ConsoleUser_Idn to 1.
            Assert.Equal(row["SourceCore"] + "_" + id, row["Guid"]);
            Assert.Equal(1, Convert.ToInt32(row["ConsoleUser_Idn"]));
            DateTime saved = (DateTime)row["LastSavedDate"];

            data.ExecuteUpdate("AlertActionFilters", new[] { "DisplayName" }, new object[] { "weekend" }, id.ToString());
            row = Row("AlertActionFilters", id);
            Assert.Equal("weekend", row["DisplayName"]);
            // >= rather than >, because the clock may not tick between the insert and the update.
            Assert.True((DateTime)row["LastSavedDate"] >= saved);
            // A statement that fails returns -1 instead of throwing.
            Assert.Equal(-1, data.ExecuteScalar("not a query"));
        }

        [Fact]
        public void LogFileRulesAreExportable()
        {
            int id = data.ExecuteInsert("MonitorLogFileRules", new[] { "RuleName", "RegularExpression" }, new object[] { Db.Unique("rule"), "x" });
            Assert.EndsWith("_" + id, Row("MonitorLogFileRules", id)["Guid"].ToString());
        }
    }
}

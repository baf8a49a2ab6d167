/*
 * Round-trips objects through the database layer and checks them against the stored rows. The
 * first test saves a plain saveable row with DB.Save and loads it with DB.LoadWithID. The second
 * saves a query with its own SaveToDB, which yields a guid and an ID, and loads it both ways. The
 * third exports a query inside an ExportableContainer to XML bytes, changes the stored row,
 * imports the bytes and checks that the row is restored. Every row gets a name from Unique, so
 * repeated runs against the same database don't collide on names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    // Against the PostgreSQL database that test.sh sets up.
    public class ExportableTests
    {
        /// <summary>
        /// Appends a dash and the first 8 hex digits of a new Guid. The "N" format has no dashes,
        /// so "scope" becomes "scope-" plus 8 characters, enough to keep names apart between runs.
        /// </summary>
        static string Unique(string s)
        {
            return s + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void DBSaveableRowIsSavedAndLoadedThroughDB()
        {
            var scope = new DBScope { Name = Unique("scope"), Description = "web servers", ScopeType = 2, BNF = "\"Computer\".\"Type\" = \"Server\"" };
            int id = DB.Save(scope);
            Assert.True(id > 0);

            DBScope loaded = DB.LoadWithID<DBScope>(DBLoadSaveLevel.Everything, id);
            Assert.Equal(scope.Name, loaded.Name);
            Assert.Equal(2, loaded.ScopeType);
            Assert.Equal(scope.BNF, loaded.BNF);
            // Description is read with raw SQL rather than from the loaded object, which shows the
            // value really reached the Scope table.
            Assert.Equal("web servers", DBCache.db.ExecuteRowP("SELECT Description FROM Scope WHERE Scope_Idn = ?", id)["Description"]);

            // A column whose getter throws is left out with its value; the others keep theirs.
            var partial = new ScopeWithUnreadableType { Name = Unique("partial") };
            // Saved and reloaded in one expression. The save must go through despite the throwing
            // getter, and the row is read back as a DBScope because both types map to table Scope.
            Assert.Equal(partial.Name, DB.LoadWithID<DBScope>(DBLoadSaveLevel.Everything, DB.Save(partial)).Name);
        }

        /// <summary>
        /// A minimal DBSaveable on the Scope table keyed by Scope_Idn. Only the two [EColumn]
        /// properties are columns, and OnLoadFromDB does nothing.
        /// </summary>
        class ScopeWithUnreadableType : DBSaveable
        {
            [EColumn]
            public int ScopeType { get { throw new InvalidOperationException(); } set { } }
            [EColumn]
            public string Name { get; set; }
            public int ID { get; set; }
            public string TableName { get { return "Scope"; } }
            public string IDColumnName { get { return "Scope_Idn"; } }
            public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad) { }
        }

        [Fact]
        public void QueryIsSavedLoadedAndUpdatedByItsGuid()
        {
            var query = new EQuery(0) { Name = Unique("servers"), Filter = "\"Computer\".\"Type\" = \"Server\"", OwnerID = 1 };
            query.QueryFields = new List<QueryField> { new QueryField("Name", "\"Computer\".\"Display Name\"", null) };
            string guid = query.SaveToDB();
            Assert.False(string.IsNullOrEmpty(guid));
            Assert.True(query.ID > 0);

            // LoadFromDB is called with the guid string here and with the int ID further down, and
            // both are expected to reach the same row.
            var loaded = (EQuery)Exportable.LoadFromDB(typeof(EQuery), guid);
            Assert.Equal(query.ID, loaded.ID);
            Assert.Equal(query.Name, loaded.Name);
            Assert.Equal(query.Filter, loaded.Filter);
            Assert.Single(loaded.QueryFields);
            Assert.Equal(0, loaded.Revision);

            loaded.Filter = "\"Computer\".\"Type\" = \"Workstation\"";
            // The second SaveToDB on the loaded object must update the row, not add one. Revision
            // goes from 0 to 1, and the count below stays at one Query row for the guid.
            loaded.SaveToDB();
            var again = (EQuery)Exportable.LoadFromDB(typeof(EQuery), query.ID);
            Assert.Equal(loaded.Filter, again.Filter);
            Assert.Equal(1, again.Revision);
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM Query WHERE Guid = ?", guid));
        }

        [Fact]
        public void ExportedQueryIsImportedBackAsTheSameRow()
        {
            var query = new EQuery(0) { Name = Unique("exported"), Filter = "\"Computer\".\"OS\".\"Name\" = \"Linux\"", OwnerID = 1 };
            query.QueryFields = new List<QueryField> { new QueryField("OS", "\"Computer\".\"OS\".\"Name\"", null) };
            query.SaveToDB();

            var container = new ExportableContainer("export", 1);
            // The query is reloaded from the database before export, so the container carries the
            // stored row rather than the in-memory object.
            container.Items.Add(Exportable.LoadFromDB(typeof(EQuery), query.ID));
            byte[] xml = container.ExportToByteArray();
            Assert.Contains(query.Name, System.Text.Encoding.UTF8.GetString(xml));

            // The stored filter is changed after the export, so the filter check after the import
            // only passes if the import wrote the exported value back over this row.
            DBCache.db.ExecuteNonQueryP("UPDATE Query SET Filter = ? WHERE Query_Idn = ?", "changed", query.ID);
            var imported = (ExportableContainer)Exportable.Import(new MemoryStream(xml), typeof(ExportableContainer));
            try
            {
                imported.SaveToDB(false, DBLoadSaveLevel.Everything);
            }
            finally
            {
                // The imported-item cache is cleared in finally, so it is cleared even if the save
                // throws.
                Exportable.ClearImportedItemCache();
            }
            // Reloading by the original Query_Idn shows that the import wrote into the same row.
            // The query field's display name survives too.
            var back = (EQuery)Exportable.LoadFromDB(typeof(EQuery), query.ID);
            Assert.Equal(query.Filter, back.Filter);
            Assert.Equal("OS", back.QueryFields[0].DispName);
        }
    }
}

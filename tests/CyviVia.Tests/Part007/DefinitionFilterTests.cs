/*
 * Checks that a saved, enabled definition filter acts when definitions are imported. A definition
 * from the vendor the filter names must land in the filter's group and be flagged for alerting,
 * while a definition from another vendor gets neither. The filter is saved before either import,
 * because the assertions read the state that the imports leave behind. The owner, group, vendor
 * and definition ids are all made unique, so rows left by earlier runs on the shared database
 * don't change the counts.
 */
using System.Collections.Generic;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class DefinitionFilterTests
    {
        [Fact]
        public void AFilterOnTheVendorPutsNewDefinitionsInItsGroupAndAlertList()
        {
            Content.StartPatchBiz();
            string vendor = Content.UniqueId("VENDOR");
            // Inserts a console user row and uses the returned id as the owner of the patch group
            // root.
            int owner = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\" + Content.UniqueId("patcher"));
            ECustomGroup group = ECustomGroup.GetRoot(GroupMemberType.Patch, owner).NewGroup(Content.UniqueId("group"));
            var filter = new FilterDefinition { IsEnabled = true, GroupsIDs = new HashSet<int> { group.ID, -1 } };
            // A vendor picked in the product tree: the vendor and its products on their platform family.
            filter.Vendors_NonCalvavex.Add(vendor);
            filter.NonCalvavexProductsIDs.Add(vendor + " SERVICE" + FilterDefinition.HardCodedSeparator + "Windows");
            Assert.True(filter.Save());

            string vulId = Content.UniqueId("CVV");
            // Only this import passes the vendor, so it is the only definition the filter should
            // match.
            Vulnerability matched = Content.ImportDefinition(vulId, vulId + ".msu", vendor: vendor);
            Vulnerability other = Content.ImportDefinition(Content.UniqueId("CVV"), vulId + "-other.msu");

            Assert.True(matched.Alert);
            Assert.False(other.Alert);
            // Membership is counted in CustomGroupVuln for this group and this definition, so
            // exactly one row proves the definition was placed once.
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CustomGroupVuln WHERE CustomGroup_Idn = ? AND Member_Idn = ?", group.ID, matched.ID));
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM CustomGroupVuln WHERE CustomGroup_Idn = ? AND Member_Idn = ?", group.ID, other.ID));
        }
    }
}

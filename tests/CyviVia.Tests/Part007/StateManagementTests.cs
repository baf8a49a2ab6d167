/*
 * Publishes state definition files from database content and reads them back with the product's
 * XML deserializer. The first test builds a definition, a package, a device group and a query,
 * ties the definition to the group and the package to the query, and runs every serializer. It
 * then checks the Detect, Enforce and Revert files, the content lists of the group and the query,
 * the device's info file and the manifest. The second test runs the group and device serializers
 * twice and checks that a device's group is listed once, so publishing again doesn't duplicate
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.StateDefinition;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.StateMgmt;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Xunit;

namespace CyviVia.Tests.Part007
{
    [Collection("PatchBiz")]
    public class StateManagementTests
    {
        /// <summary>
        /// Joins the path parts in order under the content folder, deserializes that file as T and
        /// casts the result, so a file holding another type makes the cast throw.
        /// </summary>
        static T Read<T>(params string[] path)
        {
            return (T)GlobalBiz.DeserializeObjectFromFile(Path.Combine(ContentFileSystem.ContentDir, Path.Combine(path)), typeof(T));
        }

        [Fact]
        public void DefinitionPackageQueryAndGroupArePublishedAsStateDefinitionFilesAndReadBack()
        {
            Content.StartPatchBiz();
            // The content folder of queries, as the core's install lays it out (Exportable.ExportToFile makes none).
            Directory.CreateDirectory(ContentFileSystem.QueriesDir);
            // Unique names keep the query filter, which matches on display name, from picking up
            // computers left behind by other tests.
            string vulId = Content.UniqueId("CVV"), pcName = Content.UniqueId("pc"), pkgGuid = Guid.NewGuid().ToString();
            Vulnerability v = Content.ImportDefinition(vulId, "fix-" + vulId + ".exe");
            int pc = Content.NewComputer(pcName);
            // Made under the computer root, so its members are devices; the query below is saved
            // with the same owner id.
            ECustomGroup group = ECustomGroup.GetRoot(GroupMemberType.Computer, 1).NewGroup(Content.UniqueId("grp"));
            group.NewMember(pc);
            var query = new EQuery(0) { Name = Content.UniqueId("qry"), OwnerID = 1, Filter = "\"Computer\".\"Display Name\" = \"" + pcName + "\"" };
            query.SaveToDB();
            CyviViaDatabase db = DBCache.db;
            // The package's file row; the package refers to it by id, and its FULL_PATH is what
            // the Enforce file must list as an additional file.
            int file = db.ExecuteInsertP("PACKAGE_FILES_HASH", new[] { "FULL_PATH", "HASH" }, "http://127.0.0.1/packages/app.msi", "a1b2");
            // The CommandLine stored here is what the Enforce rule must carry as its ARGS
            // argument.
            int pkg = db.ExecuteInsertP("Package", new[] { "Name", "Guid", "Type", "CommandLine", "Package_Files_Hash_Idn", "Revision", "LastSavedDate", "ConsoleUser_Idn" },
                "App", pkgGuid, 2, "/qn", file, 1, DateTime.Now, 1);
            // The package's one detectable file, expected back as the single rule of its Detect
            // file.
            db.ExecuteInsertP("PackageDetectableItem", new[] { "Package_Idn", "FilePath", "MinVersion" }, pkg, "%PROGRAMFILES%\\App\\app.exe", "2.0");
            // Both associations use Enforce: the definition targets the group and the package
            // targets the query, so each target's list names exactly one item.
            StateDefAssoc.AssociateContentWithTarget(v.ID, SDContentType.Vulnerability, group.ID, SDTargetType.DeviceGroup, SDActionType.Enforce);
            StateDefAssoc.AssociateContentWithTarget(pkg, SDContentType.Package, query.ID, SDTargetType.Query, SDActionType.Enforce);

            // Writes everything in one pass, so every file read below comes from this call.
            Serializer.SerializeAll();

            // The definition, read back from its three files, is the one imported.
            var definition = new SDDefinition
            {
                Detect = Read<SDDetect>("Detect", "Detect_" + v.Guid + ".xml"),
                Enforce = Read<SDEnforce>("Enforce", "Enforce_" + v.Guid + ".xml"),
                Revert = Read<SDRevert>("Revert", "Revert_" + v.Guid + ".xml")
            };
            // Rebuilds a definition object from the three files, showing that they hold enough to
            // recover the id, the patch, its platform and its install arguments.
            VulnerabilityXML back = new SDDefinitionHelper().SDDefinitionToVulnerability(definition);
            Assert.Equal(vulId, back.Vul_ID);
            PatchXML patch = Assert.Single(back.AssociatedPatches.Cast<PatchXML>());
            Assert.Equal("fix-" + vulId + ".exe", patch.UniqueFilename);
            Assert.Equal(new[] { "win10" }, patch.AssociatedPlatforms.Cast<string>());
            Assert.Equal("/quiet /norestart", ((PatchCommand)Assert.Single(patch.Commands)).GetArgValue("Args"));

            // The package: detected by its file, installed by its primary file with its command line.
            SDDetectRule detect = Assert.Single(Read<SDDetect>("Detect", "Detect_" + pkgGuid + ".xml").Rules);
            Assert.Equal("%PROGRAMFILES%\\App\\app.exe", Assert.Single(detect.Files).Path);
            SDEnforceRule install = Assert.Single(Read<SDEnforce>("Enforce", "Enforce_" + pkgGuid + ".xml").Rules);
            // Arguments are matched by the name ARGS; Single fails if none has that name or if
            // several do.
            Assert.Equal("/qn", install.Commands[0].Arguments.Single(a => a.Name == "ARGS").Val);
            Assert.Equal("http://127.0.0.1/packages/app.msi", install.AdditionalFiles[0].Path);

            // The query's and the group's content lists, and the device's lists naming its group and its query.
            Assert.True(File.Exists(Path.Combine(ContentFileSystem.QueriesDir, query.Guid + ".xml")));
            Assert.Equal(pkgGuid, Assert.Single(Read<List<SD>>("Lists", "Queries", query.Guid + ".associatedContent.xml")).guid);
            SD assigned = Assert.Single(Read<List<SD>>("Lists", "DeviceGroups", group.Guid + ".associatedContent.xml"));
            Assert.Equal(v.Guid, assigned.guid);
            Assert.Equal(SDActionType.Enforce, assigned.actionType);
            // Device files are named by the computer's DeviceID, which is read from the database
            // because the test never sets it.
            string deviceId = db.ExecuteRowP("SELECT DeviceID FROM Computer WHERE Computer_Idn = ?", pc)["DeviceID"].ToString();
            SDDeviceInfo info = Read<SDDeviceInfo>("Lists", "Devices", deviceId + ".deviceInfo.xml");
            Assert.Equal(group.Guid, Assert.Single(info.deviceGroupContentList).guid);
            Assert.Equal(query.Guid, Assert.Single(info.queryContentList).guid);
            // All.xml is only searched as text for the definition's Guid.
            Assert.Contains(v.Guid, File.ReadAllText(Path.Combine(ContentFileSystem.ListsDir, "Definitions", "All.xml")));
            // The scanner's manifest covers what was written.
            Assert.Contains("Detect/Detect_" + pkgGuid + ".xml", File.ReadAllText(Path.Combine(DB.LDLogonPath, "StateMgmt.manifest.xml")));
        }

        [Fact]
        public void PublishingTheGroupsAgainListsADevicesGroupOnce()
        {
            Content.StartPatchBiz();
            string vulId = Content.UniqueId("CVV");
            Vulnerability v = Content.ImportDefinition(vulId, "fix-" + vulId + ".exe");
            int pc = Content.NewComputer();
            ECustomGroup group = ECustomGroup.GetRoot(GroupMemberType.Computer, 1).NewGroup(Content.UniqueId("grp"));
            group.NewMember(pc);
            StateDefAssoc.AssociateContentWithTarget(v.ID, SDContentType.Vulnerability, group.ID, SDTargetType.DeviceGroup, SDActionType.Enforce);
            // After the first pass the device file already lists the group, so a second entry
            // after the second pass would mean a run adds to the list instead of replacing it.
            for (int run = 0; run < 2; run++)
            {
                new DeviceGroupSerializer().SerializeContent();
                new DeviceContentSerializer().SerializeContent();
            }
            string deviceId = DBCache.db.ExecuteRowP("SELECT DeviceID FROM Computer WHERE Computer_Idn = ?", pc)["DeviceID"].ToString();
            SDDeviceInfo info = Read<SDDeviceInfo>("Lists", "Devices", deviceId + ".deviceInfo.xml");
            Assert.Equal(group.Guid, Assert.Single(info.deviceGroupContentList).guid);
        }
    }
}

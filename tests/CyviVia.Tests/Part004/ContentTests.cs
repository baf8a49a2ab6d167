/*
 * Exercises content stored through the shared DBCache.db connection: saved queries turned into
 * SQL, content-to-target links, workflow steps and their audit rows, dashboards with charts,
 * device-count snapshots and trends, package file hashes, core sync queuing, script files, reports
 * and return-code templates. Each test makes its own rows, mostly with GUID or random names so
 * that runs against the same database don't collide. It saves them through the data classes and
 * reads them back, either through the same classes or with raw SQL, to check what was stored.
 * Several tests call TaskTests.NewComputer and use the int it returns as a Computer_Idn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.ChartData;
using CyviVia.ManagementSuite.Data.StateDefinition;
using CyviVia.ManagementSuite.Data.Workflow;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    /// <summary>
    /// Checks that a saved query's quoted-path filter, field list and sort survive the database and
    /// produce SQL that returns exactly the matching computers in the stated order.
    /// </summary>
    public class QueryTests
    {
        [Fact]
        public void SavedQueryTextBecomesSqlThatFindsTheDevice()
        {
            // A six-character GUID prefix keeps the LIKE pattern from matching computers left by
            // other runs.
            string name = "QRYPC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int computer = TaskTests.NewComputer(name);
            int other = TaskTests.NewComputer(name + "-other");
            // This name starts with "not-", so the pattern name% leaves it out, and only the two
            // computers above can match.
            TaskTests.NewComputer("not-" + name);
            // Both matching computers must also meet the OS condition for the expected rows to
            // hold.
            var query = new EQuery(0) { Name = "by-name-" + name, OwnerID = 1, Filter = "\"Computer\".\"Display Name\" LIKE \"" + name + "%\" AND \"Computer\".\"OS\".\"Name\" = \"Linux\"" };
            query.QueryFields = new List<QueryField> { new QueryField("IP", "\"Computer\".\"Network\".\"TCPIP\".\"Address\"", null) };
            // DESC on Display Name puts name-other before name: for example "QRYPC-ab12cd-other"
            // sorts after its prefix "QRYPC-ab12cd" ascending, so it comes first descending.
            query.QuerySorts = new List<QuerySort> { new QuerySort("\"Computer\".\"Display Name\" DESC") };
            query.SaveToDB();

            // The query is loaded again by ID so that the SQL is built from what was stored, not
            // from the object in memory.
            DataTable found = DBCache.db.ExecuteDataTable(EQuery.Find(query.ID).GetSQL());
            Assert.Equal(new[] { other, computer }, found.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["Computer_Idn"])).ToArray());
            // The field's column is read back as Address, the last segment of its path, not under
            // the IP label it was given.
            Assert.Equal("010.000.000.007", found.Rows[0]["Address"]);
        }
    }

    /// <summary>
    /// Checks that linking the same package to the same target twice keeps one association carrying
    /// the latest action, that it is found by the target's path or by the content, and that
    /// unlinking removes it.
    /// </summary>
    public class StateDefinitionTests
    {
        [Fact]
        public void ContentIsLinkedOncePerTargetAndFoundThroughTheTargetOrItsPath()
        {
            // Random.Next's upper bound is exclusive, so the package ID lies in 100000..899999; no
            // package row is created for it.
            int package = new Random().Next(100000, 900000);
            // ExecuteInsert returns the new row's ID, which is used below as the target ID.
            int ou = DBCache.db.ExecuteInsert("LDAPObjTargets", new[] { "Path" }, "OU=Sales,DC=example,DC=com");
            StateDefAssoc first = StateDefAssoc.AssociateContentWithTarget(package, SDContentType.Package, ou, SDTargetType.LDAPObject, SDActionType.ScanOnly);
            // Same content and target with a different action: the existing association is reused,
            // so the IDs match and its action becomes Enforce.
            StateDefAssoc again = StateDefAssoc.AssociateContentWithTarget(package, SDContentType.Package, ou, SDTargetType.LDAPObject, SDActionType.Enforce);
            Assert.Equal(first.ID, again.ID);

            // The lookup goes by the DN string, not by the target ID; Single fails if the package
            // appears twice.
            StateDefAssoc link = StateDefAssoc.GetAssociationsForLDAPObject("OU=Sales,DC=example,DC=com", SDTargetType.LDAPObject).Single(a => a.Content_Idn == package);
            Assert.Equal(SDActionType.Enforce, link.ActionType);
            Assert.Single(StateDefAssoc.GetAssociationsForContent(package, SDContentType.Package));

            StateDefAssoc.DisassociateContentWithTarget(package, SDContentType.Package, ou, SDTargetType.LDAPObject);
            Assert.Null(StateDefAssoc.GetAssociation(package, SDContentType.Package, ou, SDTargetType.LDAPObject));
        }
    }

    /// <summary>
    /// Checks that steps keep their list order when saved, that starting clears Stopped, that
    /// creation is audited once, and that deleting the workflow removes its steps.
    /// </summary>
    public class WorkflowTests
    {
        [Fact]
        public void WorkflowStepsAreKeptInOrderAndAudited()
        {
            EWorkflow workflow = EWorkflow.Add("rollout-" + Guid.NewGuid().ToString("N"), WorkflowTypeEnum.Patch, 1);
            Assert.True(workflow.ID > 0 && workflow.Stopped);
            workflow.AddStep(new DBWorkflowStep { Name = "pilot" });
            workflow.AddStep(new DBWorkflowStep { Name = "everyone" });
            // Steps is edited directly: inserting lab gives lab, pilot, everyone, and RemoveAt(2)
            // then drops everyone.
            workflow.Steps.Insert(0, new DBWorkflowStep { Name = "lab" });
            workflow.Steps.RemoveAt(2);
            // The saved steps are numbered by list position, so lab gets RunOrder 1 and pilot 2,
            // as checked after reload.
            workflow.SaveToDB(DBLoadSaveLevel.DerivedClass);
            Assert.True(workflow.Start());

            EWorkflow loaded = EWorkflow.Find(workflow.ID);
            Assert.False(loaded.Stopped);
            Assert.Equal(new[] { "lab", "pilot" }, loaded.Steps.Select(s => s.Name).ToArray());
            Assert.Equal(new[] { 1, 2 }, loaded.Steps.Select(s => s.RunOrder).ToArray());
            // The workflow name holds a GUID, so a count of exactly one create-project audit row
            // means only this Add wrote it.
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM Audit WHERE ItemName = ? AND EventName = ?", workflow.Name, AuditWorkflow.WFFeatureEvent_CreateProject));

            // Templates set on a loaded project before its steps are read leave the steps stored.
            EWorkflow again = EWorkflow.Find(workflow.ID);
            again.TargetedTemplates = new List<string>();
            again.SaveToDB(DBLoadSaveLevel.DerivedClass);
            // Both stored steps, lab and pilot, are still there after the second save.
            Assert.Equal(2, DBCache.db.ExecuteScalarP("SELECT count(*) FROM WorkflowStep WHERE Workflow_Idn = ?", workflow.ID));

            loaded.DeleteFromDB();
            // Deleting through the loaded copy also removes every WorkflowStep row of the
            // workflow.
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM WorkflowStep WHERE Workflow_Idn = ?", workflow.ID));
        }
    }

    /// <summary>
    /// Checks that a dashboard's charts and their settings round-trip, and that saving a second
    /// dashboard with the same owner and default tool takes that default from the first.
    /// </summary>
    public class DashboardTests
    {
        [Fact]
        public void DashboardKeepsItsChartsAndOneDefaultPerTool()
        {
            // A fresh console user keeps other users' dashboards out of the one-default-per-tool
            // rule.
            int owner = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\dash-" + Guid.NewGuid().ToString("N"));
            var first = new EDashboard { Name = "patch", OwnerID = owner, DefaultTool = ChartCategoryEnum.Patch };
            var chart = new DBChart("CyviVia.ManagementSuite.ChartData", "CyviVia.ManagementSuite.Data.ChartData.DeviceCountByComputerType", true) { ID = "devices" };
            chart.Settings.AddSetting("Title", "Devices");
            first.Charts.Add(chart);
            first.SaveToDB();
            var second = new EDashboard { Name = "patch 2", OwnerID = owner, DefaultTool = ChartCategoryEnum.Patch };
            second.SaveToDB();

            var loaded = (EDashboard)Exportable.LoadFromDB(typeof(EDashboard), first.ID);
            // The first dashboard's DefaultTool reads back as 0 because the second dashboard
            // claimed Patch.
            Assert.Equal(0, (int)loaded.DefaultTool);
            Assert.Equal("Devices", loaded.Charts.Single().Settings.GetSetting("Title"));
            Assert.Equal("devices", loaded.Charts[0].ID);
            Assert.Equal(ChartCategoryEnum.Patch, ((EDashboard)Exportable.LoadFromDB(typeof(EDashboard), second.ID)).DefaultTool);
        }
    }

    public class DeviceCountTests
    {
        /// <summary>
        /// Snapshots sit 30, 7.4, 6 and 0.1 days back. Asking for 7 days returns the 7.4-day one,
        /// the oldest inside the 7.5-day window, while the 30-day one falls outside it.
        /// </summary>
        [Fact]
        public void SnapshotOfNDaysAgoIsTheOldestWithinThoseDaysAndHalfADay()
        {
            // A random scope ID keeps other runs' snapshots out; scope + 1 is at most
            // int.MaxValue, so it cannot overflow.
            int scope = new Random().Next(100000, int.MaxValue);
            DateTime now = DateTime.Now;
            foreach (double daysAgo in new[] { 30.0, 7.4, 6.0, 0.1 })
                DBCache.db.ExecuteInsertP("DeviceCounts", new[] { "LogDate", "Scope_Idn" }, now.AddDays(-daysAgo), scope);
            // The one-second tolerance lets the stored date differ slightly from the DateTime that
            // was written.
            Assert.Equal(now.AddDays(-7.4), DeviceCounts.GetSnapshot(scope, 7).LogDate, TimeSpan.FromSeconds(1));
            // A scope with no rows yields null.
            Assert.Null(DeviceCounts.GetSnapshot(scope + 1, 7));
        }

        /// <summary>
        /// Three matching computers: scanned has inventory and vulnerability scans from the last
        /// hours, stale only an inventory scan 400 days old, and the third no scans at all.
        /// </summary>
        [Fact]
        public void SnapshotRecordsTheCountsOfEachScopeAndTheTrendReadsThemBack()
        {
            string name = "CNTPC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int scanned = TaskTests.NewComputer(name + "-1"), stale = TaskTests.NewComputer(name + "-2");
            TaskTests.NewComputer(name + "-3");
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET HWLastScanDate = ?, VALastScanDate = ? WHERE Computer_Idn = ?", DateTime.Now.AddHours(-1), DateTime.Now.AddHours(-2), scanned);
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET HWLastScanDate = ? WHERE Computer_Idn = ?", DateTime.Now.AddDays(-400), stale);
            var scope = new DBScope { Name = "counted " + name, ScopeType = 2, BNF = "\"Computer\".\"Display Name\" LIKE \"" + name + "%\"" };
            DB.Save(scope);
            // The scope must resolve before its devices can be counted.
            Assert.True(scope.Resolve());

            DeviceCounts now = DeviceCounts.QueryLatest(scope.ID, 30);
            // Expected counts: total 3; inventory 2 (scanned and stale); inventory up to date
            // within 30 days 1, since stale is 400 days old; vulnerability scanned 1 and up to
            // date 1, both only scanned.
            Assert.Equal(new[] { 3, 2, 1, 1, 1 }, new[] { now.Total, now.TotalInv, now.TotalInvUpToDate, now.TotalVulscan, now.TotalVulscanUpToDate });
            // Scope 0 is expected to include at least these three computers.
            Assert.True(DeviceCounts.QueryLatest(0, 30).Total >= 3);
            // The scope has no snapshot of today yet: the trend takes one.
            DataRow trend = DeviceCounts.GetTrendInfoAsTable(scope.ID, 30).Rows.Cast<DataRow>().Single();
            Assert.Equal(3, Convert.ToInt32(trend[DataStrings.ColumnHeader_TotalDevices]));
            Assert.Equal(2, Convert.ToInt32(trend[DataStrings.ColumnHeader_TotalInv]));
            Assert.Equal(1, Convert.ToInt32(trend[DataStrings.ColumnHeader_TotalVulscanUpToDate]));
            Assert.NotNull(DeviceCounts.GetLatestSnapshot());
        }
    }

    public class PackageTests
    {
        [Fact]
        public void PackageFileWithoutBothHashesIsReported()
        {
            var api = new PackageApi();
            // Every existing row gets both hashes first, so only the row inserted below can count
            // as unhashed.
            DBCache.db.ExecuteNonQuery("UPDATE PACKAGE_FILES_HASH SET HASH = 'h', SHA256HASH = 's'");
            Assert.False(api.HasUnhashedPackageFile());
            // This row has HASH but no SHA256HASH.
            DBCache.db.ExecuteInsert("PACKAGE_FILES_HASH", new[] { "FULL_PATH", "HASH" }, "\\\\core\\share\\setup.exe", "abc");
            Assert.True(api.HasUnhashedPackageFile());
            // Filling SHA256HASH on all rows again leaves the table with no unhashed file for
            // later tests.
            DBCache.db.ExecuteNonQuery("UPDATE PACKAGE_FILES_HASH SET SHA256HASH = 's'");
        }
    }

    public class CoreSyncTests
    {
        [Fact]
        public void ChangedSyncedItemIsQueuedForEachEnabledCoreUntilItsRevisionIsDone()
        {
            // The enabled sync target is disabled in the finally block, so queries saved by other
            // tests are no longer queued for it.
            int target = DBCache.db.ExecuteInsert("CoreSyncTarget", new[] { "CoreName", "Enabled" }, "core-" + Guid.NewGuid().ToString("N"), 1);
            try
            {
                var query = new EQuery(0) { Name = "synced-" + Guid.NewGuid().ToString("N"), Filter = "\"Computer\".\"Type\" = \"Server\"", OwnerID = 1, SyncEnabled = SyncEnabledEnum.Yes };
                query.SaveToDB();
                // Requests are keyed by sync type, found from the item's assembly and class names,
                // then by target and item Guid.
                CoreSyncType type = CoreSyncType.FindType(query.AssemblyName, query.ClassName);
                CoreSyncRequest request = CoreSyncRequest.Find(type.ID, target, query.Guid);
                Assert.Equal(CoreSyncActionEnum.Save, request.RequestedAction);
                var local = new EQuery(0) { Name = "local-" + Guid.NewGuid().ToString("N"), Filter = query.Filter, OwnerID = 1, SyncEnabled = SyncEnabledEnum.No };
                local.SaveToDB();
                // A query with sync turned off gets no request.
                Assert.Null(CoreSyncRequest.Find(type.ID, target, local.Guid));

                // The history entry marks this revision as done, so once the request is deleted,
                // AddMissingRequests does not queue it again.
                Assert.True(CoreSyncHistory.Add(request, CoreSyncStatusEnum.Succeeded));
                request.Delete();
                CoreSyncRequest.AddMissingRequests();
                Assert.Null(CoreSyncRequest.Find(type.ID, target, query.Guid));

                // Raising the stored revision makes the item changed again, so a new request with
                // Revision 1 is queued, while the history still holds only the one earlier entry.
                DBCache.db.ExecuteNonQueryP("UPDATE Query SET Revision = Revision + 1 WHERE Query_Idn = ?", query.ID);
                CoreSyncRequest.AddMissingRequests();
                Assert.Equal(1, CoreSyncRequest.Find(type.ID, target, query.Guid).Revision);
                Assert.Single(CoreSyncHistory.Find(target, type.ID, query.Guid));
            }
            finally
            {
                DBCache.db.ExecuteNonQueryP("UPDATE CoreSyncTarget SET Enabled = 0 WHERE CoreSyncTarget_Idn = ?", target);
            }
        }
    }

    public class ScriptTests
    {
        [Fact]
        public void ScriptContentIsWrittenBesideTheCoreAndReadBack()
        {
            string name = "inventory-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Saving also writes iniFileContent to iniFilePath; loading by name reads it back, and
            // deleting removes the file.
            EScript script = EScript.CreateNewEScript(1, ScriptType.Other, "scan now", name);
            script.iniFileContent = "[MACHINES]\r\nREMEXEC0=inventory.exe /f\r\n";
            script.SaveToDB();
            Assert.True(File.Exists(script.iniFilePath));

            EScript loaded = EScript.LoadEScriptFromDB(name);
            Assert.Equal(script.ID, loaded.ID);
            Assert.Contains("REMEXEC0=inventory.exe /f", loaded.iniFileContent);

            loaded.DeleteFromDB();
            Assert.False(File.Exists(script.iniFilePath));
        }
    }

    public class ReportTests
    {
        [Fact]
        public void CannedReportKeepsItsLayoutAndLocksItsGroups()
        {
            int owner = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\reports-" + Guid.NewGuid().ToString("N"));
            // A new Inventory group under the fresh owner's report root holds the report.
            ECustomGroup group = ECustomGroup.GetRoot(GroupMemberType.Report, owner).NewGroup("Inventory");
            var report = new EReport { Name = "devices-" + Guid.NewGuid().ToString("N"), Title = "Devices", OwnerID = owner, Layout = "<report/>" };
            report.SaveToDB();
            group.NewMember(report.ID);
            // Marking the report canned after it has become a group member and saving again makes
            // that group ReadOnly, as checked below.
            report.IsCanned = true;
            report.SaveToDB();

            EReport loaded = EReport.Find(report.ID);
            // Layout is set as a string but comes back as a byte array holding its UTF-8 text.
            Assert.Equal("<report/>", System.Text.Encoding.UTF8.GetString((byte[])loaded.Layout));
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT ReadOnly FROM CustomGroup WHERE CustomGroup_Idn = ?", group.ID));
        }

        [Fact]
        public void ReturnCodeTemplateMapsCodesForTasksOfItsPackageAndImportsOnce()
        {
            var template = new EReturnCodeTemplate { Name = "msi-" + Guid.NewGuid().ToString("N"), Type = (int)JOB_TYPE.SOFTWARE_DISTRIBUTION, OwnerID = 1 };
            template.Mappings = new List<DBReturnCodeMapping>
            {
                new DBReturnCodeMapping { ReturnCode = "0", MapToCode = (int)MACSTATUS.DONE, EnuDescription = "ok" },
                new DBReturnCodeMapping { ReturnCode = "1603", MapToCode = (int)MACSTATUS.FAILED, EnuDescription = "fatal" },
            };
            template.SaveToDB();
            // The package row points at the template, and the task is then pointed at the package,
            // so LoadByTaskId finds the template by going from task to package to template.
            int package = DBCache.db.ExecuteInsert("PACKAGE", new[] { "NAME", "ReturnCodeTemplate_Idn" }, "setup.msi", template.ID);
            var task = new ETask { Name = "install-" + Guid.NewGuid().ToString("N"), OwnerID = 1 };
            task.SaveToDB();
            DBCache.db.ExecuteNonQueryP("UPDATE LD_TASK SET PACKAGE_IDN = ? WHERE LD_TASK_IDN = ?", package, task.ID);

            EReturnCodeTemplate forTask = EReturnCodeTemplate.LoadByTaskId(task.ID);
            Assert.Equal(template.ID, forTask.ID);
            // Code 0 maps to DONE and so lists as a success code; 1603 maps to FAILED and lists as
            // a failure code.
            Assert.Equal(new[] { "0" }, DBReturnCodeMapping.LoadSuccessMappingsByTemplateId(template.ID));
            Assert.Equal(new[] { "1603" }, DBReturnCodeMapping.LoadFailedMappingsByTemplateId(template.ID));

            string file = Path.GetTempFileName();
            var container = new ExportableContainer("codes", 1);
            // The loaded template is renamed and its Guid cleared before export, so the import is
            // checked by the new name.
            forTask.Name += "-imported";
            forTask.Guid = null;
            container.Items.Add(forTask);
            File.WriteAllBytes(file, container.ExportToByteArray());
            new ReturnCodeImportManager(file).import();
            // Importing the same file a second time still leaves only one template with that name.
            new ReturnCodeImportManager(file).import();
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM ReturnCodeTemplate WHERE Name = ?", forTask.Name));
        }
    }
}

/*
 * Covers scheduled provisioning tasks: creating a task for a template, scheduling it, finding the
 * template a device should run, and resolving devices from a MAC address. The first two tests
 * insert the 'Server Provisioning' row into LD_SCHEDULE_EXE when it is missing, because each may
 * run first and needs that row. Names come from TemplateTests.Unique and templates from
 * NewTemplate, both imported statically.
 */
using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // Scheduled provisioning tasks of templates.
    [Collection("Part005")]
    public class SchedulingTests
    {
        [Fact]
        public void ProvisioningTaskIsCreatedForATemplateAndScheduled()
        {
            CyviViaDatabase db = DBCache.db;
            if (db.ExecuteScalarP("SELECT count(*) FROM LD_SCHEDULE_EXE WHERE EXE_NAME = 'Server Provisioning'") == 0)
                db.ExecuteInsert("LD_SCHEDULE_EXE", new[] { "EXE_NAME" }, "Server Provisioning");
            int templateId = NewTemplate("Scheduled");
            var scheduler = new PSchedulerTask(db);
            // A user id of 2 yields 0, meaning no task was made, while 3 yields a positive id.
            Assert.Equal(0, scheduler.CreateProvisioningTask(templateId, 2, 0));

            int taskId = scheduler.CreateProvisioningTask(templateId, 3, 0);
            Assert.True(taskId > 0);
            // The task name is the template name, then " - " and more text, and only the part
            // before the first separator is compared.
            Assert.Equal(new PTemplate(templateId).Name, db.ExecuteDataTableP("SELECT TASK_NAME FROM LD_TASK WHERE LD_TASK_IDN = ?", taskId).Rows[0][0].ToString().Split(new[] { " - " }, StringSplitOptions.None)[0]);
            Assert.True(scheduler.ScheduleTaskToStartNow(taskId));
        }

        [Fact]
        public void DeviceAskingForItsTaskGetsTheTaskAndItsTemplate()
        {
            CyviViaDatabase db = DBCache.db;
            if (db.ExecuteScalarP("SELECT count(*) FROM LD_SCHEDULE_EXE WHERE EXE_NAME = 'Server Provisioning'") == 0)
                db.ExecuteInsert("LD_SCHEDULE_EXE", new[] { "EXE_NAME" }, "Server Provisioning");
            int user;
            do   // users below 3 get no provisioning task
                user = db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, Unique("CORE\\tech"));
            while (user < 3);
            // A scope joined to the user through ConsoleUserScope, so the user the task is stamped
            // with has a scope.
            int scope = db.ExecuteInsert("Scope", new[] { "Name", "ScopeType" }, "All devices", 1);
            db.ExecuteInsert("ConsoleUserScope", new[] { "ConsoleUser_Idn", "Scope_Idn" }, user, scope);
            int templateId = NewTemplate("Lookup");
            NewAction(templateId, "step", Action_Types.Execute_file, "<parameters><application>a.exe</application></parameters>");
            int taskId = new PSchedulerTask(db).CreateProvisioningTask(templateId, user, 0);
            // Sets the status and scope user in the database directly, without going through the
            // scheduler.
            db.ExecuteNonQueryExact("UPDATE LD_TASK SET TASK_STATUS = 12, ScopeUser_Idn = ? WHERE LD_TASK_IDN = ?", user, taskId);
            int device = db.ExecuteInsert("Computer", new[] { "DeviceName" }, Unique("target"));
            // The LD_TASK_MACHINE row makes this the device's task. The idle device below has no
            // such row and gets no template.
            db.ExecuteInsert("LD_TASK_MACHINE", new[] { "LD_TASK_IDN", "COMPUTER_IDN", "MAC_STATUS" }, taskId, device, 4);

            int foundTask;
            Assert.Equal(templateId, TemplateFinder.GetTemplateForServer(device, true, out foundTask));
            Assert.Equal(taskId, foundTask);
            int other = db.ExecuteInsert("Computer", new[] { "DeviceName" }, Unique("idle"));
            // A result of 0 or below means no template was found for the device.
            Assert.True(TemplateFinder.GetTemplateForServer(other, true, out foundTask) <= 0);
        }

        [Fact]
        public void MacAddressSharedByFourDevicesMatchesNone()
        {
            CyviViaDatabase db = DBCache.db;
            // Twelve hex digits, random after the fixed first byte, so the MAC does not match
            // adapters from other runs.
            string mac = "02" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();
            for (int i = 0; i < 4; i++)
                db.ExecuteInsert("BoundAdapter", new[] { "Computer_Idn", "PhysAddress" }, db.ExecuteInsert("Computer", new[] { "DeviceName" }, Unique("clone")), mac);
            string err;
            // The CSV line is name;identifier, with the identifier read as a MAC address. Only the
            // first parsed server is used.
            BareMetalServer server = BareMetalServer.ServerListFromCsv("clone;" + mac, ServerIdentifierType.MACAddress, out err)[0];
            // A MAC found on four computers must resolve to no computer ids at all.
            Assert.Empty(TemplateFinder.GetComputerId(server.ServerIdentifiers.ToArray()));
        }
    }
}

/*
 * Checks task templates and policies. A template's machine targets carry over to a task made from
 * it, and a new default template of a type clears the old default. A policy targeted at a machine
 * is found once its owner's scope covers that machine, and a task's client policy is written to an
 * XML file with a hash.
 */
using System;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    public class TemplateTests
    {
        [Fact]
        public void TaskFromTemplateGetsTheTemplatesMachineTargets()
        {
            int computer = TaskTests.NewComputer("TEMPLPC");
            var template = new ETaskTemplate { Name = "template-" + Guid.NewGuid().ToString("N"), OwnerID = 1 };
            // One machine target; after reload, its ID is what GetMachineTargetIdList returns.
            template.AddTarget("TEMPLPC", computer, "Computer", "Machine");
            template.SaveToDB();

            ETaskTemplate loaded = ETaskTemplate.Find(template.ID);
            Assert.Equal(new[] { computer }, loaded.GetMachineTargetIdList().ToArray());
            ETask task = loaded.NewETaskFromTemplate();
            task.SaveToDB();
            // The task is saved first so that it has an ID to target; the machine then starts as
            // WAITING.
            loaded.CreateTaskTarget(task.ID);
            Assert.Equal(MACSTATUS.WAITING, task.GetTaskMachineStatus(computer));
        }

        [Fact]
        public void NewDefaultTemplateOfATypeTakesOverFromTheOldOne()
        {
            // Each call makes a new workspace template, marks it as default and saves it.
            Func<string, ETaskTemplate> newDefault = name =>
            {
                var template = new ETaskTemplate { Name = name + "-" + Guid.NewGuid().ToString("N"), OwnerID = 1 };
                template.SetTemplateType(ETaskTemplate.TaskTemplateType.WORKSPACE_TEMPLATE);
                template.SetTemplateAsDefault(true);
                template.SaveToDB();
                return template;
            };
            ETaskTemplate old = newDefault("workspace");
            Assert.Equal(old.ID, ETaskTemplate.GetDefaultTemplateByType(ETaskTemplate.TaskTemplateType.WORKSPACE_TEMPLATE).ID);
            ETaskTemplate current = newDefault("workspace 2");
            Assert.Equal(current.ID, ETaskTemplate.GetDefaultTemplateByType(ETaskTemplate.TaskTemplateType.WORKSPACE_TEMPLATE).ID);
            // The old template keeps its type but is no longer the default.
            ETaskTemplate cleared = ETaskTemplate.GetTemplatesByType(ETaskTemplate.TaskTemplateType.WORKSPACE_TEMPLATE).Single(t => t.ID == old.ID);
            Assert.False(cleared.IsDefaultTemplate);
            Assert.True(cleared.IsTemplateTypeOf(ETaskTemplate.TaskTemplateType.WORKSPACE_TEMPLATE));
        }
    }

    public class PolicyDeliveryTests
    {
        [Fact]
        public void PolicyTargetedAtAMachineIsFoundForItWhenItsOwnerSeesTheMachine()
        {
            int computer = TaskTests.NewComputer("POLPC-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            int user = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\policy-" + Guid.NewGuid().ToString("N"));
            string deviceName = DBCache.db.ExecuteRowP("SELECT DeviceName FROM Computer WHERE Computer_Idn = ?", computer)["DeviceName"].ToString();
            // The scope matches only this computer's device name, and linking it to the user
            // through ConsoleUserScope lets that user see the machine.
            var scope = new DBScope { Name = "scope-" + Guid.NewGuid().ToString("N"), ScopeType = 2, BNF = "\"Computer\".\"Device Name\" = \"" + deviceName + "\"" };
            DB.Save(scope);
            Assert.True(scope.Resolve());
            DBCache.db.ExecuteInsert("ConsoleUserScope", new[] { "ConsoleUser_Idn", "Scope_Idn" }, user, scope.ID);

            var api = new APMAPI();
            int cfg = api.AddPolicyConfiguration(new POLICY_CFG_DATA { polguid = Guid.NewGuid().ToString(), polCfgName = "Install agent", polCfgInfo = "info", cmdLine = "/install" });
            // The target belongs to the user; poldatecreated takes a time_t value from
            // DateTimeToTimeT.
            int target = api.AddTarget(new POLICY_TARGET_DATA { polcfgid = cfg, szPolName = "Install agent", poldatecreated = Database.DateTimeToTimeT(DateTime.Now), consoleuser_dbid = user });
            Assert.True(api.AddTargetMachByObjId(target, computer));

            CLIENT_POL_DATA policy;
            int err;
            // The policy comes back through the out parameter, and its config ID and command line
            // match what was added.
            Assert.True(api.FindFirstPolicyForMachine(computer, out policy, out err));
            Assert.Equal(cfg, policy.apmPolicyCfgIdn);
            Assert.Equal("/install", policy.cmdLineData);
        }
    }

    public class ClientPolicyTests
    {
        [Fact]
        public void TaskPolicyIsWrittenForTheClientWithItsHash()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            task.ClientPolicy = new ClientPolicy();
            task.ClientPolicy.PolicyInfo.ItemType = PolicyItemType.SWD;
            task.ClientPolicy.RunInfo.AddSetting("Package", "editor");
            // Saving writes the client policy to CP.{task ID}.xml in ClientPolicy.FileDirectory,
            // for example CP.42.xml for task 42, and records the file name on LD_TASK.
            task.SaveToDB();

            string file = DBCache.db.ExecuteRowP("SELECT ClientPolicyFile FROM LD_TASK WHERE LD_TASK_IDN = ?", task.ID)["ClientPolicyFile"].ToString();
            Assert.Equal(string.Format("CP.{0}.xml", task.ID), file);
            ClientPolicy written = ClientPolicy.FromFile(Path.Combine(ClientPolicy.FileDirectory, file));
            Assert.Equal(task.ID, written.PolicyInfo.TaskIdn);
            Assert.Equal("editor", written.RunInfo.GetSetting("Package"));
            // The written policy carries the task ID and a non-empty hash.
            Assert.False(string.IsNullOrEmpty(written.PolicyInfo.PolicyHash));
        }
    }
}

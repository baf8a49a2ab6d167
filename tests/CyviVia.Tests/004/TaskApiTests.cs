using System;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    public class TaskApiTests
    {
        [Fact]
        public void TaskApiTargetsEnumeratesAndUpdatesMachines()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            int a = TaskTests.NewComputer("APIPC1"), b = TaskTests.NewComputer("APIPC2");
            var api = new TaskApi();
            Assert.True(api.AddMachineToTaskWithObjid(task.ID, a));
            Assert.True(api.AddMachineToTaskWithObjid(task.ID, b));
            Assert.Equal(2, api.GetMachinesInTaskCount(task.ID));

            var seen = new List<int>();
            MACHINE_DATA m;
            for (bool more = api.FindFirstTaskMachine(task.ID, out m); more; more = api.FindNextTaskMachine(out m))
            {
                seen.Add(m.objid);
                Assert.Equal("10.0.0.7", m.szIP);
            }
            Assert.Equal(new[] { a, b }, seen.ToArray());

            Assert.True(api.SetTaskMachineStatusWithObjid(task.ID, b, (int)MACSTATUS.FAILED, 1603, 0));
            Assert.Equal(MACSTATUS.FAILED, task.GetTaskMachineStatus(b));

            Assert.True(api.GetMachineData(a, out m));
            Assert.Equal("APIPC1", m.szNetBIOSName);
            Assert.Equal("Linux", m.szOSType);
        }
    }

    public class TargetResolutionTests
    {
        [Fact]
        public void LdapUserTargetResolvesToTheMachinesTheUserOwns()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            string user = "CORP\\owner-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var apmUser = new APM_Policy_User { USER_NAME = user, OBJECT_TYPE = (int)LDAP_OBJECT_TYPE.USER };
            DB.Save(apmUser);
            TaskMachine.AddLdapObject(DBCache.db, task.ID, apmUser.ID);
            int owned = TaskTests.NewComputer("OWNEDPC");
            TaskTests.NewComputer("OTHERPC");
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET PrimaryOwner = ? WHERE Computer_Idn = ?", user, owned);

            var resolution = new TaskMachineResolution();
            ResolvedTaskMachine[] found = resolution.ResolveLDAPUsers(task.ID);
            Assert.Single(found);
            Assert.Equal(owned, found[0].computerIdn);

            Assert.True(resolution.InsertResolvedMachine(found[0].apmPolicyUsersIdn, owned, task.ID));
            Assert.Empty(resolution.ResolveLDAPUsers(task.ID));
        }
    }

    public class TaskCompletionTests
    {
        [Fact]
        public void TaskStatusFollowsItsMachinesAndDelegatedStatusIsKept()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            int a = TaskTests.NewComputer("DONEPC1"), b = TaskTests.NewComputer("DONEPC2");
            TaskMachine.AddComputersToTask(DBCache.db, task.ID, new[] { a, b });
            var completion = new TaskCompletion();
            Assert.True(completion.SetTaskMachineStatusWithObjid(task.ID, a, (int)MACSTATUS.DONE, 0, 0));
            Assert.Equal((int)STATUS.DONEPARTIAL, completion.UpdateTaskStatus(task.ID));
            Assert.True(completion.SetTaskMachineStatusWithObjid(task.ID, b, (int)MACSTATUS.DONE, 0, 0));
            Assert.Equal((int)STATUS.DONEALL, completion.UpdateTaskStatus(task.ID));
            Assert.Equal(STATUS.DONEALL, task.GetTaskStatus());

            int delegated = DBCache.db.ExecuteInsert("DelegatedTask", new[] { "DelegatingTask_IDN", "DelegatingCoreName" }, task.ID, "OTHERCORE");
            DelegatedTaskMachine.SetDelegatedTaskMachineStatus(DBCache.db, delegated, a, (int)MACSTATUS.WORKING, 0);
            DelegatedTaskMachine.SetDelegatedTaskMachineStatus(DBCache.db, delegated, a, (int)MACSTATUS.DONE, 0);
            Assert.Equal((int)MACSTATUS.DONE, DBCache.db.ExecuteScalarP("SELECT MachineStatus FROM DelegatedStatus WHERE DelegatedTask_Idn = ? AND Computer_Idn = ?", delegated, a));
            TaskBnfMacros.SetBnfMacros(DBCache.db, task.ID, "%OS%=Linux");
            TaskBnfMacros.SetBnfMacros(DBCache.db, task.ID, "%OS%=Windows");
            Assert.Equal("%OS%=Windows", TaskBnfMacros.GetBnfMacros(DBCache.db, task.ID));
        }
    }
}

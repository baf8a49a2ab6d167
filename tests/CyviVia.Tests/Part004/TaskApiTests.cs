/*
 * Runs the task API against the shared test database: targeting machines to a task and walking
 * them with a first/next cursor, registering devices by adapter address and tracking them in the
 * PXE holding queue, holding scripts in the database until they are written out, recording
 * self-healing events per package, and computing time-zone-aware start times. Each test builds its
 * own rows with helpers from other test classes. SchedulerTests.NewTask creates a held task, and
 * TaskTests.NewComputer inserts a computer with its TCP and Operating_System rows. Names carry
 * GUID fragments so they stay unique across runs. TargetResolutionTests resolves LDAP user and
 * container targets to computers. TaskCompletionTests rolls task status up from machine status and
 * checks delegated status and BNF macros.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    /// <summary>
    /// The FindNext calls take no task or device id, so they continue from state the same TaskApi
    /// instance kept from its FindFirst call. Each test creates its own instance.
    /// </summary>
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
            // The count reflects the two rows just added to this task, so a and b must be distinct
            // computers.
            Assert.Equal(2, api.GetMachinesInTaskCount(task.ID));

            var seen = new List<int>();
            MACHINE_DATA m;
            // FindFirst returns false when the task has no machines, so the body never runs in
            // that case. Otherwise each FindNext moves on until it returns false. The assertion
            // after the loop expects the machines in the order they were added.
            for (bool more = api.FindFirstTaskMachine(task.ID, out m); more; more = api.FindNextTaskMachine(out m))
            {
                seen.Add(m.objid);
                Assert.Equal("10.0.0.7", m.szIP);
            }
            Assert.Equal(new[] { a, b }, seen.ToArray());

            // The values after the status are a return code and a final 0, passed as they stand.
            // The status is read back through ETask, which checks that the API wrote what the task
            // model reads.
            Assert.True(api.SetTaskMachineStatusWithObjid(task.ID, b, (int)MACSTATUS.FAILED, 1603, 0));
            Assert.Equal(MACSTATUS.FAILED, task.GetTaskMachineStatus(b));

            // The name comes from the Computer row and the OS type from the Operating_System row
            // that NewComputer inserted.
            Assert.True(api.GetMachineData(a, out m));
            Assert.Equal("APIPC1", m.szNetBIOSName);
            Assert.Equal("Linux", m.szOSType);
        }

        [Fact]
        public void DeviceAddedThroughTheApiIsFoundByItsAdapterAndHeldForPxe()
        {
            var api = new TaskApi();
            // Six fixed hex digits plus six random uppercase hex digits make a 12-digit MAC
            // address unique to this run, so the lookups below cannot match a device left by an
            // earlier run.
            string mac = "00A0C9" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            // AddMachineEx returns the new computer id, which the MAC lookup must find again.
            int device = api.AddMachineEx("PXEPC", "pxepc", "{" + Guid.NewGuid() + "}", mac, "10.0.0.9", "Workstation", null, "core");
            int found;
            Assert.True(api.FindObjidViaMACAddress(mac, out found));
            Assert.Equal(device, found);
            string[] macs;
            // Exactly one address is listed: the one passed to AddMachineEx.
            Assert.True(api.GetMachineMacAddresses(device, out macs));
            Assert.Equal(new[] { mac }, macs);
            DBCache.db.ExecuteNonQueryP("UPDATE BoundAdapter SET IPAddress = ?, SubnetMask = ? WHERE Computer_Idn = ?", "010.000.000.009", "255.255.255.0", device);
            BoundAdapterAddress adapter;
            // With one adapter, FindFirst succeeds and the following FindNext on the same instance
            // returns false.
            Assert.True(api.FindFirstBoundAdapterAddress(device, out adapter));
            Assert.Equal(mac, adapter.macAddress);
            Assert.Equal("10.0.0.9", adapter.ipAddress);
            Assert.False(api.FindNextBoundAdapterAddress(out adapter));

            // Until a PXEHoldingQueue row exists for the device, its MAC is not reported as held.
            Assert.False(api.IsPxeHoldingQueueServer(mac));
            DBCache.db.ExecuteInsert("PXEHoldingQueue", new[] { "Computer_Idn" }, device);
            Assert.True(api.IsPxeHoldingQueueServer(mac));
            // The status can be set more than once, and the last value written is the one read
            // back.
            Assert.True(api.SetPxeHoldingQueueStatus(device, "Holding"));
            Assert.True(api.SetPxeHoldingQueueStatus(device, "Released"));
            Assert.Equal("Released", api.GetPxeHoldingQueueStatus(device));

            // A new address is written though the host name stays the same.
            DBCache.db.ExecuteNonQueryP("UPDATE TCP SET HostName = ? WHERE Computer_Idn = ?", "pxepc", device);
            // The device is matched on its MAC address, so the existing id comes back and no new
            // computer is inserted.
            Assert.Equal(device, api.InsertOrUpdateMachineInDb(new MACHINE_DATA { szMACAddress = mac, szDisplayName = "pxepc", szIP = "10.0.0.10", szHostName = "pxepc" }));
            Assert.Equal("010.000.000.010", DBCache.db.ExecuteRowP("SELECT Address FROM TCP WHERE Computer_Idn = ?", device)["Address"]);
        }

        [Fact]
        public void ScriptIsKeptInTheDatabaseUntilItIsWrittenOut()
        {
            var api = new TaskApi();
            // ExecuteInsert returns the new ConsoleUser id. That id owns the script and also makes
            // the script's file name unique.
            int owner = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\scripts-" + Guid.NewGuid().ToString("N"));
            // The false argument is passed as it stands. Only the Private flag landing in the
            // Script row is checked.
            int script = api.AddScriptTableEntry(new TCScript { FileName = "nightly-" + owner + ".ini", Description = "nightly", ConsoleUser_Idn = owner, Private = 1 }, false);
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT Private FROM Script WHERE Script_Idn = ?", script));

            // GetTempFileName creates the file on disk, and it exists until WriteScriptToDB
            // consumes it.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "[MACHINES]\r\nREMEXEC0=setup.exe\r\n");
            // WriteScriptToDB stores the file's name and contents, deletes the file and returns
            // the id of the held script.
            int held = api.WriteScriptToDB(file);
            Assert.False(File.Exists(file));
            DataSet ds;
            Assert.True(api.ReadScriptFromDB(held, out ds));
            // Only the bare file name is kept, not the temporary directory.
            Assert.Equal(Path.GetFileName(file), ds.Tables[0].Rows[0]["SCRIPT_FILENAME"]);
            Assert.Contains("REMEXEC0=setup.exe", (string)ds.Tables[0].Rows[0]["SCRIPT_CONTENTS"]);

            // Written out to the install's scripts folder, it leaves the database.
            string scripts = Directory.CreateDirectory(Path.Combine(DB.LDMainPath, "scripts")).FullName;
            // The scripts folder under DB.LDMainPath is created first so the write has somewhere
            // to go.
            Assert.True(api.WriteScriptToDisk(held));
            Assert.Contains("REMEXEC0=setup.exe", File.ReadAllText(Path.Combine(scripts, Path.GetFileName(file))));
            Assert.True(api.ReadScriptFromDB(held, out ds));
            // Reading still succeeds after the script has left the database, but the table comes
            // back with no rows.
            Assert.Equal(0, ds.Tables[0].Rows.Count);
        }

        [Fact]
        public void SelfHealingEventIsRecordedForItsPackageAndFoundAgain()
        {
            var api = new TaskApi();
            string name = "editor-" + Guid.NewGuid().ToString("N");
            // AddPackage returns the new id, and FindPackage finds it by the same name and path
            // pair.
            int package = api.AddPackage(name, "\\\\core\\share\\editor.msi");
            Assert.Equal(package, api.FindPackage(name, "\\\\core\\share\\editor.msi"));
            int device = TaskTests.NewComputer("HEALPC");
            // Event times are time_t values in seconds, so when + 60 below is one minute later.
            int when = Database.DateTimeToTimeT(new DateTime(2026, 3, 1, 10, 30, 0));
            Assert.False(api.DoesEventExist(device, package, 3, when));
            Assert.True(api.AddEvent(device, package, new EVENT_HEAL { eventCode = 3, eventTime = when, szCommandLine = "repair.exe /q" }) > 0);
            Assert.True(api.DoesEventExist(device, package, 3, when));
            // Events match on their exact time: the same device, package and code one minute later
            // finds nothing.
            Assert.False(api.DoesEventExist(device, package, 3, when + 60));
            // PurgeEvents with these arguments removes the event just recorded.
            Assert.True(api.PurgeEvents(3, 2, 2026));
            Assert.False(api.DoesEventExist(device, package, 3, when));
        }

        [Fact]
        public void TimeZoneAwareTaskStartsWhenItsTargetsClockReadsTheStartTime()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            int device = TaskTests.NewComputer("TZPC");
            // The computer is added through TaskMachine directly, giving the task one target whose
            // client info carries a time zone.
            TaskMachine.AddComputerToTask(DBCache.db, task.ID, device);
            // The target's client info puts it five hours ahead of GMT, with daylight saving off.
            DBCache.db.ExecuteInsert("PWM_CLIENT_INFO", new[] { "Computer_Idn", "Time_Zone", "Daylight_Saving" }, device, "GMT+05:00", 0);
            DateTime start = DateTime.Now.AddHours(1), next;
            string zone;
            // The local moment the task should start comes back in next, and the zone text comes
            // back in zone.
            Assert.True(new TaskApi().NextStartForTimeZoneAwareTask(task.ID, DateTime.Now, start, out next, out zone));
            Assert.StartsWith("GMT+05:00", zone);
            // The fixed +5 hour zone is built in code rather than looked up, so the check does not
            // depend on the zones installed locally. For example, if start is 14:00 local, then
            // next converted to UTC+5 must read 14:00.
            var plus5 = TimeZoneInfo.CreateCustomTimeZone("UTC+5", TimeSpan.FromHours(5), "UTC+5", "UTC+5");
            Assert.Equal(start.TimeOfDay, TimeZoneInfo.ConvertTime(next, TimeZoneInfo.Local, plus5).TimeOfDay);
        }
    }

    /// <summary>
    /// LDAP objects are saved as APM_Policy_User rows and attached to a task. Resolution returns
    /// the computers that match them and are not yet recorded for that task.
    /// </summary>
    public class TargetResolutionTests
    {
        [Fact]
        public void LdapUserTargetResolvesToTheMachinesTheUserOwns()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            string user = "CORP\\owner-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A USER-type object carries the user name, which resolution matches against
            // Computer.PrimaryOwner.
            var apmUser = new APM_Policy_User { USER_NAME = user, OBJECT_TYPE = (int)LDAP_OBJECT_TYPE.USER };
            DB.Save(apmUser);
            TaskMachine.AddLdapObject(DBCache.db, task.ID, apmUser.ID);
            int owned = TaskTests.NewComputer("OWNEDPC");
            // This second computer has no owner set, which shows that resolution does not return
            // every computer.
            TaskTests.NewComputer("OTHERPC");
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET PrimaryOwner = ? WHERE Computer_Idn = ?", user, owned);

            var resolution = new TaskMachineResolution();
            ResolvedTaskMachine[] found = resolution.ResolveLDAPUsers(task.ID);
            Assert.Single(found);
            Assert.Equal(owned, found[0].computerIdn);

            // Once the user and computer pair is recorded for the task, later resolution leaves it
            // out, so the next call returns nothing.
            Assert.True(resolution.InsertResolvedMachine(found[0].apmPolicyUsersIdn, owned, task.ID));
            Assert.Empty(resolution.ResolveLDAPUsers(task.ID));
        }

        [Fact]
        public void LdapContainerTargetResolvesToItsMachinesAndLetsGoOfOneThatMovedOut()
        {
            ETask task = SchedulerTests.NewTask(STATUS.HOLD, DateTime.MinValue);
            string ou = "OU=Sales-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ",DC=example,DC=com";
            var container = new APM_Policy_User { USER_NAME = ou, OBJECT_TYPE = (int)LDAP_OBJECT_TYPE.MACHINE };
            DB.Save(container);
            TaskMachine.AddLdapObject(DBCache.db, task.ID, container.ID);
            int stays = TaskTests.NewComputer("OUPC1"), moves = TaskTests.NewComputer("OUPC2");
            TaskTests.NewComputer("OUPC3");
            // Only the first two computers are placed in the container; the third stays outside
            // it.
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET LDAPLocation = ?, ComputerLocation = ? WHERE Computer_Idn IN (?, ?)", ou, "example.com/Sales", stays, moves);

            var resolution = new TaskMachineResolution();
            ResolvedTaskMachine[] found = resolution.ResolveLDAPMachines(task.ID, false);
            // The order of the results is not guaranteed, so the ids are sorted before comparing.
            Assert.Equal(new[] { stays, moves }, found.Select(m => m.computerIdn).OrderBy(i => i).ToArray());
            foreach (ResolvedTaskMachine machine in found)
            {
                // Each machine is both recorded as resolved and added as a target. With both in
                // place, the next resolution is empty.
                resolution.InsertResolvedMachine(machine.apmPolicyUsersIdn, machine.computerIdn, task.ID);
                TaskMachine.AddComputerToTask(DBCache.db, task.ID, machine.computerIdn);
            }
            Assert.Empty(resolution.ResolveLDAPMachines(task.ID, false));

            // One computer moves to another OU, and every task machine is marked ACTIVE with the
            // source type value used here, setting up the cleanup.
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET LDAPLocation = ? WHERE Computer_Idn = ?", "OU=Other,DC=example,DC=com", moves);
            DBCache.db.ExecuteNonQueryP("UPDATE LD_TASK_MACHINE SET MAC_STATUS = ?, MAC_RETCODE = ?, SOURCE_TYPE = ? WHERE LD_TASK_IDN = ?", (int)MACSTATUS.ACTIVE, 0, 5, task.ID);
            // Cleanup drops the task machine whose computer left the container. That leaves one
            // target, and it keeps its ACTIVE status.
            Assert.True(resolution.CleanupOrphanedLDAPTaskMachines(task.ID, false));
            Assert.Equal(1, TaskMachine.GetTargetedMachinesCount(DBCache.db, task.ID));
            Assert.Equal(MACSTATUS.ACTIVE, task.GetTaskMachineStatus(stays));

            // A machine targeted by its canonical name (location/device name) is found through the
            // canonical names kept for the computers.
            string device = "OUPC4-" + task.ID;
            int named = TaskTests.NewComputer(device);
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET ComputerLocation = ? WHERE Computer_Idn = ?", "example.com/Sales", named);
            var byName = new APM_Policy_User { USER_NAME = "CN=" + device + "," + ou, OBJECT_TYPE = (int)LDAP_OBJECT_TYPE.MACHINE, CANONICAL_NAME = "EXAMPLE.COM/SALES/" + device };
            DB.Save(byName);
            TaskMachine.AddLdapObject(DBCache.db, task.ID, byName.ID);
            // Canonical names are resolved for the computers before the canonical-name target can
            // match. Only the computer named by the new object is returned.
            Assert.True(resolution.ResolveCanonicalNamesForAllComputers());
            Assert.Equal(new[] { named }, resolution.ResolveLDAPMachines(task.ID, true).Select(m => m.computerIdn).ToArray());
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
            // With one of two machines DONE, the rolled-up status is DONEPARTIAL, returned as an
            // int.
            Assert.True(completion.SetTaskMachineStatusWithObjid(task.ID, a, (int)MACSTATUS.DONE, 0, 0));
            Assert.Equal((int)STATUS.DONEPARTIAL, completion.UpdateTaskStatus(task.ID));
            Assert.True(completion.SetTaskMachineStatusWithObjid(task.ID, b, (int)MACSTATUS.DONE, 0, 0));
            // With both machines DONE it becomes DONEALL, and the task model reads the same value.
            Assert.Equal((int)STATUS.DONEALL, completion.UpdateTaskStatus(task.ID));
            Assert.Equal(STATUS.DONEALL, task.GetTaskStatus());
            Assert.True(TaskApi.IsTaskMachinesAllSucessfull(DBCache.db, task.ID));
            // An adapter row linked through TCP.NetworkSoftware_Idn supplies the MAC address that
            // GetTaskTargetedMachineData reports.
            int adapter = DBCache.db.ExecuteInsert("NetworkSoftware", new[] { "Computer_Idn", "NicAddress" }, a, "00A0C9000001");
            DBCache.db.ExecuteNonQueryP("UPDATE TCP SET NetworkSoftware_Idn = ?, NetBIOSRes = ? WHERE Computer_Idn = ?", adapter, "DONEPC1", a);
            TASK_DATA taskData;
            TASK_CFG_DATA cfgData;
            SNAPIN_DATA snapinData;
            MACHINE_DATA machine;
            Assert.True(completion.GetTaskTargetedMachineData(task.ID, a, out taskData, out cfgData, out snapinData, out machine));
            Assert.Equal("00A0C9000001", machine.szMACAddress);
            Assert.Equal((int)MACSTATUS.DONE, machine.iStatus);

            // This row records the task as delegated from another core.
            int delegated = DBCache.db.ExecuteInsert("DelegatedTask", new[] { "DelegatingTask_IDN", "DelegatingCoreName" }, task.ID, "OTHERCORE");
            DelegatedTaskMachine.SetDelegatedTaskMachineStatus(DBCache.db, delegated, a, (int)MACSTATUS.WORKING, 0);
            DelegatedTaskMachine.SetDelegatedTaskMachineStatus(DBCache.db, delegated, a, (int)MACSTATUS.DONE, 0);
            // After two status writes, the later value is the one read back.
            Assert.Equal((int)MACSTATUS.DONE, DBCache.db.ExecuteScalarP("SELECT MachineStatus FROM DelegatedStatus WHERE DelegatedTask_Idn = ? AND Computer_Idn = ?", delegated, a));
            TaskBnfMacros.SetBnfMacros(DBCache.db, task.ID, "%OS%=Linux");
            TaskBnfMacros.SetBnfMacros(DBCache.db, task.ID, "%OS%=Windows");
            // Setting the macros twice leaves only the second string.
            Assert.Equal("%OS%=Windows", TaskBnfMacros.GetBnfMacros(DBCache.db, task.ID));
        }
    }
}

/*
 * Covers the task model's lifecycle against the shared database, plus the NewComputer helper the
 * other Part004 tests use to create targets. NewComputer inserts a Computer row, then TCP and
 * Operating_System rows keyed to its id; the address is zero-padded and the API tests expect it
 * back unpadded. One test saves a task with an override, records task and machine status, reloads
 * it and copies it. The other deletes a task and checks which rows and unmanaged devices go with
 * it.
 */
using System;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    public class TaskTests
    {
        /// <summary>
        /// Returns the new Computer_Idn. Repeated names are allowed because each call gets a fresh
        /// uppercase GUID as its DeviceID.
        /// </summary>
        internal static int NewComputer(string name)
        {
            CyviViaDatabase db = DBCache.db;
            int id = db.ExecuteInsert("Computer", new[] { "DeviceName", "DisplayName", "DeviceID", "Type" }, name, name, "{" + Guid.NewGuid().ToString().ToUpper() + "}", "Server");
            // The host name is the lowercased name plus a domain suffix. Address and mask are
            // zero-padded per octet.
            db.ExecuteInsert("TCP", new[] { "Computer_Idn", "Address", "HostName", "SubnetMask" }, id, "010.000.000.007", name.ToLower() + ".example", "255.255.255.000");
            db.ExecuteInsert("Operating_System", new[] { "Computer_Idn", "OSType", "Version" }, id, "Linux", "6.1");
            return id;
        }

        [Fact]
        public void TaskIsCreatedScheduledTrackedAndCopied()
        {
            int computer = NewComputer("TASKPC-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            var task = new ETask { Name = "deploy-" + Guid.NewGuid().ToString("N"), OwnerID = 1 };
            // The override is set before SaveToDB so it is saved with the task and survives Find.
            task.SetOverride("RebootAction", "never");
            task.SaveToDB();
            Assert.True(task.ID > 0);
            TaskMachine.AddComputerToTask(DBCache.db, task.ID, computer);

            task.SetMachineStatus(computer, MACSTATUS.DONE);
            task.SetTaskStatus(STATUS.DONE);
            ETask loaded = ETask.Find(task.ID);
            Assert.Equal("never", loaded.GetOverride("RebootAction", null));
            Assert.Equal(STATUS.DONE, loaded.GetTaskStatus());
            Assert.Equal(MACSTATUS.DONE, loaded.GetTaskMachineStatus(computer));

            // Copy(1, 0, true) is passed as it stands. The copy gets a new id and starts on HOLD
            // although the source is DONE. It keeps the one target and the override.
            ETask copy = loaded.Copy(1, 0, true);
            Assert.NotEqual(task.ID, copy.ID);
            Assert.Equal(STATUS.HOLD, copy.GetTaskStatus());
            Assert.Equal(1, TaskMachine.GetTargetedMachinesCount(DBCache.db, copy.ID));
            Assert.Equal("never", ETask.Find(copy.ID).GetOverride("RebootAction", null));
        }

        [Fact]
        public void TaskIsDeletedWithItsRowsAndTheUnmanagedDevicesOnlyItFound()
        {
            string name = "UDDPC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int found = NewComputer(name), shared = NewComputer(name + "-shared"), managed = NewComputer(name + "-managed");
            // found and shared are marked as unmanaged devices; managed is not.
            DBCache.db.ExecuteNonQueryP("UPDATE Computer SET ScanType = ? WHERE Computer_Idn IN (?, ?)", "Unmanaged Device", found, shared);
            var task = new ETask { Name = "discover-" + name, OwnerID = 1 };
            task.SaveToDB();
            var other = new ETask { Name = "other-" + name, OwnerID = 1 };
            other.SaveToDB();
            TaskMachine.AddComputersToTask(DBCache.db, task.ID, new[] { found, shared, managed });
            // shared is also a target of another task, so deleting the first task must keep it.
            TaskMachine.AddComputerToTask(DBCache.db, other.ID, shared);
            TaskBnfMacros.SetBnfMacros(DBCache.db, task.ID, "%OS%=Linux");

            task.DeleteFromDB();
            CyviViaDatabase db = DBCache.db;
            Assert.Equal(0, db.ExecuteScalarP("SELECT count(*) FROM LD_TASK WHERE LD_TASK_IDN = ?", task.ID));
            Assert.Equal(0, db.ExecuteScalarP("SELECT count(*) FROM LD_TASK_MACHINE WHERE LD_TASK_IDN = ?", task.ID));
            Assert.Equal(0, db.ExecuteScalarP("SELECT count(*) FROM TaskBnfMacros WHERE LD_TASK_IDN = ?", task.ID));
            // Only found disappears: shared survives through the other task, and managed survives
            // because it is not an unmanaged device.
            Assert.Equal(new[] { shared, managed }, db.ExecuteDataTableP("SELECT Computer_Idn FROM Computer WHERE Computer_Idn IN (?, ?, ?) ORDER BY Computer_Idn", found, shared, managed)
                .Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray());
        }
    }
}

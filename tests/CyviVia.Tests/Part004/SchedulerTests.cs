/*
 * Provides NewTask, which other tests use to make scheduled tasks. It also checks that a due
 * waiting task is picked up with only its failed machines put back to waiting, and that cancelling
 * a task that never ran puts it on hold.
 */
using System;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    public class SchedulerTests
    {
        /// <summary>
        /// Each task gets its own LD_SCHEDULE_EXE row, and its config names that exe, so
        /// FindReadyTask can report the exe's UNC path.
        /// </summary>
        internal static ETask NewTask(STATUS status, DateTime nextStart)
        {
            string exe = "exe-" + Guid.NewGuid().ToString("N");
            DBCache.db.ExecuteInsert("LD_SCHEDULE_EXE", new[] { "EXE_NAME", "EXE_UNC" }, exe, "/opt/ldmain/" + exe);
            var task = new ETask { Name = "task-" + Guid.NewGuid().ToString("N"), OwnerID = 1, taskStatus = status, timeNextStart = nextStart };
            task.taskConfig.Cfg_Name = "cfg-" + exe;
            task.taskConfig.ScheduleExeName = exe;
            task.SaveToDB();
            return task;
        }

        [Fact]
        public void DueTaskIsHandedToTheSchedulerWithItsFailedMachinesRetargeted()
        {
            // Other tests' waiting and start-now tasks are held, so that this one is the task that is due.
            DBCache.db.ExecuteNonQueryP("UPDATE LD_TASK SET TASK_STATUS = ? WHERE TASK_STATUS IN (?, ?)", (int)STATUS.HOLD, (int)STATUS.WAITING, (int)STATUS.DO_NOW);
            // A start time five minutes in the past makes the task due.
            ETask task = NewTask(STATUS.WAITING, DateTime.Now.AddMinutes(-5));
            int failed = TaskTests.NewComputer("SCHED1"), done = TaskTests.NewComputer("SCHED2");
            TaskMachine.AddComputersToTask(DBCache.db, task.ID, new[] { failed, done });
            task.SetMachineStatus(failed, MACSTATUS.FAILED);
            task.SetMachineStatus(done, MACSTATUS.DONE);

            var job = new JOBDATA();
            Assert.True(SchedulerTasks.FindReadyTask(DBCache.db, ref job));
            Assert.Equal(task.ID, job.taskid);
            Assert.EndsWith(task.taskConfig.ScheduleExeName, job.exeUnc);
            Assert.Equal(MACSTATUS.WAITING, task.GetTaskMachineStatus(failed));
            Assert.Equal(MACSTATUS.DONE, task.GetTaskMachineStatus(done));
            // Marking the task done keeps it from being picked up again.
            task.SetTaskStatus(STATUS.DONE);
        }

        [Fact]
        public void CancelledTaskThatNeverRanIsHeld()
        {
            ETask task = NewTask(STATUS.HOLD, DateTime.MinValue);
            task.SetTaskStatus(STATUS.CANCEL_REQUESTED);
            // An empty ID array is passed, yet the task still goes from CANCEL_REQUESTED to HOLD.
            new SchedulerInterface().CancelTasks(new int[0]);
            Assert.Equal(STATUS.HOLD, task.GetTaskStatus());
        }
    }
}

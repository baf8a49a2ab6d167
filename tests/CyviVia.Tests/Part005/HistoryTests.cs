/*
 * Drives PPreHistoric.Historicalize, which turns a template, an LD_TASK row and a device into a
 * history task with entries for the template's actions. The tests then check what those entries
 * hold. Templates and actions come from the statically imported TemplateTests helpers, and devices
 * come from ServiceTests.Device. Each test makes its own LD_TASK row and device, so queries by
 * task or device see only that test's history. Three inputs are checked: status written after the
 * run with WriteActionStatus, a PROV_RETRY_ACTION row inserted before the run, and an entry
 * injected into the task afterwards.
 */
using System;
using System.Collections;
using System.Linq;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using CyviVia.Provisioning.Data;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // A template's run on a device: its history task and entries.
    [Collection("Part005")]
    public class HistoryTests
    {
        /// <summary>
        /// Inserts an LD_TASK row whose name ends in 6 random hex digits and returns its new key.
        /// Historicalize and PROV_RETRY_ACTION rows refer to this key.
        /// </summary>
        static int LdTask()
        {
            return DBCache.db.ExecuteInsert("LD_TASK", new[] { "TASK_NAME" }, "provision " + Guid.NewGuid().ToString("N").Substring(0, 6));
        }

        /// <summary>
        /// Reads a task's entries and sorts them by SectionOrder, so the name checks don't rest on
        /// the order Read returns. If Read returns false, the assertion message comes from Msg on
        /// the PError it filled in.
        /// </summary>
        static PHistoryEntry[] Entries(int templateId, PHistoryTask task)
        {
            PError err = null;
            ArrayList list;
            Assert.True(PHistoryEntry.Read(templateId, task.Id, out list, ref err), Msg(err));
            return list.Cast<PHistoryEntry>().OrderBy(e => e.SectionOrder).ToArray();
        }

        [Fact]
        public void RunOfATemplateRecordsEachActionAndItsReportedState()
        {
            int templateId = NewTemplate("Run");
            NewAction(templateId, "first", Action_Types.Execute_file, "<parameters><application>a.exe</application></parameters>");
            NewAction(templateId, "second", Action_Types.Execute_file, "<parameters><application>b.exe</application></parameters>");
            int device = ServiceTests.Device(), ldTask = LdTask();

            PHistoryTask task = PPreHistoric.Historicalize(templateId, ldTask, device);
            Assert.NotNull(task);
            PHistoryEntry[] entries = Entries(templateId, task);
            Assert.Equal(new[] { "first", "second" }, entries.Select(e => e.Name).ToArray());
            // Freshly built entries have no reported state yet.
            Assert.All(entries, e => Assert.Equal(HistoryEntryStateType.UNKNOWN, e.State));

            PError err = null;
            // Reports SUCCESS with captured text for the first entry, passing the second entry's
            // id alongside it. The state is checked on entries rebuilt from the first entry's id:
            // the enum becomes SUCCESS and the display text "Succeeded".
            Assert.True(PHistoryEntry.WriteActionStatus(task.Id, entries[0].Id, entries[1].Id, "SUCCESS", 0, 0, "ran a.exe", null, null, ref err), Msg(err));
            Assert.Equal(HistoryEntryStateType.SUCCESS, new PHistoryEntry(entries[0].Id).State);
            Assert.Equal("Succeeded", new PHistoryEntry(entries[0].Id).sState);
            Assert.Equal("ran a.exe", new PHistoryEntry(entries[0].Id).CapturedText);

            ArrayList tasks;
            // The device was created for this test, so its history holds exactly the task just
            // built.
            Assert.True(PHistoryTask.GetHistoryTasksForComputer(device, 0, 10, out tasks, ref err), Msg(err));
            Assert.Equal(new[] { task.Id }, tasks.Cast<PHistoryTask>().Select(t => t.Id).ToArray());
            // After one Historicalize of this LD task on this device, the retry count is expected
            // to be 1.
            Assert.Equal(1, PHistoryTask.GetRetryCount(device, ldTask));
        }

        [Fact]
        public void RunWhoseHistoryCanNotBeBuiltLeavesNoHistory()
        {
            int templateId = NewTemplate("Unbuilt");
            NewAction(templateId, "first", Action_Types.Execute_file, "<parameters><application>a.exe</application></parameters>");
            PError err = null;
            // A lookup variable whose attribute name is mistyped can not be resolved.
            Assert.True(PVariable.Add(PVariable.Source_Type.Template, templateId, "serial", "\"Computer\".\"Serial Nmuber\"", PVariable.Transform.DbLookup, ref err), Msg(err));
            int ldTask = LdTask();
            // The unresolvable variable makes Historicalize return null instead of a task. The
            // count then shows that no PROV_HISTORY_TASK row was left behind for this LD task.
            Assert.Null(PPreHistoric.Historicalize(templateId, ldTask, ServiceTests.Device()));
            Assert.Equal(0, DBCache.db.ExecuteScalarP("SELECT count(*) FROM PROV_HISTORY_TASK WHERE LD_TASK_IDN = ?", ldTask));
        }

        [Fact]
        public void RetryThatDisablesAnActionSkipsIt()
        {
            int templateId = NewTemplate("Retry");
            NewAction(templateId, "first", Action_Types.Execute_file, "<parameters><application>a.exe</application></parameters>");
            NewAction(templateId, "second", Action_Types.Execute_file, "<parameters><application>b.exe</application></parameters>");
            int device = ServiceTests.Device(), ldTask = LdTask();
            // A retry row for action order 0 in the PostOs section, with conditional order -1 and
            // override 10. The test expects this row to turn the first entry into SKIPPING, while
            // the second action, which has no row, stays UNKNOWN.
            DBCache.db.ExecuteInsert("PROV_RETRY_ACTION", new[] { "LD_TASK_IDN", "COMPUTER_IDN", "PROV_SECTION_DEF_IDN", "ACTION_ORDER", "CONDITIONAL_ACTION_ORDER", "ACTION_STATE_OVERRIDE" },
                ldTask, device, PostOs, 0, -1, 10);

            PHistoryTask task = PPreHistoric.Historicalize(templateId, ldTask, device);
            PHistoryEntry[] entries = Entries(templateId, task);
            Assert.Equal(HistoryEntryStateType.SKIPPING, entries[0].State);
            Assert.Equal(HistoryEntryStateType.UNKNOWN, entries[1].State);
        }

        [Fact]
        public void ActionInjectedIntoARunFollowsTheEntryItWasInjectedAfter()
        {
            int templateId = NewTemplate("Inject");
            NewAction(templateId, "first", Action_Types.Execute_file, "<parameters><application>a.exe</application></parameters>");
            NewAction(templateId, "last", Action_Types.Execute_file, "<parameters><application>z.exe</application></parameters>");
            PHistoryTask task = PPreHistoric.Historicalize(templateId, LdTask(), ServiceTests.Device());
            PHistoryEntry first = Entries(templateId, task)[0];

            // An entry built in memory that carries only a name, an action type and its owning
            // task before it is injected.
            var injected = new PHistoryEntry();
            injected.Name = "injected";
            injected.ActionType = (int)Action_Types.Reboot_shutdown;
            injected.HistoryTaskId = task.Id;
            // The task is rebuilt from its id, then InjectAction places the entry after first and
            // Commit stores it. Both calls report failure through task.Error.
            task = new PHistoryTask(task.Id);
            Assert.True(task.InjectAction(first.Id, injected), Msg(task.Error));
            Assert.True(task.Commit(), Msg(task.Error));
            // Read back by SectionOrder, the injected entry sits between first and last.
            Assert.Equal(new[] { "first", "injected", "last" }, Entries(templateId, task).Select(e => e.Name).ToArray());
        }
    }
}

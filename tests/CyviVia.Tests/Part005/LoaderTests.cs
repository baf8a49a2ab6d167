/*
 * Loads provisioning definitions from XML through DatabaseLoader, then checks the stored
 * variables, section and action types, plug-in action types and published install scripts. Load
 * writes the XML to a temp file with a unique name, runs LoadDb on it and deletes the file whether
 * loading succeeds or throws. Names come from Unique, and templates and actions from NewTemplate
 * and NewAction, all imported statically from TemplateTests. Msg turns a PError into the message
 * an assertion shows on failure. The last test follows a template through a history entry and
 * expects the published script to have its %name% tokens replaced by console-user and template
 * variables.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using CyviVia.Provisioning.Business;
using CyviVia.Provisioning.Data;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // Bulk loading of variables, sections and action types; plug-in actions; OS install scripts.
    [Collection("Part005")]
    public class LoaderTests
    {
        /// <summary>
        /// Only LoadDb's success flag is returned; the PError it fills is dropped.
        /// </summary>
        static bool Load(string xml)
        {
            string file = Path.Combine(Path.GetTempPath(), "load-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml);
            try
            {
                PError err = null;
                return new DatabaseLoader().LoadDb(1, file, ref err);
            }
            finally
            {
                // The temp file is deleted even when LoadDb throws.
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadedVariablesBecomeTheAdministratorsAndOtherRootsAreRefused()
        {
            string name = Unique("corename");
            Assert.True(Load("<?xml version=\"1.0\"?><variables><variable name=\"" + name + "\" transform=\"none\">core.example</variable></variables>"));
            PError err = null;
            string value;
            int id;
            // The loaded variable is stored for the console user UserEnum.Admin and is read back
            // from there.
            Assert.True(PVariable.Read(PVariable.Source_Type.ConsoleUser, (int)UserEnum.Admin, name, out value, out id, ref err), Msg(err));
            Assert.Equal("core.example", value);
            // Loading it again with a new value replaces the stored one.
            Assert.True(Load("<?xml version=\"1.0\"?><variables><variable name=\"" + name + "\" transform=\"none\">core2.example</variable></variables>"));
            Assert.True(PVariable.Read(PVariable.Source_Type.ConsoleUser, (int)UserEnum.Admin, name, out value, out id, ref err), Msg(err));
            Assert.Equal("core2.example", value);
            // A document without a root element the loader knows fails to load.
            Assert.False(Load("<nothing />"));
            // A listing that the database refuses fails, instead of giving no variables.
            ArrayList variables;
            // The listing runs after a statement has failed inside an open transaction, and
            // ReadAll must then return false rather than true with no variables; the rollback in
            // finally ends the transaction either way.
            OleDbHelper.BeginTransaction();
            try
            {
                Assert.ThrowsAny<Exception>(() => OleDbHelper.ExecuteScalar("SELECT 1/0"));
                Assert.False(PVariable.ReadAll(PVariable.Source_Type.ConsoleUser, (int)UserEnum.Admin, out variables, ref err));
            }
            finally
            {
                OleDbHelper.RollbackTransaction();
            }
        }

        [Fact]
        public void SectionListAddsAnActionTypeToItsSections()
        {
            string internalName = Unique("Beep");
            Assert.True(Load("<sectionlist><actions><action name=\"" + internalName + "\" internalName=\"" + internalName + "\" business_enum_value=\"901\" description=\"beeps\" might_reboot=\"false\" /></actions>" +
                "<sections><section name=\"Post-OS installation\" section_order=\"3\" sectionType=\"PostOsInstall\" prebootRequired=\"0\"><actiondef value=\"" + internalName + "\" /></section></sections></sectionlist>"));
            // The new action type is found by its business_enum_value and internal name.
            int idn = PActionType.GetIdn(901, internalName);
            Assert.True(idn > 0);
            // The section with section_order 3 accepts the new action type, while section 0 does
            // not.
            Assert.True(PSectionType.IsActionTypeAllowed(idn, PSectionType.GetIdn(3).IDN));
            Assert.False(PSectionType.IsActionTypeAllowed(idn, PSectionType.GetIdn(0).IDN));
        }

        [Fact]
        public void PluginActionTypeIsInstalledWithASdkNumberAndUninstalled()
        {
            string internalName = Unique("Notify");
            Assert.True(PluginHelper.InstallHelper(internalName, "/plugins/notify.dll", internalName, "notifies", false, new[] { 3 }));
            Action_Types type = PluginHelper.GetActionType(internalName);
            // The plug-in type is stored with an enum value at or above
            // START_SDK_ACTION_TYPE_ENUM_VALUE.
            Assert.True((int)type >= PluginHelper.START_SDK_ACTION_TYPE_ENUM_VALUE);
            Assert.Contains("notify.dll", PluginHelper.GetPluginNames());
            Assert.True(PluginHelper.UninstallHelper(internalName));
        }

        [Fact]
        public void InstallScriptIsPublishedWithTheRunsVariables()
        {
            PError err = null;
            Assert.True(PVariable.Add(PVariable.Source_Type.ConsoleUser, (int)UserEnum.Admin, "corename", "core.example", PVariable.Transform.None, ref err), Msg(err));
            Assert.True(PVariable.Add(PVariable.Source_Type.ConsoleUser, (int)UserEnum.Admin, "coreIP", "192.0.2.1", PVariable.Transform.None, ref err), Msg(err));
            int scriptId, blob;
            string guid = string.Empty;
            // The script text uses %corename% and %rootpw%; Create fills guid, which must match
            // what LookupGuid returns for the new script ID.
            Assert.True(POSInstallScript.Create(1, 4, Unique("kickstart"), "", "url --url http://%corename%/rhel\r\nrootpw %rootpw%\r\n", out scriptId, out blob, ref guid, ref err), Msg(err));
            Assert.Equal(guid, POSInstallScript.LookupGuid(scriptId));

            int templateId = NewTemplate("Kickstart");
            NewAction(templateId, "install rhel", Action_Types.Scripted_install, "<parameters><scriptid>" + guid + "</scriptid></parameters>", 3);
            // rootpw is a template variable marked Sensitive, while corename belongs to the
            // console user; the published script takes both.
            Assert.True(PVariable.Add(PVariable.Source_Type.Template, templateId, "rootpw", "Tr0ub4dor", PVariable.Transform.Sensitive, ref err), Msg(err));
            int device = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteInsert("Computer", new[] { "DeviceName" }, Unique("rhel"));
            int ldTask = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteInsert("LD_TASK", new[] { "TASK_NAME" }, "rhel");
            // Historicalize makes a history task of the template for this device and LD_TASK row,
            // and its first entry is the scripted install action.
            PHistoryTask task = PPreHistoric.Historicalize(templateId, ldTask, device);
            ArrayList entries;
            Assert.True(PHistoryEntry.Read(templateId, task.Id, out entries, ref err), Msg(err));

            var publish = new PScriptPublish();
            string script = publish.GetPOSInstallScript(((PHistoryEntry)entries[0]).Id);
            // In the published script the tokens are replaced and the \r\n line endings become \n.
            Assert.StartsWith("url --url http://core.example/rhel\nrootpw Tr0ub4dor\n", script);
        }
    }
}

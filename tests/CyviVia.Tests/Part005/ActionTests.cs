/*
 * Works on actions through the static PAction, PTemplate, PVariable and POSInstallScript calls,
 * which return false on failure and put the details in the PError passed by reference. The tests
 * modify, reorder and delete actions, and they list action types per section. One imports an
 * exported template whose scripted-install action was rewritten to the version-4 form, and another
 * stores a sensitive variable encrypted. The last resolves a lookup variable from a device's
 * inventory. NewTemplate, NewAction, ActionNames, Unique, Msg and PostOs come from TemplateTests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Business;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // Generic actions, the action XML's versions, variables and passwords.
    [Collection("Part005")]
    public class ActionTests
    {
        [Fact]
        public void ActionIsModifiedMovedAndDeleted()
        {
            int templateId = NewTemplate("Actions");
            int a = NewAction(templateId, "a", Action_Types.Execute_file, "<parameters><program>a.exe</program></parameters>");
            int b = NewAction(templateId, "b", Action_Types.Execute_file, "<parameters><program>b.exe</program></parameters>");
            int c = NewAction(templateId, "c", Action_Types.Execute_file, "<parameters><program>c.exe</program></parameters>");
            PError err = null;
            // The new parameters use an application element, which the typed editor later reads as
            // pApplication.
            Assert.True(PAction.Modify(b, "b2", "renamed", "<parameters><application>b2.exe</application></parameters>", ref err), Msg(err));
            // Starting from a, b, c, this call puts c first, giving c, a, b2.
            Assert.True(PAction.MoveUpDown(c, 2, ref err), Msg(err));
            Assert.Equal(new[] { "c", "a", "b2" }, ActionNames(templateId));
            Assert.Equal("b2.exe", new PAction(b).aExecute_file.pApplication);

            Assert.True(PAction.Delete(a, ref err), Msg(err));
            Assert.Equal(new[] { "c", "b2" }, ActionNames(templateId));
            PAction gone;
            // Reading a deleted action returns false.
            Assert.False(PAction.Read(a, out gone, ref err));
        }

        [Fact]
        public void ActionTypesAreListedPerSection()
        {
            PError err = null;
            ArrayList list;
            Assert.True(PAction.GetActionList(PostOs, out list, ref err), Msg(err));
            Assert.Contains("Copy_file", list.Cast<PAction.ActionListItem>().Select(i => i.ActionTypeName));
            Hashtable all;
            Assert.True(PAction.GetAllActionType(out all, ref err), Msg(err));
            Assert.True(all.Count >= 43);
            Assert.Equal("Copy file", PAction.GetActionTypeName((int)Action_Types.Copy_file, ref err));
        }

        [Fact]
        public void OlderScriptedInstallXmlNamesItsScriptByGuidOnImport()
        {
            PError err = null;
            int scriptId;
            string guid = string.Empty;
            int blob;
            // Create fills scriptId and the script's guid; the rewritten XML below refers to the
            // script by that id.
            Assert.True(POSInstallScript.Create(1, 2, Unique("answers"), "", "[Unattended]", out scriptId, out blob, ref guid, ref err), Msg(err));
            // A template exported by an older core: its scripted install names the script by id (XML version 4).
            int templateId = NewTemplate("Older");
            NewAction(templateId, "install", Action_Types.Scripted_install, "<parameters><kernel>vmlinuz</kernel></parameters>", 3);
            string xml;
            var passwords = new Dictionary<string, string>();
            Assert.True(PTemplate.ExportXml(templateId, false, out xml, ref passwords, ref err), Msg(err));
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var action = (XmlElement)doc.SelectSingleNode("//action");
            // The version is set to 4, and the parameters are replaced with a scriptid element,
            // reproducing the older form.
            action.SetAttribute("version", "4");
            action.SelectSingleNode("parameters").InnerXml = "<scriptid>" + scriptId + "</scriptid><kernel>vmlinuz</kernel>";
            string name = new PTemplate(templateId).Name;
            // The suffix on the name lets the imported copy be told apart from the source
            // template.
            Assert.Equal(ImportRet.Succeeded, PTemplate.ImportXml(true, 1, doc.OuterXml.Replace(name, name + "-older"), passwords, ref err));

            ArrayList all, actions;
            Assert.True(PTemplate.GetAllTemplates(1, out all, ref err), Msg(err));
            // The copy is found by its name prefix rather than by an exact match.
            int copy = all.OfType<PTemplate>().Single(t => t.Name.StartsWith(name + "-older")).Id;
            Assert.True(PTemplate.GetActions(copy, 3, out actions, ref err), Msg(err));
            var imported = new PAction(actions.Cast<PTree>().Single().Id);
            // On import, the script id was replaced by the script's GUID.
            Assert.Equal(guid, imported.aScripted_install.pScriptLuid);
        }

        [Fact]
        public void SensitiveVariablesAreKeptEncryptedAndReadPlain()
        {
            int templateId = NewTemplate("Secrets");
            PError err = null;
            Assert.True(PVariable.Add(PVariable.Source_Type.Template, templateId, "adminpw", "hunter2", PVariable.Transform.Sensitive, ref err), Msg(err));
            // The raw stored value is read straight from the table to show it is not the plain
            // text.
            object stored = DBCache.db.ExecuteScalarPObj("SELECT VAR_VALUE FROM PROV_VARIABLE_DEF WHERE ENTRY_IDN = ? AND VAR_KEY = 'adminpw'", null, templateId);
            Assert.NotEqual("hunter2", stored);
            string value;
            int id;
            Assert.True(PVariable.Read(PVariable.Source_Type.Template, templateId, "adminpw", out value, out id, ref err), Msg(err));
            Assert.Equal("hunter2", value);
            Assert.True(PVariable.Delete(PVariable.Source_Type.Template, templateId, "adminpw", ref err), Msg(err));
            // After Delete, reading the variable returns false.
            Assert.False(PVariable.Read(PVariable.Source_Type.Template, templateId, "adminpw", out value, out id, ref err));
        }

        [Fact]
        public void LookupVariableResolvesAgainstTheDeviceInventory()
        {
            int device = DBCache.db.ExecuteInsert("Computer", new[] { "DeviceName", "DisplayName", "Type" }, "ws-" + Guid.NewGuid().ToString("N").Substring(0, 6), "Workstation", "Workstation");
            string name = DBCache.db.ExecuteDataTableP("SELECT DeviceName FROM Computer WHERE Computer_Idn = ?", device).Rows[0][0].ToString();
            // The device-name lookup returns the DeviceName stored in the Computer row.
            Assert.Equal(name, BnfLookup.getInstance(null).ResolveBNF(device, BnfLookup._bnfDeviceName));
        }
    }
}

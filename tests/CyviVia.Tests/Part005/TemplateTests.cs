/*
 * Tests template and action lifecycles in the provisioning business layer against the database. It
 * also supplies helpers the other Part005 tests import: unique names, creating templates and
 * actions with their PError shown on failure, and listing a template's post-OS action names in
 * stored order. Changes made through a PTemplate instance, such as reorder, copy and rename, are
 * checked after Commit. The static Create, Clone, ChangeOwner and Delete are checked right after
 * the call. The remaining tests cover duplicate names, a failed import, ESX kickstart output, and
 * saving a software snippet twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyviVia.Provisioning.Business;
using Xunit;

namespace CyviVia.Tests.Part005
{
    // Templates, their actions and XML, against the database test.sh sets up. The 005 tests run one
    // at a time (one collection): the provisioning classes keep process-wide caches.
    [Collection("Part005")]
    public class TemplateTests
    {
        /// <summary>
        /// Section number passed both to PAction.Create and PTemplate.GetActions, so the helpers
        /// create and list actions in the same section.
        /// </summary>
        internal const int PostOs = 4;

        internal static string Unique(string name)
        {
            // Appends eight hex characters of a new GUID, so names do not collide with rows left
            // by other tests or runs in the shared database.
            return name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        internal static int NewTemplate(string name)
        {
            PError err = null;
            int id;
            // If Create returns false the assertion fails with the PError text. On success the out
            // id is the new template's key.
            Assert.True(PTemplate.Create(Unique(name), "made by a test", 1,
                (int)PreBoot_Environments.WindowsPE, 2, Guid.NewGuid().ToString("B"), out id, ref err), Msg(err));
            return id;
        }

        internal static int NewAction(int templateId, string name, Action_Types type, string parameters, int section = PostOs)
        {
            PError err = null;
            int id;
            Assert.True(PAction.Create(name, "", (int)type, parameters, templateId, section, out id, ref err), Msg(err));
            return id;
        }

        internal static string Msg(PError err)
        {
            // Gives an empty message when no error object was set, otherwise the user message and
            // the debug message joined by " | ".
            return err == null ? "" : err.FullMessage + " | " + err.FullDebugMessage;
        }

        internal static List<string> ActionNames(int templateId)
        {
            PError err = null;
            ArrayList list;
            Assert.True(PTemplate.GetActions(templateId, PostOs, out list, ref err), Msg(err));
            // GetActions fills an untyped ArrayList whose items are PTree, and their names are
            // returned in the order the list holds them.
            return list.Cast<PTree>().Select(a => a.Name).ToList();
        }

        [Fact]
        public void ActionsAreAddedReorderedCopiedAndTheTemplateCloned()
        {
            int templateId = NewTemplate("Lifecycle");
            NewAction(templateId, "first", Action_Types.Execute_file, "<parameters><program>a.exe</program></parameters>");
            int second = NewAction(templateId, "second", Action_Types.Execute_file, "<parameters><program>b.exe</program></parameters>");
            Assert.Equal(new[] { "first", "second" }, ActionNames(templateId));

            var template = new PTemplate(templateId);
            // Moves the action whose id is second to position 0, and Commit then saves the new
            // order.
            Assert.True(template.ReorderAction(second, 0));
            Assert.True(template.Commit(), Msg(template.Error));
            Assert.Equal(new[] { "second", "first" }, ActionNames(templateId));

            int copyId = NewTemplate("Copy");
            var copy = new PTemplate(copyId);
            // Copies the actions of another loaded template, and after Commit the copy must hold
            // them in the same order.
            Assert.True(copy.CopyActions(new PTemplate(templateId)));
            Assert.True(copy.Commit(), Msg(copy.Error));
            Assert.Equal(new[] { "second", "first" }, ActionNames(copyId));

            PError err = null;
            int cloneId;
            // Clone returns a new id whose template must list the same actions in the same order.
            Assert.True(PTemplate.Clone(templateId, 1, out cloneId, ref err), Msg(err));
            Assert.NotEqual(templateId, cloneId);
            Assert.Equal(new[] { "second", "first" }, ActionNames(cloneId));
        }

        [Fact]
        public void TemplateIsRenamedGivenAnOwnerAndDeleted()
        {
            int templateId = NewTemplate("Owned");
            var t = new PTemplate(templateId);
            string newName = Unique("Renamed");
            t.Name = newName;
            Assert.True(t.Commit(), Msg(t.Error));
            Assert.Equal(newName, new PTemplate(templateId).Name);

            PError err = null;
            Assert.True(PTemplate.ChangeOwner(templateId, 2, ref err), Msg(err));
            Assert.Equal(2, new PTemplate(templateId).OwnerId);

            Assert.True(PTemplate.Delete(templateId, ref err), Msg(err));
            // Loading a deleted id gives a template whose Id is 0.
            Assert.Equal(0, new PTemplate(templateId).Id);
        }

        [Fact]
        public void ASecondTemplateOfTheSameNameAndOwnerIsRefused()
        {
            PError err = null;
            string name = Unique("Twin");
            int id;
            Assert.True(PTemplate.Create(name, "", 1, 0, 0, Guid.NewGuid().ToString("B"), out id, ref err), Msg(err));
            // A second Create with the same name and the same arguments, apart from a new GUID,
            // must return false and fill err with a duplicate-name message.
            Assert.False(PTemplate.Create(name, "", 1, 0, 0, Guid.NewGuid().ToString("B"), out id, ref err));
            Assert.Contains("Duplicate template name", err.FullMessage);
        }

        [Fact]
        public void AFailedImportIntoATemplateKeepsItsActions()
        {
            int templateId = NewTemplate("Kept");
            NewAction(templateId, "keep me", Action_Types.Execute_file, "<parameters><program>k.exe</program></parameters>");
            PError err = null;
            string xml;
            var passwords = new Dictionary<string, string>();
            // Exports the template with its action so the XML is valid, then swaps in a preboot OS
            // that does not exist to force the import to fail.
            Assert.True(PTemplate.ExportXml(templateId, false, out xml, ref passwords, ref err), Msg(err));
            xml = xml.Replace("<preboot-os>WindowsPE</preboot-os>", "<preboot-os>NoSuchPreboot</preboot-os>");
            Assert.Equal(ImportRet.Failed, new PTemplate(templateId).ImportXml(xml, passwords));
            // The failed import must leave the existing action in place.
            Assert.Equal(new[] { "keep me" }, ActionNames(templateId));
        }

        [Fact]
        public void EsxKickstartKeepsTheUsersScript()
        {
            PError err = null;
            ArrayList oses;
            Assert.True(POSDef.GetAllOSDef(out oses, ref err), Msg(err));
            // The first OS definition whose vendor is VMware serves as the ESX target.
            POSDef esx = oses.Cast<POSDef>().First(o => o.Vendor == POSVendor.VMware);
            // Two scripts, one without and one with a %post section, so that both forms are
            // munged.
            foreach (string script in new[] { "install\nreboot\n", "%post\necho done\n" })
            {
                string output;
                // The numbers 11, 12 and 13 must come back in the "-report 11 12 13" text, and
                // each script must appear unchanged in the output.
                Assert.True(ScriptMunger.MungeScript(11, 12, 13, esx, script, out output, ref err));
                Assert.Contains(script, output);
                Assert.Contains("-report 11 12 13", output);
            }
        }

        [Fact]
        public void SoftwareSnippetSavedTwiceStaysWithItsAction()
        {
            int action = NewAction(NewTemplate("Snippet2"), "install", Action_Types.Distribute_software, "<parameters />");
            var snippet = new PSwdSnippet(action);
            snippet.XmlSnippet = "<package id=\"5\" />";
            snippet.Save();
            snippet.XmlSnippet = "<package id=\"6\" />";
            snippet.Save();
            // A fresh PSwdSnippet, loaded by the action's ActionIdn, must see the second XML and
            // not the first.
            var loaded = new PSwdSnippet(new PAction(action).ActionIdn);
            loaded.Load();
            Assert.Equal("<package id=\"6\" />", loaded.XmlSnippet);
        }
    }
}

/*
 * Tests template structure: a parent that includes a child, flattening into a new template and
 * freezing it, XML export and import of templates and group trees, groups and their moves,
 * conditions inside sections, the section list, and visibility and create rights. Most tests build
 * templates with NewTemplate and NewAction, then read them back through PTemplate, PGroup or
 * PSection and check ids, names or flags. Failing calls report through a PError passed by ref,
 * which Msg turns into the assertion text. Several tests check that a failed write leaves nothing
 * behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.UserManagement.Business;
using CyviVia.Provisioning.Business;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // Included templates, flattening and freezing, XML import, groups, sections and conditions.
    [Collection("Part005")]
    public class StructureTests
    {
        /// <summary>
        /// Builds a parent and a child template with one Execute_file action each and includes the
        /// child in the parent. Returns the parent id and hands back the child id through childId;
        /// if the include fails, the calling test fails here.
        /// </summary>
        static int IncludedPair(out int childId)
        {
            int parentId = NewTemplate("Parent");
            childId = NewTemplate("Child");
            NewAction(parentId, "parent step", Action_Types.Execute_file, "<parameters><program>p.exe</program></parameters>");
            NewAction(childId, "child step", Action_Types.Execute_file, "<parameters><program>c.exe</program></parameters>");
            PError err = null;
            Assert.True(PTemplate.AddIncludedTemplate(parentId, childId, ref err), Msg(err));
            return parentId;
        }

        [Fact]
        public void IncludedTemplateIsADescendantAndCanNotBeIncludedTwice()
        {
            int childId;
            int parentId = IncludedPair(out childId);
            PError err = null;
            ArrayList descendants;
            Assert.True(PTemplate.GetDescendantTemplates(parentId, out descendants, ref err), Msg(err));
            // Only the child is a descendant, so the list holds exactly its id.
            Assert.Equal(new[] { childId }, descendants.Cast<PTemplate>().Select(t => t.Id).ToArray());
            // Including the same child a second time fails, and the reason is put in err.
            Assert.False(PTemplate.AddIncludedTemplate(parentId, childId, ref err));
            Assert.Contains("Template already included", err.FullMessage);
        }

        [Fact]
        public void PlaceholderThatFailsToCommitLeavesNoInclude()
        {
            int parentId = NewTemplate("Parent"), childId = NewTemplate("Child");
            // Without a section the include is written, then placing it in its section fails.
            var placeholder = new PTemplate_Placeholder();
            placeholder.TemplateId = parentId;
            placeholder.IncludedTemplateId = childId;
            // Commit reports false, and the include written before the failure must not survive:
            // the parent has no descendants afterwards.
            Assert.False(placeholder.Commit());
            PError err = null;
            ArrayList descendants;
            Assert.True(PTemplate.GetDescendantTemplates(parentId, out descendants, ref err), Msg(err));
            Assert.Empty(descendants);
        }

        [Fact]
        public void FlatteningCopiesTheIncludedActionsAndFreezingLocksTheTemplate()
        {
            int childId;
            int parentId = IncludedPair(out childId);
            PError err = null;
            PTemplate flat;
            // Flatten makes a new template with its own id, holding the parent's action and a copy
            // of the child's action.
            Assert.True(PTemplate.Flatten(parentId, out flat, ref err), Msg(err));
            Assert.NotEqual(parentId, flat.Id);
            Assert.Contains("child step", ActionNames(flat.Id));
            Assert.Contains("parent step", ActionNames(flat.Id));

            // A flattened template starts unfrozen, and after Freeze a freshly loaded PTemplate
            // shows the flag set.
            Assert.False(new PTemplate(flat.Id).IsFrozen());
            Assert.True(PTemplate.Freeze(flat.Id, ref err), Msg(err));
            Assert.True(new PTemplate(flat.Id).IsFrozen());
        }

        [Fact]
        public void ExportedTemplateIsImportedAsANewTemplate()
        {
            int templateId = NewTemplate("Exported");
            // Four actions of different types are added. Export must write each action type by
            // name, and import must keep all four in their order.
            NewAction(templateId, "run setup", Action_Types.Execute_file, "<parameters><program>setup.exe</program></parameters>");
            NewAction(templateId, "unzip", Action_Types.Unzip_file, "<parameters><source>c:\\a.zip</source></parameters>");
            NewAction(templateId, "replace", Action_Types.Replace_text, "<parameters><filename>c:\\a.ini</filename></parameters>");
            NewAction(templateId, "driver", Action_Types.Inject_driver, "<parameters></parameters>");
            var t = new PTemplate(templateId);
            // The variable is added to the in-memory template and saved by the Commit that
            // follows.
            Assert.True(t.AddVariable("site", "north", PVariable.Transform.None));
            Assert.True(t.Commit(), Msg(t.Error));

            PError err = null;
            string xml;
            var passwords = new Dictionary<string, string>();
            // The passwords dictionary filled by the export is the same one handed to ImportXml.
            Assert.True(PTemplate.ExportXml(templateId, false, out xml, ref passwords, ref err), Msg(err));
            Assert.Contains("<action-type>Execute_file</action-type>", xml);
            Assert.Contains("<action-type>Inject_driver</action-type>", xml);
            // Renaming inside the XML lets the imported copy be told apart from the original.
            xml = xml.Replace(t.Name, t.Name + "-imported");

            Assert.Equal(ImportRet.Succeeded, PTemplate.ImportXml(true, 1, xml, passwords, ref err));
            ArrayList all;
            Assert.True(PTemplate.GetAllTemplates(1, out all, ref err), Msg(err));
            // A template imported as new is named with the time of the import appended.
            PTemplate copy = all.OfType<PTemplate>().Single(x => x.Name.StartsWith(t.Name + "-imported"));
            Assert.Equal(new[] { "run setup", "unzip", "replace", "driver" }, ActionNames(copy.Id));
            Assert.Equal("north", copy.Variables.Cast<PVariable>().Single(v => v.Name == "site").Value);
        }

        [Fact]
        public void VariablesOfAnIncludeAreImportedWithIt()
        {
            int childId;
            int parentId = IncludedPair(out childId);
            PError err = null;
            ArrayList actions;
            // Returns the id of the single placeholder among a template's post-OS actions, or 0
            // when the actions can not be read; Single throws unless there is exactly one.
            Func<int, int> placeholderOf = t => PTemplate.GetActions(t, PostOs, out actions, ref err) ? actions.OfType<PTemplate_Placeholder>().Single().Id : 0;
            int placeholder = placeholderOf(parentId);
            // The Flow variable is attached to the parent's placeholder, that is, the include
            // itself, and not to either template.
            Assert.True(PVariable.Add(PVariable.Source_Type.Flow, placeholder, "drive", "D:", PVariable.Transform.None, ref err), Msg(err));
            string xml, name = new PTemplate(parentId).Name;
            var passwords = new Dictionary<string, string>();
            // The export passes true here, and the variable must carry over: the imported copy's
            // placeholder has drive set to D:.
            Assert.True(PTemplate.ExportXml(parentId, true, out xml, ref passwords, ref err), Msg(err));
            Assert.Equal(ImportRet.Succeeded, PTemplate.ImportXml(true, 1, xml.Replace(name, name + "-imported"), passwords, ref err));

            ArrayList all;
            Assert.True(PTemplate.GetAllTemplates(1, out all, ref err), Msg(err));
            int copy = all.OfType<PTemplate>().Single(x => x.Name.StartsWith(name + "-imported")).Id;
            int copied = placeholderOf(copy);
            string value;
            int id;
            Assert.True(PVariable.Read(PVariable.Source_Type.Flow, copied, "drive", out value, out id, ref err), Msg(err));
            Assert.Equal("D:", value);
        }

        [Fact]
        public void GroupsHoldTemplatesAndMove()
        {
            PError err = null;
            int outer, inner;
            Assert.True(PGroup.Create(Unique("Outer"), "", 1, 0, out outer, ref err), Msg(err));
            Assert.True(PGroup.Create(Unique("Inner"), "", 1, 0, out inner, ref err), Msg(err));
            int templateId = NewTemplate("Grouped");
            // The template is placed in the inner group through a shortcut.
            Assert.True(PTemplate.CreateShortcut(templateId, inner, ref err), Msg(err));

            // After the move, inner is the only child group of outer and still holds the template.
            Assert.True(PGroup.Move(inner, outer, ref err), Msg(err));
            ArrayList children;
            Assert.True(PGroup.GetChildren(outer, out children, ref err), Msg(err));
            PGroup moved = children.OfType<PGroup>().Single();
            Assert.Equal(inner, moved.Id);
            Assert.True(PGroup.GetChildren(inner, out children, ref err), Msg(err));
            Assert.Equal(new[] { templateId }, children.OfType<PTemplate>().Select(x => x.Id).ToArray());

            // Deleting the inner group, which still holds the template, is refused.
            Assert.False(PGroup.Delete(inner, ref err));
            // A group can not move under its own child group.
            Assert.False(PGroup.Move(outer, inner, ref err));
        }

        [Fact]
        public void TreeWhoseGroupFailsToImportLeavesNoTemplate()
        {
            int templateId = NewTemplate("Treed");
            PError err = null;
            string xml, name = new PTemplate(templateId).Name;
            var passwords = new Dictionary<string, string>();
            Assert.True(PTemplate.ExportXml(templateId, false, out xml, ref passwords, ref err), Msg(err));
            // The group names a template the tree does not hold.
            xml = "<tree version=\"2\">" + xml.Replace(name, name + "-treed") + "<groups><group name=\"" + Unique("G") + "\"><template idref=\"nosuch\" /></group></groups></tree>";
            // The import fails, and the template that came before the groups must be gone too: no
            // template with the -treed name is left.
            Assert.Equal(ImportRet.Failed, PGroup.ImportXml(true, 1, xml, ref err));
            ArrayList all;
            Assert.True(PTemplate.GetAllTemplates(1, out all, ref err), Msg(err));
            Assert.DoesNotContain(all.OfType<PTemplate>(), x => x.Name.StartsWith(name + "-treed"));
        }

        [Fact]
        public void ConditionHoldsItsActionInsideTheSection()
        {
            int templateId = NewTemplate("Conditional");
            var template = new PTemplate(templateId);
            // The template carries its sections as children, and the post-OS one is picked by its
            // id.
            PSection section = template.Child.Cast<PSection>().Single(s => s.Id == PostOs);

            var check = new PAction();
            check.Name = "is it a laptop";
            check.ActionType = (int)Action_Types.Execute_file;
            check.Parameters = "<parameters><program>chassis.exe</program></parameters>";
            // The condition holds its test action as a child, and Not is set so the test is
            // negated.
            var condition = new PCondition();
            condition.ConditionType = CyviVia.Provisioning.Data.Condition_Type.IF;
            condition.SectionId = section.Id;
            condition.Not = true;
            condition.Child.Add(check);
            // The condition is added like any action and is only stored by Commit.
            Assert.True(template.AddAction(condition), Msg(template.Error));
            Assert.True(template.Commit(), Msg(template.Error));

            PSection read = new PTemplate(templateId).Child.Cast<PSection>().Single(s => s.Id == PostOs);
            PCondition readCondition = read.Child.OfType<PCondition>().Single();
            // Read back, the condition's Action is its test action, and that child's SectionId is
            // the condition's id rather than the section's.
            Assert.Equal("is it a laptop", readCondition.Action.Name);
            Assert.True(readCondition.Not);
            Assert.Equal(readCondition.Id, ((PAction)readCondition.Child[0]).SectionId);
            // After Refresh, the condition still has exactly one child.
            readCondition.Refresh();
            Assert.Single(readCondition.Child);

            PError err = null;
            int cloneId;
            Assert.True(PTemplate.Clone(templateId, 1, out cloneId, ref err), Msg(err));
            PSection cloned = new PTemplate(cloneId).Child.Cast<PSection>().Single(s => s.Id == PostOs);
            // The clone keeps the negated condition.
            Assert.True(cloned.Child.OfType<PCondition>().Single().Not);
        }

        [Fact]
        public void SectionWhoseIncludeFailsKeepsNoneOfItsNewActions()
        {
            int templateId = NewTemplate("Section"), goneId = NewTemplate("Gone");
            PError err = null;
            // The second template is deleted first, so the include below points at an id with no
            // template.
            Assert.True(PTemplate.Delete(goneId, ref err), Msg(err));
            var template = new PTemplate(templateId);
            var action = new PAction();
            action.Name = "run setup";
            action.ActionType = (int)Action_Types.Execute_file;
            action.Parameters = "<parameters><program>setup.exe</program></parameters>";
            action.SectionId = PostOs;
            // The action is only added in memory; it is stored by Commit together with the
            // placeholder.
            Assert.True(template.AddAction(action), Msg(template.Error));
            // The included template was deleted meanwhile, so the include can not be written.
            var placeholder = new PTemplate_Placeholder();
            placeholder.SectionId = PostOs;
            placeholder.IncludedTemplateId = goneId;
            Assert.True(template.AddAction(placeholder), Msg(template.Error));
            // Commit fails on the include, and the action added before it is not kept either: the
            // template ends up with no actions.
            Assert.False(template.Commit());
            Assert.Empty(ActionNames(templateId));
        }

        [Fact]
        public void SectionsComeInTheirOrderAndAllowTheStockActions()
        {
            PError err = null;
            ArrayList sections;
            Assert.True(PSection.GetSections(out sections, ref err), Msg(err));
            // Five sections are listed in order, with BusinessEnum values 1 to 5.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, sections.Cast<PSection>().Select(s => s.BusinessEnum).ToArray());
            var action = new PAction();
            action.ActionType = (int)Action_Types.Copy_file;
            // Copy_file is allowed in the post-OS section, while a section number that does not
            // exist, such as 99, allows nothing.
            Assert.True(action.IsActionValidForSection(PostOs));
            Assert.False(action.IsActionValidForSection(99));
        }

        [Fact]
        public void TreeOfAUserWithoutRightsIsTheirPrivateOne()
        {
            PError err = null;
            int group;
            // User 7 creates the group, and 7 is also the user whose tree is then read.
            Assert.True(PGroup.Create(Unique("Mine"), "", 7, 0, out group, ref err), Msg(err));
            PGroup tree;
            Assert.True(PGroup.GetTree(7, out tree, ref err), Msg(err));
            // The root of the tree is of type Private, and the user group under it owned by 7
            // holds the new group.
            Assert.Equal(CyviVia.Provisioning.Data.PGroupType.Private, tree.GroupType);
            PGroup own = tree.ChildGroups.Cast<PGroup>().Single(g => g.GroupType == CyviVia.Provisioning.Data.PGroupType.User && g.OwnerId == 7);
            Assert.Contains(group, own.ChildGroups.Cast<PGroup>().Select(g => g.Id));
        }

        [Fact]
        public void UserWithoutTheCreateRightMayLookButNotCreate()
        {
            // The private static initialized field of PUser is reset to false after every change
            // to the user's rights, both here and in finally.
            var rightsRead = typeof(PUser).GetField("initialized", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // The current user's create right is deleted straight from ConsoleUserRight.
            DBCache.db.ExecuteNonQueryExact("DELETE FROM ConsoleUserRight WHERE ConsoleUser_Idn = ? AND RightId = ?", DBCache.CurrentUserIdn, (int)LDMSRights.ProvisioningCreate);
            rightsRead.SetValue(null, false);
            try
            {
                PError err = null;
                int id;
                // Visibility still validates, while Create is refused.
                Assert.True(PUser.ValidateProvisioningIsVisibleRight(ref err), Msg(err));
                Assert.False(PTemplate.Create(Unique("Refused"), "", 1, (int)PreBoot_Environments.WindowsPE, 2, Guid.NewGuid().ToString("B"), out id, ref err));
            }
            finally
            {
                // The right is granted back and the flag reset even when an assertion fails, so
                // later tests in the collection keep the create right.
                ProvisioningUser.Grant(LDMSRights.ProvisioningCreate);
                rightsRead.SetValue(null, false);
            }
        }
    }
}

/*
 * Covers custom group trees, agent behavior settings and variables. A query is placed in a nested
 * group under an owner's root and removed with it. An agent behavior is saved with a changed
 * setting and its written file is checked. A variable is added, updated, found by name or ID and
 * overridden through a behavior.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.Variables;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.Tests.Part004
{
    public class GroupTests
    {
        [Fact]
        public void QueryGroupTreeHoldsItsMembersUnderTheOwnersRoot()
        {
            int owner = DBCache.db.ExecuteInsert("ConsoleUser", new[] { "UserName" }, "CORP\\groups-" + Guid.NewGuid().ToString("N"));
            ECustomGroup root = ECustomGroup.GetRoot(GroupMemberType.Query, owner);
            Assert.True(root.ID > 0);
            Assert.Same(root.GetType(), typeof(EQueryGroup));
            // A name containing " + " makes nested groups: the call returns Linux, whose parent's
            // parent is the root, and GetFullName joins the path back the same way.
            ECustomGroup servers = root.NewGroup("Servers + Linux");
            Assert.Equal("Linux", servers.Name);
            Assert.Equal(root.ID, ECustomGroup.Find(servers.parentID).parentID);

            var query = new EQuery(0) { Name = "linux-" + Guid.NewGuid().ToString("N"), OwnerID = owner, Filter = "\"Computer\".\"OS\".\"Name\" = \"Linux\"" };
            query.SaveToDB();
            servers.NewMember(query.ID);
            Assert.Equal(new[] { query.ID }, servers.GetMembers().Select(m => m.ID).ToArray());
            Assert.Equal(servers.ID, query.FindGroupsMemberBelongsTo().Single().ID);
            Assert.EndsWith("Servers + Linux", servers.GetFullName());

            // Deleting the group also deletes its member query.
            Assert.True(servers.Delete());
            Assert.Null(Exportable.LoadFromDB(typeof(EQuery), query.ID));
        }
    }

    public class AgentBehaviorTests
    {
        [Fact]
        public void BehaviorSettingsAreSavedAsXmlAndWrittenForTheAgents()
        {
            AgentBehavior behavior = AgentBehavior.GetNewBehavior((int)BehaviorTypeEnum.Agent);
            // A new Agent behavior starts with default pairs such as AutoCloseTimeout 60.
            Assert.Equal("60", behavior.GetValue("AutoCloseTimeout"));
            behavior.Name = "settings-" + Guid.NewGuid().ToString("N");
            behavior.OwnerID = 1;
            behavior.SetPair("showui", true);
            // Saving stores the settings and writes the behavior's file at FilePath, which then
            // holds the showui key.
            Assert.True(behavior.Save(false));

            AgentBehavior loaded = AgentBehavior.Find(behavior.ID);
            Assert.Equal(behavior.Guid, loaded.Guid);
            Assert.True(loaded.GetBool("showui"));
            Assert.True(File.Exists(loaded.FilePath));
            Assert.Contains("showui", File.ReadAllText(loaded.FilePath));

            loaded.SetPair("showui", false);
            // Find reads back the false value from this second save.
            Assert.True(loaded.Save(false));
            Assert.False(AgentBehavior.Find(behavior.ID).GetBool("showui"));
        }
    }

    public class VariableTests
    {
        [Fact]
        public void VariablesAreKeptAndBehaviorsOverrideThem()
        {
            var variables = new Variables();
            string name = "Share" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int id = variables.AddVariable(new Variable { Name = name, Description = "install share", Type = VariableType.STATIC, DefaultValue = "\\\\core\\share" });
            Assert.True(id > 0);
            // The lookup by the upper-cased name still finds the variable.
            Variable v = variables.GetVariable(name.ToUpper());
            Assert.Equal("\\\\core\\share", v.DefaultValue);
            v.DefaultValue = "\\\\core2\\share";
            Assert.True(variables.UpdateVariable(v));
            Assert.Equal("\\\\core2\\share", variables.GetVariable(id).DefaultValue);

            var behavior = new AgentBehavior();
            v.OverrideValue = "\\\\branch\\share";
            // Overrides are written into the behavior and read back keyed by variable name.
            Variables.SerializeOverrides(new[] { v }, behavior);
            Assert.Equal("\\\\branch\\share", Variables.GetOverridesFromAgentBehavior(behavior)[name]);

            Assert.Contains(variables.GetAllVariables(), x => x.ID == id && x.Name == name);
        }
    }
}

/*
 * Saves one action of each family through a template and reads it back, checking that the typed
 * editor's settings survive the round trip. Saved creates a fresh template, adds the action as the
 * caller edits it, commits, and reloads the one action in that section by id. Each call therefore
 * expects its section to hold only that action. Os picks an OS definition of a given family with a
 * nonzero major version for the validity checks. NewTemplate, PostOs, Msg and Unique come from the
 * statically imported TemplateTests.
 */
using System;
using System.Collections;
using System.Linq;
using CyviVia.Provisioning.Business;
using Xunit;
using static CyviVia.Tests.Part005.TemplateTests;

namespace CyviVia.Tests.Part005
{
    // The typed action editors (PAction_*), one family each: what an editor sets is what a
    // saved action reads back.
    [Collection("Part005")]
    public class ActionEditorTests
    {
        /// <summary>
        /// edit runs after name, type and section are set, so it sees and may change them. The
        /// section defaults to PostOs.
        /// </summary>
        internal static PAction Saved(Action_Types type, Action<PAction> edit, int section = PostOs)
        {
            int templateId = NewTemplate(type.ToString());
            var template = new PTemplate(templateId);
            var action = new PAction();
            action.Name = type.ToString();
            action.ActionType = (int)type;
            action.SectionId = section;
            edit(action);
            // Both AddAction and Commit must succeed before the action can be read back. Msg turns
            // the template's error into the failure message.
            Assert.True(template.AddAction(action), Msg(template.Error));
            Assert.True(template.Commit(), Msg(template.Error));
            PError err = null;
            ArrayList list;
            Assert.True(PTemplate.GetActions(templateId, section, out list, ref err), Msg(err));
            // Single fails the test unless the new template's section holds exactly this action.
            // The result is a new PAction loaded by id, so it reflects what was saved.
            return new PAction(list.Cast<PTree>().Single().Id);
        }

        static POSDef Os(POSFamily family)
        {
            PError err = null;
            ArrayList all;
            Assert.True(POSDef.GetAllOSDef(out all, ref err), Msg(err));
            // First throws if no definition of that family with a major version above zero exists.
            return all.Cast<POSDef>().First(o => o.Family == family && o.MajorVersion > 0);
        }

        [Fact]
        public void ImagingDeployUsesTheChosenToolAndMulticast()
        {
            // This action is saved into section 3 rather than the default.
            PAction a = Saved(Action_Types.Deploy_image, x => { x.aDeploy_image.pUseMulticast = true; x.aDeploy_image.MulticastTimeout = "30"; }, 3);
            Assert.True(a.aDeploy_image.pUseMulticast);
            Assert.Equal("30", a.aDeploy_image.MulticastTimeout);
            Assert.True(a.aDeploy_image.ValidForPrebootOS(PreBoot_Environments.WindowsPE));
        }

        [Fact]
        public void RegistryImportTextSurvivesAsCData()
        {
            // The text holds quotes, angle brackets and an ampersand, and it must come back
            // unchanged from the saved action.
            string import = "[HKEY_LOCAL_MACHINE\\SOFTWARE\\X]\r\n\"Name\"=\"<a & b>\"";
            PAction a = Saved(Action_Types.Update_registry, x => { x.aUpdate_registry.CurrentAction = PAction_Update_registry.RegistryAction.import; x.aUpdate_registry.ImportData = import; });
            Assert.Equal(PAction_Update_registry.RegistryAction.import, a.aUpdate_registry.CurrentAction);
            Assert.Equal(import, a.aUpdate_registry.ImportData);
        }

        [Fact]
        public void AgentConfigurationKeepsItsChoices()
        {
            // The configuration name is read back from the ClientConfig row whose id was set.
            int config = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteInsert("ClientConfig", new[] { "Name", "ProductType" }, "Default desktop", 0);
            PAction a = Saved(Action_Types.Configure_agent, x => { x.aConfigure_agent.pConfigurationId = config; x.aConfigure_agent.pRebootIfRequired = true; });
            Assert.Equal("Default desktop", a.aConfigure_agent.pConfigurationName);
            Assert.True(a.aConfigure_agent.pRebootIfRequired);
        }

        [Fact]
        public void PatchActionTakesOneModeAtATime()
        {
            // Both modes are set, but only the group mode comes back, and scan is cleared.
            PAction a = Saved(Action_Types.Patch_system, x => { x.aPatch_system.pScan = true; x.aPatch_system.pScanAndRemediateGroup = true; });
            Assert.True(a.aPatch_system.pScanAndRemediateGroup);
            Assert.False(a.aPatch_system.pScan);
        }

        [Fact]
        public void TextReplacementKeepsItsFileTextAndMode()
        {
            PAction a = Saved(Action_Types.Replace_text, x => { x.aReplace_text.InitializeDefaults(); x.aReplace_text.pSourcePath = "c:\\unattend.xml"; x.aReplace_text.pFindWhat = "%name%"; x.aReplace_text.pReplaceWith = "ws01"; x.aReplace_text.pReplaceAll = true; });
            Assert.Equal("c:\\unattend.xml", a.aReplace_text.pSourcePath);
            Assert.Equal("%name%", a.aReplace_text.pFindWhat);
            Assert.Equal("ws01", a.aReplace_text.pReplaceWith);
            Assert.True(a.aReplace_text.pReplaceAll);
        }

        [Fact]
        public void SoftwareDistributionListsTheOwnersPackages()
        {
            string mine = Unique("mine");
            // The random owner id falls between 1000 and 100999, keeping this listing apart from
            // packages of owners used by other tests.
            int owner = 1000 + new Random().Next(100000);
            int minePkg = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteInsert("Package", new[] { "Name", "ConsoleUser_Idn" }, mine, owner);
            PError err = null;
            ArrayList list;
            PAction_Distribute_software.GetSWDPackageList(owner, out list, ref err);
            Assert.Equal(minePkg, list.Cast<PAction_Distribute_software.SWDPackageListItem>().Single(p => p.Name == mine).PackageId);
        }

        [Fact]
        public void DomainJoinKeepsItsPasswordEncryptedUnlessItIsAVariable()
        {
            PAction a = Saved(Action_Types.Join_domain, x => { x.aJoinDomain.pDomainName = "corp"; x.aJoinDomain.pPasswordIsVariable = false; x.aJoinDomain.pPassword = "s3cret"; });
            Assert.Equal("corp", a.aJoinDomain.pDomainName);
            // The saved password differs from the plain text, and PPassword.Decrypt recovers it.
            Assert.NotEqual("s3cret", a.aJoinDomain.pPassword);
            Assert.Equal("s3cret", PPassword.Decrypt(a.aJoinDomain.pPassword));
            // Joining a domain is valid for a Windows final OS but not for a Linux one.
            Assert.True(a.aJoinDomain.ValidForFinalOS(Os(POSFamily.Windows)));
            Assert.False(a.aJoinDomain.ValidForFinalOS(Os(POSFamily.Linux)));
        }

        [Fact]
        public void ServiceActionsNameTheirChoicesInEnglish()
        {
            PError err = null;
            ArrayList list;
            PAction_Control_service.GetStartupTypeList(out list, ref err);
            // Each list gives its choices in this fixed order.
            Assert.Equal(new[] { "Stop", "Start", "Restart" }, list.Cast<PAction_Control_service.ServiceControlListItem>().Select(i => i.Name).ToArray());
            PAction_Install_service.GetStartupTypeList(out list, ref err);
            Assert.Equal(new[] { "Automatic", "Manual", "Disabled" }, list.Cast<PAction_Install_service.StartupTypeListItem>().Select(i => i.Name).ToArray());
        }
    }
}

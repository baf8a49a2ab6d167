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
        internal static PAction Saved(Action_Types type, Action<PAction> edit, int section = PostOs)
        {
            int templateId = NewTemplate(type.ToString());
            var template = new PTemplate(templateId);
            var action = new PAction();
            action.Name = type.ToString();
            action.ActionType = (int)type;
            action.SectionId = section;
            edit(action);
            Assert.True(template.AddAction(action), Msg(template.Error));
            Assert.True(template.Commit(), Msg(template.Error));
            PError err = null;
            ArrayList list;
            Assert.True(PTemplate.GetActions(templateId, section, out list, ref err), Msg(err));
            return new PAction(list.Cast<PTree>().Single().Id);
        }

        static POSDef Os(POSFamily family)
        {
            PError err = null;
            ArrayList all;
            Assert.True(POSDef.GetAllOSDef(out all, ref err), Msg(err));
            return all.Cast<POSDef>().First(o => o.Family == family && o.MajorVersion > 0);
        }

        [Fact]
        public void ImagingDeployUsesTheChosenToolAndMulticast()
        {
            PAction a = Saved(Action_Types.Deploy_image, x => { x.aDeploy_image.pUseMulticast = true; x.aDeploy_image.MulticastTimeout = "30"; }, 3);
            Assert.True(a.aDeploy_image.pUseMulticast);
            Assert.Equal("30", a.aDeploy_image.MulticastTimeout);
            Assert.True(a.aDeploy_image.ValidForPrebootOS(PreBoot_Environments.WindowsPE));
        }

        [Fact]
        public void ScriptedInstallKeepsItsBootFilesAndScript()
        {
            PAction a = Saved(Action_Types.Scripted_install, x => { x.aScripted_install.pKernel = "vmlinuz"; x.aScripted_install.pInitrd = "initrd.img"; x.aScripted_install.pScriptLuid = "{script}"; }, 3);
            Assert.Equal("vmlinuz", a.aScripted_install.pKernel);
            Assert.Equal("initrd.img", a.aScripted_install.pInitrd);
            Assert.Equal("{script}", a.aScripted_install.pScriptLuid);
        }

        [Fact]
        public void FileCopyKeepsSourceAndDestination()
        {
            PAction a = Saved(Action_Types.Copy_file, x => { x.aCopy_file.pSource = "\\\\core\\share\\a.txt"; x.aCopy_file.pDestination = "c:\\a.txt"; });
            Assert.Equal("\\\\core\\share\\a.txt", a.aCopy_file.pSource);
            Assert.Equal("c:\\a.txt", a.aCopy_file.pDestination);
        }

        [Fact]
        public void ServiceControlKeepsTheServiceAndItsCommand()
        {
            PAction a = Saved(Action_Types.Control_service, x => { x.aControl_service.pServiceName = "spooler"; x.aControl_service.pAction = "stop"; });
            Assert.Equal("spooler", a.aControl_service.pServiceName);
            Assert.Equal("stop", a.aControl_service.pAction);
            Assert.True(a.aControl_service.ValidForFinalOS(Os(POSFamily.Windows)));
        }

        [Fact]
        public void RegistryImportTextSurvivesAsCData()
        {
            string import = "[HKEY_LOCAL_MACHINE\\SOFTWARE\\X]\r\n\"Name\"=\"<a & b>\"";
            PAction a = Saved(Action_Types.Update_registry, x => { x.aUpdate_registry.CurrentAction = PAction_Update_registry.RegistryAction.import; x.aUpdate_registry.ImportData = import; });
            Assert.Equal(PAction_Update_registry.RegistryAction.import, a.aUpdate_registry.CurrentAction);
            Assert.Equal(import, a.aUpdate_registry.ImportData);
        }

        [Fact]
        public void AgentConfigurationKeepsItsChoices()
        {
            int config = CyviVia.ManagementSuite.Database.DBCache.db.ExecuteInsert("ClientConfig", new[] { "Name", "ProductType" }, "Default desktop", 0);
            PAction a = Saved(Action_Types.Configure_agent, x => { x.aConfigure_agent.pConfigurationId = config; x.aConfigure_agent.pRebootIfRequired = true; });
            Assert.Equal("Default desktop", a.aConfigure_agent.pConfigurationName);
            Assert.True(a.aConfigure_agent.pRebootIfRequired);
        }

        [Fact]
        public void SoftwareDistributionDetectsReboots()
        {
            PAction a = Saved(Action_Types.Distribute_software, x => x.aDistribute_software.pDetectReboot = true);
            Assert.True(a.aDistribute_software.pDetectReboot);
            Assert.False(a.aDistribute_software.ValidForPrebootOS(PreBoot_Environments.WindowsPE));
        }

        [Fact]
        public void PatchActionTakesOneModeAtATime()
        {
            PAction a = Saved(Action_Types.Patch_system, x => { x.aPatch_system.pScan = true; x.aPatch_system.pScanAndRemediateGroup = true; });
            Assert.True(a.aPatch_system.pScanAndRemediateGroup);
            Assert.False(a.aPatch_system.pScan);
        }

        [Fact]
        public void DomainJoinKeepsItsPasswordEncryptedUnlessItIsAVariable()
        {
            PAction a = Saved(Action_Types.Join_domain, x => { x.aJoinDomain.pDomainName = "corp"; x.aJoinDomain.pPasswordIsVariable = false; x.aJoinDomain.pPassword = "s3cret"; });
            Assert.Equal("corp", a.aJoinDomain.pDomainName);
            Assert.NotEqual("s3cret", a.aJoinDomain.pPassword);
            Assert.Equal("s3cret", PPassword.Decrypt(a.aJoinDomain.pPassword));
            Assert.True(a.aJoinDomain.ValidForFinalOS(Os(POSFamily.Windows)));
            Assert.False(a.aJoinDomain.ValidForFinalOS(Os(POSFamily.Linux)));
        }

        [Fact]
        public void PartitionKeepsItsDiskAndPartition()
        {
            PAction a = Saved(Action_Types.Partition, x => { x.aPartition.pSubAction = "create"; x.aPartition.pDiskID = "0"; x.aPartition.pPartitionName = "system"; }, 2);
            Assert.Equal("create", a.aPartition.pSubAction);
            Assert.Equal("0", a.aPartition.pDiskID);
            Assert.Equal("system", a.aPartition.pPartitionName);
        }

        [Fact]
        public void HiiActionKeepsItsDriverOptions()
        {
            PAction a = Saved(Action_Types.HII, x => { x.aHII.pForceUnsigned = true; x.aHII.pUsingUNCPath = true; }, 3);
            Assert.True(a.aHII.pForceUnsigned);
            Assert.True(a.aHII.pUsingUNCPath);
        }
    }
}

/*
 * Collects the choices made in a template wizard and turns them into a provisioning template, with
 * one builder each for image capture, Windows deployment and Mac deployment. Each builder sets the
 * template's name, description and preboot/final OS, then adds actions one at a time. Every action
 * is tagged with a section (system migration, preboot, mid, post-no-boot, post-reboot) and with
 * whether it must succeed. Optional actions depend on the image type, scriptID, UseHII,
 * HasSecondaryImage and agentConfigID. If any AddAction call returns false, the builder stops and
 * returns null instead of a partial template.
 */
using System;
using System.Text;
using System.Collections;

namespace CyviVia.Provisioning.Business
{
    public class TemplateWizard
    {
        public string templateName { get; set; }
        public string templateDescription { get; set; }
        public string imageTypeStr { get; set; }
        /// <summary>
        /// Passed to the capture or deploy action's BuildCommandLine, and it also decides which
        /// post-deploy steps CreateDeployTemplate adds. imageTypeStr is the separate text stored on
        /// the action.
        /// </summary>
        public ImageTools.ImagingToolType imageType { get; set; }
        public string imagePath { get; set; }
        public string toolPath { get; set; }
        /// <summary>
        /// Used only by CreateMacDeployTemplate, and only when HasSecondaryImage is true.
        /// </summary>
        public string secondaryImagePath { get; set; }
        public string profilePath { get; set; }
        public bool UseHII { get; set; }
        public bool HasSecondaryImage { get; set; }
        /// <summary>
        /// Holds a PTemplate_ConfigureAgentWindows.AgentConfig value cast to int.
        /// DoNotConfigureAgent turns off every agent-related action in both deploy builders.
        /// </summary>
        public int agentConfigID { get; set; }
        public string userName { get; set; }
        public string passWord { get; set; }
        //injecting scripts
        public string scriptTargetFile { get; set; }
        /// <summary>
        /// A non-empty value adds an inject-script action to Windows deployments, with
        /// scriptTargetFile as its target.
        /// </summary>
        public string scriptID { get; set; }

        /// <summary>
        /// Every option starts off, so a bare wizard yields the minimal templates: no script, no
        /// HII, no secondary image and no agent configuration. toolPath starts as an empty string,
        /// not null, and is copied unchanged onto the deploy action's application.
        /// </summary>
        public TemplateWizard()
        {
            templateName = null;
            templateDescription = null;
            imageTypeStr = null;
            imagePath = null;
            secondaryImagePath = null;
            toolPath = "";
            UseHII = false;
            agentConfigID = (int)PTemplate_ConfigureAgentWindows.AgentConfig.DoNotConfigureAgent;
            userName = null;
            passWord = null;
            scriptID = null;
            scriptTargetFile = null;
            HasSecondaryImage = false;
        }

        /// <summary>
        /// Builds a two-action template that runs entirely under WinPE. First comes an automatic
        /// partition assignment in preboot, which is allowed to fail; then the capture runs in the
        /// mid section and must succeed.
        /// </summary>
        public PTemplate CreateCaptureTemplate()
        {
            PError err = null;
            PTemplate template = new PTemplate();
            template.Description = templateDescription;
            template.Name = templateName;

            template.Preboot_OS = (int)POSDef.PrimaryOS.WinPE;
            template.Final_OS = (int)POSDef.PrimaryOS.WinPE;

            PAction action1 = new PAction();
            action1.MustSucceed = false;
            action1.SectionId = (int)ActionSection.Preboot;
            action1.Name = L10n.GetString("TemplateWiz.Action.AutoAssignPartition");

            action1.ActionType = (int)PAction.ActionType.Partition;
            action1.aPartition.pSubAction = "autoassign";

            if (!template.AddAction(action1))
                return null;

            PAction action2 = new PAction();
            action2.ActionType = (int)PAction.ActionType.Capture_image;
            // The name comes from the action type's own display name rather than a localized
            // wizard string.
            action2.Name = PAction.GetActionTypeName((int)PAction.ActionType.Capture_image, ref err);
            action2.aCapture_image.pImageType = imageTypeStr;
            action2.aCapture_image.pImagePath = imagePath;
            // The capture arguments are derived from imageType and imagePath, so both must be set
            // before this builder is called.
            action2.aCapture_image.pArguments = action2.aCapture_image.BuildCommandLine(imageType, imagePath);
            action2.MustSucceed = true;
            action2.SectionId = (int)ActionSection.Mid;

            if (!template.AddAction(action2))
                return null;

            return template;
        }

        /// <summary>
        /// Builds a Windows deployment. The fixed spine is a virtual boot in system migration,
        /// auto-created partitions on disk 0 in preboot, the image deployment in mid, and target-OS
        /// configuration in post-no-boot; the optional steps fit around it. For example, a Dism
        /// image with no script, UseHII false and no agent configuration yields five actions:
        /// vboot, partition, deploy, bcdboot and configure target OS.
        /// </summary>
        public PTemplate CreateDeployTemplate()
        {
            PTemplate template = new PTemplate();
            template.Description = templateDescription;
            template.Name = templateName;

            //Action sectionid = 1 
            template.Preboot_OS = (int)POSDef.PrimaryOS.WinPE;

            ArrayList primaryOSList = null;
            PError error = new PError();
            // Final_OS becomes the id of the last primary OS definition in the Windows family;
            // with no such entry it stays 0.
            POSDef.GetPrimaryOSDef(out primaryOSList, ref error);
            int windowsOS_Idn = 0;
            foreach (POSDef osDef in primaryOSList)
            {
                if (osDef.Family == POSFamily.Windows)
                    windowsOS_Idn = osDef.OSID;
            }
            template.Final_OS = windowsOS_Idn;

            PAction action1 = new PAction();
            action1.Name = L10n.GetString("TemplateWiz.Action.Vboot");
            action1.ActionType = (int)PAction.ActionType.Reboot_shutdown;
            action1.MustSucceed = false;
            action1.SectionId = (int)ActionSection.SystemMigration;
            action1.aReboot_shutdown.ShutdownType = PAction_Reboot_shutdown.enumShutdownType.vboot.ToString();
            action1.aReboot_shutdown.TimeOut = 0;

            if (!template.AddAction(action1))
                return null;

            PAction action2 = new PAction();
            action2.MustSucceed = true;
            action2.SectionId = (int)ActionSection.Preboot;
            action2.Name = L10n.GetString("TemplateWiz.Action.DefaultPartition");
            action2.ActionType = (int)PAction.ActionType.Partition;
            // Partitions are auto-created on disk "0" only, and this step must succeed before the
            // image is deployed.
            action2.aPartition.pDiskID = "0";
            action2.aPartition.pSubAction = "autocreate";

            if (!template.AddAction(action2))
                return null;

            PAction action3 = new PAction();
            action3.ActionType = (int)PAction.ActionType.Deploy_Image;
            action3.MustSucceed = true;
            action3.SectionId = (int)ActionSection.Mid;
            action3.Name = L10n.GetString("TemplateWiz.Action.DeployImage");
            action3.aDeploy_image.pImageType = imageTypeStr;
            action3.aDeploy_image.pImagePath = imagePath;
            // toolPath is copied as the application, while the arguments are derived from
            // imageType and imagePath.
            action3.aDeploy_image.pApplication = toolPath;
            action3.aDeploy_image.pArguments = action3.aDeploy_image.BuildCommandLine(imageType, imagePath);

            if (!template.AddAction(action3))
                return null;

            // For this one tool type, a post-no-boot auto-assign partition step follows the
            // deployment. Unlike the capture template's version of this step, it must succeed.
            if (imageType == ImageTools.ImagingToolType.CyviViaWinV2)
            {
                PAction action5 = new PAction();
                action5.MustSucceed = true;
                action5.SectionId = (int)ActionSection.PostNoBoot;
                action5.Name = L10n.GetString("TemplateWiz.Action.AutoAssignPartition");
                action5.ActionType = (int)PAction.ActionType.Partition;
                action5.aPartition.pSubAction = "autoassign";

                if (!template.AddAction(action5))
                    return null;
            }

            // XImage and Dism images get a bcdboot step run with c:\windows and /s s:. The step
            // passes only when the exit code equals 0.
            if (imageType == ImageTools.ImagingToolType.XImage || imageType == ImageTools.ImagingToolType.Dism)
            {
                PAction action4 = new PAction();
                action4.ActionType = (int)PAction.ActionType.Execute_file;
                action4.MustSucceed = true;
                action4.SectionId = (int)ActionSection.PostNoBoot;
                action4.Name = L10n.GetString("TemplateWiz.Action.ExecuteBCDBoot");
                action4.aExecute_file.pApplication = "bcdboot.exe";
                action4.aExecute_file.pArguments = "c:\\windows /s s:";
                action4.aExecute_file.pRetvalOperation = PAction_Execute_file.RetvalOperations.EqualTo;
                action4.aExecute_file.pRetValArg1 = "0";

                if (!template.AddAction(action4))
                    return null;
            }

            // Only null or empty is tested; the script id and target file are copied onto the
            // action as given.
            if(!String.IsNullOrEmpty(scriptID))
            {
                PAction action6 = new PAction();
                action6.ActionType = (int)PAction.ActionType.Inject_Script;
                action6.MustSucceed = true;
                action6.SectionId = (int)ActionSection.PostNoBoot;
                action6.Name = L10n.GetString("TemplateWiz.Action.InjectScript");
                action6.aInject_script.pScriptTarget = scriptTargetFile;
                action6.aInject_script.pScriptID = scriptID;
                if (!template.AddAction(action6))
                    return null;
            }

            // This HII pass runs before reboot. A second HII pass is added after reboot when an
            // agent configuration is also chosen, so UseHII plus an agent yields two HII actions.
            if (UseHII)
            {
                PAction action6 = new PAction();
                action6.ActionType = (int)PAction.ActionType.HII;
                action6.MustSucceed = true;
                action6.SectionId = (int)ActionSection.PostNoBoot;
                action6.Name = L10n.GetString("TemplateWiz.Action.HII");
                action6.aHII.pUsingUNCPath = true;

                if (!template.AddAction(action6))
                    return null;
            }

            // Target-OS configuration is added on every path that reaches here, after all optional
            // post-no-boot steps, with UID insertion turned off.
            PAction actionCTOS = new PAction();
            actionCTOS.ActionType = (int)PAction.ActionType.Configure_target_os;
            actionCTOS.MustSucceed = true;
            actionCTOS.SectionId = (int)ActionSection.PostNoBoot;
            actionCTOS.Name = L10n.GetString("TemplateWiz.Action.Configure_target_os");
            actionCTOS.aCTOS.pInsertUID = false;

            if (!template.AddAction(actionCTOS))
                return null;

            // Everything in this block runs only when an agent configuration is chosen, and all of
            // it sits in the post-reboot section. The order is agent setup, an optional second HII
            // pass, a policy sync, and mapped software last.
            if (agentConfigID != (int)PTemplate_ConfigureAgentWindows.AgentConfig.DoNotConfigureAgent)
            {
                PAction action6 = new PAction();
                action6.MustSucceed = true;
                action6.SectionId = (int)ActionSection.PostReboot;
                action6.Name = L10n.GetString("TemplateWiz.Action.ConfigAgent");
                action6.ActionType = (int)PAction.ActionType.Configure_agent;
                action6.aConfigure_agent.pConfigurationId = agentConfigID;
                action6.aConfigure_agent.pRebootIfRequired = true;
                action6.aConfigure_agent.pUsePrefCredentials = true;
                // SaveSettings receives the template before this action is added to it, together
                // with the configuration name the action reports.
                action6.aConfigure_agent.SaveSettings(template, action6.aConfigure_agent.pConfigurationName);

                if (!template.AddAction(action6))
                    return null;

                if (UseHII)
                {
                    PAction action7 = new PAction();
                    action7.ActionType = (int)PAction.ActionType.HII;
                    action7.MustSucceed = true;
                    action7.SectionId = (int)ActionSection.PostReboot;
                    action7.Name = L10n.GetString("TemplateWiz.Action.HII");
                    action7.aHII.pUsingUNCPath = true;

                    if (!template.AddAction(action7))
                        return null;
                }

                PAction action8 = new PAction();
                action8.ActionType = (int)PAction.ActionType.Execute_file;
                action8.MustSucceed = true;
                action8.SectionId = (int)ActionSection.PostReboot;
                action8.Name = L10n.GetString("TemplateWiz.Action.PolicySync");
                // The application path is stored with its %%-delimited placeholder unexpanded; the
                // step runs with /wait and passes only when the exit code equals 0.
                action8.aExecute_file.pApplication = "%%LDMS_CLIENT_DIR%%\\PolicySync.exe";
                action8.aExecute_file.pArguments = "/wait";
                action8.aExecute_file.pRetvalOperation = PAction_Execute_file.RetvalOperations.EqualTo;
                action8.aExecute_file.pRetValArg1 = "0";
                action8.aExecute_file.pWorkingDirectory = "";


                if (!template.AddAction(action8))
                    return null;

                PAction action10 = new PAction();
                action10.MustSucceed = true;
                action10.SectionId = (int)ActionSection.PostReboot;
                action10.Name = L10n.GetString("TemplateWiz.Action.MappedSoftware");
                action10.ActionType = (int)PAction.ActionType.Mapped_Software;

                if (!template.AddAction(action10))
                    return null;

            }


            return template;
        }

        /// <summary>
        /// Builds a Mac deployment. The preboot OS is LDOS, and Final_OS is the last primary OS
        /// definition in the Mac family, or 0 if none exists. The actions run in this order: vboot,
        /// device-name prompt, boot-volume format, Mac image deployment, optional secondary Windows
        /// image, optional agent configuration, reboot, then policy sync and mapped software after
        /// reboot.
        /// </summary>
        public PTemplate CreateMacDeployTemplate()
        {
            PTemplate template = new PTemplate();
            template.Description = templateDescription;
            template.Name = templateName;

            //Action sectionid = 1 
            template.Preboot_OS = (int)POSDef.PrimaryOS.LDOS;

            ArrayList primaryOSList = null;
            PError error = new PError();
            POSDef.GetPrimaryOSDef(out primaryOSList, ref error);
            int macOS_Idn = 0;
            foreach (POSDef osDef in primaryOSList)
            {
                if (osDef.Family == POSFamily.Mac)
                    macOS_Idn = osDef.OSID;
            }
            template.Final_OS = macOS_Idn;

            PAction action1 = new PAction();
            action1.Name = L10n.GetString("TemplateWiz.Action.Netboot");
            action1.ActionType = (int)PAction.ActionType.Reboot_shutdown;
            action1.MustSucceed = false;
            action1.SectionId = (int)ActionSection.SystemMigration;
            action1.aReboot_shutdown.ShutdownType = PAction_Reboot_shutdown.enumShutdownType.vboot.ToString();
            action1.aReboot_shutdown.TimeOut = 0;

            if (!template.AddAction(action1))
                return null;

            PAction action2 = new PAction();
            // The device-name prompt is added in preboot ahead of the partition and deploy
            // actions.
            action2.Name = L10n.GetString("TemplateWiz.Action.DeviceNamePrompter");
            action2.ActionType = (int)PAction.ActionType.Device_Name_Prompter;
            action2.MustSucceed = true;
            action2.SectionId = (int)ActionSection.Preboot;

            if (!template.AddAction(action2))
                return null;

            // delete the partition first
            PAction action3 = new PAction();
            action3.Name = L10n.GetString("TemplateWiz.Action.EraseTargetPartition");
            action3.ActionType = (int)PAction.ActionType.Partition;
            action3.MustSucceed = true;
            action3.SectionId = (int)ActionSection.Preboot;
            // The makefs sub-action targets the boot volume and uses the journaled HFS filesystem
            // type.
            action3.aPartition.pSubAction = "makefs";
            action3.aPartition.pTargetBootVolume = true;
            action3.aPartition.pFilesystemType = PAction_Partition.FilesystemType.HFS_Journaled;

            if (!template.AddAction(action3))
                return null;

            // deploy image
            PAction action4 = new PAction();
            action4.ActionType = (int)PAction.ActionType.Deploy_Image_Mac;
            action4.MustSucceed = true;
            action4.SectionId = (int)ActionSection.Mid;
            action4.Name = L10n.GetString("TemplateWiz.Action.DeployImage");
            action4.aDeploy_Image_Mac.pImagePath = imagePath;
            action4.aDeploy_Image_Mac.pTargetBootVolume = true;
            // The primary image targets the boot volume, and its command line is built with the
            // LDOS preboot value and the Mac family.
            action4.aDeploy_Image_Mac.pArguments = action4.aDeploy_Image_Mac.BuildCommandLine(imagePath, (int)POSDef.PrimaryOS.LDOS, false, action4.aDeploy_Image_Mac.pTargetBootVolume, POSFamily.Mac);
            if (!template.AddAction(action4))
                return null;

            // deploy windows image
            if (HasSecondaryImage)
            {
                PAction action5 = new PAction();
                action5.ActionType = (int)PAction.ActionType.Deploy_Image_Mac;
                action5.MustSucceed = true; 
                // Marks this second Mac-style deploy action as carrying a Windows image.
                action5.aDeploy_Image_Mac.ImageOSType = POSFamily.Windows;
                action5.SectionId = (int)ActionSection.Mid;
                action5.Name = L10n.GetString("TemplateWiz.Action.DeployImage");
                action5.aDeploy_Image_Mac.pImagePath = secondaryImagePath;
                // The secondary image does not target the boot volume. Its command line below is
                // built with that false boot-volume flag.
                action5.aDeploy_Image_Mac.pTargetBootVolume = false;
                action5.aDeploy_Image_Mac.pArguments = action5.aDeploy_Image_Mac.BuildCommandLine(secondaryImagePath, (int)POSFamily.Windows, false, action5.aDeploy_Image_Mac.pTargetBootVolume, POSFamily.Windows);
                if (!template.AddAction(action5))
                    return null;
            }

            // Unlike the Windows builder, agent configuration here is placed in post-no-boot,
            // aimed at the boot volume, and saved with SaveSettingsMac. It adds no HII, policy
            // sync or mapped software of its own.
            if (agentConfigID != (int)PTemplate_ConfigureAgentWindows.AgentConfig.DoNotConfigureAgent)
            {
                PAction action6 = new PAction();
                action6.MustSucceed = true;
                action6.SectionId = (int)ActionSection.PostNoBoot;
                action6.Name = L10n.GetString("TemplateWiz.Action.ConfigAgent");
                action6.ActionType = (int)PAction.ActionType.Configure_agent;
                action6.aConfigure_agent.pConfigurationId = agentConfigID;
                action6.aConfigure_agent.pRebootIfRequired = true;
                action6.aConfigure_agent.pUsePrefCredentials = true;
                action6.aConfigure_agent.pTargetBootVolume = true;
                action6.aConfigure_agent.SaveSettingsMac(template, action6.aConfigure_agent.pConfigurationName);

                if (!template.AddAction(action6))
                    return null;
            }

            // reboot action 
            PAction action7 = new PAction();
            action7.Name = L10n.GetString("TemplateWiz.Action.Reboot");
            action7.ActionType = (int)PAction.ActionType.Reboot_shutdown;
            action7.MustSucceed = true;
            action7.SectionId = (int)ActionSection.PostNoBoot;
            // This reboot is added on every path, whether or not an agent is configured, and the
            // post-reboot policy sync and mapped software that follow are always added too.
            action7.aReboot_shutdown.ShutdownType = PAction_Reboot_shutdown.enumShutdownType.reboot.ToString();
            action7.aReboot_shutdown.TimeOut = 0;

            if (!template.AddAction(action7))
                return null;

            PAction action8 = new PAction();
            action8.ActionType = (int)PAction.ActionType.Execute_file;
            action8.MustSucceed = true;
            action8.SectionId = (int)ActionSection.PostReboot;
            action8.Name = L10n.GetString("TemplateWiz.Action.PolicySync");
            // Unlike the Windows policy sync, no arguments are set; success still requires an exit
            // code of 0.
            action8.aExecute_file.pApplication = "/Library/Application Support/CyviVia/bin/ldapm";
            action8.aExecute_file.pRetvalOperation = PAction_Execute_file.RetvalOperations.EqualTo;
            action8.aExecute_file.pRetValArg1 = "0";
            action8.aExecute_file.pWorkingDirectory = "";

            if (!template.AddAction(action8))
                return null;

            // put mapped software at last
            PAction action9 = new PAction();
            action9.MustSucceed = true;
            action9.SectionId = (int)ActionSection.PostReboot;
            action9.Name = L10n.GetString("TemplateWiz.Action.MappedSoftware");
            action9.ActionType = (int)PAction.ActionType.Mapped_Software;
            if (!template.AddAction(action9))
                return null;

            return template;
        }

    }
}

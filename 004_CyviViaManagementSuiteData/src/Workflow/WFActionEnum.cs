namespace CyviVia.ManagementSuite.Data.Workflow
{
    //NEVER change the existing values in this enum or adding another enum in the middle of the existing ones, otherwise it will cause issues general/upgrade issues.
    //Adding new entries should be added at the end part inside their own range
    //If we need more for the future revs, we will have to move the StepActionForUnitTest_Succeeded to a later rev.
    public enum WFActionEnum
    {
        /// <summary>
        /// Values 0 to 999 are project actions, 1000 up are step actions, 2000 up are content
        /// actions and 3000 up are failures or unmet criteria. Within a range a success usually
        /// takes an even value and its failure the next odd value, for example 2010 and 2011.
        /// </summary>
        ProjectyActionForUnitTest_Succeeded = 0,
        ProjectyActionForUnitTest_Failed = 1,
        ProjectStartProcess_Succeeded = 2,
        ProjectSkippedPausedProject_Succeeded = 6,
        StepActionForUnitTest_Succeeded = 1000,
        StepActionForUnitTest_Failed = 1001,
        StepStartProcess_Succeeded = 1002,
        StepCloneVulRepairTask_Succeeded = 1004,
        StepCloneVulRepairTask_Failed = 1005,
        StepSkippedPausedStep_Succeeded = 1008,
        StepReapplyActions_Succeeded = 1010,
        StepProcess_Succeeded = 1012,
        StepStartNewScheduledTask_Succeeded = 1014,
        StepAdvanceKeepTogether_Succeeded = 1016,
		StepSendApproval_Succeeded = 1018,
		StepSendApproval_Failed = 1019,
		ContentMinimumDuration_Met = 2004,
        ContentSuccessCriteria_Met = 2006,
        ContentPostDuration_Met = 2008,
        ContentSetGlobalVulScanStatus_Succeeded = 2010,
        ContentSetGlobalVulScanStatus_Failed = 2011,
        ContentEnableVulScanScope_Succeeded = 2012,
        ContentEnableVulScanScope_Failed = 2013,
        ContentDisableVulScanScope_Succeeded = 2014,
        ContentDisableVulScanScope_Failed = 2015,
        ContentChangeVulGlobalAutofix_Succeeded = 2016,
        ContentChangeVulGlobalAutofix_Failed = 2017,
        ContentEnableVulScopedAutofix_Succeeded = 2018,
        ContentEnableVulScopedAutofix_Failed = 2019,
        ContentDisableVulScopedAutofix_Succeeded = 2020,
        ContentDisableVulScopedAutofix_Failed = 2021,
        ContentAddVulToGroup_Succeeded = 2022,
        ContentAddVulToGroup_Failed = 2023,
        ContentRemoveVulFromGroup_Succeeded = 2024,     
        ContentRemoveVulFromGroup_Failed = 2025,     
        ContentAddVulTag_Succeeded = 2026,
        ContentAddVulTag_Failed = 2027,
        ContentRemoveVulTag_Succeeded = 2028,
        ContentRemoveVulTag_Failed = 2029,
        ContentClearAppliedDate_Succeeded = 2034,
        ContentEnterStep = 2036,
        ContentExitStep = 2038,
        ContentDateTimeWindow_Met = 2040,
        ContentDateTimeWindow_NotMet = 2041,
        /// <summary>
        /// Exit, minimum and post criteria that are not met, plus step failures, sit in the 3000
        /// range instead of beside their 2000 range counterparts.
        /// </summary>
        ContentExitCriteria_NotMet = 3006,
        ContentMinimumDuration_NotMet = 3007,
        ContentSuccessCriteria_NotMet = 3008,
        ContentPostDuration_NotMet = 3009,
        StepProcess_Failed = 3010,
        StepAdvanceKeepTogether_Failed = 3011,

        /// <summary>
        /// Unknown is negative so it lies outside every range.
        /// </summary>
        Unknown = -1
    }
}

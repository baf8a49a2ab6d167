/*
 * Names image positions for workflow views: workflow, step, paused and stopped icons, then patch,
 * SWD and provisioning variants, then icons for action outcomes.
 */
namespace CyviVia.ManagementSuite.Data.Workflow
{
    /// <summary>
    /// Values run without gaps from 0 to 33, so each member maps directly to a zero-based position,
    /// and a new entry would take 34.
    /// </summary>
    public enum WFImageIndex
    {
        ImageWorkflowTop        = 0,
        ImageWorkflow           = 1,
        ImageWorkflowStep       = 2,
        ImagePause              = 3,
        ImagePlay               = 4,
        ImageStop               = 5,
        ImageWorkflowStepPaused = 6,
        ImageWorkflowStopped    = 7,
        ImageCheckGreen         = 8,
        ImageWorkflowGroup      = 9,
        ImagePatch              = 10,
        ImagePatchPaused        = 11,
        ImageSWD                = 12,
        ImageSWDPaused          = 13,
        ImageProv               = 14,
        ImageProvPaused         = 15,
        ImagePatchType			= 16,
        ImageSWDType            = 17,
        ImageProvType			= 18,
        ImageSWDList			= 19,
        /// <summary>
        /// From here, success and failure pairs cover generic, patch workflow, step and
        /// vulnerability actions, with matching progress icons at 28–31.
        /// </summary>
        ImageActionSuccess		= 20,
        ImageActionFailure		= 21,
        ImagePatchWFActionSuccess = 22,
        ImagePatchWFActionFailure = 23,
        ImageStepActionSuccess = 24,
        ImageStepActionFailure = 25,
        ImageVulActionSuccess = 26,
        ImageVulActionFailure = 27,
        ImagePatchWFActionProgress = 28,
        ImageStepActionProgress = 29,
        ImageVulActionProgress = 30,
        ImageActionProgress = 31,
        ImageActionAll = 32,
        ImageActionWarningOrFailure = 33,
    }
}

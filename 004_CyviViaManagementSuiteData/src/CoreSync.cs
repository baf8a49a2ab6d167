/*
 * Action and status codes for core sync. In both enums 0 is Unknown, so a default-initialized
 * value reads as Unknown.
 */
namespace CyviVia.ManagementSuite.Data
{
    public enum CoreSyncActionEnum
    {
        Unknown = 0,
        Save = 1,
        Delete = 2,
        Unsync = 3,
    }

    public enum CoreSyncStatusEnum
    {
        Unknown = 0,
        Pending = 1,
        PendingCoreNotFound = 2,
        PendingCoreCantAuthenticate = 3,
        Working = 4,
        Succeeded = 5,
        Failed = 6,
        Sent = 7,
        FailedPermanent = 8,
    }
}

/*
 * Numeric codes for agent outcomes: package downloads, launches and uninstalls, spyware and virus
 * repair and quarantine, AV install and removal, reboot state, and login and authentication. The
 * values run in sequence from 0 to 45.
 */
namespace CyviVia.ManagementSuite.Data
{
    public enum ActionCodeEnum
    {
        /// <summary>
        /// IS_NONE and IS_DOWNLOAD_FAILED share 0, so a stored zero cannot tell "no action" from a
        /// failed download, and Enum.ToString on 0 may return either name.
        /// </summary>
        IS_NONE = 0,
        IS_DOWNLOAD_FAILED = 0,
        /// <summary>
        /// Most failed/succeeded pairs differ by one, for example IS_LAUNCH_FAILED = 1 and
        /// IS_LAUNCH_SUCCEEDED = 2.
        /// </summary>
        IS_LAUNCH_FAILED = 1,
        IS_LAUNCH_SUCCEEDED = 2,
        IS_UNINSTALL_DOWNLOAD_FAILED = 3,
        IS_UNINSTALL_LAUNCH_FAILED = 4,
        IS_UNINSTALL_LAUNCH_SUCCEEDED = 5,
        IS_SPYWARE_REPAIR_FAILED = 6,
        IS_SPYWARE_REPAIR_SUCCEEDED = 7,
        IS_RT_SPYWARE_REPAIR_FAILED = 8,
        IS_RT_SPYWARE_REPAIR_SUCCEEDED = 9,
        IS_VIRUS_REPAIR_FAILED = 10,
        IS_VIRUS_REPAIR_SUCCEEDED = 11,
        IS_VIRUS_QUARANTINE_FAILED = 12,
        IS_VIRUS_QUARANTINE_SUCCEEDED = 13,
        IS_SUSPICIOUS_QUARANTINE_FAILED = 14,
        IS_SUSPICIOUS_QUARANTINE_SUCCEEDED = 15,
        IS_SUSPICIOUS_NO_ACTION_TAKEN = 16,
        IS_RT_VIRUS_REPAIR_FAILED = 17,
        IS_RT_VIRUS_REPAIR_SUCCEEDED = 18,
        IS_RT_VIRUS_QUARANTINE_FAILED = 19,
        IS_RT_VIRUS_QUARANTINE_SUCCEEDED = 20,
        IS_RT_SUSPICIOUS_QUARANTINE_FAILED = 21,
        IS_RT_SUSPICIOUS_QUARANTINE_SUCCEEDED = 22,
        IS_APP_BLOCK_FAILED = 23,
        IS_APP_BLOCK_SUCCEEDED = 24,
        IS_AVSERVICE_FAILED_TO_START = 25,
        IS_VIRUS_FOUND = 26,
        IS_RT_VIRUS_FOUND = 27,
        IS_SUSPICIOUS_FOUND = 28,
        IS_RT_SUSPICIOUS_FOUND = 29,
        IS_REBOOT_NEEDED = 30,
        IS_REBOOT_NOT_NEEDED = 31,
        IS_INSTALLING_AV = 32,
        IS_REMOVING_AV = 33,
        IS_INSTALLED_AV = 34,
        IS_REMOVED_AV = 35,
        IS_FAILED_INSTALL_AV = 36,
        IS_FAILED_REMOVE_AV = 37,
        IS_AV_REBOOT_PENDING = 38,
        IS_LOGIN = 39,
        IS_LOGOFF = 40,
        IS_AUTH_SUCCEEDED = 41,
        IS_AUTH_WOULD_HAVE_FAILED = 42,
        IS_AUTH_FAILED = 43,
        IS_DECRYPT_SUCCEEDED = 44,
        IS_DECRYPT_FAILED = 45,
    }
}

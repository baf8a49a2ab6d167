using System;
using CyviVia.ManagementSuite.Database;
using Action = CyviVia.ManagementSuite.PatchBiz.XML.Action;

namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>The actions of the suite's firewall (blocked connections and binds, firewall exception requests).</summary>
    public class CyviViaFirewallAction : SecurityAction
    {
        private const string NAME_OF_TYPE = "Firewall Actions";
        public static readonly string TYPE_FILTER = string.Format("(ActionCode IN ({0}, {1}, {2}))",
            (int)SecurityActionCode.VIGMODE_ALERT_NET_CONNECT, (int)SecurityActionCode.VIGMODE_ALERT_NET_BIND,
            (int)SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST_FIREWALL);

        public static void Purge(DateTime cutOffDate)
        {
            SecurityAction.Purge(NAME_OF_TYPE, cutOffDate, TYPE_FILTER);
        }
    }

    /// <summary>The actions of device control (blocked devices, volumes and writes).</summary>
    public class DeviceControlAction : SecurityAction
    {
        private const string NAME_OF_TYPE = "Device Control Actions";
        public static readonly string TYPE_FILTER = string.Format("(ActionCode IN ({0}))", string.Join(", ",
            (int)SecurityActionCode.VIGMODE_ALERT_STORAGE_WRITE_BLOCKED, (int)SecurityActionCode.VIGMODE_ALERT_VOLUME_BLOCKED,
            (int)SecurityActionCode.VIGMODE_ALERT_DEVICE_BLOCKED, (int)SecurityActionCode.VIGMODE_ALERT_CDDVD_BLOCKED,
            (int)SecurityActionCode.VIGMODE_ALERT_DCM_TEMP_BYPASS, (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_USB,
            (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_FIREWIRE, (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_PCMCIA,
            (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_NON_US_KEYBOARD, (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_WRITE_TO_REMOVABLE_MEDIA,
            (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_WRITE_TO_CD_DVD));

        /// <summary>Records one device-control action an agent reported; a failure is logged, not thrown.</summary>
        public static void RecordAction(CyviViaDatabase database, int computer_idn, Action action)
        {
            try
            {
                new SecurityAction(computer_idn, action).Save(database);
            }
            catch (Exception e)
            {
                RollingLog.Log("DeviceControlAction.RecordAction failed: " + e.Message);
            }
        }

        public static void Purge(DateTime cutOffDate)
        {
            SecurityAction.Purge(NAME_OF_TYPE, cutOffDate, TYPE_FILTER);
        }
    }

    /// <summary>The actions of the application manager that agents report with their patch history.</summary>
    public class ApplicationManagerAction : SecurityAction
    {
        /// <summary>Records one application-manager action an agent reported; a failure is logged, not thrown.</summary>
        public static void RecordAction(CyviViaDatabase database, int computer_idn, Action action)
        {
            try
            {
                new SecurityAction(computer_idn, action).Save(database);
            }
            catch (Exception e)
            {
                RollingLog.Log("ApplicationManagerAction.RecordAction failed: " + e.Message);
            }
        }
    }
}

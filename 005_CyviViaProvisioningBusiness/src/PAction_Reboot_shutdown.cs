/*
 * Presents a reboot/shutdown action's parameters as typed properties over the base class's key
 * lookups: the reboot-or-shutdown choice, a timeout, three source flags, a partition and a server.
 * Missing values read as empty, zero or false, and InitializeDefaults switches all three source
 * flags on.
 */
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
    public class PAction_Reboot_shutdown : PAction_Base
    {
        protected IParameters action;

        /// <summary>
        /// These match the enumShutdownType names the setter writes, so the getter's comparison
        /// lines up with the stored values.
        /// </summary>
        private const string reboot_str = "reboot";
        private const string shutdown_str = "shutdown";
        
        protected const string pRebootShutdown_HashtableKey = "type";
        protected const string pRebootShutdown_HashtableTimeOutKey = "TimeOut";
        protected const string pUsePeer_HashtableKey = "usepeer";
        protected const string pUseSource_HashtableKey = "usesource";
        protected const string pUsePref_HashtableKey = "usepref";
        protected const string pPartition_HashtableKey = "Partition";
        protected const string pServer_HashtableKey = "Server";
        
        
        public PAction_Reboot_shutdown(IParameters action)
        {
            _action = action;
        }
        public void InitializeDefaults()
        {
            pUsePeer = true;
            pUsePreferred = true;
            pUseSource = true;
        }
        public override bool Valid
        {
            get
            {
                if (_action != null && _action.ActionType == (int)ProvisioningAction.REBOOT_SHUTDOWN) return true;
                else return false;
            }
        }
        public string ShutdownType
        {
            get
            {
                return GetStringValueByKey(pRebootShutdown_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pRebootShutdown_HashtableKey, value);
            }
        }
        public bool pRebootShutdown
        {
            get
            {
                // Only a stored "shutdown" reads false; a missing value, "reboot" or "vboot" all
                // read true.
                if (ShutdownType == shutdown_str) return false;
                return true;
            }
            set
            {
                // Enum names are stored as text, e.g. true writes "reboot" and false writes
                // "shutdown".
                if (value) ShutdownType = enumShutdownType.reboot.ToString();
                else ShutdownType = enumShutdownType.shutdown.ToString();
            }
        }
        
        public int TimeOut
        {
            get
            {
                // A missing timeout reads as 0.
                int? oResult = GetIntValueByKey(pRebootShutdown_HashtableTimeOutKey);
                if (oResult != null) return (int)oResult;
                else return 0;
            }
            set
            {
                SetIntValueByKey(pRebootShutdown_HashtableTimeOutKey, value);
            }
        }
        public bool pUsePeer
        {
            get
            {
                // A missing flag reads false, so a new action sees false until InitializeDefaults
                // sets it true.
                bool? oResult = GetBoolValueByKey(pUsePeer_HashtableKey);
                if (oResult != null) return (bool)oResult;
                else return false;
            }
            set
            {
                SetBoolValueByKey(pUsePeer_HashtableKey, value);
            }
        }
        public bool pUseSource
        {
            get
            {
                // Same missing-means-false rule as pUsePeer.
                bool? oResult = GetBoolValueByKey(pUseSource_HashtableKey);
                if (oResult != null) return (bool)oResult;
                else return false;
            }
            set
            {
                SetBoolValueByKey(pUseSource_HashtableKey, value);
            }
        }
        public bool pUsePreferred
        {
            get
            {
                bool? oResult = GetBoolValueByKey(pUsePref_HashtableKey);
                if (oResult != null) return (bool)oResult;
                else return false;
            }
            set
            {
                SetBoolValueByKey(pUsePref_HashtableKey, value);
            }
        }
        public string pPartition
        {
            get
            {
                return GetStringValueByKey(pPartition_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pPartition_HashtableKey, value);
            }
        }
        public string pServer
        {
            get
            {
                return GetStringValueByKey(pServer_HashtableKey);
            }
            set
            {
                SetStringValueByKey(pServer_HashtableKey, value);
            }
        }

		/// <summary>
		/// Allowed on every final OS family except Linux.
		/// </summary>
		public override bool ValidForFinalOS(POSDef os)
		{
			if(os.Family == POSFamily.Linux) return false;
			return true;
		}

		/// <summary>
		/// Allowed in every preboot environment except bootixLinuxPE.
		/// </summary>
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			if (pe == PreBoot_Environments.bootixLinuxPE) return false;
			return true;
		}

		/// <summary>
		/// The pRebootShutdown setter writes only shutdown or reboot; it never writes vboot.
		/// </summary>
		public enum enumShutdownType
        {
            shutdown,
            reboot,
            vboot
        }
    }


}

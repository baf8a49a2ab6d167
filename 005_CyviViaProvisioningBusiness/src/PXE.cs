/*
 * Exposes the network-boot settings (message, timeout, UEFI and anonymous-login flags, anonymous
 * user id) as static properties stored in the key-value table under one application name. Each
 * getter starts from a fallback value, asks a fresh IKeyValue instance for the stored value, and
 * keeps the fallback if that lookup throws. Setters write straight through and let any exception
 * reach the caller. Boolean settings are stored as the integers 1 and 0.
 */
using System;
using System.Text;

using CyviVia.DataServices;

namespace CyviVia.Provisioning.Business
{
    public class PXE
    {
        /// <summary>
        /// Application name shared by all five keys below.
        /// </summary>
        public static string PROVISIONING_APP = "Provisioning";
        public static string PROVISIONING_PXE_MESSAGE_KEY = "PXEMessage";
        public static string PROVISIONING_PXE_TIMEOUT_KEY = "PXETimeout";
        public static string PROVISIONING_PXE_ALLOW_ANONYMOUS = "PXEAllowAnonymous";
        public static string PROVISIONING_PXE_ANONYMOUS_LOGIN_USER_ID = "PXEAnonymousUID";
        public static string PROVISIONING_PXE_ALWAYS_BOOT_UEFI = "PXEAlwaysBootUEFI";
        public static string PXEMessage
        {
            get
            {
                // The localized default is returned only when the key-value read throws.
                string pxeMessage = L10n.GetString("PXE.DefaultMessage");
                try
                {
                    IKeyValue kv = DBProvider.GetKeyValueInstance();
                    pxeMessage = kv.GetStringValue(PROVISIONING_APP, PROVISIONING_PXE_MESSAGE_KEY);
                }
                catch (Exception)
                {

                }
                return pxeMessage;
            }
            set
            {
                IKeyValue kv = DBProvider.GetKeyValueInstance();
                kv.SetStringValue(PROVISIONING_APP, PROVISIONING_PXE_MESSAGE_KEY, value);
            }
        }

        /// <summary>
        /// PXE Timeout value retrieved from the Keyvalue
        /// Table.
        /// 
        /// </summary>
        public static int PXETimeout
        {
            get
            {
                // The fallback of 4 applies only when reading the stored timeout throws.
                int iPXETimeoutValue = 4;
                try
                {
                    IKeyValue kv = DBProvider.GetKeyValueInstance();
                    iPXETimeoutValue = kv.GetIntValue(PROVISIONING_APP, PROVISIONING_PXE_TIMEOUT_KEY);
                }
                catch (Exception)
                {

                }
                return iPXETimeoutValue;
            }
            set
            {
                IKeyValue kv = DBProvider.GetKeyValueInstance();
                kv.SetIntValue(PROVISIONING_APP, PROVISIONING_PXE_TIMEOUT_KEY, value);
            }
        }

        ///<summary>
        ///
        /// Always boot into UEFI setting
        /// Table.
        /// 
        /// </summary>
        public static bool PXEAlwaysBootUEFI
        {
            get
            {
                bool bAllowUefi = false;
                try
                {
                    IKeyValue kv = DBProvider.GetKeyValueInstance();
                    // Any non-zero stored integer reads as true; 0, or a failed read, gives false.
                    bAllowUefi = (kv.GetIntValue(PROVISIONING_APP, PROVISIONING_PXE_ALWAYS_BOOT_UEFI) != 0);
                }
                catch (Exception)
                {

                }
                return bAllowUefi;
            }
            set
            {
                IKeyValue kv = DBProvider.GetKeyValueInstance();
                // Writes 1 for true and 0 for false, which matches the non-zero test in the
                // getter.
                kv.SetIntValue(PROVISIONING_APP, PROVISIONING_PXE_ALWAYS_BOOT_UEFI, value ? (int)1 : 0);
            }
        }

        /// <summary>
        /// Same 1/0 storage and false fallback as PXEAlwaysBootUEFI, under the anonymous-login key.
        /// </summary>
        public static bool PXEAllowAnonymous
        {
            get
            {
                bool bAllowAnon = false;
                try
                {
                    IKeyValue kv = DBProvider.GetKeyValueInstance();
                    bAllowAnon = (kv.GetIntValue(PROVISIONING_APP, PROVISIONING_PXE_ALLOW_ANONYMOUS) != 0);
                }
                catch (Exception)
                {

                }
                return bAllowAnon;
            }
            set
            {
                IKeyValue kv = DBProvider.GetKeyValueInstance();
                kv.SetIntValue(PROVISIONING_APP, PROVISIONING_PXE_ALLOW_ANONYMOUS, value ? (int)1 : 0);
            }
        }
        public static int PXEAnonUserID
        {
            get
            {
                // -1 is returned when no anonymous user id can be read.
                int intAnonUserID = -1;
                try
                {
                    IKeyValue kv = DBProvider.GetKeyValueInstance();
                    intAnonUserID = kv.GetIntValue(PROVISIONING_APP, PROVISIONING_PXE_ANONYMOUS_LOGIN_USER_ID);
                }
                catch (Exception)
                {

                }
                return intAnonUserID;
            }
            set
            {
                IKeyValue kv = DBProvider.GetKeyValueInstance();
                kv.SetIntValue(PROVISIONING_APP, PROVISIONING_PXE_ANONYMOUS_LOGIN_USER_ID, value);
            }
        }
    }
}

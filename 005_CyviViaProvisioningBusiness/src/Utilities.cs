/*
 * Gives static access to provisioning settings. Most are rows in the key-value table reached
 * through DBCache.idb; one lives in an ini file beside the entry assembly and one in the registry.
 * The private helpers let key-value exceptions propagate, while the public getters and savers
 * catch them and return a fixed default or false. The netboot-location and history-days getters
 * share one pattern: seed a static field, try to read the stored value, and on failure save the
 * seed back and return it.
 */
using System;
using System.CodeDom;
using System.Management;
using CyviVia.ManagementSuite.Database;
using System.Data;
using System.Runtime.InteropServices;

using System.IO;
using System.Reflection;
using Microsoft.Win32;


using CyviVia.DataServices;
using KeyValue = CyviVia.ManagementSuite.KeyValue.KeyValue;

namespace CyviVia.Provisioning.Business
{
    public class Utilities
    {
        /// <summary>
        /// Win32 ini-file reader; it returns nDefault when the section or key is missing.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileInt")]
        static extern int GetPrivateProfileInt(String setction,
                                       String key,
                                       int nDefault,
                                       String filePath);

        /// <summary>
        /// This value is kept between calls. When DBCache.db.IsRollup is true it is not reseeded,
        /// so a failed read saves and returns whatever the last call left, initially an empty
        /// string.
        /// </summary>
        private static string _defaultNetbootImageLocation = String.Empty;
        private const string _defaultNetbootImageLocationApp = "ProvisioningNetbootSettings";
        private const string _defaultNetbootImageLocationKey = "MacNetbootLocation";
        public static string NetbootImageLocation
        {
            get
            {
                try
                {
                    // When DBCache.db.IsRollup is false, the seed is an HTTP URL built from
                    // DBCache.db.CoreFQDN. A successful read then overwrites the seed; only a
                    // failed read falls back to it and stores it.
                    if (DBCache.db.IsRollup == false)
                    {
                        _defaultNetbootImageLocation = String.Format("http://{0}/cyvivia/vboot/Netboot/", DBCache.db.CoreFQDN);
                    }
                    _defaultNetbootImageLocation = Utilities.GetStringKeyValuePair(_defaultNetbootImageLocationApp, _defaultNetbootImageLocationKey);

                }
                catch (Exception)
                {
                    // The save result is ignored, so the seed is returned even if writing it
                    // failed.
                    Utilities.SaveDefaultNetbootImageLocation(_defaultNetbootImageLocation);
                }
                return _defaultNetbootImageLocation;
            }
        }

        public static bool SaveDefaultNetbootImageLocation(String newDefaultLocation)
        {
            try
            {
                Utilities.SaveKeyValuePair(_defaultNetbootImageLocationApp, _defaultNetbootImageLocationKey, newDefaultLocation);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private const string PROVISIONING_APP = "Provisioning";
        private const string PROVISIONING_DAYSTOKEEPDATA_KEY = "DaysToKeepData";
        private static int _daysToKeepHistory;
        private const string PROVISIONING_USEMACADDRESS_KEY = "UseMacAddressIdentifier";
        private const string PROVISIONING_USESERIAL_KEY = "UseSerialNumberIdentifier";
        private const string PROVISIONING_USEAMTGUID_KEY = "UseAMTGUIDIdentifier";

        /// <summary>
        /// Stored as the text of bool.ToString ("True" or "False"), which Convert.ToBoolean reads
        /// back. If the key cannot be read, GetStringKeyValue returns an empty string,
        /// Convert.ToBoolean throws on it, and the getter returns its default of true.
        /// </summary>
        public static bool UseMacAddressIdentifier 
        {
            get
            {
                bool useMacAddress = true;
                try
                {
                    useMacAddress = Convert.ToBoolean(Utilities.GetStringKeyValue(PROVISIONING_APP, PROVISIONING_USEMACADDRESS_KEY));
                }
                catch (Exception )
                {
                }

                return useMacAddress;
            }
            set
            {
                Utilities.SaveKeyValuePair(PROVISIONING_APP, PROVISIONING_USEMACADDRESS_KEY, value.ToString());
            }
        }

        /// <summary>
        /// Same text storage and default of true as UseMacAddressIdentifier.
        /// </summary>
        public static bool UseSerialNumberIdentifier 
        {
            get
            {
                bool useSerial = true;

                try
                {
                    useSerial = Convert.ToBoolean(Utilities.GetStringKeyValue(PROVISIONING_APP, PROVISIONING_USESERIAL_KEY));
                }
                catch (Exception )
                {
                }

                return useSerial;
            }
            set
            {
                Utilities.SaveKeyValuePair(PROVISIONING_APP, PROVISIONING_USESERIAL_KEY, value.ToString());
            }
        }

        /// <summary>
        /// Same text storage and default of true as UseMacAddressIdentifier.
        /// </summary>
        public static bool UseAMTGUIDIdentifier
        {
            get
            {
                bool useAMTGUID = true;

                try
                {
                    useAMTGUID = Convert.ToBoolean(Utilities.GetStringKeyValue(PROVISIONING_APP, PROVISIONING_USEAMTGUID_KEY));
                }
                catch (Exception )
                {
                }

                return useAMTGUID;
            }
            set
            {
                Utilities.SaveKeyValuePair(PROVISIONING_APP, PROVISIONING_USEAMTGUID_KEY, value.ToString());
            }
        }

        public static int DaysToKeepHistory
        {
            get
            {
                try
                {
                    // When DBCache.db.IsRollup is false the seed is 0, and if reading the stored
                    // day count throws, that 0 is saved and returned. Otherwise the seed is
                    // whatever the previous call left.
                    if (DBCache.db.IsRollup == false)
                    {
                        _daysToKeepHistory = 0;
                    }
                    _daysToKeepHistory = Utilities.GetIntKeyValuePair(PROVISIONING_APP, PROVISIONING_DAYSTOKEEPDATA_KEY);

                }
                catch (Exception)
                {
                    Utilities.SaveProvisioningHistoryDays(_daysToKeepHistory);
                }
                return _daysToKeepHistory;
            }
        }

        public static bool SaveProvisioningHistoryDays(int daysToKeep)
        {
            try
            {
                Utilities.SaveKeyValuePairInt(PROVISIONING_APP, PROVISIONING_DAYSTOKEEPDATA_KEY, daysToKeep);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads DaysAfterLastUse from the Prov_MachineMapping section of prov_mapping.ini in the
        /// entry assembly's folder. A missing file is logged and gives 0, while a file that exists
        /// without the key gives the default of 90.
        /// </summary>
        public static int DaysToKeepMappingAfterLastUse
        {
            get
            {
                int daysToKeep = 90;

                string settingsFile = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                settingsFile = settingsFile + "\\prov_mapping.ini";

                if (!File.Exists(settingsFile))
                {
                    PRollingLog log = new PRollingLog("ProvMaintenance");
                    log.Log(PRollingLog.logLevel.INFO, "DaysToKeepMappingAfterLastUse: cannot find prov_mapping.ini");
                    return 0;
                }

                daysToKeep = GetPrivateProfileInt("Prov_MachineMapping", "DaysAfterLastUse", daysToKeep, settingsFile);

                return daysToKeep;
            }
        }



        /// <summary>
        /// These private helpers create a new KeyValue per call and rethrow any exception, leaving
        /// the choice of default to their callers.
        /// </summary>
        private static string GetStringKeyValuePair(string app, string key)
        {
            try
            {
                KeyValue kv = new KeyValue();

                return kv.GetStringValue2(DBCache.idb, app, key);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        private static int GetIntKeyValuePair(string app, string key)
        {
            try
            {
                KeyValue kv = new KeyValue();
                return kv.GetIntValue2(DBCache.idb, app, key);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static void SaveKeyValuePair(string app, string key, string value)
        {
            try
            {
                KeyValue kv = new KeyValue();
                kv.SetStringValue2(DBCache.idb, app, key, value);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static void SaveKeyValuePairInt(string app, string key, int value)
        {
            try
            {
                KeyValue kv = new KeyValue();
                kv.SetIntValue2(DBCache.idb, app, key, value);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The public savers report failure as false instead of throwing.
        /// </summary>
        public static bool SaveKeyValue(string app, string key, string value)
        {
            try
            {
                KeyValue kv = new KeyValue();
                kv.SetStringValue2(DBCache.idb, app, key, value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool SaveKeyValueInt(string app, string key, int value)
        {
            try
            {
                KeyValue kv = new KeyValue();
                kv.SetIntValue2(DBCache.idb, app, key, value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string on any failure.
        /// </summary>
        public static string GetStringKeyValue(string app, string key)
        {
            try
            {
                KeyValue kv = new KeyValue();

                return kv.GetStringValue2(DBCache.idb, app, key);
            }
            catch (Exception )
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns -1 on any failure.
        /// </summary>
        public static int GetIntKeyValu(string app, string key)
        {
            try
            {
                KeyValue kv = new KeyValue();
                return kv.GetIntValue2(DBCache.idb, app, key);
            }
            catch (Exception )
            {
                return -1;
            }
        }
        public static bool ProvisioningInstallNewAgent
        {
            get
            {
                try
                {
                    int defaultvalue = 1; // do not change, baked into installers
                    // Registry.GetValue returns the supplied default of 1 when the value is
                    // absent, and null when the key path itself is missing. A null result makes
                    // ToString throw, which the catch turns into true. Only a value that parses to
                    // exactly 0 makes this false.
                    object valueReg = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Quamenia\Managementsuite", "ProvisioningInstallNewAgent", Convert.ToInt32(defaultvalue));
                    int regValue;
                    bool res = Int32.TryParse(valueReg.ToString(),out regValue);
                    if (res && regValue == 0)
                    {
                        return false;  
                    }

                    return true;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// A constant; it reads no setting and is always true.
        /// </summary>
        public static bool IsNewAgentEnabled
        {
            get
            {
                return true;
            }
        }
    }
}

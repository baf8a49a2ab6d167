/*
 * Stores and reads the driver store's UNC root, URL root and last driver-list update date as
 * string values under the HII application in the database key-value store. The IHiiLocStorage get
 * and set methods expose them by delegating to the properties. Reads fall back to defaults built
 * from the core server's FQDN when a value is missing or cannot be read, and writes store values
 * unchanged.
 */
using System;
using CyviVia.DataServices;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Provisioning.Business.HII
{
    /// <summary>
    /// Class to write configuration data to the keyvalue tables in the database
    /// </summary>
    public class HiiLocationConfig: IHiiLocStorage
    {
        /// <summary>
        /// Obtained once in the constructor, and used for every read and write.
        /// </summary>
        private readonly CyviVia.DataServices.IKeyValue _keyValue;

        /// <summary>
        /// The stored text is parsed as UTC and returned as local time in the current culture's
        /// default format. Text that does not parse is returned unchanged unless it is empty, which
        /// gives the localized not-configured text. A null value or a failed read ends in the outer
        /// catch and gives the same text.
        /// </summary>
        public String DriverListUpdateDate
        {
            get
            {
                string date;
                try
                {
                    date = _keyValue.GetStringValue(HII_APP, HII_DRIVER_UPDATE_DATE);
                    try
                    {
                        DateTime d = DateTime.SpecifyKind(DateTime.Parse(date), DateTimeKind.Utc);//Since it came to us from the database, it IS Universal Time
                        date = d.ToLocalTime().ToString();//And now we'll present it in the system time
                    }
                    catch (FormatException)
                    {
                        // Invalid date defaults
                        if (string.IsNullOrEmpty(date)) // null value
                            date = L10n.GetString("HII.DriverStoreNotConfigured");
                    }
                }
                catch (Exception)
                {
                    date = L10n.GetString("HII.DriverStoreNotConfigured");
                }
                return date;
            }

            // Stores the string as given. The getter treats whatever is stored here as UTC, so a
            // local time written here reads back shifted.
            set
            {
                _keyValue.SetStringValue(HII_APP, HII_DRIVER_UPDATE_DATE, value);
            }
        }

        public string UrlRootValue
        {
            get
            {
                string _value;
                try
                {
                    _value = _keyValue.GetStringValue(HII_APP, HII_URL_ROOT_KEY);
                }
                catch (Exception)
                {
                    // The default is rebuilt on each read and is not written back to the store.
                    _value = string.Format("https://{0}/cyvivia/files/drivers", _coreName);
                }
                if (string.IsNullOrEmpty(_value))
                {
                    _value = string.Format("https://{0}/cyvivia/files/drivers", _coreName);
                }

                return _value;
            }

            set
            {
                _keyValue.SetStringValue(HII_APP, HII_URL_ROOT_KEY, value);
            }
        }

        public string UncRootValue
        {
            get
            {
                string _value;
                try
                {
                    _value = _keyValue.GetStringValue(HII_APP, HII_UNC_ROOT_KEY);
                }
                catch (Exception)
                {
                    // The default UNC path goes through InstallInfo.CoreSharePath before it is
                    // returned.
                    _value = InstallInfo.CoreSharePath(string.Format("\\\\{0}\\ldmain\\cyvivia\\files\\drivers", _coreName));
                }
                if (string.IsNullOrEmpty(_value))
                {
                    _value = InstallInfo.CoreSharePath(string.Format("\\\\{0}\\ldmain\\cyvivia\\files\\drivers", _coreName));
                }

                return _value;
            }

            set
            {
                _keyValue.SetStringValue(HII_APP, HII_UNC_ROOT_KEY, value);

            }
        }


        private readonly string _coreName;

        public HiiLocationConfig()
        {
            // Both dependencies are fetched once here. The cast requires DBCache.db to be the
            // management suite Database type and throws otherwise.
            _coreName = ((CyviVia.ManagementSuite.Database.Database)DBCache.db).CoreFQDN;
            _keyValue = DBProvider.GetKeyValueInstance();
        }

        public string GetHIIDriverFilesRootPath()
        {
            return UncRootValue;
        }

        public string GetHIIDriverFilesRootUrl()
        {
            return UrlRootValue;
        }

        public string GetDriverListUpdateDate()
        {
            return DriverListUpdateDate;
        }

        public void SetHIIDriverFilesRootPath(string strUNC)
        {
            UncRootValue = strUNC;
        }

        public void SetHIIDriverFilesRootUrl(string strUrl)
        {
            UrlRootValue = strUrl;
        }

        public void SetDriverListUpdateDate(string date)
        {
            DriverListUpdateDate = date;
        }

        /// <summary>
        /// Key names used under the HII application. Changing any of them changes which stored
        /// value is read and written.
        /// </summary>
        public static String HII_DRIVER_UPDATE_DATE = "HIIDriverUpdateDate";
        public static String HII_UNC_ROOT_KEY = "HIIDriverFilesRootPath";
        public static String HII_URL_ROOT_KEY = "HIIDriverFilesRootUrl";
        public static String HII_APP = "HII";

    }
}

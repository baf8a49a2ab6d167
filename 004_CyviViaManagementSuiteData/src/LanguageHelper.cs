/*
 * Chooses the culture for user-facing text and dates from a registry language code, and formats
 * dates with it. SetCurrentLanguage resolves the culture once into the static _cultureInfo and
 * applies it to the calling thread. GetLocalizedDateString triggers that resolution on first use,
 * then formats through the replaceable iLanguageHelperExternals and falls back to a fixed pattern
 * if formatting throws. The cached culture is shared by all threads, but only a thread that calls
 * SetCurrentLanguage gets it as its own CurrentCulture and CurrentUICulture.
 */
using System;
using System.Data;
using ldms = CyviVia.ManagementSuite;
using System.Globalization;
using System.Threading;

namespace CyviVia.ManagementSuite.Data
{
    public class LanguageHelper
    {
        /// <summary>
        /// Created lazily by the property below; assigning null makes the next read create a fresh
        /// LanguageHelperExternals.
        /// </summary>
        private static ILanguageHelperExternals _iLanguageHelperExternals;
        /// <summary>
        /// Null until SetCurrentLanguage first runs. Once set it is never recomputed, so registry
        /// changes made later are not picked up in this process.
        /// </summary>
        private static CultureInfo _cultureInfo;

        public static ILanguageHelperExternals iLanguageHelperExternals
        {
            get
            {
                if (_iLanguageHelperExternals == null)
                {
                    _iLanguageHelperExternals = new LanguageHelperExternals();
                }

                return _iLanguageHelperExternals;
            }
            set
            {
                _iLanguageHelperExternals = value;
            }
        }

        public static string GetCurrentLanguageSetting()
        {
            object currentLanguage = null;

            // OpenSubKey returns null for a missing key and GetValue returns null for a missing
            // value; both lead to the fallback below.
            using (Microsoft.Win32.RegistryKey rKParent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Cyvivia\ManagementSuite"))
            {
                if (rKParent != null)
                {
                    currentLanguage = rKParent.GetValue("CurrentLanguage");
                }
            }
            if (currentLanguage == null)
            {
                // Falls back to the Windows three-letter code of the current culture, e.g. ENU for
                // en-US, so the mapping in SetCurrentLanguage still applies without the registry
                // value.
                return CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;
            }
            return currentLanguage.ToString();
        }

        public static void SetCurrentLanguage()
        {
            if (_cultureInfo == null)
            {
                // Seeded with the thread's culture, so an unrecognised code, or an English code on
                // an English culture, leaves that culture in place.
                _cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                string currentLanguage = GetCurrentLanguageSetting();
                if (!string.IsNullOrEmpty(currentLanguage))
                {
                    // Upper-casing makes the match case-insensitive, so "jpn" selects ja-JP.
                    currentLanguage = currentLanguage.ToUpper();
                    ldms.Diagnostics.RollingLog.Log("Current language: {0}", currentLanguage);
                    if (currentLanguage.Equals("ENU"))
                    {
                        // Any English culture is kept as it is, so en-GB stays en-GB, while a
                        // non-English culture such as de-DE is replaced by en-US.
                        string name = CultureInfo.CurrentCulture.Name.Substring(0, 3);
                        if (name != "en-")
                        {
                            _cultureInfo = new CultureInfo("en-US");
                        }
                    }
                    else if (currentLanguage.Equals("CHS"))
                    {
                        _cultureInfo = new CultureInfo("zh-CN");

                    }
                    else if (currentLanguage.Equals("CHT"))
                    {
                        _cultureInfo = new CultureInfo("zh-TW");
                    }
                    else if (currentLanguage.Equals("FRA"))
                    {
                        _cultureInfo = new CultureInfo("fr-FR");
                    }
                    else if (currentLanguage.Equals("DEU"))
                    {
                        _cultureInfo = new CultureInfo("de-DE");
                    }
                    else if (currentLanguage.Equals("ITA"))
                    {
                        _cultureInfo = new CultureInfo("it-IT");
                    }
                    else if (currentLanguage.Equals("JPN"))
                    {
                        _cultureInfo = new CultureInfo("ja-JP");
                    }
                    else if (currentLanguage.Equals("PTB"))
                    {
                        _cultureInfo = new CultureInfo("pt-BR");
                    }
                    else if (currentLanguage.Equals("ESP"))
                    {
                        _cultureInfo = new CultureInfo("es-ES");
                    }
                    else if (currentLanguage.Equals("KOR"))
                    {
                        _cultureInfo = new CultureInfo("ko-KR");
                    }

                }
                else
                {
                    ldms.Diagnostics.RollingLog.Log("Language tag not found");
                }
                ldms.Diagnostics.RollingLog.Log("Using culture info: {0}", _cultureInfo.IetfLanguageTag);
            }

            // Applied on every call, not only the first, so any thread can call this to adopt the
            // cached culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = _cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentCulture = _cultureInfo;
        }

        public static string GetLocalizedDateStringClipTime(DateTime dt)
        {
            string dateTimeString = GetLocalizedDateString(dt);
            // Keeps the text before the first space, which is the date part when the culture's "G"
            // pattern separates date and time with a space. For DateTime.MinValue the empty string
            // splits into one empty element, so "" is returned.
            string[] dtParts = dateTimeString.Trim().Split(' ');
            return dtParts[0];
        }

        public static string GetLocalizedDateString(DateTime dt)
        {
            if (_cultureInfo == null)
            {
                SetCurrentLanguage();
            }
            string retDateTime = string.Empty;
            // DateTime.MinValue, which the row getters return for a missing date, is shown as an
            // empty string.
            if (DateTime.MinValue == dt)
            {
                return retDateTime;
            }

            try
            {
                retDateTime = iLanguageHelperExternals.GetLocalizedDateString(dt, _cultureInfo);
            }
            catch (Exception e)
            {
                // The fallback gives month/day/year with no time. string.Format uses the thread's
                // current culture, so '/' is rendered as that culture's date separator.
                retDateTime = string.Format("{0:M/d/yyyy}", dt);
                ldms.Diagnostics.RollingLog.Log("Exception trying to get localized date, returning a default date: {0} {1}", retDateTime, e.Message);
            }
            return retDateTime;



        }
    }

    public class LanguageHelperExternals : ILanguageHelperExternals
    {
        public string GetLocalizedDateString(DateTime dt, CultureInfo ci)
        {
            // "G" is the general date/time pattern: the culture's short date followed by its long
            // time.
            return dt.ToString("G", ci);
        }
    }
}

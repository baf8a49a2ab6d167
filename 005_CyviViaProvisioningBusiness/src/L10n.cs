using System;

using System.Globalization;
using System.Resources;
using System.Reflection;
using Microsoft.Win32;

namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// Introduction:
    ///
    ///		1) Define your strings in the resource file. The string keys should follow this
    ///		   format:  LOCALIZED_APPLICATION_<description of string>. This allows us to insure
    ///		   there are no clashes with other applications in common enums in ANSI APIs and in
    ///		   console apps, and will allow the ExportStrings utility to easily filter strings
    ///		   for this application.
    ///
    ///		   ex:  LOCALIZED_APPLICATION_FILE_NOT_FOUND_ERROR
    ///
    ///		2) Import the L10n.cs file into your app's source directory.
    ///
    ///		3) Use the L10n class to retrieve localized strings with one of the three GetString()
    ///		   methods.
    ///
    ///		   ex:	L10n.GetString(L10n.LOCALIZED_APPLICATION_FILE_NOT_FOUND_ERROR)
    ///
    ///	Common Props:
    ///		1) resourceManager = The core ResourceManager class. Can be used if you need more
    ///							 advanced string/resource control.
    ///		2) ci			   = Current culture. We call GetCurrentCulture() once at app startup
    ///							 because the culture will not change during the execution of the
    ///							 app. This way every time you need to load a culture-specific
    ///							 resource you do not need to reload the current culture.
    /// </summary>
    public class L10n
    {
        //-- Common Defs

        public static System.Resources.ResourceManager resourceManager = new ResourceManager("CyviVia.Provisioning.Business.L10n", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Resolved once when the class is first touched, so a registry change made while the
        /// process runs is not picked up until restart.
        /// </summary>
        public static CultureInfo ci = L10n.GetCurrentCulture();

        //------------------------
        //-- Public

        //----------------
        // string GetString(key)

        public static string GetString( string key )
        {
            // IgnoreCase is shared state on the static manager, so it is set on every call rather
            // than trusted to stay true.
            resourceManager.IgnoreCase = true;
            string str = resourceManager.GetString(key, ci);
            if (str == null)
            {
                // A missing key yields this fixed English text, so callers never get null back
                // from this overload.
                str = "String not found";
            }
            return str;
        }

        //----------------
        // string GetString(stripHotKey, key)

        public static string GetString(bool stripHotKey, string key)
        {
            resourceManager.IgnoreCase = true;
            // The null-conditional keeps a missing key from throwing before the fallback below;
            // stripping removes every ampersand, so "&&" used as a literal one is lost too.
            string str = (stripHotKey == true ? resourceManager.GetString(key, ci)?.Replace("&", "") : resourceManager.GetString(key, ci));
            if (str == null)
            {
                str = "String not found";
            }
            return str;
        }

        //----------------
        // string GetStringNoMessage(key)
        //
        // This function is used when no string is expected to be found.

        public static string GetStringNoMessage( string key )
        {
            resourceManager.IgnoreCase = true;
            // No culture is passed here, so the thread's current UI culture is used instead of ci.
            string str = resourceManager.GetString(key);
            if (str == null)
            {
                // Falling back to the key itself lets callers show something readable when no
                // string is expected to exist.
                str = key;
            }
            return str;
        }

        //----------------
        // string GetLocalizedFileName

        public static string GetLocalizedFileName( string fileName )
        {
            // Returns just fileName when the registry value is absent, since concatenation treats
            // the null prefix as empty; for example "JPN" and "help.htm" give "JPNhelp.htm".
            return L10n.GetCurrentLanguageSetting() + fileName;
        }

        //------------------------
        //-- Private

        //----------------
        // string GetCurrentLanguageSetting()

        private static string GetCurrentLanguageSetting()
        {
            // Null means the suite key is absent, which callers treat as "no language configured".
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Cyvivia\ManagementSuite");
            if (key == null)
            {
                return null;
            }

            Object obj = key.GetValue("CurrentLanguage");
            // The key is closed before the value is checked so both return paths release it.
            key.Close();
            if (obj == null)
            {
                return null;
            }

            return obj.ToString();
        }

        //----------------
        // CultureInfo GetCurrentCulture()

        public static CultureInfo GetCurrentCulture()
        {
            string lang = L10n.GetCurrentLanguageSetting();
            // With no setting the English branch is taken, the same culture the default case
            // gives.
            if (lang == null)
                lang = "ENU";

            // Matching is case-insensitive on three-letter codes; any unknown code falls back to
            // en-us.
            switch (lang.ToUpper())
            {
                case "CHS":
                {
                    return new CultureInfo("zh-CN");
                }
                case "CHT":
                {
                    return new CultureInfo("zh-TW");
                }
                case "FRA":
                {
                    return new CultureInfo("fr-FR");
                }
                case "DEU":
                {
                    return new CultureInfo("de-DE");
                }
                case "ITA":
                {
                    return new CultureInfo("it-IT");
                }
                case "JPN":
                {
                    return new CultureInfo("ja-JP");
                }
                case "PTB":
                {
                    return new CultureInfo("pt-BR");
                }
                case "ESP":
                {
                    return new CultureInfo("es-ES");
                }
                case "ENU":
                {
                    return new CultureInfo("en-us");
                }
                case "RUS":
                {
                    return new CultureInfo("ru-RU");
                }
                case "KOR":
                {
                    return new CultureInfo("ko-KR");
                }
                default:
                {
                    return new CultureInfo("en-us");
                }
            }
        }

        //----------------
        // get user's locale when they're not logging in from Management Suite
        // eg. from a web browser
        public static string GetBrowserLanguageThreeLetterCode(string browser_culture_string)
        {
            // Only the whole input is matched, so a regional tag such as "fr-CA" falls to the
            // default "ENU" while "fr" maps to "FRA"; a null argument throws here.
            switch (browser_culture_string.ToUpper())
            {
                case "ZH-CN":
                    return "CHS";
                case "ZH-TW":
                    return "CHT";
                case "RU":
                    return "RUS";
                case "FR":
                    return "FRA";
                case "DE":
                    return "DEU";
                case "IT":
                    return "ITA";
                case "JA":
                    return "JPN";
                case "PT":
                    return "PTB";
                case "ES":
                    return "ESP";
                // Both the full tag and the short form map to Korean.
                case "KO-KR":
                case "KR":
                    return "KOR";
                default:
                    return "ENU";
            }
        }

        //----------------
        // get the current language in the required 2 letters for the Provider library strings
        public static string GetProviderLanguageTwoLetterCode(string lang)
        {
            // Accepts either a three-letter suite code or a culture tag; both Chinese variants
            // share one output code.
            switch (lang.ToUpper())
            {
                case "ZH-CN":
                case "CHS":
                    return "CH";
                case "ZH-TW":
                case "CHT":
                    return "CH";
                case "RUS":
                    return "RU";
                case "FRA":
                    return "FR";
                case "DEU":
                    return "EN";       // There are no localized German strings in this library--english is the default
                case "ITA":
                    return "IT";
                case "JPN":
                    return "JA";
                case "PTB":
                    return "PT";
                case "ESP":
                    return "ES";
                case "KOR":
                    return "KR";
                default:
                    {
                        // Already 2-letter code
                        if (lang.Length == 2)
                            return lang;
                        else
                            return "EN";
                    }
            }
        }
    }
}

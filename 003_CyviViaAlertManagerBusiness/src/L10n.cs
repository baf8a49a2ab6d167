/*
 * Looks up localized strings from the assembly's embedded L10n resources and picks the culture
 * from a three-letter language code stored in the local machine registry. The registry is read
 * once, when the class is first used, to build the shared culture, and GetString keeps that
 * culture for the life of the process. GetLocalizedFileName reads the registry again on every
 * call.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Reflection;
using Microsoft.Win32;

namespace CyviVia.AlertManager.Business
{
	public class L10n
	{
		public static ResourceManager resourceManager = new ResourceManager("CyviVia.AlertManager.Business.L10n",
			Assembly.GetExecutingAssembly() );
		/// <summary>
		/// Built by GetCurrentCulture during static initialization, so GetString uses whatever
		/// language was configured when the class was first touched.
		/// </summary>
		public static System.Globalization.CultureInfo ci = L10n.GetCurrentCulture();

		public static string GetString(string key)
		{
			// Lookups ignore case, so "alertstate.ok" finds "AlertState.Ok". The flag is set on
			// every call because the manager is a public static field that other code can change.
			resourceManager.IgnoreCase = true;
			string retStr=resourceManager.GetString(key,ci);
			// A missing key gives a fixed English placeholder rather than null, so callers can
			// show the result directly.
			if ( retStr==null )
				retStr = "String not found";
	
			return retStr;
		}

		public static string GetStringNoMessage( string key )
		{
			resourceManager.IgnoreCase = true;
			// No culture is passed here, so the lookup uses the thread's current UI culture, not
			// the registry-based ci.
			string retStr=resourceManager.GetString(key);
			// Falls back to the key itself, so a missing entry shows its key instead of a message.
			if ( retStr==null )
				retStr = key;
			return retStr;
		}

		public static string GetLocalizedFileName( string fileName )
		{
			// With no language setting the prefix is null, and concatenating null adds nothing, so
			// "help.htm" comes back unchanged. With "FRA" it becomes "FRAhelp.htm".
			return GetCurrentLanguageSetting() + fileName;
		}

		private static string GetCurrentLanguageSetting()
		{
			// Returns null when either the key or its CurrentLanguage value is absent. The key is
			// closed before the value is converted to text.
			RegistryKey regkey=Registry.LocalMachine.OpenSubKey("Software\\Cyvivia\\ManagementSuite" );
			if( regkey != null ) 
			{
				object reg_value=regkey.GetValue("CurrentLanguage");
				regkey.Close();
				if( reg_value == null )
					return null;
				return reg_value.ToString();
			}
			return null;
		}

		public static System.Globalization.CultureInfo GetCurrentCulture()
		{
			string currentLanguage = GetCurrentLanguageSetting();
			//Default to ENU if its not there.
			if (currentLanguage == null) currentLanguage = "ENU";

			// Matching ignores case through ToUpper, so "fra" maps to fr-FR. Any unlisted code
			// falls through to en-us, the same as a missing setting.
			switch( currentLanguage.ToUpper() )
			{
				case "ENU":
					return new System.Globalization.CultureInfo( "en-us" );
				case "CHS":
					return new System.Globalization.CultureInfo( "zh-CN" );
				case "CHT":
					return new System.Globalization.CultureInfo( "zh-TW" );
				case "FRA":
					return new System.Globalization.CultureInfo( "fr-FR" );
				case "DEU":
					return new System.Globalization.CultureInfo( "de-DE" );
				case "ITA":
					return new System.Globalization.CultureInfo( "it-IT" );
				case "JPN":
					return new System.Globalization.CultureInfo( "ja-JP" );
				case "PTB":
					return new System.Globalization.CultureInfo( "pt-BR" );
				case "ESP":
					return new System.Globalization.CultureInfo( "es-ES" );
				case "RUS":
					return new System.Globalization.CultureInfo( "ru-RU" );
				case "KOR":
					return new System.Globalization.CultureInfo( "ko-KR" );
				default:
					return new System.Globalization.CultureInfo( "en-us" );
			}
		}
	}
}

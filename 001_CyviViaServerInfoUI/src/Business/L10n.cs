using System.Globalization;
using System.Reflection;
using System.Resources;

namespace CyviVia.ServerInfo.Business
{
	/// <summary>
	/// The console's strings, from its own resource (CyviVia.ServerInfo.Business.L10n, built from
	/// L10n.restext), in the culture of the suite's language setting. Culture and browser language
	/// are the suite's (CyviVia.AlertManager.Business.L10n, CyviVia.Provisioning.Business.L10n).
	/// </summary>
	public class L10n
	{
		public static ResourceManager resourceManager = new ResourceManager("CyviVia.ServerInfo.Business.L10n", Assembly.GetExecutingAssembly());
		public static CultureInfo ci = GetCurrentCulture();

		public static string GetString(string key)
		{
			resourceManager.IgnoreCase = true;
			string s = resourceManager.GetString(key, ci);
			return s ?? "String not found";
		}

		public static CultureInfo GetCurrentCulture()
		{
			return CyviVia.AlertManager.Business.L10n.GetCurrentCulture();
		}

		public static string GetBrowserLanguageThreeLetterCode(string browserCulture)
		{
			return CyviVia.Provisioning.Business.L10n.GetBrowserLanguageThreeLetterCode(browserCulture);
		}
	}
}

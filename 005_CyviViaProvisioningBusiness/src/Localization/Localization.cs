namespace CyviVia.ManagementSuite.Localization
{
	/// <summary>
	/// The suite's shared strings: looked up in the provisioning strings (L10n.resx); a key that
	/// has no string is shown as it is.
	/// </summary>
	public static class Localization
	{
		public static string GetString(string key)
		{
			var rm = CyviVia.Provisioning.Business.L10n.resourceManager;
			rm.IgnoreCase = true;
			return rm.GetString(key, CyviVia.Provisioning.Business.L10n.ci) ?? key;
		}
	}
}

using System;

namespace CyviVia.ManagementSuite.PatchBiz.Business
{
	public static class Util
	{
		/// <summary>
		/// The core's version as major.minor.servicepack (GlobalBiz.GetCoreVersionFromRegistry);
		/// the base version is the same release without its service pack (major.minor.0), which
		/// content files named for the service pack fall back to.
		/// </summary>
		public static string GetCoreVersionFromRegistry(bool baseVersion = false)
		{
			string version = GlobalBiz.GetCoreVersionFromRegistry();
			if (!baseVersion)
				return version;
			string[] parts = version.Split('.');
			return parts.Length < 2 ? version : parts[0] + "." + parts[1] + ".0";
		}

		/// <summary>The n-th given weekday of the date's month (n from 1), e.g. the second Tuesday.</summary>
		public static DateTime NthWeekdayOfMonth(DateTime date, DayOfWeek dayOfWeek, int n)
		{
			DateTime first = new DateTime(date.Year, date.Month, 1);
			int offset = ((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7;
			return first.AddDays(offset + 7 * (n - 1));
		}
	}
}

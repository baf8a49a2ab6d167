/*
 * Drops the sub-second part of a DateTime by rebuilding it from its date and time parts.
 */
using System;


namespace CyviVia.ManagementSuite.Data
{
	public static class DateTimeExtension
	{
		public static DateTime RoundToSeconds(this DateTime dateTime)
		{
			return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
		}
	}
}

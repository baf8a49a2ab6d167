using System;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Latest scan date for one vulnerability type, together with the names of the column it maps
	/// to.
	/// </summary>
	public class DateDictionaryEntry
	{
		public VulnerabilityType Type = VulnerabilityType.SoftwareAndHardwareComplianceRevisionTwo;
		public string DBColumnName;
		public string DalColumnName;
		public DateTime ScanDate;

		/// <summary>
		/// Copies only the type and column names; the copy's ScanDate starts at DateTime.MinValue.
		/// </summary>
		public DateDictionaryEntry(DateDictionaryEntry copyFrom)
			: this(copyFrom.Type, copyFrom.DBColumnName, copyFrom.DalColumnName)
		{
		}

		public DateDictionaryEntry(VulnerabilityType type, string columName, string dalColumnName)
		{
			Type = type;
			DBColumnName = columName;
			ScanDate = DateTime.MinValue;
			DalColumnName = dalColumnName;
		}

		//
		// only update the scan date if it's older or if this date is never been updated
		// return true if updated;  false otherwise
		//
		public bool Update(DateTime newDate)
		{
			// Dates only move forward: an older date never replaces a newer one, and
			// DateTime.MinValue means never set.
			if (ScanDate == DateTime.MinValue || ScanDate < newDate)
			{
				ScanDate = newDate;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unlike Update, this overwrites even with an older date.
		/// </summary>
		public void Set(DateTime newDate)
		{
			try
			{
				ScanDate = newDate;
			}
			catch
			{
				ScanDate = DateTime.MinValue;
			}
		}
	}
}

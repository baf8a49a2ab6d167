using System;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// Serializable class to return individual vulnerability status
	/// </summary>
	public class CVResult : System.IComparable
	{
		/// <summary>
		/// Base result exchanged with scanners and serialised to XML; the [XmlIgnore] members are
		/// kept out of the serialised form.
		/// </summary>
		public string Vul_ID;
		public string Lang = "ENU";
		private string _reason, _expected, _found, _patch;

		public bool Detected;
		public Vulnerability.PatchDetectedEnum PatchDetected = Vulnerability.PatchDetectedEnum.PDUnknown;
		public int PatchInstallSucceeded;
		public int NumInstallTries;
		public DateTime PatchInstallDate = DateTime.MinValue;
		public string PatchInstallStatus;
		public DateTime DateDetected = DateTime.MinValue;
		public DateTime LastScanDate = DateTime.MinValue;
		[XmlIgnore]
		public bool Updated;

		public CVResult()
		{ }

		public CVResult(string vulid, string lang, string patch)
		{
			Vul_ID = vulid;
			Lang = lang;
			Patch = patch;
		}

		/// <summary>
		/// The text setters trim trailing whitespace so stored values and fresh scan values compare
		/// equal; Patch is trimmed at both ends.
		/// </summary>
		public string Reason
		{
			get { return _reason; }
			set
			{
				if (value == null)
					_reason = null;
				else
					_reason = value.TrimEnd();
			}
		}

		public string Expected
		{
			get { return _expected; }
			set
			{
				if (value == null)
					_expected= null;
				else
					_expected = value.TrimEnd();
			}
		}

		public string Found
		{
			get { return _found; }
			set
			{
				if (value == null)
					_found = null;
				else
					_found = value.TrimEnd();
			}
		}

		public string Patch
		{
			get { return _patch; }
			set
			{
				if (value == null)
					_patch = null;
				else
					_patch = value.Trim();
			}
		}

		[XmlIgnore]
		public string VulID_Lang
		{
			get
			{ return String.Format("{0}_{1}", Vul_ID, Lang); }
		}

		[XmlIgnore]
		public string Key
		{
			get { return GetKey(Vul_ID, Patch);  }
		}

		/// <summary>
		/// Throws if either part is null. Example: vulid "MS-01" and patch "KB1" give key
		/// "ms-01.kb1", so matching ignores case.
		/// </summary>
		public static string GetKey(string vulid, string patch)
		{
			return vulid.ToLower() + "." + patch.ToLower();
		}

		// IComparable interface
		public int CompareTo(Object obj)
		{
			return this.Key.CompareTo(((CVResult)obj).Key);
		}

		internal void Update(DateTime scanDate, VulScanResult r)
		{
			Updated = true;
			Reason = r.Reason;
			Expected = r.Expected;
			Found = r.Found;
			LastScanDate = scanDate;
			// DateDetected only moves when the result goes from not detected to detected, and
			// install history is cleared for that new detection.
			if (Detected != r.Detected)
			{
				Detected = r.Detected;
				if (Detected)
				{
					DateDetected = scanDate;
					ClearPatchInstallStatus();
				}
			}
			PatchDetected = r.PatchDetected;
			// Install fields are copied only when the scan reports an install date, so earlier
			// repair history survives scans that carry none.
			if (r.PatchInstallDate != DateTime.MinValue)
			{
				PatchInstallDate = r.PatchInstallDate;
				PatchInstallStatus = r.PatchInstallStatus;
				PatchInstallSucceeded = r.PatchInstallSucceeded;
				NumInstallTries = r.NumInstallTries;
			}
		}
		
		// this is used by the scanner when such a vulnerability is found as opposed to not detected
		// it implies that the vulnerability is detected this time because it wasn't found in a scan before
		internal void Update(DateTime scanDate, LinuxVulnerability r)
		{
			Updated = true;
			LastScanDate = scanDate;
			Detected = true;
			DateDetected = scanDate;
		}

		/// <summary>
		/// this is being passed a truncated date so this not equal should work.  Note that dates are stored inside
		/// the CVDetected object as the SQL Server datetime values that are saved in there, they're not
		/// calculated by the client machine, so time zones don't really matter.
		/// </summary>
		/// <param name="cutoff"></param>
		/// <returns></returns>
		internal bool MeetsCriteria(DateTime cutoff, WhichDateEnum whichDate, bool onlyIfDetected)
		{
			if (whichDate == WhichDateEnum.ScanDate)
			{
				// The five-minute allowance lets values a few minutes past the cutoff still pass;
				// example: cutoff 10:00 accepts 10:04 and rejects 10:06.
				if (LastScanDate > cutoff + new TimeSpan(0, 5, 0))
					return false;
			}
			else
				if (PatchInstallDate > cutoff + new TimeSpan(0, 5, 0))
					return false;
			if (onlyIfDetected && !Detected)
				return false;
			return true;
		}

		/// <summary>
		/// Just make it easy to do some filtering
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		internal bool MatchesComputerVulnerabilityType(Vulnerability.ComputerVulnerabilityType type)
		{
			switch (type)
			{
				case Vulnerability.ComputerVulnerabilityType.Detected:
					return Detected;
				case Vulnerability.ComputerVulnerabilityType.NotDetected:
					return !Detected;
				case Vulnerability.ComputerVulnerabilityType.PatchInstalled:
					return PatchDetected == Vulnerability.PatchDetectedEnum.PDYes;
				case Vulnerability.ComputerVulnerabilityType.PatchNotInstalled:
					return PatchDetected == Vulnerability.PatchDetectedEnum.PDNo;
				case Vulnerability.ComputerVulnerabilityType.PatchInstalledUnknown:
					return PatchDetected == Vulnerability.PatchDetectedEnum.PDUnknown;
				case Vulnerability.ComputerVulnerabilityType.All:
				default:
					return true;
			}
		}

		/// <summary>
		/// This returns false if there was nothing to clear so we know whether it's necessary to do a save
		/// </summary>
		/// <returns></returns>
		internal bool ClearPatchInstallStatus()
		{
			if (PatchInstallStatus == null && PatchInstallSucceeded == 0 && PatchInstallDate == DateTime.MinValue && NumInstallTries == 0)
				return false;
			PatchInstallSucceeded = 0;
			NumInstallTries = 0;
			PatchInstallDate = DateTime.MinValue;
			PatchInstallStatus = null;
			return true;
		}

		internal ComputerVulnerability ToComputerVulnerability(int Computer_Idn)
		{
			ComputerVulnerability compvul = new ComputerVulnerability();
			compvul.Computer_Idn = Computer_Idn;
			compvul.DateDetected = DateDetected;
			compvul.Detected = Detected;
			compvul.Expected = Expected;
			compvul.Found = Found;
			compvul.Lang = Lang;
			compvul.LastScanDate = LastScanDate;
			compvul.Patch = Patch;
			compvul.PatchDetected = PatchDetected;
			compvul.PatchInstallDate = PatchInstallDate;
			compvul.PatchInstallStatus = PatchInstallStatus;
			compvul.PatchInstallSucceeded = PatchInstallSucceeded;
			compvul.Reason = Reason;
			compvul.Vul_ID = Vul_ID;
			return compvul;
		}

		internal bool MatchesComputerVulnerability(ComputerVulnerability cv)
		{
			if (cv.Detected != Detected)
				return false;
			// if they were both not detected, schedulecheck won't provide datedetected.
			// calling this also from the el6 SWRev2 vulnerabilities, where detected == false serves
			// as a signal that the check needs to be redone.
			if (cv.Detected && Detected && cv.DateDetected != DateDetected)
				return false;
			if (cv.Expected != Expected)
				return false;
			if (cv.Found != Found)
				return false;
			if (cv.Lang != Lang)
				return false;
			if (cv.Patch != Patch)
				return false;
			// A coalesced entry with Patch "*" does not compare PatchDetected.
			if (cv.Patch != "*" && cv.PatchDetected != PatchDetected)
				return false;
			if (cv.PatchInstallDate != PatchInstallDate)
				return false;
			if (cv.PatchInstallStatus != PatchInstallStatus)
				return false;
			if (cv.PatchInstallSucceeded != PatchInstallSucceeded)
				return false;
			// Reason is the only field compared without regard to case.
			if (String.Compare(cv.Reason, Reason, true) != 0)
				return false;
			if (cv.Vul_ID != Vul_ID)
				return false;
			return true;
		}

		/// <summary>
		/// Sets all to values to support coalescing correctly
		/// </summary>
		internal void Coalesce()
		{
			Patch = "*";
			Reason = "";
			Expected = "";
			Found = "";
			Lang = "";
			PatchInstallDate = DateTime.MinValue;
			PatchInstallStatus = null;
			PatchInstallSucceeded = 0;
			NumInstallTries = 0;
			PatchDetected = Vulnerability.PatchDetectedEnum.PDNo;
		}

		internal enum WhichDateEnum
		{
			ScanDate,
			RepairDate
		}
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// One stored scan result for a computer and vulnerability, keyed in the database by
	/// CVDetected_Idn; -1 in any Idn field means not yet set or not yet saved.
	/// </summary>
	public class CVDetected : CVResult
	{
		public int CVDetected_Idn = -1;
		public int Computer_Idn = -1;
		public int Vulnerability_Idn = -1;
		/// <summary>
		/// So we can tell if it's an instance created with the empty constructor
		/// </summary>
		public bool Validated = false;

		/// <summary>
		/// This variant is to be used by applications that need to load the entire object to delete it
		/// or just update it.
		/// </summary>
		public CVDetected()
		{
		}

		/// <summary>
		/// This variant is to be used by applications that need to load the entire object to delete it
		/// or just update it.
		/// </summary>
		/// <param name="row"></param>
		public CVDetected(DataRow row)
		{
			// A row missing any required column, or holding a value that won't convert, makes this
			// throw instead of returning a half-filled object.
			if (!Fill(row))
				throw new Exception("CVDetected constructor for DataRow cannot fill record for " + row);
		}

        public CVDetected(int ComputerIdn, string vulID, string lang, string patch, DateTime dateDetected, string reason, string expected, string found, Vulnerability.PatchDetectedEnum patchDetected, int patchInstallSucceeded, int numInstallTries)
        {
            Validated = true;
            Computer_Idn = ComputerIdn;
            // A failed lookup is only logged here; the Idn stays at or below zero and
            // ValidateFields later refuses to save the record.
            Vulnerability_Idn = VulnerabilityCache.LookupIdn(vulID, lang);
            if (Vulnerability_Idn <= 0)
                CyviVia.ManagementSuite.Database.RollingLog.Log("Error:  Unable to lookup Idn for vul: {0} {1}", vulID, lang);
            Vul_ID = vulID;
            Lang = lang;
            Patch = patch;
            DateDetected = dateDetected;
            PatchDetected = patchDetected;
            PatchInstallSucceeded = patchInstallSucceeded;
            NumInstallTries = numInstallTries;
            Reason = reason;
            Expected = expected;
            Found = found;
        }

		internal bool Delete()
		{
			try
			{
				DBCache.db.ExecuteDelete("CVDetected", CVDetected_Idn);
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log("CVDetected.Delete failed: " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// The list must hold only boxed ints, or CopyTo into an int array throws before anything
		/// is deleted.
		/// </summary>
		public static bool Delete(ArrayList ids)
		{
			int cnt = ids.Count;
			int[] a = new int[cnt];
			ids.CopyTo(a);
			return Delete(a);
		}

		public static bool Delete(int[] ids)
		{
			try
			{
				DBCache.db.ExecuteDelete("CVDetected", ids);
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log("CVDetected.Delete failed: " + ex.Message);
				return false;
			}
		}

		private static ArrayList GetRowsFromTable(DataTable t)
		{
			ArrayList al = new ArrayList();
			foreach (DataRow row in t.Rows)
			{
				CVDetected cv = new CVDetected(row);
				al.Add(cv);
			}
			return al;
		}

		/// <summary>
		/// Retrieves data from the detected table;  returns a dictionary keyed by vul_id and patch
		/// </summary>
		/// <param name="id">computer_idn</param>
		/// <returns></returns>
		public static Dictionary<string, CVDetected> GetDetectedForComputer(int id)
		{
			Dictionary<string, CVDetected> d = new Dictionary<string, CVDetected>();
			ArrayList parms = new ArrayList();
			try
			{
				parms.Add(id);
				
				// The join supplies Vul_ID and Lang, which Fill reads and which form the
				// dictionary key; a detected row whose Vulnerability_Idn has no match is left out.
				string q = "select cvd.*, v.Vul_ID, v.Lang from CVDetected cvd, Vulnerability v where Computer_Idn = ? and cvd.Vulnerability_Idn = v.Vulnerability_Idn";
				DataTable t = DBCache.db.ExecuteDataTableP(q, parms.ToArray());
				if (t != null)
				{
					// Any row that fails to fill throws out of GetRowsFromTable, so a single bad
					// row leaves the whole dictionary empty.
					ArrayList al = GetRowsFromTable(t);
					foreach (CVDetected cv in al)
						d[cv.Key] = cv;
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("GetDetectedForComputer failed " + ex.ToString());
			}
			return d;
		}

		/// <summary>
		/// Custom comparator just because I can't guarantee there won't be nulls ever.
		/// </summary>
		/// <param name="s1"></param>
		/// <param name="s2"></param>
		/// <returns></returns>
		public static int CompareStrings(string s1, string s2)
		{
			// A null string equals a null or empty one and sorts before any other string; other
			// pairs use culture-sensitive CompareTo.
			if (s1 == null)
			{
				if (s2 == null || s2.Length == 0)
					return 0;
				else
					return -1;
			}
			else if (s2 == null)
			{
				if (s1 == null || s1.Length == 0)
					return 0;
				else
					return 1;
			}
		
			return s1.CompareTo(s2);
		}

		/// <summary>
		/// This should only be used in automatic testing and after object is instantiated with an info parameter
		/// directly or by filling it from db;  can't compare patchdetectiondate this way
		/// </summary>
		/// <param name="vsr"></param>
		/// <returns></returns>
		public int Compare(CVResult vsr)
		{
			// This sets Validated as a side effect even when the strings differ.
			Validated = true;
			int result;
			result = CompareStrings(Reason, vsr.Reason);
			if (result != 0)
				return result;
			result = CompareStrings(Expected, vsr.Expected);
			if (result != 0)
				return result;
			result = CompareStrings(Found, vsr.Found);
			if (result != 0)
				return result;
			// For these two numeric fields a mismatch always returns -1, whichever side is larger,
			// so the result only shows equal or not equal and not an order.
			if (PatchInstallSucceeded != vsr.PatchInstallSucceeded)
				return -1;
			if (NumInstallTries != vsr.NumInstallTries)
				return -1;
			
			return 0;
		}

		public bool Save()
		{
			try
			{
				return Save(DBCache.db);
			}
			catch (Exception ex)
			{
				RollingLog.Log(ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Nulls become empty strings and each text field is cut to 1000 characters before saving;
		/// the method only fails when either Idn is missing.
		/// </summary>
		private bool ValidateFields()
		{
			if (Reason == null)
				Reason = "";
			if (Reason.Length > 1000)
				Reason = Reason.Substring(0, 1000);
			if (Expected == null)
				Expected = "";
			if (Expected.Length > 1000)
				Expected = Expected.Substring(0, 1000);
			if (Found == null)
				Found = "";
			if (Found.Length > 1000)
				Found = Found.Substring(0, 1000);
			// this should only happen when patch detection results are cached.
			if (Detected && DateDetected == DateTime.MinValue)
				DateDetected = LastScanDate;
			if (Computer_Idn <= 0)
			{
				RollingLog.Log("CVDetected.Save: Computer_Idn not set.  Failing.");
				return false;
			}
			if (Vulnerability_Idn <= 0)
			{
				RollingLog.Log("CVDetected.Save: Vulnerability_Idn not set.  Failing.  Vul_ID: {0} {1}", Vul_ID, Lang);
				return false;
			}
			return true;
		}

		// the vulnerability table can become stale if a new vulnerablity package is installed while
		// we're running, so we need to be able to handle that in this method or in the caller.
		private bool SaveInternal(CyviViaDatabase database)
		{
			try
			{
				if (CVDetected_Idn == -1)
				{
					// Rollup databases get an Idn from max+1 rather than from the insert, so two
					// writers saving at the same moment can both compute the same value.
					if (database.IsRollup)
					{
						// GETDATE issue on rollups is hinky
						int max = database.ExecuteScalar("select max(CVDetected_Idn) from CVDetected", 0);
						database.ExecuteInsertP("CVDetected",
							new string[] { "CVDetected_Idn", "Computer_Idn", "Vulnerability_Idn", "Reason", "Expected", "Found", "Patch", "DateDetected", "PatchDetected", "PatchInstallSucceeded", "NumInstallTries"},
							new object[] { max + 1, Computer_Idn, Vulnerability_Idn, Reason, Expected, Found, Patch, DateDetected, (int)PatchDetected, PatchInstallSucceeded, NumInstallTries});
						CVDetected_Idn = max  + 1;
					}
					else
					{
						// On other databases the insert returns the new identity, which is kept so
						// a later Save goes down the update branch.
						CVDetected_Idn = (int)database.ExecuteInsertP("CVDetected",
							new string[] { "Computer_Idn", "Vulnerability_Idn", "Reason", "Expected", "Found", "Patch", "DateDetected", "PatchDetected", "PatchInstallSucceeded", "NumInstallTries"},
							new object[] { Computer_Idn, Vulnerability_Idn, Reason, Expected, Found, Patch, DateDetected, (int)PatchDetected, PatchInstallSucceeded, NumInstallTries});
					}
				}
				else
				{
					// Don't update the Detected field;  it's used as the source of truth for when the vulnerability "was" detected.
					// we override the datedetected with this.DetectedDate when appropriate
					database.ExecuteNonQueryP(
						"UPDATE CVDetected set Computer_Idn = ?, Vulnerability_Idn = ?, Reason = ?, Expected = ?, Found = ?, Patch = ?, DateDetected = ?," +
						"PatchDetected=?,PatchInstallSucceeded=?,NumInstallTries=? " +
						"WHERE CVDetected_Idn = ?",
				
						SqlInjectionDetectionOption.DontCheck,
						Computer_Idn, Vulnerability_Idn, Reason, Expected, Found, Patch, DateDetected,
						(int)PatchDetected, PatchInstallSucceeded, NumInstallTries,
						CVDetected_Idn);
				}
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log("CVDetected.Save {0} {1} failed: {2}", Vul_ID, Lang, ex.Message);
				return false;
			}
		}

		public bool Save(CyviViaDatabase database)
		{
			// Validation runs first because it both rejects missing Idns and normalises the text
			// fields that both save paths write.
			if (!ValidateFields())
				return false;

			if (!SaveInternal(database))
			{
				// One possible cause is if vulnerability table became stale

				// Reload the known vulnerabilities to see if the new vul mapping worked
				VulnerabilityCache.LoadCache();
				int newIdn = VulnerabilityCache.LookupIdn(Vul_ID, Lang);

				// No?  Gotta be some other error.  Fail this save
				if (newIdn <= 0 || newIdn == this.Vulnerability_Idn)
					return false;

				// Try again
				this.Vulnerability_Idn = newIdn;
				// Only one retry; if it fails too, the result is false with nothing further logged
				// by this method.
				return SaveInternal(database);
			}

			return true;

		}
		private static String NoLockString(CyviViaDatabase db)
		{
			// Oracle does not accept the (nolock) table hint, so it gets an empty string.
			if (db.IsOracle)
				return "";
			return " (nolock)";
		}

		public bool Fill(DataRow row)
		{
			try
			{
				Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
				CVDetected_Idn = Convert.ToInt32(row["CVDetected_Idn"]);
				Vulnerability_Idn = Convert.ToInt32(row["Vulnerability_Idn"]);
				Vul_ID = GlobalBiz.GetOptionalRowStringValue(row, "Vul_ID");
				Patch = GlobalBiz.GetOptionalRowStringValue(row, "Patch");
				Reason = GlobalBiz.GetOptionalRowStringValue(row, "Reason");
				Expected = GlobalBiz.GetOptionalRowStringValue(row, "Expected");
				Found = GlobalBiz.GetOptionalRowStringValue(row, "Found");
				// This column is read directly, unlike the optional fields above it, so a row
				// without Lang makes Fill return false.
				Lang = row["Lang"].ToString().Trim();
				if (row["DateDetected"] != DBNull.Value)
					DateDetected = Convert.ToDateTime(row["DateDetected"]);
				else
					DateDetected = DateTime.MinValue;
				
				PatchInstallSucceeded = Convert.ToInt32(row["PatchInstallSucceeded"]);
				// Any conversion failure, including an unexpected PatchDetected value type, is
				// swallowed and reported only through the false return.
				NumInstallTries = row.GetInt("NumInstallTries");
				PatchDetected = (Vulnerability.PatchDetectedEnum)Convert.ToInt32(row["PatchDetected"]);
				
				return true;
			}
			catch (Exception)
			{
				return false;
			}			
		}

		/// <summary>
		/// Gives a comma-separated list such as "3,7,9"; an empty collection gives "", which would
		/// leave an empty IN () clause in the SQL.
		/// </summary>
		internal static string MakeInClauseWithInts(ICollection ints)
		{
			string inClause = "";
			foreach (int idn in ints)
				inClause += String.Format("{0},", idn);
			inClause = inClause.Trim(new char[] { ',' });
			return inClause;
		}

		internal static void ClearPatchInstallStatus(int computer_Idn, int vulnerability_Idn, string patchRequired)
		{
			List<object> parameters = new List<object>();
			string whereClause = "";
			if (computer_Idn > 0)
			{
				whereClause += " AND Computer_Idn = ?";
				parameters.Add(computer_Idn);
			}
			if (vulnerability_Idn > 0)
			{
				whereClause += " AND Vulnerability_Idn = ?";
				parameters.Add(vulnerability_Idn);
			}
			if (!String.IsNullOrEmpty(patchRequired))
			{
				whereClause += " AND patch = ?";
				parameters.Add(patchRequired);
			}

			// With no filters at all this would reset every row in the table, so it logs and
			// returns instead.
			if (whereClause.Length == 0)
			{
				RollingLog.Log("WARNING: no parameters specified in CVDetected.ClearPatchInstallStatus");
				return;
			}

			// Drop the leading " AND "
			whereClause = whereClause.Substring(5);
			string q = string.Format("Update CVDetected set PatchInstallSucceeded = 0, NumInstallTries = 0 WHERE {0}", whereClause);
			DBCache.db.ExecuteNonQueryP(q, parameters.ToArray());
		}

		internal static void DeleteForComputer(int id, VulnerabilityType typeToRemove)
		{
			ArrayList parameters = new ArrayList();
			parameters.Add(id);
			String q;
			// The RevisionTwo type acts as "all types": those rows are removed for the computer
			// without any filter on vulnerability type.
			if (typeToRemove != VulnerabilityType.SoftwareAndHardwareComplianceRevisionTwo)
			{
				parameters.Add((int)typeToRemove);
				q = "delete from CVDetected WHERE CVDetected.Computer_Idn = ? and Vulnerability_Idn in (select Vulnerability_Idn from vulnerability where type = ?)";
			}
			else
				q = "delete from CVDetected WHERE CVDetected.Computer_Idn = ?";
			DBCache.db.ExecuteNonQueryP(q, parameters.ToArray());
		}

		internal static void RemoveRepairStatusForComputer(int id, VulnerabilityType typeToRemove)
		{
			ArrayList parameters = new ArrayList();
			parameters.Add(id);
			string q;
			// Same "all types" rule as DeleteForComputer: RevisionTwo resets the repair counters
			// on every row for the computer.
			if (typeToRemove != VulnerabilityType.SoftwareAndHardwareComplianceRevisionTwo)
			{
				parameters.Add((int)typeToRemove);
				q = "UPDATE CVDetected set PatchInstallSucceeded=0, NumInstallTries=0 WHERE CVDetected.Computer_Idn = ? and Vulnerability_Idn in (select Vulnerability_Idn from vulnerability where type = ?)";
			}
			else
				q = "UPDATE CVDetected set PatchInstallSucceeded=0, NumInstallTries=0 WHERE CVDetected.Computer_Idn = ?";
			DBCache.db.ExecuteNonQueryP(q, parameters.ToArray());
		}
	}
}

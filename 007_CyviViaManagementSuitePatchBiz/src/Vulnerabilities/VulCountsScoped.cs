using System;
using System.Data;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// A definition's settings and counts in one scope (VulCountsScoped): whether it is scanned
	/// for and autofixed there, and how many computers of the scope were scanned, detected, repaired.
	/// </summary>
	public static class VulCountsScoped
	{
		static int ScopeIdn(string scopeName)
		{
			return DBCache.db.ExecuteScalarP("SELECT Scope_Idn FROM Scope WHERE Name = ?", -1, scopeName);
		}

		/// <summary>Sets a flag of the row, making the row when the definition has none in that scope.</summary>
		static bool SetFlag(int vulnerabilityIdn, int scopeIdn, string column, bool value)
		{
			if (vulnerabilityIdn <= 0 || scopeIdn <= 0)
				return false;
			CyviViaDatabase db = DBCache.db;
			int n = db.ExecuteNonQueryP_RowsAffected(string.Format("UPDATE VulCountsScoped SET {0} = ? WHERE Vulnerability_Idn = ? AND Scope_Idn = ?", column),
				value ? 1 : 0, vulnerabilityIdn, scopeIdn);
			if (n == 0)
				db.ExecuteInsertP("VulCountsScoped", new[] { "Vulnerability_Idn", "Scope_Idn", column }, new object[] { vulnerabilityIdn, scopeIdn, value });
			return true;
		}

		public static bool SetScan(int vulnerabilityIdn, int scopeIdn, bool scan)
		{
			return SetFlag(vulnerabilityIdn, scopeIdn, "Scan", scan);
		}

		public static bool SetAutofix(int vulnerabilityIdn, int scopeIdn, bool autofix)
		{
			return SetFlag(vulnerabilityIdn, scopeIdn, "Autofix", autofix);
		}

		/// <summary>Sets scanning in the named scope and audits it; false when the scope doesn't exist.</summary>
		public static bool SetScan(string vulGuid, int vulnerabilityIdn, string scopeName, bool scan)
		{
			int scopeIdn = ScopeIdn(scopeName);
			if (!SetScan(vulnerabilityIdn, scopeIdn, scan))
				return false;
			AuditPatch.ToggleScan(vulGuid, scan, scopeIdn);
			return true;
		}

		public static bool SetAutofix(string vulGuid, int vulnerabilityIdn, string scopeName, bool autofix)
		{
			int scopeIdn = ScopeIdn(scopeName);
			if (!SetAutofix(vulnerabilityIdn, scopeIdn, autofix))
				return false;
			AuditPatch.ToggleAutofix(vulGuid, autofix, scopeIdn);
			return true;
		}

		/// <summary>Turns autofix off in every scope for the definition with that Lang_Vul_ID guid.</summary>
		public static void DisableAutofixForAllUserScopes(string vulGuid)
		{
			int i = vulGuid == null ? -1 : vulGuid.IndexOf('_');
			if (i <= 0)
				return;
			CyviViaDatabase db = DBCache.db;
			DataTable scopes = db.ExecuteDataTableP("SELECT vcs.Scope_Idn FROM VulCountsScoped vcs, Vulnerability v WHERE vcs.Vulnerability_Idn = v.Vulnerability_Idn " +
				"AND v.Lang = ? AND v.Vul_ID = ? AND vcs.Autofix = 1", vulGuid.Substring(0, i), vulGuid.Substring(i + 1));
			db.ExecuteNonQueryP("UPDATE VulCountsScoped SET Autofix = 0 WHERE Vulnerability_Idn IN (SELECT Vulnerability_Idn FROM Vulnerability WHERE Lang = ? AND Vul_ID = ?)",
				vulGuid.Substring(0, i), vulGuid.Substring(i + 1));
			foreach (DataRow row in scopes.Rows)
				AuditPatch.ToggleAutofix(vulGuid, false, Convert.ToInt32(row["Scope_Idn"]));
		}
	}
}

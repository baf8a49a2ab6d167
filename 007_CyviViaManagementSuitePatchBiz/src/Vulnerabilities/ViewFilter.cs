using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// A console view's filter of the definitions by severity and platform (ViewFilter table); an
	/// empty list does not restrict.
	/// </summary>
	public class ViewFilter
	{
		public int ID;
		public string Name;
		public List<int> IncludedSeverities = new List<int>();
		public List<string> IncludedPlatforms = new List<string>();

		/// <summary>The filter that lets every definition through (ID 0, not stored).</summary>
		public static ViewFilter AllItems
		{
			get { return new ViewFilter { ID = 0, Name = PatchResources.GetString("Vulnerability.AllItems") }; }
		}

		public bool ContainsSeverity(int severity)
		{
			return IncludedSeverities.Contains(severity);
		}

		/// <summary>The stored filter, or null when there is none with that idn.</summary>
		public static ViewFilter Load(int viewFilterIdn)
		{
			if (viewFilterIdn <= 0)
				return null;
			DataRow row = DBCache.db.ExecuteRowP("SELECT ViewFilter_Idn, Name, Severities, Platforms FROM ViewFilter WHERE ViewFilter_Idn = ?", viewFilterIdn);
			if (row == null)
				return null;
			ViewFilter f = new ViewFilter { ID = Convert.ToInt32(row["ViewFilter_Idn"]), Name = row["Name"].ToString() };
			foreach (string s in (row["Severities"] as string ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int severity;
				if (int.TryParse(s.Trim(), out severity))
					f.IncludedSeverities.Add(severity);
			}
			f.IncludedPlatforms.AddRange((row["Platforms"] as string ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()));
			return f;
		}

		/// <summary>
		/// The filter as conditions on the alias v, each starting with " AND"; the platforms are
		/// matched through the definition's patches. Empty when the filter lets everything through.
		/// </summary>
		public string GetSQL()
		{
			string sql = "";
			if (IncludedSeverities.Count > 0)
				sql += string.Format(" AND v.Severity IN ({0})", string.Join(",", IncludedSeverities));
			List<string> platforms = IncludedPlatforms.Where(p => !string.IsNullOrEmpty(p)).ToList();
			if (platforms.Count > 0)
			{
				CyviViaDatabase db = DBCache.db;
				sql += string.Format(" AND v.Vulnerability_Idn IN (SELECT vfp.Vulnerability_Idn FROM Patch vfp, PatchToPlatform vfptp, Platform vfpl " +
					"WHERE vfptp.Patch_Idn = vfp.Patch_Idn AND vfpl.Platform_Idn = vfptp.Platform_Idn AND LOWER(vfpl.FilePrefix) IN ({0}))",
					string.Join(",", platforms.Select(p => db.PrepToString(p.ToLowerInvariant()))));
			}
			return sql;
		}
	}
}

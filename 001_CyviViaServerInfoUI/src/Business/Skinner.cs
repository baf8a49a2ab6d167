using System;
using System.Data;
using System.IO;
using System.Web;

namespace CyviVia.ServerInfo.Business
{
	/// <summary>
	/// The console's skin files. A device's maker may have its own copy of a file in
	/// xml/&lt;Manufacturer&gt;/ (the maker as CompSystem holds it); else the common file is used.
	/// </summary>
	public static class Skinner
	{
		/// <summary>The device the page shows; each lookup below takes its server id, so nothing is kept.</summary>
		public static void SetServerId(int serverId)
		{
		}

		static string Map(string relative)
		{
			return HttpContext.Current.Server.MapPath("~/" + relative.TrimStart('/'));
		}

		/// <summary>The device's own copy of the file (relative to the site), else the file itself.</summary>
		public static string GetAgentSkinPath(int serverId, string relativePath)
		{
			DataRow[] rows = new CyviVia.ServerInfo.Data.Data().getTableRows("SELECT Manufacturer FROM CompSystem WHERE Computer_Idn = ?", new object[] { serverId });
			string maker = rows.Length > 0 && rows[0][0] != DBNull.Value ? Convert.ToString(rows[0][0]).Trim() : string.Empty;
			if (maker != string.Empty && maker.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && maker.IndexOf("..") < 0)
			{
				string dir = Path.GetDirectoryName(relativePath) ?? string.Empty;
				string own = Path.Combine(dir, maker, Path.GetFileName(relativePath)).Replace('\\', '/');
				if (File.Exists(Map(own)))
					return own;
			}
			return relativePath;
		}

		/// <summary>The files of the site that match the pattern (e.g. xml/*.tree), as full paths.</summary>
		public static string[] GetAgentFileList(string pattern)
		{
			string dir = Map(Path.GetDirectoryName(pattern) ?? string.Empty);
			if (!Directory.Exists(dir))
				return new string[0];
			string[] files = Directory.GetFiles(dir, Path.GetFileName(pattern));
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}
	}
}

using System;

namespace CyviVia.Provisioning.Business.PEImageConfig
{
	using System.Diagnostics;
	using System.IO;
	using ManagementSuite.Database;
	using ManagementSuite.SoftwareDistribution.Business;
	public class PathHelper
	{		
		private static PRollingLog log = new PRollingLog("PathHelper");
		protected static string fallbackCore = "localhost";
		public static PathHelper instance = null;
		protected string core = "localhost";
		
		private const string uncPrefix = @"\\";
		private const string backslash = @"\";

		/// <summary>
		/// Reuses whatever instance exists, even one built for another core; only the first call
		/// reads the core name from the database.
		/// </summary>
		public static PathHelper getInstance()
		{
			if ( instance != null )
			{
				return instance;
			}
			else
			{
				return getInstance(GetCoreName());
			}
		}

		public static PathHelper getInstance(string corename)
		{
			// A request for a different core replaces the shared instance, so callers holding the
			// old one keep the old core name.
			if ( instance != null && instance.core != corename )
			{
				instance = null;
			}

			if ( instance == null )
			{
				instance = new PathHelper(corename);
			}

			return instance;
		}

		protected PathHelper(string corename) : base()
		{
			this.core = corename;
		}

		public string Core
		{
			get { return core; }
		}

		public string ldmainPath
		{
			get { return FormatLdmainPath(Core); }
		}

		public static string GetLdmainPath()
		{
			string core = GetStaticCore();

			return FormatLdmainPath(core);
		}

		public string GetDirectory(string fileUNC)
		{
			return GetDirectoryOf(fileUNC);
		}

		/// <summary>
		/// The folder above a folder path or URL ("\\srv\share\dir\" gives "\\srv\share\",
		/// "http://core/a/b/" gives "http://core/a/"), ending with its separator.
		/// </summary>
		public static string GetParentPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return string.Empty;
			string trimmed = path.TrimEnd('\\', '/');
			int last = trimmed.LastIndexOfAny(new[] { '\\', '/' });
			return last < 0 ? string.Empty : trimmed.Substring(0, last + 1);
		}

		public static string GetDirectoryOf(string fileUNC)
		{
			// Null or one-character input yields an empty string rather than throwing.
			if ( fileUNC != null && fileUNC.Length > 1 )
			{
				int serverSlash = 0;
				if ( StartsWithUncPrefix(fileUNC) )
				{
					// get start of directory portion of the uncPath
					serverSlash = GetOffsetPastSharename(ref fileUNC);
				}
				// we skip backwards to the last backslash in the uncPath
				// to exclude filename at the end of it.
				int path_index = fileUNC.LastIndexOf(PathHelper.backslash);
				// A match before the share's trailing slash means no directory portion exists;
				// e.g. "\\srv\share\dir\a.txt" gives serverSlash 11 and returns
				// "\\srv\share\dir\".
				if ( path_index >= serverSlash )
				{
					// return path including last backslash
					return fileUNC.Substring(0, path_index + 1);
				}
			}
			return string.Empty;
		}

		public string GetFilename(string filePath)
		{
			return GetFilenameOf(filePath);
		}

		public static string GetFilenameOf(string filePath)
		{
			// Whitespace-only input yields an empty string; otherwise surrounding spaces are
			// dropped before taking the name.
			if ( filePath != null && filePath.Trim().Length > 0 )
			{
				return Path.GetFileName(filePath.Trim());
			}
			return string.Empty;
		}

		public bool FileExists(string filename)
		{
			return VerifyFileExists(filename);
		}

		/// <summary>
		/// Throws when the file does not exist, since FileInfo.Length requires it.
		/// </summary>
		public static long GetFileSize(string filePath)
		{
			FileInfo fi = new FileInfo(filePath);

			long length = fi.Length;
			return length;
		}

		/// <summary>
		/// Returns false instead of throwing when the check fails, after raising a trace failure
		/// with the filename.
		/// </summary>
		public static bool VerifyFileExists(string filename)
		{
			try
			{
				return File.Exists(filename);
			}
			catch ( Exception exc )
			{
				Trace.Fail(filename, exc.ToString());
			}
			return false;
		}

		public static string GetCoreName()
		{
			return ((Database)DBCache.db).CoreFQDN;
		}

		public static string GetCoreNameShort()
		{
			return ((Database)DBCache.db).CoreName;
		}

		public static string GetCoreNameEx()
		{
			return CoreApi.CoreAddressFromDefaultClientConnectivity;
		}

		/// <summary>
		/// The core argument is ignored; every core maps to the same setup path.
		/// </summary>
		protected static string FormatLdmainPath(string core)
		{
			return ManagementSuite.Data.DB.SetupPath;
		}

		/// <summary>
		/// Falls back to "localhost" when the database lookup throws, so callers always get a
		/// non-null name.
		/// </summary>
		private static string GetStaticCore()
		{
			string core = fallbackCore;
			try
			{
				core = GetCoreName();
			} catch
			{
				string msg = string.Format("failed to fetch CyviVia.ManagementSuite.WinConsole.Global.Core; defaulting to {0}",
					core);
				log.Log(PRollingLog.logLevel.ERROR, msg);
			}
			return core;
		}

		protected static bool StartsWithUncPrefix(string fileUNC)
		{
			return fileUNC.StartsWith(PathHelper.uncPrefix);
		}

		/// <summary>
		/// Returns the index of the backslash after the share name, or the string length when there
		/// is none; with a server slash but no share slash it also appends a backslash to the
		/// caller's string.
		/// </summary>
		protected static int GetOffsetPastSharename(ref string fileUNC)
		{
			string path = fileUNC;
			int pathStartOffset = path.Length;
			// "\\" + ServerName + "\"
			int serverTailingSlash = GetUncServerTailingSlashOffset(path);
			if ( serverTailingSlash > 0 )
			{
				// "\\" + Server + "\"  +  ShareName + "\" index of last backslash, next item in path is start of a relative directory.
				int shareTrailingSlashOffset = GetUncShareTrailingSlashOffset(path, serverTailingSlash);
				if ( shareTrailingSlashOffset > 0 )
				{
					pathStartOffset = shareTrailingSlashOffset;
				}
				else
				{
					// If the last character is not a backslash, insert one
					fileUNC = fileUNC + PathHelper.backslash;
				}
			}
			return pathStartOffset;
		}

		private static int GetUncServerTailingSlashOffset(string fileUNC)
		{
			// "\\" + ServerName + "\" index of trailing '\'
			// Start searching at offset 2 ... so preceding "\\" does not match.
			return fileUNC.IndexOf(PathHelper.backslash, 2);
		}

		private static int GetUncShareTrailingSlashOffset(string fileUNC, int serverSlash)
		{
			// "\\" + ServerName + "\" + Sharename + "\" index of trailing '\'
			// Starts search at serverSlash
			return fileUNC.IndexOf(PathHelper.backslash, serverSlash + 1);
		}
	}
}

/*
 * Static checks for the string values of plugin action parameters: local and UNC paths in Windows
 * or Linux form, drive letters, computer, workgroup and domain names, ports, IPv4 and MAC
 * addresses, GUIDs, domain user names, HTTP URLs, %-delimited macros and macOS disk specifiers.
 * The regex-based checks wrap a pattern constant between ^ and $ so the whole string must match,
 * and they build a new Regex on every call. UNC patterns are templates that string.Format fills
 * with a start string, host patterns and a separator. The "either" methods try the Windows form
 * and then the Linux form. No state is kept between calls.
 */
using System;
using System.Text.RegularExpressions;

using L10n = CyviVia.ManagementSuite.Localization.Localization;

namespace CyviVia.Provisioning.Business
{
	public class PluggableActionValidation
	{
		const string INVALID_LETTERS = " `~!@#^&*()+[]{}\\|'\",<>/?";
		/// <summary>
		/// Every character here is refused by ValidForUsername; backslash is among them but '@' is
		/// not, which IsValidDomainUsername relies on.
		/// </summary>
		const string INVALID_USERNAME_CHARS = "\\/[]:|<>+=;,?*";

		const string INVALID_LETTERS_PATH = "\\/:*?\"<>|";

		/// <summary>
		/// Body for a negated character class: after regex escaping it excludes / : ? * " &lt; &gt;
		/// | from path segments (the verbatim "" is one quote).
		/// </summary>
		const string INVALID_PATH_CHARS_REGEX = @"\/:?*""<>|";
		/// <summary>
		/// Same set without ? and *, so the wildcard patterns let those two characters appear
		/// inside segments.
		/// </summary>
		const string INVALID_PATH_CHARS_WILDCARD_REGEX = @"\/:""<>|";

		const string MACRO_STR = "%";
		const string PATTERN_START = "^";
		const string PATTERN_END = "$";

		/// <summary>
		/// The C# literal holds two characters, a regex escape that matches one backslash; the
		/// Linux separator needs no escape.
		/// </summary>
		private static string WINDOWS_SEPARATOR = "\\\\";

		private static string LINUX_SEPARATOR = "/";

		/// <summary>
		/// Four characters in C#, which the regex reads as two literal backslashes, the "\\" that
		/// opens a Windows UNC path.
		/// </summary>
		private static string WINDOWS_UNC_STARTSTRING = "\\\\\\\\";

		private static string LINUX_UNC_STARTSTRING = "//";

		#region Regular String of pattern

		/// <summary>
		/// Accepts a single letter with an optional colon: "C" and "c:" match, "C:\" and "CC" do
		/// not.
		/// </summary>
		private const string driverLetter_Pattern = "[A-Za-z]:?";

		/// <summary>
		/// Drive letter and colon, then one of three forms: the root "C:\", one or more "\segment"
		/// without a trailing backslash ("C:\temp\a.txt"), or the same with a trailing backslash
		/// ("C:\temp\"). A segment is either one allowed character or a run whose first and last
		/// characters are neither whitespace nor '.', so "my dir" passes while " dir" and "dir."
		/// fail. "C:" alone fails.
		/// </summary>
		private const string LocalPathWindows_Pattern = @"[A-Za-z]:(\\|(\\([^" + INVALID_PATH_CHARS_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_REGEX + "][^" + INVALID_PATH_CHARS_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_REGEX + @"]))+|(\\([^" + INVALID_PATH_CHARS_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_REGEX + "][^" + INVALID_PATH_CHARS_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_REGEX + @"]))+\\)";
		private const string LocalPathWindowsWithWildCard_Pattern = @"[A-Za-z]:(\\|(\\([^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "][^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]))+|(\\([^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "][^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]))+\\)";

		/// <summary>
		/// Optional '~', a leading '/', then zero or more segments, each optionally followed by
		/// '/': "/", "~/", "/usr/bin" and "/home/x/" match, but "home/x" fails for lack of the
		/// leading slash. The segment rule is the same one the Windows pattern uses.
		/// </summary>
		private const string LocalPathLinux_Pattern = @"~?/(([^" + INVALID_PATH_CHARS_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_REGEX + "]" +
																	"[^" + INVALID_PATH_CHARS_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_REGEX + "])/?)*";
		private const string LocalPathLinuxWithWildCard_Pattern = @"~?/(([^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "]" +
																	"[^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "])/?)*";

		private const string ipAddress_Pattern = @"((\d{1,2}|[0-1]\d{2}|2[0-4]\d|25[0-5])\.){3}(\d{1,2}|[0-1]\d{2}|2[0-4]\d|25[0-5])";

		/// <summary>
		/// Format template: {0} start string, {1} computer name, {2} domain name, {3} IP address,
		/// {4} separator. It requires a host and then at least one "separator + segment", so
		/// "\\server\share\file.txt" matches while "\\server" alone does not. Here a one-character
		/// segment may not be whitespace or '.' either.
		/// </summary>
		private const string UNCFilePath_Pattern =
			@"{0}({1}|{2}|{3})({4}([^\s." + INVALID_PATH_CHARS_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_REGEX + "][^" + INVALID_PATH_CHARS_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_REGEX + "]))+";
		private const string UNCFilePathWithWildCard_Pattern =
			@"{0}({1}|{2}|{3})({4}([^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "][^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "]))+";

		/// <summary>
		/// Same as the file template, plus "{4}?", so a single trailing separator is allowed:
		/// "\\server\share\" matches.
		/// </summary>
		private const string UNCPath_Pattern =
			@"{0}({1}|{2}|{3})({4}([^\s." + INVALID_PATH_CHARS_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_REGEX + "][^" + INVALID_PATH_CHARS_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_REGEX + "]))+{4}?";
		private const string UNPathWithWildCard_Pattern =
			@"{0}({1}|{2}|{3})({4}([^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]|[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "][^" + INVALID_PATH_CHARS_WILDCARD_REGEX + @"]*[^\s." + INVALID_PATH_CHARS_WILDCARD_REGEX + "]))+{4}?";
		private const string computerName_Pattern = @"[a-zA-Z0-9-_]+";

		private const char DOMAIN_USER_SEPARATOR1	= '\\';
		private const char DOMAIN_USER_SEPARATOR2	= '@';

		/// <summary>
		/// Zero or more "label." groups, then a final label that must start with a letter:
		/// "corp.example" and "corp" match, "corp.123" and "corp." fail.
		/// </summary>
		private const string domainName_Pattern = @"([a-zA-Z0-9-_]+\.)*[a-zA-Z][a-zA-Z0-9-_]*";
		
		private const string httpUrl_format = @"http://(\w+(-\w+)*)(\.(\w+(-\w+)*))*(:(\d){1,5})?(/[\w-.\?%&=]*)*";

		#endregion

		public static bool IsVariable(string value)
		{
			// A lone "%" passes as well, because it both starts and ends with '%'.
			if (value.StartsWith("%") && value.EndsWith("%"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public static bool IsValidInteger(string value, int? min, int? max)
		{
			try
			{
				// Convert.ToInt32 turns a null string into 0, and throws on non-numeric or
				// out-of-range text, which lands in the catch. Both bounds are inclusive and
				// optional: with min 1 and max 10, "10" passes and "11" fails.
				int integerValue = Convert.ToInt32(value);
				if (min != null && integerValue < min.Value)
				{
					return false;
				}
				if (max != null && integerValue > max.Value)
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// True when the string holds at least one macro and all of its '%' signs form complete
		/// macros, either %name% or %%name%%, with other text allowed around them. Two macros must
		/// be separated by at least one character. Worked cases: "%PATH%" and "x%%A%%y" pass;
		/// "%A%%B%", "%%%", "%A" and text without '%' fail; "" fails because IndexOf finds nothing.
		/// </summary>
		public static bool IsMacro(string value)
		{
  		int searchLoc = 0;
			int macroStarts = -1;
			int macroEnds = -1;
			// Position of the previous closing '%'; the -2 start lets a '%' at index 0 open a
			// macro, since 0 - (-2) > 1.
			int macroEndsLast = -2;
			bool seenStart = false;

			do
			{
				searchLoc = value.IndexOf(PluggableActionValidation.MACRO_STR, searchLoc);
				if (searchLoc < 0)
				{
					break;
				}
				if (-1 == macroStarts)
				{
					// A '%' right after a closing '%' is refused, so back-to-back macros such as
					// "%A%%B%" fail.
					if (searchLoc - macroEndsLast > 1)
					{
						macroStarts = searchLoc;
					}
					else
					{
						return false;
					}
				}
				else if (-1 == macroEnds)
				{
					if (searchLoc - macroStarts > 1)
					{
						// With a single-% opener this '%' closes the macro; with a "%%" opener it
						// is the first of the two closing signs.
						if (!seenStart)
						{
							macroEndsLast = searchLoc;
							macroStarts = -1;
						}
						else
						{
							macroEnds = searchLoc;
						}
					}
					else
					{
						// Two adjacent signs mean a "%%" opener; a third adjacent sign ("%%%") is
						// rejected.
						if (!seenStart)
						{
							macroStarts = searchLoc;
							seenStart = true;
						}
						else
						{
							return false;
						}
					}
				}
				else
				{
          //the first char after the last % must be a %
					if (searchLoc - macroEnds == 1)
					{
						macroStarts = -1;
						macroEnds = -1;
						seenStart = false;
						macroEndsLast = (int)searchLoc;
					}
					else
					{
						return false;
					}
				}
				searchLoc++;
			} while (searchLoc < value.Length);

			// macroEndsLast > 0 proves at least one macro closed, and the two -1 tests prove none
			// is left open at the end of the string.
			if ((macroEndsLast > 0) && (-1 == macroStarts) && (-1 == macroEnds))
			{
				return true;
			}
			return false;
		}

		#region IsValidLogicalDriveLetter
		public static bool IsValidLogicalDriveLetter(string drive)
		{
			if (drive == null)
			{
				return false;
			}
			Regex r = new Regex(PluggableActionValidation.PATTERN_START +
							PluggableActionValidation.driverLetter_Pattern + 
							PluggableActionValidation.PATTERN_END);
			return r.IsMatch(drive);
		}
		#endregion

		#region IsValidLocalPath
		public static bool IsValidLocalPath(string path)
		{
			if ((path == null) || (path.Length == 0))
			{
				return false;
			}

			// Windows form first, then Linux form; either match is enough.
			return (IsValidLocalPathWindows(path, false) || IsValidLocalPathLinux(path, false));
		}

		public static bool IsValidLocalPathWithWildcard(string path)
		{
			if (path == null || path.Length == 0)
			{
				return false;
			}

			return (IsValidLocalPathWindows(path, true) || IsValidLocalPathLinux(path, true));
		}

		public static bool IsValidLocalPathWindows(string path, bool withWildCard)
		{
			if (path == null || path.Length == 0)
			{
				return false;
			}

			#region regStr

			//symbol ? is invalid
			if ((path.IndexOf('?') > 0 && path.IndexOf('?') < path.LastIndexOf('\\')) || ((path.IndexOf('*') > 0 ) && (path.IndexOf('*') < path.LastIndexOf('\\'))))
			{
				// Reached when '?' or '*' comes before the last backslash, which confines
				// wildcards to the final segment: "C:\a*\b" stops here, while "C:\dir\*.txt" goes
				// on to the regex. Without withWildCard the pattern rejects both characters
				// anyway.
				return false;
			}

			Regex r = null;
			if (!withWildCard)
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
								PluggableActionValidation.LocalPathWindows_Pattern +
								PluggableActionValidation.PATTERN_END);
			}
			else
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
								PluggableActionValidation.LocalPathWindowsWithWildCard_Pattern +
								PluggableActionValidation.PATTERN_END);
			}

			#endregion

			return r.IsMatch(path);
		}

		public static bool IsValidLocalPathLinux(string path, bool withWildCard)
		{
			if (path == null || path.Length == 0)
			{
				return false;
			}

			#region regStr

			// There is no wildcard position check here, so with withWildCard set, '?' and '*' may
			// appear in any Linux segment.
			Regex r = null;
			if (!withWildCard)
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
					PluggableActionValidation.LocalPathLinux_Pattern +
					PluggableActionValidation.PATTERN_END);
			}
			else
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
					PluggableActionValidation.LocalPathLinuxWithWildCard_Pattern +
					PluggableActionValidation.PATTERN_END);
			}

			#endregion

			return r.IsMatch(path);

		}

		#endregion

		#region IsValidLocalFilePath
		public static bool IsValidLocalFilePath(string file)
		{
			if (file == null || file.Length == 0)
				return false;
			return IsValidLocalFilePathWindows(file, false) || IsValidLocalFilePathLinux(file, false);
		}

		public static bool IsValidLocalFilePathWithWildcard(string file)
		{
			if (file == null || file.Length == 0)
				return false;
			return IsValidLocalFilePathWindows(file, true) || IsValidLocalFilePathLinux(file, true);
		}

		public static bool IsValidLocalFilePathWindows(string file, bool withWildCard)
		{
			// The path check runs first, and && stops on its false result for null or empty input,
			// so the index read is never out of range. The file form also forbids a trailing
			// backslash and needs more than three characters, which excludes a bare root such as
			// "C:\"; "C:\a" passes.
			return (IsValidLocalPathWindows(file, withWildCard) && (file[file.Length-1] != '\\') && file.Length > 3);
		}

		public static bool IsValidLocalFilePathLinux(string file, bool withWildCard)
		{
			// A trailing '/' marks a directory, so "/" and "/tmp/" fail while "/tmp/a" and "~/a"
			// pass.
			return (IsValidLocalPathLinux(file, withWildCard) && (file[file.Length-1] != '/'));
		}
		#endregion

		#region IsValidUNCFilePath
		public static bool IsValidUNCFilePath(string file)
		{
			if (file == null || file.Length == 0)
				return false;

			return IsValidUNCFilePathWindows(file, false) || IsValidUNCFilePathLinux(file, false);
		}

		public static bool IsValidUNCFilePathWithWildcard(string file)
		{
			if (file == null || file.Length == 0)
				return false;

			return IsValidUNCFilePathWindows(file, true) || IsValidUNCFilePathLinux(file, true);
		}

		/// <summary>
		/// The IP pattern is passed as a Format argument, so its {1,2} and {3} quantifiers are not
		/// read as format items; the templates themselves may contain only the {0} to {4}
		/// placeholders.
		/// </summary>
		private static bool IsValidUNCFilePath(string file, string separator, string startString, bool withWildCard)
		{
			if (file == null)
			{
				return false;
			}

			#region regStr

			Regex r = null;
			if (!withWildCard)
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
							string.Format(PluggableActionValidation.UNCFilePath_Pattern, startString, PluggableActionValidation.computerName_Pattern, PluggableActionValidation.domainName_Pattern, PluggableActionValidation.ipAddress_Pattern, separator) +
							PluggableActionValidation.PATTERN_END);  
			}
			else
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
							string.Format(PluggableActionValidation.UNCFilePathWithWildCard_Pattern, startString, PluggableActionValidation.computerName_Pattern, PluggableActionValidation.domainName_Pattern, PluggableActionValidation.ipAddress_Pattern, separator) +
							PluggableActionValidation.PATTERN_END);  
			}

			#endregion
			
			return r.IsMatch(file);
		}

		public static bool IsValidUNCFilePathWindows(string file, bool withWildcard)
		{
			if (file == null || file.Length == 0)
				return false;

			return IsValidUNCFilePath(file, PluggableActionValidation.WINDOWS_SEPARATOR, PluggableActionValidation.WINDOWS_UNC_STARTSTRING, withWildcard);
		}

		public static bool IsValidUNCFilePathLinux(string file, bool withWildcard)
		{
			if (file == null || file.Length == 0)
				return false;

			// Linux form, e.g. "//server/share/file.txt".
			return IsValidUNCFilePath(file, PluggableActionValidation.LINUX_SEPARATOR, PluggableActionValidation.LINUX_UNC_STARTSTRING, withWildcard);
		}
		#endregion

		#region IsValidUNCPath
		public static bool IsValidUNCPath(string path)
		{
			if (path == null || path.Length == 0)
				return false;

			return IsValidUNCPathWindows(path, false) || IsValidUNCPathLinux(path, false);
		}

		public static bool IsValidUNCPathWithWildcard(string path)
		{
			if (path == null || path.Length == 0)
				return false;

			return IsValidUNCPathWindows(path, true) || IsValidUNCPathLinux(path, true);
		}

		private static bool IsValidUNCPath(string path, string separator, string startString, bool withWildCard)
		{
			if (path == null)
			{
				return false;
			}

			#region regStr

			Regex r = null;
			if (!withWildCard)
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
						string.Format(PluggableActionValidation.UNCPath_Pattern, startString, PluggableActionValidation.computerName_Pattern, PluggableActionValidation.domainName_Pattern, PluggableActionValidation.ipAddress_Pattern, separator) +
						PluggableActionValidation.PATTERN_END);
			}
			else
			{
				r = new Regex(PluggableActionValidation.PATTERN_START +
						string.Format(PluggableActionValidation.UNPathWithWildCard_Pattern, startString, PluggableActionValidation.computerName_Pattern, PluggableActionValidation.domainName_Pattern, PluggableActionValidation.ipAddress_Pattern, separator) +
						PluggableActionValidation.PATTERN_END); 
			} 

			#endregion

			return r.IsMatch(path);
		}

		public static bool IsValidUNCPathWindows(string path, bool withWildcard)
		{
			if (path == null || path.Length == 0)
				return false;

			return IsValidUNCPath(path, PluggableActionValidation.WINDOWS_SEPARATOR, PluggableActionValidation.WINDOWS_UNC_STARTSTRING, withWildcard);
		}

		public static bool IsValidUNCPathLinux(string path, bool withWildcard)
		{
			if (path == null || path.Length == 0)
				return false;

			return IsValidUNCPath(path, PluggableActionValidation.LINUX_SEPARATOR, PluggableActionValidation.LINUX_UNC_STARTSTRING, withWildcard);
		}
		#endregion

		#region IsValidComputerName
		public static bool IsValidComputerName(string computerName)
		{
			if (computerName == null)
			{
				return false;
			}

			#region regStr
			Regex r = new Regex(PluggableActionValidation.PATTERN_START +
								PluggableActionValidation.computerName_Pattern +
								PluggableActionValidation.PATTERN_END);
			#endregion

			return r.IsMatch(computerName);
		}
		#endregion

		#region IsValidPort
		public static bool IsValidPort(string port)
		{
			if (port == null || port.Length == 0)
			{
				return false;
			}

			try
			{
				// Together with the zero test this accepts 1 to 65535; negative, too large or
				// non-numeric text throws and returns false.
				UInt16 x = Convert.ToUInt16(port);
				if (x == 0)
				{
					return false;				//0 is invalid
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
		#endregion

		#region IsValidIPAddress
		public static bool IsValidIPAddress(string ipAddress)
		{
			if (ipAddress == null)
			{
				return false;
			}

			#region regStr

			Regex r = new Regex(PluggableActionValidation.PATTERN_START +
						PluggableActionValidation.ipAddress_Pattern +
						PluggableActionValidation.PATTERN_END);

			#endregion

			return r.IsMatch(ipAddress);
		}
		#endregion

		#region IsValidMACAddress
		/*
		 * Only 12 hexadecimal digits (6 bytes) are accepted.
		 */
		public static bool IsValidMACAddress(string macAddress)
		{
			if (macAddress == null || macAddress.Length == 0)
			{
				return false;
			}

			// Separators such as '-' or ':' make the length wrong, so only bare digits pass;
			// upper-casing lets lowercase hex digits pass too.
			if (12 != macAddress.Length)
			{
				return false;
			}
		
			string hexNumAsString = macAddress.ToUpper();
		
			foreach (char c in hexNumAsString)
			{
				if ("0123456789ABCDEF".IndexOf(c) < 0)
				{
					return false;
				}
			}
						
			return true;
		}

		#endregion

		#region IsValidGuid
		/// <summary>
		/// Accepts only the bare 36-character 8-4-4-4-12 form; braced or parenthesised GUIDs fail
		/// the length test, and hex groups may be in either case because IsHexString upper-cases
		/// them.
		/// </summary>
		public static bool IsValidGuid(string str)
		{
			if ("" == str)										//empty is valid
			{
				return true;
			}
			
			// Very basic check for empty & length (guid has no \0 on end)
			if (str.Length != 36)
			{
				return false;
			}

			// Split out 8-4-4-4-12 to evaluate each bit
			if (!IsHexString(str.Substring(0, 8)))
			{
				return false;
			}

			if ('-' != str[8])
			{
				return false;
			}

			if (!IsHexString(str.Substring(9, 4)))
			{
				return false;
			}

			if ('-' != str[13])
			{
				return false;
			}

			if (!IsHexString(str.Substring(14, 4)))
			{
				return false;
			}

			if ('-' != str[18])
			{
				return false;
			}

			if (!IsHexString(str.Substring(19, 4)))
			{
				return false;
			}

			if ('-' != str[23])
			{
				return false;
			}

			if (!IsHexString(str.Substring(24, 12)))
			{
				return false;
			}
			return true;
		}

		private static bool IsHexString(string str)
		{
			// Very basic check that we're working with hex digits only
			foreach (char hexDigit in str.ToUpper().ToCharArray())
			{
				if (!IsHex(hexDigit))
				{
					return false;
				}
			}
			return true;
		}

		private static bool IsHex(char c)
		{
			return (0 <= "0123456789ABCDEF".IndexOf(c));
		}
		#endregion

		#region IsValidDomainUsername

		/// <summary>
		/// Rejects empty input and any character from INVALID_USERNAME_CHARS; dots, '@' and spaces
		/// are allowed.
		/// </summary>
		public static bool ValidForUsername(string domainUserName)
		{
			if (domainUserName == null || "" == domainUserName)
			{
				return false;
			}

			foreach (char c in domainUserName)
			{
				if (PluggableActionValidation.INVALID_USERNAME_CHARS.IndexOf(c) >= 0)
				{
					return false;
				}
			}
			return true;
		}

		public static bool IsValidDomainUsername(string domainUserName, char[] separator)
		{
			// Splits on any of the given separators, so the name must break into exactly two
			// parts: "a\b\c" gives three parts and "CORP\" gives an empty second part, and both
			// fail.
			String[] users = domainUserName.Split(separator);
		
			if (2 != users.Length)
			{
				return false;
			}

			foreach (string user in users)
			{
				if (!ValidForUsername(user))
				{
					return false;
				}
			}

			return true;
		}

		public static bool IsValidDomainUsername(string domainUserName)
		{
			if (domainUserName == null || domainUserName.Length == 0)
			{
				return false;
			}

			return ValidForUsername(domainUserName) || 
				   IsValidDomainUsername(domainUserName, new char[] { PluggableActionValidation.DOMAIN_USER_SEPARATOR1, PluggableActionValidation.DOMAIN_USER_SEPARATOR2 });
		}
		#endregion

		#region IsValidDomainName
				public static bool IsValidDomainName(string domainName)
		{
			if (domainName == null)
			{
				return false;
			}

			#region regStr
			Regex r = new Regex(PluggableActionValidation.PATTERN_START +
								PluggableActionValidation.domainName_Pattern +
								PluggableActionValidation.PATTERN_END);
			#endregion

			return r.IsMatch(domainName);
		}
		#endregion

		#region IsValidWorkgroupName
		public static bool IsValidWorkgroupName(string workgroupName)
		{
			// Workgroup names follow exactly the computer-name rule.
			return IsValidComputerName(workgroupName);
		}
		#endregion

		#region IsValidHttpUrl
		public static bool IsValidHttpUrl(string url)
		{
			if (url == null)
			{
				return false;
			}

			url = url.ToLower();
					
			#region regStr
			Regex r = new Regex(PluggableActionValidation.PATTERN_START +
						PluggableActionValidation.httpUrl_format +
						PluggableActionValidation.PATTERN_END);
			#endregion

			return r.IsMatch(url);
		}
		#endregion 

        public static bool OnlyNumerals(string testString)
        {
            bool retVal = true;
            // Char.IsDigit accepts any Unicode decimal digit, and an empty string returns true, so
            // callers check the length themselves.
            foreach (char c in testString)
            {
                if (!Char.IsDigit(c))
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

		private static string StripSlashDevSlashIfPresent(string stringToStrip)
		{
			string retVal = stringToStrip;

			if (stringToStrip.StartsWith("/dev/"))
			{
				retVal = stringToStrip.Substring("/dev/".Length);
			}

			return retVal;
		}

		private static string StripDisk(string stringToStrip)
		{
			String retVal = null;

			// null, not the input, is returned when there is no "disk" prefix, and the specifier
			// checks read that as "not a match".
			if (stringToStrip.StartsWith("disk"))
			{
				retVal = stringToStrip.Substring("disk".Length);
			}

			return retVal;
		}

		public static bool IsAMacPartitionSpecifier(string candidateString)
		{
			bool retVal = false;
			string theCandidateString = candidateString.ToLowerInvariant();

			theCandidateString = StripSlashDevSlashIfPresent(theCandidateString);
			theCandidateString = StripDisk(theCandidateString);

			if (theCandidateString != null)
			{
				// After "/dev/" and "disk" are stripped, "/dev/disk0s2" becomes "0s2", which
				// splits into "0" and "2", both numeric, so it passes. "disk0", "disk0s" and
				// "disk0s1s2" fail the two-part or non-empty tests.
				string[] candidateStringSplit = theCandidateString.Split('s');
  
				if (2 == candidateStringSplit.Length)
				{
			        if ((candidateStringSplit[0].Length > 0) && (candidateStringSplit[1].Length > 0))
			        {
					    if (OnlyNumerals(candidateStringSplit[0]) && OnlyNumerals(candidateStringSplit[1]))
					    {
						    retVal = true;
					    }
					}
				}
			}

			return retVal;
		}

		public static bool IsAMacDeviceSpecifier(string candidateString)
		{
			bool retVal = false;
			string theCandidateString = candidateString.ToLowerInvariant();
			
			theCandidateString = StripSlashDevSlashIfPresent(theCandidateString);
			theCandidateString = StripDisk(theCandidateString);

			if (theCandidateString != null)
			{
				// "disk3" and "/dev/disk3" pass; "disk" leaves an empty string and "disk0s1"
				// contains 's', so both fail.
				if ((theCandidateString.Length > 0) && OnlyNumerals(theCandidateString))
				{
					retVal = true;
				}
			}

			return retVal;
		}
	}
}

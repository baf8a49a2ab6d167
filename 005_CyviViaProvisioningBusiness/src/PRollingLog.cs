/*
 * Writes tab-separated lines to a log file under the install path, keeping only lines at or above
 * a severity threshold. The constructor first reads that threshold from LogLevel.ini through
 * SetContext, then sets LogPath, whose setter creates the folder and may move the path to the temp
 * folder. Log then applies the threshold, tags each line with the caller's file and line, rolls
 * the file over when it grows too large, and appends. One static mutex is shared by every
 * instance, so Log and the LogLevel setter never write at the same time within the process.
 */
using System;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Diagnostics;

using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.Provisioning.Business 
{
	public class PRollingLog
	{
		/// <summary>
		/// Unnamed, so it is shared by threads in this process only, not across processes.
		/// </summary>
		private static Mutex mutex = new Mutex();

		public enum logLevel
		{
			DEBUGGING,
			VERBOSE,
			INFO,
			WARNING,
			ERROR
		};

		protected string _context;
		protected logLevel _logLevel;
		protected string _logPath;
		/// <summary>
		/// Measured in bytes against the file's length before each write, so the file can pass this
		/// size by one line. Because it is static, setting RollOverSize changes it for every
		/// instance.
		/// </summary>
		protected static int _rolloversize = 20480000;

        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetPrivateProfileStringA", ExactSpelling=false, PreserveSig=true, CallingConvention = CallingConvention.Winapi)]
        [ResourceExposure(ResourceScope.Machine)]
        private static extern int GetPrivateProfileString(
            String appName,
            String keyName,
            String defaultValue,
            StringBuilder result,
            int size,
            String filename
        );

        /// <summary>
        /// Holds the level read from the "default" key, which _logLevel starts from before the
        /// per-context key is applied.
        /// </summary>
        public logLevel gLogLevel = logLevel.ERROR;

		public PRollingLog(string context, string LogPath)
		{
			SetContext(context);
			if (!string.IsNullOrEmpty(LogPath))
			{
				this.LogPath = CyviVia.ManagementSuite.ProvisioningInterfaces.InstallInfo.InstallPath + LogPath;
			}
			else // Added for processinfo command where Logpath is empty in perrfile.xml
			{
				this.LogPath = CyviVia.ManagementSuite.ProvisioningInterfaces.InstallInfo.InstallPath + "\\log\\Provisioning\\provisioning.log";
			}
		}

		public PRollingLog(string context)
		{
			SetContext(context);
			LogPath = CyviVia.ManagementSuite.ProvisioningInterfaces.InstallInfo.InstallPath + "\\log\\Provisioning\\provisioning.log";
		}

		private void SetContext(string context)
		{
			StringBuilder sbLogLevel = new StringBuilder(16);
			_context = "default";
	        // Reads into a 16-character buffer; a missing key yields "ERROR".
	        GetPrivateProfileString("LogLevel", _context, "ERROR", sbLogLevel, 16, CyviVia.ManagementSuite.ProvisioningInterfaces.InstallInfo.InstallPath + @"\log\Provisioning\LogLevel.ini");

            // Only the prefix is matched, so both "WARN" and "WARNING" give WARNING; any other
            // text, including an empty value, gives ERROR.
            if (sbLogLevel.ToString().StartsWith("WARN"))
			{
				gLogLevel = logLevel.WARNING;
			}
			else if (sbLogLevel.ToString().StartsWith("INFO"))
			{
				gLogLevel = logLevel.INFO;
			}
			else if (sbLogLevel.ToString().StartsWith("VERB"))
			{
				gLogLevel = logLevel.VERBOSE;
			}
			else if (sbLogLevel.ToString().StartsWith("DEBUG"))
			{
				gLogLevel = logLevel.DEBUGGING;
			}
			else
			{
				gLogLevel = logLevel.ERROR;
			}

			_context = context;
			_logLevel = gLogLevel;
			// Both an absent context key (which reads as "ERROR") and an explicit ERROR match no
			// branch below, so _logLevel keeps the default level. Example: default=INFO with no
			// key for the context gives INFO, while the context key DEBUG gives DEBUGGING.
			GetPrivateProfileString("LogLevel", _context, "ERROR", sbLogLevel, 16, CyviVia.ManagementSuite.ProvisioningInterfaces.InstallInfo.InstallPath + @"\log\Provisioning\LogLevel.ini");

			if (sbLogLevel.ToString().StartsWith("WARN"))
			{
				_logLevel = logLevel.WARNING;
			}
			else if (sbLogLevel.ToString().StartsWith("INFO"))
			{
				_logLevel = logLevel.INFO;
			}
			else if (sbLogLevel.ToString().StartsWith("VERB"))
			{
				_logLevel = logLevel.VERBOSE;
			}
			else if (sbLogLevel.ToString().StartsWith("DEBUG"))
			{
				_logLevel = logLevel.DEBUGGING;
			}
		}

		public static int RollOverSize
		{
			get
			{
				return _rolloversize;
			}
			set
			{
				_rolloversize = value;
			}
		}

		// Properties
		public logLevel LogLevel
		{
			get
			{
				return _logLevel;
			}
			set
			{
				// A STARTUP line is written only when the level actually changes, whatever the new
				// level is; a failed write is ignored.
				if (_logLevel != value)
				{
					_logLevel = value;

					mutex.WaitOne();
					try
					{
						StreamWriter sw = null;
						try
						{								
							sw = File.AppendText(LogPath);
							sw.WriteLine("STARTUP\t" + _context + "\t" + _logLevel.ToString() + "\t" + DateTime.Now.ToString() + "\tLogging started");
						}
						catch (System.Exception)
						{
						}
						if (sw != null)
						{
							sw.Close();
						}
					}
					finally
					{
						mutex.ReleaseMutex();						
					}
				}
			}
		}

		public string LogPath
		{
			get
			{
				return _logPath;
			}
			set
			{
				// May call itself once with the same file name in the temp folder when the file is
				// read-only or access is refused; the checks against the temp folder stop that
				// from repeating.
				FileInfo logfile = new FileInfo(value);
				DirectoryInfo directory = logfile.Directory;
				try
				{
					// If the file doesn't exist, we have to explicitly create
					if (!directory.Exists)
					{
						directory.Create();
					}

					// write-access needed to test for existence
					FileIOPermission writeperm = new FileIOPermission(FileIOPermissionAccess.Write, logfile.FullName);
					writeperm.Demand();

					// hopefully, the file exists
					if (logfile.Exists && logfile.IsReadOnly)
					{
						// If we can't log here, use temp.
						if (directory.FullName == System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
						{
							// This throw is caught by the bare catch below, so _logPath keeps its
							// previous value, which is null on the first set.
							throw new System.IO.IOException();
						}
						LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), logfile.Name);
					}
					else
					{
						// seems we're OK
						_logPath = value;
					}
				}
				catch (System.UnauthorizedAccessException)
				{
					// working folder doesn't have write access?
					if (directory.FullName == System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
					{
						// Already in temp, so the exception goes to the caller instead of
						// retrying.
						throw;
					}
					LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), logfile.Name);
				}
				catch (System.Security.SecurityException)
				{
					// write in our directory forbidden?
					if (directory.FullName == System.IO.Path.GetTempPath().TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
					{
						throw;
					}
					LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), logfile.Name);
				}
				catch (System.IO.FileNotFoundException)
				{
					// not a problem, actually - we were just unable to write into the file
					_logPath = value;
				}
				catch
				{
					// we're just testing - any trouble with the path, swallow the
					// exception; the path will be tested again when we write to the file
				}
			}
		}

		// Methods
		public bool Log(logLevel severity, string fmt, params object[] args) {
			bool bSuccess = false;

			mutex.WaitOne();
			try
			{
				// Uses the enum's order: a threshold of VERBOSE keeps VERBOSE through ERROR and
				// drops DEBUGGING.
				if (severity >= _logLevel)
				{
					StreamWriter sw = null;
					try
					{
						string location = "";
						try 
						{
							// Skipping one frame makes frame 0 the caller of Log. Without symbols
							// the file name is null, the next call throws, and location stays
							// empty.
							StackTrace stackTraceMetadata = new StackTrace(1, true);
							StackFrame stackFrameMetadata = stackTraceMetadata.GetFrame(0);
							string sFilepath = stackFrameMetadata.GetFileName();
							int iFileNameStartPos = sFilepath.LastIndexOfAny(new char[] { '\\', '/' });
							if (iFileNameStartPos >= 0)
							{
								sFilepath = sFilepath.Remove(0, iFileNameStartPos + 1); // Remove the full path
							}
							location = sFilepath + "(" + stackFrameMetadata.GetFileLineNumber().ToString() + ")";								
						}
						catch (Exception)
						{
							location = "";
						}

						string logLine = severity.ToString();
						logLine += "\t" + _context + "\t" + location + "\t" + DateTime.Now.ToString() + "\t : ";
						// Check if the Provisioning file is too big

						if (File.Exists(LogPath))
						{
							// Check if you have to roll-over the logfile.
							FileInfo logfileInfo = new FileInfo(LogPath);
							if (logfileInfo.Length > RollOverSize)
							{
								// Example: provisioning.log becomes provisioning.old; the older
								// copy is deleted first because File.Move will not overwrite it.
								string logfileSavePath = LogPath.Replace(".log", ".old"); // Replace the log file with a .old file
								if (File.Exists(logfileSavePath))
								{
									// The log file is too big.  Delete the old file.
									File.Delete(logfileSavePath);
								}

								// The log file is too big.  Move it to the old file.
								File.Move(LogPath, logfileSavePath);
							}
						}

						// A bad format string throws here and is caught below, so nothing is
						// written and false is returned, even if rollover already happened.
						logLine = logLine + (string.Format(fmt, args));

						// Write this in our log
						sw = File.AppendText(LogPath);
						sw.WriteLine(logLine);
						bSuccess = true;
						sw.Close();
					}
					catch (System.Exception)
					{
						if (sw != null)
						{
							sw.Close();
						}
					}
				}
			}
			finally
			{
				mutex.ReleaseMutex();
			}
			// False both for lines below the threshold and for failed writes.
			return bSuccess;
		}
	}
}

/*
 * Appends timestamped lines to one log file, by default in the temp folder, and rolls it over by
 * size. Each Log call takes a static mutex, moves an oversized file to a ".old" copy (replacing
 * any older copy), appends one line and closes the writer, swallowing any failure inside.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Threading;
 
 
namespace MakeLogFile 
{ 
	// Example: 
	// RollingTempLog.RollOverSize = 1024000; 
	// RollingTempLog.LogPath = System.IO.Path.GetTempPath() + "\\serverInfoView.log"; 
	// RollingTempLog.Log("Test of rollover"); 
	
	public class RollingTempLog 
  { 
    /// <summary>
    /// Serializes Log calls within this process so the size check, rollover move and append do not
    /// interleave.
    /// </summary>
    public static Mutex mutex = new Mutex();
		protected static int _rolloversize=1024000; 
		protected static string _logPath=null; 
		public RollingTempLog() {} 
		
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
		
		public static string LogPath 
		{ 
			get 
			{ 
				if (_logPath==null) 
				{ 
					// Computed lazily on first read, so setting LogPath before the first Log call
					// overrides it.
					_logPath = System.IO.Path.GetTempPath() + "\\serverInfoView.log"; 
				} 
				return _logPath; 
			} 
			set 
			{ 
			 
				_logPath = value; 
			} 
		} 
 
		private static bool ShouldLog()
		{
			try
			{
				RegistryKey rk =Registry.LocalMachine.OpenSubKey("Software\\CyviVia\\ManagementSuite");
				if (null != rk)
				{
					Convert.ToBoolean(rk.GetValue("DebugAMTConfig"));
				}
			}
			catch( Exception )
			{
			}
			return true;
		}
		
		public static void Log(string fmt, params object[] args) 
		{ 
 
			if (!ShouldLog())
			{
				return ;
			}

			mutex.WaitOne();
			StreamWriter writer = null;
			try
			{
				fmt = fmt.Replace("{", "(");
				fmt = fmt.Replace("}", ")");

				string prefix = DateTime.Now.ToString();
				if (prefix.Length > 0)
				{
					prefix = prefix + " : ";
				}

				string path = LogPath;
				// Example: with the default 1024000, a file of 1024001 bytes is rolled over before
				// writing; one of exactly 1024000 is not.
				if (File.Exists(path) && new FileInfo(path).Length > RollOverSize)
				{
					string oldPath = LogPath + ".old";
					if (File.Exists(oldPath))
					{
						File.Delete(oldPath);
					}
					File.Move(path, oldPath);
				}

				string line = prefix + string.Format(fmt, args);
				writer = File.AppendText(path);
				writer.WriteLine(line);
				writer.Close();
			}
			catch (Exception)
			{
				if (writer != null)
				{
					writer.Close();
				}
			}
			mutex.ReleaseMutex();
 
    } 
  } 
} 

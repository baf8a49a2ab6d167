/*
 * Scans bare-metal servers one at a time. For each server it builds a barescan command line, runs
 * barescan.exe from the install path and waits for it to finish. It then runs ldiscn32.exe from
 * the core's ldlogon share to merge the scan file, and deletes that file once the merge succeeds.
 * SetCoreInfo should be called before CreateScanFiles, because the core name feeds both command
 * lines. GetTemporaryFilePath gives BuildBarescanArgs and CreateScanFiles the same file path for a
 * given server name. A failure is logged and recorded, and the loop moves on to the next server.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace CyviVia.Provisioning.Business
{
	public class BareMetalServerScanner : IBareMetalServerScanner2, IBareMetalServerScanner
	{
		PRollingLog log;

		/// <summary>
		/// While this stays empty, BuildBarescanArgs leaves out the core= argument.
		/// </summary>
		string m_Corename;
		string m_Username;
		internal BareMetalServerScanner()
		{
			log = new PRollingLog("BareMetalServerScanner");
			m_Corename = "";
			m_Username = "";
		}

		private string GetTemporaryFilePath(string serverName)
		{
			// For serverName "web01" this gives %TEMP%\web01.scn; for "web01.corp",
			// ChangeExtension replaces ".corp", which also gives web01.scn.
			string rFile = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), serverName), "scn");
			return rFile;
		}

		public static BareMetalServerScanner getInstance()
		{
			// Each call returns a new instance with empty core and user values.
			return new BareMetalServerScanner();
		}

		public void SetCoreInfo(string corename, string username)
		{
			m_Corename = corename;
			m_Username = username;
		}

		//keeps a value in one command line argument
		private static string EscapeArgValue(string value)
		{
			// A null value becomes an empty argument.
			if(value == null)
				return string.Empty;
			// A value with no space, tab or double quote is returned unchanged.
			if(value.IndexOfAny(new char[] { ' ', '\t', '"' }) == -1)
				return value;
			// Embedded double quotes are removed before wrapping, so my "x" becomes "my x".
			return "\"" + value.Replace("\"", string.Empty) + "\"";
		}

		#region IBareMetalServerScanner Members

		public ScannerRet CreateScanFiles(List<BareMetalServer> serverList)
		{
			// This keeps the code of the last failing server, and a later success does not reset
			// it to Success.
			ScannerRet rRet = ScannerRet.Success;
			foreach(BareMetalServer server in serverList)
			{
				string barescanArgs;
				ScannerRet builtArgs = BuildBarescanArgs(server, out barescanArgs);
				
				if(builtArgs != ScannerRet.Success)
				{
					log.Log(PRollingLog.logLevel.ERROR, "Unable to build command line arguments for server {0}.  There were {1} arguments.  Error {2}", server.ServerName, server.ServerIdentifiers.Count, builtArgs.ToString());
					rRet = builtArgs;
				}
				else
				{
					//This will launch barescan and wait for the scan file it writes
					Process callout = LaunchBarescanWithArgs(Path.Combine(InstallInfo.InstallPath, "barescan.exe"), barescanArgs, false, false, false);
					// The wait makes sure the exit code can be read and barescan has finished
					// before the merge step reads its file.
					callout.WaitForExit();
					
					if(callout.ExitCode != 0)
					{
						log.Log(PRollingLog.logLevel.ERROR, "Unable to launch barescan for server {0}.", server.ServerName);
						rRet = ScannerRet.ScanFailed;
					}
					else
					{
						//this merges the created ScanFile with the existing scan.
						string ldiscn32Args = string.Format("/NTC={0} /S={0} /T=\"{1}\"", EscapeArgValue(m_Corename), this.GetTemporaryFilePath(server.ServerName));
						Process ldiscn32 = BareMetalServerScanner.LaunchLDIScn32(InstallInfo.CoreSharePath(string.Format(@"\\{0}\ldlogon\ldiscn32.exe", m_Corename)), ldiscn32Args);
						// LaunchLDIScn32 has already waited for exit, so ExitCode is available
						// here.
						if(ldiscn32.ExitCode != 0)
						{
							log.Log(PRollingLog.logLevel.ERROR, @"Unable to launch scanner for server {0}.", server.ServerName);
							rRet = ScannerRet.ScanFailed;
						}
						else
						{
							try
							{
								// The scan file is removed only after a successful merge; a failed
								// delete is logged but does not change the return value.
								File.Delete(this.GetTemporaryFilePath(server.ServerName));
							}
							catch(Exception ex)
							{
								log.Log(PRollingLog.logLevel.ERROR, "Unable to delete scanner file because {0}.", ex.Message);
							}
						}
					}
				}
			}

			return rRet;
		}

		#endregion

		public ScannerRet BuildBarescanArgs(BareMetalServer server, out string barescanArgs)
		{
			// The out value is set first, so the early returns hand back an empty string.
			barescanArgs = String.Empty;

			ScannerRet rRet = ScannerRet.Success;

			//ok, we know this may exit from a different location, but I figured I'd try to catch the ugly early and help the situation is someone calls me directly.
			if(server.ServerName == string.Empty)
				return ScannerRet.NameRequired;

			if(server.ServerIdentifiers.Count < 1)
				return ScannerRet.InsufficientArguments;

			StringBuilder sb = new StringBuilder();
			//dealing with the coreinfo

			
			if(m_Corename.Length > 0)
				sb.AppendFormat("core={0} ", EscapeArgValue(m_Corename));

			//device name
			sb.AppendFormat("name={0} ", EscapeArgValue(server.ServerName));
			


			//You know, we could pass identifiertype and value to see if the value returned is none, and not do this switch
			foreach(ServerIdentifier si in server.ServerIdentifiers)
			{
				// An unsupported type yields an empty switch name, which is logged as a warning.
				string identifierSwitch = ServerIdentifierFactory.GetShortTypeName(si.sit);
				
					if(identifierSwitch == string.Empty)
					{
						log.Log(PRollingLog.logLevel.WARNING, "Server {0} had an identifier of type {1} that is not supported by barescan", server.ServerName, si.sit.ToString());
					}

				// Each identifier is added as switch=value followed by a space.
				sb.AppendFormat("{0}={1} ", identifierSwitch, EscapeArgValue(si.sIdentifier));
			}
			

			// The out path comes last and is always quoted.
			sb.AppendFormat(" out=\"{0}\"", this.GetTemporaryFilePath(server.ServerName));

			barescanArgs = sb.ToString();
			// Removes any spaces left at the end by the "key=value " pattern.
			barescanArgs = barescanArgs.TrimEnd(" ".ToCharArray());

			return rRet;
		}

		/// <summary>
		/// Returns as soon as the process starts; the caller has to wait on it and check its exit
		/// code.
		/// </summary>
		public static Process LaunchBarescanWithArgs(string barescanPath, string args, bool bRedirectStdOut, bool bRedirectStdErr, bool bVisible)
		{
			ProcessStartInfo barescanFork = new ProcessStartInfo();
			barescanFork.FileName = barescanPath;
			barescanFork.Arguments = args;
			barescanFork.RedirectStandardOutput = bRedirectStdOut;
			barescanFork.RedirectStandardError = bRedirectStdErr;
			// Redirecting standard output or error needs UseShellExecute to be false.
			barescanFork.UseShellExecute = false;

			if(bVisible == false)
			{
				barescanFork.CreateNoWindow = true;
				barescanFork.WindowStyle = ProcessWindowStyle.Hidden;
			}
			return Process.Start(barescanFork);
		}

		public static Process LaunchLDIScn32(string ldlogonPath, string args)
		{
			ProcessStartInfo myProcess = new ProcessStartInfo();
			myProcess.FileName = ldlogonPath;
			myProcess.Arguments = args;

			myProcess.UseShellExecute = false;
			myProcess.CreateNoWindow = true;
			myProcess.WindowStyle = ProcessWindowStyle.Hidden;
			
			Process ldiscn32 = new Process();
			ldiscn32.StartInfo = myProcess;
			ldiscn32.Start();
			ldiscn32.WaitForExit();

			
			return ldiscn32;
		}
	}
}

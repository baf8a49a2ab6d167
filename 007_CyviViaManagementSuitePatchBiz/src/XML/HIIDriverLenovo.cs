/*
 * Imports driver packages for one HII driver source on top of HIIDriver. The driver list file name
 * comes from the last part of the source URL, and the subfolder and meta file names are fixed.
 * ExtractDriverCAB is the main path. It checks the downloaded self-extracting executable's
 * signature and certificate chain, then uses startProcess to run it silently into the destination
 * folder. When the destination path would make the command too long, it extracts into a temporary
 * folder with a short name first.
 */
using System;
using System.IO;
using CyviVia.ManagementSuite.Database;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	class HIIDriverLenovo : HIIDriver
	{
		public HIIDriverLenovo(string url) : base(url)
		{
			
		}

		protected override string DriverSubFolder
		{
			get {return "HIILenovo";}
		}
		
		protected override string DriverListFile
		{
			get
			{
				// Takes everything after the last '/', so a URL ending in 'a/b/list.xml' gives
				// 'list.xml'. A URL with no '/' gives LastIndexOf -1, so the whole string is
				// returned.
				return this.Url.Substring(this.Url.LastIndexOf("/") + 1);
			}
		}

		protected override string DriverListMetaFile
		{
			get {return "HIILenovoDriverList.meta";}
		}
		
		protected override bool ExtractDriverCAB (HIIDriverInfo hdi, string dest)
		{
			// call extraction utility to extract a cabinet file
			string extractionUtility = Path.Combine(this.LocalWriteablePath, hdi.FileName);

			// The executable is never run unless it passes the signature check; on failure the
			// method returns false without extracting.
			if (!VerifyAuthenticLenovoSignature(extractionUtility))
            {
				RollingLog.Log("Failed to verify the signature of the .exe file: {0}.", extractionUtility);
				return false;
			}
				
			// 145 chars in the dos command plus the path. if the path 
			// is greater than 255 characters, we extract it to a temporary
			// folder inside over destination, then we will move them when
			// the extraction process is done.
			if (dest.Length + 145 >= 255)
			{
				// With a 120-character dest, 120 + 145 = 265 reaches the limit. Extraction then
				// goes to a folder under DriverSubFolder named by the current time, such as
				// 't_14.05.09'.
				string temp_dest = DriverFolder + "\\" + DriverSubFolder + "\\t_" + DateTime.Now.ToString("HH.mm.ss");
				Directory.CreateDirectory(temp_dest);	
				// Directory.Move needs the target not to exist, so dest is removed first. Because
				// this overload of Delete is not recursive, dest must exist and be empty here.
				Directory.Delete(dest);	
				startProcess(extractionUtility, temp_dest);
				Directory.Move(temp_dest, dest);
				return true;
			}
			else
			{
				try
				{
					startProcess(extractionUtility, dest);
					return true;
				}
				catch (Exception e)
				{
					RollingLog.Log("Error extracting {0}\r\n: {1}", extractionUtility, e.ToString());
					return false;
				}
			}
		}
		
        /// <summary>
        /// Returns true only if three checks pass. HasValidFileSignature must accept the file. The
        /// signer certificate's chain must build, with online revocation checks on every element, a
        /// one-minute fetch timeout and expired validity ignored. The certificate's simple name
        /// must start with the vendor prefix, ignoring case. Any exception counts as failure.
        /// </summary>
        private bool VerifyAuthenticLenovoSignature(string filePath)
        {
			try
			{
				if (!HasValidFileSignature(filePath))
				{
					RollingLog.Log("File signature validation failed for {0}.", filePath);
					return false;
				}

				X509Certificate2 cert = new X509Certificate2(filePath);
				X509Chain chain = new X509Chain();
				chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
				chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
				chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;

				bool isValidChain = chain.Build(cert);
				if (!isValidChain)
				{
					RollingLog.Log("Certificate fail chain of trust validation for {0}.", filePath);
					return false;
				}

				string subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;
				if (!subject.StartsWith("Lenovo", StringComparison.InvariantCultureIgnoreCase))
				{
					RollingLog.Log("Invalid certificate issuer for {0}: {1}.", filePath, cert.Subject);
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				RollingLog.Log("Failed to verify the Authenticode signature: {0}", ex.ToString());
				return false;
			}
		}

        /// <summary>
        /// Blocks until the extractor exits, so the caller can move or use the extracted files
        /// right away. The location is quoted so that a path with spaces passes as one argument.
        /// </summary>
        protected void startProcess (string driverExe, string location)
		{
			Process p = new Process();
			p.StartInfo = new System.Diagnostics.ProcessStartInfo(driverExe, String.Format("/VERYSILENT /DIR=\"{0}\" /EXTRACT=\"YES\"", location));
			p.StartInfo.UseShellExecute = false;
			p.Start();
			p.WaitForExit();
		}
	}
}

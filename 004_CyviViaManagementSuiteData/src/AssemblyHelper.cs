/*
 * Gates assembly loading and object creation on rights looked up by an assembly's public key
 * token, and decides whether the running process may use the data layer at all. GetAssemblyRights
 * turns the token into hex, asks TrustedToken for its rights, falls back to the rights of the "*"
 * entry when a strong-name check fails, and caches the result per full assembly name until
 * DBCache's core name changes. The load and create wrappers call the framework method, then throw
 * UnauthorizedAssemblyException unless the CanLoad flag is set. AuthorizeRunningProcess checks
 * CanLoadOthers on the entry assembly and looks for strong-name exclusions in the registry,
 * closing DBCache before each refusal.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using RollingLog = CyviVia.ManagementSuite.Diagnostics.RollingLog;
using Microsoft.Runtime.Hosting;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// The loaders here check the assembly's signer rights after loading it, so an unauthorized
	/// assembly is already in the process when the exception is thrown. CreateInstanceFrom checks
	/// before any type is constructed.
	/// </summary>
	public class AssemblyHelper
	{
		/// <summary>
		/// Core name the cached rights were computed under; compared on every cache read.
		/// </summary>
		static string lastCoreName = null;
		/// <summary>
		/// Keyed by the full display name from GetName().ToString(), so two versions of one
		/// assembly get separate entries.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, TokenRights> _assemblyRightsCache = new System.Collections.Generic.Dictionary<string, TokenRights>();

		private static System.Collections.Generic.Dictionary<string, TokenRights> AssemblyRightsCache
		{
			get
			{
				// A change of core empties the cache, so rights cached under one core are never
				// returned under another.
				if (DBCache.db.CoreName != lastCoreName)
				{
					lastCoreName = DBCache.db.CoreName;
					_assemblyRightsCache.Clear();
				}

				return _assemblyRightsCache;
			}
		}

		public static void ClearCache()
		{
			// Both caches are emptied, so no rights or tokens from before this call are reused.
			AssemblyRightsCache.Clear();
			TrustedToken.TrustedTokens.Clear();
		}

		public static bool VerifyStrongName(string assemblyPath, bool force)
		{
			bool wasVerified = false;

			// force asks the runtime to check the signature even where it would otherwise skip it;
			// wasVerified tells whether a check actually ran and is only logged.
			bool verified = StrongNameHelpers.StrongNameSignatureVerificationEx(assemblyPath, force, out wasVerified);
			RollingLog.Log("Verify strong name for <{0}> returned {1}.  wasVerified: {2}{3}", assemblyPath, verified, wasVerified, force ? " (forced)" : "");
			return verified;
		}

		public static string ByteArrayToString(byte[] ba)
		{
			// BitConverter gives "0A-1B" for the bytes 0x0A, 0x1B; dropping the dashes yields
			// "0A1B", uppercase with two digits per byte.
			string hex = BitConverter.ToString(ba);
			return hex.Replace("-", "");
		}

		static public TokenRights GetAssemblyRights(Assembly a)
		{
			// A null assembly gets no rights and is neither cached nor logged.
			if ((Assembly)null == a)
			{
				return TokenRights.None;
			}

			TokenRights rights;
			// A cached result is returned without repeating the strong-name check.
			if (true == AssemblyRightsCache.TryGetValue(a.GetName().ToString(), out rights))
			{
				return rights;
			}

			byte [] publicKeyToken = a.GetName().GetPublicKeyToken();
			string assemblyToken = string.Format("{0}", ByteArrayToString(publicKeyToken));

			rights = TrustedToken.GetTokenRights(assemblyToken);
			// Only a token that grants something has its signature checked; if that fails the
			// assembly gets what the "*" entry grants instead of its own token's rights.
			if (TokenRights.None != rights && false == VerifyStrongName(a.Location, false))
			{
				RollingLog.Log("Warning: Strong name signature verification failed for <{0}>", a.GetName().ToString());
				rights = TrustedToken.GetTokenRights("*");
			}

			if (TokenRights.None == rights)
			{
				RollingLog.Log("TokenRights.GetAssemblyRights for <{0}> returning: {1}", a.Location, rights);
			}

			// None is cached too, so a refused assembly is not looked up again until the cache is
			// cleared.
			AssemblyRightsCache[a.GetName().ToString()] = rights;
			return rights;
			
		}

		static public bool CanLoadAssembly(Assembly a)
		{
			// True when the CanLoad bit is set, whatever other flags the rights carry.
			return (TokenRights.None != (GetAssemblyRights(a) & TokenRights.CanLoad));
		}

		static public bool AssemblyCanLoadOthers(Assembly a)
		{
			return (TokenRights.None != (GetAssemblyRights(a) & TokenRights.CanLoadOthers));
		}

		public static Assembly LoadFrom(string path)
		{
			// The path is checked before loading, so a file outside the setup folder is never
			// loaded by this method.
			if (false == IsValidPath(path))
			{
				throw new UnauthorizedAssemblyException(string.Format("Blocking attempted 'LoadFrom' of unauthorized path: <{0}>", path));
			}

			Assembly a = Assembly.LoadFrom(path);
			if (false == CanLoadAssembly(a))
			{
				throw new UnauthorizedAssemblyException(string.Format("Blocking attempted 'LoadFrom' of unauthorized assembly: <{0}>", a.Location));
			}

			return a;
		}

		private static bool IsValidPath(string path)
		{
			// Both paths are normalized before the prefix match, which stays case-sensitive, and the
			// setup folder must be matched as a whole folder.
			string fullPath = System.IO.Path.GetFullPath(path);
			string setupPath = System.IO.Path.GetFullPath(Utility.SetupPath);
			// The trailing separator stops a sibling folder from matching: with a setup path of
			// C:\App, the prefix becomes C:\App\, so C:\AppData\x.dll fails.
			if (false == setupPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
			{
				setupPath += System.IO.Path.DirectorySeparatorChar;
			}
			return fullPath.StartsWith(setupPath);
		}

		public static ObjectHandle CreateInstanceFrom(string path, string typeName)
		{
			// The path is resolved once and passed to both calls so they refer to the same file.
			string fullPath = System.IO.Path.GetFullPath(path);
			// The path and the assembly's rights are checked before any type is constructed.
			LoadFrom(fullPath);
			ObjectHandle obj = Activator.CreateInstanceFrom(fullPath, typeName);
			// A null handle is passed back without any rights check.
			if (null == obj)
			{
				return obj;
			}

			// The unwrapped type's assembly is checked again, as the type may live in another assembly.
			Assembly a = obj.Unwrap().GetType().Assembly;
			if (false == CanLoadAssembly(a))
			{
				throw new UnauthorizedAssemblyException(string.Format("Blocking attempted 'CreateInstance' with unauthorized assembly: <{0}>, type <{1}>", a.Location, typeName));
			}

			return obj;
		}

		public static Assembly Load(string path)
		{
			// Assembly.Load takes an assembly display name, not a file path, so no setup-folder
			// check applies here; only the rights of the loaded assembly decide.
			Assembly a = Assembly.Load(path);
			if (false == CanLoadAssembly(a))
			{
				throw new UnauthorizedAssemblyException(string.Format("Blocking attempted 'Load' of unauthorized assembly: <{0}>", a.Location));
			}

			return a;
		}

		public static Assembly LoadFile(string path)
		{
			// No setup-folder check here either; the rights check follows the load.
			Assembly a = Assembly.LoadFile(path);
			if (false == CanLoadAssembly(a))
			{
				throw new UnauthorizedAssemblyException(string.Format("Blocking attempted 'LoadFile' of unauthorized assembly: <{0}>", a.Location));
			}

			return a;
		}

		public static ObjectHandle CreateInstance(string assemblyName, string typeName)
		{
			// Resolved by assembly name with no path check; the rights test uses the assembly of
			// the object actually created.
			ObjectHandle obj = Activator.CreateInstance(assemblyName, typeName);
			if (null == obj)
			{
				return obj;
			}

			Assembly a = obj.Unwrap().GetType().Assembly;
			if (false == CanLoadAssembly(a))
			{
				throw new UnauthorizedAssemblyException(string.Format("Blocking attempted 'CreateInstance' with unauthorized assembly: <{0}>, type <{1}>", a.Location, typeName));
			}

			return obj;
		}

		/*
			Open the subkey Software\Microsoft\StrongName\Verification. 
			Each subkey corresponds to a public key whose strong name verification is skipped by the CLR.
		*/
		public static bool StrongNameVerificationExclusionsExist()
		{
			string verificationSubKeyName = @"SOFTWARE\Microsoft\StrongName\Verification";
			try
			{
				// The key is opened read-only; a missing key means no exclusions.
				using (RegistryKey verificationSubKey = Registry.LocalMachine.OpenSubKey(verificationSubKeyName))
				{
					if (verificationSubKey == null)
					{
						return false;
					}
					// if any sub keys exist, verification has been excluded via registry
					if (verificationSubKey.GetSubKeyNames().Length != 0)
					{
						RollingLog.Log("Strong name verification exclusion entries were found.  Considering exclusion mode active.");
						return true;
					}
				}
				return false;
			}
			catch (SecurityException se)
			{
				// if we cannot access registry, tampering has been done
				RollingLog.Log("Error: Failed to access '{0}'.  {1}.  Assuming strong name verification has been tampered with.", verificationSubKeyName, se.Message);
				return true;
			}
		}

		public static void AuthorizeRunningProcess()
		{
			// Core machines skip every check below.
			if (DBCache.db.IsCore)
			{
				return;
			}

			TokenRights cannonRights = TrustedToken.GetTokenRights("*");
			// When the "*" entry grants CanLoadOthers, any process passes and the entry-assembly
			// and registry checks are skipped.
			if ((cannonRights & TokenRights.CanLoadOthers) == TokenRights.CanLoadOthers)
			{
				return;
			}

			// GetEntryAssembly is null when the process was started from unmanaged code, which is
			// refused.
			Assembly runningProcess = Assembly.GetEntryAssembly();
			if ((Assembly)null == runningProcess)
			{
				DBCache.Close();
				throw new UnauthorizedProcessException("Native application is running in a non-core setting.  Blocking access");
			}

			if (false == AssemblyCanLoadOthers(runningProcess))
			{
				DBCache.Close();
				throw new UnauthorizedProcessException(string.Format("Current running process <{0}> is not authorized.  Blocking access.", runningProcess.Location));
			}

			// Even an authorized entry assembly is refused while exclusions exist, since they let
			// the runtime skip the signature checks that GetAssemblyRights relies on.
			if (true == StrongNameVerificationExclusionsExist())
			{
				DBCache.Close();
				throw new UnauthorizedProcessException(CyviVia.ManagementSuite.Data.DataStrings.StrongNameRegContainsExclusions);
			}
		}
	}
	
	/// <summary>
	/// Thrown by the load and create wrappers when a path or an assembly's rights are refused.
	/// </summary>
	public class UnauthorizedAssemblyException : ApplicationException
	{
		public UnauthorizedAssemblyException() : base()
		{
		}

		public UnauthorizedAssemblyException(string message) : base(message)
		{
		}

	}

	/// <summary>
	/// Thrown by AuthorizeRunningProcess, after DBCache has been closed.
	/// </summary>
	public class UnauthorizedProcessException : ApplicationException
	{
		public UnauthorizedProcessException() : base()
		{
		}

		public UnauthorizedProcessException(string message) : base(message)
		{
		}
	}
}

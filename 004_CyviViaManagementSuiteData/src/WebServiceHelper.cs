/*
 * Wraps single calls to SOAP web services hosted on a core server, each as a static method that
 * builds an HTTPS endpoint URL from the core name, configures a generated proxy or a
 * WebServiceInvoker, makes one request and returns its result. Each method that contacts the core
 * adds CoreCertCheck to the process-wide ServicePointManager.ServerCertificateValidationCallback
 * before the request and removes it again in a finally block. Failures are logged through
 * RollingLog and turned into a fallback value (null, empty string, false, -1, 0 or a PkgFileList
 * with null members) rather than thrown, except in GetSingleSignOnSettings, which catches only
 * three exception types. The service desk methods chain: GetSpecificUrl picks a web method name,
 * GetServiceDeskUrl asks the core for that template URL, and LaunchServiceDeskUrl fills in the
 * selected machine or user and opens it.
 */
using System;
using CyviVia.ManagementSuite.Data.Core_Anonymous;
using CyviVia.ManagementSuite.Data.Core_Request;
using System.Web.Services.Protocols;
using CyviVia.ManagementSuite.Data.CoreSettings;
using CyviVia.ManagementSuite.Data.AgentConfig;
using CyviVia.ManagementSuite.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// Holds no instance state; the only state its static methods share is the global certificate
	/// validation callback they attach and detach around each request.
	/// </summary>
	public class WebServiceHelper
	{
		public enum ServiceDeskType { Change, Incident, Problem, Request}
		public enum FilterType { Computer, User }
		/// <summary>
		/// Proxy timeout in milliseconds: 180000 ms is 180 seconds. Every proxy here uses it except
		/// CreateAdvanceAgent, which sets a longer value of its own.
		/// </summary>
		private const int TimeoutMS = 180000;

        /// <summary>
        /// Asks the secure core request service for the Wake on LAN port, passing the core name
        /// both in the URL and as the call argument. Credentials are passed as given, with no
        /// fallback to default credentials when null, unlike the Pkg methods. Returns null when any
        /// step throws.
        /// </summary>
        public static string GetWakeOnLanPort(string coreName, System.Net.NetworkCredential cred)
        {
            string port = null;
            try
            {
                // The validator is attached before the proxy exists; the finally below detaches it
                // whether or not the call throws.
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                string url = string.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest remoteSchedSvc = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    remoteSchedSvc.Timeout = TimeoutMS; // 3 minute timeout
                    remoteSchedSvc.Url = url;
                    remoteSchedSvc.Credentials = cred;
                    port = remoteSchedSvc.GetWakeOnLanPort(coreName);
                }
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
            catch (Exception ex)
            {
                RollingLog.Log("GetWakeOnLanPort: exception - {0}", ex.Message);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }

            return port;
        }
		/// <summary>
		/// Same pattern as GetWakeOnLanPort, returning the main path reported by the core for
		/// coreName, or null if the request or URL construction throws.
		/// </summary>
		public static string GetLDMainPath(string coreName, System.Net.NetworkCredential cred)
		{
			string mainPath = null;
			try
			{
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                string url = string.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
				using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest remoteSchedSvc = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
				{
					remoteSchedSvc.Timeout = TimeoutMS; // 3 minute timeout
					remoteSchedSvc.Url = url;
					remoteSchedSvc.Credentials = cred;
					mainPath = remoteSchedSvc.GetLDMainPath(coreName);
				}
			}
			catch (Exception ex)
			{
				RollingLog.Log("GetLDMainPath: exception - {0}", ex.Message);
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }

            return mainPath;
		}

        /// <summary>
        /// Accepts a server certificate only when the policy errors are None, so a name mismatch,
        /// an untrusted chain or a missing certificate makes the HTTPS handshake fail, and the
        /// caller's catch logs it and returns its fallback value.
        /// </summary>
        private static bool CoreCertCheck(System.Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }

        /// <summary>
        /// Lists the directories and files the core reports under dir that match filter. On failure
        /// the returned PkgFileList has both Directories and Files set to null, so callers must
        /// check for null rather than expect empty collections.
        /// </summary>
        public static PkgFileList PkgCloudFileList(string coreName, System.Net.ICredentials cred, string dir, string filter)
        {
            string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            try
            {
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest c = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    c.Timeout = TimeoutMS;
                    c.Url = url;

                    c.Credentials = cred;
                    // With no credentials supplied, the proxy is switched to the process's default
                    // credentials so the request can still authenticate as the current identity.
                    if (cred == null)
                        c.UseDefaultCredentials = true;

                    // Attached after the proxy is configured but still inside the try, so the
                    // finally detaches it even if the call below throws.
                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                   
                    CyviVia.ManagementSuite.Data.Core_Request.PkgFileList cloudFiles = c.PkgCloudFileList(dir, filter);

                    // Returning inside the using disposes the proxy first, then the finally
                    // removes the validator.
                    return cloudFiles;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("PkgCloudFileList: exception - {0}", ex.Message);
                return new PkgFileList { Directories = null, Files = null };
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
        }

        /// <summary>
        /// Asks the core whether the file at path exists. A failed request also yields false, so
        /// callers cannot tell "missing" from "unreachable".
        /// </summary>
        public static bool PkgCloudFileExists(string coreName, System.Net.ICredentials cred, string path)
        {
            string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            try
            {
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest c = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    c.Timeout = TimeoutMS;
                    c.Url = url;
                    c.Credentials = cred;
                    if (cred == null)
                        c.UseDefaultCredentials = true;

                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                    
                    return c.PkgCloudFileExists(path);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("PkgCloudFileExists: exception - {0}", ex.Message);
                return false;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
        }

        /// <summary>
        /// Forwards path, dt and protocol unchanged to the core and returns the download URL it
        /// builds. Returns an empty string on failure, which callers can test with
        /// string.IsNullOrEmpty.
        /// </summary>
        public static string PkgCloudDownloadUrl(string coreName, System.Net.ICredentials cred, string path, DateTime dt, int protocol)
        {
            string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            try
            {
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest c = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    c.Timeout = TimeoutMS;
                    c.Url = url;
                    c.Credentials = cred;
                    if (cred == null)
                        c.UseDefaultCredentials = true;

                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                    
                    return c.PkgCloudDownloadUrl(path, dt, protocol);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("PkgCloudDownloadUrl: exception - {0}", ex.Message);
                return string.Empty;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
        }


        /// <summary>
        /// Returns the protocol value the core reports for path, or -1 when the request fails.
        /// </summary>
        public static int PkgAZBlobProtocol(string coreName, System.Net.ICredentials cred, string path)
        {
            string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            try
            {
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest c = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    c.Timeout = TimeoutMS;
                    c.Url = url;
                    c.Credentials = cred;
                    if (cred == null)
                        c.UseDefaultCredentials = true;

                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;

                    return c.PkgAZBlobProtocol(path);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("PkgAZBlobProtocol: exception - {0}", ex.Message);
                return -1;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
        }

        /// <summary>
        /// Passes pkgId to the core and returns its boolean answer; false also stands for a failed
        /// request.
        /// </summary>
        public static bool PkgCloudGetGUID(string coreName, System.Net.ICredentials cred, int pkgId)
        {
            string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            try
            {
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest c = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    c.Timeout = TimeoutMS;
                    c.Url = url;
                    c.Credentials = cred;
                    if (cred == null)
                        c.UseDefaultCredentials = true;

                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                    
                    return c.PkgCloudGetGUID(pkgId);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("PkgCloudGetGUID: exception - {0}", ex.Message);
                return false;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
        }

        /// <summary>
        /// Forwards path and destPath to the core's download method and returns its result; false
        /// when the request throws.
        /// </summary>
        public static bool PkgDownloadFileToLocal(string coreName, System.Net.ICredentials cred, string path, string destPath)
        {
            string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
            try
            {
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest c = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    c.Timeout = TimeoutMS;
                    c.Url = url;
                    c.Credentials = cred;
                    if (cred == null)
                        c.UseDefaultCredentials = true;

                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                    
                    return c.PkgDownloadFileToLocal(path, destPath);
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("PkgDownloadFileToLocal: exception - {0}", ex.Message);
                return false;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
        }





		/// <summary>
		/// Same pattern as GetLDMainPath for the printer designator of coreName; null on failure.
		/// </summary>
		public static string GetPrinterDesignator(string coreName, System.Net.NetworkCredential cred)
		{
			string designator = null;
			try
			{
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                string url = string.Format("https://{0}/cyvivia/managementsuite/core/core.secure/corerequest.asmx", coreName);
                using (CyviVia.ManagementSuite.Data.Core_Request.CoreRequest remoteSchedSvc = new CyviVia.ManagementSuite.Data.Core_Request.CoreRequest())
                {
                    remoteSchedSvc.Timeout = TimeoutMS; // 3 minute timeout
                    remoteSchedSvc.Url = url;
                    remoteSchedSvc.Credentials = cred;
                    designator = remoteSchedSvc.GetPrinterDesignator(coreName);
                }
			}
			catch (Exception ex)
			{
				RollingLog.Log("GetPrinterDesignator: exception - {0}", ex.Message);
                // This early return still runs the finally, so the validator is removed on the
                // error path too.
                return designator;
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }

            return designator;
		}

		/// <summary>
		/// Calls the anonymous service desk endpoint, so no credentials are set. specificUrl is a
		/// web method name such as those produced by GetSpecificUrl. Returns an empty string on
		/// failure and logs the whole exception, not only its message.
		/// </summary>
		public static string GetServiceDeskUrl(string specificUrl, string coreName)
		{
			string sdUrl = "";

			try
			{
				string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.anonymous/ServiceDesk.asmx", coreName);
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                using (CyviVia.ManagementSuite.Data.Core_Anonymous.ServiceDesk wsSD = new CyviVia.ManagementSuite.Data.Core_Anonymous.ServiceDesk())
				{
					wsSD.Timeout = TimeoutMS;
					wsSD.Url = url;
					sdUrl = wsSD.GetServiceDeskUrl(specificUrl);
				}
			}
			catch(Exception ex)
			{
				RollingLog.Log("GetServiceDeskUrl error: {0}", ex);
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }

            return sdUrl;
		}

		/// <summary>
		/// Reports whether the core's service desk is enabled. A failed request returns false, so
		/// an unreachable core reads the same as a disabled service desk.
		/// </summary>
		public static bool IsServiceDeskEnabled(string coreName)
		{
			bool bUri = false;
			try
			{
				string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.anonymous/ServiceDesk.asmx", coreName);
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                using (CyviVia.ManagementSuite.Data.Core_Anonymous.ServiceDesk wsSD = new CyviVia.ManagementSuite.Data.Core_Anonymous.ServiceDesk())
				{
					wsSD.Timeout = TimeoutMS;
					wsSD.Url = url;
					bUri = wsSD.IsEnabled();
				}
			}
			catch(Exception ex)
			{
				RollingLog.Log("IsServiceDeskEnabled error: {0}", ex);
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }

            return bUri;
		}

		/// <summary>
		/// The proxy is created outside the try, so constructor exceptions reach the caller.
		/// Inside, only SoapException, WebException and UriFormatException are caught, leaving
		/// ssoSetting at 0, and only WebException is logged; any other exception propagates after
		/// the finally detaches the validator.
		/// </summary>
		public static int GetSingleSignOnSettings(string coreName)
		{
			int ssoSetting = 0;
			using (CoreSettings.CoreSettings CR = new CoreSettings.CoreSettings())
			{
				try
				{
                    ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                    CR.Timeout = TimeoutMS;
					CR.Url = String.Format("https://{0}/cyvivia/managementsuite/core/core.anonymous/coresettings.asmx", coreName);
					ssoSetting = CR.GetSingleSignOnSetting();
                }
				catch(SoapException )
				{
					//Nothing to do here, just trap exception
				}
				catch(System.Net.WebException ex)
				{
					RollingLog.Log("GetSingleSignOnSettings error: {0}", ex.Message);
				}
				catch(System.UriFormatException )
				{
					// if Url is invalid, then DIM one doesn't really care,
					// just trap exceptions
				}
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
                }
            }

            return ssoSetting;
		}

		/// <summary>
		/// Given the type of service desk and the type of filter used (machinename vs. username)
		/// return the appropriate LDCore web GetSpecificUrl function name
		/// </summary>
		public static string GetSpecificUrl(ServiceDeskType sdType, FilterType type)
		{
			// Stays empty when sdType is none of the four members, for example an out-of-range
			// integer cast to ServiceDeskType.
			string specificUrl = "";
			
			// Any FilterType other than Computer selects the UserName variant. Example: Problem
			// with Computer gives "ProblemManagementUrlFilterByMachineName"; Incident with User
			// gives "IncidentManagementUrlFilterByUserName".
			if(sdType == WebServiceHelper.ServiceDeskType.Change)
			{
				specificUrl = (type == FilterType.Computer) ? "ChangeManagementUrlFilterByMachineName" : "ChangeManagementUrlFilterByUserName";
			}
			else if(sdType == WebServiceHelper.ServiceDeskType.Incident)
			{
				specificUrl = (type == FilterType.Computer) ? "IncidentManagementUrlFilterByMachineName" : "IncidentManagementUrlFilterByUserName";
			}
			else if(sdType == WebServiceHelper.ServiceDeskType.Problem)
			{
				specificUrl = (type == FilterType.Computer) ? "ProblemManagementUrlFilterByMachineName" : "ProblemManagementUrlFilterByUserName";
			}
			else if(sdType == WebServiceHelper.ServiceDeskType.Request)
			{
				specificUrl = (type == FilterType.Computer) ? "RequestManagementUrlFilterByMachineName" : "RequestManagementUrlFilterByUserName";
			}

			return specificUrl;
		}

		/// <summary>
		/// Launch the service desk component
		/// </summary>
        public static bool LaunchServiceDeskUrl(ServiceDeskType sdType, string coreName, string selectedItem, FilterType ft)
        {
			// Returns true whenever no exception occurs, even if nothing was launched; false only
			// when a step throws, such as a null template from the core making Replace throw, or
			// Process.Start failing.
			try
			{
				// get filter specific web method
				string specificUrl = GetSpecificUrl(sdType, ft);
				// get the template url from core for the specific component with filter
				string url = GetServiceDeskUrl(specificUrl, coreName);
	
				// application should now have the actual URL to launch
				string formatUrl;
				// Only the placeholder matching the filter is substituted. Example: a template
				// ending "?m={machinename}" with selectedItem "PC01" becomes "?m=PC01"; a
				// "{username}" placeholder in that template would be left as is.
				if(ft == FilterType.Computer)
				{
					formatUrl = url.Replace("{machinename}", selectedItem);
				}
				else
				{
					formatUrl = url.Replace("{username}", selectedItem);
				}

                // Logs the fully substituted URL, including the selected machine or user name.
                RollingLog.Log("\nLaunch formatUrl = " + formatUrl + "\n");

				// When GetServiceDeskUrl failed it returned an empty string, Replace keeps it
				// empty, and this check skips the launch.
				if (!string.IsNullOrEmpty(formatUrl))
				{
					// Passing a URL to Process.Start hands it to the shell, which opens it with
					// the handler registered for its scheme.
					System.Diagnostics.Process.Start(formatUrl);
				}

                return true;
			}
			catch(Exception ex)
			{
				RollingLog.Log("LaunchServiceDeskUrl error: {0}", ex.Message);
                return false;
			}
		}

		/// <summary>
		/// Create client install vulnerabilities
		/// </summary>
		public static bool CreateClientInstallVulnerabilties(string coreName, string agentconfig)
		{
			// Uses a different service path on the core and calls it by name through
			// WebServiceInvoker: service "VulCore", method "CreateClientInstallVulnerabilities",
			// with agentconfig as the only argument. No timeout or credentials are set here. Logs
			// the full exception text on failure and returns false, the same value a false reply
			// from the service gives.
			bool result = false;
			try
			{
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                string url = String.Format("https://{0}/wsvulnerabilitycore/vulcore.asmx", coreName);
				WebServiceInvoker wsi = new WebServiceInvoker(new Uri(url));
				bool ret = wsi.InvokeMethod<bool>("VulCore", "CreateClientInstallVulnerabilities", new object[]{agentconfig});
				result = ret;
			}
			catch(Exception ex)
			{
				RollingLog.Log(ex.ToString());
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
			return result;
		}

		/// <summary>
		/// Remove client install vulnerabilities
		/// </summary>
		public static bool RemoveClientInstallVulnerabilties(string coreName, string agentconfig)
		{
			// Mirror of CreateClientInstallVulnerabilties that calls
			// "RemoveClientInstallVulnerabilities"; on failure it logs only the exception message
			// and returns false.
			bool result = false;
			try
			{
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                string url = String.Format("https://{0}/wsvulnerabilitycore/vulcore.asmx", coreName);
				WebServiceInvoker wsi = new WebServiceInvoker(new Uri(url));
				bool ret = wsi.InvokeMethod<bool>("VulCore", "RemoveClientInstallVulnerabilities", new object[]{agentconfig});
				result = ret;
			}
			catch(Exception ex)
			{
				RollingLog.Log("RemoveClientInstallVulnerabilties error: {0}", ex.Message);
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }
            return result;
		}

		/// <summary>
		/// Calls the secure AgentConfig service, forwarding the agent name, UNC or HTTP path,
		/// peer-only flag and LAN and WAN bandwidth limits unchanged. Returns false on failure.
		/// </summary>
		public static bool CreateAdvanceAgent(string coreName, string advanceAgentName, string uncOrHttpPath, bool peerDownLoadOnly, int allowedBandwidthLAN, int allowedBandwidthWAN, System.Net.NetworkCredential cred)
		{
			bool bResult = false;
			try
			{
                ServicePointManager.ServerCertificateValidationCallback += CoreCertCheck;
                string url = String.Format("https://{0}/cyvivia/managementsuite/core/core.secure/AgentConfig.asmx?op=CreateAdvanceAgent", coreName);
                using (AgentConfig.AgentConfig ac = new AgentConfig.AgentConfig())
				{
					// 1080000 ms is 18 minutes, six times TimeoutMS, allowing this call far longer
					// than the other requests.
					ac.Timeout = 1080000;
					ac.Url = url;
					ac.Credentials = cred;
					bResult = ac.CreateAdvanceAgent(advanceAgentName, uncOrHttpPath, peerDownLoadOnly, allowedBandwidthLAN, allowedBandwidthWAN);
				}
			}
			catch(Exception ex)
			{
				RollingLog.Log("CreateAdvanceAgent error: {0}", ex.Message);
			}
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= CoreCertCheck;
            }

            return bResult;
		}
	}
}

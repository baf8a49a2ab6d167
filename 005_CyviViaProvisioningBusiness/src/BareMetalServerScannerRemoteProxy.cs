using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace CyviVia.Provisioning.Business
{
	public class BareMetalServerScannerRemoteProxy : IBareMetalServerScanner
	{
		PRollingLog log;
		string _corename;
		string _username;
		string _password;

		public static BareMetalServerScannerRemoteProxy getInstance(string coreName, string userName, string password)
		{
			return new BareMetalServerScannerRemoteProxy(coreName, userName, password);
		}

		private BareMetalServerScannerRemoteProxy(string coreName, string userName, string password)
		{
			log = new PRollingLog("BareMetalServerScannerRemoteProxy");
			_corename = coreName;
			_username = userName;
			_password = password;
		}
		#region IBareMetalServerScanner Members

		/// <summary>
		/// An empty list makes no calls and returns Success.
		/// </summary>
		public ScannerRet CreateScanFiles(List<BareMetalServer> serverList)
		{
			ScannerRet rErr = ScannerRet.Success;
			foreach(BareMetalServer server in serverList)
			{
				ScannerRet ret = CallWebService(server);
				if(ret != ScannerRet.Success)
					rErr = ret;
			}

			return rErr;
		}

		#endregion

		private ScannerRet CallWebService(BareMetalServer server)
		{
			// ServerCertificateValidationCallback is process-wide, so setting it here affects
			// every HTTPS request in the application domain.
			System.Net.ServicePointManager.ServerCertificateValidationCallback = new
				RemoteCertificateValidationCallback(CertificatePolicyAllowCBA8CertificatesEx.ValidateServerCertificate);

			//ok, we know this may exit from a different location, but I figured I'd try to catch the ugly early and help the situation is someone calls me directly.
			if(server.ServerName == null || server.ServerName.Length == 0)
				return ScannerRet.NameRequired;

			if(server.ServerIdentifiers.Count < 1)
				return ScannerRet.InsufficientArguments;
			try
			{
				//if I don't split domain from username the web service gets really confused about the auth
				string tempUsername = String.Empty;
				string tempDomain = string.Empty;
				if(_username.IndexOf(@"\") != -1)
				{
					string[] username = _username.Split(new Char[] { '\\' });
					if(username.Length >= 2)
					{
						tempDomain = username[0];
						tempUsername = username[1];
					}
				}
				else
					tempUsername = _username;


				ICredentials cr = new NetworkCredential(tempUsername, _password, tempDomain);
				
				Provisioning.Secure.ProvisioningSecure ps = new Provisioning.Secure.ProvisioningSecure();
				ps.Credentials = cr;
				
				Provisioning.Secure.ServerIdentifier[] siList = new Provisioning.Secure.ServerIdentifier[server.ServerIdentifiers.Count];
				for(int i = 0; i < server.ServerIdentifiers.Count; i++)
				{
					siList[i] = new CyviVia.Provisioning.Business.Provisioning.Secure.ServerIdentifier();
					// The cast keeps the numeric enum value, so both ServerIdentifierType enums
					// must use the same numbering.
					siList[i].sit = (Provisioning.Secure.ServerIdentifierType)server.ServerIdentifiers[i].sit;
					siList[i].sIdentifier = server.ServerIdentifiers[i].sIdentifier;
				}

				// The core name becomes the host part of the fixed service path.
				string tst_url = string.Format("https://{0}/cyvivia/managementsuite/core/provisioning.secure/provisioningsecure.asmx", _corename);

				ps.Url = tst_url;
				ps.PreAuthenticate = true;
				ps.AddBareMetalServer(server.ServerName, siList);
			}
			catch(Exception)
			{
				return ScannerRet.WebServiceCallFailed;
			}
			
			return ScannerRet.Success;
		}
	}
}

/*
 * Accepts a server certificate only when the platform reports no SSL policy errors, so name, chain
 * and availability problems all reject it.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace CyviVia.Provisioning.Business
{
	public static class CertificatePolicyAllowCBA8CertificatesEx
	{
		public static bool ValidateServerCertificate(
			  object sender,
			  X509Certificate certificate,
			  X509Chain chain,
			  SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}

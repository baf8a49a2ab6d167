using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Only a problem code of zero is accepted. Every nonzero code returns false, and codes not
	/// listed here are also written to the trace.
	/// </summary>
	public class CertificatePolicyAllowCBA8Certificates : ICertificatePolicy
	{
		public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest request, int problem) 
		{
			if (problem == 0) 
			{
				// The cert was fine.  Cool.
				return true;
			}

			// These errors are rejected as well

			// -2146762481 = CERT_E_CN_NO_MATCH (subject name mismatch)
			if (-2146762481 == problem)
				return false;
			// -2146762478 = CERT_E_UNTRUSTEDCA
			if (-2146762478 == problem)
				return false;
			// -2146762487 = CERT_E_UNTRUSTEDROOT
			if (-2146762487 == problem)
				return false;
			// -2146762495 = "CERT_E_EXPIRED", ("A required certificate is not within its validity period when verifying against the current system clock or the timestamp in the signed file.")
			if (-2146762495 == problem)
				return false;

			
			// These are the errors we couldn't accept.
			Trace.WriteLine("rejecting certificate, problem : " + problem.ToString());
			return false;
		}
	}
}

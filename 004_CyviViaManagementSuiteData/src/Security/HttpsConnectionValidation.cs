/*
 * Tests whether an HTTPS endpoint's server certificate passes validation, and can add, show or
 * remove that certificate in the TrustedPeople store of CertStore. TestHttpsConnection sends an
 * empty POST with ValidateServerCertificate as the callback, captures the presented certificate
 * and records its thumbprint. Thumbprint is the shared state that ShowCertificate, IsTrusted() and
 * RemoveTrust rely on afterwards, so one of the testing calls has to run first. The callback
 * accepts chain errors only for self-signed certificates found in a local store.
 */
using CyviVia.ManagementSuite.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;

namespace CyviVia.ManagementSuite.Data.Security
{
    public class HttpsConnectionValidation
    {
        private readonly string _url;
        public string Thumbprint { get; set; }
        /// <summary>
        /// Static, so every instance and connection shares it and each validation overwrites it.
        /// </summary>
        public static SslPolicyErrors CertificatePolicyErrors { get; set; }

        public bool CheckCertStore { get; set; }
        /// <summary>
        /// Store location used for adding, showing and removing certificates; it does not affect
        /// where ValidateServerCertificate looks.
        /// </summary>
        public StoreLocation CertStore { get; set; } = StoreLocation.CurrentUser;

        public HttpsConnectionValidation() : this(string.Empty)
        {
        }

        public HttpsConnectionValidation(string url)
        {
            _url = url;
        }

        /// <summary>
        /// Traces: no errors gives true; a missing certificate or a name mismatch gives false.
        /// Chain errors alone give true only for a self-signed certificate present in TrustedPeople
        /// or My under LocalMachine or CurrentUser.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Remember the policy errors for later inspection
            HttpsConnectionValidation.CertificatePolicyErrors = sslPolicyErrors;

            // If no certificate is available, fail
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0 ||
                (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                RollingLog.Log(string.Format("HttpsConnectionValidation.ValidateServerCertificate: Certificate validation failed, SSL Policy Error was: [{0}]", sslPolicyErrors));
                return false;
            }

            // The only other way the certificate cannot be trusted is if it is a self-signed certificate
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                // return false if not in the trusted store(s), true if in either store
                return (certificate.IsSelfSigned() && CertificateIsInLocalStore(certificate, StoreLocation.LocalMachine, StoreLocation.CurrentUser));
            }

            // We have to have no policy errors to be considered secure
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Searches TrustedPeople in every given location first, and falls back to My only when
        /// none of them has it.
        /// </summary>
        private static bool CertificateIsInLocalStore(X509Certificate certificate, params StoreLocation[] locations)
        {
            var checkCert = locations.Any(loc => certificate.IsInStore(StoreName.TrustedPeople, loc));
            if(!checkCert)
                checkCert = locations.Any(loc => certificate.IsInStore(StoreName.My, loc));
            
            return checkCert;
        }

        /// <summary>
        /// _url must parse as an absolute URI, otherwise the Uri constructor throws before any
        /// request is made. The certificate and the static policy errors are reset first, so values
        /// left from an earlier test are not reported.
        /// </summary>
        public bool TestHttpsConnection(bool bAddCert, out X509Certificate2 certificate)
        {
            var values = new byte[0];
            bool bResult = false;
            var now = DateTime.Now;

            Uri uri = new Uri(_url);

            certificate = null;
            CertificatePolicyErrors = SslPolicyErrors.None;

            // Is url https
            if ("https" != uri.Scheme.ToLower())
            {
                RollingLog.Log("HttpsConnectionValidation.TestHttpsConnection: Failed to test url, url " + _url + " is not https.");
                return false;
            }

            // Every exception is logged and rethrown, so callers see network failures rather than
            // a false result.
            try
            {
                HttpWebRequest r = WebRequest.Create(_url) as HttpWebRequest;
                r.ServerCertificateValidationCallback = ValidateServerCertificate;
                r.Method = "POST";
                r.Credentials = CredentialCache.DefaultCredentials;

                if (null != values)
                {
                    r.ContentLength = 0;
                    r.ContentType = "application/x-www-form-urlencoded";
                    r.Timeout = 60 * 1000; // 60s to connect and respond
                    r.ReadWriteTimeout = 60 * 1000; // 60s to send/receive

                    try
                    {
                        // Opening the request stream forces the connection and the TLS handshake,
                        // which runs the callback. Getting past this line means the callback
                        // accepted the certificate.
                        using (var body = r.GetRequestStream())
                        {
                            {
                                body.Write(values, 0, 0);
                                bResult = true;
                            }
                        }
                        // Aborting ends the request without waiting for a response; only the
                        // handshake was needed.
                        r.Abort();

                        // ServicePoint.Certificate holds the certificate the server presented
                        // during the handshake.
                        certificate = new X509Certificate2(r.ServicePoint.Certificate);
                        Thumbprint = certificate?.Thumbprint;
                    }
                    catch (WebException e) when (e.Status == WebExceptionStatus.TrustFailure) // self-signed cert will always fail here
                    {                        
                        certificate = new X509Certificate2(r.ServicePoint.Certificate);

                        if (bAddCert)
                        {
                            certificate?.AddToStore(StoreName.TrustedPeople, CertStore);
                            Thumbprint = certificate?.Thumbprint;
                            RollingLog.Log("HttpsConnectionValidation.TestHttpsConnection: Added cert from '" + uri.Host + "' in user's local machine store");
                            bResult = true;
                        }
                        else
                        {
                            RollingLog.Log("HttpsConnectionValidation.TestHttpsConnection: '" + uri.Host + "' is not trusted");
                        }
                    }
                    catch (WebException e) when (e.Status == WebExceptionStatus.NameResolutionFailure) // invalid machine
                    {
                        throw e;
                    }
                }
            }
            catch (Exception exc)
            {
                RollingLog.Log("HttpsConnectionValidation.TestHttpsConnection: exception - " + exc.Message);
                throw exc;
            }

            return bResult;
        }

        /// <summary>
        /// Does nothing without a recorded thumbprint. Otherwise it shows the first matching
        /// certificate from TrustedPeople in CertStore using the Windows certificate dialog.
        /// </summary>
        public void ShowCertificate()
        {
            if (string.IsNullOrEmpty(Thumbprint)) return;

            X509Store userTS = new X509Store(StoreName.TrustedPeople, CertStore);
            userTS.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection userSearchColection = userTS.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false);
            userTS.Close();

            if (userSearchColection.Count > 0)
            {
                X509Certificate2UI.DisplayCertificate(userSearchColection[0]);
            }
        }

        public bool IsTrusted(out X509Certificate2 certificate)
        {
            return TestHttpsConnection(false, out certificate);
        }

        public bool IsTrustedTest()
        {
            X509Certificate2 cert;
            return TestHttpsConnection(false, out cert);
        }

        /// <summary>
        /// Reports only whether a thumbprint has been recorded by an earlier call; no connection or
        /// store lookup takes place.
        /// </summary>
        public bool IsTrusted()  // does not consider the user context 
        {
            return (!string.IsNullOrEmpty(Thumbprint));
        }

        /// <summary>
        /// Also covers a certificate that passed validation without being in the store: it is added
        /// when it is not already in TrustedPeople, so that RemoveTrust and ShowCertificate can
        /// find it later.
        /// </summary>
        public bool AddTrust()
        {
            X509Certificate2 cert;

            bool bSuccess = TestHttpsConnection(true, out cert);

            if (!bSuccess)
            {
                RollingLog.Log("HttpsConnectionValidation.AddTrust: Unable add trusted certificate thumbprint to the database.");
                return false;
            }

            if (!cert.IsInStore(StoreName.TrustedPeople, CertStore))
            {
                cert.AddToStore(StoreName.TrustedPeople, CertStore);
            }

            Thumbprint = cert?.Thumbprint;
            return true;
        }

        /// <summary>
        /// Removes every certificate in TrustedPeople of CertStore whose thumbprint matches;
        /// failures are logged, not thrown.
        /// </summary>
        public void RemoveTrust()
        {
            try
            {
                RollingLog.Log("HttpsConnectionValidation.RemoveTrust: Got a request to remove the trust relationship for certificate with thumbprint: " + Thumbprint);

                X509Store store = new X509Store(StoreName.TrustedPeople, CertStore);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false);
                foreach (var certificate in certCollection)
                {
                    store.Remove(certificate);
                }
                store.Close();
            }
            catch (Exception ex)
            {
                RollingLog.Log("HttpsConnectionValidation.RemoveCertFromStore: Exception - " + ex.Message);
            }
        }

    }
}

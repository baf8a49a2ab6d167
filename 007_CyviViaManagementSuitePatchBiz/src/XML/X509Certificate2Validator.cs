/*
 * Checks an X.509 certificate by building its chain. A chain that builds cleanly passes. A chain
 * that fails passes only when every chain status, and every status on each element, is a
 * revocation-unknown or offline-revocation condition. ResolvedChain owns the X509Chain and
 * disposes of it when the using block ends.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CyviVia.ManagementSuite.PatchBiz.XML
{
    public class X509Certificate2Validator
    {
        public static bool VerifyCertificate(X509Certificate2 cert)
        {
            using (var resolved = new ResolvedChain(cert))
            {
                if (resolved.IsValid)
                    return true;

                // Any overall chain status that includes other flags, such as an untrusted root,
                // rejects the certificate.
                if (resolved.Chain.ChainStatus.Any(s => !IsAllowedStatus(cert, s)))
                    return false;

                var enumerator = resolved.Chain.ChainElements.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var element = enumerator.Current;
                    if (element.ChainElementStatus.Any(s => !IsAllowedStatus(element.Certificate, s)))
                        return false;
                }
                return true;
            }
        }

        private static bool IsAllowedStatus(X509Certificate2 certificate, X509ChainStatus chainStatus)
        {
            // Masks out the two revocation flags. For example, NoError (0) and OfflineRevocation
            // alone pass, while OfflineRevocation combined with NotTimeValid fails.
            return (chainStatus.Status & ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0;
        }

        private sealed class ResolvedChain : IDisposable
        {
            private readonly bool _isValid;
            private X509Chain _chain;

            internal ResolvedChain(X509Certificate2 certificate)
            {
                _chain = new X509Chain();
                // If Build throws, the chain is disposed here before the exception is rethrown,
                // because the caller's using block never gets the object.
                try
                {
                    _isValid = _chain.Build(certificate);
                }
                catch (Exception)
                {
                    _chain.Dispose();
                    _chain = null;
                    throw;
                }
            }

            public X509Chain Chain
            {
                get { return _chain; }
            }

            public bool IsValid
            {
                get { return _isValid; }
            }

            public void Dispose()
            {
                if (_chain != null)
                {
                    _chain.Dispose();
                    _chain = null;
                }
            }
        }
    }

}

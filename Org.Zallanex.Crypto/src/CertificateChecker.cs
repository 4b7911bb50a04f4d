using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Org.Zallanex.Crypto {
    /// <summary>
    /// Builds and checks the chain of a certificate with .NET's X509Chain.
    /// </summary>
    public static class CertificateChecker {

        /// <summary>
        /// Checks the chain now; see the overload with a time.
        /// </summary>
        public static X509Certificate2[] ValidateCertificateChain(X509Certificate2 certificate, X509Certificate2Collection extraStore, X509Certificate2 trustAnchor, ChainVerificationPolicy policy, bool throwOnError) {
            return ValidateCertificateChain(certificate, extraStore, trustAnchor, DateTime.Now, policy, throwOnError);
        }

        /// <summary>
        /// Returns the chain, certificate at 0 and its issuer at 1. A given trust anchor is the only
        /// trust and the chain must end at it; without one the user's and system's trust apply.
        /// A failed check throws a SecurityException, or returns null when throwOnError is false.
        /// </summary>
        public static X509Certificate2[] ValidateCertificateChain(X509Certificate2 certificate, X509Certificate2Collection extraStore, X509Certificate2 trustAnchor, DateTime time, ChainVerificationPolicy policy, bool throwOnError) {
            using (X509Chain chain = new X509Chain()) {
                chain.ChainPolicy.VerificationTime = time;
                if (extraStore != null) {
                    chain.ChainPolicy.ExtraStore.AddRange(extraStore);
                }
                if (trustAnchor != null) {
                    // An anchor that is not self-signed leaves the chain partial above it; what lies
                    // above the anchor is not checked.
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(trustAnchor);
                    chain.ChainPolicy.ExtraStore.Add(trustAnchor);
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                }
                if (policy == ChainVerificationPolicy.VerifyAll) {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                } else {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.DisableCertificateDownloads = (policy == ChainVerificationPolicy.StrictPKIX);
                }
                chain.Build(certificate);
                X509ChainElement[] elements = chain.ChainElements.ToArray();
                int end = (trustAnchor == null) ? elements.Length - 1 : Array.FindIndex(elements, e => e.Certificate.RawData.SequenceEqual(trustAnchor.RawData));
                X509ChainStatus[] failures = (trustAnchor == null) ? chain.ChainStatus : elements.Take(Math.Max(end, 0)).SelectMany(e => e.ChainElementStatus).ToArray();
                string status = (end < 0) ? "chain does not end at the trust anchor" : string.Join(", ", failures.Select(s => s.Status + " (" + s.StatusInformation.Trim() + ")"));
                if ((end < 0) || (failures.Length > 0)) {
                    if (throwOnError) {
                        throw new SecurityException("Invalid certificate chain for '" + certificate.Subject + "': " + status);
                    }
                    return null;
                }
                return elements.Take(end + 1).Select(e => e.Certificate).ToArray();
            }
        }
    }
}

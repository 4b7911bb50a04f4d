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
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(trustAnchor);
                }
                if (policy == ChainVerificationPolicy.VerifyAll) {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                } else {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.DisableCertificateDownloads = (policy == ChainVerificationPolicy.StrictPKIX);
                }
                bool valid = chain.Build(certificate);
                X509Certificate2[] elements = chain.ChainElements.Select(e => e.Certificate).ToArray();
                string status = string.Join(", ", chain.ChainStatus.Select(s => s.Status + " (" + s.StatusInformation.Trim() + ")"));
                if (valid && (trustAnchor != null) && !elements.Last().RawData.SequenceEqual(trustAnchor.RawData)) {
                    valid = false;
                    status = "chain does not end at the trust anchor";
                }
                if (!valid) {
                    if (throwOnError) {
                        throw new SecurityException("Invalid certificate chain for '" + certificate.Subject + "': " + status);
                    }
                    return null;
                }
                return elements;
            }
        }
    }
}

/*
 * Verifies a precomputed hash against a signature using the public key of the X509 certificate
 * given at construction, and throws SecurityException on failure. Both methods try an RSA key
 * first and fall back to ECDSA; they differ only in whether an ECDSA signature is converted from
 * DER first.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using Org.Zallanex.Crypto;

namespace Org.Zallanex.FWLib {
    public class FirmwareBinarySignatureChecker {

#pragma warning disable 1591 

        X509Certificate2 signer;

        public FirmwareBinarySignatureChecker(X509Certificate2 _signer) {
            signer = _signer;
        }

        /// <summary>
        /// Expects a DER-encoded ECDSA signature. hashName and padding only matter on the RSA path.
        /// A certificate with neither an RSA nor an ECDSA key leaves ret false, so the method
        /// throws.
        /// </summary>
        public void ValidateHash(byte[] hash, byte[] signature, HashAlgorithmName hashName, RSASignaturePadding padding) {
            bool ret = false;
            using RSA rsa = signer.GetRSAPublicKey();
            if (rsa != null) {
                ret = rsa.VerifyHash(hash, signature, hashName, padding);
            } else {
                using ECDsa ecdsa = signer.GetECDsaPublicKey();
                if (ecdsa != null) {
                    byte[] raw = ECDSALib.SignatureDerToRaw(0, signature);
                    ret = ecdsa.VerifyHash(hash, raw);
                }
            }
            if (!ret) {
                throw new SecurityException("Invalid signature");
            }
        }
        /// <summary>
        /// Same as ValidateHash, except that an ECDSA signature goes to VerifyHash unchanged, so it
        /// must already be in the fixed-width r||s form that VerifyHash takes.
        /// </summary>
        public void ValidateHashRAW(byte[] hash, byte[] signature, HashAlgorithmName hashName, RSASignaturePadding padding) {
            bool ret = false;
            using RSA rsa = signer.GetRSAPublicKey();
            if (rsa != null) {
                ret = rsa.VerifyHash(hash, signature, hashName, padding);
            } else {
                using ECDsa ecdsa = signer.GetECDsaPublicKey();
                if (ecdsa != null) {
                    ret = ecdsa.VerifyHash(hash, signature);
                }
            }
            if (!ret) {
                throw new SecurityException("Invalid signature");
            }
        }

#pragma warning restore 1591

    }
}

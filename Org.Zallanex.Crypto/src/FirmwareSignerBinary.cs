/*
 * Signs a hash the caller has already computed, using the private key of a certificate or a
 * provider's PEM key. The four public methods all end in SignHash; they differ only in where the
 * key comes from and in whether ECDSA output is DER or fixed-width r||s. RSA output is the same
 * for both forms.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// Detached signatures of a hash: RSA with the padding given, ECDSA as DER or, for RAW, r||s.
    /// Every caller passes interactive false: the key is used without asking the user.
    /// </summary>
    public static class FirmwareSignerBinary {

        public static byte[] ComputeBinarySignature(X509Certificate2 signer, byte[] hash, bool interactive, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            return SignHash(PrivateKey(signer), hash, hashAlgorithm, padding, DSASignatureFormat.Rfc3279DerSequence);
        }

        public static byte[] ComputeBinarySignatureRAW(X509Certificate2 signer, byte[] hash, bool interactive, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            return SignHash(PrivateKey(signer), hash, hashAlgorithm, padding, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        /// <summary>
        /// A new key object is parsed from the PEM on each call.
        /// </summary>
        public static byte[] ComputeBinarySignature(PrivateKeyFactory key, byte[] hash, bool interactive, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            return SignHash(key.CreateKey(), hash, hashAlgorithm, padding, DSASignatureFormat.Rfc3279DerSequence);
        }

        public static byte[] ComputeBinarySignatureRAW(PrivateKeyFactory key, byte[] hash, bool interactive, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            return SignHash(key.CreateKey(), hash, hashAlgorithm, padding, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        internal static AsymmetricAlgorithm PrivateKey(X509Certificate2 certificate) {
            // An RSA key is taken first; ECDSA is tried only when the certificate has no RSA key.
            AsymmetricAlgorithm key = (AsymmetricAlgorithm) certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey();
            if (key == null) {
                throw new CryptographicException("No RSA or ECDSA private key for '" + certificate.Subject + "'");
            }
            return key;
        }

        /// <summary>
        /// hash must already be the output of hashAlgorithm. For ECDSA, hashAlgorithm and padding
        /// are not used and only ecdsaFormat counts; for RSA, ecdsaFormat is not used.
        /// </summary>
        internal static byte[] SignHash(AsymmetricAlgorithm key, byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding, DSASignatureFormat ecdsaFormat) {
            if (key is RSA rsa) {
                return rsa.SignHash(hash, hashAlgorithm, padding);
            }
            if (key is ECDsa ecdsa) {
                // IeeeP1363 gives r||s with each half padded to the curve size, e.g. 64 bytes in
                // all for P-256; Rfc3279DerSequence gives a DER SEQUENCE of variable length.
                return ecdsa.SignHash(hash, ecdsaFormat);
            }
            throw new CryptographicException("Not supported key algorithm");
        }
    }
}

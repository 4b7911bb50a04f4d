using System.Security.Cryptography;

namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// A named private key of a CryptoProvider, opened each time it signs.
    /// </summary>
    public class PrivateKeyFactory {

        readonly string pem;

        internal PrivateKeyFactory(string pem) {
            this.pem = pem;
        }

        /// <summary>
        /// The RSA or ECDSA key of the unencrypted PKCS#8 PEM.
        /// </summary>
        internal AsymmetricAlgorithm CreateKey() {
            try {
                RSA rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                return rsa;
            } catch (CryptographicException) {
                ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(pem);
                return ecdsa;
            }
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace Org.Zallanex.Crypto {
    /// <summary>
    /// .NET's X509Store holds no CRLs on this platform, so each store's CRLs are kept as DER files,
    /// one per issuer, in Folder(store).
    /// </summary>
    public static class X509CrlStore {

        /// <summary>
        /// The folder of a store's CRLs: LocalApplicationData/Zallanex/crls/LOCATION/NAME.
        /// </summary>
        static string Folder(X509Store store) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Zallanex", "crls", store.Location.ToString(), store.Name);
        }

        /// <summary>
        /// Installs a DER or PEM CRL. A CRL older than the one kept for its issuer stays out unless
        /// replace is set.
        /// </summary>
        public static void InstallCRL(X509Store store, string crlFile, bool replace) {
            X509Crl crl;
            try {
                crl = new X509CrlParser().ReadCrl(System.IO.File.ReadAllBytes(crlFile));
            } catch (Exception ex) when (!(ex is IOException)) {
                crl = null;
            }
            if (crl == null) {
                throw new CryptographicException("'" + crlFile + "' is not a CRL");
            }
            string folder = Folder(store);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Convert.ToHexString(SHA1.HashData(crl.IssuerDN.GetDerEncoded())) + ".crl");
            if (System.IO.File.Exists(file) && !replace) {
                X509Crl kept = new X509CrlParser().ReadCrl(System.IO.File.ReadAllBytes(file));
                if (kept.ThisUpdate > crl.ThisUpdate) {
                    Console.WriteLine("  A newer CRL (" + kept.ThisUpdate.ToString("u") + ") is already installed for " + crl.IssuerDN + "; use --replace to install this one");
                    return;
                }
            }
            System.IO.File.WriteAllBytes(file, crl.GetEncoded());
            Console.WriteLine("  CRL of " + crl.IssuerDN + " (" + crl.ThisUpdate.ToString("u") + ") installed in " + file);
        }
    }
}

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Org.Zallanex.Crypto {
    /// <summary>
    /// Finds, installs and removes certificates in the certificate stores.
    /// </summary>
    public static class CertificateStore {

        /// <summary>
        /// The first certificate whose common name is exactly cn, searching the stores in order;
        /// null when there is none. A store that cannot be opened here is passed over.
        /// </summary>
        public static X509Certificate2 GetCertificateByCN(X509Store[] stores, string cn) {
            foreach (X509Store store in stores) {
                if (!TryOpen(store, OpenFlags.ReadOnly)) {
                    continue;
                }
                try {
                    X509Certificate2 found = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => cn.Equals(DistinguishName.parseDN(c.Subject, "CN")));
                    if (found != null) {
                        return found;
                    }
                } finally {
                    store.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Opens an existing store; false when it does not exist or cannot be opened so here.
        /// </summary>
        internal static bool TryOpen(X509Store store, OpenFlags flags) {
            try {
                store.Open(flags | OpenFlags.OpenExistingOnly);
                return true;
            } catch (Exception ex) when ((ex is CryptographicException) || (ex is PlatformNotSupportedException)) {
                return false;
            }
        }

        /// <summary>
        /// A certificate file or URI (DER or PEM) when cnOrUri names one, else the certificate with
        /// that common name in the stores; null when there is none.
        /// </summary>
        public static X509Certificate2 GetCertificateByCNOrFile(X509Store[] stores, string cnOrUri) {
            bool remote = Uri.TryCreate(cnOrUri, UriKind.Absolute, out Uri u) && !u.IsFile;
            if (remote || System.IO.File.Exists(File.GetUriFile(cnOrUri))) {
                return X509CertificateLoader.LoadCertificateFromFile(File.GetUriFile(cnOrUri));
            }
            return GetCertificateByCN(stores, cnOrUri);
        }

        /// <summary>
        /// The stores as text for messages, e.g. "CurrentUser\My, CurrentUser\PKI Zallanex".
        /// </summary>
        public static string C2S(X509Store[] stores) {
            return string.Join(", ", stores.Select(s => s.Location + "\\" + s.Name));
        }

        /// <summary>
        /// Adds the certificate of a DER or PEM file, or of a PKCS#12 file with no password together
        /// with its private key.
        /// </summary>
        public static void InstallCertificate(X509Store store, string file) {
            X509Certificate2 certificate = (X509Certificate2.GetCertContentType(file) == X509ContentType.Pkcs12)
                ? X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable)
                : X509CertificateLoader.LoadCertificateFromFile(file);
            store.Open(OpenFlags.ReadWrite);
            try {
                store.Add(certificate);
                Console.WriteLine("  " + certificate.Subject + " installed in " + store.Location + "\\" + store.Name);
            } finally {
                store.Close();
            }
        }

        /// <summary>
        /// Removes every certificate whose common name is exactly cn from the stores that can be
        /// written here, and prints what it removed.
        /// </summary>
        public static void PurgeCertificateByCN(string cn, X509Store[] stores) {
            int removed = 0;
            foreach (X509Store store in stores) {
                if (!TryOpen(store, OpenFlags.ReadWrite)) {
                    continue;
                }
                try {
                    foreach (X509Certificate2 c in store.Certificates.Cast<X509Certificate2>().Where(c => cn.Equals(DistinguishName.parseDN(c.Subject, "CN"))).ToList()) {
                        store.Remove(c);
                        Console.WriteLine("  Removed " + c.Subject + " (" + c.Thumbprint + ") from " + store.Location + "\\" + store.Name);
                        removed++;
                    }
                } finally {
                    store.Close();
                }
            }
            if (removed == 0) {
                Console.WriteLine("  No certificate '" + cn + "' found in " + C2S(stores));
            }
        }
    }
}

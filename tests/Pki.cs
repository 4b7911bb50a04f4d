/*
 * Shared xUnit fixture: one instance serves every test class in the "pki" collection and is
 * disposed after the last of them. It changes process-wide state: XDG_DATA_HOME, the console
 * writers in Run, and the CurrentUser certificate stores. For that reason test parallelization is
 * disabled for the whole assembly. The constructor issues a self-signed master and three leaves
 * under it and installs them. Dispose removes every certificate recorded through Install or
 * Installed, restores the environment variable and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests {
    /// <summary>
    /// Certificates made for the tests, a temporary folder that stands for the user's data folder
    /// (keys and CRLs), and the user's certificate store left as it was found.
    /// </summary>
    public class Pki : IDisposable {
        public readonly string Dir = Directory.CreateTempSubdirectory("zallanex-test").FullName;
        /// <summary>
        /// Eight hex characters added to every subject so common-name lookups cannot match
        /// certificates left by other runs.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Captured in a field initializer, before the constructor changes the variable, so Dispose
        /// can put back the earlier value.
        /// </summary>
        readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly List<(StoreName, X509Certificate2)> installed = new List<(StoreName, X509Certificate2)>();

        public X509Certificate2 Master, Signer, EcSigner, TimeStamper;

        public Pki() {
            // Keys and CRLs the tools store under the user's data folder land inside Dir/data and
            // are deleted with it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            Master = Issue("CN=Test Master " + Id, null, ca: true);
            // Both signers carry SERIALNUMBER=5, which the roll-back tests expect to see as the
            // counter.
            Signer = Issue("CN=Test Signer " + Id + ", SERIALNUMBER=5", Master);
            EcSigner = Issue("CN=Test EC Signer " + Id + ", SERIALNUMBER=5", Master, ec: true);
            TimeStamper = Issue("CN=Test TimeStamper " + Id, Master);
            Install(StoreName.Root, Master);
            Install(StoreName.My, Signer);
            Install(StoreName.My, EcSigner);
            Install(StoreName.My, TimeStamper);
        }

        /// <summary>
        /// The simple name, which is the subject's CN for these certificates, is what the tools are
        /// given with "-s" and "-c".
        /// </summary>
        public string CN(X509Certificate2 c) => c.GetNameInfo(X509NameType.SimpleName, false);

        public string PathOf(string name) => Path.Combine(Dir, name);

        public string Write(string name, byte[] data) {
            System.IO.File.WriteAllBytes(PathOf(name), data);
            return PathOf(name);
        }

        public static X509Certificate2 Issue(string subject, X509Certificate2 issuer, bool ca = false, bool ec = false, string crl = null, AsymmetricAlgorithm key = null) {
            // When no key is given, a new one is made: RSA 2048 by default or P-256 for ec.
            // Passing an existing key lets a certificate be reissued with the same public key.
            key ??= ec ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
            CertificateRequest req = (key is ECDsa e) ? new CertificateRequest(subject, e, HashAlgorithmName.SHA256)
                : new CertificateRequest(subject, (RSA) key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints are marked critical, with no path length limit; non-CA
            // certificates get only DigitalSignature usage.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(ca ? X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign : X509KeyUsageFlags.DigitalSignature, false));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            if (crl != null) {
                req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crl }));
            }
            if (issuer == null) {
                // A root is valid from a day ago so clock differences do not make it not yet
                // valid.
                return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
            // GetECDsaPrivateKey gives null for an RSA issuer, so the RSA generator is used then.
            X509SignatureGenerator generator = (issuer.GetECDsaPrivateKey() is ECDsa ik) ? X509SignatureGenerator.CreateForECDsa(ik)
                : X509SignatureGenerator.CreateForRSA(issuer.GetRSAPrivateKey(), RSASignaturePadding.Pkcs1);
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            // Clearing the top bit keeps the 8-byte serial a positive DER INTEGER.
            serial[0] &= 0x7f;
            // Validity is copied from the issuer so a child never outlives its CA.
            X509Certificate2 c = req.Create(issuer.SubjectName, generator, issuer.NotBefore, issuer.NotAfter, serial);
            // Returns a copy bound to the private key, so the certificate can sign and, if a CA,
            // issue further certificates.
            return (key is ECDsa ek) ? c.CopyWithPrivateKey(ek) : c.CopyWithPrivateKey((RSA) key);
        }

        public void Install(StoreName name, X509Certificate2 c) {
            using (X509Store store = new X509Store(name, StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.ReadWrite);
                store.Add(c);
            }
            // Recorded only after the add succeeds.
            Installed(name, c);
        }

        /// <summary>
        /// Removes the certificate from that store when the tests end.
        /// </summary>
        public void Installed(StoreName name, X509Certificate2 c) {
            installed.Add((name, c));
        }

        public static bool InStore(StoreName name, X509Certificate2 c) {
            using (X509Store store = new X509Store(name, StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so a certificate counts as present even if its chain is not
                // trusted.
                return store.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count > 0;
            }
        }

        public void Dispose() {
            foreach ((StoreName name, X509Certificate2 c) in installed) {
                using (X509Store store = new X509Store(name, StoreLocation.CurrentUser)) {
                    store.Open(OpenFlags.ReadWrite);
                    // Stores are cleaned before the folder and variable are restored.
                    store.Remove(c);
                }
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Runs a program's Main, returning its exit code with what it wrote to the console.
        /// </summary>
        public static (int code, string output, string error) Run(Func<string[], int> main, params string[] args) {
            // Both writers are saved so the finally block can restore them even when main throws;
            // an exception propagates and the captured text is lost.
            TextWriter stdout = Console.Out, stderr = Console.Error;
            StringWriter output = new StringWriter(), error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try {
                return (main(args), output.ToString(), error.ToString());
            } finally {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }
    }

    [CollectionDefinition("pki")]
    public class PkiCollection : ICollectionFixture<Pki> {
    }
}

/*
 * Tests the x509util command line by running X509Util.Main in-process. Commands covered are
 * installing certificates into the user's stores, installing CRLs under the data folder, purge,
 * verify, validate with CRLs served over local HTTP, publickey, pem and cmsextract. Certificates a
 * command adds to a store are registered with the shared Pki through Installed so its Dispose
 * removes them. Certificates the test installs itself go through Install. Results are checked
 * through exit codes, console text, store lookups and written files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using fwsign;
using x509util;
using Xunit;

namespace Security.Tests {
    [Collection("pki")]
    public class X509UtilTests {
        readonly Pki pki;

        public X509UtilTests(Pki pki) {
            this.pki = pki;
        }

        /// <summary>
        /// Signs a CRL with ca's key, with CRL number 1, thisUpdate as given and nextUpdate seven
        /// days later. It lists revoked when given and is otherwise empty. PKCS#1 padding fits the
        /// RSA CAs made by Pki.Issue.
        /// </summary>
        static byte[] Crl(X509Certificate2 ca, DateTimeOffset thisUpdate, X509Certificate2 revoked = null) {
            CertificateRevocationListBuilder builder = new CertificateRevocationListBuilder();
            if (revoked != null) {
                builder.AddEntry(revoked);
            }
            return builder.Build(ca, BigInteger.One, thisUpdate.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, thisUpdate);
        }

        /// <summary>
        /// Removes all whitespace so PEM line breaks and line endings do not affect comparisons.
        /// </summary>
        static string Flat(string pem) => string.Concat(pem.Where(c => !char.IsWhiteSpace(c)));

        [Fact]
        public void Install_PutsCertificateInMyAndRootInRoot() {
            X509Certificate2 root = Pki.Issue("CN=Test Root " + pki.Id, null, ca: true);
            X509Certificate2 leaf = Pki.Issue("CN=Test Leaf " + pki.Id, root);
            // Registered before the commands run so Dispose removes them even if an assertion
            // fails midway.
            pki.Installed(StoreName.Root, root);
            pki.Installed(StoreName.My, leaf);
            // The PEM text is ASCII, so casting each char to a byte writes it unchanged. "--root"
            // sends the certificate to the Root store.
            Assert.Equal(0, Pki.Run(X509Util.Main, "install", "-c", pki.Write("root.pem", root.ExportCertificatePem().Select(c => (byte) c).ToArray()), "--root").code);
            // The leaf is given as a file URI instead of a path.
            Assert.Equal(0, Pki.Run(X509Util.Main, "install", "-c", new Uri(pki.Write("leaf.cer", leaf.RawData)).AbsoluteUri).code);
            Assert.True(Pki.InStore(StoreName.Root, root));
            Assert.True(Pki.InStore(StoreName.My, leaf));
        }

        [Fact]
        public void InstallCrl_KeepsNewerCrlUnlessReplace_AndRefusesNonCrl() {
            X509Certificate2 ca = Pki.Issue("CN=Test CRL Issuer " + pki.Id, null, ca: true);
            string newer = pki.Write("new.crl", Crl(ca, DateTimeOffset.UtcNow));
            string older = pki.Write("old.crl", Crl(ca, DateTimeOffset.UtcNow.AddDays(-1)));
            // Single also asserts that one issuer's CRLs leave exactly one file in that folder.
            Func<byte[]> kept = () => System.IO.File.ReadAllBytes(Directory.GetFiles(Path.Combine(pki.Dir, "data", "Zallanex", "crls", "CurrentUser", "CA")).Single());
            Assert.Equal(0, Pki.Run(X509Util.Main, "install", "--crl", newer).code);
            // The older CRL (thisUpdate a day earlier) must not displace the newer one without
            // "--replace".
            Assert.Equal(0, Pki.Run(X509Util.Main, "install", "--crl", older).code);
            Assert.Equal(System.IO.File.ReadAllBytes(newer), kept());
            Assert.Equal(0, Pki.Run(X509Util.Main, "install", "--crl", older, "--replace").code);
            Assert.Equal(System.IO.File.ReadAllBytes(older), kept());
            // A certificate file given as a CRL must be refused with exit code 1.
            Assert.Equal(1, Pki.Run(X509Util.Main, "install", "--crl", pki.Write("ca.cer", ca.RawData)).code);
        }

        [Fact]
        public void Purge_RemovesCertificatesOfThatCommonName() {
            X509Certificate2 leaf = Pki.Issue("CN=Test Purge " + pki.Id, pki.Master);
            pki.Install(StoreName.My, leaf);
            // Purge is checked through console text: the first run removes, and a second run finds
            // nothing.
            Assert.Contains("Removed", Pki.Run(X509Util.Main, "purge", "-c", pki.CN(leaf)).output);
            Assert.False(Pki.InStore(StoreName.My, leaf));
            Assert.Contains("No certificate", Pki.Run(X509Util.Main, "purge", "-c", pki.CN(leaf)).output);
        }

        [Fact]
        public void Verify_PassesTrustedLeafAndFailsUntrustedOne() {
            // Signer chains to Master, which the fixture put in Root.
            Assert.Equal(0, Pki.Run(X509Util.Main, "verify", "-c", pki.CN(pki.Signer)).code);
            // A self-signed CA in no store, so its chain cannot be trusted.
            X509Certificate2 untrusted = Pki.Issue("CN=Test Untrusted " + pki.Id, null, ca: true);
            (int code, _, string error) = Pki.Run(X509Util.Main, "verify", "-c", pki.Write("untrusted.cer", untrusted.RawData));
            Assert.Equal(1, code);
            Assert.Contains("SecurityException", error);
        }

        [Fact]
        public void Validate_FetchesCrlAndFailsOnceLeafIsRevoked() {
            // Binding to port 0 gets a free port from the system; the listener stops so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            X509Certificate2 ca = Pki.Issue("CN=Test Validate CA " + pki.Id, null, ca: true);
            X509Certificate2 caRevoking = Pki.Issue("CN=Test Revoking CA " + pki.Id, null, ca: true);
            // Each leaf names its CRL on the local server in its distribution point, so validation
            // has to fetch it.
            X509Certificate2 leaf = Pki.Issue("CN=Test Valid " + pki.Id, ca, crl: "http://127.0.0.1:" + port + "/ca.crl");
            X509Certificate2 revoked = Pki.Issue("CN=Test Revoked " + pki.Id, caRevoking, crl: "http://127.0.0.1:" + port + "/revoking.crl");
            pki.Install(StoreName.Root, ca);
            pki.Install(StoreName.Root, caRevoking);
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "corefx", "cryptography", "crls");
            // Files already in the CRL cache folder are recorded so that only ones added during
            // this test are deleted afterwards.
            string[] cached = Directory.Exists(cache) ? Directory.GetFiles(cache) : new string[0];
            using (HttpListener server = new HttpListener()) {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // Serves a fresh CRL on each request: /ca.crl gets an empty CRL from ca, and any
                // other path a CRL from caRevoking that lists revoked.
                Task.Run(async () => {
                    while (true) {
                        HttpListenerContext context = await server.GetContextAsync();
                        byte[] crl = context.Request.Url.AbsolutePath == "/ca.crl" ? Crl(ca, DateTimeOffset.UtcNow) : Crl(caRevoking, DateTimeOffset.UtcNow, revoked);
                        context.Response.OutputStream.Write(crl);
                        context.Response.Close();
                    }
                });
                try {
                    Assert.Equal(0, Pki.Run(X509Util.Main, "validate", "-c", pki.Write("valid.cer", leaf.RawData)).code);
                    // Revoked chains to a trusted root too, so only the CRL entry can make it
                    // fail.
                    Assert.Equal(1, Pki.Run(X509Util.Main, "validate", "-c", pki.Write("revoked.cer", revoked.RawData)).code);
                } finally {
                    foreach (string file in Directory.Exists(cache) ? Directory.GetFiles(cache).Except(cached) : new string[0]) {
                        System.IO.File.Delete(file);
                    }
                }
            }
        }

        [Fact]
        public void PublicKey_WritesPemForRsaAndEcKeysAndRawKeyOtherwise() {
            X509Certificate2 ec = Pki.Issue("CN=Test EC " + pki.Id, pki.Master, ec: true);
            foreach (X509Certificate2 c in new[] { pki.Signer, ec }) {
                // Certificate files of an RSA and an EC signer must both produce a PEM
                // SubjectPublicKeyInfo.
                Assert.Equal(0, Pki.Run(X509Util.Main, "publickey", "-c", pki.Write("c.cer", c.RawData), "-o", pki.PathOf("pub.pem")).code);
                Assert.Equal(Flat(PemEncoding.WriteString("PUBLIC KEY", c.PublicKey.ExportSubjectPublicKeyInfo())), Flat(System.IO.File.ReadAllText(pki.PathOf("pub.pem"))));
            }
            // Here the certificate is named by common name and the output file differs; the
            // expected result is the bare key bytes without SubjectPublicKeyInfo.
            Assert.Equal(0, Pki.Run(X509Util.Main, "publickey", "-c", pki.CN(pki.Signer), "-o", pki.PathOf("pub.bin")).code);
            Assert.Equal(pki.Signer.PublicKey.EncodedKeyValue.RawData, System.IO.File.ReadAllBytes(pki.PathOf("pub.bin")));
        }

        [Fact]
        public void Pem_WritesCertificateFoundByCommonName() {
            Assert.Equal(0, Pki.Run(X509Util.Main, "pem", "-c", pki.CN(pki.Master), "-o", pki.PathOf("master.pem")).code);
            Assert.Equal(Flat(pki.Master.ExportCertificatePem()), Flat(System.IO.File.ReadAllText(pki.PathOf("master.pem"))));
        }

        [Fact]
        public void CmsExtract_WritesCertificateAtIndexAndRefusesIndexOutOfRange() {
            string fw = pki.Write("fw.bin", new byte[] { 1, 2, 3 });
            string cms = pki.PathOf("fw.cms");
            // signmaster puts both signer and master in the CMS, so indices 0 and 1 exist.
            Assert.Equal(0, Pki.Run(FwSign.Main, "cms", "-s", pki.CN(pki.Signer), "-f", fw, "-c", "signmaster", "-o", cms).code);
            foreach (string index in new[] { "0", "1" }) {
                Assert.Equal(0, Pki.Run(X509Util.Main, "cmsextract", "-c", cms, "-i", index, "-o", pki.PathOf(index + ".cer")).code);
            }
            byte[][] extracted = { System.IO.File.ReadAllBytes(pki.PathOf("0.cer")), System.IO.File.ReadAllBytes(pki.PathOf("1.cer")) };
            // The order inside the CMS is not pinned, so each certificate only has to appear at
            // one of the two indices.
            Assert.Contains(extracted, e => e.SequenceEqual(pki.Signer.RawData));
            Assert.Contains(extracted, e => e.SequenceEqual(pki.Master.RawData));
            // Index 2 is past the two certificates and must fail with exit code 1.
            Assert.Equal(1, Pki.Run(X509Util.Main, "cmsextract", "-c", cms, "-i", "2", "-o", pki.PathOf("2.cer")).code);
        }
    }
}

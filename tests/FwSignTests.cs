/*
 * Tests the fwsign command line by running FwSign.Main in-process through Pki.Run and inspecting
 * what it writes. Signatures are checked with .NET crypto or FirmwareBinarySignatureChecker, and
 * CMS and configuration output is parsed with BouncyCastle ASN.1. The commands covered are hash,
 * binary, binarywithkey, cms, ecder2raw and config, plus the error messages for bad arguments.
 * Signers are picked by common name from the certificates the shared fixture installs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using fwsign;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.Zallanex.FWLib;
using Xunit;

namespace Security.Tests {
    [Collection("pki")]
    public class FwSignTests {
        readonly Pki pki;
        readonly string firmware;
        readonly byte[] hash;

        public FwSignTests(Pki pki) {
            this.pki = pki;
            firmware = pki.Write("fw.bin", RandomNumberGenerator.GetBytes(5000));
            // The expected hash is taken from the file as written, so every test compares against
            // the exact bytes fwsign reads.
            hash = SHA256.HashData(System.IO.File.ReadAllBytes(firmware));
        }

        [Fact]
        public void Hash_WritesSha256OfFirmware() {
            Assert.Equal(0, Pki.Run(FwSign.Main, "hash", "-f", firmware, "-o", pki.PathOf("fw.hash")).code);
            Assert.Equal(hash, System.IO.File.ReadAllBytes(pki.PathOf("fw.hash")));
        }

        [Fact]
        public void Binary_SignaturesPassValidateHashAndFailForAnotherHash() {
            string hashFile = pki.Write("h.bin", hash);
            // Four cases: RSA with PKCS#1, RSA with PSS, EC with default encoding, and EC with
            // "-r", which the checker's raw method validates.
            foreach ((X509Certificate2 signer, string[] flags) in new[] {
                (pki.Signer, new string[0]), (pki.Signer, new[] { "--pss" }), (pki.EcSigner, new string[0]), (pki.EcSigner, new[] { "-r" }) }) {
                string sig = pki.PathOf("sig.bin");
                Assert.Equal(0, Pki.Run(FwSign.Main, new[] { "binary", "-s", pki.CN(signer), "-h", hashFile, "-o", sig }.Concat(flags).ToArray()).code);
                FirmwareBinarySignatureChecker checker = new FirmwareBinarySignatureChecker(signer);
                // EC rows have no "--pss" and pass Pkcs1.
                RSASignaturePadding padding = flags.Contains("--pss") ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
                // The signature file is re-read on each call because the loop rewrites "sig.bin"
                // for every case.
                Action<byte[]> validate = h => {
                    if (flags.Contains("-r")) {
                        checker.ValidateHashRAW(h, System.IO.File.ReadAllBytes(sig), HashAlgorithmName.SHA256, padding);
                    } else {
                        checker.ValidateHash(h, System.IO.File.ReadAllBytes(sig), HashAlgorithmName.SHA256, padding);
                    }
                };
                validate(hash);
                // The SHA-256 of a single zero byte stands in for a wrong hash, and validation
                // against it must throw SecurityException.
                Assert.Throws<SecurityException>(() => validate(SHA256.HashData(new byte[1])));
            }
        }

        [Fact]
        public void BinaryWithKey_SignsWithNamedKeyOfCoreProvider() {
            // Pki points XDG_DATA_HOME at Dir/data, so this folder sits inside the test's
            // temporary directory; the test expects fwsign to find the key named "devkey" there by
            // its file name without extension.
            string folder = Path.Combine(pki.Dir, "data", "Zallanex", "keys");
            Directory.CreateDirectory(folder);
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
            System.IO.File.WriteAllText(Path.Combine(folder, "devkey.pem"), key.ExportPkcs8PrivateKeyPem());
            Assert.Equal(0, Pki.Run(FwSign.Main, "binarywithkey", "-k", "devkey", "-f", firmware, "-o", pki.PathOf("k.sig"), "-r").code);
            // ECDsa.VerifyHash takes the fixed-size IEEE P1363 format, so this also checks that
            // "-r" writes r and s concatenated.
            Assert.True(key.VerifyHash(hash, System.IO.File.ReadAllBytes(pki.PathOf("k.sig"))));
        }

        [Fact]
        public void Cms_CarriesCertificatesOfChainChoiceEnvelopeTimestampAndNewMaster() {
            X509Certificate2 newMaster = Pki.Issue("CN=Test New Master " + pki.Id, pki.Master, ca: true);
            string newMasterFile = pki.Write("nm.cer", newMaster.RawData);
            // Expected certificate counts per chain option: signonly carries just the signer,
            // while signmaster and fullchain both give 2, since the fixture's chain is only signer
            // and master.
            foreach ((string chain, int count) in new[] { ("signonly", 1), ("signmaster", 2), ("fullchain", 2) }) {
                Assert.Equal(0, Pki.Run(FwSign.Main, "cms", "-s", pki.CN(pki.Signer), "-f", firmware, "-c", chain, "-o", pki.PathOf("c.cms")).code);
                Assert.Equal(count, Read(pki.PathOf("c.cms")).Certificates.Count);
            }
            Assert.Equal(0, Pki.Run(FwSign.Main, "cms", "-s", pki.CN(pki.EcSigner), "-f", firmware, "--enveloped", "-t", pki.CN(pki.TimeStamper), "--newmaster", newMasterFile, "-o", pki.PathOf("e.cms")).code);
            SignedData signed = Read(pki.PathOf("e.cms"));
            // "--enveloped" must embed the exact firmware bytes as the encapsulated content.
            Assert.Equal(System.IO.File.ReadAllBytes(firmware), Asn1OctetString.GetInstance(signed.EncapContentInfo.Content).GetOctets());
            Assert.Contains(signed.Certificates.Cast<Asn1Encodable>(), c => c.GetDerEncoded().SequenceEqual(newMaster.RawData));
            // The timestamp is expected among the unsigned attributes of the first signer.
            Assert.NotNull(SignerInfo.GetInstance(signed.SignerInfos[0]).UnauthenticatedAttributes);
        }

        static SignedData Read(string file) {
            // Unwraps the ContentInfo and returns its SignedData.
            return SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(System.IO.File.ReadAllBytes(file))).Content);
        }

        [Fact]
        public void EcDerToRaw_GivesFixedSizeRS() {
            // On P-256, r and s are 32 bytes each, so the raw form is 64 bytes. The DER form
            // varies in length with leading zero bytes, while the converted form must not.
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string der = pki.Write("der.sig", key.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence));
            Assert.Equal(0, Pki.Run(FwSign.Main, "ecder2raw", "-i", der, "-o", pki.PathOf("raw.sig")).code);
            byte[] raw = System.IO.File.ReadAllBytes(pki.PathOf("raw.sig"));
            Assert.Equal(64, raw.Length);
            Assert.True(key.VerifyHash(hash, raw));
        }

        [Fact]
        public void Config_EncodesSettingsAndCustomerSettings_AndRefusesInvalidXml() {
            string master = pki.Write("master.cer", pki.Master.RawData);
            string xml = pki.Write("s.xml", System.Text.Encoding.UTF8.GetBytes(
                "<configuration><devices><device>DEV01</device></devices><settings><enablejtag/><devmaster>" + master + "</devmaster></settings></configuration>"));
            Assert.Equal(0, Pki.Run(FwSign.Main, "config", "-c", xml, "-o", pki.PathOf("s.der")).code);
            // Expected layout: element 1 is the device list of PrintableStrings and element 2 a
            // sequence of settings, each an OID followed by a value.
            Asn1Sequence conf = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(System.IO.File.ReadAllBytes(pki.PathOf("s.der"))));
            Assert.Equal("DEV01", DerPrintableString.GetInstance(Asn1Sequence.GetInstance(conf[1])[0]).GetString());
            Asn1Sequence settings = Asn1Sequence.GetInstance(conf[2]);
            Assert.Equal("1.3.6.1.4.1.3833.7777.3.1", DerObjectIdentifier.GetInstance(Asn1Sequence.GetInstance(settings[0])[0]).Id);
            // The second setting's value is the DER of the certificate file named in devmaster.
            Assert.Equal(pki.Master.RawData, Asn1Sequence.GetInstance(settings[1])[1].GetDerEncoded());

            xml = pki.Write("c.xml", System.Text.Encoding.UTF8.GetBytes("<configuration><customersettings><EnableWifi/></customersettings></configuration>"));
            Assert.Equal(0, Pki.Run(FwSign.Main, "config", "-c", xml, "-o", pki.PathOf("c.der")).code);
            // Without devices the output is pinned byte for byte: INTEGER 1, an empty device
            // sequence, and one customer setting with INTEGER 1.
            Assert.Equal(new DerSequence(new DerInteger(1), new DerSequence(), new DerSequence(new DerSequence(new DerObjectIdentifier("1.3.6.1.4.1.3833.7777.4.2"), new DerInteger(1)))).GetDerEncoded(),
                System.IO.File.ReadAllBytes(pki.PathOf("c.der")));

            xml = pki.Write("bad.xml", System.Text.Encoding.UTF8.GetBytes("<configuration><customersettings><EnableNFC/></customersettings></configuration>"));
            (int code, string output, _) = Pki.Run(FwSign.Main, "config", "-c", xml, "-o", pki.PathOf("bad.der"));
            Assert.Equal(1, code);
            // An unknown element gives exit code 1, and the test finds its name in standard output
            // rather than standard error.
            Assert.Contains("EnableNFC", output);
        }

        [Fact]
        public void ErrorPaths_ExitOneWithTheirMessage() {
            string signer = pki.CN(pki.Signer);
            // Each case must exit with 1 and write its message to standard error. The Id suffixes
            // make sure no certificate or key with that name exists.
            foreach ((string[] args, string message) in new[] {
                (new[] { "cms", "-s", signer, "-o", "x" }, "Either Firmware or Hash must be specified"),
                (new[] { "binary", "-s", signer, "-o", "x" }, "Either Firmware or Hash must be specified"),
                (new[] { "cms", "-s", signer, "-h", firmware, "--enveloped", "-o", "x" }, "Can't envelop an hash"),
                (new[] { "cms", "-s", "Nobody " + pki.Id, "-f", firmware, "-o", "x" }, "not found"),
                (new[] { "cms", "-s", signer, "-f", firmware, "-c", "all", "-o", "x" }, "chain argument invalid"),
                (new[] { "binarywithkey", "-k", "nokey" + pki.Id, "-f", firmware, "-o", "x" }, "Private key 'nokey"),
                (new[] { "binarywithkey", "--provider", "hsm", "-k", "k", "-f", firmware, "-o", "x" }, "Unknown cryptographic provider 'hsm'") }) {
                (int code, _, string error) = Pki.Run(FwSign.Main, args);
                Assert.Equal(1, code);
                Assert.Contains(message, error);
            }
        }
    }
}

/*
 * Tests FirmwareChecker end to end against the shared Pki fixture. Each test writes a fresh random
 * 5000-byte firmware and signs it by running FwSign.Main in-process, choosing the signer by common
 * name from the user's store. It then feeds the CMS to a checker built on the fixture's master.
 * The tests cover detached, enveloped, hash-signed, multi-signer and timestamped CMS. They also
 * cover refusal of changed firmware and foreign masters, the roll-back counter, and replacing the
 * master through a "--newmaster" certificate carried in the CMS.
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
using Org.Zallanex.Crypto;
using Org.Zallanex.FWLib;
using Xunit;

namespace Security.Tests {
    [Collection("pki")]
    public class FirmwareCheckerTests {
        readonly Pki pki;
        readonly string firmware;

        public FirmwareCheckerTests(Pki pki) {
            this.pki = pki;
            // xUnit builds a new instance for each test, so every test gets its own random
            // content, written over the same "fw.bin" path in the fixture's folder.
            firmware = pki.Write("fw.bin", RandomNumberGenerator.GetBytes(5000));
        }

        /// <summary>
        /// Always writes to "fw.cms", so each call overwrites the last file; the bytes are read at
        /// once so earlier results survive in memory. A non-zero exit fails the test here rather
        /// than at validation.
        /// </summary>
        byte[] Sign(X509Certificate2 signer, params string[] options) {
            string cms = pki.PathOf("fw.cms");
            Assert.Equal(0, Pki.Run(FwSign.Main, new[] { "cms", "-s", pki.CN(signer), "-o", cms }.Concat(options).ToArray()).code);
            return System.IO.File.ReadAllBytes(cms);
        }

        void Validate(FirmwareChecker checker, byte[] cms, string fw) {
            // A fresh stream is opened per call so the checker reads from the start, and it is
            // disposed even when validation throws.
            using (FileStream content = System.IO.File.OpenRead(fw)) {
                checker.ValidateFirmware(content, cms);
            }
        }

        [Fact]
        public void ValidateFirmware_DetachedEnvelopedAndFromHashCmsPass() {
            Validate(new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify), Sign(pki.Signer, "-f", firmware), firmware);
            // An enveloped CMS carries the content itself, so only the CMS is passed; this also
            // covers an EC signer with the full chain attached.
            new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify).ValidateFirmware(Sign(pki.EcSigner, "-f", firmware, "--enveloped", "-c", "fullchain"));
            string hash = pki.Write("fw.hash", SHA256.HashData(System.IO.File.ReadAllBytes(firmware)));
            // The signer signs only the SHA-256 of the firmware, yet validation is given the full
            // firmware stream, so the checker must hash the content and compare.
            Validate(new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify), Sign(pki.Signer, "-h", hash, "--pss", "-c", "signmaster"), firmware);

            // Two signers on one detached stream, the second signing the content without signed attributes.
            SignedData rsa = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(Sign(pki.Signer, "-f", firmware))).Content);
            SignedData ec = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(Sign(pki.EcSigner, "-f", firmware))).Content);
            // The RSA signer's SignerInfo is used as a template for its identifier and algorithms.
            SignerInfo si = SignerInfo.GetInstance(rsa.SignerInfos[0]);
            // With no signed attributes, the signature covers the firmware bytes themselves
            // instead of an attribute set.
            byte[] signature = pki.Signer.GetRSAPrivateKey().SignData(System.IO.File.ReadAllBytes(firmware), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SignerInfo noattrs = new SignerInfo(si.SignerID, si.DigestAlgorithm, (Asn1Set) null, si.DigestEncryptionAlgorithm, new DerOctetString(signature), null);
            Asn1EncodableVector certs = new Asn1EncodableVector(rsa.Certificates.ToArray());
            certs.Add(ec.Certificates.ToArray());
            // Certificates from both CMS are merged so each signer's chain is present. The
            // detached EncapContentInfo of the RSA CMS is reused, with no CRLs, and the EC signer
            // comes first.
            SignedData two = new SignedData(rsa.DigestAlgorithms, rsa.EncapContentInfo, new DerSet(certs), null, new DerSet(ec.SignerInfos[0], noattrs));
            Validate(new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify), new ContentInfo(CmsObjectIdentifiers.SignedData, two).GetDerEncoded(), firmware);
        }

        [Fact]
        public void ValidateFirmware_TimestampedCmsPasses() {
            // TimestampCA is set to Master because the fixture's TimeStamper is issued by Master.
            FirmwareChecker checker = new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify) { TimestampCA = pki.Master };
            Validate(checker, Sign(pki.EcSigner, "-f", firmware, "-t", pki.CN(pki.TimeStamper)), firmware);
        }

        [Fact]
        public void ValidateFirmware_RefusesChangedFirmwareAndSignerNotIssuedByMaster() {
            byte[] cms = Sign(pki.Signer, "-f", firmware);
            string changed = pki.Write("changed.bin", RandomNumberGenerator.GetBytes(5000));
            // Validation against different content must fail. Only the message is pinned, since
            // any exception type is accepted.
            Exception ex = Assert.ThrowsAny<Exception>(() => Validate(new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify), cms, changed));
            Assert.Contains("MessageDigest", ex.Message);
            // A self-signed CA unrelated to the fixture; a checker trusting it must refuse a
            // signer issued by Master with SecurityException.
            X509Certificate2 other = Pki.Issue("CN=Test Other Master " + pki.Id, null, ca: true);
            Assert.Throws<SecurityException>(() => Validate(new FirmwareChecker(other, 0, ChainVerificationPolicy.JustVerify), cms, firmware));
        }

        [Fact]
        public void ValidateFirmware_RollBackCounterRefusesLowerAndRaisesHigher() {
            byte[] cms = Sign(pki.Signer, "-f", firmware);
            // The signer subjects carry SERIALNUMBER=5. A checker starting at 6 refuses this CMS,
            // while one starting at 4 accepts it and ends with RollBackCounter 5.
            Exception ex = Assert.Throws<SecurityException>(() => Validate(new FirmwareChecker(pki.Master, 6, ChainVerificationPolicy.JustVerify), cms, firmware));
            Assert.Contains("Roll Back Counter", ex.Message);
            FirmwareChecker checker = new FirmwareChecker(pki.Master, 4, ChainVerificationPolicy.JustVerify);
            Validate(checker, cms, firmware);
            Assert.Equal(5, checker.RollBackCounter);
        }

        [Fact]
        public void ValidateFirmware_ProvisionsNewMasterThenAcceptsItsReissue() {
            // newMaster is issued by the current master and carried in the CMS through
            // "--newmaster"; after validation the checker holds it as MasterCertificate.
            X509Certificate2 newMaster = Pki.Issue("CN=Test New Master " + pki.Id, pki.Master, ca: true);
            FirmwareChecker checker = new FirmwareChecker(pki.Master, 0, ChainVerificationPolicy.JustVerify);
            Validate(checker, Sign(pki.Signer, "-f", firmware, "--newmaster", pki.Write("nm.cer", newMaster.RawData)), firmware);
            Assert.Equal(newMaster.RawData, checker.MasterCertificate.RawData);

            X509Certificate2 signer2 = Pki.Issue("CN=Test Signer2 " + pki.Id + ", SERIALNUMBER=6", newMaster);
            // Installed in the user's store so FwSign can find the signer by common name; the
            // fixture removes it on Dispose.
            pki.Install(StoreName.My, signer2);
            byte[] cms2 = Sign(signer2, "-f", firmware);
            Validate(new FirmwareChecker(newMaster, 0, ChainVerificationPolicy.JustVerify), cms2, firmware);
            // The same CMS passes a fresh checker built on newMaster, yet the checker that reached
            // newMaster through provisioning is expected to refuse it.
            Assert.Throws<SecurityException>(() => Validate(checker, cms2, firmware));

            // Same subject and same key as newMaster, but issued by the original Master. Signer3,
            // with SERIALNUMBER=7, is issued by this reissue, and the provisioned checker is
            // expected to accept it, adopt the reissue as master and raise its counter to 7.
            X509Certificate2 reissued = Pki.Issue(newMaster.Subject, pki.Master, ca: true, key: newMaster.GetRSAPrivateKey());
            X509Certificate2 signer3 = Pki.Issue("CN=Test Signer3 " + pki.Id + ", SERIALNUMBER=7", reissued);
            pki.Install(StoreName.My, signer3);
            Validate(checker, Sign(signer3, "-f", firmware, "--newmaster", pki.Write("re.cer", reissued.RawData)), firmware);
            Assert.Equal(reissued.RawData, checker.MasterCertificate.RawData);
            Assert.Equal(7, checker.RollBackCounter);
        }
    }
}

/*
 * Validates a firmware CMS signature while keeping two pieces of provisioning state across calls:
 * the master certificate and a roll-back counter. ValidateFirmware hands the CMS and the optional
 * detached image to ValidateContent. That method runs RFC5652Checker with this object's anchors
 * and subscribes a handler that, for each signer, checks the signer chain against the master key
 * and the subject's SERIALNUMBER against the counter. Once the CMS passes, the first signer's
 * chain must contain the master, and an embedded CA certificate under the master replaces it. A
 * null master or a counter of -1 turns off the matching checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.Zallanex.Crypto;
using System.Diagnostics;
using System.Security;

namespace Org.Zallanex.FWLib
{
    public class FirmwareChecker
    {

#pragma warning disable 1591 

        /// <summary>
        /// Passed to RFC5652Checker for every signer chain; the embedded-certificate scan in
        /// ValidateContent uses StrictPKIX instead.
        /// </summary>
        ChainVerificationPolicy Policy { get; set; }

        public X509Certificate2 MasterCertificate { get; private set; }
        /// <summary>
        /// Starts as the master certificate and anchors all signer chains; it does not follow later
        /// replacements of MasterCertificate.
        /// </summary>
        public X509Certificate2 TrustAnchorCA { private get; set; }
        public X509Certificate2 TimestampCA { private get; set; }
        public int RollBackCounter { get; private set; }
        public X509Certificate2Collection UserExtraStore { private get; set; } 

        /// <summary>
        /// An rbc of -1 disables the roll-back check. A null master disables the master checks and
        /// leaves TrustAnchorCA null unless it is set afterwards.
        /// </summary>
        public FirmwareChecker(X509Certificate2 master, int rbc, ChainVerificationPolicy policy) {

            MasterCertificate = master;
            TrustAnchorCA = master;
            RollBackCounter = rbc;

            Policy = policy;
        }

        public FirmwareChecker(int rbc, ChainVerificationPolicy policy) : this(null, rbc, policy) {}

        /// <summary>
        /// Public keys are compared first, so a master re-issued with the same key is accepted;
        /// only a different key or a chain shorter than two entries throws. If the key matches but
        /// the encoding differs, the CMS copy becomes MasterCertificate, and the later comparison
        /// in ValidateContent uses that copy.
        /// </summary>
        private void CheckAndUpdateMaster(CMSEventArgs e) {
            if ((e.Chain.Length < 2) || !(e.Chain[1].GetPublicKey().SequenceEqual(MasterCertificate.GetPublicKey()))) {
                throw new SecurityException("Provisioned master PK != CMS master PK");
            }
            if (!(e.Chain[1].RawData.SequenceEqual(MasterCertificate.RawData))) {
                Trace.TraceInformation("Master certificate has been resigned (provision it)");
                MasterCertificate = e.Chain[1];
            }

        }

        private void CheckAndUpdateRBC(CMSEventArgs e) {
            // The subject is split on ", " and the part starting with SERIALNUMBER= is taken;
            // "CN=fw, SERIALNUMBER=7" yields "SERIALNUMBER=7". A subject without that part skips
            // the check.
            string serial = e.SignerCertificate.Subject.Split(new String[] { ", " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.StartsWith("SERIALNUMBER="));
            if (serial != null) {
                // 13 is the length of "SERIALNUMBER=", so "7" remains. A non-numeric value makes
                // Int32.Parse throw.
                serial = serial.Substring(13);
                Trace.TraceInformation("RBC = " + serial);
                int rbc = Int32.Parse(serial);
                // With a stored counter of 5, a signer value of 3 throws, 5 passes unchanged, and
                // 7 raises the counter to 7; the counter only grows.
                if (RollBackCounter > rbc) {
                    throw new SecurityException("Roll Back Counter decremented!");
                }
                if (RollBackCounter < rbc) {
                    Trace.TraceInformation("New RollBack Counter = " + rbc.ToString());
                    RollBackCounter = rbc;
                }
            }

        }

        /// <summary>
        /// Runs once per SignerInfo of the outer CMS, after that signer's chain is validated.
        /// Timestamp tokens are checked by a separate RFC5652Checker with no subscriber, so their
        /// signers never reach this handler.
        /// </summary>
        private void CMSFirmwareCheckAndUpdateSecuritySetting(object sender, CMSEventArgs e) {
            if (MasterCertificate != null) {
                CheckAndUpdateMaster(e);
            }
            if (RollBackCounter != -1) {
                CheckAndUpdateRBC(e);
            }
        }

        internal void ValidateContent(byte[] cmsdata, Stream content) {
            RFC5652Checker checkcms = new RFC5652Checker(TrustAnchorCA, TimestampCA);
            checkcms.SpecificAnalysis += CMSFirmwareCheckAndUpdateSecuritySetting;
            X509Certificate2Collection certificates;
            X509Certificate2[] firstchain;
            // Throws on any signature, attribute or chain failure. By then the handler may already
            // have changed MasterCertificate and RollBackCounter for earlier signers.
            checkcms.ValidateCMS(cmsdata, content, Policy, out certificates, out firstchain, UserExtraStore);
            if (MasterCertificate != null) {
                // Compared with MasterCertificate as the handler may have replaced it, so a
                // re-signed master in the chain passes here.
                if ((firstchain == null) || (firstchain.Length < 2) || !firstchain[1].RawData.SequenceEqual(MasterCertificate.RawData)) {
                    throw new SecurityException("Signature certificate not issued by master certificate");
                }
                // Looks for a new master among the embedded certificates: one whose strict chain
                // to TrustAnchorCA has the current master at index 1 and whose basic constraints
                // mark it as a CA. The first match wins and ends the loop.
                foreach (X509Certificate2 c in certificates) {
                    X509Certificate2[] cms_chain = CertificateChecker.ValidateCertificateChain(c, UserExtraStore, TrustAnchorCA, ChainVerificationPolicy.StrictPKIX, false);
                    bool found = false;
                    if (cms_chain != null) {
                        if ((cms_chain.Length >= 2) && cms_chain[1].RawData.SequenceEqual(MasterCertificate.RawData)) {
                            foreach (X509Extension ext in c.Extensions) {
                                if (ext.Oid.Value.Equals("2.5.29.19")) {
                                    X509BasicConstraintsExtension bext = ext as X509BasicConstraintsExtension;
                                    if ((bext != null) && bext.CertificateAuthority) {
                                        Trace.TraceInformation("CMS contains a new master certificate (provision it)");
                                        MasterCertificate = c;
                                        found = true;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    if (found) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The stream is hashed from its current position to its end.
        /// </summary>
        public void ValidateFirmware(Stream fwdata, byte[] cmsdata) {
            if (fwdata == null) {
                throw new ArgumentNullException("fwdata");
            }
            if (cmsdata == null) {
                throw new ArgumentNullException("cmsdata");
            }
            ValidateContent(cmsdata, fwdata);
        }

        /// <summary>
        /// For a CMS that encloses the firmware itself, so no detached stream is hashed.
        /// </summary>
        public void ValidateFirmware(byte[] cmsdata) {
            if (cmsdata == null) {
                throw new ArgumentNullException("cmsdata");
            }
            ValidateContent(cmsdata, null);
        }

#pragma warning restore 1591 

    }
}

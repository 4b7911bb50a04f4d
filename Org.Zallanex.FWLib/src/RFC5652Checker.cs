/*
 * Verifies a CMS SignedData structure signer by signer. Each SignerInfo is matched to an embedded
 * certificate, and the content digest is computed from the detached stream or the enclosed octets.
 * The signature is verified over the signed attributes, or over the digest when there are none,
 * with RSA PKCS#1 v1.5, RSA-PSS or ECDSA. The ContentType and MessageDigest attributes are then
 * checked. A single timestamp token in the unsigned attributes is validated recursively against
 * the timestamp anchor, and its time becomes the time at which the signer chain is built to
 * TrustAnchor. After each signer passes, SpecificAnalysis lets a caller add its own checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using Org.Zallanex.Crypto;
using System.Diagnostics;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;

namespace Org.Zallanex.FWLib {
    /// <summary>
    /// Passed to SpecificAnalysis subscribers once per signer, after that signer's signature,
    /// attributes and chain have all passed.
    /// </summary>
    internal class CMSEventArgs : EventArgs {
        internal X509Certificate2[] Chain { get; set; }
        internal X509Certificate2 SignerCertificate { get; set; }
    }


    internal class RFC5652Checker {

        /// <summary>
        /// Anchor for signer chains. TimestampTrustAnchor becomes the anchor of the nested checker
        /// that validates timestamp tokens.
        /// </summary>
        X509Certificate2 TrustAnchor;
        X509Certificate2 TimestampTrustAnchor;

        /// <summary>
        /// Raised synchronously for each signer, so a subscriber that throws stops validation of
        /// the remaining signers.
        /// </summary>
        internal event EventHandler<CMSEventArgs> SpecificAnalysis;

#pragma warning disable 1591

        internal RFC5652Checker(X509Certificate2 TrustAnchor, X509Certificate2 TimestampTrustAnchor) {
            this.TrustAnchor = TrustAnchor;
            this.TimestampTrustAnchor = TimestampTrustAnchor;
        }


        /// <summary>
        /// content is the detached data, or null when the CMS encloses it. certificates receives
        /// every embedded certificate, and firstchain receives the validated chain of the first
        /// SignerInfo. userextrastore supplies extra certificates for chain building. Any failure
        /// ends in an exception.
        /// </summary>
        internal void ValidateCMS(byte[] cmsdata, Stream content, ChainVerificationPolicy policy, out X509Certificate2Collection certificates, out X509Certificate2[] firstchain, X509Certificate2Collection userextrastore = null) {
            Trace.TraceInformation("Validate CMS");
            Trace.Indent();
            // Parse CMS
            ContentInfo contentinfo = ContentInfo.GetInstance(Asn1Sequence.GetInstance(cmsdata));

            // Only SignedData is accepted; any other content type, or a null one, reaches the
            // exception at the end.
            if ((contentinfo.ContentType != null) && (contentinfo.ContentType.Equals(CmsObjectIdentifiers.SignedData))) {
                // Content is signed data (As described in RFC 5652)
                SignedData sigdata = SignedData.GetInstance(contentinfo.Content);
                // Get signed or enveloped content type
                DerObjectIdentifier cType = sigdata.EncapContentInfo.ContentType;
                // Get certificate(s)
                Trace.TraceInformation("Certificates:");
                // Filled before any signer is examined, because both signer lookup and chain
                // building search it.
                certificates = new X509Certificate2Collection();
                if (sigdata.Certificates != null) {
                    foreach (Asn1Encodable certificate in sigdata.Certificates) {
                        X509Certificate2 c = new X509Certificate2(certificate.GetEncoded());
                        Trace.TraceInformation("  " + c.Subject);
                        certificates.Add(c);
                    }
                }
                firstchain = null;
                // Every signer hashes a detached stream from where it stood on entry.
                long contentstart = ((content != null) && content.CanSeek) ? content.Position : 0;
                // Get signers
                if ((sigdata.SignerInfos == null) || (sigdata.SignerInfos.Count == 0)) {
                    // At least one signer is required; with none, the CMS would pass without any
                    // signature being verified.
                    throw new CryptographicException("No SignerInfo in CMS");
                }
                foreach (Asn1Encodable item in sigdata.SignerInfos) {
                    SignerInfo signerinfo = SignerInfo.GetInstance(item);
                    X509Certificate2 signerCertificate = null;
                    // Get signature certificate
                    // Get signer Info
                    if (signerinfo.SignerID.IsTagged) {
                        // Signer is identified by SubjectKeyIdentification
                        Asn1OctetString identification = Asn1OctetString.GetInstance(signerinfo.SignerID.ID);
                        // BitConverter gives a string such as "0A-1B-2C", and removing the dashes
                        // gives "0A1B2C", the hex string that Find expects. validOnly is false, so
                        // certificates are found whatever their validity; validity is left to the
                        // chain step.
                        X509Certificate2Collection found = certificates.Find(X509FindType.FindBySubjectKeyIdentifier, BitConverter.ToString(identification.GetOctets()).Replace("-", ""), false);
                        if (found.Count > 0) {
                            signerCertificate = found[0];
                        } else {
                            throw new CryptographicException("Invalid SubjectKeyIdentifier in SignerInfo");
                        }
                    } else {
                        // Signer is identified by IssuerAndSerialNumber
                        IssuerAndSerialNumber isn = IssuerAndSerialNumber.GetInstance(signerinfo.SignerID.ID);
                        // Serials are compared as numbers. A certificate SerialNumber of "00A1"
                        // parses as hex to 161 and matches an ASN.1 serial of 161 despite the
                        // leading zeros. If several certificates match, the last one is kept.
                        BigInteger SN = isn.SerialNumber.Value;
                        byte[] issuer = isn.Name.GetEncoded();
                        foreach (X509Certificate2 c in certificates) {
                            if (c.IssuerName.RawData.SequenceEqual(issuer) && SN.Equals(new BigInteger(c.SerialNumber, 16))) {
                                signerCertificate = c;
                            }
                        }
                    }
                    // Reached when no embedded certificate matched both issuer and serial.
                    if (signerCertificate == null) {
                        throw new CryptographicException("Invalid SIgnerIndentifier in SignerInfo");
                    }
                    // Get digest parameters
                    Oid hashoid = Oid.FromOidValue(signerinfo.DigestAlgorithm.Algorithm.Id, OidGroup.HashAlgorithm);
                    // FriendlyName is lower case, for example "sha256". Upper-casing gives
                    // "SHA256", which equals HashAlgorithmName.SHA256, so the ECDSA comparisons
                    // below work.
                    HashAlgorithmName hashname = new HashAlgorithmName(hashoid.FriendlyName.ToUpper());
                    HashAlgorithm hash = HashAlgorithm.Create(hashoid.FriendlyName);
                    byte[] msgDigest = null;
                    // A detached stream is read from its position on entry to the end.
                    if (content != null) {
                        if (content.CanSeek) {
                            // Rewinding matters once an earlier signer's ComputeHash has left the
                            // stream at its end; a stream entered at position 128 is hashed from
                            // 128 for every signer.
                            content.Position = contentstart;
                        }
                        msgDigest = hash.ComputeHash(content);
                    } else if (sigdata.EncapContentInfo.Content != null) {
                        // Content is enclosed to CMS
                        byte[] enclosed = ((Asn1OctetString) sigdata.EncapContentInfo.Content).GetOctets();
                        Trace.TraceInformation("Enveloped content (size=" + enclosed.Length.ToString() + ")");
                        // The hash covers only the octets inside the OCTET STRING, without its tag
                        // and length.
                        msgDigest = hash.ComputeHash(enclosed);
                    }
                    // Check authenticated attributes Signature
                    bool success = false;
                    // The signature covers the DER re-encoding of the signed attributes, which tie
                    // in the content by the MessageDigest check below; without signed attributes
                    // it covers the content digest itself.
                    byte[] signedhash = (signerinfo.AuthenticatedAttributes != null) ? hash.ComputeHash(signerinfo.AuthenticatedAttributes.GetEncoded("DER")) : msgDigest;
                    // The signature algorithm decides the key type and padding. If the certificate
                    // lacks the matching key type, the mismatch exception is thrown.
                    if (signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(PkcsObjectIdentifiers.RsaEncryption)) {
                        RSA rsakey = signerCertificate.GetRSAPublicKey();
                        if (rsakey == null) {
                            throw new CryptographicException("Mismatch between certificate & signature");
                        }
                        Trace.TraceInformation("Psa PKCS1 v1.5 with " + hashname.ToString());
                        success = rsakey.VerifyHash(signedhash, signerinfo.EncryptedDigest.GetOctets(), hashname, RSASignaturePadding.Pkcs1);
                    } else if (signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(PkcsObjectIdentifiers.IdRsassaPss)) {
                        Asn1Encodable pssparam = signerinfo.DigestEncryptionAlgorithm.Parameters;
                        if (pssparam == null) {
                            throw new CryptographicException("RSASSA-PSS signature must specify algorithm parameters");
                        }
                        // These checks make the parameters match what .NET's
                        // RSASignaturePadding.Pss applies: the same hash as the digest, MGF1 and
                        // the standard trailer field.
                        RsassaPssParameters pss = RsassaPssParameters.GetInstance(pssparam.ToAsn1Object());
                        if (!pss.HashAlgorithm.Algorithm.Equals(signerinfo.DigestAlgorithm.Algorithm)) {
                            throw new CryptographicException("RSASSA-PSS signature parameters specified incorrect hash algorithm");
                        }
                        if (!pss.MaskGenAlgorithm.Algorithm.Equals(PkcsObjectIdentifiers.IdMgf1)) {
                            throw new CryptographicException("RSASSA-PSS signature parameters specified unknown MGF");
                        }
                        if (pss.TrailerField.Value.IntValue != 1) {
                            throw new CryptographicException("RSASSA-PSS signature parameters must have trailerField of 1");
                        }
                        RSA rsakey = signerCertificate.GetRSAPublicKey();
                        if (rsakey == null) {
                            throw new CryptographicException("Mismatch between certificate & signature");
                        }
                        Trace.TraceInformation("Psa PKCS1 v2.1 (PSS) with " + hashname.ToString());
                        success = rsakey.VerifyHash(signedhash, signerinfo.EncryptedDigest.GetOctets(), hashname, RSASignaturePadding.Pss);
                    } else if (signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha1) ||
                        signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha256) ||
                        signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha384) ||
                        signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha512)) {
                        ECDsa ecdsakey = signerCertificate.GetECDsaPublicKey();
                        if (ecdsakey == null) {
                            throw new CryptographicException("Mismatch between certificate & signature");
                        }
                        // The hash named by the ECDSA algorithm must equal the digest algorithm;
                        // for example, ecdsa-with-SHA256 together with a sha384 digest is
                        // rejected.
                        if ((signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha1) && (hashname != HashAlgorithmName.SHA1)) ||
                            (signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha256) && (hashname != HashAlgorithmName.SHA256)) ||
                            (signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha384) && (hashname != HashAlgorithmName.SHA384)) ||
                            (signerinfo.DigestEncryptionAlgorithm.Algorithm.Equals(X9ObjectIdentifiers.ECDsaWithSha512) && (hashname != HashAlgorithmName.SHA512))) {
                            throw new CryptographicException("ECDsawith specified incorrect hash algorithm");
                        }
                        Trace.TraceInformation("ECDSA with " + hashname.ToString());
                        // CMS carries an ECDSA signature as a DER SEQUENCE of r and s, while
                        // ECDsa.VerifyHash takes the fixed-width r||s form.
                        byte[] ebuffer = ECDSALib.SignatureDerToRaw(0, signerinfo.EncryptedDigest.GetOctets());

                        success = ecdsakey.VerifyHash(signedhash, ebuffer);
                    } else {
                        throw new CryptographicException("Not supported DigestEncryptionAlgorithm in SignerInfo");
                    }
                    if (!success) {
                        throw new CryptographicException("Invalid signature");
                    }
                    // Check authenticated attributes content
                    DateTime time = DateTime.Now;
                    // Attributes are examined only after the signature check, so every value read
                    // here is already known to be signed.
                    AttributeTable atts = (signerinfo.AuthenticatedAttributes != null) ? new AttributeTable(signerinfo.AuthenticatedAttributes) : null;
                    if (atts != null) {
                        // Check Content type
                        Asn1EncodableVector attrib = atts.GetAll(CmsAttributes.ContentType);
                        // Exactly one ContentType attribute holding one value is allowed, and that
                        // value must equal the eContentType read from the CMS.
                        switch (attrib.Count) {
                            case 0:
                                throw new CryptographicException("ContentType not found");
                            case 1:
                                Asn1Set vals = ((Org.BouncyCastle.Asn1.Cms.Attribute) attrib[0]).AttrValues;
                                if (vals.Count != 1) {
                                    throw new CryptographicException("ContentType attribute MUST have a single attribute value");
                                }
                                Asn1Object contentType = vals[0].ToAsn1Object();
                                if (!(contentType is DerObjectIdentifier)) {
                                    throw new CryptographicException("ContentType attribute invalid");
                                }
                                if (!((DerObjectIdentifier) contentType).Equals(cType)) {
                                    throw new CryptographicException("ContentType attribute value does not match eContentType");
                                }
                                break;
                            default:
                                throw new CryptographicException("SignedAttributes MUST NOT include multiple instances of ContentType attribute");
                        }
                        // Check Message Digest
                        attrib = atts.GetAll(CmsAttributes.MessageDigest);
                        // Exactly one MessageDigest attribute holding one OCTET STRING is allowed,
                        // and it must equal msgDigest computed above from the detached stream or
                        // the enclosed octets.
                        switch (attrib.Count) {
                            case 0:
                                throw new CryptographicException("MessageDigest not found");
                            case 1:
                                Asn1Set vals = ((Org.BouncyCastle.Asn1.Cms.Attribute) attrib[0]).AttrValues;
                                if (vals.Count != 1) {
                                    throw new CryptographicException("MessageDigest attribute MUST have a single attribute value");
                                }
                                Asn1Object msgDig = vals[0].ToAsn1Object();
                                if (!(msgDig is Asn1OctetString)) {
                                    throw new CryptographicException("MessageDigest not found");
                                }
                                if (!((Asn1OctetString)msgDig).GetOctets().SequenceEqual(msgDigest)) {
                                    throw new CryptographicException("MessageDigest attribute value does not match calculated value");
                                }
                                break;
                            default:
                                throw new CryptographicException("SignedAttributes MUST NOT include multiple instances of MessageDigest attribute");
                        }
                    }
                    // Check validity with trusted timestamp
                    if (signerinfo.UnauthenticatedAttributes != null) {
                        // Unauthenticated attributes are available
                        AttributeTable uatts = new AttributeTable(signerinfo.UnauthenticatedAttributes);
                        if (uatts != null) {
                            Asn1EncodableVector attrib = uatts.GetAll(PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
                            // With no token the current time stays in use; more than one token is
                            // rejected.
                            switch (attrib.Count) {
                                case 0:
                                    // No timestamp => Expiration verified at present
                                    break;
                                case 1:
                                    // Found one timestamp, check it's validity
                                    Asn1Set vals = ((Org.BouncyCastle.Asn1.Cms.Attribute) attrib[0]).AttrValues;
                                    if (vals.Count != 1) {
                                        throw new CryptographicException("Timestamp attribute MUST have a single attribute value");
                                    }
                                    Asn1Object tstamp = vals[0].ToAsn1Object();
                                    Trace.TraceInformation("Time Stamp Token");
                                    // The token is a CMS of its own. It is verified against the
                                    // timestamp anchor with no detached content, so its TSTInfo is
                                    // taken as enclosed content, and this checker's subscribers
                                    // are not called for it.
                                    RFC5652Checker tstcheck = new RFC5652Checker(TimestampTrustAnchor, null);
                                    X509Certificate2Collection certsts;
                                    X509Certificate2[] fchain;
                                    tstcheck.ValidateCMS(tstamp.GetDerEncoded(), null, policy, out certsts, out fchain, userextrastore);
                                    // Binds the token to this signer by hashing the signer's
                                    // signature value; the returned time replaces the current time
                                    // for the chain check.
                                    time = RFC3161Checker.ValidateTimeStamp(tstamp.GetDerEncoded(), signerinfo.EncryptedDigest.GetOctets());
                                    Trace.TraceInformation("Date = " + time.ToString());
                                    break;
                                default:
                                    throw new CryptographicException("Multiple instances of TImestamp attribute");
                            }
                        }
                    }
                    // Chain candidates are the caller's store followed by the embedded
                    // certificates.
                    X509Certificate2Collection total = new X509Certificate2Collection();
                    if (userextrastore != null) {
                        total.AddRange(userextrastore);
                    }
                    total.AddRange(certificates);
                    // The chain check receives the timestamp's time when a token was verified, and
                    // the current time otherwise.
                    X509Certificate2[] cms_chain = CertificateChecker.ValidateCertificateChain(signerCertificate, total, TrustAnchor, time, policy, true);
                    // Only the first SignerInfo in CMS order sets firstchain; chains of later
                    // signers are still validated.
                    if (firstchain == null) {
                        firstchain = cms_chain;
                    }
                    // Raised only after every check for this signer has passed.
                    if (SpecificAnalysis != null) {
                        CMSEventArgs e = new CMSEventArgs { Chain = cms_chain, SignerCertificate = signerCertificate };
                        SpecificAnalysis(this, e);
                    }
                    Trace.TraceInformation("Verification OK");
                }
            } else {
                throw new CryptographicException("CMS content not supported");
            }
            Trace.Unindent();
        }

#pragma warning restore 1591

    }
}

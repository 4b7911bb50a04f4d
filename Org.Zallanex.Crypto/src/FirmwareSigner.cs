/*
 * Builds CMS SignedData for a firmware and, when a timestamper is given, an RFC 3161 timestamp
 * token over the signature. ComputeCMS hashes the input, gathers the certificates to embed and
 * passes them to SignedContent. SignedContent builds the signed attributes, signs their DER
 * through FirmwareSignerBinary and wraps the result in a ContentInfo. TimeStampToken calls
 * SignedContent again, with the timestamper as signer and a TSTInfo as content. It passes no
 * timestamper, so the recursion stops after one level.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.Zallanex.Crypto;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using Time = Org.BouncyCastle.Asn1.Cms.Time;

namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// RFC 5652 SignedData of a firmware, with an optional RFC 3161 timestamp token made here with
    /// the timestamper certificate's own key.
    /// </summary>
    public static class FirmwareSigner {

        /// <summary>
        /// Policy of the timestamp tokens made here, under the maker's arc.
        /// </summary>
        static readonly DerObjectIdentifier TimeStampPolicy = new DerObjectIdentifier("1.3.6.1.4.1.3833.7777.1");

        /// <summary>
        /// A DER ContentInfo of SignedData, signed by signer with one SignerInfo. The digest is the
        /// hash of the firmware, or the bytes of the hash input as they are; only Envelop puts the
        /// firmware in the CMS. Every caller passes interactive false: the keys are used without
        /// asking the user.
        /// </summary>
        public static byte[] ComputeCMS(X509Certificate2 signer, X509Certificate2 timestamper, CmsChain chain, X509Certificate2 newMaster, Stream input, InputDataType inputDataType, bool interactive, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            // Stays null unless the type is Envelop; a null content makes SignedContent leave
            // eContent out, which gives a detached signature.
            byte[] content = null;
            byte[] digest;
            using (HashAlgorithm hash = CryptoConfig.CreateFromName(hashAlgorithm.Name) as HashAlgorithm) {
                // In Hash mode the input bytes are taken as the digest as they are, so the caller
                // must supply a digest of hashAlgorithm, e.g. 32 bytes for SHA256; the hash object
                // is not used here.
                if (inputDataType == InputDataType.Hash) {
                    digest = ReadAll(input);
                } else if (inputDataType == InputDataType.Envelop) {
                    content = ReadAll(input);
                    digest = hash.ComputeHash(content);
                } else {
                    // Hashes the firmware straight from the stream instead of first reading it
                    // into memory.
                    digest = hash.ComputeHash(input);
                }
            }
            // The signer's own certificate is embedded in every case, signonly included.
            X509Certificate2Collection certificates = new X509Certificate2Collection(signer);
            if (chain != CmsChain.signonly) {
                X509Certificate2[] signerChain = BuildChain(signer);
                // A chain of one element means no issuer was found, or that the signer is
                // self-signed; fullchain and signmaster refuse both.
                if (signerChain.Length < 2) {
                    throw new Exception("Master of '" + signer.Subject + "' not found in " + CertificateStore.C2S(PKIConfiguration.PKICA) + " !");
                }
                // signmaster adds only element 1, the direct issuer. fullchain adds every element
                // above the signer, including the root when it was reached: for signer,
                // intermediate and root that adds two certificates.
                certificates.AddRange((chain == CmsChain.signmaster) ? signerChain.Skip(1).Take(1).ToArray() : signerChain.Skip(1).ToArray());
            }
            // newMaster is only embedded, never used to sign, and it is added whatever chain says.
            if (newMaster != null) {
                certificates.Add(newMaster);
            }
            return SignedContent(signer, certificates, CmsObjectIdentifiers.Data, content, digest, timestamper, hashAlgorithm, padding).GetDerEncoded();
        }

        /// <summary>
        /// Used both for the firmware signature and for the timestamp token. contentType goes into
        /// the content-type attribute and into encapContentInfo, and a null content leaves eContent
        /// absent.
        /// </summary>
        static ContentInfo SignedContent(X509Certificate2 signer, X509Certificate2Collection certificates, DerObjectIdentifier contentType, byte[] content, byte[] digest, X509Certificate2 timestamper, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            AlgorithmIdentifier digestAlgorithm = DigestAlgorithm(hashAlgorithm);
            // The signature covers the DER of this SET with its own tag 0x31, as RFC 5652
            // requires, rather than the [0] tag it carries inside SignerInfo. SigningTime is the
            // local clock in UTC.
            Asn1Set signedAttributes = new DerSet(new Asn1EncodableVector(
                new Attribute(CmsAttributes.ContentType, new DerSet(contentType)),
                new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow))),
                new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest)))));
            AsymmetricAlgorithm key = FirmwareSignerBinary.PrivateKey(signer);
            AlgorithmIdentifier signatureAlgorithm;
            // Any padding other than Pss is written as rsaEncryption with NULL parameters, the
            // PKCS#1 v1.5 identifier. For PSS, MGF1 uses the same hash, the salt length is
            // digest.Length (32 for a SHA-256 digest) and the trailer field is 1.
            if (key is RSA) {
                signatureAlgorithm = (padding == RSASignaturePadding.Pss)
                    ? new AlgorithmIdentifier(PkcsObjectIdentifiers.IdRsassaPss, new RsassaPssParameters(digestAlgorithm, new AlgorithmIdentifier(PkcsObjectIdentifiers.IdMgf1, digestAlgorithm), new DerInteger(digest.Length), new DerInteger(1)))
                    : new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
            } else {
                // Hash names other than SHA384 and SHA512 fall through to ecdsa-with-SHA256.
                signatureAlgorithm = new AlgorithmIdentifier(hashAlgorithm.Name switch {
                    "SHA384" => X9ObjectIdentifiers.ECDsaWithSha384,
                    "SHA512" => X9ObjectIdentifiers.ECDsaWithSha512,
                    _ => X9ObjectIdentifiers.ECDsaWithSha256
                });
            }
            byte[] signature;
            using (HashAlgorithm hash = CryptoConfig.CreateFromName(hashAlgorithm.Name) as HashAlgorithm) {
                // ECDSA signs in DER SEQUENCE { r, s } form, the encoding CMS carries. The hash
                // must be the algorithm named in digestAlgorithm, or a verifier cannot recompute
                // it.
                signature = FirmwareSignerBinary.SignHash(key, hash.ComputeHash(signedAttributes.GetEncoded(Asn1Encodable.Der)), hashAlgorithm, padding, DSASignatureFormat.Rfc3279DerSequence);
            }
            Asn1Set unsignedAttributes = null;
            // The token covers the signature value made just above, so it can only be made after
            // signing. It goes into the unsigned attributes, which the signature does not cover.
            if (timestamper != null) {
                ContentInfo token = TimeStampToken(timestamper, signature, hashAlgorithm, padding);
                unsignedAttributes = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(token)));
            }
            // The serial is read as an unsigned big-endian number, so a first byte of 0x80 or more
            // does not make it negative.
            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(X509Name.GetInstance(signer.IssuerName.RawData), new BigInteger(1, signer.SerialNumberBytes.ToArray()))),
                digestAlgorithm, signedAttributes, signatureAlgorithm, new DerOctetString(signature), unsignedAttributes);
            // No CRLs are embedded.
            SignedData signedData = new SignedData(
                new DerSet(digestAlgorithm),
                new ContentInfo(contentType, (content == null) ? null : new DerOctetString(content)),
                new DerSet(certificates.Select(c => (Asn1Encodable) X509CertificateStructure.GetInstance(c.RawData)).ToArray()),
                null,
                new DerSet(signerInfo));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData);
        }

        /// <summary>
        /// A SignedData whose eContent is a TSTInfo over the hash of the signature value, signed by
        /// the timestamper's key.
        /// </summary>
        static ContentInfo TimeStampToken(X509Certificate2 timestamper, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            AlgorithmIdentifier digestAlgorithm = DigestAlgorithm(hashAlgorithm);
            byte[] tstInfo;
            using (HashAlgorithm hash = CryptoConfig.CreateFromName(hashAlgorithm.Name) as HashAlgorithm) {
                // The serial number is 8 random bytes read as positive, so it is at most 64 bits.
                // Accuracy, ordering, nonce, tsa and extensions are all left out, and genTime is
                // the local clock in UTC.
                tstInfo = new TstInfo(TimeStampPolicy,
                    new MessageImprint(digestAlgorithm, hash.ComputeHash(signature)),
                    new DerInteger(new BigInteger(1, RandomNumberGenerator.GetBytes(8))),
                    new DerGeneralizedTime(DateTime.UtcNow),
                    null, null, null, null, null).GetDerEncoded();
                // The TSTInfo is encapsulated, not detached. Its digest comes from the same hash
                // object, which can be reused after ComputeHash. A null timestamper keeps the
                // token from being timestamped itself.
                return SignedContent(timestamper, new X509Certificate2Collection(timestamper), PkcsObjectIdentifiers.IdCTTstInfo, tstInfo, hash.ComputeHash(tstInfo), null, hashAlgorithm, padding);
            }
        }

        /// <summary>
        /// The signer's chain, certificate first, built from the CA stores of PKIConfiguration.
        /// </summary>
        static X509Certificate2[] BuildChain(X509Certificate2 signer) {
            using (X509Chain chain = new X509Chain()) {
                // Stores that cannot be opened here are skipped; the others only supply candidate
                // issuers.
                foreach (X509Store store in PKIConfiguration.PKICA) {
                    if (CertificateStore.TryOpen(store, OpenFlags.ReadOnly)) {
                        chain.ChainPolicy.ExtraStore.AddRange(store.Certificates);
                        store.Close();
                    }
                }
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // AllFlags with revocation off makes Build accept expired, untrusted or partial
                // chains. Its result is not checked, and the elements reached so far are returned;
                // ComputeCMS detects a missing issuer by the length alone.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                chain.Build(signer);
                return chain.ChainElements.Select(e => e.Certificate).ToArray();
            }
        }

        static AlgorithmIdentifier DigestAlgorithm(HashAlgorithmName hashAlgorithm) {
            // The OID comes from .NET's name mapping, and the parameters are left absent rather
            // than NULL.
            return new AlgorithmIdentifier(new DerObjectIdentifier(CryptoConfig.MapNameToOID(hashAlgorithm.Name)));
        }

        static byte[] ReadAll(Stream input) {
            using (MemoryStream memory = new MemoryStream()) {
                // Copies from the stream's current position to its end.
                input.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}

/*
 * Checks that an RFC 3161 timestamp token covers a given signature value and returns the token's
 * generation time in local time. The token's CMS content must be a TSTInfo. Its message imprint
 * must equal the hash of encryptedDigest, computed with the imprint's own algorithm. Only this
 * binding is checked here; RFC5652Checker verifies the token's signature before this method is
 * called.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Security;
using System.Security.Cryptography;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;

namespace Org.Zallanex.FWLib {
    class RFC3161Checker {
        internal static DateTime ValidateTimeStamp(byte[] cms, byte[] encryptedDigest) {
            SignedData sigdata = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Sequence.GetInstance(cms)).Content);
            if (!sigdata.EncapContentInfo.ContentType.Equals(PkcsObjectIdentifiers.IdCTTstInfo)) {
                throw new SecurityException("Invalid timestamped CMS (Content is not a TSTInfo)");
            }
            TstInfo tst = TstInfo.GetInstance(Asn1Object.FromByteArray(Asn1OctetString.GetInstance(sigdata.EncapContentInfo.Content).GetOctets()));
            byte[] tsthash = tst.MessageImprint.GetHashedMessage();
            // The imprint's OID maps to a .NET friendly name such as "sha256", which
            // HashAlgorithm.Create accepts.
            string hname = Oid.FromOidValue(tst.MessageImprint.HashAlgorithm.Algorithm.Id, OidGroup.HashAlgorithm).FriendlyName;
            HashAlgorithm hash = HashAlgorithm.Create(hname);
            byte[] thash = hash.ComputeHash(encryptedDigest);
            if (!tsthash.SequenceEqual(thash)) {
                throw new SecurityException("Invalid timestamped CMS (TST Hash not correspond to CMS)");
            }
            return tst.GenTime.ToDateTime().ToLocalTime();
        }

    }
}

using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;

namespace Org.Zallanex.Crypto {
    /// <summary>
    /// ECDSA signature encodings.
    /// </summary>
    public static class ECDSALib {

        static readonly int[] ComponentSizes = { 32, 48, 66 };

        /// <summary>
        /// Turns a DER SEQUENCE { r, s } into r||s, each padded to size bytes. Size 0 takes the
        /// component size of P-256, P-384 or P-521 that fits the signature.
        /// </summary>
        public static byte[] SignatureDerToRaw(int size, byte[] der) {
            Asn1Sequence seq = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(der));
            if (seq.Count != 2) {
                throw new CryptographicException("Invalid ECDSA DER signature");
            }
            byte[] r = DerInteger.GetInstance(seq[0]).PositiveValue.ToByteArrayUnsigned();
            byte[] s = DerInteger.GetInstance(seq[1]).PositiveValue.ToByteArrayUnsigned();
            int longest = Math.Max(r.Length, s.Length);
            if (size == 0) {
                size = ComponentSizes.FirstOrDefault(c => c >= longest);
            }
            if ((size == 0) || (longest > size)) {
                throw new CryptographicException("ECDSA signature component larger than " + size + " bytes");
            }
            byte[] raw = new byte[2 * size];
            Array.Copy(r, 0, raw, size - r.Length, r.Length);
            Array.Copy(s, 0, raw, 2 * size - s.Length, s.Length);
            return raw;
        }
    }
}

using System.Collections.Generic;
using Org.BouncyCastle.Asn1;

namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// DER encodings of single ASN.1 values.
    /// </summary>
    public static class ASN1Helper {

        /// <summary>
        /// PrintableString; a character outside its set is refused.
        /// </summary>
        public static byte[] EncodePrintableString(string value) {
            return new DerPrintableString(value, true).GetDerEncoded();
        }

        /// <summary>
        /// OBJECT IDENTIFIER from its dotted form.
        /// </summary>
        public static byte[] EncodeOID(string oid) {
            return new DerObjectIdentifier(oid).GetDerEncoded();
        }

        /// <summary>
        /// INTEGER.
        /// </summary>
        public static byte[] EncodeInteger(int value) {
            return new DerInteger(value).GetDerEncoded();
        }

        /// <summary>
        /// SEQUENCE around the given, already encoded, contents.
        /// </summary>
        public static byte[] EncodeStructure(byte[] contents) {
            List<byte> der = new List<byte> { 0x30 };
            if (contents.Length < 0x80) {
                der.Add((byte) contents.Length);
            } else {
                List<byte> length = new List<byte>();
                for (int l = contents.Length; l > 0; l >>= 8) {
                    length.Insert(0, (byte) l);
                }
                der.Add((byte) (0x80 | length.Count));
                der.AddRange(length);
            }
            der.AddRange(contents);
            return der.ToArray();
        }
    }
}

/*
 * Options for binarywithkey, which signs with a named key from a crypto provider. It derives from
 * OptionVerbose rather than OptionCommon, so it repeats --machine and --pss but has no --signer.
 */
using System.Security.Cryptography;
using CommandLine;
using Org.Zallanex.PKIToolbox;

namespace fwsign {

    [Verb("binarywithkey", HelpText = "Sign a firmware in binary with a key")]
    internal class OptionBinaryKey : OptionVerbose {
        [Option("machine", HelpText = "Machine certificate (user default)")]
        public bool Machine { get; set; }
        [Option("provider", HelpText = "Cryptographic provider key storage to use", Default = "core")]
        public string ProviderStr { private get; set; }
        /// <summary>
        /// Resolved from the provider name on every read. ProviderStr's getter is private, so other
        /// code reads this property instead.
        /// </summary>
        public CryptoProvider Provider => CryptoProvider.GetPropValue(ProviderStr);
        [Option('k', "key", Required = true, HelpText = "Key Name")]
        public string Key { get; set; }
        [Option("pss", HelpText = "PKCS1 v2.1 PSS for RSA (v1.5 default)")]
        public bool PSS { private get; set; }
        /// <summary>
        /// --pss selects RSA PSS padding; otherwise PKCS#1 v1.5 is used.
        /// </summary>
        public RSASignaturePadding Padding => PSS ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
        [Option('f', "firmware", Required = false, HelpText = "Firmware file name")]
        public string FirmwareFile { get; set; }
        [Option('h', "hash", Required = false, HelpText = "Hash file name")]
        public string HashFile { get; set; }
        [Option('o', "output", Required = true, HelpText = "Binary Signature output file name")]
        public string BinaryFile { get; set; }
        [Option('r', "raw", HelpText = "Raw (r, s for ECDSA) instead of DER encoded signature")]
        public bool Raw { get; set; }
    }
}

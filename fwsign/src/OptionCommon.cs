/*
 * Options shared by the cms and binary verbs: store scope, RSA padding choice and the signer's
 * common name.
 */
using System.Security.Cryptography;
using CommandLine;

namespace fwsign {
    internal class OptionCommon : OptionVerbose {
        [Option("machine", HelpText = "Machine certificate (user default)")]
        public bool Machine { get; set; }
        [Option("pss", HelpText = "PKCS1 v2.1 PSS for RSA (v1.5 default)")]
        public bool PSS { private get; set; }
        /// <summary>
        /// PSS when --pss is set, PKCS#1 v1.5 otherwise. PSS has a private getter, so code reads
        /// Padding.
        /// </summary>
        public RSASignaturePadding Padding => PSS ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
        [Option('s', "signer", Required = true, HelpText = "Signer Common Name")]
        public string Signer { get; set; }
    }
}

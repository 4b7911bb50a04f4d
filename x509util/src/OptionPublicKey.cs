/*
 * Options for the publickey verb.
 */
using CommandLine;

namespace x509util
{
    [Verb("publickey", HelpText = "Get public key of a certificate")]
    internal class OptionPublicKey : OptionBase
    {
        [Option('c', "certificate", HelpText = "Certificate uri (DER format)", Required = true)]
        public string CertificateURI { get; set; }

        /// <summary>
        /// Names ending in ".pem" get PEM, other names get raw key bytes, and null defaults to
        /// CN-pub.pem.
        /// </summary>
        [Option('o', "out", HelpText = "PEM or binary Output file (default 'CommonName'-pub.pem")]
        public string Output { get; set; }
    }
}

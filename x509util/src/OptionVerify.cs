/*
 * Options for the verify verb, which runs the chain check with the JustVerify policy.
 */
using CommandLine;

namespace x509util
{
    [Verb("verify", HelpText = "Verify a certificate")]
    internal class OptionVerify : OptionBase
    {
        [Option('c', "certificate", Required = true, HelpText = "Certificate uri (DER format)")]
        public string CertificateURI { get; set; }
    }
}

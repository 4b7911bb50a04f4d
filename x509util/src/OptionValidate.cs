/*
 * Options for the validate verb, which runs the VerifyAll chain check and returns 1 on
 * SecurityException.
 */
using CommandLine;

namespace x509util
{
    [Verb("validate", HelpText = "Validate and populate CRL for a certificate")]
    internal class OptionValidate : OptionBase
    {
        [Option('c', "certificate", Required = true, HelpText = "Certificate uri (DER format)")]
        public string CertificateURI { get; set; }
    }
}

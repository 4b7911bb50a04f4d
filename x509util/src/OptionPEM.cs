/*
 * Options for the pem verb, which writes a certificate as PEM.
 */
using CommandLine;

namespace x509util
{
    [Verb("pem", HelpText = "Get PEM of a certificate")]
    internal class OptionPEM : OptionBase
    {
        [Option('c', "certificate", HelpText = "Certificate uri (DER format)", Required = true)]
        public string CertificateURI { get; set; }

        /// <summary>
        /// When null, X509Util uses the subject CN plus ".pem".
        /// </summary>
        [Option('o', "out", HelpText = "PEM Output file (default 'CommonName'.pem")]
        public string Output { get; set; }
    }
}

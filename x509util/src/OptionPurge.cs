/*
 * Options for the purge verb, which looks up a Common Name across six stores.
 */
using CommandLine;

namespace x509util
{
    [Verb("purge", HelpText = "Purge a certificate in windows store")]
    internal class OptionPurge : OptionBase
    {
        [Option('c', "certificate", HelpText = "Certificate Common Name", Required = true)]
        public string CertificateCN { get; set; }
    }
}

/*
 * Options for the install verb. X509Util checks the certificate URI first, so a CRL URI given
 * alongside it is ignored.
 */
using CommandLine;

namespace x509util
{
    [Verb("install", HelpText = "Install a certificate or CRL in windows certificate store")]
    class OptionInstall : OptionBase
    {
        [Option('c', "certificate", HelpText = "Certificate uri (DER format)")]
        public string CertificateURI { get; set; }

        [Option("crl", HelpText = "CRL uri (DER format)")]
        public string CRLURI { get; set; }

        [Option("replace", HelpText = "Replace the existing CRL even if it is newer")]
        public bool Replace { get; set; }

        /// <summary>
        /// Chooses the Root store instead of My for certificates, or instead of
        /// CertificateAuthority for CRLs.
        /// </summary>
        [Option("root", HelpText = "Install in root certificate store")]
        public bool Root { get; set; }
    }
}

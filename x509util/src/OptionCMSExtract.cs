/*
 * Options for the cmsextract verb: the CMS file to read, which embedded certificate to take, and
 * where to write it.
 */
using CommandLine;

namespace x509util
{
    [Verb("cmsextract", HelpText = "Extract a certificate from a CMS")]
    internal class OptionCMSExtract : OptionBase
    {
        [Option('c', "cms", HelpText = "CMS file name", Required = true)]
        public string CMSFile { get; set; }

        /// <summary>
        /// Zero-based. X509Util throws for a negative index or one past the end.
        /// </summary>
        [Option('i', "index", Default = 0, HelpText = "Index of the certificate in CMS")]
        public int CertificateIndex { get; set; }

        [Option('o', "output", HelpText = "Output certificate file", Required = true)]
        public string CertificateFile { get; set; }
    }
}

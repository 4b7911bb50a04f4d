/*
 * Options for the cms verb: the signer options from OptionCommon plus inputs, timestamper, chain
 * mode, an optional new master certificate and enveloping.
 */
using CommandLine;

namespace fwsign {

    [Verb("cms", HelpText = "Sign a firmware")]
    internal class OptionCMS : OptionCommon {
        [Option('t', "timestamp", HelpText = "TimeStamper Common Name")]
        public string TimeStamper { get; set; }
        [Option('f', "firmware", Required = false, HelpText = "Firmware file name")]
        public string FirmwareFile { get; set; }
        [Option('h', "hash", Required = false, HelpText = "Hash file name")]
        public string HashFile { get; set; }
        /// <summary>
        /// Kept as a string and parsed into CmsChain by RunCMS, so bad values fail at run time
        /// rather than during argument parsing.
        /// </summary>
        [Option('c', "chain", HelpText = "(fullchain | signonly | signmaster)", Default = "signonly")]
        public string Chain { get; set; }
        [Option('o', "output", Required = true, HelpText = "CMS output file name")]
        public string CMSFile { get; set; }
        [Option("newmaster", HelpText = "New master certificate to add to CMS")]
        public string NewMaster { get; set; }
        [Option("enveloped", HelpText = "Envelop signature")]
        public bool Enveloped { get; set; }
    }
}

/*
 * Options for ecder2raw; with no base class, this verb has no --verbose flag.
 */
using CommandLine;

namespace fwsign {

    [Verb("ecder2raw", HelpText = "Convert a ECC binary DER signature in RAW")]
    internal class OptionECDerToRaw {
        [Option('i', "input", Required = true, HelpText = "DER binary signature file name")]
        public string InputFile { get; set; }
        [Option('o', "output", Required = true, HelpText = "RAW binary signature file name")]
        public string OutputFile { get; set; }
    }
}

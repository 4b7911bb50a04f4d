/*
 * Options for the hash verb: only firmware and output paths, and no --verbose flag.
 */
using CommandLine;

namespace fwsign {

    [Verb("hash", HelpText = "Hash a firmware in binary")]
    internal class OptionHash {
        [Option('f', "firmware", Required = true, HelpText = "Firmware file name")]
        public string FirmwareFile { get; set; }
        [Option('o', "output", Required = true, HelpText = "Hash output file name")]
        public string BinaryFile { get; set; }
    }
}

/*
 * Options for the binary verb: firmware, hash and output paths plus --raw, added to the signer,
 * machine and PSS options of OptionCommon.
 */
using CommandLine;

namespace fwsign {
    [Verb("binary", HelpText = "Sign a firmware in binary")]
    internal class OptionBinary : OptionCommon {
        /// <summary>
        /// Neither input is required by the parser; RunBinary demands one and prefers the firmware.
        /// </summary>
        [Option('f', "firmware", Required = false, HelpText = "Firmware file name")]
        public string FirmwareFile { get; set; }
        [Option('h', "hash", Required = false, HelpText = "Hash file name")]
        public string HashFile { get; set; }
        [Option('o', "output", Required = true, HelpText = "Binary Signature output file name")]
        public string BinaryFile { get; set; }
        [Option('r', "raw", HelpText = "Raw (r, s for ECDSA) instead of DER encoded signature")]
        public bool Raw { get; set; }
    }
}

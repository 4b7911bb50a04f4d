/*
 * Options for the config verb: the XML configuration to validate and the path of the encoded file
 * it produces.
 */
using CommandLine;

namespace fwsign {
    [Verb("config", HelpText = "Generate a DER secure configuration")]
    internal class OptionConfiguration : OptionVerbose {
        [Option('c', "configuration", Required = true, HelpText = "XML Configuration file")]
        public string ConfigurationFile { get; set; }
        [Option('o', "output", Required = true, HelpText = "Output DER Configuration file")]
        public string OutputFile { get; set; }
    }
}

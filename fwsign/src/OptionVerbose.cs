/*
 * Gives each verb class that derives from it a -v/--verbose flag.
 */
using CommandLine;

namespace fwsign {
    internal class OptionVerbose {
        [Option('v', "verbose", HelpText = "Verbose")]
        public bool Verbose { get; set; }
    }
}

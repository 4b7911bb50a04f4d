/*
 * Base options class that every verb's options class inherits, adding the --machine flag.
 */
using CommandLine;

namespace x509util
{
    class OptionBase
    {
        [Option("machine", HelpText = "Machine certificate (user default)")]
        public bool Machine { get; set; }
    }
}

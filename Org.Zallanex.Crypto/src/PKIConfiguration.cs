using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// Where the signing certificates and the CA certificates are looked up, for the user or the
    /// machine.
    /// </summary>
    public static class PKIConfiguration {

        /// <summary>
        /// Stores of the signing certificates with their private keys.
        /// </summary>
        public static X509Store[] PKIStorage { get; private set; }

        /// <summary>
        /// Stores of the CA certificates, the masters among them.
        /// </summary>
        public static X509Store[] PKICA { get; private set; }

        internal static bool Machine { get; private set; }

        static PKIConfiguration() {
            Configure(false, false);
        }

        /// <summary>
        /// Selects the machine or user stores; verbose sends Trace output to the console.
        /// </summary>
        public static void Configure(bool machine, bool verbose) {
            StoreLocation location = machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            Machine = machine;
            PKIStorage = new X509Store[] { new X509Store(StoreName.My, location), new X509Store("PKI Zallanex", location) };
            PKICA = new X509Store[] { new X509Store(StoreName.Root, location), new X509Store(StoreName.CertificateAuthority, location) };
            if (verbose && !Trace.Listeners.OfType<ConsoleTraceListener>().Any()) {
                Trace.Listeners.Add(new ConsoleTraceListener());
                Trace.AutoFlush = true;
            }
        }
    }
}

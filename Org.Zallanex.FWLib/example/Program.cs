/*
 * Checks a signed firmware from the command line, much as a device would. The first argument picks
 * the mode. In "cms" mode a FirmwareChecker is built from a master certificate file and a starting
 * roll-back counter. It then validates either a detached CMS against a firmware file stream or an
 * enveloped CMS alone, and prints the counter and master the checker holds afterwards. In "binary"
 * mode a FirmwareBinarySignatureChecker checks a bare signature over a precomputed SHA-256 hash.
 * Exit codes are 0 on success, 1 when anything throws, and 2 on a usage error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.Zallanex.Crypto;
using Org.Zallanex.FWLib;

namespace Org.Zallanex.FWLib.Example {
    /// <summary>
    /// Checks a signed firmware as a device does:
    ///   example cms CMS MASTER RBC [FIRMWARE]       (FIRMWARE left out for an enveloped CMS)
    ///   example binary HASH SIGNATURE SIGNER [--raw] [--pss]
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            // Library trace output goes to the console. AutoFlush makes those messages appear even
            // when an exception ends the run right after.
            Trace.Listeners.Add(new ConsoleTraceListener());
            Trace.AutoFlush = true;
            try {
                if ((args.Length >= 4) && (args[0] == "cms")) {
                    // int.Parse throws on a non-numeric counter; the catch below turns that into
                    // "Invalid: ..." and exit code 1.
                    FirmwareChecker checker = new FirmwareChecker(X509CertificateLoader.LoadCertificateFromFile(args[2]), int.Parse(args[3]), ChainVerificationPolicy.JustVerify);
                    byte[] cms = System.IO.File.ReadAllBytes(args[1]);
                    // A fifth argument means the CMS is detached and the firmware comes from a
                    // separate file; without it the content must be enveloped in the CMS.
                    if (args.Length > 4) {
                        using (FileStream firmware = System.IO.File.OpenRead(args[4])) {
                            checker.ValidateFirmware(firmware, cms);
                        }
                    } else {
                        checker.ValidateFirmware(cms);
                    }
                    Console.WriteLine("Firmware valid");
                    // These are read after validation because the tests show a CMS can raise the
                    // counter and replace the master certificate.
                    Console.WriteLine("Roll-back counter: " + checker.RollBackCounter);
                    Console.WriteLine("Master: " + checker.MasterCertificate.Subject);
                    Console.WriteLine(checker.MasterCertificate.ExportCertificatePem());
                } else if ((args.Length >= 4) && (args[0] == "binary")) {
                    FirmwareBinarySignatureChecker checker = new FirmwareBinarySignatureChecker(X509CertificateLoader.LoadCertificateFromFile(args[3]));
                    byte[] hash = System.IO.File.ReadAllBytes(args[1]);
                    byte[] signature = System.IO.File.ReadAllBytes(args[2]);
                    // args.Contains searches every argument, so the flags may come in any order
                    // after the three file paths.
                    RSASignaturePadding padding = args.Contains("--pss") ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
                    if (args.Contains("--raw")) {
                        // The raw variant is the one the tests pair with signatures made by
                        // fwsign's "-r" option; the other takes the default encoding.
                        checker.ValidateHashRAW(hash, signature, HashAlgorithmName.SHA256, padding);
                    } else {
                        checker.ValidateHash(hash, signature, HashAlgorithmName.SHA256, padding);
                    }
                    Console.WriteLine("Signature valid");
                } else {
                    Console.Error.WriteLine("Usage: example cms CMS MASTER RBC [FIRMWARE]");
                    Console.Error.WriteLine("       example binary HASH SIGNATURE SIGNER [--raw] [--pss]");
                    return 2;
                }
            } catch (Exception ex) {
                // Only the message is printed, and any exception type gives exit code 1.
                Console.Error.WriteLine("Invalid: " + ex.Message);
                return 1;
            }
            return 0;
        }
    }
}

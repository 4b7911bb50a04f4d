/*
 * Entry point of a certificate command-line tool: the CommandLine parser picks one verb, and Main
 * dispatches it to a matching Run...AndReturnExitCode handler. Most handlers choose CurrentUser or
 * LocalMachine stores from --machine, then install, purge, check or export a certificate through
 * external helper classes. BouncyCastle ASN.1 types rebuild a SubjectPublicKeyInfo for PEM keys
 * and unwrap CMS SignedData for extraction. Handlers return 0 on success, and exceptions they let
 * escape are caught in Main, which prints them in red and returns 1.
 */
using CommandLine;
using CommandLine.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.Zallanex.Crypto;
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace x509util
{
    public class X509Util
    {
        static public int Main(string[] args)
        {
            // Tracing Output
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            // AutoFlush writes each Trace message to the console at once instead of buffering it.
            Trace.AutoFlush = true;

            try
            {
                // MapResult runs the lambda whose parameter type matches the parsed verb. Parse
                // failures, such as an unknown verb, a missing required option or a help request,
                // reach errs and give exit code 1.
                return Parser.Default.ParseArguments<OptionInstall, OptionPurge, OptionValidate, OptionVerify, OptionPublicKey, OptionPEM, OptionCMSExtract>(args)
                    .MapResult(
                        (OptionInstall opts) => RunInstallAndReturnExitCode(opts),
                        (OptionValidate opts) => RunValidateAndReturnExitCode(opts),
                        (OptionVerify opts) => RunVerifyAndReturnExitCode(opts),
                        (OptionPurge opts) => RunPurgeAndReturnExitCode(opts),
                        (OptionPublicKey opts) => RunPublicKeyAndReturnExitCode(opts),
                        (OptionPEM opts) => RunPEMAndReturnExitCode(opts),
                        (OptionCMSExtract opts) => RunCMSExtractAndReturnExitCode(opts),

                        errs => 1);
            }
            catch (SecurityException ex)
            {
                // The colour is reset after writing so later console output is not left red.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine("SecurityException: " + ex.Message);
                Console.Error.Flush();
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(ex.Message);
                Console.Error.Flush();
                Console.ResetColor();

                // Only general exceptions get a stack trace, printed uncoloured after the message;
                // a SecurityException shows just its message.
                Console.Error.WriteLine(ex.StackTrace);
            }

            // Reached only after one of the catches, so every escaped exception ends as exit code
            // 1.
            return 1;
        }

        /// <summary>
        /// x509util install ...
        /// </summary>
        private static int RunInstallAndReturnExitCode(OptionInstall opts)
        {
            Console.WriteLine("Certificate/CRL installation");

            // Without --machine the current user's stores are used.
            StoreLocation storeLocation = (opts.Machine) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            // The certificate branch wins when both URIs are given; with neither, the final else
            // throws and Main returns 1.
            if (opts.CertificateURI != null)
            {
                // Certificates go to My, or to Root with --root.
                StoreName storeName = (opts.Root) ? StoreName.Root : StoreName.My;

                Console.WriteLine("Load certificate (" +
                    opts.CertificateURI + ")");
                // GetUriFile turns the URI into the file name that is printed and passed to
                // InstallCertificate.
                string certificateFile = Org.Zallanex.Crypto.File.GetUriFile(opts.CertificateURI);
                Console.WriteLine("Install certificate (" + certificateFile + ")");

                CertificateStore.InstallCertificate(new X509Store(storeName, storeLocation), certificateFile);
            }
            else if (opts.CRLURI != null)
            {
                // CRLs go to the CertificateAuthority store, or to Root with --root.
                StoreName storeName = (opts.Root) ? StoreName.Root : StoreName.CertificateAuthority;

                Console.WriteLine("Load CRL (" +
                    opts.CRLURI + ")");
                string crlFile = Org.Zallanex.Crypto.File.GetUriFile(opts.CRLURI);

                Console.WriteLine("Install CRL (" + crlFile + ")");

                // Replace is forwarded unchanged to the CRL installer.
                X509CrlStore.InstallCRL(new X509Store(storeName, storeLocation), crlFile, opts.Replace);
            }
            else
                throw new Exception("A Certificate exclusive-OR a CRL URI should be specified!");

            // Reached only when the install call returns without throwing.
            return 0;
        }

        private static int RunPurgeAndReturnExitCode(OptionPurge opts)
        {
            StoreLocation storeLocation = (opts.Machine) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;

            // Purge looks in six stores: the four used by the other verbs, plus Disallowed and
            // AuthRoot.
            X509Store[] storeToInvestigate = new X509Store[]
            {
                new X509Store(StoreName.My, storeLocation),
                new X509Store("PKI Zallanex", storeLocation),
                new X509Store(StoreName.Root, storeLocation),
                new X509Store(StoreName.Disallowed, storeLocation),
                new X509Store(StoreName.AuthRoot, storeLocation),
                new X509Store(StoreName.CertificateAuthority, storeLocation)
            };

            CertificateStore.PurgeCertificateByCN(opts.CertificateCN, storeToInvestigate);

            // Returns 0 whether or not any match was found. What happens to matches lies with
            // PurgeCertificateByCN.
            return 0;
        }

        /// <summary>
        /// Validate mode
        /// </summary>
        private static int RunValidateAndReturnExitCode(OptionValidate opts)
        {
            StoreLocation storeLocation = (opts.Machine) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            // The certificate is looked up in My, a custom-named store, Root and
            // CertificateAuthority, the same list that verify, publickey and pem use.
            X509Store[] storeToInvestigate = new X509Store[]
            {
                new X509Store(StoreName.My, storeLocation),
                new X509Store("PKI Zallanex", storeLocation),
                new X509Store(StoreName.Root, storeLocation),
                new X509Store(StoreName.CertificateAuthority, storeLocation)
            };
            X509Certificate2 certificate = CertificateStore.GetCertificateByCNOrFile(storeToInvestigate, opts.CertificateURI);

            Console.WriteLine("Validate certificate chain");
            try
            {
                // Uses the VerifyAll policy, where verify uses JustVerify.
                CertificateChecker.ValidateCertificateChain(
                certificate, null, null,
                ChainVerificationPolicy.VerifyAll,
                true);
            }
            catch (SecurityException)
            {
                // A SecurityException from the chain check becomes exit code 1 here without the
                // red message Main would print. Other exceptions still reach Main.
                return 1;
            }
            
            return 0;
        }

        private static int RunVerifyAndReturnExitCode(OptionVerify opts)
        {
            StoreLocation storeLocation = (opts.Machine) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            X509Store[] storeToInvestigate = new X509Store[]
            {
                new X509Store(StoreName.My, storeLocation),
                new X509Store("PKI Zallanex", storeLocation),
                new X509Store(StoreName.Root, storeLocation),
                new X509Store(StoreName.CertificateAuthority, storeLocation)
            };
            X509Certificate2 certificate = CertificateStore.GetCertificateByCNOrFile(storeToInvestigate, opts.CertificateURI);

            Console.WriteLine("Verify certificate chain");
            // Unlike validate there is no catch here, so a SecurityException goes to Main, which
            // prints it in red and also returns 1.
            CertificateChecker.ValidateCertificateChain(
                certificate, null, null,
                ChainVerificationPolicy.JustVerify,
                true);

            // Reached only when the chain check returns without throwing.
            return 0;
        }

        private static int RunPublicKeyAndReturnExitCode(OptionPublicKey opts)
        {
            StoreLocation storeLocation = (opts.Machine) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            X509Store[] storeToInvestigate = new X509Store[]
            {
                new X509Store(StoreName.My, storeLocation),
                new X509Store("PKI Zallanex", storeLocation),
                new X509Store(StoreName.Root, storeLocation),
                new X509Store(StoreName.CertificateAuthority, storeLocation)
            };
            X509Certificate2 certificate = CertificateStore.GetCertificateByCNOrFile(storeToInvestigate, opts.CertificateURI);

            byte[] encodedKeyValue;
            // Default name from the subject CN: a certificate whose CN is server01 gives
            // server01-pub.pem, so the default output is PEM.
            if (opts.Output == null)
            {
                string commonName = DistinguishName.parseDN(certificate.Subject, "CN");
                opts.Output = commonName + "-pub.pem";
            }
            // EncodedKeyValue holds only the key bits without the algorithm identifier. These
            // bytes are written as-is for non-PEM names, or wrapped below.
            encodedKeyValue = certificate.PublicKey.EncodedKeyValue.RawData;

            // The suffix test is case-sensitive, so "key.PEM" gets raw bytes rather than PEM.
            if (opts.Output.EndsWith(".pem"))
            {
                // RSA is tried first, then ECDSA; any other key type throws a SecurityException.
                AlgorithmIdentifier aid;
                RSA publicKey = certificate.GetRSAPublicKey();
                ECDsa publicKeyECDSA;

                if (publicKey != null)
                {
                    // rsaEncryption with explicit NULL parameters, the standard identifier for RSA
                    // public keys.
                    aid = new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
                }
                else if ((publicKeyECDSA = certificate.GetECDsaPublicKey()) != null)
                {
                    // false exports public parameters only; they are used here just to read the
                    // curve OID.
                    ECParameters ecParams = publicKeyECDSA.ExportParameters(false);
                    ECCurve ecCurve;
                    // Curves are matched by OID value, so only P-256, P-384 and P-521 are
                    // supported.
                    if (ecParams.Curve.Oid.Value.Equals(ECCurve.NamedCurves.nistP256.Oid.Value))
                        ecCurve = ECCurve.NamedCurves.nistP256;
                    else if (ecParams.Curve.Oid.Value.Equals(ECCurve.NamedCurves.nistP384.Oid.Value))
                        ecCurve = ECCurve.NamedCurves.nistP384;
                    else if (ecParams.Curve.Oid.Value.Equals(ECCurve.NamedCurves.nistP521.Oid.Value))
                        ecCurve = ECCurve.NamedCurves.nistP521;
                    else
                        throw new SecurityException("Unknow Elliptic curve");

                    // id-ecPublicKey with the matched named-curve OID as its parameter,
                    // reproducing the key's own curve.
                    aid = new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, new DerObjectIdentifier(ecCurve.Oid.Value));
                }
                else
                    throw new SecurityException("Unknow cryptographic algorithm");

                // Joining the identifier and the raw key rebuilds the full SubjectPublicKeyInfo
                // that a PEM PUBLIC KEY block carries.
                SubjectPublicKeyInfo spki = new SubjectPublicKeyInfo(aid, encodedKeyValue);

                // false overwrites any existing file rather than appending.
                using (StreamWriter sw = new StreamWriter(opts.Output, false))
                {
                    sw.WriteLine("-----BEGIN PUBLIC KEY-----");
                    // InsertLineBreaks wraps the base64 text at 76 characters per line.
                    sw.WriteLine(Convert.ToBase64String(spki.GetDerEncoded(), Base64FormattingOptions.InsertLineBreaks));
                    sw.WriteLine("-----END PUBLIC KEY-----");
                }
            }
            else
                System.IO.File.WriteAllBytes(opts.Output, encodedKeyValue);

            // Both the PEM and the raw paths end here with 0.
            return 0;
        }

        private static int RunPEMAndReturnExitCode(OptionPEM opts)
        {
            StoreLocation storeLocation = (opts.Machine) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            X509Store[] storeToInvestigate = new X509Store[]
            {
                new X509Store(StoreName.My, storeLocation),
                new X509Store("PKI Zallanex", storeLocation),
                new X509Store(StoreName.Root, storeLocation),
                new X509Store(StoreName.CertificateAuthority, storeLocation)
            };
            X509Certificate2 certificate = CertificateStore.GetCertificateByCNOrFile(storeToInvestigate, opts.CertificateURI);

            // Default name is the subject CN plus ".pem". The output is PEM whatever extension is
            // given.
            if (opts.Output == null)
            {
                string commonName = DistinguishName.parseDN(certificate.Subject, "CN");
                opts.Output = commonName + ".pem";
            }

            using (StreamWriter sw = new StreamWriter(opts.Output, false))
            {
                sw.WriteLine("-----BEGIN CERTIFICATE-----");
                // Export with X509ContentType.Cert yields the DER certificate, which is
                // base64-encoded between the CERTIFICATE markers.
                sw.WriteLine(Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
                sw.WriteLine("-----END CERTIFICATE-----");
            }

            return 0;
        }
        private static int RunCMSExtractAndReturnExitCode(OptionCMSExtract opts)
        {
            // The file is parsed as binary ASN.1, so a base64 or PEM-wrapped CMS will not parse.
            byte[] data = System.IO.File.ReadAllBytes(opts.CMSFile);
            // Unwraps ContentInfo, then SignedData, then its optional certificates set, which is
            // null when the SignedData carries none.
            Asn1Set certificates = Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(Asn1Object.FromByteArray(data)).Content).Certificates;
            // Example: with 3 certificates, valid indexes are 0 to 2, so -i 3 throws. Main then
            // prints this message and returns 1.
            if ((certificates == null) || (opts.CertificateIndex < 0) || (opts.CertificateIndex >= certificates.Count))
                throw new Exception("No certificate at index " + opts.CertificateIndex + " in " + opts.CMSFile);
            // The chosen element is written DER-encoded, overwriting any existing output file.
            System.IO.File.WriteAllBytes(opts.CertificateFile, certificates[opts.CertificateIndex].GetDerEncoded());

            // Reached only when the file was written.
            return 0;
        }
    }
}

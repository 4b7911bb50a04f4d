/*
 * Command-line tool with one verb per operation: it signs firmware, hashes it, converts ECDSA
 * signatures and builds a configuration blob. Main hands the arguments to CommandLineParser, which
 * picks one option class and calls the matching Run method; that method's return value becomes the
 * exit code. The signing verbs call PKIConfiguration.Configure first, then find the signer
 * certificate or key and sign the firmware. The binary verbs sign a SHA-256 digest of the firmware
 * or a ready-made digest file, while the cms verb passes the open input stream on. The config verb
 * validates an XML file against an embedded schema and writes a nested structure built with the
 * ASN1Helper encoders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using CommandLine;
using Org.Zallanex.Crypto;
using Org.Zallanex.PKIToolbox;
using static Org.Zallanex.Crypto.CertificateStore;
using static Org.Zallanex.Crypto.ECDSALib;
using static Org.Zallanex.PKIToolbox.ASN1Helper;
using static Org.Zallanex.PKIToolbox.FirmwareSigner;
using static Org.Zallanex.PKIToolbox.FirmwareSignerBinary;
using File = Org.Zallanex.Crypto.File;

namespace fwsign {
    public class FwSign {
        /// <summary>
        /// A parse failure, which the parser reports itself, maps to exit code 1. Any exception
        /// thrown by a Run method is printed and also yields 1.
        /// </summary>
        public static int Main(string[] args) {
            try {
                return Parser.Default.ParseArguments<OptionCMS, OptionBinary, OptionBinaryKey, OptionHash, OptionECDerToRaw, OptionConfiguration>(args)
                    .MapResult(
                    (OptionCMS opts) => RunCMS(opts),
                    (OptionBinary opts) => RunBinary(opts),
                    (OptionBinaryKey opts) => RunBinaryKey(opts),
                    (OptionHash opts) => RunHash(opts),
                    (OptionECDerToRaw opts) => RunECDerToRaw(opts),
                    (OptionConfiguration opts) => RunConfiguration(opts),
                    errs => 1);
            } catch (SecurityException securityEx) {
                // SecurityException has to be caught before the general Exception clause. It gets
                // a prefix and no stack trace, so refusals from RunConfiguration read as one short
                // message.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine("SecurityException: " + securityEx.Message);
                Console.Error.Flush();
                Console.ResetColor();
            } catch (Exception exception) {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(exception.Message);
                Console.Error.Flush();
                Console.ResetColor();
                // The stack trace is written after ResetColor, so only the message line appears in
                // red.
                Console.Error.WriteLine(exception.StackTrace);
            }
            // Reached only after an exception was caught; every success path returns from inside
            // the try.
            return 1;
        }

        /// <summary>
        /// Writes a CMS signature over the firmware bytes, an enveloped copy of the firmware, or a
        /// precomputed hash. The signer is a certificate found by common name in the PKI storage.
        /// </summary>
        private static int RunCMS(OptionCMS opts) {
            Console.WriteLine("CMS Signature");
            PKIConfiguration.Configure(opts.Machine, opts.Verbose);
            // Firmware
            Stream input;
            InputDataType inputDataType;
            // If both --firmware and --hash are given, the firmware wins and the hash file is
            // ignored.
            if (opts.FirmwareFile != null) {
                input = System.IO.File.OpenRead(opts.FirmwareFile);
                inputDataType = opts.Enveloped ? InputDataType.Envelop : InputDataType.Firmware;
            } else if (opts.HashFile != null) {
                // This check runs before any file is opened, so throwing here leaves nothing to
                // close.
                if (opts.Enveloped)
                    throw new Exception("Can't envelop an hash");
                input = System.IO.File.OpenRead(opts.HashFile);
                inputDataType = InputDataType.Hash;
            } else {
                throw new Exception("Either Firmware or Hash must be specified");
            }

            // The input stream is opened outside this try, so every later failure (missing
            // certificates, bad chain, signing errors) still closes it in the finally block.
            try {
                //TimeStamper
                X509Certificate2 ts = null;
                if (opts.TimeStamper != null) {
                    // A null result is treated as not found; the error message names the searched
                    // storage through C2S.
                    ts = GetCertificateByCN(PKIConfiguration.PKIStorage, opts.TimeStamper);
                    if (ts == null)
                        throw new Exception("TimeStamper '" + opts.TimeStamper + "' not found in " + C2S(PKIConfiguration.PKIStorage) + " !");
                }

                //Signer
                X509Certificate2 signer = GetCertificateByCN(PKIConfiguration.PKIStorage, opts.Signer);
                if (signer == null)
                    throw new Exception("Signer '" + opts.Signer + "' not found in " + C2S(PKIConfiguration.PKIStorage) + " !");

                //CMS Chain
                if (!Enum.TryParse<CmsChain>(opts.Chain,true, out var chainparse))
                {
                    // Enum.TryParse is called with ignoreCase true, so "SignMaster" or "FULLCHAIN"
                    // are accepted, and unrecognised chain values stop here.
                    throw new Exception("Error: chain argument invalid!");
                }

                X509Certificate2 cmsmaster = null;
                if (opts.NewMaster != null) {
                    // Unlike the signer, the new master is searched in PKICA rather than
                    // PKIStorage, either by common name or as a file.
                    cmsmaster = GetCertificateByCNOrFile(PKIConfiguration.PKICA, opts.NewMaster);
                    if (cmsmaster == null)
                        throw new Exception("New Master  '" + opts.NewMaster + "'  not found in " + C2S(PKIConfiguration.PKICA) + " !");
                }
                // The hash is always SHA-256.
                var cms = ComputeCMS(signer, ts, chainparse, cmsmaster, input,inputDataType, false, HashAlgorithmName.SHA256,opts.Padding);

                //Output
                Console.WriteLine("  Write " + opts.CMSFile);
                // The output is written only after ComputeCMS returns, so a failed signature
                // leaves no CMS file behind.
                System.IO.File.WriteAllBytes(opts.CMSFile, cms);
            } finally {
                input.Close();
            }
            return 0;
        }

        /// <summary>
        /// Signs a SHA-256 digest with the signer certificate and writes the bare signature bytes:
        /// DER-encoded by default, or raw with --raw.
        /// </summary>
        private static int RunBinary(OptionBinary opts) {
            Console.WriteLine("Binary Signature");
            PKIConfiguration.Configure(opts.Machine, opts.Verbose);

            //Signer
            X509Certificate2 signer = GetCertificateByCN(PKIConfiguration.PKIStorage, opts.Signer);
            if (signer == null)
                throw new Exception("Signer '" + opts.Signer + "' not found in " + C2S(PKIConfiguration.PKIStorage) + " !");

            // Firmware Hash
            HashAlgorithmName hashAlgoName = HashAlgorithmName.SHA256;
            Byte[] firmwareHash;
            if (opts.FirmwareFile != null) {
                // File here is the aliased type that provides ReadUriStream; plain file I/O
                // elsewhere spells out System.IO.File.
                using (FileStream fs = File.ReadUriStream(opts.FirmwareFile)) {
                    firmwareHash = HashAlgorithm.Create(hashAlgoName.Name).ComputeHash(fs);
                }
            } else if (opts.HashFile != null) {
                // The hash file's bytes are passed on unchanged. Nothing checks that they are 32
                // bytes, the size of a SHA-256 digest, although hashAlgoName still says SHA-256.
                firmwareHash = System.IO.File.ReadAllBytes(opts.HashFile);
            } else {
                throw new Exception("Either Firmware or Hash must be specified");
            }
            Byte[] signature;
            if (opts.Raw) {
                signature = ComputeBinarySignatureRAW(signer, firmwareHash, false, hashAlgoName,opts.Padding);
            } else {
                signature = ComputeBinarySignature(signer, firmwareHash, false, hashAlgoName, opts.Padding);
            }
            Console.WriteLine("  Write " + opts.BinaryFile);
            System.IO.File.WriteAllBytes(opts.BinaryFile, signature);

            return 0;
        }

        /// <summary>
        /// Same flow as RunBinary, except the signing key is a named key in the chosen crypto
        /// provider rather than a certificate in the PKI storage.
        /// </summary>
        private static int RunBinaryKey(OptionBinaryKey opts) {
            Console.WriteLine("Binary Signature with Key");
            PKIConfiguration.Configure(opts.Machine, opts.Verbose);

            //Signer
            PrivateKeyFactory privateKey = opts.Provider.OpenPrivateKey(opts.Key);
            // A null factory means the key name was not found in that provider.
            if (privateKey is null)
                throw new Exception("Private key '" + opts.Key + "' not found in " + opts.Provider.Description + " !");

            // Firmware Hash
            HashAlgorithmName hashAlgoName = HashAlgorithmName.SHA256;
            Byte[] firmwareHash;
            if (opts.FirmwareFile != null) {
                using (FileStream fs = File.ReadUriStream(opts.FirmwareFile)) {
                    firmwareHash = HashAlgorithm.Create(hashAlgoName.Name).ComputeHash(fs);
                }
            } else if (opts.HashFile != null) {
                firmwareHash = System.IO.File.ReadAllBytes(opts.HashFile);
            } else {
                throw new Exception("Either Firmware or Hash must be specified");
            }
            Byte[] signature;
            if (opts.Raw) {
                signature = ComputeBinarySignatureRAW(privateKey, firmwareHash, false, hashAlgoName,opts.Padding);
            } else {
                signature = ComputeBinarySignature(privateKey, firmwareHash, false, hashAlgoName,opts.Padding);
            }
            Console.WriteLine("  Write " + opts.BinaryFile);
            System.IO.File.WriteAllBytes(opts.BinaryFile, signature);

            return 0;
        }

        /// <summary>
        /// OID arcs for configuration settings, to which each setting appends its own index. For
        /// example, IdBSSCustomerSetting + ".2" gives "1.3.6.1.4.1.3833.7777.4.2".
        /// </summary>
        public static readonly string Idzallanex = "1.3.6.1.4.1.3833";
        public static readonly string IdBSSZallanexSetting = Idzallanex + ".7777.3";
        public static readonly string IdBSSCustomerSetting = Idzallanex + ".7777.4";

        /// <summary>
        /// The current-user Root, intermediate CA and personal stores. They are searched only when
        /// RunConfiguration resolves the devmaster certificate.
        /// </summary>
        public static X509Store[] All = {
            new X509Store(StoreName.Root), new X509Store(StoreName.CertificateAuthority), new X509Store(StoreName.My),
        };

        /// <summary>
        /// Writes the raw 32-byte SHA-256 digest with no encoding, the same form the --hash option
        /// of the signing verbs reads back.
        /// </summary>
        private static int RunHash(OptionHash opts) {
            Console.WriteLine("Hash Firmware");
            using (FileStream fs = File.ReadUriStream(opts.FirmwareFile)) {
                HashAlgorithmName hashAlgoName = HashAlgorithmName.SHA256;
                Byte[] firmwareHash = HashAlgorithm.Create(hashAlgoName.Name).ComputeHash(fs);
                Console.WriteLine("  Write " + opts.BinaryFile);
                System.IO.File.WriteAllBytes(opts.BinaryFile, firmwareHash);
            }
            return 0;
        }

        private static int RunECDerToRaw(OptionECDerToRaw opts) {
            Console.WriteLine("Convert a ECC binary DER signature in RAW");
            Byte[] signatureDer = System.IO.File.ReadAllBytes(opts.InputFile);
            // The whole DER signature file is read into memory and handed to SignatureDerToRaw in
            // one call.
            Byte[] signatureRaw = SignatureDerToRaw(0, signatureDer);
            Console.WriteLine("  Write " + opts.OutputFile);
            System.IO.File.WriteAllBytes(opts.OutputFile, signatureRaw);
            return 0;
        }

        /// <summary>
        /// Validates an XML configuration against the schema embedded in the assembly, then writes
        /// either device-bound settings or customer settings as one nested structure. Schema errors
        /// make it return 1.
        /// </summary>
        private static int RunConfiguration(OptionConfiguration opts) {
            Console.WriteLine("Firmware configuration");

            // If no embedded resource has this name, GetManifestResourceStream returns null and
            // XmlReader.Create throws, which Main reports.
            Stream xmlSchema = Assembly.GetExecutingAssembly().GetManifestResourceStream("fwsign.configuration.xsd");
            XmlSchemaSet schemas = new XmlSchemaSet();
            // The schema is registered for the empty target namespace, matching the unqualified
            // element names used in the Elements queries below.
            schemas.Add("", XmlReader.Create(xmlSchema));

            String xmlConf = System.IO.File.ReadAllText(opts.ConfigurationFile);

            Console.WriteLine("  XML Configuration validation");
            XDocument d = XDocument.Load(new StringReader(xmlConf));
            bool errors = false;
            // The handler records each error instead of throwing, so every schema violation is
            // printed before the method returns 1 and nothing is written.
            d.Validate(schemas, (o, e) => {
                Console.WriteLine("Error:" + e.Message);
                errors = true;
            });
            if (errors)
                return 1;

            // Settings
            if (d.Elements("configuration").Elements("settings").Count() > 0) {

                // DeviceId
                var deviceIds = from id in d.Elements("configuration").Elements("devices").Elements("device") select id;
                // Device ids are each encoded with EncodePrintableString and concatenated in
                // document order; all of them go into a single structure.
                List<Byte> ids = new List<Byte>();
                foreach (var deviceId in deviceIds) {
                    ids.AddRange(EncodePrintableString(deviceId.Value));
                }

                var settings = from id in d.Elements("configuration").Elements("settings").Elements() select id;
                var values = new List<Byte>();
                // Each child of settings becomes its own structure (the OID, then any data),
                // appended in document order.
                foreach (var s in settings) {

                    var value = new List<Byte>();
                    X509Certificate2 devmaster;

                    switch (s.Name.LocalName) {
                    case "enablejtag": // Enable JTAG
                        value.AddRange(EncodeOID(IdBSSZallanexSetting + ".1"));
                        break;
                    case "devmaster": // Development Mode
                        value.AddRange(EncodeOID(IdBSSZallanexSetting + ".2"));
                        // The devmaster value is a common name or file path looked up in the All
                        // stores. The certificate's DER bytes (RawData) follow the OID.
                        devmaster = GetCertificateByCNOrFile(All, s.Value);
                        if (devmaster == null)
                            throw new SecurityException("Development Master certificate not found");
                        value.AddRange(devmaster.RawData);
                        break;
                    default:
                        // Any other element name aborts the whole run before the output file is
                        // written.
                        throw new SecurityException("Setting not supported");
                    }
                    values.AddRange(EncodeStructure(value.ToArray()));
                }

                var configuration = new List<Byte>();
                // The final layout is structure(integer 1, structure(device ids),
                // structure(settings)). For example, enablejtag alone yields a settings structure
                // holding one inner structure with only the OID ending 7777.3.1.
                configuration.AddRange(EncodeInteger(1));
                configuration.AddRange(EncodeStructure(ids.ToArray()));
                configuration.AddRange(EncodeStructure(values.ToArray()));

                System.IO.File.WriteAllBytes(opts.OutputFile, EncodeStructure(configuration.ToArray()));

            } else if (d.Elements("configuration").Elements("customersettings").Count() > 0) {

                // Reached only when there is no settings element; if both are present,
                // customersettings is ignored.
                var customerSettings = from id in d.Elements("configuration").Elements("customersettings").Elements() select id;
                List<Byte> values = new List<Byte>();
                foreach (var setting in customerSettings) {
                    var value = new List<Byte>();

                    switch (setting.Name.LocalName) {
                    case "EnableUSB":
                        value.AddRange(EncodeOID(IdBSSCustomerSetting + ".1"));
                        // Each customer switch is encoded as its OID followed by integer 1.
                        value.AddRange(EncodeInteger(1));
                        break;
                    case "EnableWifi":
                        value.AddRange(EncodeOID(IdBSSCustomerSetting + ".2"));
                        value.AddRange(EncodeInteger(1));
                        break;
                    case "EnableBluetooth":
                        value.AddRange(EncodeOID(IdBSSCustomerSetting + ".3"));
                        value.AddRange(EncodeInteger(1));
                        break;
                    case "EnableZigbee":
                        value.AddRange(EncodeOID(IdBSSCustomerSetting + ".4"));
                        value.AddRange(EncodeInteger(1));
                        break;
                    default:
                        throw new SecurityException("Setting not supported");
                    }
                    values.AddRange(EncodeStructure(value.ToArray()));
                }

                {
                    var configuration = new List<Byte>();
                    configuration.AddRange(EncodeInteger(1));
                    // Customer settings carry no device ids, so that slot is an empty structure,
                    // keeping the same three-part layout as the settings branch.
                    configuration.AddRange(EncodeStructure(new Byte[0]));
                    configuration.AddRange(EncodeStructure(values.ToArray()));
                    System.IO.File.WriteAllBytes(opts.OutputFile, EncodeStructure(configuration.ToArray()));
                }
            } else {
                // Neither settings nor customersettings is present under configuration.
                throw new SecurityException("Invalid XML Configuration");
            }
            return 0;
        }
    }
}

using System;
using System.IO;
using System.Reflection;

namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// A key storage that holds named private keys. The "core" storage keeps software keys as
    /// NAME.pem (unencrypted PKCS#8) in a folder of the user's, or of the machine's with --machine.
    /// </summary>
    public class CryptoProvider {

        /// <summary>
        /// The software key storage.
        /// </summary>
        public static CryptoProvider Core {
            get {
                Environment.SpecialFolder root = PKIConfiguration.Machine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData;
                return new CryptoProvider("core", Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.DoNotVerify), "Zallanex", "keys"));
            }
        }

        /// <summary>
        /// The provider of that name, e.g. "core".
        /// </summary>
        public static CryptoProvider GetPropValue(string name) {
            PropertyInfo provider = typeof(CryptoProvider).GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if ((provider == null) || (provider.PropertyType != typeof(CryptoProvider))) {
                throw new Exception("Unknown cryptographic provider '" + name + "'");
            }
            return (CryptoProvider) provider.GetValue(null);
        }

        readonly string name;
        readonly string folder;

        CryptoProvider(string name, string folder) {
            this.name = name;
            this.folder = folder;
        }

        /// <summary>
        /// The provider and its key folder, for messages.
        /// </summary>
        public string Description => "provider '" + name + "' (" + folder + ")";

        /// <summary>
        /// The key of that name, or null when the provider has none.
        /// </summary>
        public PrivateKeyFactory OpenPrivateKey(string keyName) {
            string file = Path.Combine(folder, keyName + ".pem");
            return System.IO.File.Exists(file) ? new PrivateKeyFactory(System.IO.File.ReadAllText(file)) : null;
        }
    }
}

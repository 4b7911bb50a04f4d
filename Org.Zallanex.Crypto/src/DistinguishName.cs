using System;
using System.Collections.Generic;
using System.Text;

namespace Org.Zallanex.Crypto {
    /// <summary>
    /// Reads the text form of a distinguished name, as X509Certificate2.Subject gives it.
    /// </summary>
    public static class DistinguishName {

        /// <summary>
        /// Value of the first attribute of that type (e.g. "CN"), or null when there is none.
        /// </summary>
        public static string parseDN(string dn, string attribute) {
            foreach (string rdn in Split(dn)) {
                int eq = rdn.IndexOf('=');
                if ((eq > 0) && rdn.Substring(0, eq).Trim().Equals(attribute, StringComparison.OrdinalIgnoreCase)) {
                    string value = rdn.Substring(eq + 1).Trim();
                    if ((value.Length >= 2) && value.StartsWith("\"") && value.EndsWith("\"")) {
                        value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                    }
                    return value;
                }
            }
            return null;
        }

        // Splits on the commas and plus signs that are not inside quotes.
        static IEnumerable<string> Split(string dn) {
            StringBuilder part = new StringBuilder();
            bool quoted = false;
            foreach (char c in dn) {
                if (c == '"') {
                    quoted = !quoted;
                }
                if (!quoted && ((c == ',') || (c == '+'))) {
                    yield return part.ToString();
                    part.Clear();
                } else {
                    part.Append(c);
                }
            }
            yield return part.ToString();
        }
    }
}

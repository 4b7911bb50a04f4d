using System;
using System.IO;
using System.Net.Http;

namespace Org.Zallanex.Crypto {
    /// <summary>
    /// Files named by a path, a file: URI or an http(s): URI.
    /// </summary>
    public static class File {

        /// <summary>
        /// A local path for the URI; an http(s) resource is first downloaded to a temporary file.
        /// </summary>
        public static string GetUriFile(string uri) {
            if (Uri.TryCreate(uri, UriKind.Absolute, out Uri u)) {
                if (u.IsFile) {
                    return u.LocalPath;
                }
                if ((u.Scheme == Uri.UriSchemeHttp) || (u.Scheme == Uri.UriSchemeHttps)) {
                    string tmp = Path.GetTempFileName();
                    using (HttpClient client = new HttpClient()) {
                        System.IO.File.WriteAllBytes(tmp, client.GetByteArrayAsync(u).GetAwaiter().GetResult());
                    }
                    return tmp;
                }
            }
            return uri;
        }

        /// <summary>
        /// Opens the URI's content for reading.
        /// </summary>
        public static FileStream ReadUriStream(string uri) {
            return System.IO.File.OpenRead(GetUriFile(uri));
        }
    }
}

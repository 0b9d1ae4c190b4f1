using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MiUsbFix {
    internal static class Pilot {
        /// <summary>
        /// A token is 32 to 128 letters, digits, underscores or hyphens. \A and \z also reject a
        /// trailing newline, which $ would accept.
        /// </summary>
        private static readonly Regex TokenFormat = new Regex(@"\A[A-Za-z0-9_-]{32,128}\z");

        public static string Profile {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiUsbFix"); }
        }

        public static bool HasToken() {
            return File.Exists(Path.Combine(Profile, Activation.TokenFile));
        }

        public static bool IsToken(string text) {
            return text != null && TokenFormat.IsMatch(text);
        }

        public static string ReadToken() {
            string path = Path.Combine(Profile, Activation.TokenFile);
            if (!File.Exists(path)) {
                return null;
            }
            try {
                // The file is DPAPI-protected for the current Windows user. A copy that will not
                // decrypt, or that decrypts to something out of format, reads as no token.
                string token = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
                return IsToken(token) ? token : null;
            } catch (CryptographicException) {
                return null;
            }
        }

        public static async Task<bool> TcpAvailable(string host, int port, int timeout) {
            using (TcpClient client = new TcpClient()) {
                try {
                    Task connect = client.ConnectAsync(host, port);
                    // On timeout the pending connect is left behind, and disposing the client
                    // closes it.
                    if (await Task.WhenAny(connect, Task.Delay(timeout)) != connect) {
                        return false;
                    }
                    // Awaiting surfaces a refused connection as an exception, which becomes false.
                    await connect;
                    return true;
                } catch (Exception) {
                    return false;
                }
            }
        }

        public static void Extract(string resource, string path) {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                if (source == null) {
                    throw new InvalidOperationException("Esta versão do MIFIX não inclui o arquivo " + resource + ".");
                }
                // CreateNew throws if the path already exists, so an existing file is never
                // overwritten.
                using (FileStream target = new FileStream(path, FileMode.CreateNew)) {
                    source.CopyTo(target);
                }
            }
        }
    }

    internal static class PublicAddress {
        public static string Load() {
            string host = ConfigurationManager.AppSettings["endereco"];
            return string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        }

        public static string Format(string host) {
            // The port shown is always Tunnel.ServicePort, whatever host is configured.
            return host == null ? "Endereço não configurado" : host + ":" + Tunnel.ServicePort;
        }
    }
}

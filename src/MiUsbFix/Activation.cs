/*
 * Runs an offline activation exchange built on a per-Windows-user RSA-2048 key pair. CreateRequest
 * makes the pair and stores it under DPAPI, then writes a request file holding the public modulus.
 * Issue encrypts a token to that modulus with OAEP-SHA256 and writes an activation file. Apply
 * decrypts the activation file with the stored key, checks the token with Pilot.IsToken, stores it
 * under DPAPI, and then deletes the key file. Because Apply needs that key, it only works for the
 * same user and profile that made the request.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace MiUsbFix {
    internal static class Activation {
        private const string RequestPrefix = "MIUSBFIX-REQUEST-1:";
        private const string ActivationPrefix = "MIUSBFIX-ACTIVATION-1:";
        private const string KeyFile = "activation-request.dpapi";
        public const string TokenFile = "pilot-token.dpapi";

        public static void CreateRequest(string profile, string destination) {
            Directory.CreateDirectory(profile);
            byte[] secret;
            string key = Path.Combine(profile, KeyFile);
            // An existing key is reused, so calling CreateRequest again writes the same modulus,
            // and an activation already issued for it stays valid.
            if (!File.Exists(key)) {
                // A plaintext-exportable key is needed so its PKCS#8 blob can be taken out and
                // saved, protected only by DPAPI, in the key file.
                var parameters = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport, KeyUsage = CngKeyUsages.Decryption };
                parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                using (var pair = CngKey.Create(CngAlgorithm.Rsa, null, parameters)) {
                    secret = pair.Export(CngKeyBlobFormat.Pkcs8PrivateBlob);
                    try { WriteProtected(key, secret); }
                    finally { Array.Clear(secret, 0, secret.Length); }
                }
            }
            // Only the modulus is written to the request; Issue pairs it with exponent 65537 when
            // it rebuilds the public key.
            using (var protectedKey = ReadKey(key))
            using (var pair = new RSACng(protectedKey))
                File.WriteAllText(destination, RequestPrefix + Convert.ToBase64String(pair.ExportParameters(false).Modulus), System.Text.Encoding.ASCII);
        }

        public static void Issue(string request, string destination, string token) {
            var modulus = ReadRecord(request, RequestPrefix);
            // ReadRecord has already forced 256 bytes. A set top bit means the modulus is a full
            // 2048 bits, and a set low bit means it is odd, as every RSA modulus is.
            if ((modulus[0] & 0x80) == 0 || (modulus[modulus.Length - 1] & 1) == 0)
                throw new InvalidDataException("O pedido de ativação contém uma chave inválida.");
            // Characters outside ASCII become '?'. With a 2048-bit key and OAEP-SHA256, the token
            // can be at most 256 - 2*32 - 2 = 190 bytes, and a longer one makes Encrypt throw.
            var secret = System.Text.Encoding.ASCII.GetBytes(token);
            try {
                using (var pair = new RSACng())
                {
                    pair.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
                    byte[] encrypted = pair.Encrypt(secret, RSAEncryptionPadding.OaepSHA256);
                    // FileMode.CreateNew throws if the destination already exists, so an earlier
                    // activation file is never overwritten.
                    using (var output = new StreamWriter(new FileStream(destination, FileMode.CreateNew), System.Text.Encoding.ASCII))
                        output.Write(ActivationPrefix + Convert.ToBase64String(encrypted));
                }
            } finally { Array.Clear(secret, 0, secret.Length); }
        }

        public static void Apply(string profile, string activationFile) {
            string key = Path.Combine(profile, KeyFile);
            if (!File.Exists(key)) throw new InvalidOperationException("Gere um pedido de ativação neste usuário do Windows primeiro.");
            var encrypted = ReadRecord(activationFile, ActivationPrefix);
            byte[] secret;
            using (var protectedKey = ReadKey(key))
            using (var pair = new RSACng(protectedKey)) {
                // OAEP decryption fails when the file was encrypted to a different request's
                // modulus or when its bytes were altered.
                try { secret = pair.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA256); }
                catch (CryptographicException) { throw new InvalidDataException("Este arquivo foi emitido para outro pedido ou está danificado."); }
            }
            try {
                if (!Pilot.IsToken(System.Text.Encoding.ASCII.GetString(secret))) throw new InvalidDataException("A credencial contida no arquivo de ativação é inválida.");
                WriteProtected(Path.Combine(profile, TokenFile), secret);
            } finally { Array.Clear(secret, 0, secret.Length); }
            // The token is already saved at this point, so a failed delete is ignored. Once the
            // key is deleted, later activation files for this request cannot be decrypted.
            try { File.Delete(key); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static CngKey ReadKey(string filename) {
            byte[] secret = ProtectedData.Unprotect(File.ReadAllBytes(filename), null, DataProtectionScope.CurrentUser);
            try { return CngKey.Import(secret, CngKeyBlobFormat.Pkcs8PrivateBlob); }
            finally { Array.Clear(secret, 0, secret.Length); }
        }

        private static byte[] ReadRecord(string filename, string prefix) {
            using (var input = new StreamReader(filename, System.Text.Encoding.ASCII, false)) {
                char[] buffer = new char[400];
                int length = input.ReadBlock(buffer, 0, buffer.Length);
                string record = new string(buffer, 0, length).TrimEnd('\r', '\n');
                // Both record types fit the buffer: 344 Base64 characters plus a prefix of 19 or
                // 22 characters is at most 366. Reading all 400 characters means the file is too
                // long, so it is rejected.
                if (length < buffer.Length && record.StartsWith(prefix, StringComparison.Ordinal))
                    try {
                        byte[] value = Convert.FromBase64String(record.Substring(prefix.Length));
                        if (value.Length == 256) return value;
                    } catch (FormatException) { }
            }
            throw new InvalidDataException("O arquivo de ativação selecionado está em formato inválido.");
        }

        internal static void WriteProtected(string filename, byte[] secret) {
            // The random temporary name means an interrupted write never leaves a partial file
            // under the real name, and the finally block removes any leftover temporary file.
            string temp = filename + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
                if (File.Exists(filename)) File.Replace(temp, filename, null);
                else File.Move(temp, filename);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}

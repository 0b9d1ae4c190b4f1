using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvroMex
{
    internal sealed class Release
    {
        public const int ManifestLimit = 16 * 1024;
        public const int PackageLimit = 100 * 1024 * 1024;
        private static readonly Regex DigestFormat = new Regex("\\A[0-9a-f]{64}\\z");

        public readonly Version Version;
        public readonly long Size;
        private readonly string digest;

        private Release(Version version, long size, string digest)
        {
            Version = version;
            Size = size;
            this.digest = digest;
        }

        /// <summary>
        /// The signature over the raw payload bytes is checked before the payload is parsed. A
        /// missing field throws, an older or equal version returns null, and any mismatch throws.
        /// </summary>
        public static Release Verify(byte[] envelope, string channel, Version current)
        {
            // The size check runs before any decoding.
            if (envelope.Length > ManifestLimit)
                throw new InvalidDataException("Manifesto grande demais.");
            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = ManifestLimit
            };
            // Invalid UTF-8 throws instead of being replaced.
            UTF8Encoding strict = new UTF8Encoding(false, true);
            Dictionary<string, string> outer = serializer.Deserialize<Dictionary<string, string>>(
                strict.GetString(envelope));
            byte[] payload = Convert.FromBase64String(outer["payload"]);
            byte[] signature = Convert.FromBase64String(outer["signature"]);

            RSACryptoServiceProvider key = new RSACryptoServiceProvider(
                new CspParameters(24));
            try
            {
                // This keeps the imported key out of the persistent key container.
                key.PersistKeyInCsp = false;
                key.FromXmlString(Updater.ResourceText("ALMERIO.UPDATE.KEY"));
                if (!key.VerifyData(payload,
                    CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new CryptographicException("Assinatura da atualização inválida.");
            }
            finally { key.Dispose(); }

            Dictionary<string, object> manifest = serializer
                .Deserialize<Dictionary<string, object>>(strict.GetString(payload));
            Version version; long size;
            string sha = manifest["sha256"] as string;
            if (manifest["channel"] as string != channel
                || !Version.TryParse(manifest["version"] as string, out version)
                || version.Revision < 0
                || !long.TryParse(Convert.ToString(manifest["size"],
                    CultureInfo.InvariantCulture), NumberStyles.None,
                CultureInfo.InvariantCulture, out size)
                || size < 1 || size > PackageLimit || !DigestFormat.IsMatch(sha ?? ""))
                throw new InvalidDataException("A atualização não corresponde a este aplicativo.");
            return version > current ? new Release(version, size, sha) : null;
        }

        public void VerifyPackage(string path)
        {
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                string actual = BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
                // Both the length and the lower-case digest must match the signed values.
                if (stream.Length != Size || actual != digest)
                    throw new InvalidDataException(
                        "O executável baixado não confere com a atualização assinada.");
            }
            // GetAssemblyName throws for files that are not .NET assemblies.
            if (AssemblyName.GetAssemblyName(path).Version != Version)
                throw new InvalidDataException(
                    "O executável baixado tem uma versão diferente.");
        }
    }
}

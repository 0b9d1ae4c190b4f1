/*
 * Builds signed update manifests in memory and checks Release.Verify and VerifyPackage against
 * them, then runs Updater.CheckAsync against a local http.server on port 18472. A manifest is a
 * JSON payload naming the channel, the version, and the size and SHA-256 of the six bytes in
 * Package. The payload is signed with the RSA key in stubs/update and wrapped, with its signature,
 * in base64. The end-to-end test replaces the file of the assembly that holds Updater, so it
 * restores that file from the .old copy in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EvroMex;
using Xunit;

namespace MiUsbFix.Tests {
    public class UpdateTests {
        private static readonly Version Current = new Version(1, 0, 0, 0);
        private static readonly byte[] Package = Encoding.ASCII.GetBytes("pacote");

        [Fact]
        public void VerifyAcceptsOnlySignedNewerReleasesOfThisChannel() {
            Assert.Equal(new Version(1, 0, 0, 1), Release.Verify(Manifest("tecnico", "1.0.0.1", false), "tecnico", Current).Version);
            // An equal version is not newer, so Verify returns null without throwing.
            Assert.Null(Release.Verify(Manifest("tecnico", "1.0.0.0", false), "tecnico", Current));
            CryptographicException forged = Assert.Throws<CryptographicException>(
                () => Release.Verify(Manifest("tecnico", "2.0.0.0", true), "tecnico", Current));
            Assert.Equal("Assinatura da atualização inválida.", forged.Message);
            InvalidDataException other = Assert.Throws<InvalidDataException>(
                () => Release.Verify(Manifest("cliente", "2.0.0.0", false), "tecnico", Current));
            Assert.Equal("A atualização não corresponde a este aplicativo.", other.Message);
        }

        [Fact]
        public void VerifyPackageRejectsAnotherSizeOrDigest() {
            Release release = Release.Verify(Manifest("tecnico", "1.0.0.1", false), "tecnico", Current);
            string path = Path.Combine(Stand.Temporary(), "MiUsbFix.exe");
            // Seven bytes fail the size check; six bytes with one letter changed keep the size but
            // fail the digest.
            foreach (string content in new[] { "pacote!", "pacotE" }) {
                File.WriteAllText(path, content);
                InvalidDataException error = Assert.Throws<InvalidDataException>(() => release.VerifyPackage(path));
                Assert.Equal("O executável baixado não confere com a atualização assinada.", error.Message);
            }
        }

        [Fact]
        public async Task CheckInstallsAVerifiedPackageFromTheServer() {
            string executable = typeof(Updater).Assembly.Location;
            byte[] original = File.ReadAllBytes(executable);
            string newer = typeof(FactAttribute).Assembly.Location;
            string folder = Stand.Temporary(), package = Path.Combine(Stand.Temporary(), "MiUsbFix.exe");
            File.Copy(newer, package);
            // The publish script takes the package and the folder to serve and must exit with 0;
            // the folder then holds MiUsbFix.exe, which is altered below.
            using (Process publish = Process.Start(new ProcessStartInfo("python3", Stand.Stub("update/publish") + "\"" + package + "\" \"" + folder + "\"") { UseShellExecute = false })) {
                publish.WaitForExit();
                Assert.Equal(0, publish.ExitCode);
            }
            List<string> reports = new List<string>();
            // No server is listening yet, and this check must report nothing.
            await Updater.CheckAsync(reports.Add);
            Assert.Empty(reports);
            try {
                using (new Stand("-m http.server --bind 127.0.0.1 --directory \"" + folder + "\" 18472", 18472)) {
                    // One extra byte makes the served file disagree with the signed size, so an
                    // error is reported and the assembly stays unchanged.
                    File.AppendAllText(Path.Combine(folder, "MiUsbFix.exe"), "x");
                    await Updater.CheckAsync(reports.Add);
                    Assert.Equal(new[] { "O executável baixado não confere com a atualização assinada." }, reports);
                    Assert.Equal(original, File.ReadAllBytes(executable));
                    File.Copy(newer, Path.Combine(folder, "MiUsbFix.exe"), true);
                    reports.Clear();
                    await Updater.CheckAsync(reports.Add);
                }
                // The success report names the version of the published assembly and says it takes
                // effect the next time the program opens.
                Assert.Equal(new[] { "Atualização " + AssemblyName.GetAssemblyName(newer).Version + " instalada. Ela vale a partir da próxima abertura." }, reports);
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(executable));
                Assert.Equal(original, File.ReadAllBytes(executable + ".old"));
                Assert.False(File.Exists(executable + ".new"));
            } finally {
                if (File.Exists(executable + ".old")) {
                    File.Copy(executable + ".old", executable, true);
                    File.Delete(executable + ".old");
                }
            }
        }

        private static byte[] Manifest(string channel, string version, bool forged) {
            string digest;
            using (SHA256 sha = SHA256.Create()) {
                // BitConverter gives uppercase pairs joined by hyphens; removing the hyphens and
                // lowercasing turns AB-CD into abcd.
                digest = BitConverter.ToString(sha.ComputeHash(Package)).Replace("-", "").ToLowerInvariant();
            }
            byte[] payload = Encoding.UTF8.GetBytes("{\"channel\":\"" + channel + "\",\"version\":\"" + version
                + "\",\"size\":" + Package.Length + ",\"sha256\":\"" + digest + "\"}");
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
                key.FromXmlString(File.ReadAllText(Path.Combine(Stand.Stubs, "update", "update-key-private.xml")));
                byte[] signature = key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
                // XOR with 1 flips the lowest bit of the first byte; XOR with 0 leaves the
                // signature valid.
                signature[0] ^= (byte)(forged ? 1 : 0);
                return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload)
                    + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
            }
        }
    }
}

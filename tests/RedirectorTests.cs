/*
 * Writes an executable shell script under the redirector's program name and registers its folder
 * under a test uninstall key in HKLM. The first test checks that Redirector.FindExecutable finds
 * the script and that Redirector.Open runs it, then removes the key. The second test expects no
 * executable to be found and an install request to fail with an InvalidOperationException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace MiUsbFix.Tests {
    public class RedirectorTests {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MifixTeste";

        [Fact]
        public void OpensTheRegisteredInstall() {
            string folder = Stand.Temporary();
            string program = Path.Combine(folder, "usbredirector-technician.exe");
            // The script touches a marker file beside itself, so the test can see that Open really
            // started it; chmod makes the file runnable.
            File.WriteAllText(program, "#!/bin/sh\ntouch \"$(dirname \"$0\")/aberto\"\n");
            Assert.Equal(0, Chmod(program));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall)) {
                key.SetValue("DisplayName", "USB Redirector Technician Edition 2.1");
                // The location is stored inside quotes, yet the lookup is expected to return the
                // plain joined path.
                key.SetValue("InstallLocation", "\"" + folder + "\"");
            }
            try {
                Assert.Equal(program, Redirector.FindExecutable());
                Redirector.Open(program);
                // Polls every 100 ms and fails once about 10 seconds pass without the marker file
                // appearing.
                for (int waited = 0; !File.Exists(Path.Combine(folder, "aberto")); waited += 100) {
                    Assert.True(waited < 10000, "the program was not started");
                    Thread.Sleep(100);
                }
            } finally {
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall);
            }
        }

        [Fact]
        public async Task WithoutAnInstallItAsksForTheFullBuild() {
            // The other test deletes its key in finally, so no registered install should be left
            // for this lookup to find.
            Assert.Null(Redirector.FindExecutable());
            InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => Redirector.InstallAsync());
            Assert.Equal("O USB Redirector precisa ser instalado neste PC. Use a versão do MIFIX com o instalador incluso.", error.Message);
        }

        private static int Chmod(string path) {
            using (System.Diagnostics.Process chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"")) {
                chmod.WaitForExit();
                return chmod.ExitCode;
            }
        }
    }
}

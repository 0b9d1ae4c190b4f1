/*
 * Starts a python3 process with the given arguments and blocks until a TCP connection to the given
 * local port succeeds; Dispose kills the process and waits for it to exit. The assembly attribute
 * turns off parallel tests, because test classes reuse fixed ports and files under Pilot.Profile.
 * Stub quotes a script path from the stubs folder, and Temporary makes a fresh folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiUsbFix.Tests {
    /// <summary>
    /// A stand-in from stubs/ run as its own process, ready once its port answers.
    /// </summary>
    internal sealed class Stand : IDisposable {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private readonly Process process;

        public Stand(string arguments, int port) {
            process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });
            // Time spent inside each probe is not counted, so the 10 second limit covers only the
            // sleeps.
            for (int waited = 0; !Pilot.TcpAvailable("127.0.0.1", port, 200).Result; waited += 100) {
                Assert.True(waited < 10000, arguments + " did not start");
                Thread.Sleep(100);
            }
        }

        public void Dispose() {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }

        public static string Stub(string script) {
            // The trailing space lets callers append options directly, as in Stub("relay.py") +
            // options.
            return "\"" + Path.Combine(Stubs, script) + "\" ";
        }

        public static string Temporary() {
            string folder = Path.Combine(Path.GetTempPath(), "mifix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

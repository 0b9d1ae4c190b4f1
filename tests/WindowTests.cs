/*
 * Creates MainWindow and inspects every nested control through Gather. One test checks the offline
 * texts and that no other label overlaps the license link. Another stores a credential the relay
 * accepts, clicks connect and then disconnect, and pumps the message loop until the button text
 * changes, checking the address box each time. The last test checks Pilot.TcpAvailable against a
 * loopback listener before and after the listener stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MiUsbFix.Tests {
    public class WindowTests {
        [Fact]
        public void OpensOfflineAskingForActivation() {
            using (MainWindow window = new MainWindow()) {
                List<Control> controls = new List<Control>();
                Gather(window, controls);
                // Gather flattens the whole tree, so texts inside nested containers are found too.
                List<string> texts = controls.Select(control => control.Text).ToList();
                Assert.Equal("MIFIX TÉCNICO", window.Text);
                Assert.Contains("Ative este PC para conectar.", texts);
                Assert.Contains("ATIVAR ESTE PC", texts);
                Assert.Contains("● DESCONECTADO", texts);
                Assert.Contains("Endereço não configurado", texts);
                Assert.Contains("INSTALAR USB REDIRECTOR", texts);
                LinkLabel license = window.Controls.OfType<LinkLabel>().Single();
                // LinkLabel derives from Label, so the link itself is excluded from the overlap
                // check.
                Assert.DoesNotContain(window.Controls.OfType<Label>(), label => label != license && label.Bounds.IntersectsWith(license.Bounds));
            }
        }

        [Fact]
        public void WithoutAFixedHostShowsTheSessionAddressWhileConnected() {
            const string credential = "piloto-0123456789abcdefghijklmnopqrstuvwx";
            string token = Path.Combine(Pilot.Profile, Activation.TokenFile);
            Directory.CreateDirectory(Pilot.Profile);
            Activation.WriteProtected(token, Encoding.ASCII.GetBytes(credential));
            // Restored in finally, so later tests on this thread do not resume awaits through this
            // window's context.
            SynchronizationContext previous = SynchronizationContext.Current;
            try {
                using (new Stand(Stand.Stub("relay.py") + "--listen 127.0.0.1:18471 --public 127.0.0.1:0 --accept " + credential, 18471))
                using (MainWindow window = new MainWindow()) {
                    // The window's awaits resume through its message loop, pumped below.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    window.Show();
                    List<Control> controls = new List<Control>();
                    Gather(window, controls);
                    TextBox address = controls.OfType<TextBox>().Single();
                    Button toggle = controls.OfType<Button>().Single(button => button.Text == "CONECTAR");
                    toggle.PerformClick();
                    // The click starts asynchronous work whose continuations run only while Pump
                    // processes messages.
                    Pump(delegate { return toggle.Text == "DESCONECTAR"; });
                    // The relay's public port was given as 0, so only the host and the colon are
                    // fixed.
                    Assert.StartsWith("127.0.0.1:", address.Text);
                    toggle.PerformClick();
                    Pump(delegate { return toggle.Text == "CONECTAR"; });
                    // Disconnecting returns the box to the text it shows when offline.
                    Assert.Equal("Endereço não configurado", address.Text);
                }
            } finally {
                SynchronizationContext.SetSynchronizationContext(previous);
                File.Delete(token);
            }
        }

        [Fact]
        public async Task TcpAvailableAnswersOnlyForAListeningPort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, which is read back here.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(await Pilot.TcpAvailable("127.0.0.1", port, 1400));
            listener.Stop();
            Assert.False(await Pilot.TcpAvailable("127.0.0.1", port, 1400));
        }

        private static void Gather(Control parent, List<Control> controls) {
            foreach (Control child in parent.Controls) {
                controls.Add(child);
                Gather(child, controls);
            }
        }

        private static void Pump(Func<bool> done) {
            for (int waited = 0; !done(); waited += 50) {
                Assert.True(waited < 15000, "the window did not reach the expected state");
                // DoEvents handles queued messages, including posted continuations; the condition
                // is checked every 50 ms for up to 15 seconds.
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}

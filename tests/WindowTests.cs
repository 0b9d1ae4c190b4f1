using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MiUsbFix.Tests {
    public class WindowTests {
        [Fact]
        public void OpensOfflineAskingForActivation() {
            using (MainWindow window = new MainWindow()) {
                List<string> texts = new List<string>();
                Collect(window, texts);
                Assert.Equal("MIFIX TÉCNICO", window.Text);
                Assert.Contains("Ative este PC para conectar.", texts);
                Assert.Contains("ATIVAR ESTE PC", texts);
                Assert.Contains("● DESCONECTADO", texts);
                Assert.Contains("Endereço não configurado", texts);
                Assert.Contains("INSTALAR USB REDIRECTOR", texts);
            }
        }

        [Fact]
        public async Task TcpAvailableAnswersOnlyForAListeningPort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(await Pilot.TcpAvailable("127.0.0.1", port, 1400));
            listener.Stop();
            Assert.False(await Pilot.TcpAvailable("127.0.0.1", port, 1400));
        }

        private static void Collect(Control parent, List<string> texts) {
            foreach (Control child in parent.Controls) {
                texts.Add(child.Text);
                Collect(child, texts);
            }
        }
    }
}

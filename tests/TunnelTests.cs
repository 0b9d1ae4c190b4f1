/*
 * Drives Tunnel against relay.py on port 18471, which accepts one credential and reports another
 * as ended. The credential is written to Activation.TokenFile under Pilot.Profile and deleted
 * after each test. The tests send bytes through the tunnel's public address and check that the
 * address closes after disposal. They also check that each refusal surfaces as its own exception,
 * and follow the StateChanged sequence as the relay stops, returns and stops again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MiUsbFix.Tests {
    public class TunnelTests : IDisposable {
        private const string Accepted = "aceito-0123456789abcdefghijklmnopqrstuv";
        private const string Ended = "encerrado-0123456789abcdefghijklmnopqrst";
        /// <summary>
        /// Port 0 for the public side lets the relay pick a free port, which the test then reads
        /// from tunnel.Address.
        /// </summary>
        private const string Relay = "--listen 127.0.0.1:18471 --public 127.0.0.1:0 --accept " + Accepted + " --ended " + Ended;
        private readonly string token = Path.Combine(Pilot.Profile, Activation.TokenFile);

        public void Dispose() {
            File.Delete(token);
        }

        [Fact]
        public async Task CarriesBytesBothWaysUntilDisposed() {
            Store(Accepted);
            string address;
            // The process on port 32038 must answer before the tunnel starts; the bytes sent below
            // are expected back unchanged.
            using (new Stand(Stand.Stub("usbredirector-technician.exe"), 32038))
            using (new Stand(Stand.Stub("relay.py") + Relay, 18471)) {
                using (Tunnel tunnel = new Tunnel()) {
                    await tunnel.StartAsync();
                    Assert.Equal(TunnelState.Connected, tunnel.State);
                    address = tunnel.Address;
                    using (TcpClient customer = Connect(address)) {
                        byte[] sent = Encoding.ASCII.GetBytes("usb-pacote");
                        customer.GetStream().Write(sent, 0, sent.Length);
                        byte[] received = new byte[sent.Length];
                        customer.GetStream().ReadTimeout = 5000;
                        // Read can return fewer bytes than asked for, so it loops until all have
                        // arrived; ReadTimeout makes a stalled read throw rather than hang.
                        for (int count = 0; count < received.Length; ) {
                            count += customer.GetStream().Read(received, count, received.Length - count);
                        }
                        Assert.Equal(sent, received);
                    }
                }
                // Gives the relay time to close the public port after the tunnel is disposed; a
                // connection must then be refused.
                Thread.Sleep(500);
                Assert.Throws<SocketException>(() => Connect(address));
            }
        }

        [Fact]
        public async Task RefusalsSurfaceAsTheirExceptions() {
            // No token is stored yet and no relay is running, and StartAsync is expected to throw
            // ActivationRequiredException.
            await Assert.ThrowsAsync<ActivationRequiredException>(() => new Tunnel().StartAsync());
            using (new Stand(Stand.Stub("relay.py") + Relay, 18471)) {
                Store(Ended);
                TrialEndedException ended = await Assert.ThrowsAsync<TrialEndedException>(() => new Tunnel().StartAsync());
                Assert.Equal("O teste do MIFIX terminou.", ended.Message);
                // This credential matches neither the accepted nor the ended credential.
                Store("desconhecido-0123456789abcdefghijklmnop");
                ActivationRequiredException denied = await Assert.ThrowsAsync<ActivationRequiredException>(() => new Tunnel().StartAsync());
                Assert.Equal("Este PC não está ativado para conectar.", denied.Message);
            }
        }

        [Fact]
        public async Task ReconnectsWhenTheRelayReturnsAndStopsWhenItDoesNot() {
            Store(Accepted);
            // Collects states raised from other threads; Next takes them in order.
            BlockingCollection<TunnelState> states = new BlockingCollection<TunnelState>();
            using (Tunnel tunnel = new Tunnel()) {
                tunnel.StateChanged += states.Add;
                using (new Stand(Stand.Stub("relay.py") + Relay, 18471)) {
                    await tunnel.StartAsync();
                }
                // The relay ends right after StartAsync, so the third state is Reconnecting.
                Assert.Equal(new[] { TunnelState.Connecting, TunnelState.Connected, TunnelState.Reconnecting }, Next(states, 3));
                using (new Stand(Stand.Stub("relay.py") + Relay, 18471)) {
                    Assert.Equal(new[] { TunnelState.Connected }, Next(states, 1));
                }
                // With no relay coming back, the tunnel stops and records the lost connection in
                // Failure.
                Assert.Equal(new[] { TunnelState.Reconnecting, TunnelState.Stopped }, Next(states, 2));
                Assert.Equal("A conexão com o servidor foi perdida.", tunnel.Failure);
            }
        }

        private void Store(string credential) {
            Directory.CreateDirectory(Pilot.Profile);
            // The token holds the bare ASCII credential, unlike the JSON record used by
            // SubscriptionTests.
            Activation.WriteProtected(token, Encoding.ASCII.GetBytes(credential));
        }

        private static TcpClient Connect(string address) {
            string[] parts = address.Split(':');
            return new TcpClient(parts[0], int.Parse(parts[1]));
        }

        private static TunnelState[] Next(BlockingCollection<TunnelState> states, int count) {
            TunnelState[] next = new TunnelState[count];
            for (int index = 0; index < count; index++) {
                // Each take waits at most 15 seconds, and a miss fails the assertion.
                Assert.True(states.TryTake(out next[index], 15000));
            }
            return next;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MiUsbFix {
    internal enum TunnelState { Stopped, Connecting, Connected, Reconnecting }

    internal sealed class TrialEndedException : Exception {
        public TrialEndedException(string message) : base(message) {
        }
    }

    internal sealed class ActivationRequiredException : Exception {
        public ActivationRequiredException(string message) : base(message) {
        }
    }

    /// <summary>
    /// Exposes the local USB service through the relay. A control connection carries text lines;
    /// each customer connection announced by the relay gets its own data connection, copied both
    /// ways to the local service.
    /// </summary>
    internal sealed class Tunnel : IDisposable {
        internal const int ServicePort = 32038;
        /// <summary>
        /// Each attempt waits 2 s first, so five attempts give the relay about 10 s to come back.
        /// </summary>
        private const int Retries = 5;
        private readonly object sync = new object();
        /// <summary>
        /// Every socket is tracked so that Dispose can close them all. Closing them is also what
        /// ends pending reads and copies.
        /// </summary>
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private readonly string host;
        private readonly int port;
        private bool disposed;

        public Tunnel() {
            string relay = ConfigurationManager.AppSettings["tunel"];
            // The setting is split at the last colon. For example, "relay:7000" gives host "relay"
            // and port 7000.
            int separator = relay.LastIndexOf(':');
            host = relay.Substring(0, separator);
            port = int.Parse(relay.Substring(separator + 1));
        }

        public event Action<TunnelState> StateChanged;

        public TunnelState State { get; private set; }

        public string Address { get; private set; }

        public string Failure { get; private set; }

        public async Task StartAsync() {
            // Subscription mode uses the panel credential. Otherwise the activation token is used.
            string credential = Subscription.Enabled ? Subscription.Credential : Pilot.ReadToken();
            if (credential == null) {
                throw new ActivationRequiredException("Ative este PC para conectar.");
            }
            SetState(TunnelState.Connecting);
            StreamReader control = await OpenAsync(credential);
            SetState(TunnelState.Connected);
            // StartAsync returns after the first handshake. Later losses surface only through
            // State, Failure and StateChanged.
            Task serving = Task.Run(delegate { return ServeAsync(control, credential); });
        }

        private async Task<StreamReader> OpenAsync(string credential) {
            TcpClient client = await ConnectAsync(host, port);
            try {
                NetworkStream stream = client.GetStream();
                // The handshake is one line, "MIFIX <credential>". The first word of the reply
                // decides the outcome: OK carries the public address, while TRIAL and DENIED carry
                // the message to show.
                await SendAsync(stream, "MIFIX " + credential);
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                // A connection closed before any reply reads as empty and ends as an unexpected
                // answer.
                string answer = await reader.ReadLineAsync() ?? "";
                int space = answer.IndexOf(' ');
                string word = space < 0 ? answer : answer.Substring(0, space);
                string rest = space < 0 ? "" : answer.Substring(space + 1);
                if (word == "OK") {
                    Address = rest;
                    return reader;
                }
                if (word == "TRIAL") {
                    throw new TrialEndedException(rest);
                }
                if (word == "DENIED") {
                    throw new ActivationRequiredException(rest);
                }
                throw new IOException("O servidor de conexão respondeu de forma inesperada.");
            } catch (Exception) {
                Close(client);
                throw;
            }
        }

        /// <summary>
        /// Reads the relay's announcements until the control connection is lost, then reconnects
        /// up to five times, two seconds apart.
        /// </summary>
        private async Task ServeAsync(StreamReader control, string credential) {
            while (true) {
                try {
                    string line;
                    // A read error is treated the same as the relay closing the control
                    // connection.
                    while ((line = await control.ReadLineAsync()) != null) {
                        if (line.StartsWith("OPEN ", StringComparison.Ordinal)) {
                            // Forwarding is not awaited, so several customer connections run side
                            // by side. The id after "OPEN " is echoed on a fresh data connection.
                            Task forwarding = ForwardAsync(line.Substring(5));
                        }
                    }
                } catch (Exception) {
                }
                // Dispose closes the control socket, which ends the read. This check keeps that
                // from counting as a lost connection.
                if (disposed) {
                    return;
                }
                control = null;
                string failure = "A conexão com o servidor foi perdida.";
                SetState(TunnelState.Reconnecting);
                for (int attempt = 0; attempt < Retries && control == null; attempt++) {
                    await Task.Delay(2000);
                    if (disposed) {
                        return;
                    }
                    // A refusal stops retrying at once, and its message replaces the generic one.
                    try {
                        control = await OpenAsync(credential);
                    } catch (TrialEndedException error) {
                        failure = error.Message;
                        break;
                    } catch (ActivationRequiredException error) {
                        failure = error.Message;
                        break;
                    } catch (Exception) {
                    }
                }
                if (control == null) {
                    // Failure is set before Stopped is raised, so handlers can read it. Dispose
                    // then closes any customer connections still open.
                    Failure = failure;
                    SetState(TunnelState.Stopped);
                    Dispose();
                    return;
                }
                SetState(TunnelState.Connected);
            }
        }

        private async Task ForwardAsync(string id) {
            TcpClient relay = null, service = null;
            try {
                relay = await ConnectAsync(host, port);
                await SendAsync(relay.GetStream(), "DATA " + id);
                // The relay connection is opened and announced before the local service is
                // reached.
                service = await ConnectAsync("127.0.0.1", ServicePort);
                NetworkStream outward = relay.GetStream(), inward = service.GetStream();
                // Either side closing ends the customer's connection.
                await Task.WhenAny(outward.CopyToAsync(inward), inward.CopyToAsync(outward));
            } catch (Exception) {
            } finally {
                Close(relay);
                Close(service);
            }
        }

        private async Task<TcpClient> ConnectAsync(string remoteHost, int remotePort) {
            TcpClient client = new TcpClient();
            // Registration shares the lock with the disposed check. A socket created during
            // Dispose is closed at once instead of escaping it.
            lock (sync) {
                if (disposed) {
                    client.Close();
                    throw new ObjectDisposedException("Tunnel");
                }
                connections.Add(client);
            }
            try {
                await client.ConnectAsync(remoteHost, remotePort);
                return client;
            } catch (Exception) {
                Close(client);
                throw;
            }
        }

        private static async Task SendAsync(Stream stream, string line) {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            await stream.WriteAsync(data, 0, data.Length);
        }

        private void Close(TcpClient client) {
            if (client == null) {
                return;
            }
            lock (sync) {
                connections.Remove(client);
            }
            client.Close();
        }

        private void SetState(TunnelState state) {
            Action<TunnelState> handler;
            lock (sync) {
                // After Dispose no state change is raised. The handler runs outside the lock, so
                // it may call back into the tunnel.
                if (disposed) {
                    return;
                }
                State = state;
                handler = StateChanged;
            }
            if (handler != null) {
                handler(state);
            }
        }

        public void Dispose() {
            List<TcpClient> open;
            lock (sync) {
                if (disposed) {
                    return;
                }
                disposed = true;
                // Stopped is set directly here, without raising StateChanged.
                State = TunnelState.Stopped;
                open = new List<TcpClient>(connections);
                connections.Clear();
            }
            foreach (TcpClient client in open) {
                client.Close();
            }
        }
    }
}

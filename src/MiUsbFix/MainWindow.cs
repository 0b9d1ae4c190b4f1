/*
 * The main window of a Windows Forms tool. It starts and stops a `Tunnel` session for the local
 * USB service port and shows the active device's name. It also walks the user through activation,
 * either by subscription and invite codes or by exchanging request and activation files, and it
 * installs, licenses and opens the USB Redirector program. The constructor builds the layout, and
 * a 1.8-second timer polls devices and trial status. `Toggle` gates on activation, prepares the
 * redirector, then creates a `Tunnel` whose `StateChanged` events are marshalled back to the UI
 * thread into `ApplyState`. Shared boolean flags and two shared tasks keep overlapping clicks and
 * timer ticks from re-entering the same work, and `Render` repaints every status control from the
 * current state and flags.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Win32;
using GarroTra;

namespace MiUsbFix {
    /// <summary>
    /// The boolean fields act as re-entrancy guards across awaits. They are set and cleared from
    /// UI-thread code; background work is limited to `Task.Run` calls and the tunnel event, which
    /// goes back through `BeginInvoke`.
    /// </summary>
    internal sealed class MainWindow : MifixWindow {
        private const string WindowTitle = "MIFIX TÉCNICO";
        /// <summary>
        /// The colours are static so the nested `CustomerLinkWindow` can read them as
        /// `MainWindow.Green`, `MainWindow.Muted` and `MainWindow.Amber`.
        /// </summary>
        private static readonly Color Canvas = Theme.Canvas;
        private static readonly Color Surface = Theme.Surface;
        private static readonly Color Accent = Theme.Accent;
        private static readonly Color TextColor = Theme.Text;
        private static readonly Color Muted = Theme.Muted;
        private static readonly Color Green = Theme.Green;
        private static readonly Color Amber = Theme.Amber;
        private readonly Label stateLabel;
        private readonly Label localState;
        private readonly Label feedback;
        private readonly Button copy;
        private readonly Button toggle;
        private readonly Button customerLink;
        private readonly Button openRedirector;
        private readonly LinkLabel licenseRedirector;
        private readonly Label deviceStatus;
        private readonly Label deviceName;
        private readonly Label trialEnds;
        private readonly System.Windows.Forms.Timer deviceTimer;
        private readonly TextBox address;
        /// <summary>
        /// When null, the address box shows the address the connected session reports, and `Render`
        /// resets it whenever the state becomes Stopped.
        /// </summary>
        private readonly string publicHost;
        /// <summary>
        /// This is the current session, or null when stopped. `Toggle` and `ApplyState` compare it
        /// by reference with the session they captured, so events or completions from a replaced or
        /// cancelled session are ignored.
        /// </summary>
        private Tunnel tunnel;
        /// <summary>
        /// While true, connecting is blocked, Copy is disabled and, without a subscription, the
        /// main button reads ATIVAR ESTE PC.
        /// </summary>
        private bool activationNeeded;
        /// <summary>
        /// This is true only while `StartAsync` is being awaited; `ApplyState` and `CheckTrial`
        /// ignore their work during that window, and `Toggle` applies the final state itself
        /// afterwards.
        /// </summary>
        private bool starting;
        /// <summary>
        /// This is true while `Stop` disposes the old session; `Render` disables the main button
        /// and `Toggle` ignores clicks until it clears.
        /// </summary>
        private bool stopping;
        private bool scanningDevices;
        private bool loadingCustomerLink;
        /// <summary>
        /// `preparingTrial` guards the one-time redirector preparation in `Toggle`, and
        /// `trialPrepared` records that it succeeded so later connects skip it until
        /// `MarkTrialExpired` clears it.
        /// </summary>
        private bool preparingTrial;
        private bool trialPrepared;
        private bool trialExpired;
        /// <summary>
        /// This holds the in-flight claim, so a `Shown` handler and a click that both call
        /// `PrepareDownloadAccess` await the same claim instead of sending two.
        /// </summary>
        private Task<bool> downloadAccessTask;
        /// <summary>
        /// This holds the in-flight redirector preparation; `OpenRedirector` hands it to any caller
        /// arriving while it runs.
        /// </summary>
        private Task<bool> redirectorOperation;
        /// <summary>
        /// Once a key is confirmed, later redirector operations neither fetch nor apply a key
        /// again.
        /// </summary>
        private bool redirectorActivated;
        private bool connectingWithDownload;
        /// <summary>
        /// It starts at `DateTime.MinValue`, so the first `CheckTrial` runs at once; each run
        /// pushes it 30 seconds ahead.
        /// </summary>
        private DateTime nextTrialCheck;

        /// <summary>
        /// Controls are placed at fixed pixel positions. `Render` is called only after every label
        /// and button it touches exists, which is why it comes at the end of the constructor.
        /// </summary>
        public MainWindow() : base(WindowTitle, new Size(422, 516)) {
            Control badge = Theme.AddMark(this, new Rectangle(16, 49, 42, 42));
            badge.BackColor = Canvas;
            LabelAt(this, "MIFIX", 69, 49, 150, 24, TextColor, 13, true);
            LabelAt(this, "TÉCNICO", 69, 73, 150, 17, Muted, 8f, false);
            Panel pill = Theme.AddBox(this, new Rectangle(278, 56, 128, 27), Surface);
            stateLabel = LabelAt(pill, "", 5, 1, 118, 25, Muted, 8.25f, true);
            stateLabel.TextAlign = ContentAlignment.MiddleCenter;
            LabelAt(this, "CONEXÃO USB", 16, 103, 390, 32, TextColor, 17, true);

            Panel addressBox = Theme.AddBox(this, new Rectangle(16, 146, 390, 89), Surface);
            LabelAt(addressBox, "ENDEREÇO DE ATENDIMENTO", 10, 9, 369, 20, TextColor, 9, false);
            // The fixed public address is used only without a subscription; with one, or without a
            // fixed address, the address is known only once the tunnel connects.
            publicHost = Subscription.Enabled ? null : PublicAddress.Load();
            Panel field = Theme.AddBox(addressBox, new Rectangle(10, 39, 370, 38), Theme.Field);
            // The box is read-only so the address can still be selected and copied by hand when
            // the clipboard is unavailable.
            address = new TextBox {
                Bounds = new Rectangle(9, 10, 271, 21),
                Text = Subscription.Enabled ? "Disponível ao conectar" : PublicAddress.Format(publicHost),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8.25f),
                BackColor = Theme.Field,
                ForeColor = Green,
                AccessibleName = "Endereço de atendimento"
            };
            field.Controls.Add(address);
            copy = Theme.AddAction(field, "Copiar", new Rectangle(286, 5, 76, 28), false);
            copy.Click += CopyAddress;

            toggle = Theme.AddAction(this, "Conectar", new Rectangle(16, 247, 192, 44), false);
            customerLink = Theme.AddAction(this, "Link do cliente", new Rectangle(216, 247, 190, 44), false);
            customerLink.Click += ShowCustomerLink;
            toggle.Click += Toggle;
            Panel devicePanel = Theme.AddBox(this, new Rectangle(16, 303, 390, 72), Surface);
            Panel deviceIcon = Theme.AddBox(devicePanel, new Rectangle(11, 16, 39, 39), Theme.Field);
            Label tablet = LabelAt(deviceIcon, "\uE8EA", 0, 0, 39, 39, Accent, 15, false);
            tablet.Font = new Font("Segoe MDL2 Assets", 15);
            tablet.TextAlign = ContentAlignment.MiddleCenter;
            deviceStatus = LabelAt(devicePanel, "MODELO DO APARELHO", 61, 9, 309, 19, Muted, 8, true);
            deviceName = LabelAt(devicePanel, "Nenhum aparelho conectado", 61, 29, 313, 30, TextColor, 13, true);
            deviceName.AutoEllipsis = true;

            // The text is left empty here and filled in immediately by `RefreshRedirectorButton`
            // from whether the executable is found.
            openRedirector = Theme.AddAction(this, "", new Rectangle(16, 387, 192, 44), true);
            RefreshRedirectorButton();
            // Passing false opens or installs the redirector without forcing its license window.
            openRedirector.Click += async delegate { await OpenRedirector(false); };
            Button installUltraViewer = Theme.AddAction(this, "Instalar UltraViewer", new Rectangle(216, 387, 190, 44), false);
            // `ShowUpdate` resets the colour to Muted, so the colour the setup passes in is
            // applied after it. The lambda reads `feedback` only when invoked, after it is
            // assigned below.
            UltraViewerSetup.Bind(installUltraViewer, delegate(string message, Color color) { ShowUpdate(message); feedback.ForeColor = color; });

            feedback = LabelAt(this, "", 16, 438, 390, 31, Muted, 8.5f, false);
            feedback.AccessibleName = "Aviso da conexão";
            localState = LabelAt(this, "Verificando o serviço USB…", 16, 469, 390, 18, Muted, 8f, false);

            licenseRedirector = new LinkLabel {
                Text = "ATIVAR LICENÇA USB",
                Bounds = new Rectangle(16, 490, 121, 18),
                LinkColor = Muted,
                ActiveLinkColor = Accent,
                VisitedLinkColor = Muted,
                Font = new Font("Segoe UI", 8)
            };
            // Clicks are ignored while a redirector operation runs. Without a subscription or a
            // bound guest device, a guest code is asked for first; OK continues, and so does
            // Retry, which the dialog returns from its own-key link. Closing the dialog aborts.
            licenseRedirector.LinkClicked += async delegate {
                if (redirectorOperation != null) {
                    return;
                }
                if (!Subscription.Enabled && !Subscription.HasGuestDevice) {
                    DialogResult binding = ShowBinding(true);
                    if (binding != DialogResult.OK && binding != DialogResult.Retry) {
                        return;
                    }
                }
                await OpenRedirector(true);
            };
            Controls.Add(licenseRedirector);
            trialEnds = LabelAt(this, "", 137, 490, 147, 18, Green, 7.25f, false);
            trialEnds.TextAlign = ContentAlignment.MiddleCenter;
            // `ToString(3)` keeps major, minor and build, dropping the revision.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Label support = LabelAt(this, version + " · Windows", 270, 489, 136, 18, Muted, 8, false);
            support.TextAlign = ContentAlignment.MiddleRight;
            // With a subscription, activation is needed only when there is neither a bound device
            // nor a trial; without one, a missing `Pilot` token means the PC still needs
            // activating.
            activationNeeded = Subscription.Enabled ?
                !Subscription.HasDevice && !Subscription.UsingTrial :
                !Pilot.HasToken();
            // There are three starting messages: verifying access when a download claim is
            // possible, the subscription hint, or the offline activation hint. When nothing is
            // needed, the prompt is simply to connect.
            string initial = activationNeeded
                ? Subscription.HasDownloadAccess ? "Verificando o acesso do MIFIX…" : (Subscription.Enabled ? "Abra o MIFIX pelo convite ou pela sua conta." : "Ative este PC para conectar.")
                : "Conecte para iniciar o atendimento.";
            Render(TunnelState.Stopped, initial);
            ActiveControl = toggle;
            deviceTimer = new System.Windows.Forms.Timer { Interval = 1800 };
            // Both calls guard themselves against overlap and throttle their own work, so a slow
            // scan or trial check simply makes later ticks return early.
            deviceTimer.Tick += async delegate { await RefreshDevice(); await CheckTrial(); };
            // The timer starts before the awaits so polling begins even if the download claim
            // takes long. The local service probe is skipped if the form closed during the earlier
            // awaits.
            Shown += async delegate {
                deviceTimer.Start();
                if (activationNeeded && Subscription.HasDownloadAccess) {
                    await PrepareDownloadAccess();
                }
                await RefreshDevice();
                if (!IsDisposed && !Disposing) {
                    await RefreshLocalStatus();
                }
            };
            // The redirector label is refreshed only while its button is enabled, so the text is
            // not changed during an install or activation that disabled it. The service probe runs
            // on every activation.
            Activated += async delegate {
                if (openRedirector.Enabled) {
                    RefreshRedirectorButton();
                }
                await RefreshLocalStatus();
            };
        }

        /// <summary>
        /// The device list is read on a pool thread. With three names A, B and C, the label shows
        /// "A (+2)". With none, it shows a waiting text while connected and a no-device text
        /// otherwise.
        /// </summary>
        private async Task RefreshDevice() {
            if (scanningDevices) {
                return;
            }
            scanningDevices = true;
            try {
                string[] devices = await Task.Run(delegate { return RedirectedDevices.ReadNames(); });
                // The form can close during the await, and touching disposed labels would throw.
                if (IsDisposed || Disposing) {
                    return;
                }
                deviceStatus.ForeColor = devices.Length > 0 ? Green : Muted;
                deviceName.Text = devices.Length == 0 ? (tunnel != null && tunnel.State == TunnelState.Connected ? "Aguardando aparelho" : "Nenhum aparelho conectado") : (devices.Length == 1 ? devices[0] : devices[0] + " (+" + (devices.Length - 1) + ")");
            } catch (Exception) {
                if (!IsDisposed && !Disposing) {
                    deviceStatus.ForeColor = Muted;
                    deviceName.Text = "Não foi possível identificar o aparelho";
                }
            } finally {
                scanningDevices = false;
            }
        }

        /// <summary>
        /// Access or security errors while locating the executable are treated as if it were
        /// installed, so the button offers to open rather than reinstall.
        /// </summary>
        private void RefreshRedirectorButton() {
            try {
                openRedirector.Text = Redirector.FindExecutable() != null ? "ABRIR USB REDIRECTOR" : "INSTALAR USB REDIRECTOR";
            } catch (UnauthorizedAccessException) {
                openRedirector.Text = "ABRIR USB REDIRECTOR";
            } catch (System.Security.SecurityException) {
                openRedirector.Text = "ABRIR USB REDIRECTOR";
            }
        }

        /// <summary>
        /// This asks `Pilot.TcpAvailable` about the service port on the loopback address and paints
        /// the footer green or amber from the answer.
        /// </summary>
        private async Task RefreshLocalStatus() {
            bool ready = await Pilot.TcpAvailable("127.0.0.1", Tunnel.ServicePort, 1400);
            if (IsDisposed || Disposing) {
                return;
            }
            localState.Text = ready ? "Serviço USB disponível." : "Serviço USB indisponível.";
            localState.ForeColor = ready ? Green : Amber;
        }

        /// <summary>
        /// The colour is reset to Muted; callers that want another colour set `ForeColor` after
        /// calling this.
        /// </summary>
        internal void ShowUpdate(string message) {
            feedback.Text = message;
            feedback.ForeColor = Muted;
        }

        private async void Toggle(object sender, EventArgs args) {
            // Clicks while `starting` are not ignored: such a click finds `tunnel` set and stops
            // it, which is how the CANCELAR text works.
            if (preparingTrial || connectingWithDownload || stopping) {
                return;
            }
            if (activationNeeded) {
                if (Subscription.Enabled) {
                    // This flag keeps a second click out while the trial check, download claim or
                    // code dialog below is pending.
                    connectingWithDownload = true;
                    try {
                        // Clearing the throttle forces an immediate trial check; if the plan was
                        // renewed, `CheckTrial` clears `activationNeeded` and the claim below is
                        // skipped.
                        if (trialExpired) {
                            nextTrialCheck = DateTime.MinValue;
                            await CheckTrial();
                        }
                        // If the claim fails and download access exists, its error is already
                        // shown, so the click ends. Without download access, the code dialog is
                        // offered, and only OK unlocks the connect below.
                        if (activationNeeded && !await PrepareDownloadAccess()) {
                            if (Subscription.HasDownloadAccess || !ShowSubscriptionActivation()) {
                                return;
                            }
                            activationNeeded = false;
                            Render(TunnelState.Stopped, "Acesso liberado. Clique em CONECTAR.");
                        }
                    } finally {
                        connectingWithDownload = false;
                    }
                    if (IsDisposed || Disposing) {
                        return;
                    }
                } else {
                    // Offline activation never connects in the same click; the user clicks again
                    // once the button reads CONECTAR.
                    if (ShowActivation()) {
                        activationNeeded = false;
                        Render(TunnelState.Stopped, "Acesso liberado. Conecte para iniciar o atendimento.");
                    }
                    return;
                }
            }
            // On the first subscription connect, the redirector is prepared (key, install,
            // activation), and the service port must then answer. Any failure leaves
            // `trialPrepared` false, so the next click retries.
            if (tunnel == null && Subscription.Enabled && !trialPrepared) {
                preparingTrial = true;
                toggle.Enabled = false;
                try {
                    if (!await OpenRedirector(true)) {
                        return;
                    }
                    if (IsDisposed || Disposing ||
                            !await Pilot.TcpAvailable("127.0.0.1", Tunnel.ServicePort, 1800)) {
                        return;
                    }
                    trialPrepared = true;
                } finally {
                    preparingTrial = false;
                    if (!IsDisposed && !Disposing) {
                        toggle.Enabled = true;
                    }
                }
            }
            // An existing session means this click is a disconnect or a cancel of a start in
            // progress.
            if (tunnel != null) {
                await Stop("Conexão encerrada.", false);
                return;
            }
            Tunnel session = new Tunnel();
            // The session is published before `StartAsync` so a cancel click during the start can
            // find and stop it.
            tunnel = session;
            starting = true;
            // The event may be raised off the UI thread, so `BeginInvoke` marshals it. If the
            // handle is destroyed between the check and the call, `InvalidOperationException` is
            // swallowed.
            session.StateChanged += delegate(TunnelState status) {
                if (IsDisposed || Disposing || !IsHandleCreated) {
                    return;
                }
                try {
                    BeginInvoke((Action)delegate { ApplyState(session); });
                } catch (InvalidOperationException) {
                }
            };
            Render(TunnelState.Connecting, "Conectando…");
            string failure = null;
            try {
                await session.StartAsync();
            } catch (TrialEndedException error) {
                MarkTrialExpired();
                failure = error.Message;
            } catch (ActivationRequiredException error) {
                activationNeeded = true;
                failure = error.Message;
            } catch (Exception error) {
                failure = error.Message;
            }
            // If `Stop` cleared the field or another session replaced it meanwhile, this
            // completion belongs to an abandoned session and must not touch the UI.
            if (!ReferenceEquals(tunnel, session)) {
                return;
            }
            // Events raised during the start were ignored, so the session's current state is
            // applied here once.
            starting = false;
            if (failure != null) {
                await Stop(failure, true);
            } else {
                ApplyState(session);
            }
        }

        /// <summary>
        /// Clearing `trialPrepared` makes the next connect redo the redirector preparation once
        /// access returns.
        /// </summary>
        private void MarkTrialExpired() {
            trialPrepared = false;
            trialEnds.Text = "";
            trialExpired = true;
            activationNeeded = true;
        }

        /// <summary>
        /// This returns true when activation is not needed. It refuses when there is no download
        /// access, or when a named trial invite is already bound to a device, with the message
        /// chosen by whether a trial is in use. Otherwise it joins or starts the shared claim.
        /// </summary>
        private async Task<bool> PrepareDownloadAccess() {
            if (!activationNeeded) {
                return true;
            }
            if (!Subscription.HasDownloadAccess || (Subscription.HasNamedTrialInvite && Subscription.HasDevice)) {
                ShowUpdate(Subscription.UsingTrial
                    ? "O teste terminou. Fale com quem enviou o convite."
                    : "Abra o MIFIX pelo convite ou baixe pela sua conta.");
                return false;
            }
            if (downloadAccessTask == null) {
                downloadAccessTask = ClaimDownloadAccess();
            }
            try {
                return await downloadAccessTask;
            } finally {
                // Clearing the field in `finally` lets a later call make a fresh claim after a
                // failure.
                downloadAccessTask = null;
            }
        }

        /// <summary>
        /// A named trial invite is claimed as a trial; otherwise the subscriber download is
        /// claimed. On success both activation flags clear; any exception is shown and yields
        /// false.
        /// </summary>
        private async Task<bool> ClaimDownloadAccess() {
            try {
                if (Subscription.HasNamedTrialInvite) {
                    await Subscription.ClaimNamedTrialAsync();
                } else {
                    await Subscription.ClaimSubscriberDownloadAsync();
                }
                if (IsDisposed || Disposing) {
                    return false;
                }
                trialExpired = false;
                activationNeeded = false;
                Render(TunnelState.Stopped, "Acesso liberado. Clique em CONECTAR.");
                return true;
            } catch (Exception error) {
                if (!IsDisposed && !Disposing) {
                    ShowUpdate(error.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// This runs at most every 30 seconds and never during a trial preparation, start or stop.
        /// For example, a run at 10:00:00 sets the next allowed check to 10:00:30, and the
        /// 1.8-second ticks in between return early.
        /// </summary>
        private async Task CheckTrial() {
            if (!Subscription.UsingTrial || preparingTrial || starting || stopping ||
                    DateTime.UtcNow < nextTrialCheck) {
                return;
            }
            nextTrialCheck = DateTime.UtcNow.AddSeconds(30);
            string expired = null;
            try {
                TrialAccess access = await Subscription.TrialAccessAsync();
                if (!IsDisposed && !Disposing) {
                    // The label reads "Teste até" for a trial without a plan name and "Plano até"
                    // otherwise, followed by day/month and hour:minute.
                    trialEnds.Text = (string.IsNullOrEmpty(access.Plan) ? "Teste até " : "Plano até ") +
                        access.Until.ToString("dd/MM HH:mm");
                    // A successful check after expiry means access came back, so the activation
                    // gate is lifted and the window returns to a connectable state.
                    if (trialExpired) {
                        trialExpired = false;
                        activationNeeded = false;
                        Render(TunnelState.Stopped, "Plano liberado. Conecte para iniciar o atendimento.");
                    }
                }
            } catch (TrialEndedException error) {
                expired = error.Message;
            } catch (Exception) {
            }
            // Expiry is acted on only once: while `trialExpired` stays set, repeated expiry
            // answers change nothing.
            if (expired == null || IsDisposed || Disposing || trialExpired) {
                return;
            }
            MarkTrialExpired();
            if (tunnel != null) {
                await Stop(expired, false);
            } else {
                Render(TunnelState.Stopped, expired);
            }
        }

        /// <summary>
        /// This is called through `BeginInvoke` and after a start completes. Stale sessions and
        /// events during the start are ignored. Only Stopped, Reconnecting and Connected change the
        /// UI.
        /// </summary>
        private async void ApplyState(Tunnel session) {
            if (!ReferenceEquals(tunnel, session) || starting || IsDisposed || Disposing) {
                return;
            }
            TunnelState status = session.State;
            if (status == TunnelState.Stopped) {
                // A session that stops on its own is treated as an error, using its own failure
                // text when present.
                await Stop(session.Failure ?? "A conexão foi encerrada.", true);
                return;
            }
            if (status == TunnelState.Reconnecting) {
                Render(status, "Reconectando…");
            } else if (status == TunnelState.Connected) {
                // With a fixed public host, the address box keeps that host instead of the session
                // address.
                if (publicHost == null) {
                    address.Text = session.Address;
                }
                Render(status, "Envie o endereço ao cliente e acompanhe o aparelho no USB Redirector.");
            }
        }

        /// <summary>
        /// The field is cleared before awaiting, so concurrent `Toggle` and `ApplyState` calls see
        /// no session. Disposal runs on a pool thread to keep the window responsive. Without a
        /// session, only the final message is rendered.
        /// </summary>
        private async Task Stop(string message, bool error) {
            Tunnel previous = tunnel;
            if (previous != null) {
                tunnel = null;
                starting = false;
                stopping = true;
                Render(TunnelState.Stopped, "Encerrando a conexão…");
                await Task.Run(delegate { previous.Dispose(); });
            }
            if (IsDisposed || Disposing) {
                return;
            }
            stopping = false;
            Render(TunnelState.Stopped, message);
            // `Render` has just reset the colour to Muted, so the amber for errors must be applied
            // after it.
            if (error) {
                feedback.ForeColor = Amber;
            }
        }

        /// <summary>
        /// Every status control is repainted here. For the main button, the activation text wins
        /// over the stopping text, which wins over the state texts; Connecting shows CANCELAR
        /// because a click then stops the start.
        /// </summary>
        private void Render(TunnelState state, string message) {
            bool connected = state == TunnelState.Connected;
            // Without a fixed public host the address belongs to the session, so it is reset
            // whenever the connection stops.
            if (publicHost == null && state == TunnelState.Stopped) {
                address.Text = Subscription.Enabled ? "Disponível ao conectar" : PublicAddress.Format(publicHost);
            }
            stateLabel.Text = connected ? "● CONECTADO" : state == TunnelState.Reconnecting ? "RECONECTANDO" : state == TunnelState.Connecting ? "CONECTANDO" : "● DESCONECTADO";
            stateLabel.ForeColor = connected ? Green : state == TunnelState.Stopped ? Muted : Amber;
            UpdateCopy(connected);
            UpdateCustomerLink();
            toggle.Enabled = !stopping;
            toggle.Text = (activationNeeded && !Subscription.Enabled) ? "ATIVAR ESTE PC" : stopping ? "DESCONECTANDO…" : state == TunnelState.Stopped ? "CONECTAR" : state == TunnelState.Connecting ? "CANCELAR" : "DESCONECTAR";
            feedback.ForeColor = Muted;
            feedback.Text = message;
        }

        private bool ShowSubscriptionActivation() {
            return ShowBinding(false) == DialogResult.OK;
        }

        /// <summary>
        /// The modal code dialog. In guest mode, its link returns Retry; otherwise the link opens
        /// the panel in the browser, or shows the address in text if that fails.
        /// </summary>
        private DialogResult ShowBinding(bool guest) {
            using (Form dialog = new Form {
                Text = guest ? "VINCULAR TESTE USB" : "ENTRAR NO MIFIX TÉCNICO",
                ClientSize = new Size(350, 228),
                BackColor = Canvas,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                Icon = Theme.AppIcon
            }) {
                LabelAt(dialog, guest ? "CÓDIGO DO TESTE" : "DIGITE O CÓDIGO QUE RECEBEU", 16, 13, 318, 28, TextColor, 11, true);
                // `MaxLength` caps typed codes at 24 characters.
                TextBox code = new TextBox {
                    Bounds = new Rectangle(16, 49, 318, 30),
                    MaxLength = 24,
                    AccessibleName = "Código de ativação",
                    Font = new Font("Consolas", 11),
                    BackColor = Surface,
                    ForeColor = TextColor,
                    BorderStyle = BorderStyle.FixedSingle
                };
                dialog.Controls.Add(code);
                Button activate = ButtonAt(dialog, guest ? "Ativar licença USB" : "Começar", 16, 94, 318, 38, Accent);
                Label message = LabelAt(dialog, "", 16, 177, 318, 42, Amber, 8.75f, false);
                LinkLabel panel = new LinkLabel { Text = guest ? "USAR UMA CHAVE PRÓPRIA" : "ABRIR PAINEL PARA GERAR CÓDIGO", Bounds = new Rectangle(16, 142, 318, 23), LinkColor = Accent, ActiveLinkColor = TextColor };
                dialog.Controls.Add(panel);
                panel.LinkClicked += delegate {
                    if (guest) {
                        dialog.DialogResult = DialogResult.Retry;
                        return;
                    }
                    try {
                        Process.Start("https://painel.example/mifix/painel.html");
                    } catch (Win32Exception) {
                        message.Text = "Abra painel.example/mifix no seu navegador.";
                    }
                };
                dialog.AcceptButton = activate;
                dialog.ActiveControl = code;
                // Guest mode activates a guest device. Otherwise, a trimmed six-character code
                // starts a trial, so " 123456 " is sent as "123456"; any other length goes to
                // `ActivateAsync` untrimmed. The dialog may close during the await, hence the
                // disposed checks.
                activate.Click += async delegate {
                    activate.Enabled = code.Enabled = false;
                    message.Text = "Validando o código…";
                    try {
                        if (guest) {
                            await Subscription.ActivateGuestAsync(code.Text);
                        } else if (code.Text.Trim().Length == 6) {
                            await Subscription.StartTrialAsync(code.Text.Trim());
                        } else {
                            await Subscription.ActivateAsync(code.Text);
                        }
                        if (!dialog.IsDisposed) {
                            // Setting `DialogResult` closes the modal dialog and makes
                            // `ShowDialog` return OK.
                            dialog.DialogResult = DialogResult.OK;
                        }
                    } catch (Exception error) {
                        if (!dialog.IsDisposed) {
                            message.Text = error.Message;
                        }
                    } finally {
                        if (!dialog.IsDisposed) {
                            activate.Enabled = code.Enabled = true;
                        }
                    }
                };
                return dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Copy is available only after activation, and then either while connected or when a fixed
        /// public host gives an address before connecting.
        /// </summary>
        private void UpdateCopy(bool active) {
            copy.Enabled = !activationNeeded && (active || publicHost != null);
        }

        private static Label LabelAt(Control parent, string text, int x, int y, int width, int height, Color color, float size, bool bold) {
            return Theme.AddLabel(parent, text, new Rectangle(x, y, width, height), color, size, bold);
        }

        /// <summary>
        /// The colour only picks the button style: any colour other than `Accent` passes true to
        /// `AddAction`.
        /// </summary>
        private static Button ButtonAt(Control parent, string text, int x, int y, int width, int height, Color color) {
            return Theme.AddAction(parent, text, new Rectangle(x, y, width, height), color != Accent);
        }

        /// <summary>
        /// Offline activation is a two-file exchange. A request is written from `Pilot.Profile` and
        /// may be saved repeatedly; only a successfully applied activation file closes the dialog
        /// with OK.
        /// </summary>
        private bool ShowActivation() {
            using (Form dialog = new Form {
                Text = "ATIVAR MIFIX",
                ClientSize = new Size(350, 240),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Canvas
            }) {
                LabelAt(dialog, "ATIVAR ESTE PC", 14, 9, 320, 29, TextColor, 13, true);
                LabelAt(dialog, "Salve o pedido para emitir a ativação. Depois, abra o arquivo de ativação recebido neste PC.", 14, 43, 322, 44, Muted, 9, false);
                Button request = ButtonAt(dialog, "Salvar pedido de ativação", 14, 95, 322, 38, Accent);
                Button apply = ButtonAt(dialog, "Abrir arquivo de ativação", 14, 143, 322, 37, Surface);
                Label message = LabelAt(dialog, "", 14, 189, 322, 41, Muted, 8.75f, false);
                request.Click += delegate {
                    using (SaveFileDialog save = new SaveFileDialog {
                        Filter = "Pedido de ativação MIFIX (*.miusbreq)|*.miusbreq",
                        FileName = "MIFIX - Pedido de ativação.miusbreq",
                        DefaultExt = "miusbreq",
                        AddExtension = true
                    }) {
                        if (save.ShowDialog(dialog) != DialogResult.OK) {
                            return;
                        }
                        try {
                            Activation.CreateRequest(Pilot.Profile, save.FileName);
                            message.ForeColor = Green;
                            message.Text = "Pedido salvo. Envie o arquivo .miusbreq para emitir a ativação.";
                        } catch (Exception error) {
                            message.ForeColor = Amber;
                            message.Text = error.Message;
                        }
                    }
                };
                apply.Click += delegate {
                    using (OpenFileDialog open = new OpenFileDialog {
                        Filter = "Ativação MIFIX (*.miusbact)|*.miusbact",
                        CheckFileExists = true
                    }) {
                        if (open.ShowDialog(dialog) != DialogResult.OK) {
                            return;
                        }
                        try {
                            Activation.Apply(Pilot.Profile, open.FileName);
                            dialog.DialogResult = DialogResult.OK;
                        } catch (Exception error) {
                            message.ForeColor = Amber;
                            message.Text = error.Message;
                        }
                    }
                };
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// `Clipboard.SetText` can throw `ExternalException` when another process holds the
        /// clipboard, so the fallback tells the user to copy by hand. The success text also warns
        /// when not yet connected.
        /// </summary>
        private void CopyAddress(object sender, EventArgs args) {
            try {
                Clipboard.SetText(address.Text);
                feedback.Text = tunnel != null && tunnel.State == TunnelState.Connected
                    ? "Endereço copiado para a área de transferência."
                    : "Endereço copiado. Conecte antes do atendimento.";
            } catch (ExternalException) {
                feedback.Text = "Selecione o endereço e use Ctrl+C para copiá-lo.";
            }
        }

        /// <summary>
        /// The link button stays off while a link is loading, and, with a subscription, until
        /// activation is done.
        /// </summary>
        private void UpdateCustomerLink() {
            customerLink.Enabled = !loadingCustomerLink && (!Subscription.Enabled || !activationNeeded);
        }

        /// <summary>
        /// With a subscription, the link is fetched from the service; otherwise a fixed link is
        /// used. The button is disabled during the fetch and re-enabled in `finally`, even after an
        /// error.
        /// </summary>
        private async void ShowCustomerLink(object sender, EventArgs args) {
            loadingCustomerLink = true;
            UpdateCustomerLink();
            try {
                string link = Subscription.Enabled ? await Subscription.CustomerLinkAsync() : "https://atendimento.example/";
                if (!IsDisposed && !Disposing) {
                    using (CustomerLinkWindow window = new CustomerLinkWindow(link)) {
                        window.ShowDialog(this);
                    }
                }
            } catch (Exception error) {
                if (!IsDisposed && !Disposing) {
                    feedback.ForeColor = Amber;
                    feedback.Text = error.Message;
                }
            } finally {
                loadingCustomerLink = false;
                if (!IsDisposed && !Disposing) {
                    UpdateCustomerLink();
                }
            }
        }

        /// <summary>
        /// This modal shows one link with Copy as the default button. `KeyPreview` lets Escape
        /// close it even while the text box has focus.
        /// </summary>
        private sealed class CustomerLinkWindow : MifixWindow {
            public CustomerLinkWindow(string link) : base("LINK DO CLIENTE", new Size(450, 142)) {
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                Panel linkBox = Theme.AddBox(this, new Rectangle(16, 54, 418, 42), Theme.Field);
                TextBox url = new TextBox {
                    Text = link,
                    Bounds = new Rectangle(10, 12, 305, 20),
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Theme.Field,
                    ForeColor = MainWindow.Green,
                    Font = new Font("Consolas", 8.75f),
                    AccessibleName = "Link para enviar ao cliente"
                };
                linkBox.Controls.Add(url);
                Button copyLink = Theme.AddAction(linkBox, "Copiar", new Rectangle(324, 5, 88, 32), false);
                Label notice = LabelAt(this, "Envie este link para quem está com o aparelho.", 16, 101, 418, 28, MainWindow.Muted, 8.5f, false);
                copyLink.Click += delegate {
                    try {
                        Clipboard.SetText(url.Text);
                        notice.ForeColor = MainWindow.Green;
                        notice.Text = "Link copiado. Envie ao cliente.";
                    } catch (ExternalException) {
                        // If the clipboard is busy, the link is selected so Ctrl+C copies it
                        // directly.
                        url.Focus();
                        url.SelectAll();
                        notice.ForeColor = MainWindow.Amber;
                        notice.Text = "O link está selecionado. Use Ctrl+C para copiar.";
                    }
                };
                AcceptButton = copyLink;
                ActiveControl = copyLink;
                KeyPreview = true;
                KeyDown += delegate(object sender, KeyEventArgs args) {
                    if (args.KeyCode == Keys.Escape) {
                        Close();
                    }
                };
            }
        }

        /// <summary>
        /// Disposing the timer stops further ticks. The session is detached before disposal so any
        /// pending callback sees it as stale; here disposal is synchronous because the window is
        /// closing.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs args) {
            if (deviceTimer != null) {
                deviceTimer.Dispose();
            }
            Tunnel previous = tunnel;
            tunnel = null;
            if (previous != null) {
                previous.Dispose();
            }
            base.OnFormClosed(args);
        }

        /// <summary>
        /// Only one preparation runs at a time: a caller arriving mid-run awaits the running task
        /// and its result, and its own `activateLicense` is not used.
        /// </summary>
        private async Task<bool> OpenRedirector(bool activateLicense) {
            if (redirectorOperation != null) {
                return await redirectorOperation;
            }
            redirectorOperation = PrepareRedirectorAsync(activateLicense);
            try {
                return await redirectorOperation;
            } finally {
                redirectorOperation = null;
            }
        }

        /// <summary>
        /// The steps, in order: require download access when a subscription still needs activation,
        /// find or install the executable, fetch a key when one applies, then activate with the
        /// key, open the license window, or just open the program.
        /// </summary>
        private async Task<bool> PrepareRedirectorAsync(bool activateLicense) {
            openRedirector.Enabled = false;
            licenseRedirector.Enabled = false;
            try {
                if (Subscription.Enabled && activationNeeded &&
                        !await PrepareDownloadAccess()) {
                    return false;
                }
                if (IsDisposed || Disposing) {
                    return false;
                }
                string executable = Redirector.FindExecutable();
                bool needsInstall = executable == null;
                string licenseKey = null;
                // A key is fetched only before the first confirmed activation, and then always
                // with a subscription, or with a guest device when a license is requested or an
                // install is needed. A subscription without a key is an error.
                if (!redirectorActivated && (Subscription.Enabled ||
                        (Subscription.HasGuestDevice && (activateLicense || needsInstall)))) {
                    ShowUpdate("Buscando a chave do USB Redirector no painel…");
                    string available = await Subscription.RedirectorKeyAsync();
                    if (IsDisposed || Disposing) {
                        return false;
                    }
                    if (Subscription.Enabled && available == null) {
                        throw new InvalidOperationException(
                            "O painel não disponibilizou uma chave do USB Redirector para este acesso.");
                    }
                    licenseKey = available;
                }
                if (needsInstall) {
                    feedback.ForeColor = Muted;
                    feedback.Text = "Confirme a instalação do USB Redirector no Windows. Ele será aberto ao terminar.";
                    // The returned path replaces the missing one so the activation or open steps
                    // below have an executable.
                    executable = await Redirector.InstallAsync();
                }
                if (IsDisposed || Disposing) {
                    return false;
                }
                if (licenseKey != null) {
                    ShowUpdate("Ativando o USB Redirector…");
                    RedirectorActivation result = await RedirectorLicense.ActivateAsync(executable, licenseKey);
                    if (IsDisposed || Disposing) {
                        return false;
                    }
                    // Anything short of Confirmed throws, with separate messages for an
                    // unconfirmed key and for a license window that did not respond; the catch
                    // below shows it in amber.
                    if (result != RedirectorActivation.Confirmed) {
                        throw new InvalidOperationException(result == RedirectorActivation.Unconfirmed
                            ? "O USB Redirector não confirmou a chave. Confira a mensagem dele e tente novamente."
                            : "A janela de licença do USB Redirector não respondeu. Tente ATIVAR LICENÇA USB novamente.");
                    }
                    redirectorActivated = true;
                    ShowUpdate("USB Redirector ativado e aberto.");
                } else if (activateLicense && !redirectorActivated) {
                    bool opened = await RedirectorLicense.OpenAsync(executable);
                    if (IsDisposed || Disposing) {
                        return false;
                    }
                    ShowUpdate(opened
                        ? "Cole sua chave na janela de licença do USB Redirector."
                        : "No USB Redirector, selecione Help → Enter License Key.");
                } else {
                    Redirector.Open(executable);
                    ShowUpdate("USB Redirector aberto.");
                }
                if (!IsDisposed && !Disposing) {
                    await RefreshLocalStatus();
                }
                return true;
            } catch (Win32Exception error) {
                if (!IsDisposed && !Disposing) {
                    feedback.ForeColor = Amber;
                    // This one native error code gets the cancelled-install message; any other
                    // Win32 error shows its own text.
                    feedback.Text = error.NativeErrorCode == 1223
                        ? "Instalação cancelada. Clique para tentar novamente."
                        : error.Message;
                }
            } catch (Exception error) {
                if (!IsDisposed && !Disposing) {
                    feedback.ForeColor = Amber;
                    feedback.Text = error.Message;
                }
            } finally {
                // The controls are re-enabled and the button label refreshed on every outcome,
                // since an install may have just added the executable.
                if (!IsDisposed && !Disposing) {
                    RefreshRedirectorButton();
                    openRedirector.Enabled = true;
                    licenseRedirector.Enabled = true;
                }
            }
            return false;
        }
    }
}

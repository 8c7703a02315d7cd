/*
 * Builds the main form and drives a single tunnel session from it: connecting and disconnecting,
 * activation dialogs, trial preparation and expiry, and launching or licensing the redirector
 * executable. The `tunnel` field holds the current session, and the flags `starting`, `stopping`,
 * `preparingTrial`, `scanningDevices` and `loadingCustomerLink` keep overlapping async handlers
 * from running twice. After each await, the code rechecks IsDisposed/Disposing before it touches
 * any control. Render is the one place that recomputes the state label, toggle text, copy button
 * and customer-link button, so flags must be set before it is called. Tunnel state changes arrive
 * off the UI thread and are marshalled through BeginInvoke into ApplyState, while a timer polls
 * devices and trial expiry once the form is shown.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarroTra;

namespace MiUsbFix
{
    internal sealed class MainWindow : AlmerioWindow
    {
        /// <summary>
        /// The Theme colours are read once, when the type initializes, and are then used for every
        /// control and dialog built below.
        /// </summary>
        private static readonly Color Canvas = Theme.Canvas;
        private static readonly Color Surface = Theme.Surface;
        private static readonly Color Accent = Theme.Accent;
        private static readonly Color TextColor = Theme.Text;
        private static readonly Color Muted = Theme.Muted;
        private static readonly Color Green = Theme.Green;
        private static readonly Color Amber = Theme.Amber;
        private const string WindowTitle = "ALMERIO TÉCNICO";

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
        private readonly Timer deviceTimer;
        private readonly TextBox address;
        /// <summary>
        /// Null in subscription mode. UpdateCopy relies on this: without a connection, Copy is
        /// enabled only when a pinned host exists.
        /// </summary>
        private readonly string publicHost;
        /// <summary>
        /// The current session, or null when stopped. Handlers compare a captured session with this
        /// field through ReferenceEquals to discard results from sessions that were cancelled or
        /// replaced.
        /// </summary>
        private Tunnel tunnel;
        /// <summary>
        /// While true, Toggle opens an activation dialog instead of connecting, and Render labels
        /// the button accordingly.
        /// </summary>
        private bool activationNeeded;
        /// <summary>
        /// True while StartAsync is pending. ApplyState ignores events during that time, so only
        /// the start continuation in Toggle decides the outcome.
        /// </summary>
        private bool starting;
        /// <summary>
        /// True while the old session is disposed on the thread pool. It blocks Toggle and
        /// CheckTrial, and Render disables the toggle button while it is set.
        /// </summary>
        private bool stopping;
        private bool scanningDevices;
        private bool loadingCustomerLink;
        private bool preparingTrial;
        /// <summary>
        /// Set only after the trial path has opened the redirector and found the local USB port
        /// answering. ResetTrial clears it.
        /// </summary>
        private bool trialPrepared;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first qualifying tick checks right away. After that,
        /// checks are spaced 30 seconds apart.
        /// </summary>
        private DateTime nextTrialCheck;

        public MainWindow()
            : base(WindowTitle, new Size(422, 516))
        {
            Theme.AddMark(this, new Rectangle(16, 49, 42, 42)).BackColor = Canvas;
            LabelAt(this, "ALMERIO", 69, 49, 150, 24, TextColor, 13f, true);
            LabelAt(this, "TÉCNICO", 69, 73, 150, 17, Muted, 8f, false);
            Panel status = Theme.AddBox(this, new Rectangle(278, 56, 128, 27), Surface);
            stateLabel = LabelAt(status, "", 5, 1, 118, 25, Muted, 8.25f, true);
            stateLabel.TextAlign = ContentAlignment.MiddleCenter;

            LabelAt(this, "CONEXÃO USB", 16, 103, 390, 32, TextColor, 17f, true);
            Panel addressPanel = Theme.AddBox(this, new Rectangle(16, 146, 390, 89), Surface);
            LabelAt(addressPanel, "ENDEREÇO DE ATENDIMENTO", 10, 9, 369, 20, TextColor, 9f, false);
            // Pilot mode pins the VPS address. Subscription mode reserves it when connecting.
            publicHost = Subscription.Enabled ? null : PublicAddress.Load();
            Panel addressBox = Theme.AddBox(addressPanel, new Rectangle(10, 39, 370, 38), Theme.Field);
            // In subscription mode this shows a placeholder until ApplyState writes the connected
            // session's address into it. Render restores the placeholder on every stop.
            address = new TextBox
            {
                Bounds = new Rectangle(9, 10, 271, 21),
                Text = Subscription.Enabled ? "Disponível ao conectar" : PublicAddress.Format(publicHost),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 8.25f),
                BackColor = Theme.Field,
                ForeColor = Green,
                AccessibleName = "Endereço de atendimento"
            };
            addressBox.Controls.Add(address);
            copy = Theme.AddAction(addressBox, "Copiar", new Rectangle(286, 5, 76, 28), false);
            copy.Click += CopyAddress;

            // The initial caption is replaced straight away by the Render call at the end of the
            // constructor.
            toggle = Theme.AddAction(this, "Conectar", new Rectangle(16, 247, 192, 44), false);
            customerLink = Theme.AddAction(this, "Link do cliente", new Rectangle(216, 247, 190, 44), false);
            customerLink.Click += ShowCustomerLink;
            toggle.Click += Toggle;
            Panel deviceCard = Theme.AddBox(this, new Rectangle(16, 303, 390, 72), Surface);
            Panel deviceIconBox = Theme.AddBox(deviceCard, new Rectangle(11, 16, 39, 39), Theme.Field);
            Label deviceIcon = LabelAt(deviceIconBox, "\uE8EA", 0, 0, 39, 39, Accent, 15f, false);
            deviceIcon.Font = new Font("Segoe MDL2 Assets", 15f);
            deviceIcon.TextAlign = ContentAlignment.MiddleCenter;
            deviceStatus = LabelAt(deviceCard, "CONEXÃO USB", 61, 9, 309, 19, Muted, 8f, true);
            deviceName = LabelAt(deviceCard, "Nenhum aparelho conectado", 61, 29, 313, 30, TextColor, 13f, true);
            deviceName.AutoEllipsis = true;
            // Created with empty text. RefreshRedirectorButton then picks the install or open
            // caption depending on whether an executable is found.
            openRedirector = Theme.AddAction(this, "", new Rectangle(16, 387, 192, 44), true);
            RefreshRedirectorButton();
            openRedirector.Click += async (sender, args) => await OpenRedirector(false);
            Button ultraViewer = Theme.AddAction(this, "Instalar UltraViewer", new Rectangle(216, 387, 190, 44), false);
            // ShowUpdate resets the feedback colour to Muted, so the colour supplied by the
            // callback has to be applied after it. `feedback` is only assigned further down, which
            // works because the callback runs later, on a click.
            UltraViewerSetup.Bind(ultraViewer, (message, color) =>
            {
                ShowUpdate(message);
                feedback.ForeColor = color;
            });
            feedback = LabelAt(this, "", 16, 438, 390, 31, Muted, 8.5f, false);
            feedback.AccessibleName = "Aviso da conexão";

            localState = LabelAt(this, "Verificando o serviço USB…", 16, 469, 390, 18, Muted, 8f, false);
            licenseRedirector = new LinkLabel
            {
                Text = "ATIVAR LICENÇA USB",
                Bounds = new Rectangle(16, 490, 159, 18),
                LinkColor = Muted,
                ActiveLinkColor = Accent,
                VisitedLinkColor = Muted,
                Font = new Font("Segoe UI", 8f)
            };
            // In pilot mode without a guest device, the binding dialog comes first. OK (bound) and
            // Retry (the user chose to use their own key) both continue to license activation,
            // while closing the dialog cancels.
            licenseRedirector.LinkClicked += async (sender, args) =>
            {
                if (!Subscription.Enabled && !Subscription.HasGuestDevice)
                {
                    DialogResult binding = ShowBinding(true);
                    if (binding != DialogResult.OK && binding != DialogResult.Retry) return;
                }
                await OpenRedirector(true);
            };
            Controls.Add(licenseRedirector);
            trialEnds = LabelAt(this, "", 137, 490, 147, 18, Green, 7.25f, false);
            trialEnds.TextAlign = ContentAlignment.MiddleCenter;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Label operatingSystem = LabelAt(this, version + " · Windows", 270, 489, 136, 18, Muted, 8f, false);
            operatingSystem.TextAlign = ContentAlignment.MiddleRight;
            // Subscription mode needs activation when there is neither a device nor a trial, and
            // pilot mode needs it when no token is stored.
            activationNeeded = Subscription.Enabled ? (!Subscription.HasDevice && !Subscription.UsingTrial) : !Pilot.HasToken();
            // This must run after every control exists, because Render touches copy, customerLink,
            // toggle and feedback.
            Render(TunnelState.Stopped, activationNeeded ? "Entre com o código do teste ou do plano." : "Conecte para iniciar o atendimento.");
            ActiveControl = toggle;
            // Each tick scans devices and then checks the trial. The scanningDevices flag and the
            // 30-second trial throttle make most overlapping or frequent ticks return early.
            deviceTimer = new Timer { Interval = 1800 };
            deviceTimer.Tick += async (sender, args) =>
            {
                await RefreshDevice();
                await CheckTrial();
            };
            // Polling starts only once the form is visible. The first scan runs immediately rather
            // than waiting a full interval.
            Shown += async (sender, args) =>
            {
                deviceTimer.Start();
                await RefreshDevice();
                if (!IsDisposed && !Disposing) await RefreshLocalStatus();
            };
            Activated += async (sender, args) =>
            {
                // While OpenRedirector runs, the button is disabled and its finally block
                // refreshes the caption itself, so it is skipped here.
                if (openRedirector.Enabled) RefreshRedirectorButton();
                await RefreshLocalStatus();
            };
        }

        /// <summary>
        /// Re-entry guard: a tick that arrives while a scan is still running returns at once. The
        /// finally block clears the flag on every path, including the early returns.
        /// </summary>
        private async Task RefreshDevice()
        {
            if (scanningDevices) return;
            scanningDevices = true;
            try
            {
                // The device scan runs on the thread pool so the UI stays responsive. For example,
                // with names {"A","B","C"} the card shows "A (+2)", and with a single name it
                // shows that name alone.
                string[] names = await Task.Run(() => RedirectedDevices.ReadNames());
                // The scan can finish while the window is closing; never
                // touch the controls after disposal has begun.
                if (IsDisposed || Disposing) return;
                deviceStatus.Text = names.Length == 0 ? "CONEXÃO USB" : "APARELHO CONECTADO";
                deviceStatus.ForeColor = names.Length == 0 ? Muted : Green;
                deviceName.Text = names.Length == 0
                    ? "Nenhum aparelho conectado"
                    : names.Length == 1 ? names[0] : names[0] + " (+" + (names.Length - 1) + ")";
            }
            catch (Exception)
            {
                // Any scan failure falls back to the neutral header with a "could not identify"
                // line instead of leaving stale device text.
                if (IsDisposed || Disposing) return;
                deviceStatus.Text = "CONEXÃO USB";
                deviceStatus.ForeColor = Muted;
                deviceName.Text = "Não foi possível identificar o aparelho";
            }
            finally
            {
                scanningDevices = false;
            }
        }

        /// <summary>
        /// If the executable lookup is refused by access or security errors, the caption assumes
        /// the program is installed and offers to open it. Other exceptions are not caught here.
        /// </summary>
        private void RefreshRedirectorButton()
        {
            try
            {
                openRedirector.Text = Redirector.FindExecutable() == null ? "INSTALAR USB REDIRECTOR" : "ABRIR USB REDIRECTOR";
            }
            catch (UnauthorizedAccessException)
            {
                openRedirector.Text = "ABRIR USB REDIRECTOR";
            }
            catch (System.Security.SecurityException)
            {
                openRedirector.Text = "ABRIR USB REDIRECTOR";
            }
        }

        private async Task RefreshLocalStatus()
        {
            // Probes whether the USB port on the loopback address accepts connections. The result
            // only colours the status line green (available) or amber (unavailable).
            bool ready = await Pilot.TcpAvailable("127.0.0.1", Pilot.UsbPort, 1400);
            if (IsDisposed || Disposing) return;
            localState.Text = ready
                ? "Serviço USB disponível."
                : "Serviço USB indisponível.";
            localState.ForeColor = ready ? Green : Amber;
        }

        /// <summary>
        /// Internal so that other code can post status text. Because it resets the colour to Muted,
        /// callers that want another colour must set it afterwards.
        /// </summary>
        internal void ShowUpdate(string message)
        {
            feedback.Text = message;
            feedback.ForeColor = Muted;
        }

        /// <summary>
        /// Click flow: activate if needed, prepare the trial once, stop an existing session, or
        /// start a new one. Being async void, any exception not caught below would surface on the
        /// UI thread.
        /// </summary>
        private async void Toggle(object sender, EventArgs args)
        {
            // Clicks are ignored while the trial is being prepared or the old session is being
            // disposed.
            if (preparingTrial || stopping) return;
            if (activationNeeded)
            {
                bool activated = Subscription.Enabled ? ShowSubscriptionActivation() : ShowActivation();
                if (!activated) return;
                activationNeeded = false;
                Render(TunnelState.Stopped, Subscription.UsingTrial
                    ? "Teste liberado. Preparando o atendimento…"
                    : "Acesso liberado. Conecte para iniciar o atendimento.");
                // After a paid activation the user clicks again to connect. A trial activation
                // instead falls through into trial preparation and connecting in the same click.
                if (!Subscription.UsingTrial) return;
            }

            // Trial preparation opens the redirector with license activation, then checks the
            // local USB port. If the port does not answer, the method returns without connecting;
            // the finally block still re-enables the toggle, and the next click retries.
            if (tunnel == null && Subscription.UsingTrial && !trialPrepared)
            {
                preparingTrial = true;
                toggle.Enabled = false;
                try
                {
                    await OpenRedirector(true);
                    if (IsDisposed || Disposing) return;
                    bool redirectorReady = await Pilot.TcpAvailable("127.0.0.1", Pilot.UsbPort, 1800);
                    if (IsDisposed || Disposing) return;
                    if (!redirectorReady) return;
                    trialPrepared = true;
                }
                finally
                {
                    preparingTrial = false;
                    if (!IsDisposed && !Disposing) toggle.Enabled = true;
                }
            }

            // A non-null session means it is connecting or connected, so the click acts as Cancel
            // or Disconnect.
            if (tunnel != null)
            {
                await Stop("Conexão encerrada.", false);
                return;
            }

            var session = new Tunnel();
            // The session is stored before StartAsync so that a second click during start (the
            // toggle then reads CANCELAR) takes the Stop branch above.
            tunnel = session;
            starting = true;
            session.StateChanged += status =>
            {
                // StateChanged runs on a ThreadPool thread, and the window can
                // close while it is still failing.
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                try
                {
                    // BeginInvoke can throw InvalidOperationException if the handle is destroyed
                    // between the check and the call. That case is swallowed because the window is
                    // going away.
                    BeginInvoke(new Action(() => ApplyState(session)));
                }
                catch (InvalidOperationException) { }
            };
            Render(TunnelState.Connecting, "Aguardando a confirmação da VPS…");

            // Failures are turned into a message. A trial end also resets the trial, and an
            // activation-required error sets the flag, so the Render inside Stop shows the
            // activation caption.
            string startFailure = null;
            try
            {
                await session.StartAsync();
            }
            catch (TrialEndedException error)
            {
                ResetTrial();
                startFailure = error.Message;
            }
            catch (ActivationRequiredException error)
            {
                activationNeeded = true;
                startFailure = error.Message;
            }
            catch (Exception error) { startFailure = error.Message; }
            // If Stop already ran (the user cancelled) or another session replaced this one, the
            // result is dropped, because Stop has already disposed this session.
            if (!ReferenceEquals(tunnel, session)) return;
            // Cleared before ApplyState, because ApplyState returns early while `starting` is
            // true.
            starting = false;
            if (startFailure != null) await Stop(startFailure, true);
            else ApplyState(session);
        }

        private void ResetTrial()
        {
            // File errors from ending the trial are ignored so the UI still returns to a
            // consistent stopped state.
            try { Subscription.EndTrial(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            trialPrepared = false;
            trialEnds.Text = "";
            // With a registered device the user can keep connecting without the trial; otherwise
            // the toggle goes back to asking for a code.
            activationNeeded = !Subscription.HasDevice;
        }

        private async Task CheckTrial()
        {
            // Runs only for trials with no start, stop or preparation in progress, and at most
            // once per 30-second window.
            if (!Subscription.UsingTrial || preparingTrial || starting || stopping || DateTime.UtcNow < nextTrialCheck)
                return;
            // The next check time is set before the await, so ticks arriving during the network
            // call skip. For example, a check at 10:00:00 blocks roughly 16 ticks at 1.8 s until
            // 10:00:30.
            nextTrialCheck = DateTime.UtcNow.AddSeconds(30);
            string trialExpiry = null;
            try
            {
                DateTime until = await Subscription.TrialUntilAsync();
                // The window can close while the network check is in flight; the
                // tick handler keeps running to completion regardless.
                if (!IsDisposed && !Disposing) trialEnds.Text = "Teste até " + until.ToString("dd/MM HH:mm");
            }
            catch (TrialEndedException error) { trialExpiry = error.Message; }
            catch (Exception) { }
            // On expiry, an open session is stopped with the expiry message; otherwise only the UI
            // is re-rendered.
            if (trialExpiry == null || IsDisposed || Disposing) return;
            ResetTrial();
            if (tunnel != null) await Stop(trialExpiry, false);
            else Render(TunnelState.Stopped, trialExpiry);
        }

        /// <summary>
        /// Async void so it can await Stop while being posted through BeginInvoke. It ignores stale
        /// sessions, calls made while StartAsync is pending, and calls after disposal began.
        /// </summary>
        private async void ApplyState(Tunnel session)
        {
            if (!ReferenceEquals(tunnel, session) || starting || IsDisposed || Disposing) return;
            TunnelState state = session.State;
            if (state == TunnelState.Stopped)
                await Stop(session.Failure ?? "A conexão com a VPS foi encerrada.", true);
            else if (state == TunnelState.Reconnecting)
                Render(state, "Conexão interrompida. Tentando reconectar à VPS…");
            else if (state == TunnelState.Connected)
            {
                if (Subscription.Enabled) address.Text = session.Address;
                Render(state, "Envie o endereço ao cliente e acompanhe o aparelho no USB Redirector.");
            }
        }

        /// <summary>
        /// The field is cleared first, so a second Stop returns early and the start continuation in
        /// Toggle sees a mismatched session. If the window closes during disposal, the method
        /// returns before resetting `stopping`.
        /// </summary>
        private async Task Stop(string message, bool error)
        {
            // Keep the tunnel disposal off the UI thread so the window remains
            // responsive while disconnecting.
            Tunnel session = tunnel;
            if (session == null) return;
            tunnel = null;
            starting = false;
            stopping = true;
            Render(TunnelState.Stopped, "Encerrando a conexão…");
            await Task.Run(() => session.Dispose());
            if (IsDisposed || Disposing) return;
            stopping = false;
            Render(TunnelState.Stopped, message);
            // Render resets the feedback colour to Muted, so the error colour is applied after it.
            if (error) feedback.ForeColor = Amber;
        }

        /// <summary>
        /// Example: Connecting state, with no activation needed and not stopping, gives the label
        /// "CONECTANDO" in amber and the toggle "CANCELAR". Copy stays enabled only in pilot mode,
        /// where publicHost is set.
        /// </summary>
        private void Render(TunnelState state, string message)
        {
            bool active = state == TunnelState.Connected;
            if (Subscription.Enabled && state == TunnelState.Stopped) address.Text = "Disponível ao conectar";
            stateLabel.Text = active ? "● CONECTADO" : state == TunnelState.Reconnecting ? "RECONECTANDO" : state == TunnelState.Connecting ? "CONECTANDO" : "● DESCONECTADO";
            stateLabel.ForeColor = active ? Green : state == TunnelState.Stopped ? Muted : Amber;
            UpdateCopy(active);
            UpdateCustomerLink();
            toggle.Enabled = !stopping;
            toggle.Text = activationNeeded
                ? (Subscription.Enabled ? "ENTRAR COM CÓDIGO" : "ATIVAR ESTE PC")
                : stopping ? "DESCONECTANDO…" : state == TunnelState.Stopped ? "CONECTAR" : state == TunnelState.Connecting ? "CANCELAR" : "DESCONECTAR";
            feedback.ForeColor = Muted;
            feedback.Text = message;
        }

        private bool ShowSubscriptionActivation()
        {
            // Only OK counts as activated; Retry and Cancel both leave activation pending.
            return ShowBinding(false) == DialogResult.OK;
        }

        /// <summary>
        /// Returns OK after a successful activation, Retry when a guest chooses to use their own
        /// key, and the close result otherwise. The guest flag picks the texts, the link action and
        /// which activation call is made.
        /// </summary>
        private DialogResult ShowBinding(bool guest)
        {
            using (Form dialog = new Form
            {
                Text = guest ? "VINCULAR TESTE USB" : "ENTRAR NO ALMERIO TÉCNICO",
                ClientSize = new Size(350, 228),
                BackColor = Canvas,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                Icon = Theme.AppIcon
            })
            {
                LabelAt(dialog, guest ? "CÓDIGO DO TESTE" : "DIGITE O CÓDIGO QUE RECEBEU", 16, 13, 318, 28, TextColor, 11f, true);
                TextBox code = new TextBox
                {
                    Bounds = new Rectangle(16, 49, 318, 30),
                    MaxLength = 24,
                    AccessibleName = "Código de ativação",
                    Font = new Font("Consolas", 11f),
                    BackColor = Surface,
                    ForeColor = TextColor,
                    BorderStyle = BorderStyle.FixedSingle
                };
                dialog.Controls.Add(code);
                Button activate = ButtonAt(dialog, guest ? "Ativar licença USB" : "Começar", 16, 94, 318, 38, Accent);
                Label message = LabelAt(dialog, "", 16, 177, 318, 42, Amber, 8.75f, false);
                LinkLabel panelLink = new LinkLabel
                {
                    Text = guest ? "USAR UMA CHAVE PRÓPRIA" : "ABRIR PAINEL PARA GERAR CÓDIGO",
                    Bounds = new Rectangle(16, 142, 318, 23),
                    LinkColor = Accent,
                    ActiveLinkColor = TextColor
                };
                dialog.Controls.Add(panelLink);
                panelLink.LinkClicked += (s, e) =>
                {
                    // For guests the link closes the dialog with Retry. Otherwise it opens the
                    // panel in the browser, and shows the address as text if no browser can be
                    // started.
                    if (guest) { dialog.DialogResult = DialogResult.Retry; return; }
                    try { Process.Start("https://painel.example/almerio/painel.html"); }
                    catch (System.ComponentModel.Win32Exception) { message.Text = "Abra painel.example/almerio no seu navegador."; }
                };
                dialog.AcceptButton = activate;
                dialog.ActiveControl = code;
                activate.Click += async (s, e) =>
                {
                    // Input is locked during validation so Enter or a second click cannot submit
                    // twice.
                    activate.Enabled = code.Enabled = false;
                    message.Text = "Validando o código…";
                    try
                    {
                        // Guests always use guest activation. Otherwise a trimmed code of exactly
                        // 6 characters starts a trial; for example, " 123456 " becomes "123456",
                        // while any other length goes to full activation with the untrimmed text.
                        if (guest) await Subscription.ActivateGuestAsync(code.Text);
                        else if (code.Text.Trim().Length == 6) await Subscription.StartTrialAsync(code.Text.Trim());
                        else await Subscription.ActivateAsync(code.Text);
                        // Setting DialogResult closes the modal. The dialog can be closed while
                        // the call is awaited, hence the disposal checks.
                        if (!dialog.IsDisposed) dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error)
                    {
                        if (!dialog.IsDisposed) message.Text = error.Message;
                    }
                    finally
                    {
                        if (!dialog.IsDisposed) activate.Enabled = code.Enabled = true;
                    }
                };
                // ShowDialog runs a nested message loop, so the async click handler above
                // completes inside it. The using block disposes the dialog afterwards.
                return dialog.ShowDialog(this);
            }
        }
        private void UpdateCopy(bool active)
        {
            // Example: in pilot mode with a stored host and no activation pending, Copy works even
            // while stopped. In subscription mode it needs a live connection, because the address
            // is a placeholder until then.
            copy.Enabled = !activationNeeded && (active || publicHost != null);
        }

        /// <summary>
        /// Offline two-step activation: save a request file built from Pilot.Profile, then apply
        /// the activation file received for it. Only a successful apply closes the dialog with OK;
        /// saving a request leaves it open.
        /// </summary>
        private bool ShowActivation()
        {
            using (Form dialog = new Form
            {
                Text = "ATIVAR ALMERIO", ClientSize = new Size(350, 240), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Canvas
            })
            {
                LabelAt(dialog, "ATIVAR ESTE PC", 14, 9, 320, 29, TextColor, 13f, true);
                LabelAt(dialog, "Salve o pedido para emitir a ativação. Depois, abra o arquivo de ativação recebido neste PC.", 14, 43, 322, 44, Muted, 9f, false);
                Button request = ButtonAt(dialog, "Salvar pedido de ativação", 14, 95, 322, 38, Accent);
                Button apply = ButtonAt(dialog, "Abrir arquivo de ativação", 14, 143, 322, 37, Color.FromArgb(37, 53, 79));
                Label message = LabelAt(dialog, "", 14, 189, 322, 41, Muted, 8.75f, false);
                request.Click += (sender, args) =>
                {
                    using (SaveFileDialog save = new SaveFileDialog { Filter = "Pedido de ativação ALMERIO (*.miusbreq)|*.miusbreq", FileName = "ALMERIO - Pedido de ativação.miusbreq", DefaultExt = "miusbreq", AddExtension = true })
                    {
                        if (save.ShowDialog(dialog) != DialogResult.OK) return;
                        try
                        {
                            Activation.CreateRequest(Pilot.Profile, save.FileName);
                            message.ForeColor = Green;
                            message.Text = "Pedido salvo. Envie o arquivo .miusbreq para emitir a ativação.";
                        }
                        catch (Exception error)
                        {
                            message.ForeColor = Amber;
                            message.Text = error.Message;
                        }
                    }
                };
                apply.Click += (sender, args) =>
                {
                    using (OpenFileDialog open = new OpenFileDialog { Filter = "Ativação ALMERIO (*.miusbact)|*.miusbact", CheckFileExists = true })
                    {
                        if (open.ShowDialog(dialog) != DialogResult.OK) return;
                        try
                        {
                            Activation.Apply(Pilot.Profile, open.FileName);
                            dialog.DialogResult = DialogResult.OK;
                        }
                        catch (Exception error)
                        {
                            message.ForeColor = Amber;
                            message.Text = error.Message;
                        }
                    }
                };
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        private void CopyAddress(object sender, EventArgs args)
        {
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened.
                // The fallback asks the user to copy by hand.
                Clipboard.SetText(address.Text);
                feedback.Text = tunnel != null && tunnel.State == TunnelState.Connected
                    ? "Endereço copiado para a área de transferência."
                    : "Endereço copiado. Conecte antes do atendimento.";
            }
            catch (ExternalException)
            {
                feedback.Text = "Selecione o endereço e use Ctrl+C para copiá-lo.";
            }
        }

        private void UpdateCustomerLink()
        {
            // Disabled while a link is loading, or in subscription mode when activation is still
            // required.
            customerLink.Enabled = !loadingCustomerLink && !(Subscription.Enabled && activationNeeded);
        }

        private async void ShowCustomerLink(object sender, EventArgs args)
        {
            loadingCustomerLink = true;
            UpdateCustomerLink();
            try
            {
                // Subscription mode asks the service for a link; pilot mode uses a fixed address.
                string link = Subscription.Enabled
                    ? await Subscription.CustomerLinkAsync()
                    : "https://atendimento.example/";
                if (IsDisposed || Disposing) return;
                using (CustomerLinkWindow view = new CustomerLinkWindow(link))
                {
                    view.ShowDialog(this);
                }
            }
            catch (Exception error)
            {
                if (IsDisposed || Disposing) return;
                feedback.ForeColor = Amber;
                feedback.Text = error.Message;
            }
            finally
            {
                loadingCustomerLink = false;
                if (!IsDisposed && !Disposing) UpdateCustomerLink();
            }
        }

        /// <summary>
        /// Small modal that shows the link with a Copy button. Enter triggers Copy through
        /// AcceptButton, and KeyPreview lets Escape close the window from any control.
        /// </summary>
        private sealed class CustomerLinkWindow : AlmerioWindow
        {
            public CustomerLinkWindow(string link) : base("LINK DO CLIENTE", new Size(450, 142))
            {
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                Panel row = Theme.AddBox(this, new Rectangle(16, 54, 418, 42), Theme.Field);
                TextBox url = new TextBox
                {
                    Text = link,
                    Bounds = new Rectangle(10, 12, 305, 20),
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Theme.Field,
                    ForeColor = Green,
                    Font = new Font("Consolas", 8.75f),
                    AccessibleName = "Link para enviar ao cliente"
                };
                row.Controls.Add(url);
                Button copy = Theme.AddAction(row, "Copiar", new Rectangle(324, 5, 88, 32), false);
                Label notice = LabelAt(this, "Envie este link para quem está com o aparelho.", 16, 101, 418, 28, Muted, 8.5f, false);
                copy.Click += (sender, args) =>
                {
                    try
                    {
                        Clipboard.SetText(url.Text);
                        notice.ForeColor = Green;
                        notice.Text = "Link copiado. Envie ao cliente.";
                    }
                    catch (ExternalException)
                    {
                        // If copying fails, the text is selected so Ctrl+C works right away.
                        url.Focus();
                        url.SelectAll();
                        notice.ForeColor = Amber;
                        notice.Text = "O link está selecionado. Use Ctrl+C para copiar.";
                    }
                };
                AcceptButton = copy;
                ActiveControl = copy;
                KeyPreview = true;
                KeyDown += (sender, args) => { if (args.KeyCode == Keys.Escape) Close(); };
            }
        }

        private async Task OpenRedirector(bool activateLicense)
        {
            // Both launch controls are disabled so the button and the license link cannot start
            // overlapping runs. The finally block re-enables them.
            openRedirector.Enabled = false;
            licenseRedirector.Enabled = false;
            try
            {
                string executable = Redirector.FindExecutable();
                // True when no executable was found, which leads to the install below. Later it
                // means the program was installed during this call.
                bool installed = executable == null;
                if (installed)
                {
                    feedback.ForeColor = Muted;
                    feedback.Text = "Confirme a instalação do USB Redirector no Windows. Ele será aberto ao terminar.";
                    executable = await Redirector.InstallAsync();
                }
                if (IsDisposed || Disposing) return;
                feedback.ForeColor = Muted;
                // License activation runs when explicitly asked for, or right after an install
                // when a license source exists (subscription mode or a guest device). Example:
                // pilot mode without a guest device just opens the program after installing.
                if (activateLicense || (installed && (Subscription.Enabled || Subscription.HasGuestDevice)))
                {
                    await ActivateRedirector(executable, activateLicense);
                }
                else
                {
                    Redirector.Open(executable);
                    feedback.Text = "USB Redirector aberto.";
                }
                if (IsDisposed || Disposing) return;
                await RefreshLocalStatus();
            }
            catch (System.ComponentModel.Win32Exception error)
            {
                if (!IsDisposed && !Disposing)
                {
                    feedback.ForeColor = Amber;
                    // Native code 1223 gets a retry prompt; every other code shows the exception's
                    // own message.
                    feedback.Text = error.NativeErrorCode == 1223
                        ? "Instalação cancelada. Clique para tentar novamente."
                        : error.Message;
                }
            }
            catch (Exception error)
            {
                if (!IsDisposed && !Disposing)
                {
                    feedback.ForeColor = Amber;
                    feedback.Text = error.Message;
                }
            }
            finally
            {
                if (!IsDisposed && !Disposing)
                {
                    // The caption is refreshed because an install may have changed it.
                    RefreshRedirectorButton();
                    openRedirector.Enabled = true;
                    licenseRedirector.Enabled = true;
                }
            }
        }

        /// <summary>
        /// A key is fetched only when a license source exists: subscription mode with a device or
        /// trial, or pilot mode with a guest device. A failed fetch sets keyCheckFailed, which only
        /// changes the message in the plain-open branch.
        /// </summary>
        private async Task ActivateRedirector(string executable, bool openManualDialog)
        {
            string key = null;
            bool keyCheckFailed = false;
            if (Subscription.Enabled ? (Subscription.HasDevice || Subscription.UsingTrial) : Subscription.HasGuestDevice)
            {
                feedback.Text = "Buscando a chave do USB Redirector para este PC…";
                try { key = await Subscription.RedirectorKeyAsync(); }
                catch (Exception) { keyCheckFailed = true; }
            }
            if (IsDisposed || Disposing) return;

            if (key != null)
            {
                feedback.Text = "Ativando o USB Redirector…";
                RedirectorActivation result = await RedirectorLicense.ActivateAsync(executable, key);
                if (IsDisposed || Disposing) return;
                // Anything other than Confirmed shows an amber message: Unconfirmed asks the user
                // to read the program's message, and any other result says automatic activation is
                // unavailable.
                if (result == RedirectorActivation.Confirmed)
                    feedback.Text = "USB Redirector ativado e aberto.";
                else
                {
                    feedback.ForeColor = Amber;
                    feedback.Text = result == RedirectorActivation.Unconfirmed
                        ? "O Redirector não confirmou a ativação. Confira a mensagem dele."
                        : "O Redirector abriu. A tela de ativação automática está indisponível.";
                }
            }
            else if (openManualDialog)
            {
                // Trials without a key never get the manual key-entry path. The program is opened,
                // and the user is told to retry the license link.
                if (Subscription.UsingTrial)
                {
                    Redirector.Open(executable);
                    feedback.ForeColor = Amber;
                    feedback.Text = "Não foi possível aplicar a licença automaticamente. Tente ATIVAR LICENÇA USB.";
                    return;
                }
                // Its result only picks between pasting into the license window and instructions
                // for opening it by hand.
                bool keyAccepted = await RedirectorLicense.OpenAsync(executable);
                if (IsDisposed || Disposing) return;
                feedback.Text = keyAccepted
                    ? "Cole sua chave na janela de licença do USB Redirector."
                    : "No USB Redirector, selecione Help → Enter License Key.";
            }
            else
            {
                Redirector.Open(executable);
                feedback.Text = keyCheckFailed
                    ? "USB Redirector aberto. Use ATIVAR LICENÇA USB para tentar novamente."
                    : "USB Redirector aberto. Cadastre a chave deste PC no painel para ativá-lo.";
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs args)
        {
            // The timer is disposed first so no further tick starts.
            if (deviceTimer != null) deviceTimer.Dispose();
            Tunnel session = tunnel;
            tunnel = null;
            // Unlike Stop, disposal here runs on the UI thread. The field is cleared first so any
            // late ApplyState sees a mismatched session.
            if (session != null) session.Dispose();
            base.OnFormClosed(args);
        }

        private static Label LabelAt(Control parent, string text, int x, int y, int width, int height, Color color, float size, bool bold)
        {
            return Theme.AddLabel(parent, text, new Rectangle(x, y, width, height), color, size, bold);
        }

        /// <summary>
        /// The colour is only compared with Accent and is never passed on. Accent gives the `false`
        /// style flag and any other colour gives `true`; for example, the "Abrir arquivo de
        /// ativação" button gets `true`.
        /// </summary>
        private static Button ButtonAt(Control parent, string text, int x, int y, int width, int height, Color color)
        {
            return Theme.AddAction(parent, text, new Rectangle(x, y, width, height), color != Accent);
        }
    }
}

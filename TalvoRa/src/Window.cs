/*
 * A Windows Forms window lets the user pick a certificate from the list that Core.Certificates
 * returns. When a launch arrives, it fetches the pending request with Remote.Post, signs a
 * response with the chosen certificate and posts it back. The busy flag keeps operations from
 * overlapping: ReceiveLaunch, ConfirmRemote and the modal cancel and emit dialogs set it, and
 * UpdateActions derives the enabled state of the controls from it, from the selection and from
 * pending. The items list and the combo box entries are kept index-aligned, and the window
 * disposes the certificates in items on reload and on close. In resident mode user closes only
 * hide the form to the tray, while two local helpers sign a request file or a homologation DPS XML
 * without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace TalvoRa {
    public class Window : Form {
        private ComboBox certificates = new ComboBox();
        private TextBox details = new TextBox();
        private Label status = new Label();
        private Label companyLabel = new Label();
        /// <summary>
        /// Parallel to certificates.Items: entry i of the combo describes items[i], and the window
        /// disposes these certificates itself.
        /// </summary>
        private List<X509Certificate2> items = new List<X509Certificate2>();
        private Button refresh = new Button();
        private Button test = new Button();
        private Button connect = new Button();
        private Button forget = new Button();
        private Button xmlButton = new Button();
        private CheckBox remember = new CheckBox();
        private CheckBox startup = new CheckBox();
        /// <summary>
        /// Launch currently being handled; ReceiveLaunch compares its Id to detect a launch
        /// delivered twice.
        /// </summary>
        private Launch launch;
        /// <summary>
        /// Request fetched and validated for the current launch; null disables Connect and Forget,
        /// and it is cleared once a completion has been posted.
        /// </summary>
        private Request pending;
        /// <summary>
        /// Set in FormClosing when a real close proceeds, so code resuming after an await stops
        /// touching controls.
        /// </summary>
        private bool closing;
        /// <summary>
        /// True while a remote request, a signature or a modal dialog is running; LoadCertificates
        /// and ConfirmRemote return early while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Lets FormClosing close a resident window instead of hiding it.
        /// </summary>
        private bool exitRequested;
        /// <summary>
        /// True only until the first Shown event of a background start.
        /// </summary>
        private bool suppressShow;
        private readonly bool testing, resident;
        private NotifyIcon tray;
        private ContextMenuStrip trayMenu;

        /// <summary>
        /// A background start makes the form transparent and hides its taskbar entry, so the Show
        /// that raises Shown is invisible before the handler hides it.
        /// </summary>
        public Window(Launch incoming = null, bool selfTest = false, bool keepResident = false, bool background = false) {
            testing = selfTest;
            resident = keepResident;
            suppressShow = background;
            launch = incoming;
            if (background) {
                Opacity = 0;
                ShowInTaskbar = false;
            }
            Text = "DRAREVIO Conector de Certificados — " + Product.Version();
            ClientSize = new Size(800, 650);
            MinimumSize = new Size(720, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Nine rows, one per control added below; the RowStyles are added in row order, so the
            // fifth style (100 percent) belongs to row 3, the details box, which absorbs all
            // leftover height.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9 };
            foreach (int height in new[] { 38, 62, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (int height in new[] { 34, 50, 52, 80, 48 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(new Label { Text = "Escolher ou trocar certificado · A1 e A3", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true }, 0, 0);
            companyLabel.Text = "No Gestor, clique em Conectar certificado. A escolha só é enviada após sua confirmação nesta janela.";
            companyLabel.Dock = DockStyle.Fill;
            layout.Controls.Add(companyLabel, 0, 1);
            certificates.DropDownStyle = ComboBoxStyle.DropDownList;
            certificates.Dock = DockStyle.Fill;
            // Every selection change, including the ones made in code, rebuilds the details text
            // and the button states.
            certificates.SelectedIndexChanged += delegate { ShowCertificate(); };
            layout.Controls.Add(certificates, 0, 2);
            details.Multiline = true;
            details.ReadOnly = true;
            details.Dock = DockStyle.Fill;
            details.ScrollBars = ScrollBars.Vertical;
            layout.Controls.Add(details, 0, 3);
            remember.Text = "Lembrar a escolha para esta empresa (sempre pedirá confirmação)";
            remember.Checked = true;
            remember.AutoSize = true;
            layout.Controls.Add(remember, 0, 4);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            connect.Text = "Conectar certificado selecionado";
            connect.AutoSize = true;
            // Stays disabled until UpdateActions sees both a valid selection and a pending
            // request.
            connect.Enabled = false;
            // ConfirmRemote catches its own exceptions, so the awaited handler does not throw into
            // the message loop.
            connect.Click += async delegate { await ConfirmRemote(); };
            forget.Text = "Esquecer escolha salva";
            forget.AutoSize = true;
            forget.Enabled = false;
            forget.Click += delegate { ForgetChoice(); };
            actions.Controls.Add(connect);
            actions.Controls.Add(forget);
            layout.Controls.Add(actions, 0, 5);
            var other = new FlowLayoutPanel { Dock = DockStyle.Fill };
            refresh.Text = "Atualizar lista";
            refresh.AutoSize = true;
            refresh.Click += delegate { LoadCertificates(); };
            test.Text = "Abrir teste em arquivo";
            test.AutoSize = true;
            test.Click += delegate { RunTest(); };
            xmlButton.Text = "Assinar DPS de teste";
            xmlButton.AutoSize = true;
            xmlButton.Click += delegate { SignDps(); };
            other.Controls.AddRange(new Control[] { refresh, test, xmlButton });
            layout.Controls.Add(other, 0, 6);
            status.Dock = DockStyle.Fill;
            status.Text = "A janela não fecha automaticamente. Nenhuma nota será emitida por este teste.";
            layout.Controls.Add(status, 0, 7);
            startup.Text = "Iniciar com o Windows, em segundo plano";
            startup.AutoSize = true;
            // Assigned before the handler is attached on the next line, so setting the initial
            // value never calls StartupSettings.Set; under self-test the box starts unchecked.
            startup.Checked = !testing && StartupSettings.Enabled;
            startup.CheckedChanged += delegate {
                if (testing) return;
                try { StartupSettings.Set(startup.Checked); }
                catch { status.Text = "Não foi possível alterar a inicialização. Use o instalador para configurar."; }
            };
            layout.Controls.Add(startup, 0, 8);
            Controls.Add(layout);
            if (resident) {
                trayMenu = new ContextMenuStrip();
                trayMenu.Items.Add("Escolher ou trocar certificado", null, delegate { ShowWindow(); });
                // exitRequested is set before Close so FormClosing lets the close through instead
                // of hiding the window.
                trayMenu.Items.Add("Sair do conector", null, delegate { exitRequested = true; Close(); });
                tray = new NotifyIcon {
                    Icon = SystemIcons.Shield,
                    Text = "DRAREVIO Conector — aguardando o Gestor",
                    ContextMenuStrip = trayMenu,
                    Visible = true
                };
                tray.DoubleClick += delegate { ShowWindow(); };
            }
            Shown += async delegate {
                // On a background start the first Shown event hides the form. Opacity and the
                // taskbar entry are restored first, so a later ShowWindow is actually visible
                // (Mono maps a hidden form again when its taskbar entry changes). Under self-test
                // they stay hidden.
                if (suppressShow) {
                    // Cleared here so this branch runs only on the first Shown event.
                    suppressShow = false;
                    Opacity = testing ? 0 : 1;
                    ShowInTaskbar = !testing;
                    Hide();
                } else if (!testing && launch != null) {
                    // launch is cleared before the call because ReceiveLaunch treats a launch with
                    // the same Id as already handled and would return without fetching the
                    // request.
                    Launch first = launch;
                    launch = null;
                    await ReceiveLaunch(first);
                }
                else if (!testing) LoadCertificates();
            };
            FormClosing += (sender, e) => {
                // Only closes started by the user are turned into a hide; other close reasons,
                // such as a system shutdown, close the window even in resident mode.
                if (resident && !exitRequested && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    Hide();
                    return;
                }
                // Set only when the close is not cancelled, so a hidden resident window still
                // accepts launches.
                closing = true;
            };
            FormClosed += delegate {
                // The tray icon is made invisible before it is disposed so it leaves the
                // notification area.
                DisposeCertificateItems();
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                if (trayMenu != null) trayMenu.Dispose();
            };
        }

        /// <summary>
        /// Same effect as the tray exit item; callers outside the form use it to end a resident
        /// connector.
        /// </summary>
        public void ExitConnector() {
            exitRequested = true;
            Close();
        }

        /// <summary>
        /// Shows the window, restores it from minimized and brings it forward. It loads the
        /// certificates lazily, only when the list is empty and nothing is running.
        /// </summary>
        public void ShowWindow() {
            suppressShow = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            if (!testing && !busy && items.Count == 0) LoadCertificates();
        }

        /// <summary>
        /// The field points at a new empty list before any Dispose runs, so code reading items
        /// never reaches a certificate that is being disposed.
        /// </summary>
        private void DisposeCertificateItems() {
            var old = items;
            items = new List<X509Certificate2>();
            foreach (var item in old) item.Dispose();
        }

        /// <summary>
        /// The order matters: clearing the selection first lets ShowCertificate run while items
        /// still matches, then the combo is emptied, and the certificates are disposed last, so the
        /// two lists never disagree about a live entry.
        /// </summary>
        private void ReleaseCertificates() {
            certificates.SelectedIndex = -1;
            certificates.Items.Clear();
            DisposeCertificateItems();
        }

        private void UpdateActions() {
            // The selection counts only if it indexes into items. For example, with SelectedIndex
            // 0, one item, busy false and pending null, Test and Sign DPS are enabled while
            // Connect and Forget stay disabled.
            bool choice = certificates.SelectedIndex >= 0 && certificates.SelectedIndex < items.Count;
            certificates.Enabled = !busy;
            refresh.Enabled = !busy;
            test.Enabled = !busy && choice;
            xmlButton.Enabled = !busy && choice;
            connect.Enabled = !busy && choice && pending != null;
            forget.Enabled = !busy && pending != null;
            remember.Enabled = !busy;
        }

        private void LoadCertificates() {
            // A reload during an operation would dispose certificates still in use, so it is
            // skipped while busy.
            if (busy) return;
            ReleaseCertificates();
            try {
                // Replaces the empty list left by ReleaseCertificates; if this call throws, items
                // stays empty and matches the cleared combo.
                items = Core.Certificates();
                foreach (X509Certificate2 item in items)
                    certificates.Items.Add(item.GetNameInfo(X509NameType.SimpleName, false) + " · até " + item.NotAfter.ToString("dd/MM/yyyy"));
                if (items.Count > 0) {
                    // Looks for the certificate whose thumbprint Remote.Remembered gives for the
                    // pending CNPJ. With three certificates and a remembered thumbprint equal to
                    // the second, saved is 1; with no pending request or no match it is -1 and the
                    // first entry is selected.
                    int saved = pending == null ? -1 : items.FindIndex(c => c.Thumbprint == Remote.Remembered(pending.cnpj));
                    certificates.SelectedIndex = saved >= 0 ? saved : 0;
                }
                else details.Text = "Nenhum certificado RSA disponível. Confira o driver do A3 ou a importação do A1 em Pessoal no Windows.";
            } catch { status.Text = "Não foi possível carregar os certificados. Verifique o driver e tente Atualizar lista."; }
            // Runs even after a failure, so buttons never stay enabled for a list that was just
            // cleared.
            UpdateActions();
        }

        private void ShowCertificate() {
            // During a close the controls and certificates may already be disposed, so nothing is
            // touched.
            if (closing || IsDisposed) return;
            int index = certificates.SelectedIndex;
            // Covers the cleared selection of ReleaseCertificates and ForgetChoice, and any combo
            // entry without a matching certificate.
            if (index < 0 || index >= items.Count) { details.Text = "Selecione um certificado na lista."; UpdateActions(); return; }
            try {
                X509Certificate2 item = items[index];
                details.Text = "Titular: " + item.Subject + Environment.NewLine +
                    "Emissor: " + item.Issuer + Environment.NewLine +
                    "Validade: " + item.NotBefore.ToString("dd/MM/yyyy") + " a " + item.NotAfter.ToString("dd/MM/yyyy") + Environment.NewLine +
                    "Identificador: " + item.Thumbprint + Environment.NewLine +
                    "Confira a empresa acima e confirme no botão Conectar certificado selecionado.";
            } catch (System.Security.Cryptography.CryptographicException) {
                // Reading a certificate whose handle is no longer usable throws
                // CryptographicException; the user is asked to reload instead.
                details.Text = "Certificado indisponível. Atualize a lista antes de continuar.";
            }
            UpdateActions();
        }

        public async Task ReceiveLaunch(Launch incoming) {
            // Every launch first brings the window forward, even one that is then refused.
            ShowWindow();
            if (busy) { status.Text = "Já existe uma operação em andamento. Aguarde sua conclusão antes de iniciar outra conexão."; return; }
            // Cancel and emit launches open their own modal dialogs under busy; the finally block
            // clears busy even if a dialog throws.
            if (incoming.Mode == "cancel") {
                busy = true; UpdateActions();
                try { using (var cancellation = new CancellationWindow(incoming)) cancellation.ShowDialog(this); }
                finally { busy = false; UpdateActions(); }
                return;
            }
            if (incoming.Mode == "emit") {
                busy = true; UpdateActions();
                try { using (var emission = new EmissionWindow(incoming)) emission.ShowDialog(this); }
                finally { busy = false; UpdateActions(); }
                return;
            }
            // A repeated launch with the same Id only restates the current state and never fetches
            // the request again.
            if (launch != null && launch.Id == incoming.Id) {
                status.Text = pending != null ? "Escolha o certificado e confirme no botão abaixo." : "Este pedido já foi processado. Gere uma nova conexão no Gestor.";
                return;
            }
            launch = incoming;
            // The previous request is dropped before fetching, so Connect stays disabled until the
            // new one is validated.
            pending = null;
            busy = true;
            UpdateActions();
            status.Text = "Carregando o pedido do Gestor…";
            try {
                string json = await Remote.Post(new { action = "request", requestId = incoming.Id, token = incoming.Token });
                // The window may have closed during the await; returning here still runs the
                // finally block, which checks closing again.
                if (closing || IsDisposed) return;
                Request received = new JavaScriptSerializer().Deserialize<Request>(json);
                Core.Validate(received);
                // The response must belong to this launch; a reply for another Id is rejected like
                // any other failure.
                if (received.requestId != incoming.Id) throw new Exception("Resposta de outra solicitação.");
                pending = received;
                companyLabel.Text = "Empresa: " + received.company + "\nCNPJ: " + received.cnpj;
                status.Text = "Escolha ou troque o certificado na lista e clique em Conectar certificado selecionado. A janela permanecerá aberta.";
            } catch (Exception) {
                // Any failure (network, JSON, validation, Id mismatch) leaves pending null, so
                // nothing can be confirmed for this launch.
                if (!closing && !IsDisposed) status.Text = "Pedido indisponível ou vencido. Volte ao Gestor e inicie uma nova conexão.";
            } finally {
                // busy must be false before the reload, because LoadCertificates returns at once
                // while busy; the reload then preselects the remembered certificate for the new
                // CNPJ.
                busy = false;
                if (!closing && !IsDisposed) { LoadCertificates(); UpdateActions(); }
            }
        }

        private void ForgetChoice() {
            if (pending == null || busy) return;
            // If removal fails the method returns before changing any state, so the UI still shows
            // the saved choice.
            try { Remote.Forget(pending.cnpj); }
            catch { status.Text = "Não foi possível remover a escolha salva. Tente novamente."; return; }
            remember.Checked = false;
            // Clearing the selection makes the user choose again; ShowCertificate runs through the
            // selection event.
            certificates.SelectedIndex = -1;
            status.Text = "Escolha salva removida. Selecione o certificado que deseja usar nesta conexão.";
            UpdateActions();
        }

        private async Task ConfirmRemote() {
            // Requires an idle window, a fetched request, an active launch and a selection inside
            // items.
            if (busy || pending == null || launch == null || certificates.SelectedIndex < 0 || certificates.SelectedIndex >= items.Count) return;
            // Request, launch and checkbox are captured before the await, so a new launch arriving
            // during the post cannot change what this completion sends or remembers.
            Request request = pending;
            Launch current = launch;
            bool rememberChoice = remember.Checked;
            busy = true;
            UpdateActions();
            X509Certificate2 cert = null;
            try {
                Core.Validate(request);
                // A separate certificate object is used, so a reload that disposes items during
                // the operation does not dispose the one being signed with; the finally block
                // disposes this object.
                cert = new X509Certificate2(items[certificates.SelectedIndex]);
                string thumbprint = cert.Thumbprint;
                status.Text = "Assinando o teste. Informe o PIN apenas se o driver solicitar.";
                // Respond runs on the UI thread and may wait for a driver PIN prompt, so the
                // status label is painted first.
                status.Refresh();
                // The JSON text from Core.Respond is parsed back into objects so the post carries
                // it as a nested object rather than as one string.
                object signed = new JavaScriptSerializer().DeserializeObject(Core.Respond(request, cert));
                await Remote.Post(new { action = "complete", requestId = current.Id, token = current.Token, response = signed });
                // The choice is saved or removed only after the post succeeds; a failure leaves
                // the stored choice unchanged.
                if (rememberChoice) Remote.Remember(request.cnpj, thumbprint);
                else Remote.Forget(request.cnpj);
                // A completed request cannot be sent twice; another connection needs a new launch.
                pending = null;
                if (closing || IsDisposed) return;
                status.Text = "Certificado conectado. Resultado enviado ao Gestor. Para trocar, gere uma nova conexão no site. Nenhuma nota foi emitida.";
            } catch (Exception exception) {
                // A CryptographicException means the certificate or token failed to sign; any
                // other exception gets the connection message.
                if (!closing && !IsDisposed) status.Text = exception is System.Security.Cryptography.CryptographicException
                    ? "O certificado não concluiu a assinatura. Confira o token, o driver e o PIN e tente novamente."
                    : "Não foi possível concluir. Confira a conexão e gere um novo pedido no Gestor se necessário.";
            }
            finally {
                if (cert != null) cert.Dispose();
                busy = false;
                if (!closing && !IsDisposed) UpdateActions();
            }
        }

        /// <summary>
        /// Self-test of the window lifecycle. The first block checks that Connect is enabled with a
        /// selection and a pending request, and that the window stays visible after messages are
        /// pumped. It also checks that ShowCertificate copes with an empty list and leaves the
        /// combo alone once closing is set. The second block checks that a background resident
        /// window stays hidden, that Close only hides it, and that a close with exitRequested
        /// disposes it.
        /// </summary>
        internal static void TestCertificateLifetime(X509Certificate2 certificate) {
            using (var window = new Window(null, true, false, false)) {
                window.ShowInTaskbar = false;
                window.Opacity = 0;
                window.Show();
                window.items.Add(new X509Certificate2(certificate));
                window.certificates.Items.Add("TEST ONLY");
                window.certificates.SelectedIndex = 0;
                // Any non-null request is enough for UpdateActions to enable Connect; the CNPJ is
                // a fixed value.
                window.pending = new Request { cnpj = "11222333000181" };
                window.UpdateActions();
                if (!window.connect.Enabled) throw new Exception("Confirmation must remain available");
                Application.DoEvents();
                if (!window.Visible || window.IsDisposed) throw new Exception("Selection window closed");
                window.ReleaseCertificates();
                window.ShowCertificate();
                window.items.Add(new X509Certificate2(certificate));
                window.certificates.Items.Add("TEST ONLY");
                window.certificates.SelectedIndex = 0;
                // With closing set, ShowCertificate must return before touching the combo, so the
                // single item added above must still be there.
                window.closing = true;
                window.DisposeCertificateItems();
                window.ShowCertificate();
                if (window.certificates.Items.Count != 1) throw new Exception("Closing mutated native combo items");
                Application.DoEvents();
                window.Close();
                Application.DoEvents();
            }
            // Self-test, resident and background: ShowWindow runs after Shown has already hidden
            // the form.
            using (var window = new Window(null, true, true, true)) {
                window.ShowInTaskbar = false;
                window.Opacity = 0;
                window.Show();
                Application.DoEvents();
                if (window.Visible) throw new Exception("Background startup showed the window");
                window.ShowWindow();
                Application.DoEvents();
                window.Close();
                Application.DoEvents();
                // A user-style close of a resident window must be cancelled, leaving the form
                // hidden but not disposed.
                if (window.IsDisposed || window.Visible) throw new Exception("Tray close must hide without exiting");
                window.exitRequested = true;
                window.Close();
                Application.DoEvents();
                if (!window.IsDisposed) throw new Exception("Explicit exit did not close");
            }
        }

        private void SignDps() {
            // Uses the selected certificate in items directly, without a copy, and keeps it in the
            // list.
            if (certificates.SelectedIndex < 0) { MessageBox.Show(this, "Selecione um certificado."); return; }
            using (var open = new OpenFileDialog { Filter = "DPS de homologação (*.xml)|*.xml", Multiselect = false }) {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // The size is checked before the file is read, so a file over 1048576 bytes is
                    // never loaded.
                    if (new FileInfo(open.FileName).Length > 1048576) throw new Exception("XML excede 1 MB.");
                    XmlDocument document = DpsSigner.Read(File.ReadAllText(open.FileName), "homologation");
                    X509Certificate2 certificate = items[certificates.SelectedIndex];
                    // Nothing is signed until the user accepts the summary of the document and the
                    // certificate name.
                    if (MessageBox.Show(this, DpsSigner.Summary(document) + "\n\nCertificado: " + certificate.GetNameInfo(X509NameType.SimpleName, false) + "\nConfirma a assinatura local deste XML?", "Revisar DPS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    string xml = DpsSigner.Sign(document, certificate, false, "homologation");
                    using (var save = new SaveFileDialog {
                        Filter = "XML assinado (*.xml)|*.xml",
                        FileName = Path.GetFileNameWithoutExtension(open.FileName) + "-assinado.xml",
                        OverwritePrompt = true
                    }) {
                        if (save.ShowDialog(this) != DialogResult.OK) return;
                        // Both paths are made absolute and compared without case, so saving over
                        // the source file is refused even when it is written another way.
                        if (string.Equals(Path.GetFullPath(save.FileName), Path.GetFullPath(open.FileName), StringComparison.OrdinalIgnoreCase)) throw new Exception("Salve com outro nome para preservar a DPS original.");
                        // UTF-8 without a byte order mark.
                        File.WriteAllText(save.FileName, xml, new UTF8Encoding(false));
                        status.Text = "XML assinado localmente. Não transmitido e sem autorização fiscal.";
                    }
                } catch (System.Security.Cryptography.CryptographicException) {
                    MessageBox.Show(this, "Não foi possível assinar com o certificado. Confira o driver e o token.");
                } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Assinatura não concluída"); }
            }
        }

        /// <summary>
        /// Signs a request read from a local file and saves the response to another file, without
        /// contacting the server.
        /// </summary>
        private void RunTest() {
            if (certificates.SelectedIndex < 0) return;
            using (var open = new OpenFileDialog { Filter = "Teste DRAREVIO (*.drarevio-request)|*.drarevio-request", Multiselect = false }) {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                try {
                    Request request;
                    try {
                        var info = new FileInfo(open.FileName);
                        // Two limits apply: the file must be at most 12000 bytes, and the
                        // serializer rejects JSON longer than 12000 characters or nested deeper
                        // than 8 levels.
                        if (info.Length > 12000) throw new Exception("Arquivo maior que o permitido.");
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 12000, RecursionLimit = 8 };
                        request = serializer.Deserialize<Request>(File.ReadAllText(open.FileName, Encoding.UTF8));
                        Core.Validate(request);
                        X509Certificate2 certificate = items[certificates.SelectedIndex];
                        if (MessageBox.Show(this,
                            "Empresa: " + request.company + "\nCNPJ: " + request.cnpj +
                            "\n\nCertificado: " + certificate.GetNameInfo(X509NameType.SimpleName, false) +
                            "\n\nAssinar apenas o teste de acesso à chave? Nenhuma nota será emitida. O resultado contém o certificado público e a assinatura para importar no Gestor.",
                            "Conferir teste", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                        // Disabled while Core.Respond runs, so the test cannot be started again
                        // during a PIN prompt.
                        test.Enabled = false;
                        status.Text = "Aguardando o certificado. Se solicitado, digite o PIN na janela do driver.";
                        status.Refresh();
                        string json = Core.Respond(request, certificate);
                        using (var save = new SaveFileDialog {
                            Filter = "Resultado DRAREVIO (*.drarevio-response)|*.drarevio-response",
                            FileName = "resultado-certificado.drarevio-response",
                            DefaultExt = "drarevio-response",
                            OverwritePrompt = true
                        }) {
                            if (save.ShowDialog(this) == DialogResult.OK) {
                                File.WriteAllText(save.FileName, json, new UTF8Encoding(false));
                                status.Text = "Resultado salvo. Volte ao Gestor e use Importar resultado do teste. Nenhuma nota foi emitida.";
                            }
                            else status.Text = "Gravação cancelada. Nenhum arquivo foi enviado.";
                        }
                    } catch (System.Security.Cryptography.CryptographicException) {
                        // Signing failures get a specific warning; any other exception, including
                        // validation errors, shows its own message.
                        MessageBox.Show(this,
                            "O Windows não conseguiu assinar. Verifique token, driver, validade e permissão de acesso. Se o PIN foi cancelado, tente novamente. Nunca envie o PIN ao suporte.",
                            "Assinatura não concluída", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch (Exception exception) { MessageBox.Show(this, exception.Message, "Teste não concluído", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                } finally { test.Enabled = items.Count > 0; }
            }
        }
    }
}

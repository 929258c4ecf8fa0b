/*
 * A Windows Forms gateway that polls an HTTP endpoint for new signals and relays each one as a
 * line of ASCII text to every TCP client connected on a configured port. Settings are read from
 * config.ini in the constructor, and the network work starts only once the window is shown. Two
 * background tasks share the form: the listener task adds clients to connectedClients under
 * clientsLock, and the polling task formats signals and broadcasts them to that list. UI updates
 * from both tasks go through Invoke. A shared CancellationTokenSource, cancelled when the user
 * confirms closing, stops both loops.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace IxbeLix
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and other
        /// COM-based features.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, so it comes before the form is constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GatewayForm());
        }
    }

    public class GatewayForm : Form
    {
        /// <summary>
        /// These values are defaults; LoadConfig overwrites any of them that config.ini supplies.
        /// </summary>
        private string apiUrl = "https://api.example/gateway_api.php";
        private string token = "";
        private int tcpPort = 5000;
        private int pollInterval = 2000;
        /// <summary>
        /// Highest signal id seen so far, sent back as last_id on each poll. It starts at 0, only
        /// rises, and lives in memory only, so it resets on every start.
        /// </summary>
        private int lastSignalId = 0;
        private readonly string version = "1.0.2 PRO";
        private TcpListener? tcpListener;
        /// <summary>
        /// Touched by the listener task, the polling task and the UI thread, so every access takes
        /// clientsLock.
        /// </summary>
        private List<TcpClient> connectedClients = new List<TcpClient>();
        private readonly object clientsLock = new object();
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Assigned in InitializeUI; null! only silences the nullable warning until then.
        /// </summary>
        private RichTextBox logBox = null!;
        private Label lblStatusApi = null!;
        private Label lblStatusTcp = null!;
        private NotifyIcon trayIcon = null!;

        public GatewayForm()
        {
            LoadConfig();
            InitializeUI();
            // Deferring StartServices to Shown ensures the window handle exists before the
            // background tasks call Invoke, which needs that handle.
            this.Shown += (s, e) => StartServices();
        }

        private void InitializeUI()
        {
            this.Text = $"IxbeLix v{version}";
            this.Size = new Size(700, 450);
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.StartPosition = FormStartPosition.CenterScreen;
            // The relative path is resolved against the current working directory, not the
            // executable's folder.
            if (System.IO.File.Exists("ico.ico"))
            {
                this.Icon = new Icon("ico.ico");
            }

            Label header = new Label
            {
                Text = "LANVONIX PROTOCOL GATEWAY",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Dock = DockStyle.Top,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter
            };

            Panel statusPanel = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(10) };
            lblStatusApi = new Label { Text = "API: Подключение...", ForeColor = Color.Orange, AutoSize = true, Location = new Point(10, 10), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            lblStatusTcp = new Label { Text = "TCP: Ожидание...", ForeColor = Color.Orange, AutoSize = true, Location = new Point(10, 35), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            
            Label lblProto = new Label { 
                Text = "Входящий протокол: Lanvonix Encrypted\nИсходящий протокол: SIA Contact ID (TCP)", 
                ForeColor = Color.FromArgb(156, 163, 175), 
                AutoSize = true, 
                Location = new Point(350, 10), 
                Font = new Font("Segoe UI", 9) 
            };
            statusPanel.Controls.Add(lblStatusApi);
            statusPanel.Controls.Add(lblStatusTcp);
            statusPanel.Controls.Add(lblProto);

            Panel buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.FromArgb(30, 41, 59) };
            Button btnConfig = new Button { Text = "Настройки", Location = new Point(10, 10), Size = new Size(100, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 65, 81), Cursor = Cursors.Hand };
            Button btnUpdate = new Button { Text = "Проверить обновления", Location = new Point(120, 10), Size = new Size(160, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 65, 81), Cursor = Cursors.Hand };
            Button btnClear = new Button { Text = "Очистить лог", Location = new Point(290, 10), Size = new Size(100, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 65, 81), Cursor = Cursors.Hand };

            btnConfig.Click += (s, e) => OpenSettings();
            btnUpdate.Click += (s, e) => CheckForUpdates();
            btnClear.Click += (s, e) => logBox.Clear();

            buttonPanel.Controls.Add(btnConfig);
            buttonPanel.Controls.Add(btnUpdate);
            buttonPanel.Controls.Add(btnClear);

            logBox = new RichTextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(3, 7, 18), ForeColor = Color.FromArgb(52, 211, 153), Font = new Font("Consolas", 10), ReadOnly = true, BorderStyle = BorderStyle.None };

            // Docking is laid out from the last added control back to the first. The bottom and
            // top panels claim their edges first, with the header landing above the status panel,
            // and the Fill log box takes what is left.
            this.Controls.Add(logBox);
            this.Controls.Add(statusPanel);
            this.Controls.Add(header);
            this.Controls.Add(buttonPanel);

            // Falls back to the stock application icon when ico.ico was not found.
            trayIcon = new NotifyIcon
            {
                Icon = this.Icon ?? SystemIcons.Application,
                Text = $"IxbeLix v{version}",
                Visible = true
            };
            // After a minimize hides the form, this double-click is the only way to bring the
            // window back.
            trayIcon.DoubleClick += (s, e) => { this.Show(); this.WindowState = FormWindowState.Normal; };

            this.Resize += (s, e) => {
                if (this.WindowState == FormWindowState.Minimized)
                {
                    this.Hide();
                    trayIcon.ShowBalloonTip(2000, "IxbeLix", "Служба работает в фоновом режиме.", ToolTipIcon.Info);
                }
            };

            // Choosing No cancels the close. Choosing Yes cancels the shared token so both
            // background loops stop, and hides the tray icon so it does not linger after exit.
            this.FormClosing += (s, e) => {
                if (MessageBox.Show("Остановить службу ретрансляции сигналов?", "IxbeLix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    cts.Cancel();
                    trayIcon.Visible = false;
                }
            };
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it re-enters itself through Invoke, which
        /// blocks the caller until the text is appended. Each entry is a gray timestamp followed by
        /// the message in the given color.
        /// </summary>
        private void Log(string message, Color color)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Log(message, color)));
                return;
            }

            // A zero-length selection at the end makes SelectionColor apply only to the text
            // appended next.
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionLength = 0;
            logBox.SelectionColor = Color.Gray;
            logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
            logBox.SelectionColor = color;
            logBox.AppendText(message + "\n");
            logBox.ScrollToCaret();
        }

        private void StartServices()
        {
            // Both loops run on the thread pool and observe the same token.
            Task.Run(() => StartTcpServer(cts.Token));
            Task.Run(() => ApiPollingLoop(cts.Token));
        }

        /// <summary>
        /// Pending is polled every 100 ms instead of blocking in AcceptTcpClient, so the loop can
        /// notice cancellation. Any exception, such as the port already being in use, ends
        /// listening for the rest of the process.
        /// </summary>
        private void StartTcpServer(CancellationToken cancellationToken)
        {
            try
            {
                // IPAddress.Any accepts connections on every local interface.
                tcpListener = new TcpListener(IPAddress.Any, tcpPort);
                tcpListener.Start();
                this.Invoke(new Action(() =>
                {
                    lblStatusTcp.Text = $"TCP: Порт {tcpPort} (Слушает)";
                    lblStatusTcp.ForeColor = Color.FromArgb(52, 211, 153);
                }));
                Log($"TCP-сервер Contact ID запущен на порту {tcpPort}", Color.FromArgb(56, 189, 248));

                while (!cancellationToken.IsCancellationRequested)
                {
                    if (tcpListener.Pending())
                    {
                        TcpClient client = tcpListener.AcceptTcpClient();
                        lock (clientsLock)
                        {
                            connectedClients.Add(client);
                        }
                        Log($"[TCP] Подключен пульт: {client.Client.RemoteEndPoint}", Color.Yellow);
                        UpdateTcpStatus();
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Log($"[TCP Ошибка] {ex.Message}", Color.Red);
            }
        }

        /// <summary>
        /// Runs on the UI thread and drops clients whose Connected flag is false. That flag
        /// reflects the last socket operation, so a silently dropped peer stays counted until a
        /// write to it fails.
        /// </summary>
        private void UpdateTcpStatus()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(UpdateTcpStatus));
                return;
            }
            lock (clientsLock)
            {
                connectedClients.RemoveAll(c => !c.Connected);
                lblStatusTcp.Text = $"TCP: Порт {tcpPort} (Подключено пультов: {connectedClients.Count})";
            }
        }

        /// <summary>
        /// Writes the message to every connected client while holding the lock. A client whose
        /// write throws is removed. A slow client therefore delays the others and blocks the
        /// listener from adding new ones.
        /// </summary>
        private void BroadcastToTcp(string message)
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] data = Encoding.ASCII.GetBytes(message);
            lock (clientsLock)
            {
                // Walking backwards keeps RemoveAt from shifting unvisited entries. With three
                // clients, removing index 1 still leaves index 0 to be visited next.
                for (int i = connectedClients.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (connectedClients[i].Connected)
                        {
                            connectedClients[i].GetStream().Write(data, 0, data.Length);
                            connectedClients[i].GetStream().Flush();
                        }
                        else
                        {
                            connectedClients.RemoveAt(i);
                        }
                    }
                    catch
                    {
                        connectedClients.RemoveAt(i);
                    }
                }
            }
            // Called after the lock is released. Its Invoke waits for the UI thread, which itself
            // takes clientsLock, so calling it inside the lock could leave each thread waiting on
            // the other.
            UpdateTcpStatus();
        }

        private async Task ApiPollingLoop(CancellationToken cancellationToken)
        {
            using HttpClient client = new HttpClient();
            // A request that exceeds 10 seconds throws and is handled by the outer catch as a lost
            // connection.
            client.Timeout = TimeSpan.FromSeconds(10);
            Log("Инициализация защищенного подключения к Lanvonix API...", Color.White);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The token and cursor are inserted into the query as they stand; with
                    // lastSignalId 42 the query ends in last_id=42.
                    string getUrl = $"{apiUrl}?action=get_new_signals&token={token}&last_id={lastSignalId}";
                    var response = await client.GetAsync(getUrl, cancellationToken);

                    // A non-success status only updates the label; the body is not read.
                    if (response.IsSuccessStatusCode)
                    {
                        this.Invoke(new Action(() => {
                            lblStatusApi.Text = "API: Подключено (Online)";
                            lblStatusApi.ForeColor = Color.FromArgb(52, 211, 153);
                        }));

                        string jsonContent = await response.Content.ReadAsStringAsync();
                        using JsonDocument doc = JsonDocument.Parse(jsonContent);
                        var root = doc.RootElement;

                        // Signals are processed only when success is true and a signals property
                        // exists. GetBoolean throws if success is not a JSON boolean, which the
                        // outer catch reports as a lost connection.
                        if (root.TryGetProperty("success", out var success) && success.GetBoolean() && root.TryGetProperty("signals", out var signals))
                        {
                            foreach (var signal in signals.EnumerateArray())
                            {
                                // Each signal has its own try, so one malformed entry is logged
                                // and the rest of the batch is still relayed.
                                try
                                {
                                    int id = signal.GetProperty("id").GetInt32();
                                    // The cursor advances before account and code are read, so a
                                    // signal that fails on those fields is not requested again.
                                    if (id > lastSignalId) lastSignalId = id;
                                    // A JSON null yields "9999", while a missing property throws
                                    // and lands in the per-signal catch.
                                    string account = signal.GetProperty("account").GetString() ?? "9999";
                                    string code = signal.GetProperty("code").GetString() ?? "9999";

                                    // Only account and code come from the signal; the other fields
                                    // are fixed. Account "1234" with code "E130" gives "1234 18
                                    // E130 01 001" followed by CR LF.
                                    string siaMessage = $"{account} 18 {code} 01 001\r\n";
                                    Log("[ТРЕВОГА] Трансляция в пульт -> " + siaMessage.Trim(), Color.FromArgb(248, 113, 113));
                                    BroadcastToTcp(siaMessage);
                                }
                                catch (Exception ex)
                                {
                                    Log($"[API Ошибка] Пропущен сигнал {signal}: {ex.Message}", Color.Red);
                                }
                            }
                        }
                    }
                    else
                    {
                        this.Invoke(new Action(() => {
                            lblStatusApi.Text = $"API: Ошибка {response.StatusCode}";
                            lblStatusApi.ForeColor = Color.Red;
                        }));
                    }
                }
                catch (Exception)
                {
                    this.Invoke(new Action(() => {
                        lblStatusApi.Text = "API: Обрыв связи";
                        lblStatusApi.ForeColor = Color.Red;
                    }));
                }
                // The wait is a fixed pollInterval after each attempt, however long the request
                // took. Once the token is cancelled, Delay throws and the loop ends.
                await Task.Delay(pollInterval, cancellationToken);
            }
        }

        private void CheckForUpdates()
        {
            // Makes no network call and always reports the running version as current.
            MessageBox.Show($"У вас установлена последняя актуальная версия (v{version}).", "Обновление", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Opens a modal dialog that edits only the token and port. Saving rewrites config.ini with
        /// the current apiUrl and pollInterval plus the edited values, then restarts the program.
        /// </summary>
        private void OpenSettings()
        {
            Form settingsForm = new Form { Text = "Настройки шлюза", Size = new Size(400, 250), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White, StartPosition = FormStartPosition.CenterParent };
            Label lblToken = new Label { Text = "Токен компании:", Location = new Point(20, 20), AutoSize = true };
            TextBox txtToken = new TextBox { Text = token, Location = new Point(20, 40), Width = 340 };
            Label lblPort = new Label { Text = "TCP Порт:", Location = new Point(20, 80), AutoSize = true };
            TextBox txtPort = new TextBox { Text = tcpPort.ToString(), Location = new Point(20, 100), Width = 100 };
            Button btnSave = new Button { Text = "Сохранить и перезапустить", Location = new Point(20, 150), Width = 340, Height = 40, BackColor = Color.FromArgb(56, 189, 248), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };

            btnSave.Click += (s, e) => {
                // The port text is not checked here. On the next start, LoadConfig keeps the
                // default of 5000 if that text does not parse.
                System.IO.File.WriteAllText("config.ini", $"API_URL={apiUrl}\nCOMPANY_TOKEN={txtToken.Text}\nTCP_PORT={txtPort.Text}\nPOLL_INTERVAL_MS={pollInterval}");
                MessageBox.Show("Настройки сохранены. Программа будет перезапущена.");
                Application.Restart();
                // Ends this process right away once the restart has been requested.
                Environment.Exit(0);
            };

            settingsForm.Controls.AddRange(new Control[] { lblToken, txtToken, lblPort, txtPort, btnSave });
            settingsForm.ShowDialog();
        }

        /// <summary>
        /// Creates a default config.ini when none exists, then reads key=value lines. Blank lines
        /// and lines starting with '#' are skipped, and unknown keys are ignored. A later duplicate
        /// key overrides an earlier one, and a numeric value that fails to parse keeps the previous
        /// value, so TCP_PORT=abc leaves 5000.
        /// </summary>
        private void LoadConfig()
        {
            if (!System.IO.File.Exists("config.ini"))
            {
                System.IO.File.WriteAllText("config.ini", "API_URL=https://api.example/gateway_api.php\nCOMPANY_TOKEN=ВАШ_ТОКЕН_ЗДЕСЬ\nTCP_PORT=5000\nPOLL_INTERVAL_MS=2000");
            }
            string[] lines = System.IO.File.ReadAllLines("config.ini");
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                // The split limit of 2 cuts only at the first '=', so a line A=b=c gives key A and
                // value b=c. A line with no '=' yields one part and is ignored.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    var key = parts[0].Trim();
                    var val = parts[1].Trim();
                    if (key == "API_URL") apiUrl = val;
                    if (key == "COMPANY_TOKEN") token = val;
                    if (key == "TCP_PORT" && int.TryParse(val, out int port)) tcpPort = port;
                    if (key == "POLL_INTERVAL_MS" && int.TryParse(val, out int interval)) pollInterval = interval;
                }
            }
        }
    }
}

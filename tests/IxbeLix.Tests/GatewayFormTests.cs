/*
 * These tests run GatewayForm on its own STA thread under Application.Run. Each test first writes
 * a config.ini into a fresh temporary working folder, then answers the form's polls with a local
 * HttpListener and connects TcpClient stations to the form's TCP port. Every request URL the form
 * sends is recorded in polls, so tests can check what was asked and how often. Any access to a
 * control goes through OnUi, which runs it on the UI thread. WaitFor retries a check until it
 * holds or a deadline passes. Dispose answers the close confirmation with Yes, waits for the UI
 * thread to end and closes the listener.
 */
using System;
using System.Collections.Concurrent;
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

namespace IxbeLix.Tests
{
    // Runs GatewayForm as Program does, in a fresh working folder, and talks to it over loopback only.
    public class GatewayFormTests : IDisposable
    {
        private readonly HttpListener api = new HttpListener();
        /// <summary>
        /// Filled from the listener task and read from the test thread, so it has to be a
        /// concurrent collection.
        /// </summary>
        private readonly ConcurrentQueue<string> polls = new ConcurrentQueue<string>();
        /// <summary>
        /// Both form and uiThread are set only by Start; the UI helpers dereference form, so they
        /// need Start to have run first.
        /// </summary>
        private GatewayForm? form;
        private Thread? uiThread;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and finds no
        /// config left by another test.
        /// </summary>
        public GatewayFormTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        [Fact]
        public void WritesTheDefaultConfigWhenThereIsNone()
        {
            using (new GatewayForm())
            {
                // With no config.ini present, constructing the form writes the defaults: four
                // lines separated by \n and no trailing newline.
                Assert.Equal("API_URL=https://api.example/gateway_api.php\nCOMPANY_TOKEN=ВАШ_ТОКЕН_ЗДЕСЬ\nTCP_PORT=5000\nPOLL_INTERVAL_MS=2000", File.ReadAllText("config.ini"));
            }
        }

        [Fact]
        public void RelaysEachNewSignalToEveryConnectedStation()
        {
            int tcpPort = FreePort();
            int stations = 0;
            // The API sends signals only once both stations are connected and only on a last_id=0
            // poll. Otherwise it sends an empty list. Signal 9 has no code field.
            Start(ServeApi(url => (200, "{\"success\":true,\"signals\":[" + (Volatile.Read(ref stations) == 2 && url.EndsWith("last_id=0")
                ? "{\"id\":7,\"account\":\"1234\",\"code\":\"E130\"},{\"id\":8,\"account\":\"5678\",\"code\":\"R401\"},{\"id\":9,\"account\":\"9012\"}" : "") + "]}")), tcpPort);
            WaitFor($"TCP: Порт {tcpPort} (Слушает)", () => Status("TCP:"));
            using (TcpClient first = new TcpClient("127.0.0.1", tcpPort))
            using (TcpClient second = new TcpClient("127.0.0.1", tcpPort))
            {
                // The test waits for two stations before turning the flag on, so neither station
                // can miss the batch.
                WaitFor($"TCP: Порт {tcpPort} (Подключено пультов: 2)", () => Status("TCP:"));
                Volatile.Write(ref stations, 2);
                // Each relayed signal is one CRLF-terminated ASCII line. Signal 9, which has no
                // code, is missing from the expected text.
                string expected = "1234 18 E130 01 001\r\n5678 18 R401 01 001\r\n";
                Assert.Equal(expected, Receive(first, expected.Length));
                Assert.Equal(expected, Receive(second, expected.Length));
                // The next poll must ask from id 9, so the id without a code still moves the last
                // id forward.
                WaitFor(true, () => polls.Any(url => url.EndsWith("last_id=9")));
                Assert.All(polls, url => Assert.StartsWith("/gateway_api.php?action=get_new_signals&token=secret&last_id=", url));
                // No further bytes have arrived on either station, so the first batch was not sent
                // twice.
                Assert.Equal(0, first.Available + second.Available);
            }
        }

        [Fact]
        public void KeepsTheDefaultPortAndIntervalWhenTheConfigHoldsNoNumber()
        {
            // "abc" is passed for both the TCP port and the poll interval.
            Start(ServeApi(url => (200, "{\"success\":true,\"signals\":[]}")), "abc", "abc");
            WaitFor(1, () => polls.Count);
            Thread.Sleep(500);
            // With the default 2000 ms interval, no second poll comes within 500 ms of the first.
            Assert.Single(polls);
            // BeginInvoke is used because the click opens a modal dialog, and Invoke would block
            // until that dialog closed.
            IAsyncResult opened = form!.BeginInvoke(new Action(() => Find<Button>("Настройки").PerformClick()));
            Form settings = OtherForm();
            Assert.Equal("5000", OnUi(() => settings.Controls.OfType<TextBox>().Last().Text));
            // Setting DialogResult closes the modal settings dialog. EndInvoke then waits for the
            // click handler to return.
            OnUi(() => settings.DialogResult = DialogResult.Cancel);
            form.EndInvoke(opened);
        }

        [Fact]
        public void ShowsTheApiErrorStatus()
        {
            Start(ServeApi(url => (500, "")), FreePort());
            WaitFor("API: Ошибка InternalServerError", () => Status("API:"));
        }

        [Fact]
        public void ShowsALostConnectionWhenTheApiDoesNotAnswer()
        {
            // Nothing listens on the API port, so every request fails to connect.
            Start(FreePort(), FreePort());
            WaitFor("API: Обрыв связи", () => Status("API:"));
        }

        [Fact]
        public void ClearsTheLog()
        {
            Start(ServeApi(url => (200, "{\"success\":true,\"signals\":[]}")), FreePort());
            WaitFor(true, () => OnUi(() => Find<RichTextBox>().Text.Contains("TCP-сервер") && Find<RichTextBox>().Text.Contains("Lanvonix API")));
            form!.Invoke(new Action(() => Find<Button>("Очистить лог").PerformClick()));
            Assert.Equal("", OnUi(() => Find<RichTextBox>().Text));
        }

        [Fact]
        public void AsksBeforeItClosesAndKeepsRunningOnNo()
        {
            Start(ServeApi(url => (200, "{\"success\":true,\"signals\":[]}")), FreePort());
            AnswerClose(DialogResult.No);
            Assert.True(OnUi(() => form!.Visible));
            int seen = polls.Count;
            WaitFor(true, () => polls.Count > seen);
        }

        /// <summary>
        /// uiThread stays null for a test that never calls Start, so there is no form to close.
        /// </summary>
        public void Dispose()
        {
            if (uiThread != null)
            {
                AnswerClose(DialogResult.Yes);
                Assert.True(uiThread.Join(10000));
            }
            api.Close();
        }

        /// <summary>
        /// tcpPort is typed object so a test can pass either a number or text that is not a number.
        /// A 100 ms default interval keeps polls frequent.
        /// </summary>
        private void Start(int apiPort, object tcpPort, string pollInterval = "100")
        {
            File.WriteAllText("config.ini", $"API_URL=http://127.0.0.1:{apiPort}/gateway_api.php\nCOMPANY_TOKEN=secret\nTCP_PORT={tcpPort}\nPOLL_INTERVAL_MS={pollInterval}");
            ManualResetEventSlim shown = new ManualResetEventSlim();
            uiThread = new Thread(() =>
            {
                form = new GatewayForm();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            // The Shown event signals that the form and its message loop are running, so Invoke
            // can be used from here on.
            Assert.True(shown.Wait(30000));
        }

        private int ServeApi(Func<string, (int Status, string Body)> answer)
        {
            int port = FreePort();
            api.Prefixes.Add($"http://127.0.0.1:{port}/");
            api.Start();
            Task.Run(() =>
            {
                // The loop serves one request at a time until Dispose closes the listener.
                while (api.IsListening)
                {
                    HttpListenerContext context = api.GetContext();
                    polls.Enqueue(context.Request.RawUrl);
                    var (status, body) = answer(context.Request.RawUrl);
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            });
            return port;
        }

        private void AnswerClose(DialogResult answer)
        {
            // Close is posted rather than invoked because closing shows a modal confirmation that
            // this thread must then answer.
            form!.BeginInvoke(new Action(form.Close));
            Form confirmation = OtherForm();
            OnUi(() => confirmation.DialogResult = answer);
        }

        private Form OtherForm()
        {
            Form? other = null;
            // Any open form other than the main one is taken to be the dialog; the lambda assigns
            // it as it checks.
            WaitFor(true, () => (other = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form))) != null);
            return other!;
        }

        private string Status(string prefix)
        {
            return OnUi(() => Find<Label>(prefix).Text);
        }

        private T Find<T>(string text = "") where T : Control
        {
            // The default empty prefix matches any text, so the first control of type T is
            // returned.
            return All(form!).OfType<T>().First(c => c.Text.StartsWith(text));
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Walks the tree depth first, returning each parent before its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private T OnUi<T>(Func<T> read)
        {
            // Invoke blocks until the delegate has run on the UI thread and returns its result as
            // object.
            return (T)form!.Invoke(read);
        }

        private static void WaitFor<T>(T expected, Func<T> read)
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            // Checks every 50 ms for up to 20 seconds. The final assert reports the last value
            // read if the check never held.
            while (!Equals(expected, read()) && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(expected, read());
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. It is released right away so the
            // caller can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string Receive(TcpClient station, int length)
        {
            station.ReceiveTimeout = 10000;
            byte[] buffer = new byte[length];
            int read = 0, count;
            // Read may return fewer bytes than asked for, so reading loops until the length is
            // reached or the stream ends. A short result then fails the caller's equality assert.
            while (read < length && (count = station.GetStream().Read(buffer, read, length - read)) > 0)
            {
                read += count;
            }
            return Encoding.ASCII.GetString(buffer, 0, read);
        }
    }
}

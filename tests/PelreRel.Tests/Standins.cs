using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace PelreRel.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ for the whole test run and points the program at them
    /// through its own setting (CPM_SERVER), with the program's data folder in a temp folder.
    /// </summary>
    public static class Standins
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "cpm-tests-" + Environment.ProcessId);
        public static string State => Path.Combine(Root, "standin");
        public static string Url { get; private set; }
        public static string MailFolder => Path.Combine(State, "mail");
        static Process _server;
        static Process _bh;

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("CPM_NEEDED_KEY", "standin-test-key");
            Environment.SetEnvironmentVariable("STANDIN_STATE", State);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("CPM_SERVER", Url);
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(State, "smtp-cert.pem"));
            _server = Run("StandinServer", "--urls " + Url, ServerOutput);
            using var http = new HttpClient();
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    if (http.GetAsync(Url + "/_Common/BraleViaList.tsv").Result.IsSuccessStatusCode
                        && File.Exists(Path.Combine(State, "smtp-cert.pem")))
                        break;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(100);
            }
            // OpenSSL reads SSL_CERT_FILE from the native environment, which
            // SetEnvironmentVariable does not change on Unix.
            setenv("SSL_CERT_FILE", Path.Combine(State, "smtp-cert.pem"), 1);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                StopBH();
                _server.Kill(true);
            };
        }

        /// <summary>
        /// The BH stand-in, serving the pipe BH2LMSERVER; lines written to it are sent to the
        /// program, and every line it prints is collected in BHOutput.
        /// </summary>
        public static readonly ConcurrentQueue<string> BHOutput = new();

        /// <summary>
        /// What the stand-in server printed: one line per request it answered.
        /// </summary>
        public static readonly ConcurrentQueue<string> ServerOutput = new();

        public static void StartBH()
        {
            StopBH();
            BHOutput.Clear();
            _bh = Run("BHStandin", "", BHOutput);
        }

        public static void SendFromBH(string line) => _bh.StandardInput.WriteLine(line);

        public static void StopBH()
        {
            if (_bh != null && !_bh.HasExited)
                _bh.Kill(true);
            _bh = null;
        }

        /// <summary>
        /// The program's main window, built and opened once as App does it, and signed in by the
        /// BH stand-in over the pipe.
        /// </summary>
        public static Views.MainWindow SignedInMainWindow()
        {
            if (Views.MainWindow.Instance == null)
            {
                StartBH();
                new Views.MainWindow { ShowInTaskbar = true }.Show();
            }
            else if (!Services.WPServer.Instance.IsSignIn || _bh == null)
            {
                StartBH();
            }
            // Each sign-in ends with the master DB; BH signs in again on every connect.
            Assert.True(WaitFor(() => Services.WPServer.Instance.IsSignIn && BHOutput.Any(l => l.StartsWith(">> RESPONSE_SIGNEDIN"))
                && BHOutput.Count(l => l.StartsWith(">> RESPONSE_SIGNEDIN"))
                == BHOutput.Count(l => l.StartsWith("<< RESPONSE_MASTERDB_DOWNLOADED")), 60));
            return Views.MainWindow.Instance;
        }

        /// <summary>
        /// The main window signed in, on one of its side-bar tabs.
        /// </summary>
        public static Views.MainWindow SignedInMainWindow(int tab)
        {
            var main = SignedInMainWindow();
            main.FindControl<TabControl>("SideBar").SelectedIndex = tab;
            WaitFor(() => false, 1);
            return main;
        }

        /// <summary>
        /// A mouse click in the middle of a control, as a user makes it.
        /// </summary>
        public static void Click(Control control)
        {
            var window = (Window)control.GetVisualRoot();
            // Input hits what was last drawn, so a control that has just appeared is drawn first.
            window.UpdateLayout();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// A test's own call: the Stripe stand-in pays the next payment intent.
        /// </summary>
        public static void PayNext()
        {
            using var http = new HttpClient();
            http.PostAsync(Url + "/_standin/stripe/pay-next", null).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Waits up to the given seconds for a condition that the program reaches on its own
        /// threads, running the UI dispatcher meanwhile.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                    Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// The built output of a project of this checkout: src/ for the program, else stubs/.
        /// </summary>
        public static string ProgramPath(string name)
        {
            string dir = AppContext.BaseDirectory;
            string config = dir.Contains("/Release/") ? "Release" : "Debug";
            var root = new DirectoryInfo(dir);
            while (!File.Exists(Path.Combine(root.FullName, "PelreRel.sln")))
                root = root.Parent;
            return name == "CPM" ? Path.Combine(root.FullName, "src", "bin", config, "net10.0", name)
                : Path.Combine(root.FullName, "stubs", name, "bin", config, "net10.0", name + ".dll");
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Starts a stand-in; a pipe folder given (TMPDIR, where .NET keeps named pipes) keeps
        /// its pipe apart from the shared BH stand-in's.
        /// </summary>
        internal static Process Run(string name, string args, ConcurrentQueue<string> output, string pipeFolder = null)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{ProgramPath(name)}\" {args}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            if (pipeFolder != null)
                psi.Environment["TMPDIR"] = pipeFolder;
            var process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }
    }
}

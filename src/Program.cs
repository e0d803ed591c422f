/*
 * Starts a local Python studio server and opens its page on the loopback address. Every entry path
 * goes through EnsureBackendRunning. That method probes the fixed port with IsPortOpen. If the
 * port is closed, it finds a virtual-environment interpreter through FindStudioVenvPython,
 * launches the server hidden, and polls until the port answers. OpenAppWindow then shows the page.
 * Main either does this once and exits, or with --tray runs RunTraySupervisor, a message loop
 * whose menu repeats the check before each window. The shared _backendProc lets the Exit item kill
 * the server this process started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace IxvaZo
{
    internal static class Program
    {
        private const int StudioPort = 7860;

        /// <summary>
        /// Holds only a server launched by this process. It stays null when the port was already
        /// open, so Exit then leaves an externally started server running.
        /// </summary>
        private static Process _backendProc = null;

        /// <summary>
        /// Connects to the loopback address and waits at most 220 ms. A timeout, a refused
        /// connection or any exception all yield false. Disposing the client closes the probe
        /// connection.
        /// </summary>
        private static bool IsPortOpen(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(220));
                    if (success && client.Connected)
                    {
                        client.EndConnect(result);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The search order is: the local .venv, then the data_root from the config file, then
        /// fixed folders on E:, F:, D: and C:. The first existing python.exe wins, and an empty
        /// string means none was found.
        /// </summary>
        private static string FindStudioVenvPython(string baseDir)
        {
            // Look in the local folder, the configured data root or standard drives
            string localVenv = Path.Combine(baseDir, ".venv", "Scripts", "python.exe");

            if (File.Exists(localVenv)) return localVenv;

            // Check studio_config.json for data_root
            string configFile = Path.Combine(baseDir, "studio_config.json");
            if (File.Exists(configFile))
            {
                try
                {
                    string configRaw = File.ReadAllText(configFile);
                    // Reads data_root with a regex instead of a JSON parser, so only a plain
                    // quoted string value matches.
                    var match = System.Text.RegularExpressions.Regex.Match(configRaw, "\"data_root\"\\s*:\\s*\"([^\"]+)\"");
                    if (match.Success)
                    {
                        // Collapses escaped backslashes from the JSON text, so the raw text
                        // E:\\\\Data becomes the path E:\\Data.
                        string rawPath = match.Groups[1].Value.Replace("\\\\", "\\");
                        string venvPath = Path.Combine(rawPath, "Direct3D-V3", ".venv", "Scripts", "python.exe");
                        if (File.Exists(venvPath)) return venvPath;
                    }
                }
                catch { }
            }

            // Standard fallback drive letters
            string[] drives = new string[] { "E:", "F:", "D:", "C:" };
            // Checks both folder names on one drive before moving to the next drive, so anything
            // on E: beats everything on F:.
            foreach (var drive in drives)
            {
                string p1 = Path.Combine(drive + "\\", "AI-3D-Studio", "Direct3D-V3", ".venv", "Scripts", "python.exe");
                if (File.Exists(p1)) return p1;
                string p2 = Path.Combine(drive + "\\", "Dynamo-3D-Studio", "Direct3D-V3", ".venv", "Scripts", "python.exe");
                if (File.Exists(p2)) return p2;
            }

            return "";
        }

        private static void OpenAppWindow(string url, int width, int height)
        {
            // Chrome/Edge App Mode invocation
            string[] navCandidates = new string[] {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe"
            };

            // The first installed browser in the list opens the URL as a chromeless app window of
            // the requested size.
            foreach (var nav in navCandidates)
            {
                if (File.Exists(nav))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = nav,
                        Arguments = $"--app=\"{url}\" --window-size={width},{height}",
                        UseShellExecute = false
                    });
                    return;
                }
            }

            // Fallback to default browser window
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns true only once something answers on the port. This might be a server not started
        /// here.
        /// </summary>
        private static bool EnsureBackendRunning(string baseDir)
        {
            if (IsPortOpen(StudioPort))
            {
                return true;
            }

            // Locate Python virtual environment
            string pythonExe = FindStudioVenvPython(baseDir);
            // Without an interpreter the method always returns false. The setup script, if chosen,
            // runs detached and is not awaited.
            if (string.IsNullOrEmpty(pythonExe))
            {
                // Ask the user to run the full setup wizard first!
                var dlg = MessageBox.Show(
                    "DYNAMO ANIMUS AI runtime (.venv & GPU weights) is not provisioned yet on this workstation.\n\n" +
                    "Run the DYNAMO ANIMUS Setup Wizard now to install dependencies & models onto your largest drive?",
                    "DYNAMO ANIMUS — First-Time Runtime Setup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                
                if (dlg == DialogResult.Yes)
                {
                    string setupPath = Path.Combine(baseDir, "installer", "setup_wizard.ps1");
                    if (File.Exists(setupPath))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{setupPath}\"",
                            WorkingDirectory = baseDir,
                            UseShellExecute = true
                        });
                    }
                }
                return false;
            }

            // Start studio_server.py as a hidden background process
            string serverPy = Path.Combine(baseDir, "studio_server.py");
            if (!File.Exists(serverPy))
            {
                MessageBox.Show("Could not locate studio_server.py.", "DYNAMO ANIMUS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Passes the host and port explicitly so the server binds where IsPortOpen and the
            // URLs expect it.
            _backendProc = Process.Start(new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = $"-u \"{serverPy}\" --host 127.0.0.1 --port {StudioPort}",
                WorkingDirectory = baseDir,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            });

            // Wait up to 90s for port to become available
            int retries = 0;
            // Polls up to 180 times with 500 ms sleeps, about 90 s. Each failed probe can add up
            // to 220 ms, so the worst case is near 130 s.
            while (retries < 180 && !IsPortOpen(StudioPort))
            {
                Thread.Sleep(500);
                retries++;
            }

            // A final probe decides the result, so a server that comes up on the last retry still
            // counts.
            return IsPortOpen(StudioPort);
        }

        /// <summary>
        /// Sends an empty JSON object as a POST body. The response and any failure are ignored.
        /// </summary>
        private static void PostStudio(string path)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.UploadString($"http://127.0.0.1:{StudioPort}{path}", "POST", "{}");
                }
            }
            catch { }
        }

        /// <summary>
        /// If the backend cannot be started, the method returns before the message loop, and the
        /// tray process ends without an icon.
        /// </summary>
        private static void RunTraySupervisor(string baseDir, string targetUrl)
        {
            Application.EnableVisualStyles();

            // Ensure runtime backend is ready and launch app window
            if (!EnsureBackendRunning(baseDir))
            {
                return;
            }

            OpenAppWindow(targetUrl, 1640, 980);

            // Context menu for tray icon
            var menu = new ContextMenuStrip();
            // Each menu action repeats the backend check, so a server that stopped is restarted
            // before its page is reopened.
            menu.Items.Add("Open DYNAMO ANIMUS", null, (s,e) => {
                if (EnsureBackendRunning(baseDir)) OpenAppWindow($"http://127.0.0.1:{StudioPort}", 1640, 980);
            });
            menu.Items.Add("Pricing & Dynamo Aegis™ Vault", null, (s,e) => {
                if (EnsureBackendRunning(baseDir)) OpenAppWindow($"http://127.0.0.1:{StudioPort}/?modal=aegis", 1640, 980);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Release Idle GPU VRAM", null, (s,e) => {
                PostStudio("/api/system/release-vram");
            });
            menu.Items.Add("Visit vendor.example/animus", null, (s,e) => {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/animus") { UseShellExecute = true });
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit Tray Supervisor", null, (s,e) => {
                // Kills only the process recorded in _backendProc. Errors, such as the process
                // having exited between the check and the kill, are swallowed.
                try { if (_backendProc != null && !_backendProc.HasExited) _backendProc.Kill(); } catch { }
                Application.Exit();
            });

            // Tray icon setup
            Icon icon = SystemIcons.Application;
            // Falls back from the bundled .ico to the executable's own icon, and then to the stock
            // application icon if loading throws.
            try
            {
                string icoPath = Path.Combine(baseDir, "installer", "assets", "dynamo_animus.ico");
                if (File.Exists(icoPath)) icon = new Icon(icoPath);
                else icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            var tray = new NotifyIcon
            {
                Icon = icon,
                Text = "DYNAMO ANIMUS — by Studio Vendor",
                ContextMenuStrip = menu,
                Visible = true
            };

            tray.DoubleClick += (s, e) => {
                if (EnsureBackendRunning(baseDir)) OpenAppWindow($"http://127.0.0.1:{StudioPort}", 1640, 980);
            };

            // Runs a form-less message loop that returns only after Application.Exit, which the
            // Exit item calls.
            Application.Run();
            // Hides the icon so it does not linger in the notification area after the process
            // ends.
            tray.Visible = false;
        }

        /// <summary>
        /// WinForms controls and message boxes need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string targetUrl = $"http://127.0.0.1:{StudioPort}";

            // Parse command line arguments
            bool isTrayMode = false;
            if (args != null)
            {
                // Matching ignores case. An argument equal to --tray selects tray mode. Any
                // argument containing pricing or aegis, such as --Pricing, selects the aegis modal
                // URL, whatever the argument order.
                foreach (string arg in args)
                {
                    if (string.IsNullOrEmpty(arg)) continue;
                    string a = arg.ToLowerInvariant();
                    if (a == "--tray") isTrayMode = true;
                    else if (a.Contains("pricing") || a.Contains("aegis"))
                    {
                        targetUrl = $"http://127.0.0.1:{StudioPort}/?modal=aegis";
                    }
                }
            }

            if (isTrayMode)
            {
                RunTraySupervisor(baseDir, targetUrl);
            }
            else
            {
                // Lightweight window-open mode
                if (EnsureBackendRunning(baseDir))
                {
                    OpenAppWindow(targetUrl, 1640, 980);
                }
            }
        }
    }
}

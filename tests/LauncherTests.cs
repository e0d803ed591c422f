/*
 * Drives the launcher script end to end: the constructor lays out a fresh install folder, each
 * test starts the launcher with arguments and then checks the prefixed lines that it and its
 * children print. Start redirects stdout and stderr of every process into one shared line list.
 * WaitFor and Lines read that list, and Answer presses Return in dialogs through xdotool. Dispose
 * kills every process started here, plus any backend that reported its pid, then deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IxvaZo.Tests
{
    // Each test runs the launcher as its users do, through stubs/start, from a fresh install folder
    // laid out by stubs/layout, and reads what the stand-ins report on the launcher's output.
    public class LauncherTests : IDisposable
    {
        private const string StudioUrl = "http://127.0.0.1:7860";

        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// A new GUID per instance gives every test its own install folder, since xUnit builds a
        /// fresh class instance for each test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _started = new List<Process>();
        private readonly List<string> _lines = new List<string>();

        public LauncherTests()
        {
            // The folder is passed both as an argument and through INSTALL_DIR, which Start sets;
            // the test fails if layout runs longer than 10 s.
            Assert.True(Start(Path.Combine(Stubs, "layout"), _dir).WaitForExit(10000));
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "start"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        private Process Start(string file, params string[] args)
        {
            // Each argument is wrapped in double quotes and joined by spaces, so an argument like
            // "a b" stays one argument.
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["INSTALL_DIR"] = _dir;
            var p = new Process { StartInfo = info };
            // One handler serves both streams; the lock is needed because lines arrive on
            // background threads while tests read them through Lines. Null data marks the end of a
            // stream and is dropped.
            DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            p.OutputDataReceived += keep;
            p.ErrorDataReceived += keep;
            p.Start();
            // Asynchronous reading can only begin after Start has run.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _started.Add(p);
            return p;
        }

        private Process Launch(params string[] args) => Start(Path.Combine(Stubs, "start"), args);

        private string[] Lines(string prefix)
        {
            lock (_lines) return _lines.Where(l => l.StartsWith(prefix)).ToArray();
        }

        // The one line with the prefix, waiting up to 30 s for it; the backend keeps the
        // launcher's output open, so no test waits for that output to close.
        private string WaitFor(string prefix)
        {
            // Polls every 100 ms, up to 300 times (30 s). Assert.Single then fails on zero matches
            // and also on duplicates.
            for (int i = 0; i < 300 && Lines(prefix).Length == 0; i++) Thread.Sleep(100);
            return Assert.Single(Lines(prefix));
        }

        // Answers the dialog whose title holds the given text with its default button.
        private void Answer(string title)
        {
            string id = "";
            // An empty id means no matching window has been found yet. Only the first line of
            // xdotool's output is used.
            for (int i = 0; i < 300 && id == ""; i++)
            {
                Thread.Sleep(100);
                var search = Process.Start(new ProcessStartInfo("xdotool", $"search --name \"{title}\"") { UseShellExecute = false, RedirectStandardOutput = true });
                id = search.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
                search.WaitForExit();
            }
            Assert.NotEqual("", id);
            Process.Start("xdotool", $"key --window {id} Return").WaitForExit();
        }

        // Waits for the launcher to end, then a little more for any child it started to report.
        private void AssertEnds(Process launcher)
        {
            Assert.True(launcher.WaitForExit(30000));
            // The extra second lets lines from the launcher's children arrive before the test
            // checks them.
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            foreach (string line in Lines("studio_server: pid "))
            {
                // For a line like "studio_server: pid 4242", the third space-separated token is
                // 4242. Backends started by the launcher are not in _started, so they are killed
                // by this pid. Errors, such as the process having already exited, are ignored.
                try { Process.GetProcessById(int.Parse(line.Split(' ')[2])).Kill(); } catch { }
            }
            foreach (var p in _started)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
            }
            // Gives the killed processes half a second to end before the folder is deleted
            // recursively.
            Thread.Sleep(500);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void NoArgumentStartsTheBackendFromTheInstallFolderAndOpensTheStudio()
        {
            Launch();
            Assert.Equal($"browser: window {StudioUrl} at 1640,980", WaitFor("browser: window"));
            Assert.Equal($"runtime: {_dir}/.venv/Scripts/python.exe", WaitFor("runtime: "));
            Assert.Contains("path / query </body>", WaitFor("browser: page"));
        }

        [Fact]
        public void AegisArgumentOpensThePricingModalOnTheBackendAlreadyListening()
        {
            // The backend is started directly, so it is already listening before the launcher
            // runs.
            Start("python3", Path.Combine(Stubs, "studio_server.py"));
            WaitFor("studio_server: pid");
            AssertEnds(Launch("--show-AEGIS"));
            Assert.Equal($"browser: window {StudioUrl}/?modal=aegis at 1640,980", WaitFor("browser: window"));
            Assert.Contains("query modal=aegis", WaitFor("browser: page"));
            // Exactly one pid line shows the launcher reused the running backend instead of
            // starting another.
            Assert.Single(Lines("studio_server: pid"));
            Assert.Empty(Lines("runtime: "));
        }

        [Fact]
        public void TrayOpensTheFirstWindowAndKeepsRunning()
        {
            var launcher = Launch("--tray");
            Assert.Equal($"browser: window {StudioUrl} at 1640,980", WaitFor("browser: window"));
            // A false result means the launcher was still running 3 s after opening the window.
            Assert.False(launcher.WaitForExit(3000));
        }

        [Fact]
        public void DataRootFromTheConfigSuppliesTheRuntime()
        {
            string dataRoot = Path.Combine(_dir, "data");
            Directory.CreateDirectory(Path.Combine(dataRoot, "Direct3D-V3"));
            Directory.Move(Path.Combine(_dir, ".venv"), Path.Combine(dataRoot, "Direct3D-V3", ".venv"));
            // The doubled braces produce literal JSON braces, giving {"models": "x", "data_root":
            // "<dataRoot>"}.
            File.WriteAllText(Path.Combine(_dir, "studio_config.json"), $"{{\"models\": \"x\", \"data_root\": \"{dataRoot}\"}}");
            Launch();
            Assert.Equal($"runtime: {dataRoot}/Direct3D-V3/.venv/Scripts/python.exe", WaitFor("runtime: "));
            Assert.Equal($"browser: window {StudioUrl} at 1640,980", WaitFor("browser: window"));
        }

        [Fact]
        public void NoRuntimeAsksForSetupAndYesRunsTheWizardWithoutAWindow()
        {
            Directory.Delete(Path.Combine(_dir, ".venv"), true);
            var launcher = Launch();
            // Return presses the dialog's default button, which counts as the yes answer.
            Answer("Runtime Setup");
            AssertEnds(launcher);
            Assert.Equal($"powershell: run {_dir}/installer/setup_wizard.ps1 in {_dir}", WaitFor("powershell: "));
            Assert.Empty(Lines("browser: "));
        }

        [Fact]
        public void MissingBackendScriptShowsAnErrorAndOpensNothing()
        {
            File.Delete(Path.Combine(_dir, "studio_server.py"));
            var launcher = Launch();
            Answer("DYNAMO ANIMUS");
            AssertEnds(launcher);
            Assert.Empty(Lines("runtime: "));
            Assert.Empty(Lines("browser: "));
        }
    }
}

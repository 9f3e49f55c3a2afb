// Runs the host program as a child process, the way a player starts it, and collects what it prints.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ThreatDetectionComputer.Tests
{
    internal sealed class HostProcess : IDisposable
    {
        internal readonly string Dir;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        internal HostProcess(string dir, string extraArguments = "")
        {
            Dir = dir;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "exec \"" + Path.Combine(AppContext.BaseDirectory, "ThreatComputerHost.dll") + "\" --dir \"" + dir + "\" " + extraArguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir };
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        internal string Output { get { lock (_output) return _output.ToString(); } }
        internal string BepInEx => Path.Combine(Dir, "BepInEx");
        internal string Log => File.ReadAllText(Path.Combine(BepInEx, "LogOutput.log"));
        internal string ConfigText => File.ReadAllText(Path.Combine(BepInEx, "config", "ThreatDetectionComputer.PhotoPrototype.cfg"));

        /// <summary>This test run's folders, removed when the run ends; other runs have their own.</summary>
        private static readonly string RunDir = Path.Combine(Path.GetTempPath(), "tdc-tests", Guid.NewGuid().ToString("N"));
        static HostProcess() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (Directory.Exists(RunDir)) Directory.Delete(RunDir, true); };

        /// <summary>A fresh game folder, with an optional config file written before the start.</summary>
        internal static string NewDir(string config = null)
        {
            string dir = Path.Combine(RunDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "ThreatDetectionComputer.PhotoPrototype.cfg"), config);
            return dir;
        }

        /// <summary>Starts the host in a folder, types the commands, quits and returns the host.</summary>
        internal static HostProcess Run(string dir, params string[] commands)
        {
            HostProcess host = new HostProcess(dir);
            host.Send(commands);
            host.Quit();
            return host;
        }

        internal void Send(params string[] commands)
        {
            foreach (string command in commands) _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        internal bool WaitFor(string text, int seconds = 60)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
                if (Output.Contains(text)) return true;
            return false;
        }

        internal void Quit(int seconds = 180)
        {
            Send("quit");
            if (!_process.WaitForExit(seconds * 1000)) { _process.Kill(true); throw new TimeoutException("host did not quit:\n" + Output); }
            _process.WaitForExit();
        }

        /// <summary>The lines the `state` command printed, in order.</summary>
        internal string[] States => Output.Split('\n').Where(l => l.StartsWith("console=")).ToArray();

        /// <summary>The share of the print's rows revealed in a `state` line.</summary>
        internal static float Revealed(string state)
        {
            string[] rows = state.Split(" rows=")[1].Split(' ')[0].Split('/');
            return float.Parse(rows[0], CultureInfo.InvariantCulture) / float.Parse(rows[1], CultureInfo.InvariantCulture);
        }

        /// <summary>The last line the host printed that starts with the prefix.</summary>
        internal string LastLine(string prefix)
        {
            string found = null;
            foreach (string line in Output.Split('\n')) if (line.StartsWith(prefix)) found = line.TrimEnd();
            return found;
        }

        public void Dispose() { if (!_process.HasExited) _process.Kill(true); _process.Dispose(); }
    }
}

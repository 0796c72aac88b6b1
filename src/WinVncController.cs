using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace QuickCast
{
    /// <summary>
    /// Starts and stops winvnc.exe. The state is read from the process list, so a winvnc started
    /// outside QuickCast counts as running too.
    /// </summary>
    public sealed class WinVncController
    {
        private const string ProcessName = "winvnc";

        /// <summary>How long StopAsync waits for winvnc to exit after asking it to.</summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

        public string ExecutablePath { get; set; } = string.Empty;

        public bool IsRunning
        {
            get
            {
                var processes = Process.GetProcessesByName(ProcessName);
                foreach (var process in processes) process.Dispose();
                return processes.Length > 0;
            }
        }

        /// <summary>Starts winvnc with the session arguments; failures reach the caller.</summary>
        public void Start(string arguments)
        {
            Launch(arguments);
        }

        /// <summary>
        /// Asks the running winvnc to close with its -kill switch, then waits for it to exit without
        /// blocking the caller's thread. Returns after the timeout even if it is still running.
        /// </summary>
        public async Task StopAsync()
        {
            Launch("-kill");
            var deadline = DateTime.UtcNow + StopTimeout;
            // Awaits at least once, so a caller such as MainForm's FormClosing handler has always
            // returned before the stop completes.
            do await Task.Delay(100);
            while (IsRunning && DateTime.UtcNow < deadline);
        }

        private void Launch(string arguments)
        {
            var info = new ProcessStartInfo(ExecutablePath, arguments)
            {
                UseShellExecute = false,
                // winvnc looks for its settings beside itself.
                WorkingDirectory = Path.GetDirectoryName(ExecutablePath)
            };
            Process.Start(info)?.Dispose();
        }
    }
}

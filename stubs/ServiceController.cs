// Stand-in for System.ServiceProcess.ServiceController on a machine without the Windows service
// control manager (Mono has none on Linux). It holds only the members that InstallerEngine calls
// and asks the sc.exe found on PATH, which here is the stand-in stubs/sc.exe.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    internal sealed class ServiceController : IDisposable
    {
        private readonly string name;

        internal ServiceController(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Asked of sc.exe on every read, so Refresh has nothing to drop. A service that sc.exe
        /// does not know throws, as on Windows.
        /// </summary>
        internal ServiceControllerStatus Status
        {
            get
            {
                string output;
                Match state = Regex.Match(RunSc("query", out output) == 0 ? output : "", "STATE\\s*:\\s*(\\d+)");
                if (!state.Success) throw new InvalidOperationException("Service " + name + " was not found on this computer.");
                return (ServiceControllerStatus)int.Parse(state.Groups[1].Value);
            }
        }

        internal void Refresh()
        {
        }

        internal void Stop()
        {
            string output;
            if (RunSc("stop", out output) != 0) throw new InvalidOperationException("Cannot stop " + name + " service on this computer. " + output.Trim());
        }

        internal void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private int RunSc(string command, out string output)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo("sc.exe", command + " \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                process.Start();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}

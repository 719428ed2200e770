using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Process = System.Diagnostics.Process;

namespace PriteDor.Extension.Utilities
{
    /// <summary>
    /// Keeps the ids of the processes the extension started, and ends them with their children.
    /// </summary>
    public static class ProcessManager
    {
        private static readonly ConcurrentDictionary<int, bool> s_processIds = new ConcurrentDictionary<int, bool>();

        public static void RegisterProcess(int processId)
        {
            s_processIds[processId] = true;
        }

        public static void UnregisterProcess(int processId)
        {
            s_processIds.TryRemove(processId, out _);
        }

        public static void KillProcessTree(int processId)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (var taskkill = Process.Start(new ProcessStartInfo("taskkill", $"/PID {processId} /T /F") { CreateNoWindow = true, UseShellExecute = false }))
                {
                    taskkill?.WaitForExit();
                }
                return;
            }

            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
            catch (InvalidOperationException)
            {
                // Already gone.
            }
        }
    }
}

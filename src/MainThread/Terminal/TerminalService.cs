using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Utilities;
using Process = System.Diagnostics.Process;

namespace PriteDor.Extension.MainThread.Terminal
{
    /// <summary>
    /// Runs the local shells behind the host's terminals, one per id, each shown in its own
    /// TerminalToolWindow. Shared, so every request that resolves it finds the same terminals.
    /// </summary>
    [Export(typeof(TerminalService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class TerminalService : IDisposable
    {
        private readonly ConcurrentDictionary<int, Process> _terminals = new ConcurrentDictionary<int, Process>();
        private int _latestTerminalId;
        /// <summary>
        /// The fusion server's terminal windows, taken when the first window opens: Dispose runs
        /// while that server is being disposed, when the manager no longer hands it out.
        /// </summary>
        private ConcurrentDictionary<int, TerminalToolWindow> _toolWindows;

        /// <summary>
        /// Raised with the terminal id and the text each time a shell writes to its output or error
        /// stream.
        /// </summary>
        public event Action<int, string> OutputReceived;

        public int CreateTerminal()
        {
            var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var process = Process.Start(startInfo);
            ProcessManager.RegisterProcess(process.Id);

            int id = Interlocked.Increment(ref _latestTerminalId);
            _terminals[id] = process;

            // The window subscribes before reading starts, so it sees the shell's first output.
            OpenToolWindow(id);
            ReadOutput(id, process.StandardOutput);
            ReadOutput(id, process.StandardError);
            return id;
        }

        public int GetLatestTerminalId()
        {
            return _latestTerminalId;
        }

        public void Show(int id)
        {
            OnToolWindows(nameof(Show), windows =>
            {
                if (windows.TryGetValue(id, out var window))
                {
                    ((IVsWindowFrame)window.Frame).Show();
                }
            });
        }

        public void SendTextToTerminal(int id, string text)
        {
            if (_terminals.TryGetValue(id, out var process))
            {
                process.StandardInput.Write(text);
            }
        }

        public void ExecuteCommand(int id, string commandLine)
        {
            SendTextToTerminal(id, commandLine + Environment.NewLine);
        }

        public void Dispose()
        {
            foreach (var id in _terminals.Keys)
            {
                if (_terminals.TryRemove(id, out var process))
                {
                    ProcessManager.KillProcessTree(process.Id);
                    ProcessManager.UnregisterProcess(process.Id);
                    process.Dispose();
                }
            }

            OnToolWindows(nameof(Dispose), windows =>
            {
                foreach (var id in windows.Keys)
                {
                    if (windows.TryRemove(id, out var window))
                    {
                        ((IVsWindowFrame)window.Frame).CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
                    }
                }
            });
        }

        private void ReadOutput(int id, StreamReader reader)
        {
            _ = Task.Run(async () =>
            {
                var buffer = new char[4096];
                try
                {
                    int count;
                    while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        OutputReceived?.Invoke(id, new string(buffer, 0, count));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The stream closes under the read when the shell is ended.
                }
            });
        }

        private void OpenToolWindow(int id)
        {
            OnToolWindows(nameof(CreateTerminal), windows =>
            {
                var window = (TerminalToolWindow)PriteDorPackage.Instance.FindToolWindow(typeof(TerminalToolWindow), id, true);
                window.Attach(this, id);
                windows[id] = window;
                ((IVsWindowFrame)window.Frame).Show();
            });
        }

        /// <summary>
        /// Runs the action on the UI thread with the fusion server's terminal windows. Without the
        /// package (no Visual Studio) the shells still run and the windows are only skipped.
        /// </summary>
        private void OnToolWindows(string caller, Action<ConcurrentDictionary<int, TerminalToolWindow>> action)
        {
            if (PriteDorPackage.Instance == null)
            {
                Logger.Warn(typeof(TerminalService), $"{caller}: no package, terminal windows skipped");
                return;
            }
            try
            {
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (_toolWindows == null && caller == nameof(CreateTerminal))
                    {
                        _toolWindows = (SolutionFusionManager.GetFusionServer() as FusionServer)?.terminalToolWindows;
                    }
                    if (_toolWindows != null)
                    {
                        action(_toolWindows);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(TerminalService), $"{caller}: terminal window failed: {ex}");
            }
        }
    }
}

/*
 * Runs TerminalService against a real /bin/sh. The constructor sets that as COMSPEC before
 * resolving the service, and Dispose disposes the service and then puts the old COMSPEC value
 * back. Output arrives through the OutputReceived event and is appended under a lock to one shared
 * buffer. WaitForOutput polls that buffer every 20 ms for up to ten seconds and, with no match,
 * returns whatever the buffer holds at the end.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using PriteDor.Extension.MainThread.Terminal;
using PriteDor.Extension.Mef;
using Xunit;

namespace PriteDor.Tests.Terminal
{
    public class TerminalServiceTests : IDisposable
    {
        private readonly string _comspec = Environment.GetEnvironmentVariable("COMSPEC");
        private readonly StringBuilder _output = new StringBuilder();
        private readonly TerminalService _service;

        public TerminalServiceTests()
        {
            Environment.SetEnvironmentVariable("COMSPEC", "/bin/sh");
            _service = MefBootstrapper.Resolve<TerminalService>();
            _service.OutputReceived += OnOutput;
        }

        public void Dispose()
        {
            _service.OutputReceived -= OnOutput;
            _service.Dispose();
            Environment.SetEnvironmentVariable("COMSPEC", _comspec);
        }

        private void OnOutput(int id, string text)
        {
            lock (_output) _output.Append(text);
        }

        private string WaitForOutput(string expected)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                lock (_output)
                {
                    if (_output.ToString().Contains(expected))
                        return _output.ToString();
                }
                Thread.Sleep(20);
            }
            lock (_output) return _output.ToString();
        }

        [Fact]
        public void ExecuteCommandRunsLineInShellAndOutputComesBack()
        {
            int id = _service.CreateTerminal();

            // Each request resolves the service again and must find the same terminal.
            Assert.Equal(id, MefBootstrapper.Resolve<TerminalService>().GetLatestTerminalId());
            MefBootstrapper.Resolve<TerminalService>().ExecuteCommand(id, "echo hello-terminal");

            Assert.Contains("hello-terminal", WaitForOutput("hello-terminal"));
        }

        [Fact]
        public void SendTextToTerminalWritesTextWithoutEnter()
        {
            int id = _service.CreateTerminal();

            _service.SendTextToTerminal(id, "echo sent");
            // The earlier text was sent without Enter, so this command finishes the same shell
            // line, which then reads echo sent-text.
            _service.ExecuteCommand(id, "-text");

            Assert.Contains("sent-text", WaitForOutput("sent-text"));
        }

        [Fact]
        public void DisposeEndsTheShell()
        {
            int id = _service.CreateTerminal();
            // $$ expands to the shell's own process id, and the dot marks where the number ends.
            _service.ExecuteCommand(id, "echo pid=$$.");
            string output = WaitForOutput(".");
            // For output pid=1234. the substring after pid= is 1234. and splitting at the dot
            // leaves 1234.
            int pid = int.Parse(output.Substring(output.IndexOf("pid=") + 4).Split('.')[0]);

            _service.Dispose();

            // GetProcessById throws ArgumentException when no process has that id, so the shell
            // must already be gone after Dispose.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }
    }
}

using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;

namespace PriteDor.Extension.MainThread.Terminal
{
    /// <summary>
    /// One terminal: the shell's output above, a line to type into below; Enter runs the line in
    /// the shell.
    /// </summary>
    [Guid("9F4C2A71-8E3B-4D6A-B1C5-7E2D0F9A3B58")]
    public class TerminalToolWindow : ToolWindowPane
    {
        private readonly TextBox _output;
        private readonly TextBox _input;
        private TerminalService _service;
        private int _terminalId;

        public TerminalToolWindow() : base(null)
        {
            Caption = "Terminal";
            _output = new TextBox
            {
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            _input = new TextBox { FontFamily = new FontFamily("Consolas") };
            _input.KeyDown += OnInputKeyDown;

            var panel = new DockPanel();
            DockPanel.SetDock(_input, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(_input);
            panel.Children.Add(_output);
            Content = panel;
        }

        /// <summary>
        /// Binds the window to a terminal of the service: its output is shown here from now on.
        /// </summary>
        internal void Attach(TerminalService service, int terminalId)
        {
            _service = service;
            _terminalId = terminalId;
            Caption = $"Terminal {terminalId}";
            _service.OutputReceived += OnOutputReceived;
        }

        private void OnOutputReceived(int terminalId, string text)
        {
            if (terminalId != _terminalId)
                return;
            _output.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                _output.AppendText(text);
                _output.ScrollToEnd();
            }));
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _service == null)
                return;
            _service.ExecuteCommand(_terminalId, _input.Text);
            _input.Clear();
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _service != null)
            {
                _service.OutputReceived -= OnOutputReceived;
            }
            base.Dispose(disposing);
        }
    }
}

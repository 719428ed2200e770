using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace PriteDor.Extension.MainThread.Terminal
{
    // SKELETON: issue 6 fills this in.
    [Guid("9F4C2A71-8E3B-4D6A-B1C5-7E2D0F9A3B58")]
    public class TerminalToolWindow : ToolWindowPane
    {
        public TerminalToolWindow() : base(null)
        {
        }
    }
}

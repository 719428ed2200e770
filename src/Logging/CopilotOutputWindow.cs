using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.Logging
{
    /// <summary>
    /// Writes to the extension's own pane of Visual Studio's Output window, created on first use.
    /// </summary>
    [Export(typeof(ICopilotOutputWindow))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class CopilotOutputWindow : ICopilotOutputWindow
    {
        /// <summary>
        /// Fixed so that GetPane finds the pane that CreatePane made.
        /// </summary>
        private static readonly Guid PaneGuid = new Guid("3A7E2C0B-5B1D-4F0A-9C52-6D8E1F4B7A21");
        private IVsOutputWindowPane _pane;

        public async Task LogMessageAsync(string message, bool appendNewLine, string category, LogLevel level)
        {
            // The output window service is used on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (_pane == null)
            {
                // Without the service the message is dropped, and creation is tried again on the
                // next call.
                if (!(Package.GetGlobalService(typeof(SVsOutputWindow)) is IVsOutputWindow outputWindow))
                {
                    return;
                }
                var guid = PaneGuid;
                // 1 makes the pane visible at once; 0 keeps its text when the solution closes.
                outputWindow.CreatePane(ref guid, ExtensionGlobalInfoManager.Instance.GetToolWindowName(), 1, 0);
                outputWindow.GetPane(ref guid, out _pane);
            }
            // Example: level Error, category Logger gives "[Error] [Logger] ".
            var prefix = string.IsNullOrEmpty(category) ? $"[{level}] " : $"[{level}] [{category}] ";
            _pane?.OutputStringThreadSafe(prefix + message + (appendNewLine ? Environment.NewLine : string.Empty));
        }
    }
}

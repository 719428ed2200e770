/*
 * Starts the extension in three steps: it boots MEF, resolves the IMainThreadProxy exports, and
 * fetches the fusion server for the current context. The first fetch builds a FusionServer, which
 * starts the helper process. A failure in any step is logged with its stack trace and not
 * rethrown, so package loading goes on.
 */
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System;
using PriteDor.Extension.Utilities;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;
using PriteDor.Extension.Status;
using PriteDor.Extension.Logging;
using Microsoft.VisualStudio;
using PriteDor.Extension.Views.ToolWindow;
using PriteDor.Extension.Mef;
using Microsoft.VisualStudio.ComponentModelHost;
using PriteDor.Extension.MainThread;
using System.Runtime.CompilerServices;

namespace PriteDor.Extension.Fusion
{
    public static class ExtensionEntry
    {
        public static void InitEntry(AsyncPackage package)
        {
            try
            {
                MefBootstrapper.Initialize();
                // The resolved list is discarded.
                MefBootstrapper.ResolveMany<IMainThreadProxy>();
                SolutionFusionManager.GetFusionServer();
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtensionEntry), "Failed to initialize extension: " + ex.Message + " " + ex.StackTrace);   
            }
        }
    }
}

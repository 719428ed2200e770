/*
 * Checks that $setEntry on MainThreadStatusBar takes its text from the fifth of the thirteen
 * arguments, drops the leading icon and the space after it, and answers null.
 */
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.RPCProtocol;
using PriteDor.Extension.Utilities;
using Xunit;

namespace PriteDor.Tests.Start
{
    public class MainThreadStatusBarTests
    {
        [Fact]
        public void SetEntryShowsTheTextArgumentWithoutItsIcon()
        {
            // A fresh RPCController supplies the proxy by its service name.
            var statusBar = (MainThreadStatusBar)new RPCController().FindMainThreadProxyByName("MainThreadStatusBar");
            // VS Code's 13 $setEntry arguments, as RPCController.OnRPCReady builds the "ready" entry.
            var args = new JArray("pritedor-status", null, null, "Codebuddy", FusionTextUtils.ACTIVE_ICON + " Codebuddy已就绪",
                "Codebuddy扩展插件", false, null, null, null, true, 0, null);
            // response starts as a non-null string, so the null check shows that the callback
            // replaced it.
            JToken response = "none";

            statusBar.HandleRequest("$setEntry", args, r => response = r);

            Assert.Equal("Codebuddy已就绪", statusBar.Text);
            Assert.Null(response);
        }
    }
}

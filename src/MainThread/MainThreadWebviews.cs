using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Views.WebView;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// The host's side of its webview, with VS Code's names: "$setHtml(handle, html)" and
    /// "$postMessage(handle, message)" reach the WebviewBrowser on the UI thread.
    /// </summary>
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadWebviews : MainThreadProxy, IMainThreadProxy
    {
        private const string SET_HTML = "$setHtml";
        private const string POST_MESSAGE = "$postMessage";

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case SET_HTML:
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        WebviewBrowserManager.GetWebviewBrowser().SetHtml(args[0].ToString(), args[1].ToString());
                    });
                    sendResponseCallback(null);
                    break;
                case POST_MESSAGE:
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        WebviewBrowserManager.GetWebviewBrowser().PostMessage(args[1].ToString());
                    });
                    sendResponseCallback(true);
                    break;
                default:
                    break;
            }
        }
    }
}

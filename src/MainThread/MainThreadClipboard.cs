/*
 * Serves clipboard requests that are routed by method name, and answers each one through the
 * callback. "$readText" replies with the clipboard text, or with null when the clipboard holds no
 * text or reading throws. "$writeText" puts the string form of the first argument on the clipboard
 * and replies null whether or not the write worked.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using EnvDTE;
using Microsoft.VisualStudio.Text;
using System.Windows.Forms;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadClipboard : MainThreadProxy, IMainThreadProxy
    {
        public void HandleRequest(string method, JArray args, System.Action<JToken> sendResponseCallback)
        {
            // A method name that matches neither case gets no reply at all, so the caller's
            // callback is never invoked.
            switch (method)
            {
                case "$readText":
                    this.HandleReadText(sendResponseCallback);
                    break;

                case "$writeText":
                    this.HandleWriteText(args, sendResponseCallback);
                    break;
            }
        }
        private void HandleReadText(System.Action<JToken> sendResponseCallback)
        {
            try
            {
                // A clipboard that holds only non-text data, such as an image, is reported as
                // null, the same as a failed read.
                if (Clipboard.ContainsText())
                {
                    var text = Clipboard.GetText();
                    sendResponseCallback(text);
                }
                else
                {
                    sendResponseCallback(null);
                }
            }
            catch (Exception)
            {
                sendResponseCallback(null);
            }
        }

        private void HandleWriteText(JArray args, System.Action<JToken> sendResponseCallback)
        {
            // A missing or empty argument list still gets a reply, so the caller is never left
            // waiting.
            if (args == null || args.Count == 0)
            {
                sendResponseCallback(null);
                return;
            }

            try
            {
                // A null first argument becomes an empty string instead of being passed to SetText
                // as null.
                string textToWrite = args[0]?.ToString() ?? "";
                Clipboard.SetText(textToWrite);
            }
            catch (Exception)
            {
            }
            // Write errors are swallowed, so the reply is null in every case and does not show
            // whether the clipboard changed.
            sendResponseCallback(null);
        }
    }
}

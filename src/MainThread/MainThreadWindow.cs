/*
 * Opens a URI on the host's request. "$openUri" takes either a ready string in the second argument
 * or a serialized ChatUri in the first, and builds the address from it. It passes the address to
 * CommonUtilities.OpenUrl and answers true, or answers false when no address results.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using PriteDor.Extension.UI;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadWindow : MainThreadProxy, IMainThreadProxy
    {
        private const string OPEN_URI = "$openUri";

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case OPEN_URI:
                    OpenUrl(args, sendResponseCallback);
                    break;
                default:
                    break;
            }
        }

        private void OpenUrl(JArray args, Action<JToken> sendResponseCallback)
        {
            if (args == null || args.Count == 0)
            {
                sendResponseCallback(false);
                return;
            }

            string uri = "";
            // A non-empty second argument wins, and the first is then not parsed.
            if (args.Count > 1 && !string.IsNullOrEmpty(args[1].ToString()))
            {
                uri = args[1].ToString();
            }
            else
            {
                // A first argument that is not a JSON object makes JObject.Parse throw. Nothing
                // here catches it, so no reply is sent.
                var chatUri = JObject.Parse(args[0].ToString()).ToObject<ChatUri>();
                if (chatUri != null)
                {
                    uri = chatUri.Scheme + "://" + chatUri.Authority + chatUri.Path + "?" + chatUri.Query;
                }
                else
                {
                    uri = "";
                }
            }
            if (string.IsNullOrEmpty(uri))
            {
                sendResponseCallback(false);
                return;
            }

            CommonUtilities.OpenUrl(uri);
            sendResponseCallback(true);
        }
    }
}

/*
 * Exposes the persisted key/value store to callers. $setExtensionState writes a key and
 * $getExtensionStateRaw reads one back, both through MainThreadStoragePersistState.Instance, so
 * requests must arrive on the UI thread. Any other method name gets no reply at all.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadStorageService : MainThreadProxy, IMainThreadProxy
    {
        private const string SET_EXTENSION_STATE = "$setExtensionState";
        private const string GET_EXTENSION_STATE_RAW = "$getExtensionStateRaw";


        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            if (method == SET_EXTENSION_STATE)
            {
                SetExtensionState(args, sendResponseCallback);
            }
            else if (method == GET_EXTENSION_STATE_RAW)
            {
                GetExtensionStateRaw(args, sendResponseCallback);
            }
        }

        private void SetExtensionState(JArray args, Action<JToken> sendResponseCallback)
        {
            // The third argument is required but not read.
            if (args.Count < 3)
            {
                sendResponseCallback(null);
                return;
            }
            // ToString keeps a string token's text without quotes, while objects and arrays are
            // stored as their JSON text.
            var key = args[0].ToString();
            var value = args[1].ToString();

            MainThreadStoragePersistState.Instance.Set(key, value);
            sendResponseCallback(null);
        }

        private void GetExtensionStateRaw(JArray args, Action<JToken> sendResponseCallback)
        {
            if (args.Count < 2)
            {
                sendResponseCallback(null);
                return;
            }

            var key = args[0].ToString();
            // Throws if the second argument cannot convert to bool; nothing in this method catches
            // it.
            var isLocalStore = args[1].ToObject<bool>();

            // A missing key replies with null.
            var value = MainThreadStoragePersistState.Instance.Get(key);
            sendResponseCallback(value);
        }
    }
}

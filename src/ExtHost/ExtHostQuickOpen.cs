/*
 * Forwards quick-open session events to the extension host over RPC, each as a JArray that starts
 * with the session id. Accept and selection-change events are sent without a callback. Value
 * changes, hides and active-item changes pass a completion callback for the host's reply. Handle
 * lists are appended as one nested array only when not null, so a null list sends just the session
 * id.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public static class ExtHostQuickOpen
    {
        public static void OnDidAccept(int sessionId)
        {
            JArray param = new JArray();
            param.Add(sessionId);
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostQuickOpen), "$onDidAccept", param);
        }

        public static void OnDidChangeSelection(int sessionId, List<int> handles)
        {
            JArray param = new JArray();
            param.Add(sessionId);
            // A null list adds nothing, while an empty list still adds an empty nested array.
            if (handles != null)
            {
                // Casting to object[] binds the params constructor, so each handle becomes its own
                // element; handles [3, 7] give [sessionId, [3, 7]].
                JArray array = new JArray(handles.Cast<object>().ToArray());
                param.Add(array);
            }
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostQuickOpen), "$onDidChangeSelection", param);
        }

        public static void OnDidChangeValue(int sessionId, String value, Action<JObject> complete)
        {
            JArray param = new JArray(sessionId, value);
            // complete runs when the host answers.
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostQuickOpen), "$onDidChangeValue", param, complete);
        }

        public static void OnDidHide(int sessionId, Action<JObject> complete)
        {
            JArray param = new JArray();
            param.Add(sessionId);
            // complete runs when the host answers.
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostQuickOpen), "$onDidHide", param, complete);
        }

        public static void OnDidChangeActive(int sessionId, List<int> handles, Action<JObject> complete)
        {
            JArray param = new JArray();
            param.Add(sessionId);

            // Same handle packing as OnDidChangeSelection: null adds nothing and an empty list
            // adds [].
            if (handles != null)
            {
                JArray array = new JArray(handles.Cast<object>().ToArray());
                param.Add(array);
            }
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostQuickOpen), "$onDidChangeActive", param, complete);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Tests
{
    /// <summary>
    /// Stands in for the connection to the extension host while it lives: it is the controller that
    /// RPCControllerHelper hands out, and records each request sent as "Service.$name" with its args.
    /// </summary>
    internal sealed class RecordingHost : IRPCController
    {
        private static readonly PropertyInfo Slot = typeof(RPCControllerHelper).GetProperty("RpcController", BindingFlags.NonPublic | BindingFlags.Static);

        public List<(string name, JArray args)> Sent { get; } = new List<(string name, JArray args)>();

        public RecordingHost()
        {
            Slot.SetValue(null, this);
        }

        public void SendRequest(string remoteService, string name, JArray args, Action<JObject> callback = null)
        {
            Sent.Add((remoteService + "." + name, args));
        }

        public void Init(IRPCProtocol rpcProtocol) => throw new NotSupportedException();
        public void HandleRequest(RPCProtocolReq req) => throw new NotSupportedException();
        public void HandleResponse(RPCProtocolRsp rsp) => throw new NotSupportedException();
        public void SendResponse(int rpcId, int callId, JToken result) => throw new NotSupportedException();
        public IMainThreadProxy FindMainThreadProxyByName(string name) => throw new NotSupportedException();

        public void Dispose()
        {
            Slot.SetValue(null, null);
        }
    }
}

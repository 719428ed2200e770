using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.RPCProtocol;
using Xunit;

namespace PriteDor.Tests.MainThread
{
    public class SecretStorageTests
    {
        private class RecordingController : IRPCController
        {
            public readonly List<string> Sent = new List<string>();
            public void SendRequest(string remoteService, string name, JArray args, Action<JObject> callback = null)
                => Sent.Add(remoteService + " " + name + " " + args[0]);
            public void Init(IRPCProtocol rpcProtocol) { }
            public void HandleRequest(RPCProtocolReq req) { }
            public void HandleResponse(RPCProtocolRsp rsp) { }
            public void SendResponse(int rpcId, int callId, JToken result) { }
            public IMainThreadProxy FindMainThreadProxyByName(string name) => null;
            public void Dispose() { }
        }

        [Fact]
        public void DeletingASecretTellsTheHost()
        {
            var controller = new RecordingController();
            var slot = typeof(RPCControllerHelper).GetProperty("RpcController", BindingFlags.NonPublic | BindingFlags.Static);
            slot.SetValue(null, controller);
            try
            {
                SecretStorage.Instance.Set("test-secret", "v");
                SecretStorage.Instance.Remove("test-secret");

                var sent = "ExtHostSecretState $onDidChangePassword test-secret";
                Assert.Equal(new[] { sent, sent }, controller.Sent);
                Assert.Null(SecretStorage.Instance.Get("test-secret"));
            }
            finally
            {
                slot.SetValue(null, null);
            }
        }
    }
}

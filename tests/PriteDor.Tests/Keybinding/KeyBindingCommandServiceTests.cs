using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Keybinding;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;
using Xunit;

namespace PriteDor.Tests.Keybinding
{
    public class KeyBindingCommandServiceTests : IDisposable
    {
        /// <summary>
        /// Stands in for the host connection and records the commands sent to it.
        /// </summary>
        private sealed class RecordingController : IRPCController
        {
            public readonly List<string> Sent = new List<string>();
            public void SendRequest(string remoteService, string name, JArray args, Action<JObject> callback = null) => Sent.Add($"{remoteService}.{name} {args[0]}");
            public void Init(IRPCProtocol rpcProtocol) { }
            public void HandleRequest(RPCProtocolReq req) { }
            public void HandleResponse(RPCProtocolRsp rsp) { }
            public void SendResponse(int rpcId, int callId, JToken result) { }
            public IMainThreadProxy FindMainThreadProxyByName(string name) => null;
            public void Dispose() { }
        }

        private static readonly PropertyInfo ControllerProperty = typeof(RPCControllerHelper).GetProperty("RpcController", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly RecordingController _host = new RecordingController();
        private readonly KeyBindingCommandService _service = MefBootstrapper.Resolve<KeyBindingCommandService>();

        public KeyBindingCommandServiceTests()
        {
            ControllerProperty.SetValue(null, _host);
            MefBootstrapper.Resolve<IContextHelper>().SetContext(new JArray("keys.mode", "on"));
            _service.UpdateKeyBindings(new List<KeyBindingRule>
            {
                new KeyBindingRule { Key = "ctrl+shift+a", Command = "cmd.off", When = JObject.Parse("{type:4,key:'keys.mode',value:'off'}") },
                new KeyBindingRule { Key = "ctrl+shift+a", Command = "cmd.on", When = JObject.Parse("{type:4,key:'keys.mode',value:'on'}") },
                new KeyBindingRule { Key = "ctrl+\\", Command = "cmd.backslash" },
            });
        }

        public void Dispose() => ControllerProperty.SetValue(null, null);

        [Theory]
        [InlineData("ctrl+shift+a", "ExtHostCommands.$executeContributedCommand cmd.on")]
        [InlineData("ctrl+\\", "ExtHostCommands.$executeContributedCommand cmd.backslash")]
        [InlineData("shift+ctrl+a", null)]
        [InlineData("ctrl+b", null)]
        public void KeyStringRunsTheBindingWhoseWhenRuleHolds(string keyString, string sent)
        {
            var handled = _service.HandleKeyString(keyString);

            Assert.Equal(sent != null, handled);
            Assert.Equal(sent == null ? new string[0] : new[] { sent }, _host.Sent);
        }
    }
}

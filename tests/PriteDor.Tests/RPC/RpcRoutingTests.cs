/*
 * Checks that the RPC protocol routes a request to a proxy by its rpcId, using the id map that
 * $onRPCReady builds. Request wraps a name and args in an RPCProtocolReq with callId 1. Service
 * builds the nid and sid pair that this test passes to $onRPCReady for each service.
 */
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;
using Xunit;

namespace PriteDor.Tests.RPC
{
    public class RpcRoutingTests
    {
        private static JObject Request(int rpcId, string name, JArray args) =>
            JObject.FromObject(new RPCProtocolReq { rpcId = rpcId, callId = 1, type = RPCProtocolType.Request, name = name, args = args });

        private static JObject Service(int nid, string sid) => new JObject { ["nid"] = nid, ["sid"] = sid };

        [Fact]
        public void RequestReachesTheProxyItsRpcIdMapsToAfterOnRpcReady()
        {
            var protocol = MefBootstrapper.Resolve<IRPCProtocol>();
            var context = MefBootstrapper.Resolve<IContextHelper>();

            // Past the map, the rest of $onRPCReady needs Visual Studio; the protocol swallows that.
            protocol.HandleMessage(Request(0, "$onRPCReady", new JArray(
                new JObject { ["a"] = Service(5, "MainThreadContext"), ["b"] = Service(6, "MainThreadLifeCycle") },
                new JObject { ["c"] = Service(1, "ExtHostCommands") })));

            // Id 9 was never mapped, so its request reaches no proxy and its key stays out of the
            // context. Id 5 maps to MainThreadContext, which sets routing.key.
            protocol.HandleMessage(Request(9, "$setContext", new JArray("routing.unmapped", "x")));
            protocol.HandleMessage(Request(5, "$setContext", new JArray("routing.key", "on")));

            Assert.False(context.Context.ContainsKey("routing.unmapped"));
            Assert.Equal("on", context.Context["routing.key"]);
        }
    }
}

/*
 * Checks FusionJson, which parses one JSON-RPC line and decodes its base64 payload back into
 * request fields. One test round-trips an RPCProtocolReq through EncodeToBase64String and
 * GetDecodePayload. The other checks that text that is not JSON, or a payload that is not base64,
 * gives null and does not throw.
 */
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.RPCProtocol;
using Xunit;

namespace PriteDor.Tests.Fusion
{
    public class FusionJsonTests
    {
        [Fact]
        public void FrameRoundTripsThroughBase64Payload()
        {
            // args holds a string and an integer, so the round trip covers mixed JSON value types.
            var request = new RPCProtocolReq { rpcId = 3, callId = 7, type = RPCProtocolType.Request, name = "$ping", args = new JArray("a", 1) };
            var line = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "rpc-protocol",
                ["id"] = "genie",
                ["payload"] = FusionJson.EncodeToBase64String(request)
            }.ToString(Newtonsoft.Json.Formatting.None);

            var json = new FusionJson(line);
            var payload = json.GetDecodePayload();

            Assert.Equal("rpc-protocol", json.method);
            Assert.Equal(3, (int)payload["rpcId"]);
            Assert.Equal(7, (int)payload["callId"]);
            Assert.Equal("$ping", (string)payload["name"]);
            Assert.Equal(new JArray("a", 1), payload["args"]);
        }

        [Fact]
        public void InvalidLineOrPayloadGivesNull()
        {
            Assert.Null(new FusionJson("not json").method);
            // This line parses as JSON, so the null comes from decoding the payload.
            Assert.Null(new FusionJson("{\"method\":\"rpc-protocol\",\"payload\":\"%%%\"}").GetDecodePayload());
        }
    }
}

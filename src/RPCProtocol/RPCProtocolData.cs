/*
 * JSON shapes of protocol messages. A request and a response share the same ids and type, and
 * differ only in their payload: name and args, or result.
 */
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.RPCProtocol
{

    public class RPCProtocolData
    {
        public int rpcId { get; set; }
        public int callId { get; set; }
        public RPCProtocolType type { get; set; }
    }

    public class RPCProtocolReq : RPCProtocolData
    {
        public string name { get; set; }
        public JArray args { get; set; }
    }

    public class RPCProtocolRsp : RPCProtocolData
    {
        public JToken result { get; set; }
    }

}

using System;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;

namespace PriteDor.Extension.RPCProtocol
{
    public interface IRPCController : IDisposable
    {
        void Init( IRPCProtocol rpcProtocol );

        void HandleRequest( RPCProtocolReq req );

        void HandleResponse( RPCProtocolRsp rsp );

        void SendRequest( string remoteService, string name, JArray args, Action<JObject> callback = null );

        void SendResponse( int rpcId, int callId, JToken result );

        IMainThreadProxy FindMainThreadProxyByName( string name );
    }
}

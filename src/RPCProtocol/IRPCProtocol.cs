using System;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Fusion;

namespace PriteDor.Extension.RPCProtocol
{
    public interface IRPCProtocol : IDisposable
    {
        IRPCController RPCController { get; set; }

        string method { get; }

        void InitEntry( IFusionServer server );

        void HandleMessage( JObject message );
    }
}

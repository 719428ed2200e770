/*
 * Receives JSON messages from the fusion server, parses each into a typed request or response, and
 * hands it to the controller. The constructor registers itself with the controller through Init,
 * so the controller can stamp outgoing messages with this protocol's method name.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.Logging;
using PriteDor.Extension.MainThread;

namespace PriteDor.Extension.RPCProtocol
{
    [ Export( typeof( IRPCProtocol ) ) ]
    public class RPCProtocol : IRPCProtocol, IDisposable
    {
        IFusionServer server;

        public IRPCController RPCController { get; set; }
        /// <summary>
        /// The controller passes this name along with every message it sends.
        /// </summary>
        public string method { get; } = "rpc-protocol";

        [ ImportingConstructor ]
        public RPCProtocol( IRPCController mainThreadRPCController )
        {
            this.RPCController = mainThreadRPCController;
            // Has to run before the controller sends anything, since sends read method from this
            // instance.
            this.RPCController.Init( this );
        }

        public void InitEntry( IFusionServer server )
        {
            this.server = server;
        }

        /// <summary>
        /// The type field is read first to choose the concrete shape. A request that is malformed
        /// or whose handler throws is logged and answered with a null result; other failures are
        /// swallowed.
        /// </summary>
        public void HandleMessage( JObject message )
        {
            try
            {
                // This first pass reads only the fields shared by all messages. A type matching
                // neither case falls through the switch, and nothing is done.
                var rpcProtocolMessage = message.ToObject<RPCProtocolData>();

                switch ( rpcProtocolMessage.type )
                {
                    case RPCProtocolType.Request:
                        try
                        {
                            var req = message.ToObject<RPCProtocolReq>();
                            HandleRequest( req );
                        }
                        catch ( Exception e )
                        {
                            // Answered with a null result, so the remote caller does not wait forever
                            Logger.Error( typeof( RPCProtocol ), $"Failed to handle request {message[ "name" ]}: {e}" );
                            // Uses the ids from the first parse, which succeeded even though the
                            // full request could not be handled.
                            this.RPCController.SendResponse( rpcProtocolMessage.rpcId, rpcProtocolMessage.callId, null );
                        }
                        break;
                    case RPCProtocolType.Response:
                        try
                        {
                            var rsp = message.ToObject<RPCProtocolRsp>();
                            HandleResponse( rsp );
                        }
                        catch ( Exception )
                        {
                            // ignored
                        }
                        break;
                }
            }
            catch ( Exception )
            {
                // ignored
            }
        }

        public void Dispose()
        {
            // Disposing the protocol also disposes the controller it holds.
            this.RPCController.Dispose();
        }

        private void HandleRequest( RPCProtocolReq req )
        {
            this.RPCController.HandleRequest( req );
        }

        private void HandleResponse( RPCProtocolRsp rsp )
        {
            this.RPCController.HandleResponse( rsp );
        }

    }
}

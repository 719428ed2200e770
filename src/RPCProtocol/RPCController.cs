/*
 * Routes remote procedure calls between a remote peer and the local main-thread proxies. Incoming
 * requests come in through HandleRequest. The "$onRPCReady" handshake fills the two service maps.
 * Every other request is looked up by rpcId and forwarded to the matching proxy, together with a
 * callback that replies using the same rpcId and callId. Outgoing calls go through SendRequest,
 * which turns a remote service name into its id and can park a callback under a fresh call id.
 * HandleResponse later removes that callback and runs it. Until the handshake has run, incoming
 * requests get no reply and SendRequest sends nothing. Init must be called before any send,
 * because sends read the protocol's method name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Mef;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.ExtHost.EditorTabs;

namespace PriteDor.Extension.RPCProtocol
{
    [ PartCreationPolicy( CreationPolicy.Shared ) ]
    [ Export( typeof( IRPCController ) ) ]
    public class RPCController : IRPCController
    {
        /// <summary>
        /// Keyed by each proxy's GetClassName. If two proxies return the same name, ToDictionary
        /// throws in the constructor.
        /// </summary>
        private Dictionary<string, IMainThreadProxy> _mainThreadProxysCache;
        private Task _backgroundWorker;

        private IEnumerable<IMainThreadProxy> MainThreadProxys { get; set; }
        private IRPCProtocol RPCProtocol { get; set; }


        /// <summary>
        /// Maps a numeric service id to a local proxy name. It is filled only by ConfigRPCMap.
        /// </summary>
        private Dictionary<int, string> localRpcServices = new Dictionary<int, string>();
        /// <summary>
        /// Maps a remote service name to its numeric id, the reverse direction of localRpcServices.
        /// It is filled only by ConfigRPCMap.
        /// </summary>
        private Dictionary<string, int> remoteRpcServices = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by call id as a string. An entry stays until a response with that callId arrives,
        /// so calls that are never answered keep their callback.
        /// </summary>
        private ConcurrentDictionary<string, Action<JObject>> pendingReqMap = new ConcurrentDictionary<string, Action<JObject>>();
        /// <summary>
        /// Starts at 0. GenerateReqId hands out the value before the increment, so the first call
        /// id is 0.
        /// </summary>
        private int reqId;

        public RPCController()
        {
            MainThreadProxys = MefBootstrapper.ResolveMany<IMainThreadProxy>();
            InitMainThreadProxysCache();
        }

        public void Init( IRPCProtocol rpcProtocol )
        {
            this.RPCProtocol = rpcProtocol;
        }

        public void HandleRequest( RPCProtocolReq req )
        {
            // The closure captures this request's rpcId and callId, so whatever the proxy passes
            // back is sent as the matching response.
            Action<JToken> sendResponseCallback = response =>
            {
                SendResponse( req.rpcId, req.callId, response );
            };
            if ( req.name == "$onRPCReady" )
            {
                OnRPCReady( req, sendResponseCallback );
            }
            else
            {
                HandleRequestLocalService( req, sendResponseCallback );
            }
        }

        public void Dispose()
        {
        }

        public void HandleResponse( RPCProtocolRsp rsp )
        {
            // Converted to a string because pendingReqMap uses string keys, the same form
            // SendRequest stores.
            var callId = rsp.callId.ToString();
            // TryRemove makes each callback run at most once. A response with an unknown or
            // repeated callId is dropped.
            if ( pendingReqMap.TryRemove( callId, out var callback ) )
            {
                JObject result = null;

                if ( rsp.result != null )
                {
                    try
                    {
                        // A result that is not a JSON object, such as an array or a plain value,
                        // makes FromObject throw. The callback then receives null, the same as for
                        // a missing result.
                        result = JObject.FromObject( rsp.result );
                    }
                    catch ( Exception e )
                    {
                        Console.WriteLine( $"Failed to convert result to JObject: {e.Message}" );
                    }
                }

                callback.Invoke( result );
            }
        }

        private void HandleRequestLocalService( RPCProtocolReq req, Action<JToken> sendResponseCallback )
        {
            // An unknown rpcId or a missing proxy drops the request without any reply.
            if ( localRpcServices.TryGetValue( req.rpcId, out var localRpcServiceStr ) )
            {
                var proxyObj = FindMainThreadProxyByName( localRpcServiceStr );
                if ( proxyObj != null )
                {
                    proxyObj.HandleRequest( req.name, req.args, sendResponseCallback );
                }
            }
        }



        /// <summary>
        /// If the lifecycle proxy is absent, the maps stay empty and no reply is sent, but the
        /// fusion server Init at the end still runs.
        /// </summary>
        private void OnRPCReady( RPCProtocolReq req, Action<JToken> sendResponseCallback )
        {
            var mainThreadLifeCycle = FindMainThreadProxyByName( "MainThreadLifeCycle" );

            if ( mainThreadLifeCycle != null )
            {
                // The maps are filled before the lifecycle proxy sees the request, so anything it
                // sends can already resolve service names.
                ConfigRPCMap( req.args );
                mainThreadLifeCycle.HandleRequest( req.name, req.args, sendResponseCallback );

                // Run blocks the calling thread until the editor-tab setup has finished on the
                // main thread.
                ThreadHelper.JoinableTaskFactory.Run( async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    ExtHostEditorTabs.Instance.InitializeEditorTabs();
                } );

                ThreadHelper.JoinableTaskFactory.Run( async () =>
                {
                    // A positional argument list for the status bar's "$setEntry". Its meaning
                    // comes from the order the proxy expects, so the order must be kept. The
                    // proxy's reply is ignored.
                    var parameters = new JArray();
                    parameters.Add("pritedor-status");
                    parameters.Add(null);
                    parameters.Add(null);
                    parameters.Add("Codebuddy");
                    parameters.Add(FusionTextUtils.ACTIVE_ICON + " Codebuddy已就绪");
                    parameters.Add("Codebuddy扩展插件");
                    parameters.Add(false);
                    parameters.Add(null);
                    parameters.Add(null);
                    parameters.Add(null);
                    parameters.Add(true);
                    parameters.Add(0);
                    parameters.Add(null);
                    var proxyObj = FindMainThreadProxyByName("MainThreadStatusBar");
                    proxyObj?.HandleRequest("$setEntry", parameters, result => { });
                } );

                // Acknowledges the handshake with a null result after both setup steps have
                // finished.
                sendResponseCallback(null);
            }

            // init FusionTextServer
            SolutionFusionManager.GetFusionServer().Init();
        }


        public void SendRequest( string remoteService, string name, JArray args, Action<JObject> callback = null )
        {
            // An unknown service name returns without sending, and the callback is never invoked.
            if ( !remoteRpcServices.TryGetValue( remoteService, out var rpcId ) )
            {
                return;
            }
            var reqId = GenerateReqId();
            var rpcRequest = new RPCProtocolReq
            {
                name = name,
                rpcId = rpcId,
                callId = reqId,
                args = args,
                type = RPCProtocolType.Request
            };

            // The pending entry is stored before sending, so a response that arrives at once finds
            // its callback.
            if ( callback != null )
            {
                pendingReqMap[ reqId.ToString() ] = callback;
            }

            SolutionFusionManager.GetFusionServer().SendMessage( RPCProtocol.method, rpcRequest, "genie" );
        }

        public void SendResponse( int rpcId, int callId, JToken result )
        {
            // A null result becomes an explicit JSON null, so the response always carries a result
            // value.
            JToken serializedResult = result ?? JValue.CreateNull();

            var rpcResponse = new RPCProtocolRsp
            {
                rpcId = rpcId,
                callId = callId,
                result = serializedResult,
                type = RPCProtocolType.Response
            };
            SolutionFusionManager.GetFusionServer().SendMessage( RPCProtocol.method, rpcResponse, "genie" );
        }

        private void ConfigRPCMap( JArray args )
        {
            // args must hold the local map at index 0 and the remote map at index 1. A shorter
            // array throws here, and HandleMessage then answers with null.
            var localRPCMap = args[ 0 ].ToObject<JObject>();
            var remoteRPCMap = args[ 1 ].ToObject<JObject>();

            foreach ( var value in localRPCMap.Values() )
            {
                if ( value is JObject obj )
                {
                    var nidToken = obj[ "nid" ];
                    var sidToken = obj[ "sid" ];
                    // An entry counts only if nid parses as an int and sid is non-empty. For
                    // example, {"x":{"nid":3,"sid":"S"}} sets localRpcServices[3] = "S". Later
                    // duplicates overwrite earlier ones.
                    if ( nidToken != null && sidToken != null && int.TryParse( nidToken.ToString(), out var rpcId ) && !string.IsNullOrEmpty( sidToken.ToString() ) )
                    {
                        localRpcServices[ rpcId ] = sidToken.ToString();
                    }
                }
            }

            foreach ( var value in remoteRPCMap.Values() )
            {
                if ( value is JObject obj )
                {
                    var sidToken = obj[ "sid" ];
                    var nidToken = obj[ "nid" ];

                    if ( nidToken != null && sidToken != null && int.TryParse( nidToken.ToString(), out var rpcId ) && !string.IsNullOrEmpty( sidToken.ToString() ) )
                    {
                        // The same rules as above, but stored from name to id, so
                        // {"nid":5,"sid":"R"} gives remoteRpcServices["R"] = 5.
                        remoteRpcServices[ sidToken.ToString() ] = rpcId;
                    }
                }
            }
        }

        private int GenerateReqId()
        {
            // Interlocked gives concurrent callers distinct ids. Subtracting 1 returns the value
            // before the increment, giving 0, 1, 2, and so on.
            return Interlocked.Increment( ref reqId ) - 1;
        }

        private void InitMainThreadProxysCache()
        {
            // Stays null when no proxies were resolved.
            _mainThreadProxysCache = MainThreadProxys?.ToDictionary( s => s.GetClassName(), s => s );
        }

        public IMainThreadProxy FindMainThreadProxyByName( string name )
        {
            // Tries to build the cache again on each lookup while it is still null.
            if ( _mainThreadProxysCache == null )
            {
                InitMainThreadProxysCache();
            }

            if ( _mainThreadProxysCache != null && _mainThreadProxysCache.TryGetValue( name, out var proxy ) )
            {
                return proxy;
            }

            return null;
        }

    }

    /// <summary>
    /// Caches the first non-null controller it gets from the fusion server. Until then, every call
    /// asks again and may return null.
    /// </summary>
    public static class RPCControllerHelper
    {
        private static IRPCController RpcController { get; set; }

        public static IRPCController GetRPCController()
        {
            if ( RpcController == null )
            {
                RpcController = SolutionFusionManager.GetFusionServer()?.RpcProtocol.RPCController;
            }

            return RpcController;
        }

    }
}

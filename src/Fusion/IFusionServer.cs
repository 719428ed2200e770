/*
 * Declares a disposable server that holds an RPC protocol and the tool window, is set up through
 * Init, sends messages by method and id, and updates the focused editor and document.
 */
using System;
using PriteDor.Extension.RPCProtocol;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor.Extension.Fusion
{
    public interface IFusionServer : IDisposable
    {
        IRPCProtocol RpcProtocol { get; set; }

        PriteDorToolWindow ToolWindow { get; set; }

        void Init();

        void SendMessage( string method, object message, string id );

        void UpdateFocusEditorAndDocument( EnvDTE80.DTE2 dte, EnvDTE.Window window, string filePath );
    }
}

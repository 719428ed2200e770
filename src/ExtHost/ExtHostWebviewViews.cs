/*
 * Forwards webview events to the extension host over RPC. PostMessage passes a message for the
 * webview with the given handle as the two-element array [handle, message]. OnCreateWebview
 * reports a newly created view by its view type after registering a context entry for that view.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public static class ExtHostWebviews
    {

        public static void PostMessage(string handle, string message)
        {

            var jsonArray = new JArray()
            {
                handle,
                message
            };
            // 发送RPC请求
            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostWebviews",              // targetClass
                "$onMessage",                   // targetMethod
                jsonArray                       // args
            );
        }

    }

    public static class ExtHostWebviewViews
    {
        public static void OnCreateWebview(string viewType)
        {
            JArray jsonArray = new JArray(viewType);


            // 解决 invisible autocompletion tip 面板无法接收 事件问题
            // 添加上下文变量，只有该视图出现的时候生效
            var contextHelper = MefBootstrapper.Resolve<IContextHelper>();
            // The context entry ["view", viewType] is set before the request is sent, so it is
            // already in place when the creation reaches the host.
            var expr = new JArray() { "view", viewType };
            contextHelper.SetContext(expr);
            // 发送RPC请求
            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostWebviewViews",              // targetClass
                "$onCreateWebview",                 // targetMethod
                jsonArray                           // args
            );
        }

    }
}

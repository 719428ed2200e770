/*
 * Handles the "$setContext" request by passing its arguments to the resolved context helper and
 * answering whether the value was stored.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// 上下文设置服务
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    internal class MainThreadContext : MainThreadProxy, IMainThreadProxy
    {
        private const string SET_CONTEXT = "$setContext";
        
        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            // Other methods are ignored and get no response.
            if (method == SET_CONTEXT)
            {
                SetContext(args, sendResponseCallback);
            }
        }

        private void SetContext(JArray args, Action<JToken> sendResponseCallback)
        {
            // Key and value sit at indices 0 and 1, so fewer than two arguments are rejected
            // before the helper indexes them.
            if (args == null || args.Count < 2)
            {
                // 状态非法
                sendResponseCallback(false);
                return;
            }

            try
            {
                var contextHelper = MefBootstrapper.Resolve<IContextHelper>();
                contextHelper?.SetContext(args);
                sendResponseCallback(true);
            }
            catch (Exception e)
            {
                // The helper throws when the key is null, and that case is answered with false.
                sendResponseCallback(false);
            }
        }
    }
}

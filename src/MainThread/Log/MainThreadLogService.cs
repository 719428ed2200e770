/*
 * Receives log requests from the extension host and writes them to the Copilot output window at a
 * level taken from a numeric type. Each request is acknowledged with a null response before its
 * arguments are checked. A malformed request therefore still gets a reply, and its problem is
 * reported only in the output window.
 */
using System;
using System.ComponentModel.Composition;
using PriteDor.Extension.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.MainThread.Log
{
    /// <summary>
    /// MainThreadLogService - 对应TypeScript版本的MainThreadLogService
    /// 处理日志相关的操作
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    class MainThreadLogService : MainThreadProxy, IMainThreadProxy
    {
        [Import] private ICopilotOutputWindow outputWindow { get; set; }

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            // Requests with any other method name get no response.
            if (method == "$log")
            {
                Log(args, sendResponseCallback);
            }
        }

        private void Log(JArray args, Action<JToken> sendResponseCallback)
        {
            try
            {   
                // 只要收到就直接返回结果
                sendResponseCallback(null);
                if (args == null || args.Count < 2)
                {
                    outputWindow.LogMessageAsync("Invalid log request. Expected at least 2 arguments.",
                       true, "", LogLevel.Error); 
                    return; 
                }
            
                // args[0] must parse as an integer, such as "1". A JSON number also works, because
                // its ToString gives its digits.
                if(!int.TryParse(args[0].ToString(), out int logType))
                {
                    outputWindow.LogMessageAsync("log type parse failed", true, "", LogLevel.Error);
                    return;
                }
                string message = args[1].ToString();

                if (string.IsNullOrEmpty(message))
                    return;   
            
                Log(logType, message);
            }
            catch (Exception ex)
            {
                throw ex; 
            }
        }

        /// <summary>
        /// Maps 0 to Info, 1 to Warning and 2 to Error. Any other type, such as 5 or -1, stays at
        /// Info.
        /// </summary>
        public void Log(int type, string message)
        {
            var level = LogLevel.Info;
            switch (type)
            {
                case 0:
                    level = LogLevel.Info;
                    break;
                case 1:
                    level = LogLevel.Warning;
                    break;
                case 2:
                    level = LogLevel.Error;
                    break;
            }

            outputWindow.LogMessageAsync(message, true, "", level);
        }
    }
}

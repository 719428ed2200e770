/*
 * Runs a command line in a terminal on request: "$executeCommand" takes a terminal id and the
 * command text and hands them to TerminalService.ExecuteCommand.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using PriteDor.Extension.MainThread.Terminal;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// 终端 Shell Integration 服务
    /// 处理来自 ExtHost 的 $executeCommand 请求，
    /// 在指定终端中执行 commandLine。
    /// </summary>
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadTerminalShellIntegration : MainThreadProxy, IMainThreadProxy
    {
        private const string EXECUTE_COMMAND = "$executeCommand";

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            if (method == EXECUTE_COMMAND)
            {
                ExecuteCommand(args, sendResponseCallback);
            }
        }

        private void ExecuteCommand(JArray args, Action<JToken> sendResponseCallback)
        {
            // Missing arguments or a non-numeric id end the request silently, with no fallback to
            // the latest terminal. No reply is sent in any case, including success.
            if (args.Count < 2)
            {
                return;
            }
            string terminalIdStr = args[0].ToString();
            string commandLine = args[1].ToString();
            if (!int.TryParse(terminalIdStr, out int terminalId))
            {
                return;
            }
            MefBootstrapper.Resolve<TerminalService>().ExecuteCommand(terminalId, commandLine);
        }
    }
}

/*
 * Handles terminal requests from the extension host through the shared TerminalService resolved
 * from MefBootstrapper. "$createTerminal" makes a terminal and reports it back to
 * ExtHostTerminalService as opened and then active. "$show" reveals a terminal and "$sendText"
 * writes text to one; both accept a numeric id or fall back to the most recent terminal.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using PriteDor.Extension.MainThread.Terminal;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadTerminalService : MainThreadProxy, IMainThreadProxy
    {
        private const string CREATE_TERMINAL = "$createTerminal";
        private const string SHOW = "$show";
        private const string SEND_TEXT = "$sendText";

        private static volatile int _instanceCounter = 0;

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case CREATE_TERMINAL:
                    CreateTerminal(args, sendResponseCallback);
                    break;
                case SHOW:
                    Show(args, sendResponseCallback);
                    break;
                case SEND_TEXT:
                    SendText(args, sendResponseCallback);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// args[0] is the display name. It is not given to TerminalService, only sent back to the
        /// host with the new id.
        /// </summary>
        private void CreateTerminal(JArray args, Action<JToken> sendResponseCallback)
        {
            string nameForTerminal = args[0].ToString();
            int terminalID = MefBootstrapper.Resolve<MainThread.Terminal.TerminalService>().CreateTerminal();
            // Two notices go out in order, "$acceptTerminalOpened" with (id, name) and then
            // "$acceptActiveTerminalChanged" with (id), and the reply follows them.
            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostTerminalService", 
                "$acceptTerminalOpened",
                new JArray(terminalID, nameForTerminal),
                null
            );
            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostTerminalService", 
                "$acceptActiveTerminalChanged",
                new JArray(terminalID),
                null
            );
            sendResponseCallback(null);
        }



        private async Task Show(JArray args, Action<JToken> sendResponseCallback)
        {
            // With no arguments, this returns without calling the callback.
            if (args.Count < 1) return;
            
            int terminalId = 0;
            // A non-numeric id falls back to the latest terminal: "3" targets terminal 3, while
            // "abc" targets whatever GetLatestTerminalId returns.
            if (int.TryParse(args[0].ToString(), out int numericId))
                terminalId = numericId;
            else
                terminalId = MefBootstrapper.Resolve<TerminalService>().GetLatestTerminalId();
            MefBootstrapper.Resolve<TerminalService>().Show(terminalId);
            sendResponseCallback(null);
        }

        private async Task SendText(JArray args, Action<JToken> sendResponseCallback)
        {
            // This needs an id and the text. The callback is never called, whether the arguments
            // are short or the text is sent.
            if (args.Count < 2) return;

            int terminalId = 0;
            if (int.TryParse(args[0].ToString(), out int numericId))
                terminalId = numericId;
            else
                terminalId = MefBootstrapper.Resolve<TerminalService>().GetLatestTerminalId();

            MefBootstrapper.Resolve<TerminalService>().SendTextToTerminal(terminalId, args[1].ToString());
        }
    }
}

// Stand-in for the extension host ("fusion" server) that FusionServer starts as
// Resources/fusion-win-x64.exe. The real host is an outside program that cannot be had here; this
// one only speaks its wire format on stdin/stdout, so the Visual Studio side can be run and driven:
//  - one line per frame: {"jsonrpc":"2.0","method":"rpc-protocol","id":"genie","payload":"<base64 of UTF-8 JSON>"},
//    the payload a request {rpcId, callId, type: 0, name, args} or a response {rpcId, callId, type: 1, result};
//  - it opens with the request $onRPCReady: args[0] maps an rpc id to each main-thread proxy of the
//    extension, args[1] to each ExtHost* service the extension sends to;
//  - it answers every request it receives with a null result;
//  - once $onRPCReady is first answered, it sends the requests of the file named by FUSION_STUB_REQUESTS,
//    one {"service":"MainThreadLifeCycle","name":"$onExtensionReady","args":[]} object per line
//    (blank lines are skipped);
//  - it writes every frame it receives, decoded, to stderr, which FusionServer logs.
// Its command line (--file=..., --locale=...) is ignored. It exits when stdin closes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace FusionStub
{
    internal static class Program
    {
        private const string RequestsVariable = "FUSION_STUB_REQUESTS";
        private const int Request = 0;
        private const int Response = 1;

        // Class names of the extension's exported IMainThreadProxy parts (RPCController finds them by GetClassName()).
        private static readonly string[] MainThreadServices =
        {
            "KeyBindingService", "MainThreadBulkEditsService", "MainThreadClipboard", "MainThreadCommandImplementService",
            "MainThreadCommands", "MainThreadConfiguration", "MainThreadContext", "MainThreadDialogs",
            "MainThreadDocumentsService", "MainThreadEditorTabsService", "MainThreadEditorsService",
            "MainThreadExplorerMenusService", "MainThreadFileSystem", "MainThreadLanguageFeaturesService",
            "MainThreadLifeCycle", "MainThreadLogService", "MainThreadMessageService", "MainThreadQuickOpen", "MainThreadSCM",
            "MainThreadSecretState", "MainThreadStatusBar", "MainThreadStorageService", "MainThreadTerminalService",
            "MainThreadTerminalShellIntegration", "MainThreadToolWindow", "MainThreadVscodeGitService",
            "MainThreadWebviews", "MainThreadWindow", "MainThreadWorkspace",
        };

        // Services the extension names in IRPCController.SendRequest.
        private static readonly string[] ExtHostServices =
        {
            "ExtHostCommands", "ExtHostConfiguration", "ExtHostDocuments", "ExtHostDocumentsAndEditors",
            "ExtHostEditorTabs", "ExtHostEditors", "ExtHostFileSystemEventService", "ExtHostLanguageFeatures",
            "ExtHostLifeCycle", "ExtHostQuickOpen", "ExtHostSecretState", "ExtHostTerminalService",
            "ExtHostTheming", "ExtHostWebviewViews", "ExtHostWebviews", "ExtHostWorkspace",
        };

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static int s_callId;

        private static int Main()
        {
            var readyCallId = SendRequest(Array.IndexOf(MainThreadServices, "MainThreadLifeCycle"), "$onRPCReady",
                new object[] { RpcMap(MainThreadServices), RpcMap(ExtHostServices) });

            var requestsSent = false;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                Dictionary<string, object> message;
                try
                {
                    var frame = Json.Deserialize<Dictionary<string, object>>(line);
                    var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)frame["payload"]));
                    Console.Error.WriteLine("fusion stub received: " + payload);
                    message = Json.Deserialize<Dictionary<string, object>>(payload);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("fusion stub: unreadable frame (" + e.Message + "): " + line);
                    continue;
                }

                var type = Convert.ToInt32(message["type"]);
                if (type == Request)
                {
                    Send(new Dictionary<string, object> { { "rpcId", message["rpcId"] }, { "callId", message["callId"] }, { "type", Response }, { "result", null } });
                }
                else if (type == Response && Convert.ToInt32(message["callId"]) == readyCallId && !requestsSent)
                {
                    // Visual Studio answers $onRPCReady twice; the file is sent on the first answer only.
                    requestsSent = true;
                    SendRequestsFromFile();
                }
            }
            return 0;
        }

        /// <summary>
        /// {"<name>": {"nid": <its index in names>, "sid": "<name>"}, ...}
        /// </summary>
        private static Dictionary<string, object> RpcMap(string[] names)
        {
            var map = new Dictionary<string, object>();
            for (int i = 0; i < names.Length; i++)
            {
                map[names[i]] = new Dictionary<string, object> { { "nid", i }, { "sid", names[i] } };
            }
            return map;
        }

        private static void SendRequestsFromFile()
        {
            var path = Environment.GetEnvironmentVariable(RequestsVariable);
            if (string.IsNullOrEmpty(path))
                return;
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("fusion stub: " + RequestsVariable + " names no file: " + path);
                return;
            }

            foreach (var line in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                try
                {
                    var request = Json.Deserialize<Dictionary<string, object>>(line);
                    var service = (string)request["service"];
                    var rpcId = Array.IndexOf(MainThreadServices, service);
                    if (rpcId < 0)
                    {
                        Console.Error.WriteLine("fusion stub: unknown service " + service + " in: " + line);
                        continue;
                    }
                    request.TryGetValue("args", out var args);
                    SendRequest(rpcId, (string)request["name"], args as IList ?? new object[0]);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("fusion stub: unreadable request line (" + e.Message + "): " + line);
                }
            }
        }

        private static int SendRequest(int rpcId, string name, IList args)
        {
            var callId = s_callId++;
            Send(new Dictionary<string, object> { { "rpcId", rpcId }, { "callId", callId }, { "type", Request }, { "name", name }, { "args", args } });
            return callId;
        }

        private static void Send(Dictionary<string, object> message)
        {
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(message)));
            var frame = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", "rpc-protocol" }, { "id", "genie" }, { "payload", payload } };
            Console.Out.WriteLine(Json.Serialize(frame));
            Console.Out.Flush();
        }
    }
}

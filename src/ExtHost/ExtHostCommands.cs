/*
 * Sends command runs to the extension host through the RPC controller, packing each request's
 * arguments into a JArray. A plain command id with optional arguments is sent without waiting for
 * a reply. A command DTO or a command URI is sent with a callback that receives the host's answer.
 * Unlike the other two, the URI form is first split into a command id and JSON arguments, and any
 * parsing failure is logged instead of thrown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using PriteDor.Extension.ExtHost.Command;
using PriteDor.Extension.Logging;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public static class ExtHostCommands
    {

        public static void executeCommand(string command, List<object> args = null)
        {
            JArray param = new JArray();
            param.Add(command);
            if (args != null && args.Count > 0)
            {
                foreach (var item in args)
                {
                    // Each argument is converted with JToken.FromObject and follows the command id
                    // in order, so ["cmd", a1, a2] is sent for two arguments; a null or empty list
                    // sends just the id.
                    param.Add(JToken.FromObject(item));
                }
            }
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostCommands), "$executeContributedCommand", param);
        }


        public static void executeDtoCommand(CommandDto command, Action<JObject> complete)
        {
            JArray param = new JArray();
            param.Add(JToken.FromObject(command));
            RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostCommands), "$executeCommandDto", param, complete);
        }

        public static void executeUriCommand(string url, Action<JObject> complete)
        {
            try
            {
                // The URL is split on ':' so that values[1] holds the command id, with anything
                // from '?' on dropped, and values[2] holds the JSON arguments; for "x:cmd?a:{}"
                // the id is "cmd". A URL with fewer than three colon parts throws, and the catch
                // below logs it so no request is sent.
                string[] values = url.Split(':');
                string commandId = values[1].Split('?')[0];
                JObject commandArgs = WebUrlUtils.ParseJsonObject(values[2]);
                JArray param = new JArray(commandId, commandArgs);
                RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostCommands), "$executeUriCommand", param, complete);
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(ExtHostCommands), "executeUriCommand error: " + e.Message);
            }
        }
    }
}

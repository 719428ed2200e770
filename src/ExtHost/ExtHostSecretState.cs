/*
 * Tells the extension host that the secret stored under a key has changed by sending
 * $onDidChangePassword with the key as the only element of the argument array.
 */
using Newtonsoft.Json.Linq;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public static class ExtHostSecretState
    {
        public static void onDidChangePassword(string key)
        {
            // 定义回调参数
            JArray jsonArray = new JArray(key);

            // 发送RPC请求
            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostSecretState",           // targetClass
                "$onDidChangePassword",         // targetMethod
                jsonArray                       // args
            );
        }
    }
}

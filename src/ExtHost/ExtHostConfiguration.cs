/*
 * Reports configuration changes to the extension host over RPC. AcceptConfigurationChanged builds
 * a full ConfigurationData snapshot of the current settings and a ConfigurationChange naming the
 * changed keys, then sends both as the two arguments of $acceptConfigurationChanged.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json.Serialization;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;


namespace PriteDor.Extension.ExtHost
{

    /**
     * 客户端注册的配置变化信息，进行必要通知
     */
    internal class ConfigurationChange : BaseBean
    {
        public List<string> keys { get; set; }
        public List<List<object>> overrides { get; set; }
    }


    /**
     * 配置服务初始化
     */
    internal class ExtHostConfiguration
    {

        /// <summary>
        /// 初始化配置
        /// </summary>
        public static void InitializeConfiguration()
        {
        }




        /// <summary>
        /// 配置变化，进行客户端处理
        /// </summary>
        /// <param name="keyList"></param>
        public static void AcceptConfigurationChanged(List<string> keyList)
        {
            // Each of the six scopes gets its own ContentModel built from the current settings.
            // ConfigurationData's property initializers already build six models, so constructing
            // this object builds twelve and keeps the later six.
            var confData = new ConfigurationData
            {
                defaults = ConfigurationModel.ContentModel(),
                userLocal = ConfigurationModel.ContentModel(),
                userRemote = ConfigurationModel.ContentModel(),
                workspace = ConfigurationModel.ContentModel(),
                application = ConfigurationModel.ContentModel(),
                policy = ConfigurationModel.ContentModel(),
                folders = new List<List<object>>(),
                configurationScopes = new List<List<object>>()
            };

            // Overrides is always empty here, so the change is described only through keys;
            // keyList is passed through without copying or checking.
            var confChange = new ConfigurationChange
            {
                keys = keyList,
                overrides = new List<List<object>>()
            };

            // 这个返回结构：configuration.service.ts  acceptConfigurationChanged
            var jsonArray = JArray.FromObject(new List<object> { confData, confChange });

            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostConfiguration",
                "$acceptConfigurationChanged",
                jsonArray
            );

        }


    }
}

/*
 * Builds the configuration snapshot sent over RPC to the extension host and signals when
 * configuration is ready. ContentModel resolves the setting services and has GetConfigContentJson
 * gather every setting whose key starts with "codingcopilot." into one nested JSON object, which
 * it then parses back into contents. ConfigurationData holds six such models, one per scope, each
 * built from the same setting sources. OnConfigReady sends one ConfigurationData as the only
 * argument of $onConfigReady.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Text.Json.Serialization;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;
using Environment = System.Environment;
using OperatingSystem = System.OperatingSystem;

namespace PriteDor.Extension.ExtHost
{
    public static class ExtHostLifeCycle
    {
        public static void OnConfigReady()
        {
            // Only folders and configurationScopes are set here; the six scope models come from
            // the property initializers, so each already carries the current settings as contents.
            ConfigurationData confData = new ConfigurationData
            {
                folders = new List<List<object>>(),
                configurationScopes = new List<List<object>>()
            };
            // 定义回调参数
            JArray jsonArray = JArray.FromObject(new List<object> { confData });

            // 发送RPC请求
            RPCControllerHelper.GetRPCController().SendRequest(
                "ExtHostLifeCycle",             // targetClass
                "$onConfigReady",               // targetMethod
                jsonArray                       // args
            );
        }

    }

    /// <summary>
    /// Override configuration
    /// </summary>
    public class OverrideConfiguration : BaseBean
    {
        public List<string> Keys { get; set; } = new List<string>();
        public JObject Contents { get; set; }
        public List<string> Identifiers { get; set; } = new List<string>();

        public override string ToString()
        {
            // Prints only the counts of Keys and Identifiers, but the full JSON of Contents.
            return $"OverrideConfiguration{{Keys={Keys.Count}, Contents={Contents}, Identifiers={Identifiers.Count}}}";
        }
    }


    /// <summary>
    /// Configuration model
    /// </summary>
    public class ConfigurationModel : BaseBean
    {
        public JObject contents { get; set; }
        public List<string> keys { get; set; } = new List<string>();
        public List<OverrideConfiguration> overrides { get; set; } = new List<OverrideConfiguration>();

        /// <summary>
        /// The returned model's contents is never null: it stays an empty object when the setting
        /// service cannot be resolved, when the JSON text is empty, when that text parses to
        /// something other than an object, or when reading or parsing throws.
        /// </summary>
        public static ConfigurationModel ContentModel()
        {
            var settingService = MefBootstrapper.Resolve<ISettingService>();
            var localSettingStorage = MefBootstrapper.Resolve<ILocalSettingStorageService>();

            JObject confContent = new JObject();
            if (settingService != null)
            {
                try{
                    var configContentJson = GetConfigContentJson(settingService, localSettingStorage);
                    if (!string.IsNullOrEmpty(configContentJson))
                    {
                        // The as-cast turns a valid non-object result, such as an array, into an
                        // empty object instead of null.
                        confContent = JToken.Parse(configContentJson) as JObject ?? new JObject();
                    }
                }
                catch (Exception)
                {
                    confContent = new JObject();
                }
            }

            return new ConfigurationModel
            {
                contents = confContent,
                keys = new List<string>(),
                overrides = new List<OverrideConfiguration>()
            };
        }

        /// <summary>
        /// Returns the settings as {"codingcopilot": {...}} text with each key stripped of its
        /// prefix. It returns that wrapper with an empty inner object when settingService is null,
        /// but an empty string when the service lists no settings.
        /// </summary>
        public static string GetConfigContentJson(ISettingService settingService, ILocalSettingStorageService localSettingStorage)
        {
            var parentKey = "codingcopilot";
            var contentData = new JObject();
            var resultData   = new JObject();

            if (settingService == null)
            {                
                // 构建最终结果：{"codingcopilot": {...}}
                resultData[parentKey] = contentData;
                return resultData.ToString();
            }

            var contentItemList = settingService.GetSettingContent();
            if (contentItemList == null || contentItemList.Count < 1)
            {
                return string.Empty;
            }

            foreach (var settingItem in contentItemList)
            {
                if (string.IsNullOrEmpty(settingItem.SettingKey))
                {
                    continue;
                }

                // 去掉 codingcopilot. 前缀，存储子key
                if (!settingItem.SettingKey.StartsWith(parentKey + "."))
                {
                    continue;
                }
                // Example: "codingcopilot.model.name" becomes the sub-key "model.name", stored as
                // one flat property name rather than nested; keys with other prefixes were skipped
                // above.
                var subKey = settingItem.SettingKey.Substring((parentKey + ".").Length);

                var content = localSettingStorage.GetConfigContentData(settingItem.SettingKey, settingItem.Type);
                // Type is compared after ToLower, so "String" matches "string"; a null Type falls
                // to the default case.
                switch (settingItem.Type?.ToLower())
                {
                    case "string":
                        contentData[subKey] = content?.ToString() ?? "";
                        break;
                    case "boolean":
                        // Content that is not a bool is stored as a JSON null rather than being
                        // converted.
                        contentData[subKey] = content as bool? ;
                        break;
                    case "object":
                        if (content == null)
                        {
                            // 无内容时使用空对象
                            contentData[subKey] = new JObject();
                        }
                        else
                        {
                            var jObj = content as JObject;
                            // A non-null value that is not a JObject drops the whole setting: the
                            // continue inside the switch moves on to the next item of the foreach,
                            // so the sub-key is left out of the result.
                            if (jObj == null)
                            {
                                // 解析为JObject失败，跳过
                                continue;
                            }


                            // Convert string "true"/"false" values to boolean true/false before delivery
                            var convertedJObj = new JObject();
                            foreach (var prop in jObj.Properties())
                            {
                                var key = prop.Name;
                                // Each property value is first turned into its string form, so
                                // numbers arrive as strings; only "true" or "false" in any letter
                                // case become booleans, e.g. {"a":"TRUE","b":5} turns into
                                // {"a":true,"b":"5"}.
                                var value = prop.Value?.ToString();

                                // Determine whether it's boolean string representation
                                if (value != null && value.Equals("true", StringComparison.OrdinalIgnoreCase))
                                {
                                    convertedJObj[key] = true; // Convert to boolean true
                                }
                                else if (value != null && value.Equals("false", StringComparison.OrdinalIgnoreCase))
                                {
                                    convertedJObj[key] = false; // Convert to boolean false
                                }
                                else
                                {
                                    // Other values are kept as their string form
                                    convertedJObj[key] = value ?? "";
                                }
                            }
                            contentData[subKey] = convertedJObj;
                        }
                        break;
                    default:
                        // Other types, such as numbers, are serialized as they come from storage;
                        // a null value is kept as an explicit JSON null, so the sub-key still
                        // appears.
                        contentData[subKey] = content != null ? JToken.FromObject(content) : JValue.CreateNull();
                        break;
                }
            }

            // 构建最终结果：{"codingcopilot": {...}}
            resultData[parentKey] = contentData;
            return resultData.ToString();
        }
    }

    /// <summary>
    /// Configuration data
    /// </summary>
    public class ConfigurationData : BaseBean
    {
        /// <summary>
        /// Every property initializer calls ContentModel, so creating a ConfigurationData resolves
        /// the services and reads the settings six times.
        /// </summary>
        public ConfigurationModel defaults { get; set; } = ConfigurationModel.ContentModel();
        public ConfigurationModel policy { get; set; } = ConfigurationModel.ContentModel();
        public ConfigurationModel application { get; set; } = ConfigurationModel.ContentModel();
        public ConfigurationModel userLocal { get; set; } = ConfigurationModel.ContentModel();
        public ConfigurationModel userRemote { get; set; } = ConfigurationModel.ContentModel();
        public ConfigurationModel workspace { get; set; } = ConfigurationModel.ContentModel();
        [JsonInclude]
        public List<List<object>> folders { get; set; } = new List<List<object>>();
        [JsonInclude]
        public List<List<object>> configurationScopes { get; set; } = new List<List<object>>();
    }

}

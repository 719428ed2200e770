using System;
using Newtonsoft.Json;
using PriteDor.Extension.Bean;
using JsonSubTypes;

namespace PriteDor.Extension.Configuration
{
    /// <summary>
    /// 配置基类
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "type")]
    [JsonSubtypes.KnownSubType(typeof(ConfigurationStringItem), "string")]
    [JsonSubtypes.KnownSubType(typeof(ConfigurationBoolItem), "boolean")]
    [JsonSubtypes.KnownSubType(typeof(ConfigurationKeyValueItem), "object")]
    public abstract class ConfigurationBaseItem : BaseBean
    {

        /// <summary>
        /// JsonSubtypes picks the subclass from the "type" value: "string", "boolean" and "object"
        /// each map to one item class.
        /// </summary>
        public ConfigurationBaseItem()
        {
        }

        /// <summary>
        /// 配置项标识符  继续菜单配置支持自定义type类型
        /// </summary>
        public string SettingKey { get; set; } = null;

        /// <summary>
        /// 选项类型
        /// </summary>
        [JsonProperty("type")]
        public virtual string Type { get; set; } = null;

        //
        // 摘要:
        //     Markdown description to render instead of description.
        public string MarkdownDescription { get; set; }

        //
        // 摘要:
        //     When specified, controls the order that the setting appears in the user interface.
        public double Order { get; set; }

        /// <summary>
        /// Include keeps a null or default DefaultValue in the output; the subclasses hide this
        /// property with their own typed "default".
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public object? DefaultValue { get; set; }
    }
}

/*
 * String setting entry, selected by the "string" type tag in the base JsonSubtypes mapping, that
 * can also carry a list of allowed values with labels and descriptions.
 */
using System;
using Newtonsoft.Json;

namespace PriteDor.Extension.Configuration
{
    /// <summary>
    /// 字符串类型的配置项
    /// </summary>
    public class ConfigurationStringItem : ConfigurationBaseItem
    {

        /// <summary>
        /// 选项类型
        /// </summary>
        [JsonProperty("type")]
        public override string Type { get; set; } = "string";

        public ConfigurationStringItem()
        {
        }

        /// <summary>
        /// 默认值
        /// </summary>
        [JsonProperty("default")]
        public new string? DefaultValue
        {
            // Reads the base value; anything that is not a string, such as a bool true, comes back
            // as null.
            get { return base.DefaultValue as string; }
            set { base.DefaultValue = value; }
        }

        /// <summary>
        /// 枚举项的描述
        /// </summary>
        [JsonProperty("enumDescriptions")]
        public string[] EnumDescriptions { get; set; } = null;


        [JsonProperty("enumItemLabels")]
        public string[] EnumItemLabels { get; set; } = null;


        [JsonProperty("enum")]
        public string[] Enum { get; set; } = null;

    }
}

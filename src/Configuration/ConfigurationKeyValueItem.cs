using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriteDor.Extension.Configuration
{
    /// <summary>
    /// 键值对类型的配置项
    /// </summary>
    public class ConfigurationKeyValueItem : ConfigurationBaseItem
    {

        /// <summary>
        /// 选项类型
        /// </summary>
        [JsonProperty("type")]
        public override string Type { get; set; } = "object";

        /// <summary>
        /// Its "object" type name matches the base mapping, so it round-trips through JsonSubtypes.
        /// </summary>
        public ConfigurationKeyValueItem()
        {
         
        }

        /// <summary>
        /// 默认值（字典类型）
        /// </summary>
        [JsonProperty("default")]
        public new Dictionary<string, string>? DefaultValue
        {
            // Only a real Dictionary<string, string> comes through; any other object stored in the
            // base property reads back as null.
            get { return base.DefaultValue as Dictionary<string, string>; }
            set { base.DefaultValue = value; }
        }

        /// <summary>
        /// 添加新项时的键输入框占位符文本
        /// </summary>
        [JsonProperty("keyPlaceholder")]
        public string KeyPlaceholder { get; set; } = null;

        /// <summary>
        /// 添加新项时的值输入框占位符文本
        /// </summary>
        [JsonProperty("valuePlaceholder")]
        public string ValuePlaceholder { get; set; } = null;

        /// <summary>
        /// 是否允许重复的键
        /// </summary>
        [JsonProperty("allowDuplicateKeys")]
        public bool AllowDuplicateKeys { get; set; } = false;

        /// <summary>
        /// 最大允许的键值对数量
        /// </summary>
        [JsonProperty("maxItems")]
        public int MaxItems { get; set; }
    }
}

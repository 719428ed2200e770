/*
 * Boolean setting entry: its "boolean" type tag selects this subtype in the base class's
 * JsonSubtypes mapping, and its default is a typed view of the base value.
 */
using System;
using Newtonsoft.Json;

namespace PriteDor.Extension.Configuration
{
    /// <summary>
    /// 布尔类型的配置项
    /// </summary>
    public class ConfigurationBoolItem : ConfigurationBaseItem
    {


        /// <summary>
        /// 选项类型
        /// </summary>
        [JsonProperty("type")]
        public override string Type { get; set; } = "boolean";

        public ConfigurationBoolItem()
        {
           
        }

        [JsonProperty("default")]
        public new bool? DefaultValue
        {
            // Returns null when the base holds something other than a bool, such as the string
            // "true".
            get { return base.DefaultValue as bool?; }
            set { base.DefaultValue = value; }
        }

        /// <summary>
        /// 自定义 选项的描述
        /// </summary>
        [JsonProperty("checkBoxText")]
        public string CheckBoxText { get; set; } = null;
    }
}

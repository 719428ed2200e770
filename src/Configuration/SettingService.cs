/*
 * Keeps the list of extension setting items in a static field, so every instance of this shared
 * export sees the same list. InitExtensionConfigItems stores the caller's list reference, and
 * GetSettingContent returns that same list, or null before the first call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.Configuration
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ISettingService))]
    public class SettingService : ISettingService
    {
        static List<ConfigurationBaseItem>? s_configurationBaseItems;
        static List<string> s_keyList;

        public void InitExtensionConfigItems(List<ConfigurationBaseItem> settingContent)
        {
            try
            {
                s_configurationBaseItems = settingContent;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 自定义方法  获取设置内容
        /// </summary>
        /// <returns></returns>
        public List<ConfigurationBaseItem> GetSettingContent()
        {
            return s_configurationBaseItems;
        }

        public List<string> GetKeyList()
        {
            // Null falls back to a new empty list on each call.
            return s_keyList ?? new List<string>();
        }

        public void UpdateSetting(string key, JObject value)
        {
        }
    }
}

/*
 * Declares a setting service that takes a list of configuration items, returns them or their keys,
 * and updates one key with a JSON object.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.Configuration
{
    public interface ISettingService
    {
        void InitExtensionConfigItems(List<ConfigurationBaseItem> settingContent);

        List<ConfigurationBaseItem> GetSettingContent();

        List<string> GetKeyList();

        void UpdateSetting(string key, JObject value);
    }
}

/*
 * Declares a key-based store for configuration values: a read names the key and a value type,
 * writes are split into string, boolean and object, and entries can be deleted, cleared or listed.
 */
using System.Collections.Generic;

namespace PriteDor.Extension.Configuration
{
    public interface ILocalSettingStorageService
    {
        object GetConfigContentData(string key, string valueType);

        void SaveConfigStringContentData(string key, string? value);

        void SaveConfigBooleanContentData(string key, bool value);

        void SaveConfigObjectContentData(string key, object value);

        void ClearConfigContentData();

        void DeleteConfigContentData(string key);

        Dictionary<string, object> GetAllConfigContentData();
    }
}

/*
 * Keeps plugin settings as one JSON object in a file under the user's profile folder, with a
 * parsed copy in static fields so every instance shares one cache. Reads take the static read lock
 * and writes take the write lock. Both first call RefreshCacheIfNeeded, which reloads the file
 * when its last-write time is newer than the recorded one. A save converts the value to a JToken
 * by a type tag ("string", "boolean" or "object"), stores it under the key and rewrites the whole
 * file. A read converts the token back by the same tag and gives a per-type default for a missing
 * or null key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.Configuration
{
    /// <summary>
    /// 本地设置存储服务实现
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILocalSettingStorageService))]
    public class LocalSettingStorageService : ILocalSettingStorageService, IDisposable
    {
        private readonly string _configFilePath;
        /// <summary>
        /// Static, so all instances coordinate on the shared cache: many readers at once, or one
        /// writer alone.
        /// </summary>
        private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Serialises every file read and write, including the constructor's initial load.
        /// </summary>
        private static readonly object _fileLock = new object(); // 文件操作锁
        private static JObject _cachedConfig; // 静态缓存，避免多实例冲突
        /// <summary>
        /// Last-write time as of the last successful load or save; MinValue makes any existing file
        /// count as newer, forcing a reload on the next access.
        /// </summary>
        private static DateTime _lastFileWriteTime;

        /// <summary>
        /// Each new instance reloads the shared static cache from disk.
        /// </summary>
        public LocalSettingStorageService()
        {
            // 配置文件路径
            string configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".codebuddyForVS2022");
            _configFilePath = Path.Combine(configDir, "plugin-config.json");
            // Creates the folder only if it is missing, so later writes have somewhere to go.
            Directory.CreateDirectory(configDir);
            
            // 初始化缓存
            LoadConfigFromFile();
        }

        /// <summary>
        /// 获取配置数据
        /// </summary>
        public object GetConfigContentData(string key, string valueType)
        {
            // A null or empty key returns null, not the type default.
            if (string.IsNullOrEmpty(key))
                return null;

            _lock.EnterReadLock();
            try
            {
                // Picks up changes made to the file since the last load or save.
                RefreshCacheIfNeeded();
                
                // A missing key gives the default for the requested type, e.g. false for "boolean"
                // or a new empty JObject for "object".
                if (_cachedConfig == null || !_cachedConfig.ContainsKey(key))
                    return GetDefaultValueForType(valueType);

                var token = _cachedConfig[key];
                return ConvertTokenToType(token, valueType);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// 保存配置为字符串类型
        /// </summary>
        public void SaveConfigStringContentData(string key, string? value)
        {
            // Null is stored as an empty string, never as a JSON null.
            SaveConfigData(key, value ?? string.Empty, "string");
        }

        /// <summary>
        /// 保存配置为布尔类型
        /// </summary>
        public void SaveConfigBooleanContentData(string key, bool value)
        {
            SaveConfigData(key, value, "boolean");
        }

        /// <summary>
        /// 保存配置为对象类型
        /// </summary>
        public void SaveConfigObjectContentData(string key, object value)
        {
            // A string value is stored as parsed JSON when it parses (see ConvertValueToToken).
            SaveConfigData(key, value, "object");
        }

        /// <summary>
        /// 清除所有配置数据
        /// </summary>
        public void ClearConfigContentData()
        {
            _lock.EnterWriteLock();
            try
            {
                // Replaces the cache without refreshing first, so the file becomes an empty object
                // whatever it held.
                _cachedConfig = new JObject();
                SaveConfigToFile();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 删除特定配置
        /// </summary>
        public void DeleteConfigContentData(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            _lock.EnterWriteLock();
            try
            {
                RefreshCacheIfNeeded();
                
                // The file is rewritten only when the key was present.
                if (_cachedConfig != null && _cachedConfig.ContainsKey(key))
                {
                    _cachedConfig.Remove(key);
                    SaveConfigToFile();
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 获取所有配置数据
        /// </summary>
        public Dictionary<string, object> GetAllConfigContentData()
        {
            _lock.EnterReadLock();
            try
            {
                RefreshCacheIfNeeded();
                
                // A new dictionary each call; values are converted by their JSON kind, not by a
                // type tag.
                var result = new Dictionary<string, object>();
                if (_cachedConfig != null)
                {
                    foreach (var property in _cachedConfig.Properties())
                    {
                        result[property.Name] = ConvertTokenToObject(property.Value);
                    }
                }
                
                return result;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// 保存配置数据
        /// </summary>
        private void SaveConfigData(string key, object value, string valueType)
        {
            if (string.IsNullOrEmpty(key))
                return;

            _lock.EnterWriteLock();
            try
            {
                // Refreshing first merges this change into the latest file contents, so keys
                // written elsewhere since the last load are kept.
                RefreshCacheIfNeeded();
                
                if (_cachedConfig == null)
                    _cachedConfig = new JObject();

                var token = ConvertValueToToken(value, valueType);
                _cachedConfig[key] = token;
                
                // The whole object is written on every save, not just the changed key.
                SaveConfigToFile();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 从文件加载配置
        /// </summary>
        private void LoadConfigFromFile()
        {
            lock (_fileLock)
            {
                try
                {
                    if (File.Exists(_configFilePath))
                    {
                        string json = File.ReadAllText(_configFilePath);
                        // An empty file counts as an empty object; a file that is not valid JSON
                        // throws here and the catch below keeps the cache last read.
                        _cachedConfig = string.IsNullOrEmpty(json) 
                            ? new JObject() 
                            : JObject.Parse(json);
                            
                        // The time is recorded only after a successful parse, so the same contents
                        // are not reread.
                        _lastFileWriteTime = File.GetLastWriteTime(_configFilePath);
                    }
                    else
                    {
                        // With no file the cache starts empty and the time is MinValue, so a file
                        // created later is loaded on the next access.
                        _cachedConfig = new JObject();
                        _lastFileWriteTime = DateTime.MinValue;
                    }
                }
                catch (Exception ex)
                {
                    // After a failed read the time is set to MinValue, so any file that exists
                    // counts as newer and is read again on the next access. The cache keeps what
                    // was last read, so a save in between does not wipe the other settings.
                    if (_cachedConfig == null)
                        _cachedConfig = new JObject();
                    _lastFileWriteTime = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// 保存配置到文件
        /// </summary>
        private void SaveConfigToFile()
        {
            lock (_fileLock)
            {
                // If the write throws, the exception is dropped: the cache keeps the change and
                // the recorded time stays as it was.
                try
                {
                    // A null cache is written as "{}".
                    string json = _cachedConfig?.ToString(Formatting.Indented) ?? "{}";
                    File.WriteAllText(_configFilePath, json);
                    
                    // 更新文件修改时间缓存
                    _lastFileWriteTime = File.GetLastWriteTime(_configFilePath);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// 如果文件已更新，刷新缓存
        /// </summary>
        private void RefreshCacheIfNeeded()
        {
            // A deleted file triggers no reload, and the cache keeps its contents.
            if (File.Exists(_configFilePath))
            {
                DateTime currentFileTime = File.GetLastWriteTime(_configFilePath);
                // Only a strictly newer time reloads, so this service's own save, whose time was
                // just recorded, is not reread.
                if (currentFileTime > _lastFileWriteTime)
                {
                    LoadConfigFromFile();
                }
            }
        }

        /// <summary>
        /// 将值转换为JToken
        /// </summary>
        private JToken ConvertValueToToken(object value, string valueType)
        {
            // A null value becomes a JSON null, which reads back as the type default.
            if (value == null)
                return JValue.CreateNull();

            // Tags are compared in lower case, so "Boolean" matches "boolean"; a null or unknown
            // tag serialises the value as it is.
            switch (valueType?.ToLower())
            {
                case "string":
                    // Any value is stored as its ToString text, e.g. 42 becomes "42".
                    return JToken.FromObject(value.ToString());
                case "boolean":
                    // A bool is kept; anything else goes through bool.TryParse on its text, so
                    // "True" gives true and "yes" gives false.
                    if (value is bool boolValue)
                        return JToken.FromObject(boolValue);
                    else if (bool.TryParse(value.ToString(), out bool parsedBool))
                        return JToken.FromObject(parsedBool);
                    else
                        return JToken.FromObject(false);
                case "object":
                    // 如果是字符串格式的JSON，先解析它
                    if (value is string jsonString)
                    {
                        try
                        {
                            // A string such as {"a":1} is stored as a JSON object; text that does
                            // not parse, such as abc, is stored as a plain string token.
                            return JToken.Parse(jsonString);
                        }
                        catch
                        {
                            // 如果不是有效的JSON，当作普通字符串
                            return JToken.FromObject(jsonString);
                        }
                    }
                    return JToken.FromObject(value);
                default:
                    return JToken.FromObject(value);
            }
        }

        /// <summary>
        /// 将JToken转换为指定类型
        /// </summary>
        private object ConvertTokenToType(JToken token, string valueType)
        {
            // A JSON null counts as a missing key.
            if (token == null || token.Type == JTokenType.Null)
                return GetDefaultValueForType(valueType);

            switch (valueType?.ToLower())
            {
                case "string":
                    // A non-string token gives its JSON text; for example, a stored object comes
                    // back as serialised JSON.
                    return token.ToString();
                case "boolean":
                    // Accepts a JSON boolean or text that parses as one, such as "false"; anything
                    // else gives false.
                    if (token.Type == JTokenType.Boolean)
                        return token.Value<bool>();
                    else if (bool.TryParse(token.ToString(), out bool boolResult))
                        return boolResult;
                    else
                        return false;
                case "object":
                    // Objects and arrays are returned as the cached JObject or JArray instance;
                    // scalars become plain values.
                    if (token.Type == JTokenType.Object)
                        return token as JObject;
                    else if (token.Type == JTokenType.Array)
                        return token as JArray;
                    else
                        return token.ToObject<object>();
                default:
                    // Unknown tags fall back to conversion by the token's own kind.
                    return ConvertTokenToObject(token);
            }
        }

        /// <summary>
        /// 将JToken转换为object
        /// </summary>
        private object ConvertTokenToObject(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;

            // Integers come back as long and decimals as double, e.g. 5 gives 5L and 1.5 gives
            // 1.5.
            switch (token.Type)
            {
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Object:
                    return token.ToObject<Dictionary<string, object>>();
                case JTokenType.Array:
                    return token.ToObject<object[]>();
                default:
                    return token.ToString();
            }
        }

        /// <summary>
        /// 获取类型的默认值
        /// </summary>
        private object GetDefaultValueForType(string valueType)
        {
            // Each call for "object" builds a new JObject, so no two callers share a default
            // instance.
            switch (valueType?.ToLower())
            {
                case "string":
                    return string.Empty;
                case "boolean":
                    return false;
                case "object":
                    return new JObject();
                default:
                    return null;
            }
        }

        public void Dispose()
        {
            // 静态缓存不在实例释放时清理，保持数据持久性
            // _cachedConfig 和 _lastFileWriteTime 是静态的，属于应用程序生命周期
        }
    }
}

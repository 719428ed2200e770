/*
 * Serves the configuration requests sent by the extension host. Each request runs on the thread
 * pool. Init registers the declared setting items with the setting service and writes declared
 * defaults into local storage for keys that have no stored value. Update writes one value, merging
 * object values into what is already stored. Remove deletes one stored value. After changing
 * storage, each handler tells ExtHostConfiguration, and every handled request gets exactly one
 * null reply, including on error.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using EnvDTE;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.Logging;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

[Export(typeof(IMainThreadProxy))]
[PartCreationPolicy(CreationPolicy.Shared)]
internal class MainThreadConfiguration : MainThreadProxy, IMainThreadProxy
{
    /// <summary>
    /// Request method names, matched by exact string in HandleRequest.
    /// </summary>
    private const string INIT_EXTENSION_CONFIGURATION = "$initExtensionConfiguration";
    private const string REMOVE_CONFIGURATION_OPTION = "$removeConfigurationOption";

    private const string UPDATE_CONFIGURATION_OPTION = "$updateConfigurationOption";

    /// <summary>
    /// Supplies the declared items that updates look up, and receives the items that init builds.
    /// </summary>
    [Import]
    private ISettingService _settingService;

    /// <summary>
    /// Holds the stored value for each setting key; every handler here reads from it or writes to
    /// it.
    /// </summary>
    [Import]
    private ILocalSettingStorageService _localSettingStorageService;

    private readonly Dictionary<string, string> _context = new Dictionary<string, string>();

    /// <summary>
    /// Taken only around the type switch in UpdateConfigurationOption, and one lock covers all
    /// keys.
    /// </summary>
    private readonly object _saveLock = new object();

    public IReadOnlyDictionary<string, string> Context => _context;

    /// <summary>
    /// The handled methods run on the thread pool, so the caller returns before the work is done.
    /// The response arrives later through the callback. Any other method name is ignored and gets
    /// no response.
    /// </summary>
    public void HandleRequest(string method, JArray args, System.Action<JToken> sendResponseCallback)
    {
        switch (method)
        {
            case INIT_EXTENSION_CONFIGURATION:
                // The callback is later invoked on a pool thread, not on the thread that called
                // HandleRequest.
                Task.Run(() => { InitExtensionConfiguration(args, sendResponseCallback); });
                break;
            case UPDATE_CONFIGURATION_OPTION:
                Task.Run(() => UpdateConfigurationOption(args, sendResponseCallback));
                break;
            case REMOVE_CONFIGURATION_OPTION:
                Task.Run(() => RemoveConfigurationOption(args, sendResponseCallback));
                break;
        }
    }

    private void UpdateConfigurationOption(JArray args, System.Action<JToken> sendResponseCallback)
    {
        try
        {
            // An empty array gets an immediate null reply. An array with one or two entries fails
            // at the index below and gets the same reply through the catch, with the error logged.
            if (args == null || args.Count == 0)
            {
                sendResponseCallback.Invoke(null);
                return;
            }

            // args[1] is the setting key and args[2] the new value; args[0] is not read here.
            var settingKey = args[1].ToString();
            var settingValue = args[2];
            // A key that no declared item matches saves nothing and sends no change notice, but it
            // still gets the null reply.
            var contentItem = _settingService.GetSettingContent().FirstOrDefault((item) => item.SettingKey.Equals(settingKey));
            if (contentItem != null)
            {
                // Updates save one at a time, so two merges of one object setting keep both changes.
                lock (_saveLock)
                switch (contentItem.Type)
                {
                    case "object":
                        // Object merge example: stored {"a":1,"b":2} with incoming {"b":3,"c":4}
                        // saves {"a":1,"b":3,"c":4}.
                        var localValue = _localSettingStorageService.GetConfigContentData(settingKey, contentItem.Type) as JObject;
                        if (localValue != null && settingValue is JObject newValue)
                        {
                            // Merging into a copy leaves the JObject returned by storage untouched
                            // until the save.
                            var tempValue = new JObject(localValue);
                            foreach (var item in newValue.Properties())
                            {
                                tempValue[item.Name] = item.Value;
                            }

                            newValue = tempValue;
                        }
                        else
                        {
                            // With nothing stored, or when the incoming value is not an object,
                            // the incoming object replaces the stored one, and a non-object
                            // becomes an empty object.
                            newValue = settingValue as JObject ?? new JObject();
                        }

                        _localSettingStorageService.SaveConfigObjectContentData(settingKey, newValue);
                        break;
                    case "string":
                        // A non-string token is saved as its text form.
                        _localSettingStorageService.SaveConfigStringContentData(settingKey, settingValue.ToString());
                        break;
                    case "boolean":
                        // The cast throws when the token cannot become a bool, which ends in the
                        // catch with nothing saved.
                        _localSettingStorageService.SaveConfigBooleanContentData(settingKey, (bool)settingValue);
                        break;
                }

                // This runs after the lock is released. It also runs for a declared type that
                // matched no case, even though nothing was saved.
                ExtHostConfiguration.AcceptConfigurationChanged(new List<string>() { settingKey });
            }

            sendResponseCallback.Invoke(null);
        }
        catch (System.Exception ex)
        {
            Logger.Error(typeof(MainThreadConfiguration), "UpdateConfigurationOption error: " + ex.Message);
            sendResponseCallback.Invoke(null);
        }
    }

    /// <summary>
    /// args[1] is the setting key; its stored value is deleted.
    /// </summary>
    private void RemoveConfigurationOption(JArray args, System.Action<JToken> sendResponseCallback)
    {
        try
        {
            // Null args or an array with fewer than two entries throws here, which the catch turns
            // into a logged error and a null reply.
            var settingKey = args[1].ToString();
            _localSettingStorageService.DeleteConfigContentData(settingKey);
            // The change notice names only this key.
            ExtHostConfiguration.AcceptConfigurationChanged(new List<string>() { settingKey });
            sendResponseCallback.Invoke(null);
        }
        catch (System.Exception ex)
        {
            Logger.Error(typeof(MainThreadConfiguration), "RemoveConfigurationOption error: " + ex.Message);
            sendResponseCallback.Invoke(null);
        }
    }

    private void InitExtensionConfiguration(JArray args, System.Action<JToken> sendResponseCallback)
    {
        try
        {
            // args[0] is a map from setting key to its declaration object.
            if (args == null || args.Count == 0 || args[0] == null)
            {
                sendResponseCallback.Invoke(null);
                return;
            }

            // Nested JSON values come through as tokens. A declaration that is not a JSON object
            // makes JObject.FromObject below throw, which ends the whole init in the catch.
            var configurationMap = args[0].ToObject<Dictionary<string, object>>();
            if (configurationMap == null)
            {
                sendResponseCallback.Invoke(null);
                return;
            }


            var configItems = new List<ConfigurationBaseItem>();
            foreach (var kvp in configurationMap)
            {
                var settingKey = kvp.Key;
                var configurationObject = kvp.Value;
                var configJson = JObject.FromObject(configurationObject);
                // A declaration without "type" gives null, which the default case skips.
                var typeStr = configJson["type"]?.ToString();
                ConfigurationBaseItem configItem = null;

                switch (typeStr)
                {
                    case "object":
                        configItem = new ConfigurationKeyValueItem();
                        break;
                    case "boolean":
                        configItem = new ConfigurationBoolItem();
                        break;
                    case "string":
                        configItem = new ConfigurationStringItem();
                        break;
                    // Any other type ("number", "array" or none) has no item class and is
                    // passed over.
                    default:
                        continue;
                }

                if (configItem != null)
                {
                    configItem.SettingKey = settingKey;
                    // The declaration's fields are copied onto the item by Json.NET name matching.
                    // SettingKey was set beforehand from the map key.
                    JsonConvert.PopulateObject(configJson.ToString(), configItem);
                    // Defaults are written only for keys with no stored entry, so values already
                    // saved survive a later init. A null default writes nothing.
                    if (!_localSettingStorageService.GetAllConfigContentData().ContainsKey(settingKey) && configItem.DefaultValue != null)
                    {
                        switch (typeStr)
                        {
                            case "string":
                                _localSettingStorageService.SaveConfigStringContentData(settingKey, configItem.DefaultValue.ToString());
                                break;
                            case "boolean":
                                // A default of true is saved as it is, a default of "false" is
                                // parsed to false, and a default of "yes" fails to parse and saves
                                // nothing.
                                if (configItem.DefaultValue is bool defaultBoolean)
                                {
                                    _localSettingStorageService.SaveConfigBooleanContentData(settingKey, defaultBoolean);
                                }
                                else if (bool.TryParse(configItem.DefaultValue.ToString(), out var parsedBoolean))
                                {
                                    _localSettingStorageService.SaveConfigBooleanContentData(settingKey, parsedBoolean);
                                }

                                break;
                            case "object":
                                // The default is passed on in whatever form PopulateObject gave
                                // it.
                                _localSettingStorageService.SaveConfigObjectContentData(settingKey, configItem.DefaultValue);
                                break;
                        }
                    }


                    configItems.Add(configItem);
                }
            }

            // Only items of the three handled types reach the setting service.
            _settingService.InitExtensionConfigItems(configItems);
            // The notice carries an empty key list, not the keys whose defaults were just written.
            ExtHostConfiguration.AcceptConfigurationChanged(new List<string>() { });
            sendResponseCallback.Invoke(null);
        }
        catch (System.Exception ex)
        {
            // Any exception abandons the whole batch: no items are registered, although defaults
            // saved before the failure stay in storage.
            Logger.Error(typeof(MainThreadConfiguration), "InitExtensionConfiguration error: " + ex.Message);
            sendResponseCallback.Invoke(null);
        }
    }
}

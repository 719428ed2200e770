/*
 * Stores secrets for the extension host. "$getPassword", "$setPassword" and "$deletePassword"
 * forward to the process-wide SecretStorage singleton, which keeps key/value pairs in memory. It
 * persists them as an XML document encrypted for the current Windows user, in Visual Studio's user
 * settings store. Writes through SecretTable raise OnPasswordChanged, and Set and Remove also
 * notify ExtHostSecretState before saving. Loading is tried when the handler is built and again
 * before the first write, and no save happens until a load has succeeded.
 */
using EnvDTE;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.MyProject;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadSecretState : MainThreadProxy, IMainThreadProxy
    {
        private const string GET_PASSWORD = "$getPassword";
        private const string SET_PASSWORD = "$setPassword";
        private const string DELETE_PASSWORD = "$deletePassword";
        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case GET_PASSWORD:
                    GetPassword(args, sendResponseCallback);
                    break;
                case SET_PASSWORD:
                    SetPassword(args, sendResponseCallback);
                    break;
                case DELETE_PASSWORD:
                    DeletePassword(args, sendResponseCallback);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Each construction reloads the stored table into the shared singleton, and stored entries
        /// overwrite in-memory values that have the same key.
        /// </summary>
        public MainThreadSecretState()
        {
            SecretStorage.Instance.LoadState();
        }

        private void GetPassword(JArray args, Action<JToken> sendResponseCallback)
        {
            // args[0] is read as the key, and a missing key answers null. Get does not load first,
            // so before a successful load the table may be empty.
            string keyValue = SecretStorage.Instance.Get(args[0].ToString());
            sendResponseCallback(keyValue);
        }

        private void SetPassword(JArray args, Action<JToken> sendResponseCallback)
        {
            // args[0] is the key and args[1] the value. With fewer than two arguments, the JArray
            // indexer throws here and no response is sent.
            SecretStorage.Instance.Set(args[0].ToString(), args[1].ToString());
            sendResponseCallback(null);
        }
        private void DeletePassword(JArray args, Action<JToken> sendResponseCallback)
        {
            SecretStorage.Instance.Remove(args[0].ToString());
            sendResponseCallback(null);
        }
    }

    public sealed class SecretStorage
    {
        /// <summary>
        /// This is the property name that holds the encrypted XML inside the
        /// "PriteDor.SecretStorage" settings collection.
        /// </summary>
        private const string StorageFileName = "secret-storage.xml";
        public event EventHandler<string> OnPasswordChanged;
        private readonly SecretTable _secrets = new SecretTable();
        // Set once the stored secrets have been read; until then nothing is saved over them.
        private bool _loaded;
        private SecretStorage()
        {
            // Inited is set before any entry is loaded, so every indexer write, including those in
            // LoadState, raises OnPasswordChanged.
            _secrets.Inited = true;
        }
        private static SecretStorage _instance;

        /// <summary>
        /// The instance is created on first access, and all callers share that one object.
        /// </summary>
        public static SecretStorage Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SecretStorage();
                }
                return _instance;
            }
        }
        /// <summary>
        /// A Dictionary whose Add and indexer are hidden with new. They run only when the
        /// variable's static type is SecretTable, so calls through Dictionary or IDictionary, and
        /// Remove, raise no change event.
        /// </summary>
        public class SecretTable : Dictionary<string, string>
        {
            public bool Inited { get; set; }
            // dic[key]=value; 会触发set，下面的方法会拦截并做额外通知逻辑
            public new void Add(string key, string value)
            {
                base.Add(key, value);
                NotifyChange(key);
            }
            // 重载原来的索引器
            public new string this[string key]
            {
                get
                {
                    // A missing key returns null instead of throwing KeyNotFoundException.
                    if (!this.ContainsKey(key))
                    {
                        return null;
                    }
                    return base[key];
                }
                set
                {
                    base[key] = value;
                    NotifyChange(key);
                }
            }

            private void NotifyChange(string key)
            {
                if (Inited)
                {
                    // The event is raised on the singleton, with the table as its sender.
                    Instance.OnPasswordChanged?.Invoke(this, key);
                }
            }
        }

        /// <summary>
        /// Updates memory, tells the host about the change, then saves; a failed save is swallowed,
        /// so the host may see a value that was never persisted. Stored secrets not yet read are
        /// read first.
        /// </summary>
        public void Set(string key, string value)
        {
            // Loading first keeps a stored value from later overwriting this new one, and lets the
            // save below run.
            if (!_loaded)
            {
                LoadState();
            }
            _secrets[key] = value;
            ExtHostSecretState.onDidChangePassword(key);

            this.SaveState();
        }

        public string Get(string key)
        {
            if (!_secrets.TryGetValue(key, out string secret))
            {
                return null;
            }
            return secret;
        }

        /// <summary>
        /// Deleting a missing key does nothing.
        /// </summary>
        public void Remove(string key)
        {
            if (!_loaded)
            {
                LoadState();
            }
            // Dictionary.Remove is not intercepted by SecretTable, so removal raises no
            // OnPasswordChanged; only ExtHostSecretState is told.
            if (_secrets.ContainsKey(key))
            {
                _secrets.Remove(key);
                ExtHostSecretState.onDidChangePassword(key);
                this.SaveState();
            }

        }

        // 从持久化存储中加载数据
        public void LoadState()
        {
            // Any failure to read, decrypt, or parse leaves the table as it was, without surfacing
            // an error, and SaveState writes nothing until a later load succeeds.
            try
            {
                SettingsManager settingsManager = new ShellSettingsManager(ServiceProvider.GlobalProvider);
                SettingsStore store = settingsManager.GetReadOnlySettingsStore(SettingsScope.UserSettings);

                // A missing collection or an empty value counts as a successful load of nothing.
                // _loaded then becomes true, and a later save creates the collection.
                if (store.CollectionExists("PriteDor.SecretStorage"))
                {
                    string scoresXml = store.GetString("PriteDor.SecretStorage", StorageFileName);

                    if (!string.IsNullOrEmpty(scoresXml))
                    {
                        // UnprotectState accepts both encrypted text and plain XML.
                        XElement doc = XElement.Parse(UnprotectState(scoresXml));
                        var scoresElement = doc.Element("Scores");

                        if (scoresElement != null)
                        {
                            foreach (XElement entry in scoresElement.Elements("Entry"))
                            {
                                string key = entry.Attribute("key")?.Value;
                                string value = entry.Attribute("value")?.Value;

                                // Entries with a missing or empty key or value are skipped. The
                                // rest are merged into the table rather than replacing it, so keys
                                // set before loading remain unless they are stored under the same
                                // key.
                                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                                {
                                    _secrets[key] = value;
                                }
                            }
                        }
                    }
                }
                _loaded = true;
            }
            catch (Exception)
            {
                // 如果加载失败，忽略错误并使用空数据
            }
        }

        // 将数据保存到持久化存储中
        public void SaveState()
        {
            if (!_loaded)
            {
                return;
            }
            try
            {
                // 创建XML文档
                XElement doc = new XElement("MapStorage");
                XElement scoresElement = new XElement("Scores");

                // Every entry is written, so the saved value is a full snapshot of the table and
                // replaces the previous one.
                foreach (var item in _secrets)
                {
                    XElement entry = new XElement("Entry");
                    entry.SetAttributeValue("key", item.Key);
                    entry.SetAttributeValue("value", item.Value);
                    scoresElement.Add(entry);
                }

                doc.Add(scoresElement);


                SettingsManager settingsManager = new ShellSettingsManager(ServiceProvider.GlobalProvider);
                WritableSettingsStore store = settingsManager.GetWritableSettingsStore(SettingsScope.UserSettings);

                if (!store.CollectionExists("PriteDor.SecretStorage"))
                {
                    store.CreateCollection("PriteDor.SecretStorage");
                }
                // The value is always written encrypted, even if it was plain XML when loaded.
                store.SetString("PriteDor.SecretStorage", StorageFileName, ProtectState(doc.ToString()));

            }
            catch (Exception)
            {
                // 处理保存错误
            }
        }

        private static string ProtectState(string xml)
        {
            // DPAPI with CurrentUser scope and no extra entropy ties decryption to the same
            // Windows user; base64 turns the bytes into text for a string setting.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(xml), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectState(string stored)
        {
            // Text starting with "<" after leading whitespace is taken as unencrypted XML and
            // returned unchanged. Anything else must be base64 of DPAPI output, or the exception
            // lands in LoadState's catch.
            if (stored.TrimStart().StartsWith("<"))
            {
                return stored;
            }
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }


        public void Dispose()
        {
            // Writes the current table, and does nothing if no load has succeeded.
            SaveState();
        }
    }
}

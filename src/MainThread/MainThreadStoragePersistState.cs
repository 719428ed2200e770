/*
 * Keeps a string-to-string map in memory and mirrors it to an XML file. The file sits in a
 * MainThreadStorage folder next to the Visual Studio 17.0 configuration under local application
 * data. The instance behind Instance is created on first access and loads the file in its
 * constructor. Each Set rewrites the whole file and then calls every registered handler with the
 * changed key. Instance, Initialize, Get, Set and the XML methods throw unless they are called on
 * the Visual Studio UI thread.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// VS window persistens
    /// </summary>
    public class MainThreadStoragePersistState
    {
        private Dictionary<string, string> _state = new Dictionary<string, string>();

        private static MainThreadStoragePersistState _instance;
        /// <summary>
        /// Handlers belong to one instance. Calling Initialize again replaces the instance, so
        /// every registered handler is dropped.
        /// </summary>
        private readonly List<Action<string>> _changeHandlers = new List<Action<string>>();

        /// <summary>
        ///window persist file path（使用 Visual Studio 用户配置目录）
        /// </summary>
        private string SettingsFilePath
        {
            get
            {
                // 获取 Visual Studio 用户配置目录
                string vsConfigPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Microsoft\VisualStudio\17.0_Config");

                // 确保目录存在
                string dir = Path.Combine(vsConfigPath, "MainThreadStorage");
                // Runs on every read of the path, so the folder is recreated if it was removed
                // between saves.
                Directory.CreateDirectory(dir);

                return Path.Combine(dir, "MainThreadStorage.xml");
            }
        }

        public static MainThreadStoragePersistState Instance
        {
            get
            {
                // 显式检查线程
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Instance));
                if (_instance == null)
                    Initialize();
                return _instance;
            }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public MainThreadStoragePersistState()
        {
            LoadFromXml();
        }

        /// <summary>
        /// Creates a new instance unconditionally and reloads the map from disk.
        /// </summary>
        public static void Initialize()
        {
            // 显式检查线程
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Initialize));
            _instance = new MainThreadStoragePersistState();
        }

        /// <summary>
        /// Get State
        /// </summary>
        public string Get(string key)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Get));
            // A missing key returns null instead of throwing.
            _state.TryGetValue(key, out var value);
            return value;
        }

        /// <summary>
        /// Set State
        /// </summary>
        public void Set(string key, string value)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Set));
            // The map changes before the save. If SaveToXml throws, the new value stays in memory
            // and no handler is called.
            _state[key] = value;
            SaveToXml();

            // 通知所有变化监听器
            foreach (var handler in _changeHandlers)
            {
                handler?.Invoke(key);
            }
        }

        /// <summary>
        /// 注册状态变化回调
        /// </summary>
        public void RegisterOnDidChangeValue(Action<string> handler)
        {
            _changeHandlers.Add(handler);
        }

        // 从 XML 加载状态
        private void LoadFromXml()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(LoadFromXml));
            if (!File.Exists(SettingsFilePath))
            {
                _state.Clear();
                return;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(SettingsFilePath);

                // 加载状态映射
                XmlNode stateNode = doc.SelectSingleNode("MapStorage/state");
                // A file without MapStorage/state returns before the map is cleared, so the map
                // keeps its current contents.
                if (stateNode == null) return;

                // 清空现有数据
                _state.Clear();
                var entries = stateNode.SelectNodes("Entry");
                foreach (XmlElement entry in entries)
                {
                    var key = entry.GetAttribute("key");
                    var value = entry.GetAttribute("value");

                    // Entries with an empty key or value are skipped. A value saved as an empty
                    // string therefore reads back as missing after a reload.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        _state[key] = value;
                    }
                }
            }
            catch
            {
                // 解析失败时重置
                _state.Clear();
            }
        }

        // 保存状态到 XML
        private void SaveToXml()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SaveToXml));
            // Rebuilds the document from the whole map on each save, as MapStorage/state/Entry
            // elements with key and value attributes, and overwrites the file.
            XmlDocument doc = new XmlDocument();

            // 创建根节点
            XmlElement root = doc.CreateElement("MapStorage");

            // 保存状态
            XmlElement stateNode = doc.CreateElement("state");
            foreach (var kvp in _state)
            {
                XmlElement entry = doc.CreateElement("Entry");
                entry.SetAttribute("key", kvp.Key);
                entry.SetAttribute("value", kvp.Value);
                stateNode.AppendChild(entry);
            }

            root.AppendChild(stateNode);
            doc.AppendChild(root);

            // 确保目录存在
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));

            // 保存文件
            doc.Save(SettingsFilePath);
        }
    }
}

/*
 * Manages an editable list of string keys with boolean values for one key-value setting.
 * UpdateFromConfigurationItem fills the placeholders, description and pair list from local storage
 * or the item's DefaultValue, without raising ValueChanged. Within this class, the list later
 * changes only through AddCommand and RemoveCommand. Each such change raises ValueChanged with the
 * setting key, a dictionary mapping every key to its ValueString, and the type "object". The
 * NewKey and NewValue setters refresh AddCommand's enabled state by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.Linq;
using System.ComponentModel.Composition.Hosting;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Mef;
using PriteDor.Extension.UI.AdvanceSetting.Models;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MainThread.Command;

namespace PriteDor.Extension.UI.AdvanceSetting.ViewModels
{
    /// <summary>
    /// KeyValue类型设置项的ViewModel，支持键值对列表管理
    /// </summary>
    public class KeyValueViewModel : INotifyPropertyChanged
    {
        private string _title;
        private string _newKey;
        private string _newValue;
        private string _description;
        private bool _hasDescription;
        private string _keyPlaceholder;
        private string _valuePlaceholder;
        private string _statusMessage;
        private bool _hasStatusMessage;
        /// <summary>
        /// Every pair in this list needs a distinct key, because NotifyValueChanged turns the list
        /// into a dictionary keyed by Key.
        /// </summary>
        private ObservableCollection<KeyValuePair> _keyValuePairs;
        /// <summary>
        /// Stays null until an item is loaded, so a change raised before that carries a null
        /// setting key.
        /// </summary>
        private string _settingKey;

        /// <summary>
        /// 构造函数
        /// </summary>
        public KeyValueViewModel()
        {
            KeyValuePairs = new ObservableCollection<KeyValuePair>();
            // AddCommand must exist before NewValue is assigned below. The NewValue setter casts
            // AddCommand to RelayCommand and calls RaiseCanExecuteChanged on it, so with the order
            // reversed the constructor would hit a null reference.
            AddCommand = new RelayCommand(AddKeyValuePair, CanAddKeyValuePair);
            RemoveCommand = new RelayCommand<KeyValuePair>(RemoveKeyValuePair);
            
            // 设置默认占位符
            KeyPlaceholder = "请输入键";
            ValuePlaceholder = "选择true或false";
            
            // 设置默认值
            NewValue = "true";
        }

        #region 属性

        /// <summary>
        /// 标题
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 新键
        /// </summary>
        public string NewKey
        {
            get => _newKey;
            set
            {
                _newKey = value;
                // Raising CanExecuteChanged after each edit is what enables or disables anything
                // bound to AddCommand. RelayCommand never re-queries CanAddKeyValuePair on its
                // own.
                OnPropertyChanged();
                ((RelayCommand)AddCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 新值
        /// </summary>
        public string NewValue
        {
            get => _newValue;
            set
            {
                _newValue = value;
                OnPropertyChanged();
                ((RelayCommand)AddCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 描述（Markdown格式）
        /// </summary>
        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                // HasDescription is updated before the Description notification; a null or empty
                // description sets it false.
                HasDescription = !string.IsNullOrEmpty(value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 是否有描述
        /// </summary>
        public bool HasDescription
        {
            get => _hasDescription;
            set
            {
                _hasDescription = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 键输入框占位符
        /// </summary>
        public string KeyPlaceholder
        {
            get => _keyPlaceholder;
            set
            {
                _keyPlaceholder = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 值输入框占位符
        /// </summary>
        public string ValuePlaceholder
        {
            get => _valuePlaceholder;
            set
            {
                _valuePlaceholder = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 状态消息
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                // Assigning "" sets HasStatusMessage to false. AddKeyValuePair and
                // RemoveKeyValuePair do this after a success to clear an earlier duplicate-key
                // warning.
                HasStatusMessage = !string.IsNullOrEmpty(value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 是否有状态消息
        /// </summary>
        public bool HasStatusMessage
        {
            get => _hasStatusMessage;
            set
            {
                _hasStatusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 键值对列表
        /// </summary>
        public ObservableCollection<KeyValuePair> KeyValuePairs
        {
            get => _keyValuePairs;
            set
            {
                _keyValuePairs = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 设置键
        /// </summary>
        public string SettingKey
        {
            get => _settingKey;
            set
            {
                _settingKey = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region 命令

        /// <summary>
        /// 添加键值对命令
        /// </summary>
        public ICommand AddCommand { get; }

        /// <summary>
        /// 删除键值对命令
        /// </summary>
        public ICommand RemoveCommand { get; }

        #endregion

        #region 事件

        /// <summary>
        /// 值改变事件
        /// </summary>
        public event Action<string, object, string> ValueChanged;

        /// <summary>
        /// 属性改变事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region 方法

        /// <summary>
        /// 判断是否可以添加键值对
        /// </summary>
        private bool CanAddKeyValuePair()
        {
            // Whitespace-only input counts as empty, so a NewKey of "  " disables adding. Keys are
            // not trimmed, so " a" and "a" become different keys later.
            return !string.IsNullOrWhiteSpace(NewKey) && !string.IsNullOrWhiteSpace(NewValue);
        }

        /// <summary>
        /// 添加键值对
        /// </summary>
        private void AddKeyValuePair()
        {
            // The duplicate test is an exact, case-sensitive comparison: with "Foo" in the list,
            // "Foo" is rejected but "foo" is added. Rejecting here keeps keys distinct for the
            // ToDictionary call in NotifyValueChanged.
            if (KeyValuePairs.Any(kvp => kvp.Key == NewKey))
            {
                StatusMessage = "键已存在，请使用不同的键名";
                return;
            }

            // Value becomes true only when NewValue, lower-cased, equals "true". So "True" gives
            // true, while "yes", "1" or null give false.
            var newPair = new KeyValuePair
            {
                Key = NewKey,
                Value = NewValue?.ToLower() == "true"
            };

            KeyValuePairs.Add(newPair);
            
            // 清空输入框
            NewKey = "";
            // Resetting NewKey to "" makes CanAddKeyValuePair false again, so the command stays
            // disabled until a new key is typed. NewValue returns to the constructor's default.
            NewValue = "true";
            StatusMessage = "";
            
            // 通知值改变
            NotifyValueChanged();
        }

        /// <summary>
        /// 删除键值对
        /// </summary>
        private void RemoveKeyValuePair(KeyValuePair pair)
        {
            // A null pair is ignored and raises nothing.
            if (pair != null)
            {
                KeyValuePairs.Remove(pair);
                StatusMessage = "";
                
                // 通知值改变
                NotifyValueChanged();
            }
        }

        /// <summary>
        /// 通知值改变
        /// </summary>
        private void NotifyValueChanged()
        {
            // Builds a fresh dictionary on each call, keyed by Key with each pair's ValueString as
            // the value. An empty list sends an empty dictionary.
            var dictionary = KeyValuePairs.ToDictionary(kvp => kvp.Key, kvp => kvp.ValueString);
            // The type string "object" matches the one UpdateFromConfigurationItem passes when
            // reading the same key back.
            ValueChanged?.Invoke(SettingKey, dictionary, "object");
        }

        #endregion

        #region 初始化方法

        /// <summary>
        /// 从配置项初始化
        /// </summary>
        /// <param name="configItem">配置项，通常是ConfigurationKeyValueItem</param>
        public void UpdateFromConfigurationItem(object configItem)
        {
            // Any other item type is ignored: nothing is reset, and the previous title,
            // placeholders and pairs stay.
            if (configItem is ConfigurationKeyValueItem keyValueItem)
            {
                SettingKey = keyValueItem.SettingKey;
                Title = keyValueItem.SettingKey;
                Description = keyValueItem.MarkdownDescription ?? "";
                // ?? only replaces null, so an item placeholder of "" is kept as is.
                KeyPlaceholder = keyValueItem.KeyPlaceholder ?? "请输入键";
                ValuePlaceholder = keyValueItem.ValuePlaceholder ?? "选择true或false";
                
                // 清空现有键值对
                KeyValuePairs.Clear();
                
                // 读取当前配置
                try
                {
                    // During the load, pairs are added straight to the collection and never
                    // through AddKeyValuePair, so loading raises no ValueChanged and saves
                    // nothing.
                    var container = MefBootstrapper.GetContainer();
                    if (container != null)
                    {
                        var localSettingStorageService = container.GetExportedValue<ILocalSettingStorageService>();
                        if (localSettingStorageService != null)
                        {
                            var currentData = localSettingStorageService.GetConfigContentData(keyValueItem.SettingKey, "object");
                            // Only a JObject counts as stored data; null or any other returned
                            // type falls through to DefaultValue. An empty stored JObject still
                            // counts, so it yields an empty list rather than the defaults.
                            if (currentData is Newtonsoft.Json.Linq.JObject jObject)
                            {
                                // JObject类型，逐个添加键值对
                                foreach (var property in jObject.Properties())
                                {
                                    // Each property's token is turned into text and compared with
                                    // "true" after lower-casing. A stored JSON true or "TRUE"
                                    // gives true, while "no", 0 or a nested object gives false.
                                    var value = property.Value?.ToString()?.ToLower() == "true";
                                    KeyValuePairs.Add(new KeyValuePair { Key = property.Name, Value = value });
                                }
                            }
                            else
                            {
                                // 如果没有存储的数据，使用默认值
                                if (keyValueItem.DefaultValue != null)
                                {
                                    // DefaultValue entries use the same lower-case "true" test, so
                                    // a default of "True" loads as true.
                                    foreach (var kvp in keyValueItem.DefaultValue)
                                    {
                                        var value = kvp.Value?.ToLower() == "true";
                                        KeyValuePairs.Add(new KeyValuePair { Key = kvp.Key, Value = value });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // 如果无法获取存储服务，使用默认值
                            if (keyValueItem.DefaultValue != null)
                            {
                                foreach (var kvp in keyValueItem.DefaultValue)
                                {
                                    var value = kvp.Value?.ToLower() == "true";
                                    KeyValuePairs.Add(new KeyValuePair { Key = kvp.Key, Value = value });
                                }
                            }
                        }
                    }
                    else
                    {
                        // 如果无法获取容器，使用默认值
                        if (keyValueItem.DefaultValue != null)
                        {
                            foreach (var kvp in keyValueItem.DefaultValue)
                            {
                                var value = kvp.Value?.ToLower() == "true";
                                KeyValuePairs.Add(new KeyValuePair { Key = kvp.Key, Value = value });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // 如果读取配置失败，使用默认值
                    if (keyValueItem.DefaultValue != null)
                    {
                        foreach (var kvp in keyValueItem.DefaultValue)
                        {
                            var value = kvp.Value?.ToLower() == "true";
                            KeyValuePairs.Add(new KeyValuePair { Key = kvp.Key, Value = value });
                        }
                    }
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged 实现

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter calls this without
        /// an argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    #region CommandHandler

    /// <summary>
    /// 通用命令实现
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// A null execute action is rejected at once; a null canExecute means the command is always
        /// enabled.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Raised only through RaiseCanExecuteChanged, so owners must call that method whenever the
        /// inputs of canExecute change.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke() ?? true;
        }

        /// <summary>
        /// The non-generic form ignores the parameter.
        /// </summary>
        public void Execute(object parameter)
        {
            _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// 泛型版本的命令实现
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The parameter is cast to T directly. For a reference type T, a null parameter
            // arrives as null, while a parameter of another type throws InvalidCastException.
            return _canExecute?.Invoke((T)parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    #endregion
}

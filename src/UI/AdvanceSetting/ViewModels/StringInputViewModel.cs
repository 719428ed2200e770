/*
 * Holds the text of one free-form string setting. UpdateFromConfigurationItem sets the key, title
 * and description and loads Value from local storage or the item's default, without raising
 * ValueChanged. Edits to Value only raise PropertyChanged. OnLostFocus is what hands the current
 * text to ValueChanged with the type "string", so nothing leaves this class unless that method is
 * called.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Mef;

namespace PriteDor.Extension.UI.AdvanceSetting.ViewModels
{
    /// <summary>
    /// 字符串输入设置项的ViewModel
    /// </summary>
    public class StringInputViewModel : INotifyPropertyChanged
    {
        private string _title;
        private string _value;
        private string _description;
        private bool _hasDescription;
        private string _settingKey;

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
        /// 值
        /// </summary>
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged();
                // 不立即调用ValueChanged，失去焦点时调用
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
                // HasDescription follows the field just assigned, so null or "" sets it false.
                HasDescription = !string.IsNullOrEmpty(_description);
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

        /// <summary>
        /// 值改变事件
        /// </summary>
        public event Action<string, object, string> ValueChanged;

        /// <summary>
        /// 属性改变事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 失去焦点时触发保存
        /// </summary>
        public void OnLostFocus()
        {
            // Raises the event on every call, even when Value is unchanged since the load, and
            // passes Value as it is, without trimming.
            ValueChanged?.Invoke(SettingKey, Value, "string");
        }

        #region 初始化方法

        /// <summary>
        /// 从配置项初始化
        /// </summary>
        /// <param name="configItem">配置项，通常是ConfigurationStringItem</param>
        public void UpdateFromConfigurationItem(object configItem)
        {
            // Any other item type is ignored and leaves SettingKey and Value as they were.
            if (configItem is ConfigurationStringItem stringItem)
            {
                SettingKey = stringItem.SettingKey;
                // The setting key doubles as the displayed title.
                Title = stringItem.SettingKey;
                Description = stringItem.MarkdownDescription ?? "";
                
                // 读取当前配置
                try
                {
                    // Any exception from the container lookup, the service lookup or the read
                    // lands in the catch, which uses the default.
                    var container = MefBootstrapper.GetContainer();
                    if (container != null)
                    {
                        var localSettingStorageService = container.GetExportedValue<ILocalSettingStorageService>();
                        if (localSettingStorageService != null)
                        {
                            var currentValue = localSettingStorageService.GetConfigContentData(stringItem.SettingKey, "string");
                            // Only a null stored value falls back: a stored "" gives "", not
                            // DefaultValue, and a null DefaultValue ends as "". Assigning Value
                            // here raises PropertyChanged but not ValueChanged.
                            Value = currentValue?.ToString() ?? stringItem.DefaultValue ?? "";
                        }
                        else
                        {
                            Value = stringItem.DefaultValue ?? "";
                        }
                    }
                    else
                    {
                        Value = stringItem.DefaultValue ?? "";
                    }
                }
                catch (Exception)
                {
                    // 如果读取配置失败，使用默认值
                    Value = stringItem.DefaultValue ?? "";
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged 实现

        /// <summary>
        /// Each setter calls this with no argument, and CallerMemberName supplies the property
        /// name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Mef;

namespace PriteDor.Extension.UI.AdvanceSetting.ViewModels
{
    /// <summary>
    /// 布尔设置项的ViewModel
    /// </summary>
    public class CheckBoxViewModel : INotifyPropertyChanged
    {
        private string _title;
        private bool _isChecked;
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
        /// 是否选中
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Only the two-way CheckBox binding assigns this, so each assignment is a user's
                // tick and is sent on; loading sets the field instead.
                _isChecked = value;
                OnPropertyChanged();
                ValueChanged?.Invoke(SettingKey, _isChecked, "boolean");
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

        #region 初始化方法

        /// <summary>
        /// 从配置项初始化
        /// </summary>
        /// <param name="configItem">配置项，通常是ConfigurationBoolItem</param>
        public void UpdateFromConfigurationItem(object configItem)
        {
            if (configItem is ConfigurationBoolItem boolItem)
            {
                SettingKey = boolItem.SettingKey;
                Title = boolItem.SettingKey;
                Description = boolItem.MarkdownDescription ?? "";

                // 读取当前配置
                try
                {
                    var localSettingStorageService = MefBootstrapper.GetContainer()?.GetExportedValue<ILocalSettingStorageService>();
                    _isChecked = localSettingStorageService != null
                        ? localSettingStorageService.GetConfigContentData(boolItem.SettingKey, "boolean") as bool? ?? false
                        : boolItem.DefaultValue ?? false;
                }
                catch (Exception)
                {
                    // 如果读取配置失败，使用默认值
                    _isChecked = boolItem.DefaultValue ?? false;
                }
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        #endregion

        #region INotifyPropertyChanged 实现

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

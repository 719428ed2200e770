/*
 * Holds the option list, display labels and current choice for a string setting limited to an
 * enumerated set. UpdateFromConfigurationItem rebuilds Options and OptionLabels from the item,
 * then assigns SelectedValue from storage or the item's default. That path keeps SelectedIndex in
 * step through UpdateSelectedIndex without raising ValueChanged. A choice made through
 * SelectedIndex moves SelectedValue to the matching option and raises ValueChanged with the type
 * "string", which is the only place this class raises that event. After a load, OptionLabels holds
 * the label for each position in Options.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.Mef;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MainThread.Command;

namespace PriteDor.Extension.UI.AdvanceSetting.ViewModels
{
    /// <summary>
    /// 选择设置项的ViewModel
    /// </summary>
    public class SelectViewModel : INotifyPropertyChanged
    {
        private string _title;
        private string _selectedValue;
        private string _description;
        private bool _hasDescription;
        private ObservableCollection<string> _options;
        private ObservableCollection<string> _optionLabels;
        private string _settingKey;
        /// <summary>
        /// -1 means no option is selected; it is also the result when SelectedValue matches no
        /// option.
        /// </summary>
        private int _selectedIndex = -1;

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
        /// 当前选中值
        /// </summary>
        public string SelectedValue
        {
            get => _selectedValue;
            set
            {
                _selectedValue = value;
                OnPropertyChanged();
                UpdateSelectedIndex();
                // Loading assigns this and sends nothing on; a user's pick arrives through
                // SelectedIndex, which raises ValueChanged.
            }
        }

        /// <summary>
        /// 当前选中索引
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Assigning the current index does nothing, so repeated writes from a binding
                // raise no event.
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    OnPropertyChanged();
                    
                    // 根据索引更新SelectedValue
                    if (_selectedIndex >= 0 && _selectedIndex < Options.Count)
                    {
                        // An index outside Options, such as -1, is stored but leaves SelectedValue
                        // unchanged and raises nothing. For Options ["a","b"] with "a" selected,
                        // setting index 1 makes SelectedValue "b" and raises
                        // ValueChanged(SettingKey, "b", "string").
                        var newValue = Options[_selectedIndex];
                        // This compares values rather than indexes. With duplicate options such as
                        // ["x","x"], moving from index 0 to 1 changes the index but raises no
                        // ValueChanged.
                        if (_selectedValue != newValue)
                        {
                            // The field is written directly, not through the SelectedValue setter,
                            // which would run UpdateSelectedIndex again.
                            _selectedValue = newValue;
                            OnPropertyChanged(nameof(SelectedValue));
                            ValueChanged?.Invoke(SettingKey, _selectedValue, "string");
                        }
                    }
                }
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
        /// 选项值列表
        /// </summary>
        public ObservableCollection<string> Options
        {
            // Created on first read, so the getter never returns null, even before a load;
            // OptionLabels works the same way.
            get => _options ?? (_options = new ObservableCollection<string>());
            set
            {
                _options = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 选项显示标签列表
        /// </summary>
        public ObservableCollection<string> OptionLabels
        {
            get => _optionLabels ?? (_optionLabels = new ObservableCollection<string>());
            set
            {
                _optionLabels = value;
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
        /// 更新选中索引
        /// </summary>
        private void UpdateSelectedIndex()
        {
            // With an empty SelectedValue or no options, the index is left as it was, not reset to
            // -1. Otherwise the first exact match wins: Options ["a","b","a"] with "a" gives 0,
            // and a value "c" gives -1.
            if (!string.IsNullOrEmpty(_selectedValue) && Options.Count > 0)
            {
                var index = -1;
                for (int i = 0; i < Options.Count; i++)
                {
                    if (Options[i] == _selectedValue)
                    {
                        index = i;
                        break;
                    }
                }
                
                if (_selectedIndex != index)
                {
                    // Writing the field rather than the property skips the setter's value lookup
                    // and its event.
                    _selectedIndex = index;
                    OnPropertyChanged(nameof(SelectedIndex));
                }
            }
        }

        #region 初始化方法

        /// <summary>
        /// 从配置项初始化
        /// </summary>
        /// <param name="configItem">配置项，通常是ConfigurationStringItem</param>
        public void UpdateFromConfigurationItem(object configItem)
        {
            // Other item types are ignored and leave the current state untouched.
            if (configItem is ConfigurationStringItem stringItem)
            {
                SettingKey = stringItem.SettingKey;
                Title = stringItem.SettingKey;
                Description = stringItem.MarkdownDescription ?? "";
                
                // 清空现有选项
                Options.Clear();
                // Both lists are cleared before the Enum check. An item with a null or empty Enum
                // therefore ends with no options, while SelectedValue keeps whatever it held
                // before.
                OptionLabels.Clear();
                
                // 使用Enum作为选项
                string[] options = null;
                if (stringItem.Enum != null && stringItem.Enum.Length > 0)
                {
                    options = stringItem.Enum;
                }
                
                if (options != null)
                {
                    // 添加选项值
                    foreach (var option in options)
                    {
                        Options.Add(option);
                    }
                    
                    // 使用EnumItemLabels作为显示标签
                    if (stringItem.EnumItemLabels != null && stringItem.EnumItemLabels.Length > 0)
                    {
                        // Labels are matched by position and the loop runs over the options. Extra
                        // labels are dropped and missing ones fall back to the value: Enum
                        // ["a","b","c"] with labels ["A"] gives ["A","b","c"].
                        for (int i = 0; i < options.Length; i++)
                        {
                            if (i < stringItem.EnumItemLabels.Length)
                            {
                                OptionLabels.Add(stringItem.EnumItemLabels[i]);
                            }
                            else
                            {
                                OptionLabels.Add(options[i]); // 如果没有对应的标签，使用选项值
                            }
                        }
                    }
                    else
                    {
                        // 没有标签时，使用选项值作为标签
                        foreach (var option in options)
                        {
                            OptionLabels.Add(option);
                        }
                    }
                    
                    // 读取当前配置
                    try
                    {
                        // Options must be filled before SelectedValue is assigned below, because
                        // its setter looks the value up in Options to set SelectedIndex.
                        var container = MefBootstrapper.GetContainer();
                        if (container != null)
                        {
                            var localSettingStorageService = container.GetExportedValue<ILocalSettingStorageService>();
                            if (localSettingStorageService != null)
                            {
                                // A stored value wins even when it is not one of the options, and
                                // the index then becomes -1. Only a null result falls back to
                                // DefaultValue, and then to "".
                                var currentValue = localSettingStorageService.GetConfigContentData(stringItem.SettingKey, "string");
                                // 确保不为null并设置当前选中值
                                SelectedValue = currentValue?.ToString() ?? stringItem.DefaultValue ?? "";
                            }
                            else
                            {
                                SelectedValue = stringItem.DefaultValue ?? "";
                            }
                        }
                        else
                        {
                            SelectedValue = stringItem.DefaultValue ?? "";
                        }
                    }
                    catch (Exception)
                    {
                        // 如果读取配置失败，使用默认值
                        SelectedValue = stringItem.DefaultValue ?? "";
                    }
                }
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

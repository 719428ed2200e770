using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.UI.AdvanceSetting.Controls;
using PriteDor.Extension.UI.AdvanceSetting.ViewModels;

namespace PriteDor.Extension.UI.AdvanceSetting
{
    /// <summary>
    /// 高级设置窗口，每个设置项一个控件
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Values the user changed while the window was open, by setting key; the last change wins.
        /// </summary>
        private readonly Dictionary<string, object> _changedValues = new Dictionary<string, object>();

        /// <summary>
        /// Raised when the window closes with the values changed in it.
        /// </summary>
        public event Action<Dictionary<string, object>> SettingsSaved;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 按Order排列，为每个设置项创建对应的控件
        /// </summary>
        public void SetConfigurationItems(List<ConfigurationBaseItem> items)
        {
            SettingsPanel.Children.Clear();
            foreach (var item in items.OrderBy(i => i.Order))
            {
                switch (item)
                {
                    case ConfigurationBoolItem:
                        var checkBox = new CheckBoxControl { ConfigurationItem = item };
                        ((CheckBoxViewModel)checkBox.DataContext).ValueChanged += OnValueChanged;
                        SettingsPanel.Children.Add(checkBox);
                        break;
                    case ConfigurationStringItem stringItem when stringItem.Enum != null && stringItem.Enum.Length > 0:
                        var select = new SelectControl { ConfigurationItem = item };
                        ((SelectViewModel)select.DataContext).ValueChanged += OnValueChanged;
                        SettingsPanel.Children.Add(select);
                        break;
                    case ConfigurationStringItem:
                        var input = new StringInputControl { ConfigurationItem = item };
                        ((StringInputViewModel)input.DataContext).ValueChanged += OnValueChanged;
                        SettingsPanel.Children.Add(input);
                        break;
                    case ConfigurationKeyValueItem:
                        var keyValue = new KeyValueControl { ConfigurationItem = item };
                        ((KeyValueViewModel)keyValue.DataContext).ValueChanged += OnValueChanged;
                        SettingsPanel.Children.Add(keyValue);
                        break;
                }
            }
        }

        private void OnValueChanged(string settingKey, object value, string valueType)
        {
            _changedValues[settingKey] = value;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_changedValues.Count > 0)
            {
                SettingsSaved?.Invoke(new Dictionary<string, object>(_changedValues));
            }
        }
    }
}

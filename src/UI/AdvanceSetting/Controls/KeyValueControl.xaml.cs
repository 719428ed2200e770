/*
 * Wraps a KeyValueViewModel the same way the checkbox and select controls wrap theirs.
 * ConfigurationItem feeds UpdateFromConfigurationItem. The view model's ValueChanged events,
 * raised when a pair is added or removed, are forwarded to MainThreadCommands.OnSettingsSaved. The
 * control also copies the view model's KeyPlaceholder into KeyTextBox.Tag, once at construction
 * and again after each item load, so the tag follows the current item's placeholder.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using PriteDor.Extension.Configuration;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MainThread.Command;
using PriteDor.Extension.Mef;
using PriteDor.Extension.UI.AdvanceSetting.ViewModels;

namespace PriteDor.Extension.UI.AdvanceSetting.Controls
{
    /// <summary>
    /// KeyValueControl.xaml 的交互逻辑
    /// </summary>
    public partial class KeyValueControl : UserControl
    {
        public KeyValueControl()
        {
            // Must run before SetPlaceholderText, which writes to KeyTextBox, a field that
            // InitializeComponent fills in.
            InitializeComponent();
            
            // 设置DataContext
            DataContext = new KeyValueViewModel();
            
            // 订阅ViewModel的ValueChanged事件
            if (DataContext is KeyValueViewModel viewModel)
            {
                viewModel.ValueChanged += OnValueChanged;
            }
            
            // 设置TextBox的Tag属性用于显示占位符
            SetPlaceholderText();
        }

        public static readonly System.Windows.DependencyProperty ConfigurationItemProperty =
            System.Windows.DependencyProperty.Register("ConfigurationItem", typeof(object), typeof(KeyValueControl),
                new System.Windows.PropertyMetadata(null, OnConfigurationItemChanged));

        /// <summary>
        /// 配置项属性
        /// </summary>
        public object ConfigurationItem
        {
            get => GetValue(ConfigurationItemProperty);
            set => SetValue(ConfigurationItemProperty, value);
        }

        /// <summary>
        /// 配置项属性改变时的回调
        /// </summary>
        private static void OnConfigurationItemChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is KeyValueControl control && control.DataContext is KeyValueViewModel viewModel)
            {
                // The load comes first so that SetPlaceholderText reads the new item's
                // KeyPlaceholder rather than the previous one.
                viewModel.UpdateFromConfigurationItem(e.NewValue);
                control.SetPlaceholderText();
            }
        }
        
        /// <summary>
        /// When KeyPlaceholder is null or empty, Tag keeps its previous value instead of being
        /// cleared. For example, an item whose KeyPlaceholder is "" passes the view model's ??
        /// fallback unchanged, so the text from the last item stays.
        /// </summary>
        private void SetPlaceholderText()
        {
            if (DataContext is KeyValueViewModel viewModel && !string.IsNullOrEmpty(viewModel.KeyPlaceholder))
            {
                KeyTextBox.Tag = viewModel.KeyPlaceholder;
            }
        }

        private void KeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void ValueComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// 值改变事件处理
        /// </summary>
        private void OnValueChanged(string settingKey, object value, string valueType)
        {
            try
            {
                // 通过MEF获取当前IDE实例的MainThreadCommands
                var container = MefBootstrapper.GetContainer();
                if (container != null)
                {
                    // Picks the first IMainThreadProxy export that is a MainThreadCommands; when
                    // there is none, the change goes nowhere.
                    var mainThreadCommands = container.GetExportedValues<IMainThreadProxy>()
                        .OfType<MainThreadCommands>()
                        .FirstOrDefault();
                        
                    if (mainThreadCommands != null)
                    {
                        // 调用实例方法
                        mainThreadCommands.OnSettingsSaved(settingKey, value, valueType);
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败，由于已经有配置保存的逻辑，这里只是通知
            }
        }
    }
}

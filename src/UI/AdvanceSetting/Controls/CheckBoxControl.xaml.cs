/*
 * Gives itself a new CheckBoxViewModel as DataContext and relays data both ways. A
 * ConfigurationItem assigned to the control goes to the view model to load. Each ValueChanged the
 * view model raises goes to MainThreadCommands.OnSettingsSaved. The constructor's subscription is
 * the only link from the view model's edits to that call.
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
    /// CheckBoxControl.xaml 的交互逻辑
    /// </summary>
    public partial class CheckBoxControl : UserControl
    {
        public CheckBoxControl()
        {
            InitializeComponent();
            
            // 设置DataContext
            DataContext = new CheckBoxViewModel();
            
            // 订阅ViewModel的ValueChanged事件
            if (DataContext is CheckBoxViewModel viewModel)
            {
                viewModel.ValueChanged += OnValueChanged;
            }
        }

        /// <summary>
        /// Typed as object, so WPF stores any value here and the view model decides what it can
        /// load. The metadata makes null the default and sends each change to
        /// OnConfigurationItemChanged.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ConfigurationItemProperty =
            System.Windows.DependencyProperty.Register("ConfigurationItem", typeof(object), typeof(CheckBoxControl),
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
            // The callback reaches the view model only while DataContext is still the instance the
            // constructor created. If DataContext were replaced with another type, a newly
            // assigned item would be ignored.
            if (d is CheckBoxControl control && control.DataContext is CheckBoxViewModel viewModel)
            {
                viewModel.UpdateFromConfigurationItem(e.NewValue);
            }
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
                    // Of all IMainThreadProxy exports, only those that are MainThreadCommands
                    // qualify, and the first one is used. With none, the change is not forwarded.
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

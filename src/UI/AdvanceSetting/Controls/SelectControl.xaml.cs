/*
 * Connects a SelectViewModel to a ConfigurationBaseItem dependency property and forwards the view
 * model's ValueChanged events to MainThreadCommands.OnSettingsSaved. Unlike the checkbox and
 * key-value controls, this property is typed, so WPF rejects any value that is not a
 * ConfigurationBaseItem or null. The view model then loads only values that are a
 * ConfigurationStringItem.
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
    /// SelectControl.xaml 的交互逻辑
    /// </summary>
    public partial class SelectControl : UserControl
    {
        public SelectControl()
        {
            InitializeComponent();
            
            // 设置DataContext
            DataContext = new SelectViewModel();
            
            // 订阅ViewModel的ValueChanged事件
            if (DataContext is SelectViewModel viewModel)
            {
                viewModel.ValueChanged += OnValueChanged;
            }
        }

        /// <summary>
        /// The null default means a fresh control shows no options until an item is assigned.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ConfigurationItemProperty =
            System.Windows.DependencyProperty.Register("ConfigurationItem", typeof(ConfigurationBaseItem), typeof(SelectControl),
                new System.Windows.PropertyMetadata(null, OnConfigurationItemChanged));

        /// <summary>
        /// 配置项属性
        /// </summary>
        public ConfigurationBaseItem ConfigurationItem
        {
            // The cast cannot fail because the registered type already limits stored values to
            // ConfigurationBaseItem or null.
            get => (ConfigurationBaseItem)GetValue(ConfigurationItemProperty);
            set => SetValue(ConfigurationItemProperty, value);
        }

        /// <summary>
        /// 配置项属性改变时的回调
        /// </summary>
        private static void OnConfigurationItemChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectControl control && control.DataContext is SelectViewModel viewModel)
            {
                // Loading an item assigns SelectedValue, which raises no ValueChanged, so setting
                // this property saves nothing.
                viewModel.UpdateFromConfigurationItem(e.NewValue);
            }
        }

        /// <summary>
        /// 值改变事件处理
        /// </summary>
        private void OnValueChanged(string settingKey, object value, string valueType)
        {
            // The event is raised synchronously from the view model's SelectedIndex setter.
            // Catching everything here keeps a failed notification from propagating back into that
            // setter.
            try
            {
                // 通过MEF获取当前IDE实例的MainThreadCommands
                var container = MefBootstrapper.GetContainer();
                if (container != null)
                {
                    // Only the first IMainThreadProxy export that is a MainThreadCommands is used;
                    // with none, the selection is not forwarded.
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

/*
 * A WPF control that edits one string setting through a StringInputViewModel, which it creates in
 * its constructor and sets as DataContext. Setting ConfigurationItem passes the new value to that
 * view model, and losing focus in the input box calls the view model's OnLostFocus. When the view
 * model raises ValueChanged, the key, value and type are handed to
 * MainThreadCommands.OnSettingsSaved, looked up from the MEF container. If DataContext is later
 * replaced by a different object, these paths stop doing anything.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MainThread.Command;
using PriteDor.Extension.Mef;
using PriteDor.Extension.UI.AdvanceSetting.ViewModels;

namespace PriteDor.Extension.UI.AdvanceSetting.Controls
{
    /// <summary>
    /// StringInputControl.xaml 的交互逻辑
    /// </summary>
    public partial class StringInputControl : UserControl
    {
        /// <summary>
        /// ConfigurationItem 依赖属性
        /// </summary>
        public static readonly DependencyProperty ConfigurationItemProperty =
            DependencyProperty.Register("ConfigurationItem", typeof(object), typeof(StringInputControl),
                new PropertyMetadata(null, OnConfigurationItemChanged));

        /// <summary>
        /// ConfigurationItem 属性
        /// </summary>
        public object ConfigurationItem
        {
            get { return GetValue(ConfigurationItemProperty); }
            set { SetValue(ConfigurationItemProperty, value); }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public StringInputControl()
        {
            InitializeComponent();

            // 初始化ViewModel
            DataContext = new StringInputViewModel();

            // 监听值变更事件
            if (DataContext is StringInputViewModel viewModel)
            {
                // The handler is attached only to the view model created here; a view model
                // assigned later would not be listened to.
                viewModel.ValueChanged += OnValueChanged;
            }
        }

        /// <summary>
        /// 配置项属性变更事件处理
        /// </summary>
        private static void OnConfigurationItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The view model is set up before any binding can set the property, so this cast
            // succeeds unless DataContext was replaced.
            if (d is StringInputControl control && control.DataContext is StringInputViewModel viewModel)
            {
                viewModel.UpdateFromConfigurationItem(e.NewValue);
            }
        }

        /// <summary>
        /// 输入框失去焦点事件处理
        /// </summary>
        private void InputTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is StringInputViewModel viewModel)
            {
                // Focus loss is forwarded as-is; what it triggers is decided by the view model.
                viewModel.OnLostFocus();
            }
        }

        /// <summary>
        /// 处理值变更事件
        /// </summary>
        private void OnValueChanged(string settingKey, object value, string valueType)
        {
            // With no container, or no MainThreadCommands among the exports, the change is dropped
            // without notice. Exceptions are swallowed, so a failed save never reaches the view
            // model.
            try
            {
                // 获取主线程代理服务
                var container = MefBootstrapper.GetContainer();
                if (container != null)
                {
                    // Of all IMainThreadProxy exports, the first that is a MainThreadCommands
                    // instance is used.
                    var mainThreadCommands = container.GetExportedValues<IMainThreadProxy>().OfType<MainThreadCommands>().FirstOrDefault();
                    if (mainThreadCommands != null)
                    {
                        // 调用OnSettingsSaved方法进行配置保存
                        mainThreadCommands.OnSettingsSaved(settingKey, value, valueType);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}

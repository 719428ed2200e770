/*
 * A modal WPF window that lists options in a combo box and opens its drop-down once loaded. The
 * first selection of a QuickPickItem runs the callback once and closes the window with
 * DialogResult true. Escape, or losing activation before a selection, closes it with false and
 * never calls the callback. _isSelectionMade and _isClosing keep these paths from running twice
 * when one close triggers another event. ShowSelectModal fills a view model, picks an owner and
 * blocks in ShowDialog until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension.MainThread.quickopen;

namespace PriteDor.Extension.UI.SelectModal
{
    /// <summary>
    /// SelectModal窗口的CodeBehind，负责处理UI事件和数据绑定
    /// </summary>
    public partial class SelectModalWindow : Window
    {
        private readonly SelectModalViewModel _viewModel;
        private readonly Action<QuickPickItem> _onItemSelected;
        /// <summary>
        /// Set on the first selection. It keeps the callback to one call per window and stops
        /// Deactivated from starting a second close.
        /// </summary>
        private bool _isSelectionMade = false;
        /// <summary>
        /// Guards CloseWindow so that Close is started only once, even if Deactivated fires while
        /// the window is already closing.
        /// </summary>
        private bool _isClosing = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="viewModel">ViewModel实例</param>
        /// <param name="onItemSelected">项选择回调</param>
        public SelectModalWindow(SelectModalViewModel viewModel, Action<QuickPickItem> onItemSelected)
        {
            InitializeComponent();

            // A view model is required; a null callback is allowed and makes selection just close
            // the window.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _onItemSelected = onItemSelected;

            DataContext = _viewModel;

            // 设置窗口加载事件来控制初始焦点
            Loaded += (s, e) =>
            {
                // 确保ComboBox获取焦点并打开下拉框
                OptionsComboBox.Focus();
                // 自动展开下拉框
                OptionsComboBox.IsDropDownOpen = true;
            };
        }

        /// <summary>
        /// 下拉框选择改变事件处理
        /// </summary>
        private void OptionsComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the selection also raises this event, but with a null SelectedItem, which
            // the pattern test rejects. The view model starts with no selection, so opening the
            // dialog does not fire it.
            if (OptionsComboBox.SelectedItem is QuickPickItem selectedItem && !_isSelectionMade)
            {
                _isSelectionMade = true; // 防止重复处理
                try
                {
                    // The callback runs while the modal window is still open. Its exceptions are
                    // swallowed, and finally closes the window either way.
                    _onItemSelected?.Invoke(selectedItem);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // 选择完成后关闭窗口
                    CloseWindow(true);
                }
            }
        }

        /// <summary>
        /// 窗口按键处理
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the window with DialogResult false, without calling the callback.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // 按ESC键关闭窗口
                CloseWindow(false);
            }
        }

        /// <summary>
        /// 窗口失去焦点时关闭
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            // 当窗口失去焦点时，关闭窗口（只有在未完成选择时）
            if (!_isSelectionMade)
            {
                // Clicking outside the window counts as cancelling. After a selection, the flag
                // leaves closing to the selection handler.
                CloseWindow(false);
            }
        }

        /// <summary>
        /// 安全关闭窗口的方法
        /// </summary>
        /// <param name="dialogResult">对话框结果</param>
        private void CloseWindow(bool? dialogResult)
        {
            // Acts only on a loaded window that is not already closing. A null argument leaves
            // DialogResult unset. Setting DialogResult throws InvalidOperationException when the
            // window was not shown as a dialog; in that case the catch closes it without a result.
            try
            {
                if (this.IsLoaded && !_isClosing)
                {
                    _isClosing = true; // 防止重复关闭

                    if (dialogResult.HasValue)
                    {
                        DialogResult = dialogResult.Value;
                    }

                    Close();
                }
            }
            catch (InvalidOperationException)
            {
                // 设置DialogResult失败时，直接尝试关闭窗口
                try
                {
                    Close();
                }
                catch
                {
                    // 最后的尝试失败，忽略异常
                }
            }
        }

        /// <summary>
        /// 显示选择对话框
        /// </summary>
        /// <param name="options">选项列表</param>
        /// <param name="title">标题</param>
        /// <param name="onItemSelected">选择回调</param>
        /// <param name="owner">父窗口</param>
        public static void ShowSelectModal(
            List<QuickPickItem> options,
            string title,
            Action<QuickPickItem> onItemSelected,
            Window owner = null)
        {
            // 确保在UI线程执行
            ThreadHelper.ThrowIfNotOnUIThread();

            // Returns before any window exists, so an empty list shows nothing.
            if (options == null || options.Count == 0)
            {
                return;
            }

            // 创建ViewModel
            var viewModel = new SelectModalViewModel();
            // The view model is filled before the window is built, so the combo box binds to
            // complete options by the time Loaded opens it.
            viewModel.SetOptions(options, title);

            // 创建窗口
            var window = new SelectModalWindow(viewModel, onItemSelected);

            // 设置Owner
            if (owner != null)
            {
                window.Owner = owner;
            }
            else
            {
                // 尝试获取VS的主窗口作为Owner
                try
                {
                    // Falls back to the application's main window. If that throws, for example
                    // when there is no current Application, the dialog is shown without an owner.
                    window.Owner = Application.Current.MainWindow;
                }
                catch
                {
                    // 忽略获取Owner失败的情况
                }
            }

            // 显示窗口
            window.ShowDialog();
        }
    }
}

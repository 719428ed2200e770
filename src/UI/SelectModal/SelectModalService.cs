/*
 * A shared MEF service that shows the selection dialog on the UI thread. ShowSelectModal checks
 * the thread, returns on null or empty options, and lets SelectModalWindow build and show the
 * modal window, swallowing its exceptions. ShowSelectModalAsync first switches to the main thread,
 * so it can be called from background code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension.MainThread.quickopen;

namespace PriteDor.Extension.UI.SelectModal
{
    /// <summary>
    /// 选择框服务，负责管理选择对话框的显示和交互
    /// </summary>
    [Export(typeof(SelectModalService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SelectModalService
    {
        /// <summary>
        /// 显示选择框
        /// </summary>
        /// <param name="options">选项列表</param>
        /// <param name="title">标题</param>
        /// <param name="onItemSelected">选择回调</param>
        /// <param name="owner">父窗口</param>
        public void ShowSelectModal(
            List<QuickPickItem> options,
            string title = "请选择",
            Action<QuickPickItem> onItemSelected = null,
            Window owner = null)
        {
            // 确保在UI线程执行
            ThreadHelper.ThrowIfNotOnUIThread();

            // Returns before any window is created, so an empty list shows nothing and never calls
            // the callback.
            if (options == null || options.Count == 0)
            {
                return;
            }

            // ShowDialog inside blocks until the dialog closes, so this method returns only after
            // the user has chosen or dismissed it. Any exception it raises is swallowed here.
            try
            {
                // 显示选择框
                SelectModalWindow.ShowSelectModal(options, title, onItemSelected, owner);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 异步显示选择框
        /// </summary>
        /// <param name="options">选项列表</param>
        /// <param name="title">标题</param>
        /// <param name="onItemSelected">选择回调</param>
        /// <param name="owner">父窗口</param>
        /// <returns>异步任务</returns>
        public async Task ShowSelectModalAsync(
            List<QuickPickItem> options,
            string title = "请选择",
            Action<QuickPickItem> onItemSelected = null,
            Window owner = null)
        {
            // 切换到主线程
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // After the switch, the thread check in ShowSelectModal passes. The returned task
            // completes once the dialog is closed.
            ShowSelectModal(options, title, onItemSelected, owner);
        }
    }
}

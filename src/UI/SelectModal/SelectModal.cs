/*
 * Static entry points that resolve the shared SelectModalService from the MEF container and pass
 * the call through to it. Every exception, including a failed resolution, is swallowed, so callers
 * never see an error. A dialog that could not be shown simply does not appear.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriteDor.Extension.MainThread.quickopen;
using PriteDor.Extension.Mef;

namespace PriteDor.Extension.UI.SelectModal
{
    /// <summary>
    /// SelectModal 扩展方法类，简化接口使用
    /// </summary>
    public static class SelectModal
    {
        /// <summary>
        /// 显示选择框（简化版本）
        /// </summary>
        /// <param name="options">选项列表</param>
        /// <param name="title">标题</param>
        /// <param name="onItemSelected">选择回调</param>
        public static void Show(
            List<QuickPickItem> options,
            string title = "请选择",
            Action<QuickPickItem> onItemSelected = null)
        {
            // Must be called on the UI thread: elsewhere the service's thread check throws, this
            // catch swallows it, and no dialog shows. Off the UI thread, use ShowAsync.
            try
            {
                // 通过MEF容器获取服务实例并显示选择框
                var modalService = MefBootstrapper.Resolve<SelectModalService>();
                modalService?.ShowSelectModal(options, title, onItemSelected);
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
        public static async Task ShowAsync(
            List<QuickPickItem> options,
            string title = "请选择",
            Action<QuickPickItem> onItemSelected = null)
        {
            // The service switches to the UI thread itself, so this can be called from any thread.
            // The task finishes only after the dialog closes, because the service waits on
            // ShowDialog.
            try
            {
                // 通过MEF容器获取服务实例并显示选择框
                var modalService = MefBootstrapper.Resolve<SelectModalService>();
                if (modalService != null)
                {
                    await modalService.ShowSelectModalAsync(options, title, onItemSelected);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

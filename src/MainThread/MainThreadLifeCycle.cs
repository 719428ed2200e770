/*
 * Handles the host's readiness notices. "$onRPCReady" marks configuration ready and starts
 * workspace setup, and "$onExtensionReady" shows the tool window and tells the webview manager
 * that the host is ready. Workspace setup is tried once right away. If WorkspaceManager reports a
 * workspace of type None, a timer polls again every second until a valid workspace appears or 60
 * attempts pass. The timer, the attempt count and the retry flag are static and guarded by one
 * lock, so only one retry run exists across all instances.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.Views.ToolWindow;
using PriteDor.Extension.Views.WebView;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadLifeCycle : MainThreadProxy, IMainThreadProxy
    {
        private const string RPC_READY = "$onRPCReady";
        private const string EXT_READY = "$onExtensionReady";
        
        // Workspace初始化重试相关字段
        private static Timer _workspaceRetryTimer = null;
        /// <summary>
        /// Counts timer ticks in the current run; StartRetryTimer and StopRetryTimer both reset it.
        /// </summary>
        private static int _retryAttempts = 0;
        private static bool _isRetrying = false;
        private static readonly object _retryLock = new object();
        /// <summary>
        /// With a 500 ms first delay and a 1000 ms period, the 60th tick falls about 59.5 seconds
        /// after the timer starts.
        /// </summary>
        private const int MaxRetryAttempts = 60; // 最多重试60次（约1分钟）

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case RPC_READY:
                    OnRPCReady(sendResponseCallback);
                    break;
                case EXT_READY:
                    OnExtReady(sendResponseCallback);
                    break;
                default:
                    break;
            }
        }

        private void OnRPCReady(Action<JToken> sendResponseCallback)
        {
            ExtHostLifeCycle.OnConfigReady();
            
            // 初始化工作区，增加重试机制
            TryInitializeWorkspaceWithRetry();

            // The reply does not wait for the retries; workspace setup may finish later on a
            // thread-pool thread from the timer.
            sendResponseCallback(null);
        }

        /// <summary>
        /// 尝试初始化工作区，如果失败则启动重试机制
        /// </summary>
        private void TryInitializeWorkspaceWithRetry()
        {
            // 先尝试立即获取工作区
            var workspaceInfo = WorkspaceManager.GetWorkspaceInfo();
            // Success needs a non-null, valid info whose type is not None, and StopRetryTimer then
            // ends any run left from an earlier call. A null result, or an invalid one of another
            // type, starts no retries and leaves the workspace uninitialized.
            if (workspaceInfo != null && workspaceInfo.IsValid() && workspaceInfo.Type != WorkspaceType.None)
            {
                // 成功获取，直接初始化
                ExtHostWorkspace.InitializeWorkspace();
                StopRetryTimer();
                return;
            }

            // 如果第一次尝试失败（返回Unknown类型），启动重试机制
            if (workspaceInfo != null && workspaceInfo.Type == WorkspaceType.None)
            {
                // 启动定时重试
                StartRetryTimer();
            }
        }

        /// <summary>
        /// 启动重试定时器
        /// </summary>
        private void StartRetryTimer()
        {
            lock (_retryLock)
            {
                // An existing timer or run is kept as it is, so repeated ready notices do not
                // restart the count.
                if (_workspaceRetryTimer != null || _isRetrying)
                {
                    return; // 已经在重试中
                }

                _retryAttempts = 0;
                _isRetrying = true;
                
                // 每1000毫秒（1秒）重试一次，首次延迟500毫秒
                _workspaceRetryTimer = new Timer(_ => OnRetryTimerCallback(), null, 500, 1000);
            }
        }

        /// <summary>
        /// 停止重试定时器
        /// </summary>
        private void StopRetryTimer()
        {
            lock (_retryLock)
            {
                if (_workspaceRetryTimer != null)
                {
                    // Disposing stops further ticks, and a tick already queued finds _isRetrying
                    // false and returns.
                    _workspaceRetryTimer.Dispose();
                    _workspaceRetryTimer = null;
                }
                _retryAttempts = 0;
                _isRetrying = false;
            }
        }

        /// <summary>
        /// 重试定时器回调
        /// </summary>
        private void OnRetryTimerCallback()
        {
            // This does not block: if another tick still holds the lock, this tick is skipped
            // rather than queued, so slow workspace lookups never overlap.
            if (!Monitor.TryEnter(_retryLock))
            {
                return;
            }

            try
            {
                if (!_isRetrying || _workspaceRetryTimer == null)
                {
                    return;
                }

                // The count rises before the lookup, so ticks that throw still move toward the
                // limit.
                _retryAttempts++;

                // 尝试获取工作区
                var workspaceInfo = WorkspaceManager.GetWorkspaceInfo(true);
                
                // 检查是否成功获取到有效的工作区
                if (workspaceInfo != null && workspaceInfo.IsValid() && workspaceInfo.Type != WorkspaceType.None)
                {
                    // 成功获取到有效的工作区，初始化
                    ExtHostWorkspace.InitializeWorkspace();
                    // This thread already holds _retryLock here, and Monitor locks are re-entrant
                    // for the same thread, so the lock inside StopRetryTimer does not block.
                    StopRetryTimer();
                    return;
                }

                // 如果达到最大重试次数，放弃重试（此时再获取一次）
                if (_retryAttempts >= MaxRetryAttempts)
                {
                    // Unlike the earlier ticks, this last attempt accepts any valid info whatever
                    // its type; the timer stops either way.
                    workspaceInfo = WorkspaceManager.GetWorkspaceInfo();
                    if (workspaceInfo != null && workspaceInfo.IsValid())
                    {
                        ExtHostWorkspace.InitializeWorkspace();
                    }
                    StopRetryTimer();
                }
            }
            catch (Exception)
            {
                // 重试过程中发生异常，继续重试直到达到最大次数
                if (_retryAttempts >= MaxRetryAttempts)
                {
                    StopRetryTimer();
                }
            }
            finally
            {
                Monitor.Exit(_retryLock);
            }
        }

        private async Task OnExtReady(Action<JToken> sendResponseCallback)
        {
            // 获取当前的工作区
            var workspaceInfo = WorkspaceManager.GetWorkspaceInfo();
            
            try
            {
                PriteDorToolWindow.ShowToolWindow();
                // This host learns of the chat view once, so that it sends the page.
                WebviewBrowserManager.OnHostReady();
            }
            finally
            {
                // Answered even when the window fails to show.
                sendResponseCallback(null);
            }
        }
    }
}

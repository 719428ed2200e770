/*
 * Sends $initializeWorkspace to the extension host once for each distinct workspace, with a delay
 * for the default shared workspace and a shared task for callers waiting on a real workspace. All
 * state is static. The first access to the class starts a one-shot timer that calls
 * InitializeWorkspace after three minutes, and before that point InitializeWorkspace turns away
 * the default shared workspace. Sending a real workspace disposes the timer and completes the task
 * that WaitForInitializationAsync callers await. ResetInitialization forgets what was sent and
 * cancels waiters unless the last workspace was the default shared one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Logging;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public class ExtHostWorkspace
    {
        // 初始化状态跟踪
        private static bool _isInitialized = false;
        /// <summary>
        /// The type and path last sent; together with _isInitialized they decide whether a call
        /// repeats an earlier initialization.
        /// </summary>
        private static WorkspaceType _lastInitializedType = WorkspaceType.None;
        private static string _lastInitializedPath = null;
        /// <summary>
        /// Stops overlapping InitializeWorkspace runs; it is set and cleared under _initLock.
        /// </summary>
        private static bool _isInitializing = false;
        /// <summary>
        /// Guards _isInitializing, _delayTimerTriggered, the timer and the completion source;
        /// _isInitialized and the last type and path are also written outside it in
        /// InitializeWorkspace.
        /// </summary>
        private static readonly object _initLock = new object();

        // 启动时间记录（用于计算延迟）
        private static readonly DateTime _startupTime = DateTime.Now;

        // 默认工作区延迟时间（默认3分钟）
        private static readonly TimeSpan DefaultWorkspaceDelayPeriod = TimeSpan.FromMinutes(3);

        // 延迟定时器（用于在3分钟后自动触发工作区初始化）
        private static System.Threading.Timer _delayTimer = null;

        // 定时器触发标志
        private static bool _delayTimerTriggered = false;

        // 工作区初始化完成通知（支持多个等待者）
        private static TaskCompletionSource<bool> _initializationCompletionSource = null;

        // 静态构造函数 - 在类第一次被访问时执行
        static ExtHostWorkspace()
        {
            // Static field initializers run before this body, so _startupTime is taken just before
            // the timer starts. The callback runs on a thread-pool thread, not the UI thread.
            _delayTimer = new System.Threading.Timer(
                callback: _ => OnDelayTimerCallback(),
                state: null,
                dueTime: DefaultWorkspaceDelayPeriod,
                period: Timeout.InfiniteTimeSpan // 只触发一次
            );

            Logger.Info(typeof(ExtHostWorkspace), $"默认工作区延迟定时器已启动，将在 {DefaultWorkspaceDelayPeriod.TotalMinutes} 分钟后触发");
        }

        // 延迟定时器回调
        private static void OnDelayTimerCallback()
        {
            lock (_initLock)
            {
                if (_delayTimerTriggered)
                {
                    return;
                }

                // Set before the work starts, so a second entry returns at once even while the
                // first is still running.
                _delayTimerTriggered = true;
            }

            try
            {
                Logger.Info(typeof(ExtHostWorkspace), $"默认工作区延迟定时器触发（{DefaultWorkspaceDelayPeriod.TotalMinutes} 分钟后）");


                // The timer started after _startupTime was taken, so the elapsed-time check in
                // InitializeWorkspace is expected to let a default shared workspace through from
                // here on.
                if (!_isInitialized)
                {
                    Logger.Info(typeof(ExtHostWorkspace), "工作区尚未初始化，主动触发初始化");
                    InitializeWorkspace();
                }
                else
                {
                    Logger.Info(typeof(ExtHostWorkspace), $"工作区已初始化为 [{_lastInitializedType}]，无需再次初始化");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostWorkspace), $"延迟定时器回调异常: {ex.Message}");
            }
            finally
            {
                // 释放定时器资源
                // Under the lock, like the disposal in InitializeWorkspace, so neither sees the
                // timer between the other's check and its null.
                lock (_initLock)
                {
                    if (_delayTimer != null)
                    {
                        _delayTimer.Dispose();
                        _delayTimer = null;
                    }
                }
            }
        }

        /// <summary>
        /// 初始化工作区（支持定时器延迟策略）
        /// </summary>
        public static void InitializeWorkspace()
        {
            // A concurrent second call returns at once instead of waiting, and it does not retry
            // after the first one finishes.
            lock (_initLock)
            {
                if (_isInitializing)
                {
                    Logger.Info(typeof(ExtHostWorkspace), "正在初始化中，跳过并发调用");
                    return;
                }
                _isInitializing = true;
            }

            try
            {
                // 获取工作区信息
                var workspaceInfo = WorkspaceManager.GetWorkspaceInfo(false);
                // Every early return below still passes through finally, which clears
                // _isInitializing.
                if (workspaceInfo == null || !workspaceInfo.IsValid())
                {
                    Logger.Warn(typeof(ExtHostWorkspace), "未找到有效的工作区，跳过初始化");
                    return;
                }

                // 如果是None类型，说明工作区打开完成的消息还未处理，跳过
                if (workspaceInfo.Type == WorkspaceType.None)
                {
                    // Returns before the timer handling, so a None workspace neither stops the
                    // timer nor counts as initialized.
                    Logger.Info(typeof(ExtHostWorkspace), "工作区类型为 None，等待真实工作区加载");
                    return;
                }



                // 检查默认工作区初始化策略（使用定时器机制）
                if (workspaceInfo.Type == WorkspaceType.DefaultShared)
                {
                    // A call 90 s after class load sees 90 s < 180 s and returns without sending;
                    // a call at 200 s goes on.
                    var elapsedSinceStartup = DateTime.Now - _startupTime;
                    if (elapsedSinceStartup < DefaultWorkspaceDelayPeriod)
                    {
                        Logger.Info(typeof(ExtHostWorkspace),
                            $"默认工作区延迟策略：启动后 {elapsedSinceStartup.TotalSeconds:F1} 秒，" +
                            $"未达到 {DefaultWorkspaceDelayPeriod.TotalMinutes} 分钟，跳过默认工作区初始化");
                        // 定时器已经在后台运行，状态继续为 None
                        // 定时器会在 3 分钟后自动触发初始化
                        return;
                    }
                    Logger.Info(typeof(ExtHostWorkspace),
                        $"默认工作区延迟策略：已超过 {DefaultWorkspaceDelayPeriod.TotalMinutes} 分钟，允许初始化默认工作区");
                }

                // 如果不是默认工作区，停止延迟定时器（已经触发了真实工作区，不需要延迟）
                if (workspaceInfo.Type != WorkspaceType.DefaultShared && _delayTimer != null)
                {
                    lock (_initLock)
                    {
                        if (_delayTimer != null)
                        {
                            _delayTimer.Dispose();
                            _delayTimer = null;
                            Logger.Info(typeof(ExtHostWorkspace),
                                $"检测到真实工作区，停止默认工作区延迟定时器");
                        }
                    }
                }

                // 检查初始化状态
                if (_isInitialized && _lastInitializedType == workspaceInfo.Type)
                {
                    // 对于Opened类型，检查路径是否变更
                    if (workspaceInfo.Type != WorkspaceType.DefaultShared)
                    {
                        if (_lastInitializedPath == workspaceInfo.Path)
                        {
                            Logger.Info(typeof(ExtHostWorkspace), $"工作区已初始化 [{workspaceInfo.Type}] {workspaceInfo.Path}，跳过重复初始化");
                            return;
                        }

                        Logger.Info(typeof(ExtHostWorkspace), $"检测到同类型工作区路径变更: {_lastInitializedPath} -> {workspaceInfo.Path}，重新初始化");
                        // 路径变化了，继续执行初始化
                    }
                }
                else if (_isInitialized && _lastInitializedType != workspaceInfo.Type)
                {
                    Logger.Info(typeof(ExtHostWorkspace), $"检测到工作区类型变更: [{_lastInitializedType}] -> [{workspaceInfo.Type}]，重新初始化");
                    // 类型变化了，继续执行初始化
                }

                // 构建工作区数据
                var workspacePath = workspaceInfo.Path;
                var workspaceName = workspaceInfo.Name;

                // 验证工作区有效性
                if (string.IsNullOrEmpty(workspacePath) || string.IsNullOrEmpty(workspaceName))
                {
                    Logger.Warn(typeof(ExtHostWorkspace), "工作区路径或名称为空，跳过初始化");
                    return;
                }

                // 创建工作区文件夹对象
                var firstFolder = new WorkspaceFolder(
                    new Uri(workspacePath).ToString(),
                    workspaceName,
                    0
                );

                // The host always receives a single folder, at index 0.
                var workspaceFolderData = new WorkspaceFolderData(new List<WorkspaceFolder> { firstFolder });

                // 检查项目是否被信任
                var isTrusted = CheckProjectTrusted(workspacePath);

                // 构建RPC消息
                var jsonArray = new JArray(
                    JToken.FromObject(workspaceFolderData),
                    isTrusted
                );

                Logger.Info(typeof(ExtHostWorkspace), $"初始化工作区: {workspaceInfo.ToString()}");

                // 发送RPC请求
                RPCControllerHelper.GetRPCController().SendRequest(
                    "ExtHostWorkspace",
                    "$initializeWorkspace",
                    jsonArray
                );

                // 只有完整工作区才标记为已初始化
                _isInitialized = true;
                _lastInitializedType = workspaceInfo.Type;
                _lastInitializedPath = workspaceInfo.Path;

                // 通知等待者：工作区初始化已完成（只通知真实工作区的情况）
                if (workspaceInfo.Type != WorkspaceType.DefaultShared)
                {
                    // TrySetResult releases every caller awaiting the shared task at once; if no
                    // waiter ever created a source, there is nothing to complete.
                    lock (_initLock)
                    {
                        if (_initializationCompletionSource != null && !_initializationCompletionSource.Task.IsCompleted)
                        {
                            _initializationCompletionSource.TrySetResult(true);
                            Logger.Info(typeof(ExtHostWorkspace), $"已通知等待者：真实工作区 [{workspaceInfo.Type}] 初始化完成");
                        }
                    }
                }
                else
                {
                    Logger.Info(typeof(ExtHostWorkspace), "默认工作区初始化完成，但不通知等待者（继续等待真实工作区）");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostWorkspace), $"初始化工作区异常: {ex.Message}");
            }
            finally
            {
                lock (_initLock)
                {
                    _isInitializing = false;
                }
            }
        }

        /// <summary>
        /// Returns true once a real workspace, not the default shared one, has been initialized,
        /// and false on timeout, cancellation or fault. The default of 180000 ms is the same three
        /// minutes as the default-workspace delay; zero or less waits with no limit.
        /// </summary>
        public static async Task<bool> WaitForInitializationAsync(int timeoutMs = 180000)
        {

            // 真实工作区已经初始化完成直接返回
            if (_isInitialized && _lastInitializedType != WorkspaceType.DefaultShared)
            {
                Logger.Info(typeof(ExtHostWorkspace), $"真实工作区 [{_lastInitializedType}] 已初始化，无需等待");
                return true;
            }

            // 如果当前是默认工作区且已经初始化，也需要继续等待真实工作区（通常在定时器触发之前是不会到这里的）
            if (_isInitialized && _lastInitializedType == WorkspaceType.DefaultShared)
            {
                // Falls through, since initializing the default shared workspace does not satisfy
                // waiters.
                Logger.Info(typeof(ExtHostWorkspace), $"当前为默认工作区，继续等待真实工作区初始化");
                // 继续等待，不返回
            }

            // 获取或创建完成通知源
            TaskCompletionSource<bool> completionSource;
            // Callers that arrive while the task is pending share it; a finished task is replaced,
            // so a new wait is not answered by an old result or a cancellation.
            lock (_initLock)
            {
                // 如果没有等待源，或者等待源已完成，创建新的
                if (_initializationCompletionSource == null || _initializationCompletionSource.Task.IsCompleted)
                {
                    _initializationCompletionSource = new TaskCompletionSource<bool>();
                }

                // 获取当前等待源（多个调用者共享）
                completionSource = _initializationCompletionSource;
            }

            // 再次检查，避免在创建等待源期间已完成初始化
            if (_isInitialized && _lastInitializedType != WorkspaceType.DefaultShared)
            {
                Logger.Info(typeof(ExtHostWorkspace), $"真实工作区 [{_lastInitializedType}] 已初始化，无需等待");
                return true;
            }

            try
            {
                // 等待初始化完成通知
                if (timeoutMs > 0)
                {
                    var timeoutTask = Task.Delay(timeoutMs);
                    // Task.Delay is not cancelled when the completion task wins; it simply runs
                    // out later.
                    var completedTask = await Task.WhenAny(completionSource.Task, timeoutTask).ConfigureAwait(false);

                    if (completedTask == completionSource.Task)
                    {
                        // A task cancelled by ResetInitialization finishes as Canceled, reaches
                        // here and returns false.
                        if (completionSource.Task.Status == TaskStatus.RanToCompletion)
                        {
                            Logger.Info(typeof(ExtHostWorkspace), "工作区初始化完成");
                            return true;
                        }
                        else
                        {
                            Logger.Warn(typeof(ExtHostWorkspace), $"工作区初始化任务异常: {completionSource.Task.Status}");
                            return false;
                        }
                    }
                    else
                    {
                        Logger.Warn(typeof(ExtHostWorkspace), $"等待工作区初始化超时（{timeoutMs}ms）");
                        return false;
                    }
                }
                else
                {
                    // 无超时等待
                    await completionSource.Task.ConfigureAwait(false);
                    Logger.Info(typeof(ExtHostWorkspace), "工作区初始化完成（无超时）");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostWorkspace), $"等待工作区初始化异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 重置工作区初始化状态（用于测试或重新初始化）
        /// </summary>
        public static void ResetInitialization()
        {
            // Clearing the record makes the next InitializeWorkspace send again, even for the same
            // path.
            lock (_initLock)
            {
                // 如果当前是默认工作区，保留等待任务TaskCompletionSource
                // 这样调用者可以继续等待真正的工作区初始化
                var wasDefaultWorkspace = _lastInitializedType == WorkspaceType.DefaultShared;

                _isInitialized = false;
                _lastInitializedType = WorkspaceType.None;
                _lastInitializedPath = null;

                // 只在非默认工作区场景下清理等待任务
                if (!wasDefaultWorkspace)
                {
                    if (_initializationCompletionSource != null && !_initializationCompletionSource.Task.IsCompleted)
                    {
                        // Waiters see the task as Canceled and return false.
                        _initializationCompletionSource.TrySetCanceled();
                    }
                    _initializationCompletionSource = null;
                    Logger.Info(typeof(ExtHostWorkspace), "工作区初始化状态已重置（取消等待任务）");
                }
                else
                {
                    // The pending task is kept, so callers that started waiting during the default
                    // shared workspace still wait for a real one.
                    Logger.Info(typeof(ExtHostWorkspace), "工作区初始化状态已重置（保留等待任务，继续等待真实工作区）");
                }
            }
        }

        /// <summary>
        /// 检查项目是否已被用户信任
        /// </summary>
        /// <param name="basePath"></param>
        /// <returns></returns>
        internal static bool CheckProjectTrusted(string basePath)
        {
            // Null or empty paths are reported as untrusted rather than letting TrimEnd throw.
            if (string.IsNullOrEmpty(basePath))
            {
                return false;
            }

            // 检查用户是否信任该文件夹
            var trustedFoldersFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codebuddyForVS2022", "trusted-folders.txt");
            // Trust is the user's word, kept in the user's own folder with one trusted folder per
            // line; nothing inside the workspace itself can grant it.
            return File.Exists(trustedFoldersFile) && File.ReadAllLines(trustedFoldersFile)
                .Any(folder => string.Equals(folder.Trim().TrimEnd('\\', '/'), basePath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        }
    }
}

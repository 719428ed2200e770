/*
 * Decides which folder the extension treats as the current Visual Studio workspace and keeps the
 * answer in static fields shared by every caller. Detection runs on the UI thread through DTE and
 * tries four sources in order: an open solution, the active or any open document, a folder opened
 * without a solution, and finally a fallback folder under local application data. Results are
 * cached for 2 seconds when the workspace is the fallback or empty, and for 3 minutes otherwise.
 * While the fallback is cached, each call probes again for a real workspace. When the detected
 * workspace changes, methods on ExtHostWorkspace are invoked by reflection. ClearCache resets the
 * cache and the load-retry counter, then notifies.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PriteDor.Extension.Logging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Process = System.Diagnostics.Process;

namespace PriteDor.Extension.MyProject
{
    /// <summary>
    /// 工作区信息
    /// </summary>
    public class WorkspaceInfo
    {
        /// <summary>
        /// 工作区类型：Solution（解决方案）、Folder（文件夹）、File（单文件）
        /// </summary>
        public WorkspaceType Type { get; set; }

        /// <summary>
        /// 工作区路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 工作区名称（通常是文件名/项目名）
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 解决方案对象（仅 Solution 类型有值）
        /// </summary>
        public Solution Solution { get; set; }

        /// <summary>
        /// 验证工作区是否有效
        /// </summary>
        public bool IsValid()
        {
            // Valid only if the type is not None and the path names a directory that exists at the
            // moment of the call. A cached entry therefore stops being valid as soon as its folder
            // is deleted or renamed.
            return Type != WorkspaceType.None &&
                   !string.IsNullOrEmpty(Path) &&
                   Directory.Exists(Path);
        }

        /// <summary>
        /// 获取工作区路径的 Uri
        /// </summary>
        public Uri GetUri()
        {
            if (string.IsNullOrEmpty(Path))
                return null;
            try
            {
                // new Uri throws for a relative or malformed path, which is reported as null. An
                // absolute path such as C:\src\App yields a file URI.
                return new Uri(Path);
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            // Produces text like '[Solution] App - C:\src\App'. A null Name or Path prints as
            // empty.
            return $"[{Type}] {Name} - {Path}";
        }
    }

    /// <summary>
    /// 工作区管理器 - 使用 VS 官方 API 管理当前打开的工作区
    /// </summary>
    public class WorkspaceManager
    {
        /// <summary>
        /// 缓存的工作区信息
        /// </summary>
        private static WorkspaceInfo _cachedWorkspaceInfo = null;

        /// <summary>
        /// 最后检查时间
        /// </summary>
        private static DateTime _lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// 默认工作区缓存有效期（较短，用于频繁重试时快速检测真实工作区）
        /// </summary>
        private static readonly TimeSpan DefaultCacheValidDuration = TimeSpan.FromSeconds(2); // 2秒

        /// <summary>
        /// 真实工作区缓存有效期（较长，避免频繁检测导致工作区丢失）
        /// </summary>
        private static readonly TimeSpan RealWorkspaceCacheValidDuration = TimeSpan.FromMinutes(3); // 3分钟

        /// <summary>
        /// 解决方案加载等待重试计数器（WorkspaceManager 内部）
        /// </summary>
        private static int _retryCount = 0;

        /// <summary>
        /// OnStartupComplete 最大重试次数
        /// </summary>
        private static readonly int MaxRetryCount = 5;

        /// <summary>
        /// 获取当前活动的缓存有效时间（根据工作区类型动态调整）
        /// </summary>
        private static TimeSpan GetCacheValidDuration(WorkspaceInfo workspaceInfo)
        {
            // 如果是默认工作区或还没有缓存，使用较短的缓存时间（快速检测真实工作区）
            if (workspaceInfo == null || workspaceInfo.Type == WorkspaceType.DefaultShared || workspaceInfo.Type == WorkspaceType.None)
            {
                // Null, DefaultShared and None all get the short 2-second window, so a real
                // solution opened soon after startup replaces the fallback quickly. Any other type
                // is trusted for 3 minutes.
                return DefaultCacheValidDuration;
            }
            // 真实工作区使用较长的缓存时间
            return RealWorkspaceCacheValidDuration;
        }

        /// <summary>
        /// 获取当前工作区信息 - 使用 VS 官方 API
        /// </summary>
        /// <param name="ignoreLogShow">是否忽略日志显示（用于避免频繁打印）</param>
        public static WorkspaceInfo GetWorkspaceInfo(bool ignoreLogShow = false)
        {
            // 缓存检查：如果缓存有效则直接返回
            var now = DateTime.Now;
            // The window depends on what is cached right now, so switching from the fallback to a
            // real workspace also lengthens how long the next result is trusted.
            var cacheValidDuration = GetCacheValidDuration(_cachedWorkspaceInfo);
            // A cache hit needs a non-null entry that still passes IsValid and an age below the
            // window. IsValid rejects None, so an empty result is never served from cache and each
            // call after one runs detection again. Example: a Solution entry checked 90 seconds
            // ago is returned without touching DTE; at 181 seconds detection runs again.
            if (_cachedWorkspaceInfo != null && _cachedWorkspaceInfo.IsValid() &&
                (now - _lastCheckTime) < cacheValidDuration)
            {
                // 特殊处理：如果缓存中有默认工作区，但还在重试期间，尝试获取真实工作区
                if (_cachedWorkspaceInfo.Type == WorkspaceType.DefaultShared)
                {
                    // 尝试快速检测真实工作区（使用简化的方法，避免完整检测循环）
                    var realWorkspace = TryGetRealWorkspace();
                    // TryGetRealWorkspace only returns solution, document or folder results and
                    // never builds the fallback. While the fallback is cached, every hit asks DTE
                    // again in this way.
                    if (realWorkspace != null && realWorkspace.Type != WorkspaceType.DefaultShared)
                    {
                        // 找到真实工作区，更新缓存
                        Logger.Info(typeof(WorkspaceManager), $"检测到真实工作区，从默认工作区切换: {_cachedWorkspaceInfo.Path} -> {realWorkspace.Path}");
                        // The cache and its timestamp are replaced before notifying, so any code
                        // reached through the notification that calls back in sees the new
                        // workspace.
                        _cachedWorkspaceInfo = realWorkspace;
                        _lastCheckTime = now;
                        // 通知工作区变更
                        NotifyWorkspaceChanged(realWorkspace);
                        return realWorkspace;
                    }
                }
                // Any other hit returns the cached object itself, including the fallback while no
                // real workspace has appeared, so callers share one instance until the next
                // detection.
                return _cachedWorkspaceInfo;
            }

            // 确保在 UI 线程上执行，因为 VS 服务必须在主线程调用
            WorkspaceInfo result = null;
            // DTE must be used on the main thread. Off it, JoinableTaskFactory.Run blocks the
            // calling thread until the main thread has run detection and set result.
            if (ThreadHelper.CheckAccess())
            {
                result = GetWorkspaceInfoOnUiThread();
            }
            else
            {
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    result = GetWorkspaceInfoOnUiThread();
                });
            }
            
            // 检测工作区是否发生变化
            var oldWorkspace = _cachedWorkspaceInfo;
            bool workspaceChanged = false;
            // With no previous entry, only a valid non-None result counts as new. After ClearCache
            // the previous entry is null, so the first workspace detected afterwards is treated as
            // new and notified.
            if (oldWorkspace == null && result != null && result.IsValid() && result.Type != WorkspaceType.None)
            {
                // 新工作区
                workspaceChanged = true;
                Logger.Info(typeof(WorkspaceManager), $"检测到新工作区: [{result.Type}] {result.Path}");
            }
            else if (oldWorkspace != null && result != null)
            {
                // 工作区变化
                if (oldWorkspace.Type != result.Type || oldWorkspace.Path != result.Path)
                {
                    // A change in either type or path counts, including a switch to None or to the
                    // fallback. Such a change is logged even when no notification follows below.
                    workspaceChanged = true;
                    Logger.Info(typeof(WorkspaceManager), $"检测到工作区变化: [{oldWorkspace.Type}] {oldWorkspace.Path} -> [{result.Type}] {result.Path}");
                }
            }
            
            // 更新缓存
            _cachedWorkspaceInfo = result;
            // The timestamp is taken after detection, so the window starts when detection
            // finished, not when the call began.
            _lastCheckTime = DateTime.Now;
            
            // ignoreLogShow only suppresses these two summary lines; the change logging above and
            // the notification below still happen.
            if (!ignoreLogShow)
            {
                if (result != null && result.IsValid())
                {
                    Logger.Info(typeof(WorkspaceManager), $"工作区已获取: [{result.Type}] {result.Path}");
                }
                else
                {
                    Logger.Warn(typeof(WorkspaceManager), $"未找到有效的工作区");
                }
            }
            
            // 如果工作区发生变化，通知 ExtHostWorkspace 重置初始化状态
            if (workspaceChanged && result != null && result.IsValid() && result.Type != WorkspaceType.None)
            {
                // Notification needs a change and a usable result. Moving from a real workspace to
                // None updates the cache silently, while moving to the fallback folder does
                // notify, since that folder is valid and not None.
                NotifyWorkspaceChanged(result);
            }
            
            return result;
        }
        
        /// <summary>
        /// 快速尝试获取真实工作区（不创建默认工作区）
        /// 用于在默认工作区状态下快速检测真实工作区是否已经打开
        /// </summary>
        private static WorkspaceInfo TryGetRealWorkspace()
        {
            // Any failure, including one while switching threads, is logged and reported as no
            // real workspace.
            try
            {
                // 确保在 UI 线程上执行
                if (!ThreadHelper.CheckAccess())
                {
                    WorkspaceInfo result = null;
                    // From a background thread the probe is marshalled to the main thread, and the
                    // caller waits for it to finish.
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        result = TryGetRealWorkspaceOnUiThread();
                    });
                    return result;
                }
                return TryGetRealWorkspaceOnUiThread();
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(WorkspaceManager), $"检测真实工作区异常: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 在 UI 线程上尝试获取真实工作区
        /// </summary>
        private static WorkspaceInfo TryGetRealWorkspaceOnUiThread()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                var dte = Package.GetGlobalService(typeof(DTE)) as DTE2;
                if (dte == null)
                {
                    // Unlike full detection, a missing DTE is not logged here, because this probe
                    // runs on every cache hit while the fallback is cached.
                    return null;
                }
                
                // 1. 优先尝试从解决方案路径找 .git
                var solutionWorkspace = TryGetSolutionWorkspace(dte);
                // Same order as GetWorkspaceInfoOnUiThread but stopping before the fallback, so
                // both paths agree on which real workspace wins.
                if (solutionWorkspace != null)
                {
                    return solutionWorkspace;
                }
                
                // 2. 尝试从当前打开的文档推断
                var documentWorkspace = TryGetDocumentWorkspace(dte);
                if (documentWorkspace != null)
                {
                    return documentWorkspace;
                }
                
                // 3. 尝试从文件夹打开模式获取工作区
                var folderWorkspace = TryGetFolderWorkspace(dte);
                if (folderWorkspace != null)
                {
                    return folderWorkspace;
                }
                
                // 快速检测不创建默认工作区
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(WorkspaceManager), $"获取真实工作区异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 在UI线程上获取工作区信息
        /// </summary>
        private static WorkspaceInfo GetWorkspaceInfoOnUiThread()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                var dte = Package.GetGlobalService(typeof(DTE)) as DTE2;
                if (dte == null)
                {
                    Logger.Error(typeof(WorkspaceManager), "DTE 服务不可用");
                    // Without DTE, None is returned. None never counts as a valid cache entry, so
                    // the next call tries again.
                    return new WorkspaceInfo { Type = WorkspaceType.None };
                }

                // 1. 优先尝试从解决方案路径找 .git
                var solutionWorkspace = TryGetSolutionWorkspace(dte);
                if (solutionWorkspace != null)
                {
                    return solutionWorkspace;
                }

                // 2. 尝试从当前打开的文档推断
                var documentWorkspace = TryGetDocumentWorkspace(dte);
                if (documentWorkspace != null)
                {
                    // An open solution outranks documents, and documents outrank folder mode. When
                    // no solution qualifies and a document is active, that document's directory
                    // wins over an opened folder.
                    return documentWorkspace;
                }

                // 3. 尝试从文件夹打开模式获取工作区
                var folderWorkspace = TryGetFolderWorkspace(dte);
                if (folderWorkspace != null)
                {
                    return folderWorkspace;
                }

                // 4. 如果没有获取到真实工作区，尝试创建默认工作区
                var defaultWorkspace = CreateDefaultSharedWorkspaceIfNeeded(dte);
                // A null here means either the fallback was deferred because a solution looks like
                // it is loading, or creating the folder failed.
                if (defaultWorkspace != null)
                {
                    return defaultWorkspace;
                }

                // 如果解决方案可能正在加载中，返回临时标记，等待重试
                if (_retryCount > 0 && _retryCount < MaxRetryCount)
                {
                    Logger.Info(typeof(WorkspaceManager), "等待解决方案加载完成");
                    return new WorkspaceInfo { Type = WorkspaceType.None };
                }

                // 默认返回空工作区
                return new WorkspaceInfo { Type = WorkspaceType.None };
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(WorkspaceManager), $"获取工作区信息异常: {ex.Message}");
                // Any exception yields None instead of propagating, so GetWorkspaceInfo does not
                // fail on DTE errors raised during detection.
                return new WorkspaceInfo { Type = WorkspaceType.None };
            }
        }

        /// <summary>
        /// 如果需要则创建默认共享工作区
        /// 只有当解决方案不在加载中时才创建，避免干扰真实工作区加载
        /// </summary>
        private static WorkspaceInfo CreateDefaultSharedWorkspaceIfNeeded(DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            bool isSolutionLoading = false;
            try
            {
                // 检查是否有解决方案正在加载（通过检查 DTE 的状态）
                if (dte != null && dte.Solution != null)
                {
                    // 如果有解决方案但还未打开完成，可能正在加载
                    var mode = dte.Mode;
                    // A solution counts as loading only when the main window is visible but the
                    // solution is not open yet. A hidden or missing main window, or a missing
                    // Solution object, leaves the flag false.
                    if (dte.MainWindow != null && dte.MainWindow.Visible)
                    {
                        if (!dte.Solution.IsOpen)
                        {
                            isSolutionLoading = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed check leaves isSolutionLoading false, so the fallback is created right
                // away.
                Logger.Warn(typeof(WorkspaceManager), $"检查解决方案加载状态异常: {ex.Message}");
            }

            // 如果解决方案正在加载且重试次数未用完，等待真实工作区加载
            if (isSolutionLoading && _retryCount < MaxRetryCount)
            {
                // Each deferral uses one retry. While the solution stays unopened, calls 1 to 5
                // return null with the counter at 1 through 5, and the sixth call falls through to
                // create the fallback. Nothing in this method lowers the counter.
                _retryCount++;
                Logger.Info(typeof(WorkspaceManager), $"解决方案可能正在加载中，延迟创建默认工作区 (WorkspaceManager 内部重试 {_retryCount}/{MaxRetryCount})");
                return null;
            }
            
            // 如果重试次数已用完，仍然创建默认工作区
            if (_retryCount >= MaxRetryCount)
            {
                Logger.Info(typeof(WorkspaceManager), $"WorkspaceManager 内部已重试 {_retryCount} 次，创建默认工作区");
                // After 5 deferred attempts the default folder is created, and stays so on later
                // checks; ClearCache restarts the counter when a solution opens or closes.
            }
            else if (!isSolutionLoading)
            {
                Logger.Info(typeof(WorkspaceManager), "解决方案未在加载中，创建默认工作区");
            }
            
            // Reached both when no solution seems to be loading and when the retries are used up.
            return CreateDefaultSharedWorkspace();
        }

        /// <summary>
        /// 创建默认共享工作区
        /// 位置：%LOCALAPPDATA%\CodebuddyPluginForVS2022__DefaultSharedWorkspaces
        /// </summary>
        private static WorkspaceInfo CreateDefaultSharedWorkspace()
        {
            try
            {
                // The folder has a fixed name under the current user's local application data, so
                // every call resolves to the same path and all fallback sessions share it.
                var defaultWorkspacePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CodebuddyPluginForVS2022__DefaultSharedWorkspaces"
                );

                // 如果目录不存在，创建它
                if (!Directory.Exists(defaultWorkspacePath))
                {
                    // Creation is only attempted when the folder is missing. A permission or IO
                    // failure is caught below and reported as null, which makes the caller return
                    // None.
                    Directory.CreateDirectory(defaultWorkspacePath);
                    Logger.Info(typeof(WorkspaceManager), $"创建默认共享工作区: {defaultWorkspacePath}");
                }

                return new WorkspaceInfo
                {
                    Type = WorkspaceType.DefaultShared,
                    Path = defaultWorkspacePath,
                    Name = "默认工作区"
                };
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(WorkspaceManager), $"创建默认工作区失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从解决方案获取工作区信息
        /// </summary>
        private static WorkspaceInfo TryGetSolutionWorkspace(DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                // 检查解决方案是否打开且路径有效
                if (dte.Solution != null && dte.Solution.IsOpen && !string.IsNullOrEmpty(dte.Solution.FullName))
                {
                    var solutionPath = dte.Solution.FullName;
                    
                    // 判断路径是文件还是目录
                    string workspacePath;
                    // FullName can name a directory or a .sln file. A directory is used directly,
                    // and a file is replaced by the folder containing it: D:\src\App\App.sln gives
                    // D:\src\App.
                    if (Directory.Exists(solutionPath))
                    {
                        // 纯解决方案模式：FullName 直接是目录
                        workspacePath = solutionPath;
                    }
                    else if (File.Exists(solutionPath))
                    {
                        // 传统模式：FullName 是 .sln 文件路径
                        workspacePath = Path.GetDirectoryName(solutionPath);
                    }
                    else
                    {
                        // 路径无效
                        Logger.Warn(typeof(WorkspaceManager), $"Solution.FullName 无效: {solutionPath}");
                        return null;
                    }

                    // 跳过临时解决方案（如 AppData\Local\Microsoft\VisualStudio\...\Temp_Solution_xxx）
                    // 这些通常是 VS 启动时的临时状态，不应视为真实工作区
                    if (IsTempSolution(solutionPath, workspacePath))
                    {
                        // Rejecting a temporary solution lets the caller fall through to
                        // documents, folder mode or the fallback.
                        Logger.Info(typeof(WorkspaceManager), $"跳过临时解决方案: {solutionPath}");
                        return null;
                    }

                    // Existence is checked again because the directory derived from the solution
                    // file path can still be missing.
                    if (!string.IsNullOrEmpty(workspacePath) && Directory.Exists(workspacePath))
                    {
                        var projectName = GetProjectName(dte, solutionPath);

                        // Only this source sets Solution on the result; the other sources leave it
                        // null.
                        return new WorkspaceInfo
                        {
                            Type = WorkspaceType.Solution,
                            Path = workspacePath,
                            Name = projectName,
                            Solution = dte.Solution
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(WorkspaceManager), $"获取解决方案工作区异常: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 判断是否为临时解决方案路径
        /// </summary>
        private static bool IsTempSolution(string solutionPath, string workspacePath)
        {
            // 检查文件名是否以 Temp 开头
            if (File.Exists(solutionPath))
            {
                var fileName = Path.GetFileName(solutionPath);
                // StartsWith here is case-sensitive, so 'Temp_Solution_1.sln' is skipped but
                // 'temp.sln' is not.
                if (!string.IsNullOrEmpty(fileName) && fileName.StartsWith("Temp"))
                    return true;
            }

            // 检查路径中是否包含 AppData 或 Temp 目录
            if (!string.IsNullOrEmpty(workspacePath))
            {
                var normalized = workspacePath.Replace('/', '\\').TrimEnd('\\');
                if (normalized.Contains("\\AppData\\") || normalized.Contains("\\Temp\\"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 从 Solution 对象获取项目名
        /// </summary>
        private static string GetProjectName(DTE2 dte, string solutionPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                // Properties.Item throws when the solution has no Name property, and the catch
                // then uses the file name without extension. A null value takes the same fallback,
                // so App.sln gives App.
                return dte.Solution.Properties.Item("Name")?.Value?.ToString()
                    ?? Path.GetFileNameWithoutExtension(solutionPath);
            }
            catch
            {
                return Path.GetFileNameWithoutExtension(solutionPath);
            }
        }

        /// <summary>
        /// 通过 IVsWorkspaceService 获取 VS 16.5+ 文件夹工作区路径（如纯 .NET SDK 新建项目）
        /// </summary>
        private static WorkspaceInfo TryGetWorkspaceServiceFolder()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // 尝试通过 SVsShell 获取 IVsWorkspaceService（VS 2019+ 可用）
                if (Package.GetGlobalService(typeof(SVsShell)) is IServiceProvider sp)
                {
                    // 使用反射获取 IVsWorkspaceService（从 Microsoft.VisualStudio.Workspace 程序集）
                    var workspaceType = Type.GetType("Microsoft.VisualStudio.Workspace.IVsWorkspaceService, Microsoft.VisualStudio.Workspace");
                    if (workspaceType != null)
                    {
                        var workspaceService = sp.GetService(workspaceType);
                        if (workspaceService != null)
                        {
                            // GetCurrentWorkspace is called with no arguments and its Location
                            // property read by reflection. A null at any step ends the search with
                            // null.
                            var method = workspaceType.GetMethod("GetCurrentWorkspace");
                            if (method != null)
                            {
                                var workspace = method.Invoke(workspaceService, null);
                                if (workspace != null)
                                {
                                    var locationProp = workspace.GetType().GetProperty("Location");
                                    if (locationProp != null)
                                    {
                                        string path = locationProp.GetValue(workspace)?.ToString();
                                        // Location must be an existing directory; its last path
                                        // segment becomes the name.
                                        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                                        {
                                            return new WorkspaceInfo
                                            {
                                                Type = WorkspaceType.Folder,
                                                Path = path,
                                                Name = Path.GetFileName(path)
                                            };
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // 在非 VS 2019+ 环境或 Workspace API 不可用时会失败，忽略
            }

            return null;
        }

        /// <summary>
        /// 从文件夹打开模式获取工作区 (VS 16.8+)
        /// </summary>
        private static WorkspaceInfo TryGetFolderWorkspace(DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // 最优先：尝试通过 IVsWorkspaceService 获取 VS 16.5+ 新建项目（文件夹模式）路径
            var wsFolder = TryGetWorkspaceServiceFolder();
            // The workspace service is consulted first, whatever the solution state; the Solution
            // Explorer route below only runs when it yields nothing.
            if (wsFolder != null)
                return wsFolder;
            
            try
            {
                // 检查是否有打开的文件夹（如纯 .NET SDK 新建项目）
                if (dte.Solution != null && string.IsNullOrEmpty(dte.Solution.FullName))
                {
                    // 尝试通过解决方案资源管理器获取文件夹路径
                    var window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindSolutionExplorer);
                    // The Solution Explorer route is only tried when a Solution object exists with
                    // an empty FullName.
                    if (window != null)
                    {
                        var hierarchy = window.Object as UIHierarchy;
                        if (hierarchy != null && hierarchy.UIHierarchyItems.Count > 0)
                        {
                            // DTE collections are 1-based, so Item(1) is the first root node in
                            // Solution Explorer.
                            var rootItem = hierarchy.UIHierarchyItems.Item(1);
                            if (rootItem != null)
                            {
                                var folderPath = TryGetFolderPath(rootItem);
                                // Only an existing directory is accepted, and its last segment
                                // becomes the name.
                                if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                                {
                                    return new WorkspaceInfo
                                    {
                                        Type = WorkspaceType.Folder,
                                        Path = folderPath,
                                        Name = Path.GetFileName(folderPath)
                                    };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(WorkspaceManager), $"获取文件夹工作区异常: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 尝试获取文件夹路径
        /// </summary>
        private static string TryGetFolderPath(UIHierarchyItem rootItem)
        {
            // 获取文件夹名
            string folderName = rootItem.Name;
            
            // 如果文件夹名本身是一个有效路径，返回它
            if (Directory.Exists(folderName))
                return folderName;
            
            // 尝试通过 Object 获取路径
            if (rootItem.Object != null)
            {
                try
                {
                    // Properties are tried in the order Path, FullPath, Location, and only the
                    // first one present is read. If its value is not an existing directory, null
                    // is returned without trying the others.
                    var objType = rootItem.Object.GetType();
                    var pathProperty = objType.GetProperty("Path") 
                        ?? objType.GetProperty("FullPath")
                        ?? objType.GetProperty("Location");
                    
                    if (pathProperty != null)
                    {
                        var path = pathProperty.GetValue(rootItem.Object)?.ToString();
                        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                            return path;
                    }
                }
                catch
                {
                    // 忽略反射错误
                }
            }
            
            return null;
        }

        /// <summary>
        /// 从文档活动推断工作区
        /// </summary>
        private static WorkspaceInfo TryGetDocumentWorkspace(DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                // 优先从活动文档推断
                if (dte.ActiveDocument != null && !string.IsNullOrEmpty(dte.ActiveDocument.FullName))
                {
                    var docPath = dte.ActiveDocument.FullName;
                    var dir = Path.GetDirectoryName(docPath);
                    
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        return new WorkspaceInfo
                        {
                            Type = WorkspaceType.File,
                            Path = dir,
                            Name = Path.GetFileName(dir)
                        };
                    }
                }

                // 尝试从 documents 集合获取
                if (dte.Documents != null && dte.Documents.Count > 0)
                {
                    // Without a usable active document, the first open document whose directory
                    // exists wins, in the order the Documents collection enumerates them.
                    foreach (Document doc in dte.Documents)
                    {
                        if (!string.IsNullOrEmpty(doc.FullName))
                        {
                            var dir = Path.GetDirectoryName(doc.FullName);
                            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                            {
                                return new WorkspaceInfo
                                {
                                    Type = WorkspaceType.File,
                                    Path = dir,
                                    Name = Path.GetFileName(dir)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends only this source; the caller goes on to folder mode.
                Logger.Error(typeof(WorkspaceManager), $"从文档推断工作区异常: {ex.Message}");
            }

            return null;
        }
        
        /// <summary>
        /// 清除工作区缓存（用于手动刷新）
        /// </summary>
        public static void ClearCache()
        {
            // All three statics are reset together. The cache is emptied, the minimum timestamp
            // forces detection on the next GetWorkspaceInfo, and the retry allowance for a loading
            // solution starts again at zero.
            _cachedWorkspaceInfo = null;
            _lastCheckTime = DateTime.MinValue;
            _retryCount = 0;
            // Notifying with null only resets the other side. Reinitialization waits for the next
            // detection, which treats any valid workspace as new.
            Logger.Info(typeof(WorkspaceManager), "工作区缓存已清除");
            
            // 通知 ExtHostWorkspace 工作区已清除
            NotifyWorkspaceChanged(null);
        }
        
        /// <summary>
        /// 通知工作区变更（通过反射调用 ExtHostWorkspace 静态方法）
        /// </summary>
        /// <param name="newWorkspace">新工作区信息</param>
        private static void NotifyWorkspaceChanged(WorkspaceInfo newWorkspace)
        {
            try
            {
                // 通过反射调用 ResetInitialization
                var extHostWorkspaceType = Type.GetType("PriteDor.Extension.ExtHost.ExtHostWorkspace, PriteDor");
                // The type is looked up by assembly-qualified name at runtime. If it cannot be
                // found, nothing happens and nothing is logged.
                if (extHostWorkspaceType != null)
                {
                    // Both target methods must be public, static and parameterless, since they are
                    // invoked with a null target and no arguments. A mismatch throws and is logged
                    // as a warning below.
                    var resetMethod = extHostWorkspaceType.GetMethod("ResetInitialization", 
                        BindingFlags.Static | BindingFlags.Public);
                    if (resetMethod != null)
                    {
                        // The reset always runs before any reinitialization, including when
                        // newWorkspace is null.
                        resetMethod.Invoke(null, null);
                        Logger.Info(typeof(WorkspaceManager), "已通知 ExtHostWorkspace 重置初始化状态");
                    }
                    
                    // 如果有新工作区，触发重新初始化
                    if (newWorkspace != null && newWorkspace.IsValid() && newWorkspace.Type != WorkspaceType.None)
                    {
                        // newWorkspace only decides whether InitializeWorkspace is called; it is
                        // not passed to that method.
                        var initWorkspaceMethod = extHostWorkspaceType.GetMethod("InitializeWorkspace",
                            BindingFlags.Static | BindingFlags.Public);
                        if (initWorkspaceMethod != null)
                        {
                            initWorkspaceMethod.Invoke(null, null);
                            Logger.Info(typeof(WorkspaceManager), "已触发 ExtHostWorkspace 重新初始化");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the invoked methods arrive wrapped by reflection, so
                // the logged message is the wrapper's rather than the inner one.
                Logger.Warn(typeof(WorkspaceManager), $"通知工作区变更失败: {ex.Message}");
            }
        }
    }
}

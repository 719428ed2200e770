/*
 * Answers git requests with either a repository list or a working-tree diff for the active
 * workspace. Both requests find the workspace folder through the project service, falling back to
 * WorkspaceManager, then get its repository manager from GitUtil. The work runs on a thread pool
 * thread before the reply goes out through the callback. On failure these requests reply with an
 * empty array or an empty string instead of null. Repository lists are serialized to JSON and
 * cached for 30 seconds in a static dictionary keyed by normalized path, shared by every instance
 * under one lock. Entries older than five minutes are pruned whenever a new list is stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.Bean;
using PriteDor.Extension.Git;
using PriteDor.Extension.Logging;
using PriteDor.Extension.ExtHost;
using System.Threading.Tasks;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class MainThreadVscodeGitService : MainThreadProxy, IMainThreadProxy
    {
        private const string GET_REPOSITORY_INFO = "$getRepositoryInfo";
        private const string GET_REPOSITORIES = "$getRepositories";
        private const string INIT = "$init";
        private const string DIFF = "$diff";

        /// <summary>
        /// Supplies the active project path. MEF injects it through the importing constructor.
        /// </summary>
        private readonly IExtensionProject _project;

        // 静态缓存，按工作区路径缓存仓库信息，避免跨工作区数据污染
        private static readonly System.Collections.Generic.Dictionary<string, CachedRepositoryInfo> s_repositoryCache =
            new System.Collections.Generic.Dictionary<string, CachedRepositoryInfo>();
        /// <summary>
        /// Guards every read and write of s_repositoryCache. The cache is static, so it is shared
        /// across instances and concurrent requests, and Dictionary is not thread-safe on its own.
        /// </summary>
        private static readonly object s_cacheLock = new object();

        /// <summary>
        /// One cache entry: the already serialized repository list, the local time it was stored
        /// (used by the 30-second and five-minute checks), and the path as detected before
        /// normalization.
        /// </summary>
        private class CachedRepositoryInfo
        {
            public JArray Repositories { get; set; }
            public DateTime CachedAt { get; set; }
            public string WorkspacePath { get; set; }
        }

        [ImportingConstructor]
        public MainThreadVscodeGitService(IExtensionProject project)
        {
            _project = project;
        }

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case GET_REPOSITORY_INFO:
                case GET_REPOSITORIES:
                    // The reply comes from the task itself. This continuation only fires for
                    // faults that escape GetRepositoriesAsync's own catch, and it then replies
                    // with an empty array.
                    GetRepositoriesAsync(sendResponseCallback).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            Logger.Error(typeof(MainThreadVscodeGitService), $"GetRepositories unhandled exception: {t.Exception}");
                            // 返回空的仓库列表而不是null
                            sendResponseCallback(SerializeToJArray(Array.Empty<Repository>()));
                        }
                    }, TaskScheduler.Default);
                    break;
                case DIFF:
                    // Same pattern as above: faults that escape DiffAsync's catch are answered
                    // with an empty diff string.
                    DiffAsync(args, sendResponseCallback).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            Logger.Error(typeof(MainThreadVscodeGitService), $"Diff unhandled exception: {t.Exception}");
                            // 返回空的diff而不是null
                            sendResponseCallback("");
                        }
                    }, TaskScheduler.Default);
                    break;
                // INIT is accepted but only replies null, the same as an unknown method.
                case INIT:
                    sendResponseCallback(null);
                    break;
                default:
                    sendResponseCallback(null);
                    break;
            }
        }

        /// <summary>
        /// 获取活动项目路径，带WorkspaceManager降级逻辑
        /// 确保多个代码库切换时仓库数据正确性
        /// </summary>
        /// <returns>活动项目路径，如果无法获取则返回null</returns>
        private async Task<string> GetActiveProjectPathWithFallbackAsync()
        {
            // 首先尝试从Visual Studio扩展获取活动路径
            var detectedPath = await _project.GetActiveProjectPathAsync();
            // Null and empty are both treated as having no path, and both trigger the fallback.
            if (!string.IsNullOrEmpty(detectedPath))
            {
                return detectedPath;
            }

            // 降级逻辑：从WorkspaceManager获取当前工作区路径
            Logger.Info(typeof(MainThreadVscodeGitService), "Active project path is null, trying WorkspaceManager fallback");
            
            // 获取工作区信息
            var workspaceInfo = WorkspaceManager.GetWorkspaceInfo(false);
            // The fallback is used only when WorkspaceManager returns info that reports itself
            // valid. Otherwise, null tells callers to reply with empty results.
            if (workspaceInfo != null && workspaceInfo.IsValid())
            {
                Logger.Info(typeof(MainThreadVscodeGitService), $"Using workspace path from WorkspaceManager: {workspaceInfo.Path}");
                return workspaceInfo.Path;
            }

            Logger.Warn(typeof(MainThreadVscodeGitService), "Failed to get active project path from both sources");
            return null;
        }

        private async Task GetRepositoriesAsync(Action<JToken> sendResponseCallback)
        {
            try
            {
                // 等待工作区初始化完成
                Logger.Info(typeof(MainThreadVscodeGitService), "开始等待工作区初始化完成");
                // The result of the wait only decides whether WorkspaceManager's cache is cleared.
                // The git lookup continues either way, so the fallback path read later reflects
                // the initialized workspace only when the wait succeeded.
                var isInitialized = await ExtHostWorkspace.WaitForInitializationAsync(0);
                if (!isInitialized)
                {
                    Logger.Warn(typeof(MainThreadVscodeGitService), "等待工作区初始化失败，继续执行 Git 操作");
                }
                else
                {
                    // 工作区初始化完成后，清除缓存以获取最新的工作区信息
                    Logger.Info(typeof(MainThreadVscodeGitService), "工作区初始化完成，清除 WorkspaceManager 缓存以获取最新工作区");
                    WorkspaceManager.ClearCache();
                }
                
                // Path lookup, git access and serialization run on the thread pool. Because of
                // ConfigureAwait(false), the callback runs on whichever thread finishes that work.
                var responseResult = await Task.Run<JArray>(async () =>
                {
                    // 使用降级逻辑获取活动项目路径
                    var detectedPath = await GetActiveProjectPathWithFallbackAsync();
                    Logger.Info(typeof(MainThreadVscodeGitService), $"获取到工作区路径: {detectedPath}");
                    
                    // Empty results return before the cache write, both here and below when no
                    // manager or no repositories are found. They are never cached, so the next
                    // request asks git again.
                    if (string.IsNullOrEmpty(detectedPath))
                    {
                        Logger.Warn(typeof(MainThreadVscodeGitService), "Cannot get active project path");
                        return SerializeToJArray(Array.Empty<Repository>());
                    }

                    // 为当前工作区生成缓存键
                    string currentCacheKey = GetWorkspaceKey(detectedPath);
                    
                    lock (s_cacheLock) 
                    {
                        // Entries live for 30 seconds. An entry stored at t=0 serves a request at
                        // t=20 s, but at t=35 s it is removed and rebuilt. A hit returns the same
                        // JArray instance that the cache holds.
                        if (s_repositoryCache.TryGetValue(currentCacheKey, out var cached))
                        {
                            // 检查缓存是否过期（30秒内有效）
                            if ((DateTime.Now - cached.CachedAt).TotalSeconds < 30)
                            {
                                Logger.Info(typeof(MainThreadVscodeGitService), $"Using cached repository info for workspace: {currentCacheKey}");
                                return cached.Repositories;
                            }
                            else
                            {
                                s_repositoryCache.Remove(currentCacheKey);
                            }
                        }
                    }

                    // The lock is not held during git access. Two concurrent requests for the same
                    // workspace may both build the list, and the later store replaces the earlier
                    // one.
                    var manager = GitUtil.GetRepositoryManager(detectedPath);
                    if (manager == null)
                    {
                        Logger.Info(typeof(MainThreadVscodeGitService), $"No git repository found at path: {detectedPath}");
                        return SerializeToJArray(Array.Empty<Repository>());
                    }
                    var repositories = manager.GetRepositories();
                    Logger.Info(typeof(MainThreadVscodeGitService), $"Get repositories count: {repositories?.Count ?? 0} for workspace: {currentCacheKey}");
                   
                    if (repositories == null || !repositories.Any())
                    {
                        return SerializeToJArray(Array.Empty<Repository>());
                    }
                    var repos = repositories.Select(repo =>
                    {
                        // Each remote keeps its first push URL, or null when it has none. A
                        // repository without remotes gets an empty array.
                        var remotes = repo.Remotes?.Select(remote =>
                        {
                            var pushUrlList = remote.PushUrls?.ToArray() ?? System.Array.Empty<string>();
                            var pushUrl = pushUrlList.Length > 0 ? pushUrlList[0] : null;
                            return new Remote(remote.Name, remote.FetchUrl, pushUrl);
                        }).ToArray() ?? Array.Empty<Remote>();
                        // HEAD always carries an upstream with an empty remote and name.
                        // rebaseCommit is true only when the repository state is Rebasing, and it
                        // is false when Info is null.
                        var repositoryState = new RepositoryState(
                            new Branch(new UpstreamRef("", ""), repo.CurrentBranchName, repo.CurrentRevision),
                            remotes,
                            repo.Info?.State == GitRepositoryStateType.Rebasing
                        );
                        return new Repository(repo.Root?.FullName, repositoryState);
                    }).ToArray();
                    Logger.Info(typeof(MainThreadVscodeGitService), "Repos info: " + JsonConvert.SerializeObject(repos));
                    
                    // The JSON round trip applies the [JsonProperty] names, so both the cached
                    // array and the reply use keys such as rootUri and state.
                    var result = SerializeToJArray(repos);
                    
                    // 更新当前工作区的缓存
                    lock (s_cacheLock)
                    {
                        // Storing replaces any existing entry for the key, and then entries older
                        // than five minutes are pruned. An entry aged between 30 seconds and five
                        // minutes stays until its own workspace is requested again or a later
                        // store finds it past five minutes.
                        s_repositoryCache[currentCacheKey] = new CachedRepositoryInfo
                        {
                            Repositories = result,
                            CachedAt = DateTime.Now,
                            WorkspacePath = detectedPath
                        };
                        
                        // 清理过期的缓存条目（超过5分钟）
                        var expiredKeys = s_repositoryCache
                            .Where(kvp => (DateTime.Now - kvp.Value.CachedAt).TotalMinutes > 5)
                            .Select(kvp => kvp.Key)
                            .ToList();
                        
                        foreach (var key in expiredKeys)
                        {
                            s_repositoryCache.Remove(key);
                            Logger.Info(typeof(MainThreadVscodeGitService), $"Removed expired cache for workspace: {key}");
                        }
                    }
                    
                    return result;
                }).ConfigureAwait(false);
                sendResponseCallback(responseResult);
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadVscodeGitService), $"Get repositories error: {e.Message}");
                // 发生异常时返回空的仓库列表而不是null
                sendResponseCallback(SerializeToJArray(Array.Empty<Repository>()));
            }
        }

        /// <summary>
        /// 生成工作区路径的唯一标识键
        /// </summary>
        /// <param name="path">工作区路径</param>
        /// <returns>标准化后的工作区键</returns>
        private string GetWorkspaceKey(string path)
        {
            // Empty input maps to an empty key. GetRepositoriesAsync returns early before it would
            // call this with an empty path.
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            
            // 标准化路径并转为小写以确保一致性
            try
            {
                // GetFullPath resolves relative segments, and lowercasing makes keys
                // case-insensitive, so "C:\Work\App\..\App" becomes "c:\work\app". Paths that
                // GetFullPath rejects fall back to the raw text in lowercase.
                return System.IO.Path.GetFullPath(path).ToLowerInvariant();
            }
            catch
            {
                // 如果路径标准化失败，使用原始路径
                return path.ToLowerInvariant();
            }
        }

        private async Task DiffAsync(JArray args, Action<JToken> sendResponseCallback)
        {
            try
            {
                var result = await Task.Run(async () =>
                {
                    // 使用降级逻辑获取活动项目路径
                    var detectedPath = await GetActiveProjectPathWithFallbackAsync();
                    // Uses the same path lookup as the repository list, but without waiting for
                    // workspace initialization and without caching, so each request recomputes the
                    // diff.
                    if (string.IsNullOrEmpty(detectedPath))
                    {
                        Logger.Warn(typeof(MainThreadVscodeGitService), "Diff: Cannot get active project path");
                        return "";
                    }
                    
                    var manager = GitUtil.GetRepositoryManager(detectedPath);
                    if (manager == null)
                    {
                        Logger.Info(typeof(MainThreadVscodeGitService), "Diff: No git repository found");
                        return "";
                    }

                    // The diff is taken from the manager's RepositoryPath, not from the detected
                    // workspace path.
                    return GetGitDiff(manager.RepositoryPath);
                }).ConfigureAwait(false);
                
                Logger.Info(typeof(MainThreadVscodeGitService), $"Diff: Retrieved diff with length {result?.Length ?? 0}");
                sendResponseCallback(result ?? "");
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(MainThreadVscodeGitService), "Repo diff error: " + e.Message);
                sendResponseCallback("");
            }
        }

        /// <summary>
        /// 获取仓库的diff内容
        /// </summary>
        private string GetGitDiff(string repositoryPath)
        {
            try
            {
                // The LibGit2Sharp repository is opened on each call and disposed by the using
                // block.
                using (var repo = new LibGit2Sharp.Repository(repositoryPath))
                {
                    var diffResult = new System.Collections.Generic.List<string>();
                    
                    // 配置diff选项，增加上下文行数
                    var compareOptions = new LibGit2Sharp.CompareOptions
                    {
                        ContextLines = 3,
                        InterhunkLines = 1
                    };
                    
                    // 获取工作目录与HEAD的差异
                    var changes = repo.Diff.Compare<LibGit2Sharp.TreeChanges>(repo.Head.Tip?.Tree, 
                        LibGit2Sharp.DiffTargets.WorkingDirectory | LibGit2Sharp.DiffTargets.Index);
                    
                    // The first comparison, HEAD's tree against the index and working directory
                    // combined, only lists the changed paths. If nothing changed, the reply is an
                    // empty string.
                    if (changes == null || !changes.Any())
                    {
                        Logger.Info(typeof(MainThreadVscodeGitService), "GetGitDiff: No changes detected");
                        return "";
                    }

                    // 为每个变更文件获取diff
                    foreach (var change in changes)
                    {
                        // Each changed path is then diffed on its own with compareOptions. Only
                        // non-empty patch text is kept.
                        var patch = repo.Diff.Compare<LibGit2Sharp.Patch>(repo.Head.Tip?.Tree, 
                            LibGit2Sharp.DiffTargets.WorkingDirectory | LibGit2Sharp.DiffTargets.Index, 
                            new[] { change.Path }, null, compareOptions);
                        
                        if (patch != null && !string.IsNullOrEmpty(patch.Content))
                        {
                            diffResult.Add(patch.Content);
                        }
                    }

                    // Per-file patches are joined with CRLF, so three changed files produce three
                    // patches separated by two line breaks.
                    var result = string.Join("\r\n", diffResult);
                    Logger.Info(typeof(MainThreadVscodeGitService), $"GetGitDiff: Generated diff with {diffResult.Count} file(s)");
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any git failure, such as a path that is not a repository, is logged and answered
                // with an empty diff.
                Logger.Warn(typeof(MainThreadVscodeGitService), $"GetGitDiff error: {ex.Message}");
                return "";
            }
        }

        private JArray SerializeToJArray(object obj)
        {
            // Serializes to text and parses it back so that [JsonProperty] names and opt-in rules
            // apply. An empty array becomes an empty JArray. Only arrays are passed here, since
            // JArray.Parse rejects any other JSON.
            return JArray.Parse(JsonConvert.SerializeObject(obj));
        }
    }
}

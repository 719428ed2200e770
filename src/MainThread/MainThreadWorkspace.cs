/*
 * Answers "$startFileSearch" with the files and folders under the current workspace folder whose
 * names match an include pattern, minus those matched by exclude globs. The include pattern is
 * narrowed to a single name wildcard for Directory.GetFiles and GetDirectories. IsExcluded turns
 * each exclude into a regular expression over workspace-relative paths. Results are ChatUri
 * objects with scheme "file", files before folders, and bad input or any failure answers an empty
 * array.
 */
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Text.RegularExpressions;
using PriteDor.Extension.Logging;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadWorkspace : MainThreadProxy, IMainThreadProxy
    {
        private const string FILE_SEARCH = "$startFileSearch";

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case FILE_SEARCH:
                    StartFileSearch(args, sendResponseCallback);
                    break;
                default:
                    break;
            }
        }

        private void StartFileSearch(JArray args, Action<JToken> sendResponseCallback)
        {
            // This is checked before the try, so a call off the UI thread throws to the caller
            // with no reply.
            ThreadHelper.ThrowIfNotOnUIThread("StartFileSearch");

            if (args == null || args.Count < 2 || args[1] == null)
            {
                sendResponseCallback(new JArray { });
                return;
            }

            try
            {
                // args[0] is never read; only the second argument, which must be a JSON object,
                // carries the query.
                JObject queryObject = args[1] as JObject;
                if (queryObject == null)
                {
                    sendResponseCallback(new JArray { });
                    return;
                }

                // A missing includePattern means every name.
                string pattern = queryObject["includePattern"]?.ToString() ?? "*";

                var excludePatterns = new List<string>();
                var excludeToken = queryObject["excludePattern"];
                if (excludeToken != null && excludeToken.Type == JTokenType.Array)
                {
                    foreach (var excludeItem in excludeToken)
                    {
                        if (excludeItem.Type == JTokenType.String)
                        {
                            // 如果直接是字符串，则直接添加
                            excludePatterns.Add(excludeItem.ToString());
                        }
                        else if (excludeItem.Type == JTokenType.Object)
                        {
                            // 如果是对象，则获取pattern属性
                            string patternStr = excludeItem["pattern"]?.ToString();
                            if (!string.IsNullOrEmpty(patternStr))
                            {
                                excludePatterns.Add(patternStr);
                            }
                        }
                    }
                }

                // Only the workspace folder path is used; a null info, an empty path or a missing
                // folder gives an empty result.
                var workspaceInfo = WorkspaceManager.GetWorkspaceInfo();
                string workspacePath = workspaceInfo?.Path;
                if (string.IsNullOrEmpty(workspacePath))
                {
                    sendResponseCallback(new JArray { });
                    return;
                }

                if (!Directory.Exists(workspacePath))
                {
                    sendResponseCallback(new JArray { });
                    return;
                }

                // 处理include模式：处理模式以 **/ 开头的情况
                string searchPattern = pattern;
                if (pattern.StartsWith("**/"))
                {
                    searchPattern = pattern.Substring(3); // 移除"**/"前缀
                    if (string.IsNullOrEmpty(searchPattern))
                    {
                        searchPattern = "*"; // 如果移除前缀后为空，则匹配所有
                    }
                }
                else if (pattern == "**")
                {
                    searchPattern = "*"; // **等同于*
                }

                // 获取所有匹配的文件（包括子目录）
                var allFiles = Directory.GetFiles(workspacePath, searchPattern, System.IO.SearchOption.AllDirectories);
                // 获取所有匹配的文件夹（包括子目录）
                var allDirs = Directory.GetDirectories(workspacePath, searchPattern, System.IO.SearchOption.AllDirectories);

                // 对文件按照exclude模式进行过滤
                var filteredFiles = System.Linq.Enumerable.Where(allFiles, file =>
                {
                    // 检查是否需要排除
                    return !System.Linq.Enumerable.Any(excludePatterns, exclude =>
                    {
                        // Excludes are globs against the path below the workspace root, such as
                        // "**/node_modules/**"; see IsExcluded.
                        if (string.IsNullOrEmpty(exclude))
                            return false;
                            
                        // 检查路径是否匹配排除模式
                        return IsExcluded(workspacePath, file, exclude);
                    });
                });

                // 对文件夹按照exclude模式进行过滤
                var filteredDirs = System.Linq.Enumerable.Where(allDirs, dir =>
                {
                    // 检查是否需要排除
                    return !System.Linq.Enumerable.Any(excludePatterns, exclude =>
                    {
                        if (string.IsNullOrEmpty(exclude))
                            return false;
                            
                        // 检查路径是否匹配排除模式
                        return IsExcluded(workspacePath, dir, exclude);
                    });
                });
                // 合并文件和文件夹的结果
                var searchResults = new List<ChatUri>();
                // Path is the full path with backslashes turned into slashes, and FsPath keeps the
                // native form: C:\w\a.cs gives Path "C:/w/a.cs".
                searchResults.AddRange(System.Linq.Enumerable.Select(filteredFiles, file => new ChatUri
                {
                    Path = file.Replace('\\', '/'),
                    Scheme = "file",
                    FsPath = file
                }));
                
                searchResults.AddRange(System.Linq.Enumerable.Select(filteredDirs, dir => new ChatUri
                {
                    Path = dir.Replace('\\', '/'),
                    Scheme = "file",
                    FsPath = dir
                }));

                // 发送过滤后的搜索结果
                sendResponseCallback(JArray.FromObject(searchResults));
            }
            catch (Exception ex)
            {
                // This covers errors such as an unreadable folder during the recursive listing,
                // which discards the whole result.
                Logger.Error(typeof(MainThreadWorkspace), $"File search failed: {ex.Message}");
                sendResponseCallback(new JArray { });
            }
        }

        /// <summary>
        /// True when the exclude glob matches the path below the workspace root, or one of its
        /// folders, with forward slashes: "**/" spans any folders, "/**" anything below, "*" and
        /// "?" stay within one name. So "**/bin" and "**/bin/**" both drop a\bin\b.dll.
        /// </summary>
        private static bool IsExcluded(string workspacePath, string path, string exclude)
        {
            // path starts with workspacePath because both lists come from searching that folder,
            // so "C:\w\a\b.dll" under "C:\w" becomes "a/b.dll".
            string relativePath = path.Substring(workspacePath.Length).Replace('\\', '/').TrimStart('/');
            string regex = Regex.Escape(exclude)
                .Replace("/\\*\\*", "(/.*)?").Replace("\\*\\*/", "(.*/)?").Replace("\\*\\*", ".*")
                .Replace("\\*", "[^/]*").Replace("\\?", "[^/]");
            // The match is anchored at the start and may end at a "/", so a pattern that matches a
            // folder also excludes everything inside it: "a/bin" matches "a/bin/b.dll" but not
            // "a/binx".
            return Regex.IsMatch(relativePath, "^" + regex + "(/|$)");
        }

        /// <summary>
        /// Mirrors the query object's JSON names. Its name hides System.IO.SearchOption inside this
        /// class, which is why the search calls above spell that type in full.
        /// </summary>
        private class SearchOption
        {
            [JsonProperty(PropertyName = "includePattern")]
            public string IncludePattern { get; set; }

            [JsonProperty(PropertyName = "excludePattern")]
            public List<string> ExcludePattern { get; set; }

            [JsonProperty(PropertyName = "_reason")]
            public string Reason { get; set; }
        }
    }
}

/*
 * Handles editor requests from the extension host on the UI thread. HandleRequest routes only
 * $tryShowTextDocument, and any other method name gets no reply. That handler resolves a file: URI
 * to a local path, opens it, may focus its window and replies with an editor id from
 * DocumentToExtHostDataConverter. The class also holds helpers that open or save a document from a
 * JSON URI argument, and that pick a base folder or a numbered file name. Like the routed handler,
 * these reply through the callback, with null or false for failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using PriteDor.Extension.MainThread.Editors.Model;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System.IO;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    class MainThreadEditorsService : MainThreadProxy, IMainThreadProxy
    {
        private const string TRY_SHOW_TEXT_DOCUMENT = "$tryShowTextDocument";
        private const string TRY_APPLY_EDITS = "$tryApplyEdits";
        private const string SET_DECORATIONS = "$setDecorations";
        private const string REVEAL_RANGE = "$revealRange";
        private const string DISPOSE_DECORATION = "$disposeDecoration";

        public new void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case TRY_SHOW_TEXT_DOCUMENT:
                    TryShowTextDocument(args, sendResponseCallback);
                    break;                
            }
        }

        /// <summary>
        /// Opens a file: URI, optionally focuses it, and replies with its editor id. Null for bad
        /// args, a non-file or missing path, a file that opens no window, or an exception.
        /// </summary>
        private void TryShowTextDocument(JArray args, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryShowTextDocument));
            if (args == null || args.Count < 2)
            {
                sendResponseCallback(null);
                return;
            }

            DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            try
            {
                // 提取URI参数
                string argsStr = args[0]?.ToString();
                if (argsStr == null)
                    argsStr = string.Empty;
                // The indexer throws when "external" is missing, and the catch replies null.
                string uriStr = JsonConvert.DeserializeObject<Dictionary<string, string>>(argsStr)?["external"] ?? string.Empty;

                // 提取选项参数
                string optionsStr = args[1]?.ToString() ?? string.Empty;

                // 解析URI
                Uri uri = new Uri(uriStr);
                string filePath = null;

                if (string.IsNullOrEmpty(uri.Scheme))
                {
                    sendResponseCallback(null);
                    return;
                }

                // Only file: URIs set filePath. For any other scheme it stays null,
                // File.Exists(null) is false, and the reply is null.
                if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    filePath = uri.LocalPath;

                    // The leading separator is cut so a rooted Windows path like /C:/a.txt becomes
                    // C:/a.txt; a share path keeps its leading \\server.
                    if (!uri.IsUnc && (filePath.StartsWith("/") || filePath.StartsWith("\\")))
                    {
                        filePath = filePath.TrimStart('/', '\\');
                    }

                    // Characters that Path.GetInvalidPathChars lists are removed rather than
                    // reported, so a path containing them opens the stripped name.
                    filePath = new string(filePath.Where(c =>
                        !Path.GetInvalidPathChars().Contains(c)).ToArray());

                    // A path still relative after trimming is resolved against the process's
                    // current directory; a path GetFullPath rejects gets null.
                    if (!Path.IsPathRooted(filePath))
                    {
                        try
                        {
                            filePath = Path.GetFullPath(filePath);
                        }
                        catch
                        {
                            sendResponseCallback(null);
                            return;
                        }
                    }
                }

                if (!File.Exists(filePath))
                {
                    sendResponseCallback(null);
                    return;
                }

                // The file is opened before the options are read, so bad options never stop the
                // open.
                Window window = dte.ItemOperations.OpenFile(filePath);
                TextDocumentShowOptions options = null;

                // Options that are empty or fail to parse leave options null, which means the
                // window is activated.
                if (!string.IsNullOrWhiteSpace(optionsStr))
                {
                    try
                    {
                        options = JsonConvert.DeserializeObject<TextDocumentShowOptions>(optionsStr);
                    }
                    catch
                    {
                        // 忽略无效选项
                    }
                }

                bool shouldActivate = true;
                if (options != null)
                {
                    bool pinned = options.pinned ?? false;

                    // preserveFocus true leaves focus where it was; false or absent activates the
                    // window.
                    if (options.preserveFocus.HasValue)
                    {
                        shouldActivate = !options.preserveFocus.Value;
                    }
                }

                if (shouldActivate && window != null)
                {
                    // 激活窗口
                    window.Activate();
                }

                // A file that opens no window has no editor id, and null is sent.
                string editorId = window == null ? null : DocumentToExtHostDataConverter.GetEditorId(window, window.Document);
                sendResponseCallback(editorId);
            }
            catch (Exception ex)
            {
                sendResponseCallback(null);
            }
        }

        /// <summary>
        /// Returns a non-null workspace path, or else the user's Documents folder.
        /// </summary>
        private string GetBaseDirectory(DTE dte)
        {
            // 优先获取工作区路径
            var workspaceInfo = MyProject.WorkspaceManager.GetWorkspaceInfo();
            if (workspaceInfo?.Path != null)
            {
                return workspaceInfo.Path;
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Returns only a file name, not a path: the first newfile_N.&lt;language&gt; missing from
        /// baseDir, counting from 0. With newfile_0.py present and language py, it returns
        /// newfile_1.py. The language string is used as the extension as given.
        /// </summary>
        private string GetNewFileName(string language, string baseDir)
        {
            int counter = 0;
            string candidateName;
            do
            {
                candidateName = $"newfile_{counter}.{language}";
                counter++;
            }
            while (File.Exists(Path.Combine(baseDir, candidateName)));

            return candidateName;
        }

        private void TryOpenDocument(JArray args, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryOpenDocument));
            // Two entries are needed, though only args[0] is read: a JSON object whose "external"
            // field holds the URI.
            if (args == null || args.Count < 2)
            {
                sendResponseCallback(false);
                return;
            }

            DTE2 dte = Package.GetGlobalService(typeof(SDTE)) as DTE2;
            try
            {
                // 提取URI参数
                var uriArgs = JObject.Parse(args[0].ToString());
                string uriString = uriArgs["external"]?.ToString() ?? string.Empty;

                // 处理 URI
                string filePath = null;
                // An untitled: URI names a file under the workspace folder, so untitled:Untitled-1
                // with workspace C:\ws becomes C:\ws\Untitled-1. Unlike GetBaseDirectory there is
                // no Documents fallback, so no workspace means null.
                if (uriString.StartsWith("untitled:"))
                {
                    // 未保存文件逻辑
                    string untitledPath = uriString.Substring("untitled:".Length);

                    // 获取基础目录（复用现有逻辑）
                    string baseDir = MyProject.WorkspaceManager.GetWorkspaceInfo()?.Path;
                    if (string.IsNullOrEmpty(baseDir))
                    {
                        sendResponseCallback(null);
                        return;
                    }

                    // 构建完整路径
                    filePath = Path.Combine(baseDir, untitledPath);
                }
                else
                {
                    // 原有 URI 解析逻辑
                    Uri uri = new Uri(uriString);
                    if (string.IsNullOrEmpty(uri.Scheme))
                    {
                        sendResponseCallback(null);
                        return;
                    }

                    if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                    {
                        filePath = uri.LocalPath;
                        if (!uri.IsUnc && (filePath.StartsWith("/") || filePath.StartsWith("\\")))
                        {
                            filePath = filePath.TrimStart('/', '\\');
                        }

                        filePath = new string(filePath.Where(c =>
                            !Path.GetInvalidPathChars().Contains(c)).ToArray());

                        if (!Path.IsPathRooted(filePath))
                        {
                            try
                            {
                                filePath = Path.GetFullPath(filePath);
                            }
                            catch
                            {
                                sendResponseCallback(null);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Any scheme other than file gets null.
                        sendResponseCallback(null);
                        return;
                    }
                }

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    sendResponseCallback(null);
                    return;
                }

                if (!File.Exists(filePath))
                {
                    // A missing file is created empty; a failure here is ignored, and OpenFile
                    // below reports it if the open then fails.
                    try { File.Create(filePath).Close(); } catch (Exception) { }
                }

                // An OpenFile failure replies null before any URI is built.
                try
                {
                    dte.ItemOperations.OpenFile(filePath);
                }
                catch (Exception)
                {
                    sendResponseCallback(null);
                    return;
                }

                // 转换为 URI 并返回
                string normalizedUri = new Uri(filePath).ToString();
                sendResponseCallback(normalizedUri);
            }
            catch (Exception ex)
            {
                sendResponseCallback(null);
            }
        }

        private void TrySaveDocument(JArray args, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TrySaveDocument));

            // 先判断 args 是否为 null
            if (args == null || args.Count == 0)
            {
                sendResponseCallback(false);
                return;
            }

            DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            try
            {
                var docInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(args[0].ToString());
                // The indexer throws when "external" is absent, and the catch replies false. A
                // non-string value becomes empty, which new Uri rejects, so that also ends in
                // false.
                string uriStr = docInfo?["external"] as string ?? string.Empty;
                Uri uri = new Uri(uriStr);
                string filePath = uri.LocalPath;

                // 查找已打开的文档
                foreach (Document doc in dte.Documents)
                {
                    // Open documents are matched by exact, case-sensitive string equality, so
                    // C:\a.txt and c:\a.txt do not match. Such a file falls through to the
                    // open-and-save branch below, which still saves it.
                    if (doc.FullName == filePath)
                    {
                        doc.Save("");
                        sendResponseCallback(true);
                        return;
                    }
                }

                // A closed file is opened and then saved, which leaves it open in the editor; a
                // missing file gets false.
                if (File.Exists(filePath))
                {
                    // 文档未打开，尝试打开并保存
                    dte.ItemOperations.OpenFile(filePath).Document.Save("");
                    sendResponseCallback(true);
                    return;
                }
                sendResponseCallback(false);
            }
            catch (Exception ex)
            {
                sendResponseCallback(false);
            }
        }
    }
}

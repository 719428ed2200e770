/*
 * Serves document requests from the extension host: create an untitled document, open one by URI,
 * and save one. Each handler must run on the UI thread, reads args[0] as JSON and answers through
 * the callback. TryCreateDocument writes a new file under the workspace folder or the user's
 * Documents folder and records it in untitledFileMaps. TrySaveDocument checks that map to choose
 * between a Save As dialog for such files and a plain save of any other document. The part is
 * shared, so the map persists across requests; an entry stays until a Save As for it finishes or
 * throws.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.Composition;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;
using System.Linq;
using System.Text;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using PriteDor.Extension.Fusion;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    class MainThreadDocumentsService : MainThreadProxy, IMainThreadProxy
    {
        private const string TRY_CREATE_DOCUMENT = "$tryCreateDocument";
        private const string TRY_OPEN_DOCUMENT = "$tryOpenDocument";
        private const string TRY_SAVE_DOCUMENT = "$trySaveDocument";

         // 未保存文件映射
        private readonly Dictionary<string, string> untitledFileMaps = new Dictionary<string, string>();
         
        public new void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            // A method name not listed here gets no reply.
            switch (method)
            {
                case TRY_CREATE_DOCUMENT:
                  TryCreateDocument(args, sendResponseCallback);  
                    break;
                case TRY_OPEN_DOCUMENT:
                    TryOpenDocument(args, sendResponseCallback);  
                    break;
                case TRY_SAVE_DOCUMENT:
                    TrySaveDocument(args, sendResponseCallback);
                    break;
            }
        }

          private void TryCreateDocument(JArray args, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryCreateDocument));

            // 先判断 args 是否为 null
            if (args == null || args.Count == 0)
            {
                sendResponseCallback(false);
                return;
            }

            DTE dte = Package.GetGlobalService(typeof(SDTE)) as DTE;
            DTE2 dte2 = Package.GetGlobalService(typeof(SDTE)) as DTE2;
            // A null DTE or Solution object fails the request before any file is written.
            if (dte == null || dte.Solution == null)
            {
                sendResponseCallback(false);
                return;
            }

            try
            {
                // 第一个参数是包含语言和内容的 JSON 字符串
                var docInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(args[0].ToString());
                // The host may leave either key out; an absent key, like a present but non-string
                // value, becomes empty.
                string language = (docInfo?.TryGetValue("language", out var languageValue) == true ? languageValue : null) as string ?? string.Empty;
                string content = (docInfo?.TryGetValue("content", out var contentValue) == true ? contentValue : null) as string ?? string.Empty;

                // 初始化建议的文件名
                string suggestedName = "untitled";

                // 使用公共类方法获取后缀
                string suffix = LanguageUtils.GetLanguageSuffix(language);
                if (!string.IsNullOrEmpty(suffix))
                {
                    // 拼接文件名后缀
                    suggestedName = $"untitled.{suffix}";
                }

                // 获取基础目录
                string baseDir = GetBaseDirectory(dte);
                if (string.IsNullOrEmpty(baseDir))
                {
                    sendResponseCallback(null);
                    return;
                }

                // 生成唯一的文件名
                string tempFilePath = GetNewFileName(suggestedName, baseDir);

                // 确保目录存在
                Directory.CreateDirectory(Path.GetDirectoryName(tempFilePath) ?? baseDir);

                // 创建并写入文件内容，指定编码为 UTF-8 无 BOM
                var utf8NoBom = new UTF8Encoding(false);
                File.WriteAllText(tempFilePath, content, utf8NoBom);

                // 添加文件到工作区
                NotifyAddDocument(tempFilePath);
                //尝试打开文件
                dte.ItemOperations.OpenFile(tempFilePath);

                // The reply is this file: URI, and the map key below is derived from it.
                var uriString = new Uri(tempFilePath).ToString();
                string normalizedUri = PathUtils.HandlePath(uriString); // 使用工具类获取规范化路径

                // 确保路径使用反斜杠
                normalizedUri = normalizedUri.Replace('/', '\\');

                // 保存 URI 和路径的映射关系
                untitledFileMaps[normalizedUri] = tempFilePath;

                // 返回创建的文档的 URI
                sendResponseCallback(uriString);
            }
            catch (Exception ex)
            {
                // A failure after the write leaves the new file on disk; only the reply reports
                // null.
                sendResponseCallback(null);
            }
        }
        

        /// <summary>
        /// 获取基础目录
        /// </summary>
        /// <param name="dte"></param>
        /// <returns></returns>
        private string GetBaseDirectory(DTE dte)
        {
            // 优先获取工作区路径
            var workspaceInfo = MyProject.WorkspaceManager.GetWorkspaceInfo();
            // The workspace path is used whenever it is non-null, even if it is an empty string.
            // With no workspace, the user's Documents folder (SpecialFolder.Personal) is returned.
            // Save As also opens its dialog in this folder.
            if (workspaceInfo?.Path != null)
            {
                return workspaceInfo.Path;
            }

            // 最终回退到用户目录
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Returns the folder holding the project file. Returns empty for a null project, a project
        /// with no FullName, or any exception while reading it.
        /// </summary>
        private string GetProjectDirectory(Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetProjectDirectory));

            try
            {
                if (project == null)
                    return string.Empty;

                var fullName = project.FullName;
                if (string.IsNullOrEmpty(fullName))
                    return string.Empty;

                return Path.GetDirectoryName(fullName);
            }
            catch
            {
                return string.Empty;
            }
        }

        private Project GetSelectedProject(DTE2 dte2)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSelectedProject));

            try
            {
                // Only the first usable selected item counts: either a project itself or the
                // project containing a selected project item. Any exception ends the search with
                // null.
                foreach (UIHierarchyItem item in (Array)dte2.ToolWindows.SolutionExplorer.SelectedItems)
                {
                    if (item.Object is Project project)
                        return project;

                    if (item.Object is ProjectItem projectItem && projectItem.ContainingProject != null)
                        return projectItem.ContainingProject;
                }
            }
            catch
            {
                // 忽略异常
            }

            return null;
        }

        private Project GetFirstProject(DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetFirstProject));

            try
            {
                // Returns the first non-null project in the solution, or null when there is none
                // or enumeration throws.
                foreach (Project project in dte.Solution.Projects)
                {
                    if (project != null)
                        return project;
                }
            }
            catch
            {
                // 忽略异常
            }

            return null;
        }

        /// <summary>
        /// Tells whether childPath lies strictly below parentDir, ignoring case. A parent of
        /// C:\proj\ is trimmed to C:\proj and compared as C:\proj\, so C:\proj\a.cs matches while
        /// C:\proj2\a.cs and C:\proj itself do not. Empty input, or a path GetFullPath rejects,
        /// gives false.
        /// </summary>
        private bool IsSubPath(string parentDir, string childPath)
        {
            if (string.IsNullOrEmpty(parentDir) || string.IsNullOrEmpty(childPath))
                return false;

            try
            {
                // 标准化路径格式
                var normalizedParent = Path.GetFullPath(parentDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var normalizedChild = Path.GetFullPath(childPath);

                // 添加目录分隔符防止部分匹配
                var parentWithSep = normalizedParent + Path.DirectorySeparatorChar;
                return normalizedChild.StartsWith(parentWithSep, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 生成唯一的文件名，确保在 baseDir 中不存在同名文件
        /// 逻辑：先尝试使用拼好的建议名（如 untitled.py），若存在则生成
        /// 带编号的文件名，如 untitled(1).py，直到找到一个不存在的名字为止
        /// </summary>
        /// <param name="suggestedName"></param>
        /// <param name="baseDir"></param>
        /// <returns></returns>
        private string GetNewFileName(string suggestedName, string baseDir)
        {
            // The result is a full path under baseDir, not just a name. The counter grows with no
            // upper limit until a free name is found; a name with no extension is numbered as
            // untitled(1), untitled(2) and so on.
            string nameWithoutExt = Path.GetFileNameWithoutExtension(suggestedName);
            string ext = Path.GetExtension(suggestedName);
            int counter = 0;
            while (true)
            {
                string candidateName = nameWithoutExt + (counter == 0 ? "" : "(" + counter + ")") + ext;
                string fullPath = Path.Combine(baseDir, candidateName);
                if (!File.Exists(fullPath))
                {
                    return fullPath;
                }
                counter++;
            }
        }
        private void TryOpenDocument(JArray args, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryOpenDocument));
            // Two entries are needed, but only args[0] is read: a JSON object whose "external"
            // field holds the URI.
            if (args == null || args.Count < 2)
            {
                sendResponseCallback(false);
                return;
            }

            DTE2 dte = Package.GetGlobalService(typeof(SDTE)) as DTE2;
            try
            {
                var uriArgs = JObject.Parse(args[0].ToString());
                string uriString = uriArgs["external"]?.ToString() ?? string.Empty;
              
                // 处理路径
                string filePath = PathUtils.HandlePath(uriString);
                // An unresolvable URI gets null, not the false used by the argument check above.
                if (string.IsNullOrWhiteSpace(filePath) )
                {
                    sendResponseCallback(null);
                    return;
                }

                if (!File.Exists(filePath))
                {
                    // A missing target is created as an empty file. If that fails, the request
                    // still goes on and replies with the URI; NotifyAddDocument then skips the
                    // absent file.
                    try { File.Create(filePath).Close(); } catch (Exception) { }
                }

                // new Uri needs an absolute path; a relative one throws and the catch replies
                // null.
                string normalizedUri = new Uri(filePath).ToString();
                NotifyAddDocument(filePath);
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

            var docInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(args[0].ToString());
            // An absent "external" key, like a non-string one, becomes empty rather than throwing
            // here with no reply.
            string uriStr = (docInfo?.TryGetValue("external", out var external) == true ? external : null) as string ?? string.Empty;
            string normalizedUri = PathUtils.HandlePath(uriStr); // 使用工具类

            // 确保路径使用反斜杠
            normalizedUri = normalizedUri.Replace('/', '\\');

            // 检查是否为未保存文件
            if (untitledFileMaps.ContainsKey(normalizedUri))
            {
                HandleUntitledFileSave(normalizedUri, sendResponseCallback);
            }
            else
            {
                SaveRegularDocument(uriStr, sendResponseCallback);
            }
        }
        /// <summary>
        /// Prompts for a destination for an untitled file. Cancel leaves it as it is; confirm moves
        /// it there, adds it to a project and reopens it. The map entry is removed on every other
        /// path past the DTE check.
        /// </summary>
        private void HandleUntitledFileSave(string uriString, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleUntitledFileSave));

            DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            DTE2 dte2 = Package.GetGlobalService(typeof(SDTE)) as DTE2;
            if (dte == null)
            {
                sendResponseCallback(false);
                return;
            }

            try
            {
                // The caller just found this key in the map, so the lookup succeeds.
                string tempFilePath = untitledFileMaps[uriString];
                string defaultFileName = Path.GetFileName(tempFilePath);
                string filePath = null;

                // 使用WinForms保存对话框
                using (SaveFileDialog saveDialog = new SaveFileDialog())
                {
                    saveDialog.Title = "Save As";
                    // The dialog opens in the workspace or Documents folder, prefilled with the
                    // temp file's name.
                    saveDialog.InitialDirectory = GetBaseDirectory(dte);
                    saveDialog.FileName = defaultFileName;
                    // With OverwritePrompt the user already agreed to replace an existing target,
                    // so that target is deleted before the move.
                    saveDialog.OverwritePrompt = true;

                    // 用户取消操作
                    if (saveDialog.ShowDialog() != DialogResult.OK || string.IsNullOrWhiteSpace(saveDialog.FileName))
                    {
                        // Cancel, or an empty name, saves nothing: the untitled document stays
                        // open with its edits and its mapping, so a later save asks again.
                        sendResponseCallback(false);
                        return;
                    }

                    filePath = saveDialog.FileName;
                }

                // 确保目录存在
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? GetBaseDirectory(dte));

                // 移动文件到目标位置
                if (!string.Equals(tempFilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    // 移动文件
                    // The editor's edits since creation are saved to the temp file first, so they
                    // move with it; the same document is closed without saving below.
                    Document doc = PathUtils.ActivateDocument(dte, tempFilePath);
                    doc?.Save("");
                    // File.Move throws on an existing target, which the user chose to replace.
                    File.Delete(filePath);
                    File.Move(tempFilePath, filePath);

                    // 将文件添加到解决方案的主项目中（如果存在）
                    Project project = GetSelectedProject(dte2) ?? GetFirstProject(dte);
                    if (project != null)
                    {
                        // 确保文件在项目目录内
                        var projectDir = GetProjectDirectory(project);
                        if (!string.IsNullOrEmpty(projectDir))
                        {
                            // 检查新路径是否在项目目录内
                            if (IsSubPath(projectDir, filePath))
                            {
                                // 文件在项目目录内，直接添加到项目
                                project.ProjectItems.AddFromFile(filePath);
                            }
                            else
                            {
                                // 文件在项目目录外，复制到项目中
                                project.ProjectItems.AddFromFileCopy(filePath);
                            }
                        }
                    }

                    // 关闭当前文档（不保存更改）
                    // The editor window still points at the old temp path after the move, so it is
                    // closed without saving and the new path is opened.
                    if (doc != null)
                    {
                        // 关闭当前文档（不保存更改）
                        doc.Close(vsSaveChanges.vsSaveChangesNo);
                    }

                    // 打开新文件
                    dte.ItemOperations.OpenFile(filePath);
                }
                else
                {
                    // 同一文件，直接保存
                    Document doc = PathUtils.ActivateDocument(dte, tempFilePath);
                    if (doc != null)
                    {
                        doc.Save("");
                    }
                }

                // 移除映射关系（快速清理）
                untitledFileMaps.Remove(uriString);

                sendResponseCallback(true);
            }
            catch (Exception ex)
            {
                // 移除映射关系
                untitledFileMaps.Remove(uriString);

                sendResponseCallback(false);
            }
        }

        private void SaveRegularDocument(string uriStr, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SaveRegularDocument));

            DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            try
            {
                // An open document for the path is saved directly. A closed file that exists is
                // opened and then saved, which leaves it open in the editor. A path that is
                // neither gets false.
                string filePath = PathUtils.HandlePath(uriStr); // 使用工具类
                // 尝试保存已打开的文档
                Document doc = PathUtils.ActivateDocument(dte, filePath);
                if (doc != null)
                {
                    // 保存文档
                    doc.Save("");
                    sendResponseCallback(true);
                    return;
                }
                else
                {
                    // 文档未打开，尝试打开并保存
                    if (File.Exists(filePath))
                    {
                        dte.ItemOperations.OpenFile(filePath).Document.Save("");
                        sendResponseCallback(true);
                        return;
                    }
                }
                sendResponseCallback(false);
            }
            catch (Exception ex)
            {
                sendResponseCallback(false);
            }
        }


        // 通知编辑器对象创建已完成
        private void NotifyAddDocument(string filePath)
        {
            // Opens the file in an editor and tells the fusion server that this window and path
            // now have focus. Paths that resolve to empty or to no existing file are ignored. Any
            // exception is swallowed, so callers never learn whether it worked.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(NotifyAddDocument));

            // 使用公共工具类处理路径
            filePath = PathUtils.HandlePath(filePath);

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }
            if (!File.Exists(filePath))
            {
                return;
            }
            try
            {

                DTE2 dte2 = Package.GetGlobalService(typeof(SDTE)) as DTE2;
                if (dte2 == null)
                {
                    return;
                }
                // 通知编辑器服务发生变化
                var docWin = dte2.ItemOperations.OpenFile(filePath);
                if (docWin?.Document == null)
                {
                    return;
                }
                var doc = docWin.Document;


                // With no fusion server the file is still left open, just without the focus
                // update.
                var fusionServer = SolutionFusionManager.GetFusionServer();
                if (fusionServer != null)
                {
                    fusionServer.UpdateFocusEditorAndDocument(dte2, docWin, filePath);
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}

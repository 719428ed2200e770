/*
 * Closes Visual Studio editor tabs when the extension host asks. "$closeTab" matches open
 * documents by full path, and "$closeGroup" matches them by the hash code of each document's
 * active window. Both run on the UI thread and read a JSON list of strings from the first
 * argument. Both close only documents that EditorTextViewHelper accepts as code editors, prompting
 * to save changes. Each answers true when at least one document closed, and false otherwise or on
 * a caught failure; an unknown method name gets no response.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PriteDor.Extension.Listener;
using PriteDor.Extension.Logging;

namespace PriteDor.Extension.MainThread
{
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainThreadEditorTabsService : MainThreadProxy, IMainThreadProxy
    {
        /// <summary>
        /// HandleRequest switches on these exact strings, "$" included, so the host's method names
        /// must match them character for character.
        /// </summary>
        private const string CLOSE_TAB = "$closeTab";
        private const string CLOSE_GROUP = "$closeGroup";

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case CLOSE_TAB:
                    CloseTab(args, sendResponseCallback);
                    break;
                case CLOSE_GROUP:
                    CloseGroup(args, sendResponseCallback);
                    break;
                default:
                    break;
            }
        }

        private void CloseTab(JArray args, Action<JToken> sendResponseCallback)
        {
            // This throws before the try below, so a call off the UI thread reaches the caller as
            // an exception and no response is sent.
            ThreadHelper.ThrowIfNotOnUIThread("CloseTab");

            // A null or empty argument list answers false at once, without touching DTE.
            if (args == null || args.Count < 1)
            {
                sendResponseCallback(false);
                return;
            }

            try
            {
                // 获取要关闭的文件URI列表（VS TabInfo 不暴露直接 URI 对象，这里用 FullName 进行匹配以满足 “URI -> fsPath” 的检索需求）
                var localUris = JsonConvert.DeserializeObject<List<string>>(args[0].ToString());

                // 获取开发工具核心对象
                DTE dte = (DTE)Package.GetGlobalService(typeof(DTE));

                // This stays false unless some Close call returns without throwing, so documents
                // that match but are skipped or fail still yield false.
                bool success = false;

                // 记录并关闭所有匹配路径的代码编辑器tab
                // The list is copied first, as in CloseGroup: closing a document changes dte.Documents.
                foreach (Document doc in dte.Documents.Cast<Document>().ToList())
                {
                    // Each document has its own try, so one failure is logged and the remaining
                    // documents are still checked.
                    try
                    {
                        // List<string>.Contains compares strings ordinally, so a path that differs
                        // only in letter case or slash direction does not match.
                        if (localUris.Contains(doc.FullName))
                        {
                            // 验证是否为有效的代码编辑器文档
                            if (EditorTextViewHelper.IsValidCodeEditorDocument(doc))
                            {
                                // The user is prompted about unsaved edits, and success is set
                                // whenever Close returns normally.
                                doc.Close(vsSaveChanges.vsSaveChangesPrompt);
                                success = true;
                                Logger.Info(typeof(MainThreadEditorTabsService), $"Closed tab: {doc.Name}");
                            }
                            else
                            {
                                Logger.Info(typeof(MainThreadEditorTabsService), $"Skipped closing non-code editor: {doc.Name}");
                            }
                        }
                    }
                    catch (Exception docEx)
                    {
                        Logger.Error(typeof(MainThreadEditorTabsService), $"Error closing document {doc?.Name}: {docEx.Message}");
                    }
                }

                sendResponseCallback(success);
            }
            catch (Exception ex)
            {
                // This is reached when, for example, the first argument is not a JSON string array
                // and deserialization throws, or when DTE cannot be used.
                Logger.Error(typeof(MainThreadEditorTabsService), $"CloseTab error: {ex.Message}");
                sendResponseCallback(false);
            }
        }

        private void CloseGroup(JArray args, Action<JToken> sendResponseCallback)
        {
            // Like CloseTab, this throws to the caller with no response when called off the UI
            // thread.
            ThreadHelper.ThrowIfNotOnUIThread("CloseGroup");

            if (args == null || args.Count < 1)
            {
                sendResponseCallback(false);
                return;
            }

            try
            {
                // 获取要关闭的组ID列表
                var groupIds = JsonConvert.DeserializeObject<List<string>>(args[0].ToString());

                // 将字符串类型的ID转换为整数类型，用于匹配VS ActiveWindow的GetHashCode()
                var numericGroupIds = new List<int>();
                // Ids that are not integers are dropped silently, so ["12345","abc"] becomes
                // [12345]. If none survive, nothing can match and the answer is false.
                foreach (var groupId in groupIds)
                {
                    if (int.TryParse(groupId, out int numericId))
                    {
                        numericGroupIds.Add(numericId);
                    }
                }

                // 获取开发工具核心对象
                DTE dte = (DTE)Package.GetGlobalService(typeof(DTE));

                bool success = false;

                // 收集要关闭的文档（先收集再关闭，避免在遍历过程中修改集合）
                var documentsToClose = new List<Document>();

                // 第一阶段：收集需要关闭的文档
                foreach (Document doc in dte.Documents)
                {
                    try
                    {
                        // A document with no active window has no hash code to compare, so it is
                        // passed over.
                        if (doc.ActiveWindow == null)
                            continue;

                        // A document is a candidate only when its active window's hash code is
                        // among the numeric ids the host sent.
                        int windowId = doc.ActiveWindow.GetHashCode();

                        // 检查是否需要关闭此文档
                        if (numericGroupIds.Contains(windowId))
                        {
                            // 验证是否为有效的代码编辑器文档
                            if (EditorTextViewHelper.IsValidCodeEditorDocument(doc))
                            {
                                documentsToClose.Add(doc);
                            }
                            else
                            {
                                Logger.Info(typeof(MainThreadEditorTabsService), $"Skipped closing non-code editor in group: {doc.Name}");
                            }
                        }
                    }
                    catch (Exception docEx)
                    {
                        Logger.Error(typeof(MainThreadEditorTabsService), $"Error checking document {doc?.Name}: {docEx.Message}");
                    }
                }

                // 第二阶段：关闭收集到的文档
                foreach (var doc in documentsToClose)
                {
                    try
                    {
                        // Each close is independent: a failure is logged, the rest are still
                        // closed, and a single successful close makes the reply true.
                        doc.Close(vsSaveChanges.vsSaveChangesPrompt);
                        success = true;
                        Logger.Info(typeof(MainThreadEditorTabsService), $"Closed tab in group: {doc.Name}");
                    }
                    catch (Exception docEx)
                    {
                        Logger.Error(typeof(MainThreadEditorTabsService), $"Error closing document {doc?.Name}: {docEx.Message}");
                    }
                }

                sendResponseCallback(success);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(MainThreadEditorTabsService), $"CloseGroup error: {ex.Message}");
                sendResponseCallback(false);
            }
        }
    }
}

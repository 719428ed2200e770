/*
 * Applies a batch of text edits sent by the extension host to documents in Visual Studio, on the
 * UI thread. HandleRequest routes $tryApplyWorkspaceEdit to TryApplyWorkspaceEdit. That method
 * unwraps the JSON, opens each target file, clamps every range to the current text and replaces it
 * through EnvDTE edit points. The reply is true once the loop ends, false on bad arguments or any
 * exception, and null when a resource path cannot be resolved.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using PriteDor.Extension.MainThread.Editors.Model;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.MainThread
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMainThreadProxy))]
    class MainThreadBulkEditsService : MainThreadProxy, IMainThreadProxy
    {
        private const string TRY_APPLY_WORKSPACE_EDIT = "$tryApplyWorkspaceEdit";

        public new void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            // A method name other than the one constant gets no reply from this class.
            switch (method)
            {
                case TRY_APPLY_WORKSPACE_EDIT:
                    TryApplyWorkspaceEdit(args, sendResponseCallback);
                    break;
            }
        }

        private void TryApplyWorkspaceEdit(JArray args, Action<JToken> sendResponseCallback)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryApplyWorkspaceEdit));

            // 先判断 args 是否为 null
            if (args == null || args.Count < 3)
            {
                sendResponseCallback(false);
                return;
            }

            DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            try
            {
                // args[0] must be a JSON object with a "value" key; a missing key throws
                // KeyNotFoundException and the catch replies false. Json.NET hands a nested object
                // back as a JObject, so "value" may hold either the edit JSON as a string or the
                // object itself. Both ToString to the text parsed next.
                string value = JsonConvert.DeserializeObject<Dictionary<string, object>>(args[0]?.ToString() ?? string.Empty)?["value"]?.ToString() ?? string.Empty;
                WorkspaceEditDto workspaceEditDto = JsonConvert.DeserializeObject<WorkspaceEditDto>(value);
                // Positions are given against the original text, so the edits run from the last
                // position to the first and an edit never shifts one still to run; edits at the
                // same position keep their given order in the text.
                foreach (var textEdit in workspaceEditDto.edits.AsEnumerable().Reverse()
                    .OrderByDescending(e => e.textEdit?.range?.startLineNumber).ThenByDescending(e => e.textEdit?.range?.startColumn))
                {
                    string uriStr = textEdit.resourcePath;
                    // Entries with no resource path are passed over and do not change the reply.
                    if (!string.IsNullOrEmpty(uriStr))
                    {
                        var path = PathUtils.HandlePath(uriStr);
                        if (path == null)
                        {
                            // Edits applied earlier in this loop stay in their documents; nothing
                            // is rolled back.
                            sendResponseCallback(null);
                            return;
                        }
                        // 打开文件
                        Window window = dte.ItemOperations.OpenFile(path, EnvDTE.Constants.vsViewKindCode);
                        Document doc = PathUtils.ActivateDocument(dte, path);
                        var textDocument = doc.Object("TextDocument") as TextDocument;
                        TextSelection textSelection = window?.Selection as TextSelection;
                        if (doc != null && textSelection != null)
                        {
                            var edit = textEdit.textEdit;
                            var range = edit.range;
                            // EndPoint.Line is the number of the last line, so it is the upper
                            // bound for both line numbers.
                            int lineCount = textDocument.EndPoint.Line;
                            // 调整行边界
                            int startLine = Math.Max(1, range.startLineNumber);
                            int startCol = range.startColumn; // 起始列直接转换
                            // The end line is the given one, clamped to the last line below.
                            int endLine = Math.Max(1, range.endLineNumber);
                            int endCol = range.endColumn; // 结束列直接转换
                            //行数矫正
                            startLine = Math.Min(Math.Max(1, startLine), lineCount);
                            endLine = Math.Min(Math.Max(1, endLine), lineCount);
                            // GetLines(n, n + 1) returns the text of line n alone, and its length
                            // bounds the column.
                            int startLineLength = textDocument.CreateEditPoint().GetLines(startLine, startLine + 1).Length;
                            int endLineLength = textDocument.CreateEditPoint().GetLines(endLine, endLine + 1).Length;
                            // 列数矫正
                            startCol = Math.Min(Math.Max(1, startCol), startLineLength + 1);
                            endCol = Math.Min(Math.Max(1, endCol), endLineLength + 1);
                            
                            // 设置选择范围
                            textSelection.MoveToLineAndOffset(startLine, startCol, false);
                            textSelection.MoveToLineAndOffset(endLine, endCol, true);
                            
                            EditPoint anchor = textDocument.CreateEditPoint();
                            anchor.MoveToLineAndOffset(startLine, startCol);
                            
                            EditPoint dest = textDocument.CreateEditPoint();
                            dest.MoveToLineAndOffset(endLine, endCol);

                            // 规范化换行符
                            string newText = edit.text.Replace("\r\n", "\n");
                            
                            // 替换选中区域
                            anchor.ReplaceText(dest, newText, (int)vsEPReplaceTextOptions.vsEPReplaceTextAutoformat);
                        }
                    }
                }
                // True is sent even when entries were skipped for an empty path or for a document
                // with no text selection.
                sendResponseCallback(true);
            }
            catch (Exception ex)
            {
                sendResponseCallback(false);
            }
        }
    }
}

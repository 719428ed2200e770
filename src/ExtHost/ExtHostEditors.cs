/*
 * Reports selection and other editor property changes from a Visual Studio text view to the
 * extension host. SelectionModelChanged works out a 1-based anchor/caret range through
 * GetSelectionRange and skips it if it equals the last range sent for the same editor id.
 * Otherwise it records that range and passes change data to EditorPropertiesChanged, which
 * resolves the editor id again from the active DTE document and sends
 * $acceptEditorPropertiesChanged over RPC. Both public methods must run on the UI thread and log
 * exceptions instead of throwing them. The last-sent fields are the only shared state, and each
 * instance holds its own.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using PriteDor.Extension.ExtHost.TextEditors.Data;
using PriteDor.Extension.Logging;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    public class ExtHostEditors
    {
        // 用于防止重复触发的变量
        private string _lastEditorId = null;
        /// <summary>
        /// Together with _lastEditorId, these hold the last range sent; a start of -1 can never
        /// equal a computed 1-based line or column, so the first selection always gets through.
        /// </summary>
        private int _lastStartLine = -1;
        private int _lastStartColumn = -1;
        private int _lastEndLine = -1;
        private int _lastEndColumn = -1;

        public ExtHostEditors()
        {
        }

        /// <summary>
        /// 处理选择切换事件
        /// </summary>
        /// <param name="textView">文本视图</param>
        /// <param name="selectionChangeKind">选择变化类型</param>
        public void SelectionModelChanged(IWpfTextView textView, TextEditorSelectionChangeKind selectionChangeKind)
        {
            // Throws when called off the UI thread; the DTE and text view reads below rely on
            // being there.
            ThreadHelper.ThrowIfNotOnUIThread("SelectionModelChanged");
            try
            {
                // The DTE's active document is used to build the editor id, so without one nothing
                // is reported.
                var dte = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
                // 检查textView是否为null
                if (textView == null || textView.IsClosed)
                {
                    return;
                }

                // 检查dte或ActiveDocument是否为null
                if (dte == null || dte.ActiveDocument == null)
                {
                    return;
                }

                var selection = textView.Selection;
                if (selection == null)
                {
                    return;
                }

                // 获取选择范围
                var (startLine, startColumn, endLine, endColumn) = GetSelectionRange(textView.TextSnapshot, selection);

                // 获取编辑器ID - 使用实际的文件路径
                var editorId = DocumentToExtHostDataConverter.GetEditorId(textView, dte.ActiveDocument);

                // 检查是否需要触发事件（防止重复触发）
                if (_lastEditorId == editorId &&
                    _lastStartLine == startLine &&
                    _lastStartColumn == startColumn &&
                    _lastEndLine == endLine &&
                    _lastEndColumn == endColumn)
                {
                    // 与上次的选择区域相同，跳过触发
                    return;
                }

                // 更新记录的变量
                _lastEditorId = editorId;
                // Recorded before sending; a send that fails inside EditorPropertiesChanged is
                // logged there, and the same selection is still treated as already sent.
                _lastStartLine = startLine;
                _lastStartColumn = startColumn;
                _lastEndLine = endLine;
                _lastEndColumn = endColumn;

                // 创建选择变化数据
                var changeData = EditorPropertiesChangeData.ToEditorSelectionChangeData(
                    selectionChangeKind, startLine, startColumn, endLine, endColumn);
                // EditorPropertiesChanged catches and logs its own failures, so the catch below
                // only sees exceptions raised before this call.
                EditorPropertiesChanged(textView, changeData);
            }
            catch (Exception ex)
            {
                // Forgotten, so the same selection is sent again next time
                _lastEditorId = null;
                // Clearing the editor id alone is enough, since the duplicate check needs all five
                // recorded values to match.
                Logger.Error(typeof(ExtHostEditors), $"Failed to report the selection change: {ex}");
            }
        }

        /// <summary>
        /// The selection as the host reads it: the anchor's line and column, then the caret's, all
        /// 1-based.
        /// </summary>
        internal static (int startLine, int startColumn, int endLine, int endColumn) GetSelectionRange(ITextSnapshot snapshot, ITextSelection selection)
        {
            int startLine, startColumn, endLine, endColumn;

            // 检查是否有选择
            if (selection.IsEmpty)
            {
                // 没有选择，只有光标位置
                var point = selection.ActivePoint.Position;
                // An empty selection reports the caret as both ends; a caret at offset 4 of the
                // third line gives (3, 5, 3, 5).
                startLine = GetLineNumberFromPosition(snapshot, point);
                startColumn = GetLineOffsetFromPosition(snapshot, point);
                endLine = startLine;
                endColumn = startColumn;
            }
            else
            {
                // 有选择区域：锚点在前、光标在后（反向选择时锚点位于光标之后）
                var selStart = selection.AnchorPoint.Position;
                // The pair is not put in order: in a backward selection the anchor is after the
                // caret, so the range can come out as (5, 1, 2, 3).
                var selEnd = selection.ActivePoint.Position;
                startLine = GetLineNumberFromPosition(snapshot, selStart);
                startColumn = GetLineOffsetFromPosition(snapshot, selStart);
                endLine = GetLineNumberFromPosition(snapshot, selEnd);
                endColumn = GetLineOffsetFromPosition(snapshot, selEnd);
            }
            return (startLine, startColumn, endLine, endColumn);
        }

        private static int GetLineNumberFromPosition(ITextSnapshot snapshot, SnapshotPoint point)
        {
            return snapshot.GetLineNumberFromPosition((int)point) + 1; // 转换为从1开始的行号
        }

        /// <summary>
        /// The column is the character offset from the line start plus one, so a tab counts as one
        /// column; position 14 on a line starting at 10 gives column 5.
        /// </summary>
        private static int GetLineOffsetFromPosition(ITextSnapshot snapshot, SnapshotPoint point)
        {
            // 获取行号
            var line = snapshot.GetLineFromPosition((int)point);
            // 行内偏移量转换为从1开始的列号
            return point - line.Start + 1;
        }

        public void EditorPropertiesChanged(IWpfTextView textView, EditorPropertiesChangeData editorPropertiesChangeData)
        {
            // Throws when called off the UI thread, like SelectionModelChanged.
            ThreadHelper.ThrowIfNotOnUIThread("EditorPropertiesChanged");
            try
            {
                var dte = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));

                // 获取当前活动文档
                if (dte == null || dte.ActiveDocument == null)
                {
                    return;
                }

                var activeDocument = dte.ActiveDocument;

                // 获取编辑器ID
                string editorId = DocumentToExtHostDataConverter.GetEditorId(textView, activeDocument);

                // Without an editor id the host has nothing to attach the change to, so the change
                // is dropped.
                if (string.IsNullOrEmpty(editorId))
                {
                    return;
                }

                // 构建参数数组并发送到RPC
                var param = new JArray(editorId, JToken.FromObject(editorPropertiesChangeData));
                // Sent without a completion callback, so no reply is handled here.
                RPCControllerHelper.GetRPCController().SendRequest(nameof(ExtHostEditors), "$acceptEditorPropertiesChanged", param);
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(ExtHostEditors), $"Failed to report the editor property change: {ex}");
            }
        }
    }
}

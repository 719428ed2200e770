/*
 * Builds editor property change messages for the main process. Each static factory fills only one
 * part: either a selection change with one Selection and a lowercased source kind, or the visible
 * range computed by GetVisibleRanges. GetVisibleRanges reads the WPF text view's first and last
 * visible lines. It turns 0-based line numbers and absolute buffer positions into 1-based lines
 * and columns and clamps them to the snapshot. Selection and Range have only getters, so they
 * cannot change after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace PriteDor.Extension.ExtHost.TextEditors.Data
{
    //用于和主进程通信
    public class EditorPropertiesChangeData
    {
        /// <summary>
        /// Neither factory sets options, so it stays null in every message built here.
        /// </summary>
        public ResolvedTextEditorConfiguration options { get; set; }
        
        public SelectionChangeEvent selections {  get; set; }

        public List<Range> visibleRanges { get; set; }

        // 创建扩展端选中区域改变数据对象
        public static EditorPropertiesChangeData ToEditorSelectionChangeData(
            TextEditorSelectionChangeKind source, int selectionStartLineNumber,
            int selectionStartColumn, int positionLineNumber,
            int positionColumn)
        {
            EditorPropertiesChangeData changeData = new EditorPropertiesChangeData();
            // The source is the enum member name in lowercase, so a member named Foo is sent as
            // "foo".
            SelectionChangeEvent selectionChangeEvent = new SelectionChangeEvent
            {
                selections =
                    [
                        new Selection(
                            selectionStartLineNumber,
                            selectionStartColumn,
                            positionLineNumber,
                            positionColumn
                        )
                    ],
                source = source.ToString().ToLower()
            };
            
            changeData.selections = selectionChangeEvent;
            
            return changeData;
        }

        /// <summary>
        /// Only visibleRanges is set here; selections and options stay null.
        /// </summary>
        public static EditorPropertiesChangeData ToEditorVisibleRangesChangeData(IWpfTextView textView)
        {
            return new EditorPropertiesChangeData
            {
                visibleRanges = GetVisibleRanges(textView)
            };
        }

        //获取可视区域列表
        public static List<Range> GetVisibleRanges(IWpfTextView textView)
        {
            // A null or closed view gives an empty list instead of throwing.
            if (textView == null || textView.IsClosed)
            {
                return new List<Range>();
            }

            ITextSnapshot snapshot = textView.TextSnapshot;
            int totalLines = snapshot.LineCount;
            if (totalLines == 0)
            {
                return new List<Range>();
            }

            // 获取首行可见行的行号（1-based）
            int startLineNumber = textView.TextViewLines.FirstVisibleLine.Start.GetContainingLine().LineNumber + 1;
            // The column is the distance from the line start plus one, e.g. a visible line
            // starting at buffer position 120 on a line that starts at 100 gives column 21.
            int startColumn = textView.TextViewLines.FirstVisibleLine.Start.Position -
                              snapshot.GetLineFromLineNumber(startLineNumber - 1).Start + 1;

            // 获取尾行可见行的行号（1-based）
            int endLineNumber = textView.TextViewLines.LastVisibleLine.End.GetContainingLine().LineNumber + 1;
            // End marks the end of the last visible line, so e.g. a line "abc" starting at 0 ends
            // at 3, giving column 4, one past the "c".
            int endColumn = textView.TextViewLines.LastVisibleLine.End.Position -
                            snapshot.GetLineFromLineNumber(endLineNumber - 1).Start + 1;

            int minLine = 1;
            int minColumn = 1;
            int maxLine = totalLines;
            // maxColumn is one past the last character of the last line, e.g. 11 for a
            // 10-character last line.
            int maxColumn = snapshot.GetLineFromLineNumber(totalLines - 1).Length + 1;

            // The start is raised to at least 1,1 and the end line is capped at the line count;
            // endColumn is capped to maxColumn only when the end lies on or past the last line, so
            // earlier lines keep their computed end column.
            return new List<Range>
            {
                new Range(
                    Math.Max(startLineNumber, minLine),
                    Math.Max(startColumn, minColumn),
                    Math.Min(endLineNumber, maxLine),
                    endColumn > maxColumn && endLineNumber >= maxLine ? maxColumn : endColumn
                )
            };
        }
    }
    
    // 对应 TS 中的 IResolvedTextEditorConfiguration 接口
    public class ResolvedTextEditorConfiguration
    {
        public int tabSize { get; set; }

        public int indentSize { get; set; }

        /// <summary>
        /// Typed as object here, unlike the int originalIndentSize in TextEditorAddData's
        /// configuration.
        /// </summary>
        public object originalIndentSize { get; set; }

        public Boolean insertSpaces { get; set; }
    }

    /// <summary>
    /// 代表选区改变事件 DTO（扩展端发往主进程）。 Java 中的 SelectionChangeEvent
    /// </summary>
    public class SelectionChangeEvent
    {
        public List<Selection> selections { get; set; }
        
        // Added for 'selectionSource' when triggering events from modes
        public string source { get; set; }
    }

    // 对应 TS 中的 ISelection 数据
    public class Selection
    {
        // 选区中光标在文档中的起始行号（VS 中为 1-based）
        public int selectionStartLineNumber { get; }

        // 选区中光标在起始行内的起始列号（VS 中为 1-based）
        public int selectionStartColumn { get; }

        // 选区结束行（IDE 中为 1-based）
        public int positionLineNumber { get; }

        // 选区结束列（IDE 中为 1-based）
        public int positionColumn { get; }

        /// <summary>
        /// Values are stored as given; the 1-based numbering is not checked.
        /// </summary>
        public Selection(int selectionStartLineNumber, int selectionStartColumn,
                         int positionLineNumber, int positionColumn)
        {
            this.selectionStartLineNumber = selectionStartLineNumber;
            this.selectionStartColumn = selectionStartColumn;
            this.positionLineNumber = positionLineNumber;
            this.positionColumn = positionColumn;
        }
    }

    // 对应 TS 中的 IRange 数据
    public class Range
    {
        // 区域起始的行号（1-based）
        public int startLineNumber { get; }

        // 区域起始行中的起始列号（1-based）
        public int startColumn { get; }

        // 区域结束行（1-based）
        public int endLineNumber { get; }

        // 区域结束行中的结束列（1-based）
        public int endColumn { get; }

        /// <summary>
        /// Values are stored as given; GetVisibleRanges clamps its values before calling this.
        /// </summary>
        public Range(int startLineNumber,  int startColumn, int endLineNumber,  int endColumn)
        {
            this.startLineNumber = startLineNumber;
            this.startColumn = startColumn;
            this.endLineNumber = endLineNumber;
            this.endColumn = endColumn;
        }
    }
}

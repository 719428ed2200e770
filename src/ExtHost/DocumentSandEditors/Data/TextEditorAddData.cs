/*
 * Describes, as opt-in JSON, an editor being added: its id, document URI, resolved options,
 * selections, visible ranges and editor position. The nested Selection, Position and
 * ResolvedTextEditorConfiguration types are value holders whose constructors copy each argument
 * into the matching property. Their JSON keys follow the main-process names, not the C# property
 * names.
 */
using Newtonsoft.Json;
using System;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors.Data
{
    /// <summary>
    /// VSIX 传输给主进程的微件状态同步数据模型
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TextEditorAddData : BaseBean
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        // 文档 URI 字符串
        [JsonProperty("documentUri")]
        public string DocumentUri { get; set; }

        [JsonProperty("options")]
        public ResolvedTextEditorConfiguration Options { get; set; }

        [JsonProperty("selections")]
        public Selection[] Selections { get; set; }

        [JsonProperty("visibleRanges")]
        public MainThread.Editors.Model.Range[] VisibleRanges { get; set; }

        /// <summary>
        /// The position is sent as a string, not as a number.
        /// </summary>
        [JsonProperty("editorPosition")]
        public string EditorPosition {  get; set; }

        /// <summary>
        /// The JSON keys name a selection start line and column and a position line and column,
        /// each as a separate field.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Selection : BaseBean
        {
            [JsonProperty("selectionStartLineNumber")]
            public int SelectionStartLineNumber { get; set; }

            [JsonProperty("selectionStartColumn")]
            public int SelectionStartColumn { get; set; }

            [JsonProperty("positionLineNumber")]
            public int PositionLineNumber { get; set; }

            [JsonProperty("positionColumn")]
            public int PositionColumn { get; set; }

            /// <summary>
            /// Arguments go in the order start line, start column, position line, position column,
            /// and are stored without checking range or order.
            /// </summary>
            public Selection(int startLine, int startCol, int posLine, int posCol)
            {
                SelectionStartLineNumber = startLine;
                SelectionStartColumn = startCol;
                PositionLineNumber = posLine;
                PositionColumn = posCol;
            }

        }

        /// <summary>
        /// Keyed "line" and "column", unlike the inline completion Position, which uses
        /// "lineNumber".
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Position : BaseBean
        {
            [JsonProperty("line")]
            public int Line { get; set; }

            [JsonProperty("column")]
            public int Column { get; set; }

            public Position(int line, int column)
            {
                Line = line;
                Column = column;
            }

        }

        /// <summary>
        /// Unlike the TextEditors.Data class of the same name, this one also carries cursorStyle
        /// and lineNumbers, and its originalIndentSize is an int.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class ResolvedTextEditorConfiguration : BaseBean
        {
            [JsonProperty("tabSize")]
            public int TabSize { get; set; }

            [JsonProperty("indentSize")]
            public int IndentSize { get; set; }

            [JsonProperty("originalIndentSize")]
            public int OriginalIndentSize { get; set; }

            [JsonProperty("insertSpaces")]
            public bool InsertSpaces { get; set; }

            /// <summary>
            /// The cursor style is sent as a plain integer code.
            /// </summary>
            [JsonProperty("cursorStyle")]
            public int CursorStyle { get; set; }

            [JsonProperty("lineNumbers")]
            public bool LineNumbers { get; set; }

            /// <summary>
            /// Each of the six arguments is copied as given; none are checked against each other,
            /// for example indentSize against tabSize.
            /// </summary>
            public ResolvedTextEditorConfiguration(int tabSize, int indentSize, int originalIndentSize,
                                                   bool insertSpaces, int cursorStyle, bool lineNumbers)
            {
                TabSize = tabSize;
                IndentSize = indentSize;
                OriginalIndentSize = originalIndentSize;
                InsertSpaces = insertSpaces;
                CursorStyle = cursorStyle;
                LineNumbers = lineNumbers;
            }

        }

    }
}

using System.Text.Json;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread.Editors.Model
{
    /// <summary>
    /// 范围类 - 对应TypeScript版本的src.vs.editor.common.core.range.ts
    /// </summary>
    public class Range : BaseBean
    {
        /// <summary>
        /// 起始行号 (1-based)
        /// </summary>
        public int startLineNumber { get; set; }

        /// <summary>
        /// 起始列号 (1-based)
        /// </summary>
        public int startColumn { get; set; }

        /// <summary>
        /// 结束行号 (1-based)
        /// </summary>
        public int endLineNumber { get; set; }

        /// <summary>
        /// 结束列号 (1-based)
        /// </summary>
        public int endColumn { get; set; }

        /// <summary>
        /// Values are stored as given; nothing checks that the start comes before the end or that
        /// the numbers are 1-based.
        /// </summary>
        public Range(int startLine, int startCol, int endLine, int endCol)
        {
            startLineNumber = startLine;
            startColumn = startCol;
            endLineNumber = endLine;
            endColumn = endCol;
        }
    }
}

using System;
using PriteDor.Extension.Utilities;
using EnvDTE;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread.Editors.Model
{
    /// <summary>
    /// 文本编辑信息 - 对应TypeScript版本的TextEditDto
    /// </summary>
    public class TextEditDto : BaseBean
    {
        /// <summary>
        /// 编辑操作的详细信息
        /// </summary>
        public TextEditDetails textEdit { get; set; }

        /// <summary>
        /// 目标资源 - 这里固定为VS的文档路径
        /// </summary>
        public dynamic resource { get; set; }
        /// <summary>
        /// Reads "external" from the dynamic resource; a null resource gives null, but an object
        /// without that member throws at runtime.
        /// </summary>
        public string resourcePath => resource?.external;

        /// <summary>
        /// 版本号
        /// </summary>
        public long? versionId { get; set; }

        /// <summary>
        /// 元数据信息
        /// </summary>
        public WorkspaceEditMetadata metadata { get; set; }

        public TextEditDto()
        {
        }

        /// <summary>
        /// 文本编辑详细信息 - 对应TypeScript版本的编辑操作结构
        /// </summary>
        public class TextEditDetails : BaseBean
        {
            /// <summary>
            /// 编辑范围
            /// </summary>
            public Range range { get; set; }

            /// <summary>
            /// 替换的文本内容
            /// </summary>
            public string text { get; set; }

            /// <summary>
            /// 行尾符类型 (0: CRLF windows, 1: LF unix)
            /// </summary>
            public int? eol { get; set; }

            /// <summary>
            /// 是否作为代码片段插入
            /// </summary>
            public bool? insertAsSnippet { get; set; }

            /// <summary>
            /// 是否保持空白字符
            /// </summary>
            public bool? keepWhitespace { get; set; }
            
            /// <summary>
            /// Character offset of the range's start in the document, as EditPoint.AbsoluteCharOffset
            /// counts it: 1 for the first character, each line break one character.
            /// </summary>
            public int GetStartOffset(Document document)
            {
                EditPoint point = (document.Object("TextDocument") as TextDocument).CreateEditPoint();
                point.MoveToLineAndOffset(range.startLineNumber, range.startColumn);
                return point.AbsoluteCharOffset;
            }

            /// <summary>
            /// Likewise the character offset of the range's end.
            /// </summary>
            public int GetEndOffset(Document document)
            {
                EditPoint point = (document.Object("TextDocument") as TextDocument).CreateEditPoint();
                point.MoveToLineAndOffset(range.endLineNumber, range.endColumn);
                return point.AbsoluteCharOffset;
            }
        }

        /// <summary>
        /// Extra details passed along with a workspace edit: whether confirmation is needed, plus a
        /// label and description.
        /// </summary>
        public class WorkspaceEditMetadata : BaseBean
        {
            public bool needsConfirmation { get; set; }
            public string label { get; set; }
            public string description { get; set; }
        }
    }
}

using Microsoft.VisualStudio.Shell.Interop;

namespace PriteDor.Extension.ExtHost.EditorTabs
{
    // 用于传递到主进程的数据（对应 TS 的 IEditorTabDto）
    internal class EditorTabDto
    {
        /// <summary>
        /// Built from the group ID plus the document moniker, so it is unique only within that
        /// pairing.
        /// </summary>
        public string id { get; set; } // 页签唯一ID（group ID + doc Moniker）

        public string label { get; set; } // 页签显示标题（文档名）

        public BaseInputDto input { get; set; }// 页签输入信息（文件URI）

        public string editorId { get; set; } // 编辑器类型ID（text）

        public bool isActive { get; set; } // 是否是焦点页签

        public bool isPinned { get; set; } = false;// 是否固定（扩展端暂置为false）

        public bool isPreview { get; set; } = false;// 是否是预览模式（扩展端暂置为false）

        public bool isDirty { get; set; } = false;// 是否有未保存修改（扩展端暂置为false）

    }
}

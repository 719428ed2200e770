using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread.Editors.Model
{
    /// <summary>
    /// 文档显示选项 - 对应TypeScript版本的TextDocumentShowOptions
    /// </summary>
    public class TextDocumentShowOptions : BaseBean
    {
        /// <summary>
        /// 视图列位置
        /// </summary>
        public int? position { get; set; }

        /// <summary>
        /// 是否保持焦点
        /// </summary>
        public bool? preserveFocus { get; set; }

        /// <summary>
        /// 是否固定编辑器
        /// </summary>
        public bool? pinned { get; set; }

        /// <summary>
        /// 选择范围
        /// </summary>
        public Range selection { get; set; }
        
        /// <summary>
        /// Every option starts null, which means "not given" rather than false or zero.
        /// </summary>
        public TextDocumentShowOptions()
        {
        }
    }
}

/*
 * Holds a workspace edit as a list of text edits; the list stays null until the serializer or a
 * caller assigns it.
 */
using System.Collections.Generic;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread.Editors.Model
{
    /// <summary>
    /// 工作区编辑信息 - 对应TypeScript版本的WorkspaceEditDto
    /// </summary>
    public class WorkspaceEditDto : BaseBean
    {
        /// <summary>
        /// 编辑操作列表
        /// </summary>
        public List<TextEditDto> edits { get; set; }
        public WorkspaceEditDto()
        {
        }
    }
}

/*
 * Describes one editor tab group, with its tabs, group id, view column and active flag, and
 * decides whether a changed group needs an update.
 */
using System.Collections.Generic;

namespace PriteDor.Extension.ExtHost.EditorTabs
{
    // 用于传递到主进程的数据（对应 TS 的 IEditorTabGroupDto）
    internal class EditorTabGroupDto
    {
        public bool isActive { get; set; } = false;// 先暂时都设置成false，IDE内多窗口管理不是现在考虑的内容

        public int viewColumn { get; set; } // 分屏行为先不考虑，暂时一个窗口只有一个最外层的分组

        public List<EditorTabDto> tabs { get; set; } // 组内显示的编辑器列表

        public int groupId { get; set; } // 分组唯一ID，IDE负责管理分组ID的变更

        /// <summary>
        /// Compares only isActive and viewColumn; a group whose tabs or groupId differ still
        /// returns false, and a null other throws.
        /// </summary>
        public bool CheckNeedUpdate(EditorTabGroupDto other)
        {
            return other.isActive != this.isActive || other.viewColumn != this.viewColumn;
        }
    }
}

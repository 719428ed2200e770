namespace PriteDor.Extension.ExtHost.EditorTabs
{
    // 用于传递到主进程的数据（对应 TS 的 TabModelOperation）
    internal class TabOperation
    {
        /// <summary>
        /// 页签操作类型枚举，定义了编辑器标签页变化的四种类型。
        /// 这些类型用于描述对编辑器标签页的不同操作，便于状态同步和UI更新。
        /// 对应 TS 的 TabModelOperationKind（注意：与 API 不完全匹配）
        /// </summary>
        public enum TabModelOperationKind
        {
            /// <summary>
            /// 页签打开：用户新开了一个编辑窗口或标签页
            /// </summary>
            TAB_OPEN,

            /// <summary>
            /// 页签关闭：用户关闭了某个编辑窗口或标签页
            /// </summary>
            TAB_CLOSE,

            /// <summary>
            /// 页签更新：标签页内容发生了改变（如保存状态变化等）
            /// </summary>
            TAB_UPDATE,

            /// <summary>
            /// 页签移动：用户在不同的分组或位置之间移动了标签页
            /// </summary>
            TAB_MOVE
        }

        /// <summary>
        /// Serialized by the default serializer, so the enum's numeric order is part of the
        /// contract; do not reorder its members.
        /// </summary>
        public TabModelOperationKind kind { get; set; } // 操作类型（打开/关闭/更新等）

        public int index { get; set; } // 页签在组内的位置索引（从0开始）

        /// <summary>
        /// Null for close and update operations; receivers identify the tab by groupId and index
        /// instead.
        /// </summary>
        public EditorTabDto tabDto { get; set; } = null;// 页签信息（关闭/更新时为null）

        public int groupId { get; set; } // 页签所属组ID

        /// <summary>
        /// Set only for TAB_MOVE; null for every other kind.
        /// </summary>
        public int? oldIndex { get; set; } // 页签移动前的索引（仅TAB_MOVE有效）
    }
}

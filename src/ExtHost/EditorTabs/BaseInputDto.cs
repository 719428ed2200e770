/*
 * Base payload for a tab's input; kind tells which input subtype is sent.
 */
namespace PriteDor.Extension.ExtHost.EditorTabs
{
    // 用于传递到主进程的数据
    public class BaseInputDto
    {
        public TabInputKind kind { get; set; }
    }
}

/*
 * Kinds of tab input; text is the only kind, valued 1.
 */
namespace PriteDor.Extension.ExtHost.EditorTabs
{
    public enum TabInputKind
    {
        Text = 1
    }
}

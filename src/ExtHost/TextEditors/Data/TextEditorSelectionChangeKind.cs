namespace PriteDor.Extension.ExtHost.TextEditors.Data
{
    /// <summary>
    /// Sent to the extension host lower-cased: "keyboard", "mouse" or "api".
    /// </summary>
    public enum TextEditorSelectionChangeKind
    {
        Keyboard,
        Mouse,
        Api
    }
}

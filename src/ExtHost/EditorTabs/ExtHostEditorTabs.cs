using System;

namespace PriteDor.Extension.ExtHost.EditorTabs
{
    // SKELETON: issue 4 fills this in.
    public class ExtHostEditorTabs
    {
        public static ExtHostEditorTabs Instance { get; } = new ExtHostEditorTabs();

        public void InitializeEditorTabs() => throw new NotImplementedException();

        public void Clear() => throw new NotImplementedException();
    }
}

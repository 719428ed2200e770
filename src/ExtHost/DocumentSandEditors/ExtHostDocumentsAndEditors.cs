using System;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Text.Editor;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors
{
    // SKELETON: issue 4 fills this in.
    public class ExtHostDocumentsAndEditors
    {
        public void UpdateFocusedDocument(Document document, DTE2 dte, IWpfTextView textView) => throw new NotImplementedException();

        public void UpdateEditor(Window window, string filePath, DTE2 dte) => throw new NotImplementedException();
    }
}

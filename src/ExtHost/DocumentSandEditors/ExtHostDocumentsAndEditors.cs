using System;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Data;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using PriteDor.Extension.RPCProtocol;
using PriteDor.Extension.Utilities;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors
{
    /// <summary>
    /// Adds the focused document and its editor to the host's mirror and tells it which editor is
    /// active, through $acceptDocumentsAndEditorsDelta; ExtHostDocuments removes them on close.
    /// </summary>
    public class ExtHostDocumentsAndEditors
    {
        private readonly ExtHostDocuments _documents;
        private string _activeEditorId;

        public ExtHostDocumentsAndEditors(ExtHostDocuments documents)
        {
            _documents = documents;
        }

        /// <summary>
        /// Adds the document when the host does not hold it yet.
        /// </summary>
        public void UpdateFocusedDocument(Document document, DTE2 dte, IWpfTextView textView)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateFocusedDocument));
            var uri = ExtHostDocuments.ToUri(document.FullName);
            if (_documents.Contains(uri))
            {
                return;
            }

            // 焦点视图可能属于另一个文档，此时不能用它的文本
            if (textView != null && !(textView.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument textDocument)
                && string.Equals(textDocument.FilePath, document.FullName, StringComparison.OrdinalIgnoreCase)))
            {
                textView = null;
            }

            var modelAddedData = DocumentToExtHostDataConverter.Convert(document, textView);
            if (modelAddedData == null)
            {
                return;
            }

            _documents.AddDocument(uri);
            SendDelta(new DocumentsAndEditorsDelta { AddedDocuments = new List<ModelAddedData> { modelAddedData } });
        }

        /// <summary>
        /// Makes the window's editor the active one, adding it first when the host does not hold it.
        /// </summary>
        public void UpdateEditor(Window window, string filePath, DTE2 dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateEditor));
            var document = window.Document;
            var uri = ExtHostDocuments.ToUri(document.FullName);
            // 编辑器所属的文档须已在扩展端
            if (!_documents.Contains(uri))
            {
                return;
            }

            var editorId = DocumentToExtHostDataConverter.GetEditorId(window, document);
            var delta = new DocumentsAndEditorsDelta { NewActiveEditor = editorId };
            var sentEditorId = _documents.GetEditorId(uri);
            if (sentEditorId != editorId)
            {
                var textEditorAddData = DocumentToExtHostDataConverter.Convert(window, document);
                if (textEditorAddData == null)
                {
                    return;
                }

                delta.AddedEditors = new List<TextEditorAddData> { textEditorAddData };
                if (sentEditorId != null)
                {
                    delta.RemovedEditors = new List<string> { sentEditorId };
                }
                _documents.AddEditor(uri, editorId);
            }
            else if (editorId == _activeEditorId)
            {
                return;
            }

            _activeEditorId = editorId;
            SendDelta(delta);
        }

        /// <summary>
        /// Members left null are left out: a null newActiveEditor would tell the host that no
        /// editor is active.
        /// </summary>
        internal static void SendDelta(DocumentsAndEditorsDelta delta)
        {
            var param = new JArray(JToken.Parse(JsonUtilities.SerializeObject(delta, true)));
            RPCControllerHelper.GetRPCController()?.SendRequest(nameof(ExtHostDocumentsAndEditors), "$acceptDocumentsAndEditorsDelta", param);
        }
    }
}

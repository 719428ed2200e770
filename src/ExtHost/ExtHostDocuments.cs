using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.ExtHost.DocumentSandEditors;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Data;
using PriteDor.Extension.ExtHost.DocumentSandEditors.Util;
using PriteDor.Extension.InlineCompletion.Core;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost
{
    /// <summary>
    /// The host's mirror of Visual Studio's open documents: which documents it holds (added by
    /// ExtHostDocumentsAndEditors), and their text changes, saves and closes.
    /// </summary>
    public class ExtHostDocuments
    {
        // 扩展端已持有的文档 uri -> 为其添加的编辑器 ID（尚未添加编辑器时为 null）
        private readonly Dictionary<string, string> _documents = new Dictionary<string, string>();

        /// <summary>
        /// The URI the host knows a file by, the same as ModelAddedData.Uri.
        /// </summary>
        internal static string ToUri(string filePath)
        {
            return new Uri(filePath).ToString();
        }

        internal bool Contains(string uri)
        {
            return _documents.ContainsKey(uri);
        }

        internal void AddDocument(string uri)
        {
            _documents[uri] = null;
        }

        internal string GetEditorId(string uri)
        {
            return _documents.TryGetValue(uri, out var editorId) ? editorId : null;
        }

        internal void AddEditor(string uri, string editorId)
        {
            _documents[uri] = editorId;
        }

        /// <summary>
        /// Sends one buffer change. A document the host does not hold yet is skipped: it is sent
        /// whole, with the text of that moment, when it is added.
        /// </summary>
        public void AcceptModelChanged(string filePath, TextContentChangedEventArgs e, bool isDirty)
        {
            var uri = ToUri(filePath);
            if (!Contains(uri))
            {
                return;
            }

            var modelChangedEvent = DocumentToExtHostDataConverter.Convert(e);
            CompletionSyncManager.Instance.BeginDocumentChange();
            try
            {
                var param = new JArray(uri, JToken.FromObject(modelChangedEvent), isDirty);
                RPCControllerHelper.GetRPCController()?.SendRequest(nameof(ExtHostDocuments), "$acceptModelChanged", param);
            }
            finally
            {
                CompletionSyncManager.Instance.EndDocumentChange();
            }
        }

        public void AcceptModelSaved(string filePath)
        {
            var uri = ToUri(filePath);
            if (!Contains(uri))
            {
                return;
            }

            RPCControllerHelper.GetRPCController()?.SendRequest(nameof(ExtHostDocuments), "$acceptModelSaved", new JArray(uri));
        }

        /// <summary>
        /// Removes a closed document and its editor from the host.
        /// </summary>
        public void AcceptModelClosed(string filePath)
        {
            var uri = ToUri(filePath);
            if (!_documents.TryGetValue(uri, out var editorId))
            {
                return;
            }

            _documents.Remove(uri);
            ExtHostDocumentsAndEditors.SendDelta(new DocumentsAndEditorsDelta
            {
                RemovedDocuments = new List<string> { uri },
                RemovedEditors = editorId == null ? new List<string>() : new List<string> { editorId }
            });
        }
    }
}

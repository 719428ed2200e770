using System.Collections.Generic;
using Newtonsoft.Json;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors.Data
{
    /// <summary>
    /// Represents changes to documents and editors in the VSSDK environment
    /// </summary>
	[JsonObject(MemberSerialization.OptIn)]
    public class DocumentsAndEditorsDelta : BaseBean
    {
        /// <summary>
        /// Documents that were added to the workspace
        /// </summary>
        [JsonProperty("addedDocuments")]
        public List<ModelAddedData> AddedDocuments { get; set; }

        /// <summary>
        /// Path of documents that were removed from the workspace (removed from loading)
        /// </summary>
        [JsonProperty("removedDocuments")]
        public List<string> RemovedDocuments { get; set; }

        /// <summary>
        /// Editors that were added to the workspace
        /// </summary>
        [JsonProperty("addedEditors")]
        public List<TextEditorAddData> AddedEditors { get; set; }

        /// <summary>
        /// Editor ID of the editor removed from the workspace
        /// </summary>
        [JsonProperty("removedEditors")]
        public List<string> RemovedEditors { get; set; }

        /// <summary>
        /// Editor ID of the current active editor panel
        /// </summary>
        [JsonProperty("newActiveEditor")]
        public string NewActiveEditor { get; set; }

    }

}

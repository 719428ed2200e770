/*
 * Defines the JSON shapes used to describe documents. ModelAddedData carries a whole document when
 * it is added: its lines, line ending, language, dirty state and encoding. ModelChangedEvent
 * carries a list of ModelContentChange edits together with the new version and the undo/redo
 * flags. Opt-in serialization means only members marked with JsonProperty are written or read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.DocumentSandEditors.Data
{
    // ====================================================================
    // 1. 模型数据类
    // ====================================================================
    [JsonObject(MemberSerialization.OptIn)]
    public class ModelAddedData : BaseBean
    {
        [JsonProperty("uri")] public string Uri { get; set; }
        [JsonProperty("versionId")] public long VersionId { get; set; }
        [JsonProperty("lines")] public string[] Lines { get; set; }
        /// <summary>
        /// The JSON key here is uppercase "EOL", while ModelChangedEvent uses lowercase "eol" for
        /// its line ending.
        /// </summary>
        [JsonProperty("EOL")] public string EOL { get; set; }
        [JsonProperty("languageId")] public string LanguageId { get; set; }
        [JsonProperty("isDirty")] public bool IsDirty { get; set; }
        [JsonProperty("encoding")] public string Encoding { get; set; }

    }

    // ====================================================================
    // 2. 内容变更数据类
    // ====================================================================
    [JsonObject(MemberSerialization.OptIn)]
    public class ModelChangedEvent : BaseBean
    {
        [JsonProperty("changes")]
        public List<ModelContentChange> Changes { get; set; }

        [JsonProperty("eol")]
        public string Eol { get; set; }

        /// <summary>
        /// Declared as object, unlike the long VersionId in ModelAddedData.
        /// </summary>
        [JsonProperty("versionId")]
        public object VersionId { get; set; }

        /// <summary>
        /// Nullable, so a missing flag stays null instead of becoming false; the same holds for
        /// IsRedoing.
        /// </summary>
        [JsonProperty("isUndoing")]
        public bool? IsUndoing { get; set; }

        [JsonProperty("isRedoing")]
        public bool? IsRedoing { get; set; }

    }

    /// <summary>
    /// 表示文档中单个内容片段被插入或删除的序列化数据模型
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ModelContentChange : BaseBean
    {
        /// <summary>
        /// Uses the MainThread editors Range type, not the InlineCompletion or TextEditors.Data
        /// Range of the same name.
        /// </summary>
        [JsonProperty("range")]
        public MainThread.Editors.Model.Range Range { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("rangeOffset")]
        public int RangeOffset { get; set; }

        [JsonProperty("rangeLength")]
        public int RangeLength { get; set; }

    }

}

/*
 * Typed form of the inline completion reply: a pid and a list of items, each holding insert text
 * and a range.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.LanguageFeatures.InlineCompletion;

[JsonObject(MemberSerialization.OptIn)]
public class IdentifiableInlineCompletions : BaseBean
{
    [JsonProperty("pid")]
    public int Pid { get; set; }

    [JsonProperty("items")]
    public List<Item> Items { get; set; }

    [JsonObject(MemberSerialization.OptIn)]
    public class Item : BaseBean
    {
        [JsonProperty("insertText")]
        public string InsertText { get; set; }

        /// <summary>
        /// Range resolves to this namespace's Range, keyed startLineNumber, startColumn,
        /// endLineNumber and endColumn.
        /// </summary>
        [JsonProperty("range")]
        public Range Range { get; set; }
    }
}

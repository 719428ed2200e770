/*
 * Defines the position, range and selected-suggestion shapes used in inline completion requests
 * and replies, serialized as opt-in JSON with line-number and column keys.
 */
using Newtonsoft.Json;
using System;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.LanguageFeatures.InlineCompletion;

/// <summary>
/// Keyed "lineNumber" and "column", unlike the Position nested in TextEditorAddData, which uses
/// "line".
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class Position : BaseBean
{
    [JsonProperty("lineNumber")]
    public int LineNumber { get; set; }

    [JsonProperty("column")]
    public int Column { get; set; }
}

[JsonObject(MemberSerialization.OptIn)]
public class Range : BaseBean
{
    [JsonProperty("startLineNumber")]
    public int StartLineNumber { get; set; }

    [JsonProperty("startColumn")]
    public int StartColumn { get; set; }

    [JsonProperty("endLineNumber")]
    public int EndLineNumber { get; set; }

    [JsonProperty("endColumn")]
    public int EndColumn { get; set; }
}

/// <summary>
/// Describes a selected suggestion by the range it covers, its text, a completion kind code, and
/// whether the text is a snippet.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class SelectedSuggestionInfo : BaseBean
{
    [JsonProperty("range")]
    public Range Range { get; set; }

    [JsonProperty("text")]
    public string Text { get; set; }

    [JsonProperty("completionKind")]
    public int CompletionKind { get; set; }

    /// <summary>
    /// Nullable, so an absent flag stays null instead of becoming false.
    /// </summary>
    [JsonProperty("isSnippetText")]
    public bool? IsSnippetText { get; set; }
}

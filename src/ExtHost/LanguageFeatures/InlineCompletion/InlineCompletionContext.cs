/*
 * Context sent with an inline completion request: the trigger kind, an optional selected
 * suggestion, and two include flags.
 */
using Newtonsoft.Json;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.LanguageFeatures.InlineCompletion;

[JsonObject(MemberSerialization.OptIn)]
public class InlineCompletionContext : BaseBean
{
    [JsonProperty("triggerKind")]
    public int TriggerKind { get; set; }

    [JsonProperty("selectedSuggestionInfo")]
    public SelectedSuggestionInfo SelectedSuggestionInfo { get; set; }

    /// <summary>
    /// Both include flags default to true, so they are sent as true unless a caller clears them.
    /// </summary>
    [JsonProperty("includeInlineEdits")]
    public bool? IncludeInlineEdits { get; set; } = true;

    [JsonProperty("includeInlineCompletions")]
    public bool? IncludeInlineCompletions { get; set; } = true;

}

using Newtonsoft.Json;

namespace PriteDor.Extension.MainThread.quickopen
{
    /// <summary>
    /// One item of the extension host's quick pick; the pick list shows its label.
    /// </summary>
    public class QuickPickItem
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("iconClass")]
        public string Icon { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("handle")]
        public int Handle { get; set; }

        public override string ToString() => Label;
    }
}

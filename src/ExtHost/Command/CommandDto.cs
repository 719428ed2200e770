using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.ExtHost.Command
{
    /// <summary>
    /// A command as the extension host describes it; sent back unchanged to run it.
    /// </summary>
    public class CommandDto
    {
        [JsonProperty("$ident", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Ident { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("tooltip", NullValueHandling = NullValueHandling.Ignore)]
        public string Tooltip { get; set; }

        [JsonProperty("arguments", NullValueHandling = NullValueHandling.Ignore)]
        public JArray Arguments { get; set; }
    }
}

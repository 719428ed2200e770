/*
 * Describes one git remote for JSON as its name, its fetch URL and a single push URL.
 * MainThreadVscodeGitService sets the push URL to the remote's first push URL, or null.
 */
using Newtonsoft.Json;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread
{

    [JsonObject(MemberSerialization.OptIn)]
    public class Remote: BaseBean
    {
        public Remote(string name, string fetchUrl, string pushUrl)
        {
            Name = name;
            FetchUrl = fetchUrl;
            PushUrl = pushUrl;
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("fetchUrl")]
        public string FetchUrl { get; set; }
        [JsonProperty("pushUrl")]
        public string PushUrl { get; set; }
    }
}

/*
 * Describes a git branch as JSON data: its name, its commit and an upstream reference made of a
 * remote and a branch name. Opt-in serialization writes only the [JsonProperty] members, under the
 * keys given there. MainThreadVscodeGitService fills these with an upstream whose remote and name
 * are empty strings.
 */
using Newtonsoft.Json;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread
{

    [JsonObject(MemberSerialization.OptIn)]
    public class UpstreamRef: BaseBean
    {
        public UpstreamRef(string remote, string name)
        {
            this.Remote = remote;
            Name = name;
        }

        [JsonProperty("remote")]
        public string Remote { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Branch: BaseBean
    {
        public Branch(UpstreamRef upstream, string name, string commit)
        {
            Upstream = upstream;
            Name = name;
            Commit = commit;
        }

        [JsonProperty("upstream")]
        public UpstreamRef Upstream { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("commit")]
        public string Commit { get; set; }
    }
}

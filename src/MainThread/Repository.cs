/*
 * Describes a git repository for JSON as its root path plus a state that holds HEAD, the remotes
 * and a rebase flag. MainThreadVscodeGitService builds one per repository and serializes arrays of
 * them into the repository-list reply, using the keys set by [JsonProperty].
 */
using Newtonsoft.Json;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.MainThread
{


    [JsonObject(MemberSerialization.OptIn)]
    public class RepositoryState: BaseBean
    {
        public RepositoryState(Branch head, Remote[] remotes, bool rebaseCommit)
        {
            HEAD = head;
            Remotes = remotes;
            RebaseCommit = rebaseCommit;
        }

        [JsonProperty("HEAD")]
        public Branch HEAD { get; set; }
        [JsonProperty("remotes")]
        public Remote[] Remotes { get; set; }
        [JsonProperty("rebaseCommit")]
        public bool RebaseCommit { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Repository: BaseBean
    {
        public Repository(string rootUri, RepositoryState state)
        {
            RootUri = rootUri;
            State = state;
        }

        [JsonProperty("rootUri")]
        public string RootUri { get; set; }
        [JsonProperty("state")]
        public RepositoryState State { get; set; }
    }
}

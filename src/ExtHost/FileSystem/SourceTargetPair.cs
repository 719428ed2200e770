using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Bean;

namespace PriteDor.Extension.ExtHost.FileSystem
{
    // Represents a source-target file pair for file operations
    public class SourceTargetPair:BaseBean
    {
        // Source file URI (null for CREATE operations)
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        // Target file URI
        [JsonProperty("target")]
        public string Target { get; set; }

        /// <summary>
        /// Used with object initializers; Source left null is omitted from the JSON because of
        /// NullValueHandling.Ignore.
        /// </summary>
        public SourceTargetPair()
        {
        }

        public SourceTargetPair(string target)
        {
            Target = target;
        }

        public SourceTargetPair(string source, string target)
        {
            Source = source;
            Target = target;
        }
    }
}

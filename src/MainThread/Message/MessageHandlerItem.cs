using Newtonsoft.Json;

namespace PriteDor.Extension.MainThread.Message
{
    /// <summary>
    /// One button of a host message; its handle is the answer when the user picks it.
    /// </summary>
    public class MessageHandlerItem
    {
        [JsonProperty("handle")]
        public int Handle { get; set; }
    }
}

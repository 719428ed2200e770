using System;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.ExtHost.Command
{
    public static class WebUrlUtils
    {
        /// <summary>
        /// Parses a URL component that holds a JSON object, URL-encoded or not.
        /// </summary>
        public static JObject ParseJsonObject(string value)
        {
            return JObject.Parse(Uri.UnescapeDataString(value ?? string.Empty));
        }
    }
}

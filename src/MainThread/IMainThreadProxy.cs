using System;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// A service that answers the extension host's requests for one rpc id.
    /// </summary>
    public interface IMainThreadProxy
    {
        string GetClassName();

        void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback);
    }
}

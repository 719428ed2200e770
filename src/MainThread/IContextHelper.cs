using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// The when-clause context that the extension host sets with "$setContext".
    /// </summary>
    public interface IContextHelper
    {
        Dictionary<string, string> Context { get; }

        event Action<string, string> ContextChanged;

        void SetContext(JArray args);
    }
}

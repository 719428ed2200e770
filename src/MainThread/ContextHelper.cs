/*
 * Keeps the context key/value store that rules read, and notifies subscribers whenever a value is
 * set. The dictionary and the event are static, so every instance shares the same data and
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.MainThread;

[PartCreationPolicy(CreationPolicy.Shared)]
[Export(typeof(IContextHelper))]
class ContextHelper : IContextHelper
{
    private static readonly Dictionary<string, string> _globalContext = new Dictionary<string, string>();

    private static event Action<string, string> _globalContextChanged;

    public Dictionary<string, string> Context => _globalContext;
    
    public event Action<string, string> ContextChanged
    {
        add => _globalContextChanged += value;
        remove => _globalContextChanged -= value;
    }

    public void SetContext(JArray args)
    {
        string? key = args[0]?.ToString();
        string? value = args[1]?.ToString();
        if (key != null)
        {
            lock (_globalContext)
            {
                // An existing key is overwritten; the lock guards this write.
                _globalContext[key] = value;
            }
            try
            {
                // Raised after the write and outside the lock. Listener exceptions are swallowed,
                // so a stored value is still reported as set.
                _globalContextChanged?.Invoke(key, value);
            }
            catch (Exception e)
            {
                
            }
        }
        else
        {
            throw new Exception("setContext");
        }
    }
}

/*
 * Base class for the main-thread request handlers: GetClassName returns the runtime type's simple
 * name, such as "MainThreadWindow" for that subclass, and the virtual HandleRequest does nothing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using PriteDor.Extension.Listener;
using PriteDor.Extension.Logging;
using PriteDor.Extension.Mef;
using PriteDor.Extension.MyProject;

namespace PriteDor.Extension.MainThread
{
    public class MainThreadProxy
    {
        public string GetClassName()
        {
            return GetType().Name;
        }
        public virtual void HandleRequest(string method, JArray args, Action<object> sendResponseCallback) { }
    }
}

/*
 * Registers explorer context menus sent by the extension host. The argument array holds arrays of
 * menu objects. Each object is read as an ExplorerMenuContext, and only their Submenus, flattened
 * into one list, go to ExplorerContextMenuManager. Unlike the configuration handler, this work
 * runs on the calling thread, and the reply is true on success and false otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Linq;
using EnvDTE;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Menu;
using PriteDor.Extension.Mef;
using PriteDor.Extension.RPCProtocol;
using static PriteDor.Extension.Menu.ExplorerContextMenuManager;

namespace PriteDor.Extension.MainThread;

[Export(typeof(IMainThreadProxy))]
[PartCreationPolicy(CreationPolicy.Shared)]
internal class MainThreadExplorerMenusService : MainThreadProxy, IMainThreadProxy
{
    private const string REGISTER_EXPLORER_MENUS = "$registerExplorerMenus";

    public void HandleRequest(string method, JArray args, System.Action<JToken> sendResponseCallback)
    {
        // Any other method name is ignored and gets no reply.
        if (method == REGISTER_EXPLORER_MENUS)
        {
            RegisterExplorerMenus(args, sendResponseCallback);
        }
    }

    private void RegisterExplorerMenus(JArray menus, System.Action<JToken> sendResponseCallback)
    {
        try
        {
            if (menus == null || menus.Count == 0)
            {
                sendResponseCallback.Invoke(false);
                return;
            }

            // Entries that are not arrays, and items in them that are not objects, are dropped
            // without error.
            var allJToken = menus.OfType<JArray>().SelectMany(arr => arr);
            var objs = allJToken.OfType<JObject>();
            var menuList = objs.Select(menu => menu.ToObject<ExplorerMenuContext>()).ToList();
            // An entry without Submenus makes this throw, so nothing is registered and the reply
            // is false.
            var list = menuList.SelectMany(context => context.Submenus).ToList();
            var explorerContextMenuManager = MefBootstrapper.Resolve<ExplorerContextMenuManager>();
            explorerContextMenuManager.SetMenuList(list);
            sendResponseCallback.Invoke(true);
        }
        catch (Exception ex)
        {
            // Every failure gets the same false reply, and the exception is not logged.
            sendResponseCallback.Invoke(false);
        }
    }
}

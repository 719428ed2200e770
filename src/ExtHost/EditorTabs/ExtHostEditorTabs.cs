using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Logging;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost.EditorTabs
{
    /// <summary>
    /// Sends Visual Studio's document tabs to the host. Each document window is one group holding
    /// that document's tab: the group id is the window's hash code and the tab id the document's
    /// FullName, the values MainThreadEditorTabsService matches for $closeGroup and $closeTab.
    /// </summary>
    public class ExtHostEditorTabs
    {
        public static ExtHostEditorTabs Instance { get; } = new ExtHostEditorTabs();

        /// <summary>
        /// The model last sent. The window is kept so that its hash code, the group id, stays the
        /// same for as long as the group exists.
        /// </summary>
        private readonly List<(Window window, EditorTabGroupDto group)> _tabGroups = new List<(Window window, EditorTabGroupDto group)>();

        /// <summary>
        /// Sends the tabs of every open document. A document whose DTE object can't be read
        /// (designers and other non-text documents can throw) is skipped.
        /// </summary>
        public void InitializeEditorTabs()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(InitializeEditorTabs));
            _tabGroups.Clear();
            var dte = (DTE)Package.GetGlobalService(typeof(DTE));
            string activePath = null;
            try
            {
                activePath = dte.ActiveDocument?.FullName;
            }
            catch (Exception e)
            {
                Logger.Warn(typeof(ExtHostEditorTabs), $"Active document unreadable: {e.Message}");
            }
            foreach (Document document in dte.Documents)
            {
                try
                {
                    AddTabGroup(document, document.FullName == activePath);
                }
                catch (Exception e)
                {
                    Logger.Warn(typeof(ExtHostEditorTabs), $"Document skipped: {e.Message}");
                }
            }
            SendTabModel();
        }

        public void Clear()
        {
            _tabGroups.Clear();
        }

        /// <summary>
        /// A new document window is a new group, so the whole model is sent again.
        /// </summary>
        public void OpenTab(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenTab));
            if (FindTabGroup(document.FullName) == null && AddTabGroup(document, false))
            {
                SendTabModel();
            }
        }

        /// <summary>
        /// Closing the document removes its group, so the whole model is sent again.
        /// </summary>
        public void CloseTab(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseTab));
            var fullName = document.FullName;
            if (_tabGroups.RemoveAll(entry => entry.group.tabs[0].id == fullName) > 0)
            {
                SendTabModel();
            }
        }

        /// <summary>
        /// Sends a TAB_UPDATE for each tab whose active state changes: the one left and the one
        /// focused.
        /// </summary>
        public void ActivateTab(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ActivateTab));
            OpenTab(document);
            var fullName = document.FullName;
            foreach (var entry in _tabGroups)
            {
                var tab = entry.group.tabs[0];
                if (tab.isActive == (tab.id == fullName))
                {
                    continue;
                }

                tab.isActive = tab.id == fullName;
                var operation = new TabOperation
                {
                    kind = TabOperation.TabModelOperationKind.TAB_UPDATE,
                    index = 0,
                    tabDto = tab,
                    groupId = entry.group.groupId
                };
                RPCControllerHelper.GetRPCController()?.SendRequest(nameof(ExtHostEditorTabs), "$acceptTabOperation", new JArray(JToken.FromObject(operation)));
            }
        }

        private EditorTabGroupDto FindTabGroup(string fullName)
        {
            return _tabGroups.FirstOrDefault(entry => entry.group.tabs[0].id == fullName).group;
        }

        /// <summary>
        /// Only text documents that have a window get a tab.
        /// </summary>
        private bool AddTabGroup(Document document, bool isActive)
        {
            var window = document.ActiveWindow;
            if (window == null || string.IsNullOrEmpty(document.FullName) || !(document.Object("TextDocument") is TextDocument))
            {
                return false;
            }

            var tab = new EditorTabDto
            {
                id = document.FullName,
                label = document.Name,
                input = new TextInputDto(ExtHostDocuments.ToUri(document.FullName)),
                editorId = "text",
                isActive = isActive
            };
            _tabGroups.Add((window, new EditorTabGroupDto { groupId = window.GetHashCode(), tabs = new List<EditorTabDto> { tab } }));
            return true;
        }

        private void SendTabModel()
        {
            var tabGroups = JToken.FromObject(_tabGroups.Select(entry => entry.group).ToList());
            RPCControllerHelper.GetRPCController()?.SendRequest(nameof(ExtHostEditorTabs), "$acceptEditorTabModel", new JArray(tabGroups));
        }
    }
}

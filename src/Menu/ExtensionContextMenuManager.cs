/*
 * Keeps a dynamic run of menu commands, one per item in a supplied list, with IDs under
 * OpenChat.CommandSet counting up from baseID. Init has to supply the command service before
 * SetMenuList is called, because InitMRUMenu uses it. SetMenuList stores the list and callbacks,
 * removes the commands registered for the previous list and registers new ones. Query-status
 * events fill each command's text and state from the list, and executing a command passes that
 * item's Handle to onMenuClick.
 */
using EnvDTE80;
using Microsoft;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using quickopen = PriteDor.Extension.MainThread.quickopen;

namespace PriteDor.Extension.Menu
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    internal class ExtensionContextMenuManager
    {
        private readonly Package _package;
        private OleMenuCommandService _commandService;
        public Func<int, int> onMenuClick;
        public Func<bool> onMenuBeforeOpen;
        private List<quickopen.QuickPickItem> mruList;
        private int numItems { get; set; }
        private int previousNumItems { get; set; }
        /// <summary>
        /// Command IDs run baseID, baseID+1, and so on, and the list index of a command is its ID
        /// minus baseID.
        /// </summary>
        private int baseID = 0x0BAE;

        public ExtensionContextMenuManager()
        {
            
        }


        public void Init(OleMenuCommandService mcs)
        {
            _commandService = mcs;
        }

        public void SetMenuList(List<quickopen.QuickPickItem> list, Func<int, int> onMenuClick, Func<bool> onMenuBeforeOpen)
        {
            // A null list leaves the registered commands, the stored list and the callbacks
            // unchanged.
            if (list == null)
                return;
            this.mruList = list;
            this.numItems = list.Count;
            this.onMenuClick = onMenuClick;
            this.onMenuBeforeOpen = onMenuBeforeOpen;
            this.InitMRUMenu();
           
        }

        private void InitMRUMenu()
        {
            // previousNumItems starts at zero. The commands from the previous list are removed
            // first so the same IDs can be added again. Shrinking from 5 items to 3 removes
            // baseID..baseID+4 and then adds baseID..baseID+2.
            for (var i = 0; i < this.previousNumItems; i++)
            {
                var menuCommandID = new CommandID(OpenChat.CommandSet, this.baseID + i);
                var menuCommand = this._commandService.FindCommand(menuCommandID);
                if (null != menuCommand)
                    this._commandService.RemoveCommand(menuCommand);
            }

            for (var i = 0; i < this.numItems; i++)
            {
                //Create the command for the menu item.
                var menuCommandID = new CommandID(OpenChat.CommandSet, this.baseID + i);
                var menuItem = new OleMenuCommand(new System.EventHandler(this.ExecMenuHandleAsync), menuCommandID);
                menuItem.BeforeQueryStatus += new EventHandler(this.OnMRUQueryStatus);
                this._commandService.AddCommand(menuItem);
            }

            // The count is remembered so the next call knows how many IDs to remove.
            this.previousNumItems = this.numItems;
        }

      

        /// <summary>
        /// I modify OleCommand text param and visible property here
        /// </summary>
        void OnMRUQueryStatus(object sender, EventArgs e)
        {
            var menuItem = sender as OleMenuCommand;
            var index = menuItem.CommandID.ID == this.baseID ? 0 : menuItem.CommandID.ID - this.baseID;
            // onMenuBeforeOpen runs only while the first item is queried, before that item's text
            // is read from the list; its return value is ignored.
            if (menuItem.CommandID.ID == this.baseID)
            {
                this.onMenuBeforeOpen?.Invoke();
            }
            if (menuItem != null )
            {
                // An index beyond the current list, or a null list, leaves the command's previous
                // text and state as they were.
                if (index >= 0 && index < this.mruList?.Count)
                {
                    var mruitem = this.mruList[index];
                    menuItem.Text = mruitem.Label;
                    menuItem.Enabled = true;
                    menuItem.Visible = true;
                    // The item shows a check mark only when its Icon equals "check". Detail is
                    // used as the description, with Description as the fallback.
                    menuItem.Checked = mruitem.Icon?.Equals("check") ?? false;
                    menuItem.ParametersDescription = mruitem.Detail??mruitem.Description;
                }
            }
        }

        private async void ExecMenuHandleAsync(object sender, System.EventArgs e)
        {
            // The code switches to the main thread before reading the list and invoking the click
            // callback.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var menuItem = sender as OleMenuCommand;
            if (menuItem != null)
            {
                var index = menuItem.CommandID.ID == this.baseID ? 0 : menuItem.CommandID.ID - this.baseID;
                if (index >= 0 && index < this.mruList?.Count)
                {
                    var mruitem = this.mruList[index];
                    // The callback receives the item's Handle, not its index, and its return value
                    // is discarded.
                    this.onMenuClick?.Invoke(mruitem.Handle);
                }
            }

        }
    }
}

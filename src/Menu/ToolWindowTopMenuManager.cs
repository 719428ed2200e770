/*
 * Turns a list of menu contexts into commands for the tool window's top menu, with IDs from 0x2000
 * in the ToolbarButtonCommand command set. Titles are read from the static list just before the
 * menu shows. Choosing an item runs its command with no arguments, without switching threads and
 * without showing the tool window, unlike the two context-menu managers. Init has to run before
 * SetMenuList, since InitMRUMenu uses the stored command service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor.Extension.Menu
{
    [Export(typeof(ToolWindowTopMenuManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class ToolWindowTopMenuManager
    {
        private readonly Package _package;

        private OleMenuCommandService _commandService;

        private Predicate<int> matches;

        /// <summary>
        /// 工具窗口顶部菜单数量
        /// </summary>
        private static int s_numItems;

        private static List<ToolwindowMenuContext> s_mruList;

        public ToolWindowTopMenuManager()
        {
            
        }
        /// <summary>
        /// 0x2000 is 8192, so item i is command 8192 + i.
        /// </summary>
        int baseID = 0x2000;

        public void Init(OleMenuCommandService mcs)
        {
            _commandService = mcs;
        }

        /// <summary>
        /// A null or empty list returns early and leaves the previous commands registered.
        /// </summary>
        public void SetMenuList(List<ToolwindowMenuContext> list)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }

            s_mruList = list;
            s_numItems = list.Count;
            InitMRUMenu();
        }
        private void InitMRUMenu()
        {
            // The commands of an earlier list are removed first, so that this list replaces it
            // (AddCommand throws on an ID already registered).
            for (int i = 0; _commandService.FindCommand(new CommandID(ToolbarButtonCommand.CommandSet, baseID + i)) is MenuCommand command; ++i)
            {
                _commandService.RemoveCommand(command);
            }

            // IDs stay contiguous from baseID so that the removal loop can find them all when the
            // next list arrives.
            for (int i = 0; i < s_numItems; ++i)
            {
                // Create the command for the menu item.
                CommandID menuCommandID = new CommandID(ToolbarButtonCommand.CommandSet, baseID + i);
                OleMenuCommand menuItem = new OleMenuCommand(OnMRUExec, menuCommandID);
                menuItem.BeforeQueryStatus += OnMRUQueryStatus;
                _commandService.AddCommand(menuItem);
            }
        }
        /// <summary>
        /// Maps the ID back to a list index, for example 8193 to index 1. Only the title is set
        /// here.
        /// </summary>
        private void OnMRUQueryStatus(object sender, EventArgs e)
        {
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand != null)
            {
                var matchIndex = menuCommand.CommandID.ID - baseID;
                if (matchIndex >= 0 && matchIndex < s_mruList.Count)
                {
                    menuCommand.Text = s_mruList[matchIndex].Title;
                }
            }
        }

        /// <summary>
        /// Runs the matching entry's command with null arguments; IDs outside the current list do
        /// nothing.
        /// </summary>
        private void OnMRUExec(object sender, EventArgs e)
        {
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand != null)
            {
                var matchIndex = menuCommand.CommandID.ID - baseID;
                if (matchIndex >= 0 && matchIndex < s_mruList.Count)
                {
                    var rule = s_mruList[matchIndex];
                    ExtHostCommands.executeCommand(rule.Command, null);
                }
            }
        }
    }
}

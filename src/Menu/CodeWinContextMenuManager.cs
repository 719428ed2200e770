/*
 * Turns a list of rules into code-window context-menu commands, one per rule, with IDs counting up
 * from 512 in the ToolbarButtonCommand command set. Just before the menu shows, each item reads
 * its title and enabled state from the static list. Choosing an item switches to the UI thread,
 * shows the tool window and runs the rule's command through ExtHostCommands with no arguments.
 * SetMenuList needs Init to have been called first, because InitMRUMenu uses the command service
 * stored there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using ITextView = Microsoft.VisualStudio.Text.Editor.ITextView;
using Window = EnvDTE.Window;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor.Extension.Menu
{
    [Export(typeof(CodeWinContextMenuManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class CodeWinContextMenuManager
    {
        private readonly Package _package;

        private OleMenuCommandService _commandService;

        /// <summary>
        /// 代码窗口右键菜单数量
        /// </summary>
        private static int s_numItems;

        /// <summary>
        /// Static, so every instance shares it; a command's position in it is its command ID minus
        /// baseID.
        /// </summary>
        private static List<MenuRule> s_mruList;

        public CodeWinContextMenuManager()
        {
            
        }
        /// <summary>
        /// First command ID; item i gets baseID + i, so the rule at index 2 is command 514.
        /// </summary>
        int baseID = 512;

        public void Init(OleMenuCommandService mcs)
        {
            _commandService = mcs;
        }

        /// <summary>
        /// A null or empty list returns before anything changes, so the commands and rules of the
        /// previous list stay in place.
        /// </summary>
        public void SetMenuList(List<MenuRule> list)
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

            // IDs are kept contiguous from baseID, because the removal loop above stops at the
            // first ID it cannot find.
            for (int i = 0; i < s_numItems; ++i)
            {
                // Create the command for the menu item.
                CommandID menuCommandID = new CommandID(ToolbarButtonCommand.CommandSet, baseID + i);
                OleMenuCommand menuItem = new OleMenuCommand(OnMRUExec, menuCommandID);
                // BeforeQueryStatus runs each time the menu is about to show the item, so its text
                // and state always come from the current s_mruList.
                menuItem.BeforeQueryStatus += OnMRUQueryStatus;
                _commandService.AddCommand(menuItem);
            }
        }
        /// <summary>
        /// Maps the command back to its rule by ID: ID 513 gives index 1. An index outside the list
        /// leaves the item's text and state unchanged.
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
                    // An item without a rule is always enabled; one with a rule only while it holds.
                    menuCommand.Enabled = s_mruList[matchIndex].GetRealRule()?.Evaluate() != false;
                }
            }
        }

        /// <summary>
        /// Switches to the UI thread before showing the tool window, then finds the rule the same
        /// way OnMRUQueryStatus does.
        /// </summary>
        private async void OnMRUExec(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            PriteDorToolWindow.ShowToolWindow();

            var menuCommand = sender as OleMenuCommand;
            if (menuCommand != null)
            {
                var matchIndex = menuCommand.CommandID.ID - baseID;
                if (matchIndex >= 0 && matchIndex < s_mruList.Count)
                {
                    var rule = s_mruList[matchIndex];
                    // Code-window commands receive no arguments, unlike the Solution Explorer
                    // ones.
                    ExtHostCommands.executeCommand(rule.Command, null);
                }
            }
        }
    }
}

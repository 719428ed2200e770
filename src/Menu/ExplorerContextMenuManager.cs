/*
 * Builds Solution Explorer context-menu commands from a list, using the same scheme as the
 * code-window menu but with IDs from 768. When an item is chosen, it reads the current Solution
 * Explorer selection through DTE and resolves each selected node to a path and a kind. These are
 * passed to the rule's command as two lists of URI components, files first and folders second.
 * Project items resolve through their FullPath property or first file name, and projects through
 * their project file. The "Solution Items" folder resolves under the workspace path, and the
 * solution node resolves to its solution file. Nodes that resolve to no path are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.IO;
using System.Windows.Forms;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PriteDor.Extension.ExtHost;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MyProject;
using PriteDor.Extension.Utilities;
using PriteDor.Extension.Views.ToolWindow;

namespace PriteDor.Extension.Menu
{
    [Export(typeof(ExplorerContextMenuManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class ExplorerContextMenuManager
    {
        private readonly Package _package;

        private OleMenuCommandService _commandService;

        /// <summary>
        /// 资源管理器右键菜单数量
        /// </summary>
        private static int s_numItems;

        /// <summary>
        /// Static and shared by all instances; the index into it is the command ID minus baseMRUID.
        /// </summary>
        private static List<ExplorerMenuContext.ExplorerMenu> s_mruList;

        /// <summary>
        /// Set in Init. While it is null, GetSelectedSolutionItems returns an empty list.
        /// </summary>
        private DTE2 dte;

        private ExplorerContextMenuManager()
        {

        }
        /// <summary>
        /// Item i gets 768 + i. This keeps it apart from the code-window range starting at 512 only
        /// while that list has fewer than 256 items.
        /// </summary>
        int baseMRUID = 768;
        /// <summary>
        /// Must run before SetMenuList. Otherwise InitMRUMenu finds no command service and
        /// registers nothing, even though the list is stored, and a later Init does not register it
        /// either.
        /// </summary>
        public void Init(OleMenuCommandService mcs)
        {
            _commandService = mcs;
            dte = (DTE2)ServiceProvider.GlobalProvider.GetService(typeof(EnvDTE.DTE));
        }

        /// <summary>
        /// A null or empty list returns early and keeps the previous list and its commands.
        /// </summary>
        public void SetMenuList(List<ExplorerMenuContext.ExplorerMenu> list)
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
            if (_commandService is null)
            {
                return;
            }

            // The commands of an earlier list are removed first, so that this list replaces it
            // (AddCommand throws on an ID already registered).
            for (int i = 0; _commandService.FindCommand(new CommandID(ToolbarButtonCommand.CommandSet, baseMRUID + i)) is MenuCommand command; ++i)
            {
                _commandService.RemoveCommand(command);
            }

            for (int i = 0; i < s_numItems; ++i)
            {
                // Create the command for the menu item.
                CommandID menuCommandID = new CommandID(ToolbarButtonCommand.CommandSet, baseMRUID + i);
                OleMenuCommand menuItem = new OleMenuCommand(OnMRUExec, menuCommandID);
                menuItem.BeforeQueryStatus += OnMRUQueryStatus;
                _commandService.AddCommand(menuItem);
            }
        }
        /// <summary>
        /// Only the title is refreshed; no rule decides whether the item is enabled.
        /// </summary>
        private void OnMRUQueryStatus(object sender, EventArgs e)
        {
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand != null)
            {
                var matchIndex = menuCommand.CommandID.ID - baseMRUID;
                if (matchIndex >= 0 && matchIndex < s_mruList.Count)
                {
                    menuCommand.Text = s_mruList[matchIndex].Title;
                }
            }
        }

        /// <summary>
        /// Reads the selection at click time. GetSelectedSolutionItems throws unless this handler
        /// runs on the UI thread, which is where Visual Studio invokes menu commands.
        /// </summary>
        private void OnMRUExec(object sender, EventArgs e)
        {
            PriteDorToolWindow.ShowToolWindow();

            var menuCommand = sender as OleMenuCommand;
            if (menuCommand != null)
            {
                var matchIndex = menuCommand.CommandID.ID - baseMRUID;
                if (matchIndex >= 0 && matchIndex < s_mruList.Count)
                {
                    var rule = s_mruList[matchIndex];
                    ExtHostCommands.executeCommand(rule.Command, GetCommandArgs(GetSelectedSolutionItems()));
                }
            }
        }

        /// <summary>
        /// The command receives exactly two arguments in this order: resources (selected files),
        /// then folders.
        /// </summary>
        internal static List<object> GetCommandArgs(List<SelectedItemInfo> selectedItems)
        {
            // Trailing separators are trimmed first, so "C:\src\" becomes "C:\src", and entries
            // whose path is then null or empty are skipped. Folder and SolutionFolder items go to
            // folders; File, Project and Unknown items go to resources. For example, a file
            // C:\a\b.cs plus a folder C:\a\d\ gives [[uri of C:\a\b.cs], [uri of C:\a\d]].
            var resources = new List<Object>();
            var folders = new List<object>();
            for (int i = 0; i < selectedItems.Count; i++)
            {
                var item = selectedItems[i];
                string normalizedPath = item.Path?.TrimEnd('\\', '/');
                if (!string.IsNullOrEmpty(normalizedPath))
                {
                    bool isFolder = item.Type == SelectedItemType.Folder || item.Type == SelectedItemType.SolutionFolder;
                    (isFolder ? folders : resources).Add(UriComponentConverter.GetUriComponents(normalizedPath));
                }
            }

            // Both lists are always present, even when empty, so the command can rely on the two
            // positions.
            return new List<object> { resources, folders };
        }

        /// <summary>
        /// Returns the selected nodes that resolved to a path, in the order DTE reports them. It
        /// throws if called off the UI thread.
        /// </summary>
        public List<SelectedItemInfo> GetSelectedSolutionItems()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            var result = new List<SelectedItemInfo>();

            if (dte == null)
            {
                return result;
            }

            try
            {
                // SelectedItems comes back as an array of UIHierarchyItem objects.
                var items = (Array)dte.ToolWindows.SolutionExplorer.SelectedItems;
                
                if (items == null)
                {
                    return result;
                }

                foreach (EnvDTE.UIHierarchyItem item in items)
                {
                    var info = new SelectedItemInfo();
                    info.Name = item.Name;
                    
                    var itemObj = item.Object;
                    

                    // A node inside a project (file or folder). It is skipped when no path can be
                    // found for it.
                    if (itemObj is EnvDTE.ProjectItem projectItem)
                    {
                        string itemPath = GetProjectItemPath(projectItem);
                        if (string.IsNullOrEmpty(itemPath))
                        {
                            continue;
                        }

                        info.Path = itemPath;
                        info.Type = IsFolder(projectItem) ? SelectedItemType.Folder : SelectedItemType.File;
                    }
                    else if (itemObj is EnvDTE.Project project)
                    {
                        // A project with a file name is a real project. One without is treated as
                        // a solution folder, which resolves only for "Solution Items".
                        if (!string.IsNullOrEmpty(project.FullName))
                        {
                            info.Path = project.FullName;
                            info.Type = SelectedItemType.Project;
                        }
                        else
                        {
                            info.Path = TryGetSolutionFolderPath(item);
                            info.Type = SelectedItemType.SolutionFolder;
                        }
                    }
                    else
                    {
                        // Any other node, such as the solution itself, falls back to the solution
                        // file.
                        info.Path = GetFallbackPath(item);
                        info.Type = SelectedItemType.Unknown;
                    }

                    if (!string.IsNullOrEmpty(info.Path))
                    {
                        result.Add(info);
                    }
                }
            }
            catch (Exception)
            {
            }

            // If DTE throws partway through the selection, the items collected before the failure
            // are still returned.
            return result;
        }

        /// <summary>
        /// Prefers the "FullPath" property. Otherwise it takes the first non-empty entry of
        /// FileNames, which DTE indexes from 1, so the loop runs from 1 to FileCount. It returns
        /// null when nothing is found or when any call throws.
        /// </summary>
        private string GetProjectItemPath(EnvDTE.ProjectItem item)
        {
            try
            {
                if (item.Properties != null)
                {
                    string fullPath = item.Properties.Item("FullPath")?.Value as string;
                    if (!string.IsNullOrEmpty(fullPath))
                    {
                        return fullPath;
                    }
                }

                for (short i = 1; i <= item.FileCount; i++)
                {
                    string filePath = item.FileNames[i];
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        return filePath;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// An item with no files counts as a folder only if it has child items, so an empty item of
        /// that kind reports false. Any exception also gives false, and the item is then sent as a
        /// resource.
        /// </summary>
        private bool IsFolder(EnvDTE.ProjectItem item)
        {
            try
            {
                if (item.FileCount == 0)
                {
                    return item.ProjectItems != null && item.ProjectItems.Count > 0;
                }

                // A project folder is known by its item kind; its "ItemType" property is not set
                // to either value below.
                if (item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
                {
                    return true;
                }

                if (item.Properties != null)
                {
                    string itemType = item.Properties.Item("ItemType")?.Value?.ToString();
                    if (itemType == "folder" || itemType == ProjectKinds.vsProjectKindSolutionFolder)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Only the folder named exactly "Solution Items" resolves, to that name under the
        /// workspace path. Every other solution folder gives null and is left out of the selection.
        /// </summary>
        private string TryGetSolutionFolderPath(EnvDTE.UIHierarchyItem item)
        {
            try
            {
                if (item.Name == "Solution Items")
                {
                    var workspaceInfo = WorkspaceManager.GetWorkspaceInfo(false);
                    if (workspaceInfo != null && !string.IsNullOrEmpty(workspaceInfo.Path))
                    {
                        return Path.Combine(workspaceInfo.Path, "Solution Items");
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A Solution object gives its FullName directly. Otherwise the node's name must equal the
        /// file name of the workspace solution: for example, a node "App.sln" with solution
        /// "C:\src\App.sln" returns that full path, and any other name returns null.
        /// </summary>
        private string GetFallbackPath(EnvDTE.UIHierarchyItem item)
        {
            try
            {
                if (item.Object is EnvDTE.Solution solution && !string.IsNullOrEmpty(solution.FullName))
                {
                    return solution.FullName;
                }

                var workspaceInfo = WorkspaceManager.GetWorkspaceInfo(false);
                if (workspaceInfo != null && workspaceInfo.Type == WorkspaceType.Solution)
                {
                    string solutionPath = workspaceInfo.Solution?.FullName;
                    if (!string.IsNullOrEmpty(solutionPath))
                    {
                        string solutionFileName = Path.GetFileName(solutionPath);
                        if (!string.IsNullOrEmpty(solutionFileName) && item.Name == solutionFileName)
                        {
                            return solutionPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }

    /// <summary>
    /// One resolved selection: Path is what GetCommandArgs sends, Type chooses its list, and Name
    /// is the node's display name.
    /// </summary>
    public class SelectedItemInfo
    {
        public string Path { get; set; }
        public SelectedItemType Type { get; set; }
        public string Name { get; set; }
    }
}

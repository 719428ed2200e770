/*
 * Checks how GetCommandArgs splits an explorer selection into two lists of ChatUri. Files and
 * projects go into the first list and folders into the second.
 */
using System.Collections.Generic;
using System.Linq;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.Menu;
using Xunit;

namespace PriteDor.Tests.Menu
{
    public class ExplorerContextMenuManagerTests
    {
        [Fact]
        public void SelectedFilesGoToResourcesAndFoldersToFolders()
        {
            var args = ExplorerContextMenuManager.GetCommandArgs(new List<SelectedItemInfo>
            {
                new SelectedItemInfo { Path = @"C:\w\a.cs", Type = SelectedItemType.File },
                new SelectedItemInfo { Path = @"C:\w\lib\", Type = SelectedItemType.Folder },
                new SelectedItemInfo { Path = @"C:\w\p.csproj", Type = SelectedItemType.Project },
            });

            var resources = ((List<object>)args[0]).Cast<ChatUri>().Select(u => u.FsPath);
            var folders = ((List<object>)args[1]).Cast<ChatUri>().Select(u => u.FsPath);
            // Within each list, items keep the order they had in the selection.
            Assert.Equal(new[] { @"C:\w\a.cs", @"C:\w\p.csproj" }, resources);
            // The folder's trailing backslash is gone from the path of the resulting ChatUri.
            Assert.Equal(new[] { @"C:\w\lib" }, folders);
        }
    }
}

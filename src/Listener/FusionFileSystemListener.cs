using System;
using System.IO;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PriteDor.Extension.ExtHost.FileSystem;
using PriteDor.Extension.Logging;
using PriteDor.Extension.RPCProtocol;
using Task = System.Threading.Tasks.Task;

namespace PriteDor.Extension.Listener
{
    /// <summary>
    /// Follows the solution's file operations (project items added, removed and renamed, documents
    /// saved) and hands them to an ExtHostFileSystemEventService. It subscribes once per Visual
    /// Studio session; later instances do nothing.
    /// </summary>
    public class FusionFileSystemListener
    {
        // 静态引用使监听器及其 DTE 事件源保持存活：事件源被回收后订阅随之失效
        private static FusionFileSystemListener s_instance;

        private ExtHostFileSystemEventService _fileSystemEventService;
        private ProjectItemsEvents _projectItemsEvents;
        private DocumentEvents _documentEvents;

        public FusionFileSystemListener()
        {
            if (Interlocked.CompareExchange(ref s_instance, this, null) != null)
            {
                return;
            }
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(StartAsync);
        }

        private async Task StartAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                _fileSystemEventService = new ExtHostFileSystemEventService(RPCControllerHelper.GetRPCController());
                var dte = (DTE2)Package.GetGlobalService(typeof(SDTE));
                _projectItemsEvents = ((Events2)dte.Events).ProjectItemsEvents;
                _projectItemsEvents.ItemAdded += OnItemAdded;
                _projectItemsEvents.ItemRemoved += OnItemRemoved;
                _projectItemsEvents.ItemRenamed += OnItemRenamed;
                _documentEvents = dte.Events.get_DocumentEvents();
                _documentEvents.DocumentSaved += OnDocumentSaved;
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(FusionFileSystemListener), $"File system listener start failed: {ex.Message}");
            }
        }

        private void OnItemAdded(ProjectItem projectItem)
        {
            Handle(nameof(OnItemAdded), () => _fileSystemEventService.CreateFile(GetPath(projectItem)));
        }

        private void OnItemRemoved(ProjectItem projectItem)
        {
            Handle(nameof(OnItemRemoved), () => _fileSystemEventService.DeleteFile(GetPath(projectItem)));
        }

        /// <summary>
        /// The event gives the old name only; the old path is that name beside the new one.
        /// </summary>
        private void OnItemRenamed(ProjectItem projectItem, string oldName)
        {
            Handle(nameof(OnItemRenamed), () =>
            {
                var newPath = GetPath(projectItem);
                _fileSystemEventService.MoveFile(Path.Combine(Path.GetDirectoryName(newPath), oldName), newPath);
            });
        }

        private void OnDocumentSaved(Document document)
        {
            Handle(nameof(OnDocumentSaved), () => _fileSystemEventService.WriteFile(document.FullName));
        }

        /// <summary>
        /// A folder's path ends in a separator, which is cut so that it names the folder itself.
        /// </summary>
        private static string GetPath(ProjectItem projectItem)
        {
            return projectItem.FileNames[1]?.TrimEnd('\\', '/');
        }

        private static void Handle(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error(typeof(FusionFileSystemListener), $"{name} failed: {ex.Message}");
            }
        }
    }
}

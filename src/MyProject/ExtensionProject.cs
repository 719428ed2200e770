/*
 * Finds the project behind the first item in the DTE selection and the folder holding its project
 * file, switching to the main thread before touching DTE. A project node is used directly. A file
 * or folder item gives its ContainingProject; when that is null, the code climbs parent items to
 * the topmost one and asks it instead.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using PriteDor.Extension;
using PriteDor.Extension.MyProject;
using EnvDTE;
using System.ComponentModel.Composition;
using System.IO;

namespace PriteDor.Extension.MyProject
{
    [Export(typeof(IExtensionProject))]
    class ExtensionProject : IExtensionProject
    {
        /// <summary>
        /// 获取当前活动项目
        /// </summary>
        /// <returns></returns>
        public async Task<EnvDTE.Project?> GetActiveProjectAsync()
        {
             await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // 获取DTE
            var dte = Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
            if (dte == null)
            {
                return null;
            }

            // 获取当前选中的项
            if (dte.SelectedItems == null || dte.SelectedItems.Count == 0)
            {
                return null;
            }

            // DTE collections are 1-based, so this is the first selected entry; any others are
            // ignored.
            var selectedItem = dte.SelectedItems.Item(1);

            // An entry with neither a Project nor a ProjectItem gives null.
            if (selectedItem == null || (selectedItem.Project == null && selectedItem.ProjectItem == null))
            {
                return null;
            }

            EnvDTE.Project resultProject = null;

            // 如果直接是项目
            if (selectedItem.Project != null)
            {
                resultProject = selectedItem.Project;
            }
            // 如果是项目中的item
            else if (selectedItem.ProjectItem != null)
            {
                EnvDTE.ProjectItem currentItem = selectedItem.ProjectItem;

                // 首先尝试直接获取包含的项目
                if (currentItem.ContainingProject != null)
                {
                    resultProject = currentItem.ContainingProject;
                }
                else
                {
                    // 如果直接获取不到，则向上查找最顶层的父级项目项
                    while (currentItem != null && currentItem.Collection != null)
                    {
                        // 获取父级项目项
                        var parentItem = currentItem.Collection.Parent as EnvDTE.ProjectItem;

                        // The climb stops at the first parent that is not a ProjectItem, leaving
                        // currentItem at the topmost item.
                        if (parentItem == null)
                        {
                            break;
                        }

                        currentItem = parentItem;
                    }

                    // 从最顶层的项目项获取包含的项目
                    if (resultProject == null && currentItem != null)
                    {
                        resultProject = currentItem.ContainingProject;
                    }
                }
            }
            // Still null if the topmost item has no ContainingProject.
            return resultProject;
        }



        /// <summary>
        /// 获取当前活动项目路径
        /// </summary>
        /// <returns></returns>
        public async Task<string?> GetActiveProjectPathAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var project = await GetActiveProjectAsync();

            // An empty FullName gives null; otherwise the project file's folder is returned, e.g.
            // C:\Work\App\App.csproj gives C:\Work\App.
            if (project == null || string.IsNullOrEmpty(project.FullName))
            {
                return null;
            }
            
            // 项目FullName属性获取项目文件的完整路径，我们只需要目录部分
            return Path.GetDirectoryName(project.FullName);
        }
    }
}

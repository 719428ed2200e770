/*
 * Static helpers that read the open solution through DTE, describe its project tree as indented
 * text, and read the workspace path and name from WorkspaceManager. GetCurrentSolution works from
 * any thread: on the UI thread it reads DTE directly, and otherwise it blocks the caller until the
 * read has run on the UI thread. The text builder walks each project's items and descends into any
 * SubProject, so projects nested in solution folders appear one indent level deeper.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PriteDor.Extension.MyProject
{
    /// <summary>
    /// 解决方案辅助类 - 提供跨上下文访问解决方案的方法
    /// </summary>
    public class SolutionHelper
    {
        /// <summary>
        /// 获取当前打开的解决方案
        /// </summary>
        /// <returns>当前解决方案对象或null</returns>
        public static Solution GetCurrentSolution()
        {
            // Captured by the lambda below and assigned there before Run returns.
            Solution solution = null;

            // 所有COM对象访问必须在UI线程
            if (ThreadHelper.CheckAccess())
            {
                // 当前已在UI线程
                solution = GetSolutionOnUiThread();
            }
            else
            {
                // 切换到UI线程执行
                ThreadHelper.JoinableTaskFactory.Run(async () => 
                {
                    // JoinableTaskFactory.Run blocks this thread until the switch and the read
                    // have finished.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    solution = GetSolutionOnUiThread();
                });
            }

            return solution;
        }

        /// <summary>
        /// 在UI线程上获取解决方案
        /// </summary>
        private static Solution GetSolutionOnUiThread()
        {
            // 确保当前在UI线程
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionOnUiThread));

            // 获取DTE服务
            var dte = Package.GetGlobalService(typeof(EnvDTE.DTE)) as DTE2;
            
            // 检查解决方案是否存在并已打开
            if (dte?.Solution != null && dte.Solution.IsOpen)
            {
                // Null is returned instead when DTE is unavailable or no solution is open.
                return dte.Solution;
            }

            // 解决方案不存在或未打开
            return null;
        }

        /// <summary>
        /// 输出解决方案信息到调试窗口
        /// </summary>
        /// <param name="solution">解决方案对象</param>
        public static void PrintSolutionInfo(Solution solution)
        {
            // A null solution builds no text.
            if (solution == null)
                return;

            StringBuilder info = new StringBuilder();
            info.AppendLine($"解决方案名称: {solution.FullName}");
            info.AppendLine($"解决方案路径: {Path.GetDirectoryName(solution.FullName)}");
            info.AppendLine();
            info.AppendLine("包含的项目:");

            // Top-level projects start at indent level 1, and nested ones are added one level
            // deeper by GetProjectInfo.
            foreach (Project project in solution.Projects)
            {
                info.Append(GetProjectInfo(project, 1));
            }
        }   

        /// <summary>
        /// 获取项目信息（包括处理解决方案文件夹）
        /// </summary>
        /// <param name="project">项目对象</param>
        /// <param name="indentLevel">缩进级别</param>
        /// <returns>项目信息字符串</returns>
        private static string GetProjectInfo(Project project, int indentLevel)
        {
            // Four spaces per level, e.g. level 1 gives 4 spaces and level 2 gives 8.
            string indent = new string(' ', indentLevel * 4);
            string result = $"{indent}- 项目名称: {project.Name}\n" +
                            $"{indent}  类型标识符: {project.Kind}\n";

                // 遍历其中的子项目
                try
                {
                    if (project.ProjectItems != null)
                    {
                        foreach (ProjectItem item in project.ProjectItems)
                        {
                            // Only items that wrap a project are followed; ordinary files and
                            // folders are skipped.
                            if (item.SubProject != null)
                            {
                                result += GetProjectInfo(item.SubProject, indentLevel + 1);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while enumerating children is added as a text line instead of
                    // being thrown, so the text gathered so far is kept.
                    result += $"{indent}  [错误读取子项目: {ex.Message}]\n";
                }
          
            return result;
        }

        /// <summary>
        /// 获取当前工作区路径
        /// </summary>
        /// <returns>当前工作区路径，如果没有打开工作区则返回null</returns>
        public static string GetWorkspacePath()
        {
            // 使用WorkspaceManager获取完整工作区信息
            return WorkspaceManager.GetWorkspaceInfo(false)?.Path;
        }

        /// <summary>
        /// 获取当前工作区名称
        /// </summary>
        /// <returns>当前工作区名称，如果没有打开工作区则返回空字符串</returns>
        public static string GetWorkspaceName()
        {
            // 使用WorkspaceManager获取完整工作区信息
            return WorkspaceManager.GetWorkspaceInfo(false)?.Name ?? string.Empty;
        }
    }
}

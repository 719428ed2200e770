/*
 * Answers file-system requests that arrive as a method name with JSON arguments and replies
 * through a callback. An activation check is answered true at once. A file write is decoded from a
 * serialized byte buffer and written to disk on a thread pool thread, and true or false is sent
 * when it finishes. Write errors are wrapped with a descriptive message, logged and reported as
 * false rather than thrown to the caller. Two static helpers require the UI thread: one refreshes
 * Solution Explorer through the DTE automation object, and one shows an error message box.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.IO;
using EnvDTE80;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Logging;
using PriteDor.Extension.MyProject;

namespace PriteDor.Extension.MainThread
{
    /// <summary>
    /// MEF creates one shared instance and offers it under the IMainThreadProxy contract, the same
    /// contract that MainThreadVscodeGitService exports.
    /// </summary>
    [Export(typeof(IMainThreadProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class MainThreadFileSystem : MainThreadProxy, IMainThreadProxy
    {

        public const string ENSURE_ACTIVATION = "$ensureActivation";
        public const string WRITE_FILE = "$writeFile";

        public void HandleRequest(string method, JArray args, Action<JToken> sendResponseCallback)
        {
            switch (method)
            {
                case ENSURE_ACTIVATION:
                    sendResponseCallback(true);
                    break;
                case WRITE_FILE:
                    // The write case returns before the file is written and replies later from a
                    // background thread. This continuation only reacts to faults that escape
                    // WriteFileAsync's own catch, such as a callback that throws. It logs the full
                    // exception and replies false.
                    WriteFileAsync(args, sendResponseCallback).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            Logger.Error(typeof(MainThreadFileSystem), $"WriteFile unhandled exception: {t.Exception}");
                            sendResponseCallback(false);
                        }
                    }, TaskScheduler.Default);
                    break;
                default:
                    // Unknown methods get null, which is different from the false sent for failed
                    // writes.
                    sendResponseCallback(null);
                    break;
            }
        }

        public static void RefreshSolutionExplorer()
        {
            // Throws when called off the UI thread. This check sits outside the try, so its
            // exception reaches the caller, while every later failure is swallowed.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RefreshSolutionExplorer));
            
            try
            {
                // 获取DTE对象
                var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE80.DTE2;
                // If DTE2 is unavailable or no solution is open, the method logs and returns early
                // without refreshing.
                if (dte == null)
                {
                    Logger.Warn(typeof(MainThreadFileSystem), "无法获取 DTE 对象,跳过刷新操作");
                    return;
                }
                
                // 检查解决方案是否打开
                if (dte.Solution == null || !dte.Solution.IsOpen)
                {
                    Logger.Info(typeof(MainThreadFileSystem), "当前没有打开的解决方案,跳过刷新操作");
                    return;
                }
                
                // 安全地执行刷新命令
                bool refreshSuccess = false;
                
                // 方法一: 使用命令刷新解决方案资源管理器
                try
                {
                    // 这个命令会刷新文件系统显示
                    dte.ExecuteCommand("View.Refresh", "");
                    refreshSuccess = true;
                }
                catch (Exception)
                {
                    // 如果刷新命令不可用,尝试激活解决方案资源管理器
                    try
                    {
                        // Reached only when "View.Refresh" throws. Opening Solution Explorer is
                        // the fallback, and a failure here is ignored too.
                        dte.ExecuteCommand("View.SolutionExplorer", "");
                        refreshSuccess = true;
                    }
                    catch (Exception)
                    {
                        // 静默失败,不影响主流程
                    }
                }
            }
            catch (COMException)
            {
            }
            catch (Exception)
            {
            }
        }

        private async Task WriteFileAsync(JArray args, Action<JToken> sendResponseCallback)
        {
            try
            {
                // Expects exactly [uri, content]. Any other count replies null rather than false.
                if (args.Count != 2)
                {
                    sendResponseCallback(null);
                    return;
                }

                // Other argument shapes make these casts or the fsPath lookup throw, for example a
                // uri without fsPath. The catch below reports that as false.
                var uri = (JObject)args[0];
                var content = (JObject)args[1];
                var fsPath = uri["fsPath"].ToString();

                // Accepts only the JSON form of a Node.js Buffer, {"type":"Buffer","data":[...]}.
                // Any other content replies false without writing anything.
                if (content["buffer"]?["type"]?.ToString() == "Buffer" && fsPath != null)
                {
                    var data = (JArray)content["buffer"]?["data"];
                    var bytes = new byte[data.Count];
                    // Each element is read as an int and cast to a byte, so values are expected in
                    // the range 0 to 255. For example, data [1, 2, 3] produces a three-byte file.
                    for (int i = 0; i < data.Count; i++)
                    {
                        bytes[i] = (byte)data[i].Value<int>();
                    }

                    await WriteFileContentAsync(bytes, fsPath);
                    // Replies true only after the write task has completed.
                    sendResponseCallback(true);
                }
                else
                {
                    sendResponseCallback(false);
                }
            }
            catch (Exception ex)
            {
                // Logs only the message. For write failures, that is the wrapping text added in
                // WriteFileContentAsync.
                Logger.Error(typeof(MainThreadFileSystem), $"WriteFile error: {ex.Message}");
                sendResponseCallback(false);
            }
        }

        private static async Task WriteFileContentAsync(byte[] content, string filePath)
        {
            // File I/O runs on the thread pool so that disk access does not block the caller's
            // thread.
            await Task.Run(() =>
            {
                try
                {
                    var directoryPath = System.IO.Path.GetDirectoryName(filePath);
                    // Missing parent directories are created first. A bare file name has an empty
                    // directory part and skips this step.
                    if (!string.IsNullOrEmpty(directoryPath) && !System.IO.Directory.Exists(directoryPath))
                    {
                        System.IO.Directory.CreateDirectory(directoryPath);
                    }

                    // FileMode.Create overwrites an existing file and truncates it to the new
                    // length. FileShare.None keeps other handles out until the stream is disposed.
                    using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, 
                                                       FileShare.None, bufferSize: 4096, useAsync: true))
                    {
                        stream.Write(content, 0, content.Length);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Each catch rewraps the error with a description and keeps the original as
                    // InnerException. The last catch wraps anything the earlier ones did not
                    // match.
                    throw new Exception($"没有权限写入文件: {filePath}", ex);
                }
                catch (DirectoryNotFoundException ex)
                {
                    // DirectoryNotFoundException derives from IOException, so this handler has to
                    // come before the IOException one.
                    throw new Exception($"目录不存在且无法创建: {System.IO.Path.GetDirectoryName(filePath)}", ex);
                }
                catch (IOException ex)
                {
                    throw new Exception($"文件操作错误: {ex.Message}", ex);
                }
                catch (Exception ex)
                {
                    throw new Exception($"写入文件时发生错误: {ex.Message}", ex);
                }
            });
        }

        private static void ShowErrorMessage(IVsUIShell uiShell, string message)
        {
            try
            {
                // The UI-thread check is inside the try here, so a call from another thread shows
                // nothing and raises nothing.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowErrorMessage));
                // Uses the Visual Studio shell message box when an IVsUIShell is supplied, and
                // otherwise a WPF MessageBox with the same title and text.
                if (uiShell != null)
                {
                    var clsid = Guid.Empty;
                    uiShell.ShowMessageBox(
                        0,
                        ref clsid,
                        "文件写入错误",
                        message,
                        string.Empty,
                        0,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                        OLEMSGICON.OLEMSGICON_CRITICAL,
                        0,
                        out int result);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        message,
                        "文件写入错误",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}

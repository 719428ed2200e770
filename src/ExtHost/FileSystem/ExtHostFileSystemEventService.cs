/*
 * Reports file create, delete, move, copy and write events to the main process over RPC. Each
 * public method skips empty paths, turns the paths into file URIs with ConvertToUri and wraps them
 * in one SourceTargetPair. It then sends a will-run request followed by a did-run request on the
 * same channel. Both requests are fire-and-forget: no callback is passed and any exception while
 * sending is swallowed, so callers get no sign of failure.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using PriteDor.Extension.RPCProtocol;

namespace PriteDor.Extension.ExtHost.FileSystem
{
    // File system event service that sends file operation events to main process
    // This class handles the RPC communication for file system watcher events
    // 用来广播文件变更, 通知MainThread
    public class ExtHostFileSystemEventService
    {

        private readonly IRPCController _rpcController;

        public ExtHostFileSystemEventService(IRPCController rpcController)
        {
            // A null controller is rejected here, so the send methods never need to check it.
            _rpcController = rpcController ?? throw new ArgumentNullException(nameof(rpcController));
        }

        // 触发文件创建事件
        public void CreateFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            // Only Target is set for a create; Source stays null, and its JSON key is left out
            // because SourceTargetPair ignores null values there.
            var pair = new SourceTargetPair { Target = ConvertToUri(filePath) };
            // The will event goes first and the did event second; both are sent at once, without
            // waiting for a reply or for any real file operation.
            OnWillRunFileOperation(FileOperation.CREATE, new List<SourceTargetPair> { pair });
            OnDidRunFileOperation(FileOperation.CREATE, new List<SourceTargetPair> { pair });
        }

        // 触发文件删除事件
        public void DeleteFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            var pair = new SourceTargetPair { Target = ConvertToUri(filePath) };
            OnWillRunFileOperation(FileOperation.DELETE, new List<SourceTargetPair> { pair });
            OnDidRunFileOperation(FileOperation.DELETE, new List<SourceTargetPair> { pair });
        }

        // 触发文件移动/重命名事件
        public void MoveFile(string oldPath, string newPath)
        {
            // If either path is null or empty, nothing is sent, not even the will event.
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath)) return;

            var pair = new SourceTargetPair
            {
                Source = ConvertToUri(oldPath),
                Target = ConvertToUri(newPath)
            };
            OnWillRunFileOperation(FileOperation.MOVE, new List<SourceTargetPair> { pair });
            OnDidRunFileOperation(FileOperation.MOVE, new List<SourceTargetPair> { pair });
        }

        // 触发文件复制事件
        public void CopyFile(string sourcePath, string targetPath)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(targetPath)) return;

            var pair = new SourceTargetPair
            {
                Source = ConvertToUri(sourcePath),
                Target = ConvertToUri(targetPath)
            };
            OnWillRunFileOperation(FileOperation.COPY, new List<SourceTargetPair> { pair });
            OnDidRunFileOperation(FileOperation.COPY, new List<SourceTargetPair> { pair });
        }

        // 触发文件写入事件
        public void WriteFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            var pair = new SourceTargetPair { Target = ConvertToUri(filePath) };
            OnWillRunFileOperation(FileOperation.WRITE, new List<SourceTargetPair> { pair });
            OnDidRunFileOperation(FileOperation.WRITE, new List<SourceTargetPair> { pair });
        }

        // 转换文件路径为 URI
        private string ConvertToUri(string filePath)
        {
            // Null or empty input gives an empty string; the public methods already filter these
            // out before calling.
            if (string.IsNullOrEmpty(filePath))
                return string.Empty;

            try
            {
                // 如果路径不是绝对路径，转换为绝对路径
                if (!System.IO.Path.IsPathRooted(filePath))
                {
                    // 使用当前工作目录作为基准路径
                    filePath = System.IO.Path.GetFullPath(filePath);
                }

                // 转换为 URI
                var uri = new Uri(filePath);
                return uri.AbsoluteUri;
            }
            catch (Exception)
            {
                // 如果转换失败，返回原始路径
                return filePath;
            }
        }

        // 发送 onWillRunFileOperation 事件到主线程
        private void OnWillRunFileOperation(FileOperation operation, List<SourceTargetPair> files)
        {
            // Errors are swallowed here, so a failed will event does not stop the did event the
            // caller sends next.
            try
            {
                var channel = "ExtHostFileSystemEventService";
                var methodName = "$onWillRunFileOperation";

                // 使用 JArray 包装参数，确保正确序列化
                var args = new JArray
                {
                    (int)operation, JToken.FromObject(files), 60000
                };

                // Arguments are the operation as an int, the pair list and the number 60000; the
                // null callback means any reply is ignored.
                _rpcController.SendRequest(channel, methodName, args, null);
            }
            catch (Exception)
            {
            }
        }

        // 发送 onDidRunFileOperation 事件到主线程
        private void OnDidRunFileOperation(FileOperation operation, List<SourceTargetPair> files)
        {
            try
            {
                var channel = "ExtHostFileSystemEventService";
                var methodName = "$onDidRunFileOperation";

                // 使用 JArray 包装参数，确保正确序列化
                var args = new JArray
                {
                    (int)operation,
                    JToken.FromObject(files)
                };

                // Sent on the same channel as the will event, but with only the operation and the
                // pair list.
                _rpcController.SendRequest(channel, methodName, args, null);
            }
            catch (Exception)
            {
            }
        }
    }
}

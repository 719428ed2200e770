/*
 * Finds the root of the Git working tree that contains a directory and wraps it for read-only
 * queries. GetRepositoryManager tries LibGit2Sharp first. That means Repository.Discover, then a
 * walk up the parent directories looking for a .git entry. Only if that finds nothing does it run
 * git rev-parse --show-toplevel and convert the output to a local path. Every probe catches its
 * own exceptions and reports failure as null. GitRepositoryManager opens the repository on each
 * GetRepositories call and copies remotes, the current branch and its tip commit into the plain
 * data classes below.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LibGit2Sharp;

#endregion

namespace PriteDor.Extension.Git
{
    public class GitUtil
    {
        /// <summary>
        /// 获取指定目录的 Git 仓库管理器
        /// </summary>
        public static GitRepositoryManager GetRepositoryManager(string workingDirectory)
        {
            // Null or empty input returns null before any filesystem or process work. Callers must
            // handle a null manager, which is also the result when neither probe finds a
            // repository.
            if (string.IsNullOrEmpty(workingDirectory))
                return null;

            // 方法1：尝试使用 LibGit2Sharp 发现
            string repoPath = TryGetRepositoryPathViaLibGit2Sharp(workingDirectory);
            
            // 方法2：如果失败，尝试调用 git rev-parse --show-toplevel
            if (string.IsNullOrEmpty(repoPath))
            {
                // The command-line probe is the fallback, so a process is only launched when
                // LibGit2Sharp found nothing or threw.
                repoPath = TryGetRepositoryPathViaGitCommand(workingDirectory);
            }
            
            // 如果还是没有找到，返回 null
            if (string.IsNullOrEmpty(repoPath))
                return null;
            
            // Every path that reaches here has already passed Repository.IsValid inside the probe
            // that produced it.
            return new GitRepositoryManager(repoPath);
        }
        
        /// <summary>
        /// 尝试通过 LibGit2Sharp 获取仓库路径
        /// </summary>
        private static string TryGetRepositoryPathViaLibGit2Sharp(string workingDirectory)
        {
            // Any exception from Discover or IsValid makes this probe return null, so
            // GetRepositoryManager moves on to the git command.
            try
            {
                // 尝试发现 Git 仓库
                string foundPath = Repository.Discover(workingDirectory);
                
                if (!string.IsNullOrEmpty(foundPath))
                {
                    // Discover yields the location of the repository metadata rather than the
                    // working tree, so GetRepositoryPath maps it to the directory to open.
                    string repoPath = GetRepositoryPath(foundPath);
                    
                    // If the mapped path does not open as a repository, control drops to the
                    // manual upward search below instead of returning it.
                    if (!string.IsNullOrEmpty(repoPath) && Repository.IsValid(repoPath))
                        return repoPath;
                }
                
                // 如果直接发现失败，尝试递归向上查找
                return FindGitRepositoryRecursive(workingDirectory);
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 尝试通过 git 命令获取仓库路径
        /// </summary>
        private static string TryGetRepositoryPathViaGitCommand(string workingDirectory)
        {
            try
            {
                // A missing directory is rejected up front, because starting a process with a
                // nonexistent WorkingDirectory fails.
                if (!Directory.Exists(workingDirectory))
                    return null;
                
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "rev-parse --show-toplevel",
                    WorkingDirectory = workingDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };
                
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    // Process.Start can return null, and that case is treated like a failed probe.
                    if (process == null)
                        return null;
                    
                    // WaitForExit returns false after 3 seconds without stopping git. Reading
                    // ExitCode on a process that is still running throws, and the catch below
                    // turns that into null.
                    process.WaitForExit(3000); // 3秒超时
                    
                    // A nonzero exit code means git found no work tree here. Output is only read
                    // on success.
                    if (process.ExitCode == 0)
                    {
                        var gitPath = process.StandardOutput.ReadToEnd().Trim();
                        
                        if (!string.IsNullOrEmpty(gitPath))
                        {
                            // 处理 Git 转换路径格式 (包括 Git for Windows 特有的 Unix 风格路径)
                            var normalizedPath = NormalizeGitPath(gitPath);
                            
                            // The converted path must exist locally and open with LibGit2Sharp, so
                            // output that does not map to a real repository directory is dropped.
                            if (Directory.Exists(normalizedPath) && Repository.IsValid(normalizedPath))
                                return normalizedPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略 git 命令执行错误
            }
            
            return null;
        }
        
        /// <summary>
        /// 规范化 Git 返回的路径（处理 Git for Windows 的 Unix 风格路径）
        /// 例如: /e/git/repo -> e:\git\repo
        /// </summary>
        private static string NormalizeGitPath(string gitPath)
        {
            if (string.IsNullOrEmpty(gitPath))
                return gitPath;
            
            // 检测 Unix 风格路径: /e/git/repo -> e:\git\repo
            if (gitPath.StartsWith("/") && gitPath.Length >= 3 && gitPath[2] == '/')
            {
                // Only a single letter between the first two slashes counts as a drive:
                // '/c/src/app' becomes 'c:\src\app'. '/usr/src' fails the gitPath[2] check and
                // just has its slashes replaced, as does 'C:/src/app', which becomes 'C:\src\app'
                // on Windows.
                var driveLetter = gitPath[1];
                if (char.IsLetter(driveLetter))
                {
                    // 转换: /e/git -> e:\git
                    return driveLetter + ":" + gitPath.Substring(2).Replace('/', '\\');
                }
            }
            
            // 统一斜杠方向
            return gitPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 获取仓库路径
        /// </summary>
        private static string GetRepositoryPath(string gitPath)
        {
            try
            {
                // A .git file rather than a directory means the metadata lives elsewhere. The
                // directory holding that file is the working tree.
                if (File.Exists(gitPath))
                {
                    // 如果找到的是 .git 文件（submodule 情况），返回其所在目录
                    return Path.GetDirectoryName(gitPath);
                }
                
                if (Directory.Exists(gitPath))
                {
                    // 验证这个目录是否以 .git 结尾（确保是真正的仓库）
                    var dirInfo = new DirectoryInfo(gitPath);
                    // Only a directory literally named .git maps to its parent. Any other existing
                    // directory is returned unchanged and left to the caller's IsValid check.
                    if (dirInfo.Name == ".git" && dirInfo.Parent != null)
                    {
                        // 返回父目录（工作区根目录）
                        return dirInfo.Parent.FullName;
                    }
                    
                    return gitPath;
                }
            }
            catch (Exception)
            {
                // 忽略路径权限错误
            }
            
            // Also reached when the path is neither an existing file nor an existing directory.
            return null;
        }

        /// <summary>
        /// 递归向上搜索 .git 目录
        /// </summary>
        private static string FindGitRepositoryRecursive(string startPath)
        {
            try
            {
                var current = new DirectoryInfo(startPath);
                
                // At most 10 directories are examined: the start directory and up to nine
                // ancestors. The walk ends early at the root, where Parent is null. From C:\a\b
                // the probes are C:\a\b\.git, C:\a\.git and C:\.git.
                for (int i = 0; i < 10 && current != null; current = current.Parent, i++)
                {
                    var gitPath = Path.Combine(current.FullName, ".git");
                    
                    // A .git entry alone is not enough. The directory must also open as a
                    // repository, otherwise the walk continues upward.
                    if (Directory.Exists(gitPath) || File.Exists(gitPath))
                    {
                        // 验证是否真的有效的 Git 仓库
                        if (Repository.IsValid(current.FullName))
                            return current.FullName;
                    }
                }
            }
            catch (Exception)
            {
                // 忽略递归错误
            }
            
            return null;
        }
    }

    /// <summary>
    /// Git 仓库管理器
    /// </summary>
    public class GitRepositoryManager
    {
        /// <summary>
        /// The working-tree root as passed in. It is not checked again here, so if the path stops
        /// being a repository, the Repository constructor in GetRepositories throws to the caller.
        /// </summary>
        private readonly string _path;

        /// <summary>
        /// 仓库根目录（工作区根目录）
        /// </summary>
        public string RepositoryPath => _path;

        public GitRepositoryManager(string path)
        {
            _path = path;
        }

        /// <summary>
        /// 获取所有 Git 仓库（返回当前仓库作为单个元素）
        /// </summary>
        public List<GitRepository> GetRepositories()
        {
            // A new Repository is opened and disposed on every call, so each result reflects the
            // repository at that moment and no LibGit2Sharp handle outlives the method.
            using (var repo = new Repository(_path))
            {
                // Each remote contributes exactly one push URL, taken from its PushUrl.
                var remotes = repo.Network.Remotes.Select(r => new GitRemote
                {
                    Name = r.Name,
                    FetchUrl = r.Url,
                    PushUrls = new[] { r.PushUrl }
                }).ToList();

                var branch = repo.Head;
                var branchName = branch.FriendlyName;
                // Tip is null on a branch with no commits yet, so CurrentRevision is null there
                // instead of throwing.
                var revision = branch.Tip?.Sha;

                // Info.State is assigned Clean directly rather than being computed from the
                // repository.
                var gitRepo = new GitRepository
                {
                    Root = new DirectoryInfo(_path),
                    Remotes = remotes,
                    CurrentBranchName = branchName,
                    CurrentRevision = revision,
                    Info = new GitRepositoryInfo { State = GitRepositoryStateType.Clean }
                };

                // The list always holds just this one repository.
                return new List<GitRepository> { gitRepo };
            }
        }
    }

    /// <summary>
    /// Git 远程仓库
    /// </summary>
    public class GitRemote
    {
        public string Name { get; set; }
        public string FetchUrl { get; set; }
        /// <summary>
        /// An array, so a remote can carry several push URLs; GetRepositories fills it with one.
        /// </summary>
        public string[] PushUrls { get; set; }
    }

    /// <summary>
    /// Git 仓库
    /// </summary>
    public class GitRepository
    {
        public DirectoryInfo Root { get; set; }
        public List<GitRemote> Remotes { get; set; }
        public string CurrentBranchName { get; set; }
        public string CurrentRevision { get; set; }
        public GitRepositoryInfo Info { get; set; }
    }

    /// <summary>
    /// Git 仓库信息
    /// </summary>
    public class GitRepositoryInfo
    {
        public GitRepositoryStateType State { get; set; }
    }
}

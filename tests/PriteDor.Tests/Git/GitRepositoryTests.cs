/*
 * Builds a throwaway Git repository in a temp folder, with the project two levels below its root.
 * It checks that repository lookup and both diff requests, started from that subfolder, still
 * reach the root. The constructor creates the folders and runs Repository.Init, and Dispose
 * deletes the whole tree, so each test starts from an empty repository. ProjectAt stands in for
 * the active project by giving only a path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LibGit2Sharp;
using Newtonsoft.Json.Linq;
using PriteDor.Extension.Git;
using Repository = LibGit2Sharp.Repository;
using PriteDor.Extension.MainThread;
using PriteDor.Extension.MyProject;
using Xunit;

namespace PriteDor.Tests.Git
{
    public class GitRepositoryTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path keeps each test instance's repository apart from the
        /// others.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _projectDir;

        public GitRepositoryTests()
        {
            _projectDir = Directory.CreateDirectory(Path.Combine(_root, "src", "app")).FullName;
            Repository.Init(_root);
        }

        public void Dispose() => Directory.Delete(_root, true);

        private class ProjectAt : IExtensionProject
        {
            private readonly string _path;
            public ProjectAt(string path) => _path = path;
            public Task<EnvDTE.Project?> GetActiveProjectAsync() => Task.FromResult<EnvDTE.Project?>(null);
            public Task<string?> GetActiveProjectPathAsync() => Task.FromResult<string?>(_path);
        }

        [Theory]
        [InlineData("https://example.com/push.git", "https://example.com/push.git")]
        [InlineData(null, "https://example.com/fetch.git")]
        public void SubfolderFindsRootAndRemotePushUrl(string pushUrl, string expected)
        {
            // The handle is disposed before GitUtil opens the same repository itself.
            using (var repo = new Repository(_root))
            {
                repo.Network.Remotes.Add("origin", "https://example.com/fetch.git");
                // With no push URL set, the expected push URL is the fetch URL, as the second
                // InlineData case checks.
                if (pushUrl != null)
                    repo.Network.Remotes.Update("origin", r => r.PushUrl = pushUrl);
            }

            var found = GitUtil.GetRepositoryManager(_projectDir).GetRepositories()[0];

            // Trailing separators are trimmed on both sides, so paths that differ only in a final
            // slash still compare equal.
            Assert.Equal(Path.GetFullPath(_root).TrimEnd('/', '\\'), found.Root.FullName.TrimEnd('/', '\\'));
            Assert.Equal(new[] { expected }, found.Remotes[0].PushUrls);
        }

        [Theory]
        [InlineData("$getDiffContents")]
        [InlineData("$diff")]
        public void DiffOfProjectBelowRootReadsTheRepository(string method)
        {
            var file = Path.Combine(_projectDir, "a.txt");
            File.WriteAllText(file, "one\n");
            using (var repo = new Repository(_root))
            {
                // A committed version is needed so that rewriting the file from one to two leaves
                // a diff containing a +two line.
                Commands.Stage(repo, file);
                var sig = new Signature("t", "t@example.com", DateTimeOffset.Now);
                repo.Commit("init", sig, sig);
            }
            File.WriteAllText(file, "two\n");

            var project = new ProjectAt(_projectDir);
            // $diff goes to MainThreadVscodeGitService and $getDiffContents goes to MainThreadSCM,
            // and each is given only the subfolder path.
            IMainThreadProxy proxy = method == "$diff" ? new MainThreadVscodeGitService(project) : new MainThreadSCM(project, null);
            var answer = new TaskCompletionSource<JToken>();
            proxy.HandleRequest(method, new JArray(), r => answer.TrySetResult(r));

            // The reply arrives only through the callback, so the test waits up to ten seconds
            // before reading Result.
            Assert.True(answer.Task.Wait(10000));
            Assert.Contains("+two", (string)answer.Task.Result);
        }
    }
}

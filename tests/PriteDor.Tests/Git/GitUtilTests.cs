using System.IO;
using LibGit2Sharp;
using PriteDor.Extension.Git;
using Xunit;

namespace PriteDor.Tests.Git
{
    public class GitUtilTests
    {
        [Theory]
        [InlineData("https://example.com/push.git", "https://example.com/push.git")]
        [InlineData(null, "https://example.com/fetch.git")]
        public void SubfolderFindsRootAndRemotePushUrl(string pushUrl, string expected)
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var sub = Directory.CreateDirectory(Path.Combine(root, "src", "app")).FullName;
            try
            {
                Repository.Init(root);
                using (var repo = new Repository(root))
                {
                    repo.Network.Remotes.Add("origin", "https://example.com/fetch.git");
                    if (pushUrl != null)
                        repo.Network.Remotes.Update("origin", r => r.PushUrl = pushUrl);
                }

                var found = GitUtil.GetRepositoryManager(sub).GetRepositories()[0];

                Assert.Equal(Path.GetFullPath(root).TrimEnd('/', '\\'), found.Root.FullName.TrimEnd('/', '\\'));
                Assert.Equal(new[] { expected }, found.Remotes[0].PushUrls);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}

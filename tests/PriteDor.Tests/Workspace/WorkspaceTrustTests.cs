/*
 * Creates a project folder holding its own .idea/trusted.xml and a trusted-folders file under the
 * user profile. It then asks CheckProjectTrusted before and after the project's path is written
 * into that file.
 */
using System;
using System.IO;
using PriteDor.Extension.ExtHost;
using Xunit;

namespace PriteDor.Tests.Workspace
{
    public class WorkspaceTrustTests
    {
        // A project that ships its own .idea/trusted.xml is not trusted for it; a folder the user
        // listed is.
        [Fact]
        public void OnlyAFolderTheUserTrustsIsReportedTrusted()
        {
            var project = Path.Combine(Path.GetTempPath(), "downloaded-project");
            var trustedFolders = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codebuddyForVS2022", "trusted-folders.txt");
            Directory.CreateDirectory(Path.Combine(project, ".idea"));
            Directory.CreateDirectory(Path.GetDirectoryName(trustedFolders));
            File.WriteAllText(Path.Combine(project, ".idea", "trusted.xml"), "<trusted/>");
            try
            {
                Assert.False(ExtHostWorkspace.CheckProjectTrusted(project));

                // One line holding the exact project path is enough for the check to pass.
                File.WriteAllText(trustedFolders, project + Environment.NewLine);

                Assert.True(ExtHostWorkspace.CheckProjectTrusted(project));
            }
            finally
            {
                // Both are deleted in finally, so neither the project nor the trust entry carries
                // over into later runs.
                Directory.Delete(project, true);
                File.Delete(trustedFolders);
            }
        }
    }
}
